/*
 * Checks start-up and the shared link table. The first test reads the config written at load and
 * checks its defaults and the clamp on reload. It then finds one controller and runs one movement
 * step of a leashed local player to see the pull. The second test checks that the table keeps at
 * most one link per holder and per target.
 */
using System.Linq;
using BigWalkLeash;
using UnityEngine;
using Xunit;

namespace Tests;

public sealed class LoadTests : WalkTest
{
    [Fact]
    public void LoadWritesTheConfigAtItsDefaultsStartsTheControllerAndPatchesTheGame()
    {
        string[] expected =
        {
            "AttachOrRelease = L", "EmergencyRelease = Backspace", "OpenColourMenu = F7", "ToggleSelfPreview = F8",
            "ToggleFirstPersonPreview = F9", "EnableDebugKeys = true", "LeashLengthMetres = 5", "AttachRangeMetres = 4",
            "PullBackStrength = 18", "RopeWidth = 0.045", "ShowCollar = true", "CollarRadius = 0.11",
            "CollarHeightOffset = -0.005", "CollarDepthOffset = 0.02", "CollarDepthFineTune = 0", "CrouchHorizontalFollow = 0.5",
            "JumpHorizontalFollow = 0.5", "CrouchTiltDegrees = 12", "CollarTiltFollow = 0.5", "Red = 0.95", "Green = 0.45",
            "Blue = 0.08", "LocalFirstPersonCollarScale = 0.5", "MenuScale = 1.6", "LocalFirstPersonAnchorHeight = -0.3",
            "LocalFirstPersonAnchorBehind = 1.2",
        };
        // Sorting both sides and keeping only "key = value" lines makes the check ignore order,
        // headers and comments in the file.
        Assert.Equal(expected.OrderBy(line => line), ConfigAtLoad.Split('\n').Select(line => line.Trim()).Where(line => line.Contains(" = ")).OrderBy(line => line));
        Assert.Contains("Big Walk Leash loaded.", Output.ToString());

        // 50 m is written to disk but reads back as 20 after the reload, so the length is capped
        // at 20.
        EditConfig("LeashLengthMetres", "50");
        LeashConfig.ReloadFromDisk();
        Assert.Equal(20f, LeashConfig.LeashLength.Value);

        Assert.Single(Object.FindObjectsOfType<LeashController>());

        // The plug-in's patch on the game's movement step pulls a leashed local player back.
        var holder = new PlayerCharacter(1, false);
        var dog = new PlayerCharacter(2, true);
        PlayerCharacter.allPlayerCharacters.AddRange(new[] { holder, dog });
        // The dog stands 10 m out on z with a 5 m link from the holder, so one movement step must
        // turn its z velocity negative.
        dog.Place(new Vector3(0f, 0f, 10f), Vector3.forward, 0f, true);
        LeashState.Set(1, 2, 5f, Color.white);
        dog.mover.FixedUpdate();
        Assert.True(dog.rb.linearVelocity.z < 0f);
        holder.Remove();
        dog.Remove();
    }

    [Fact]
    public void LeashStateKeepsOneLinkPerHolderAndTargetAndIgnoresAReleaseFromTheWrongHolder()
    {
        LeashState.Set(1, 2, 3f, Color.white);
        LeashState.Set(1, 3, 3f, Color.white);
        // A second target for holder 1 replaces its first link; then holder 4 taking target 3
        // replaces holder 1's link.
        Assert.Equal((1u, 3u), Links.Select(l => (l.HolderId, l.TargetId)).Single());
        LeashState.Set(4, 3, 3f, Color.white);
        Assert.Equal((4u, 3u), Links.Select(l => (l.HolderId, l.TargetId)).Single());

        // Holder 1 no longer holds target 3, so this remove is ignored and holder 4's link stays.
        LeashState.Remove(1, 3);
        Assert.True(LeashState.TryGetForTarget(3, out LeashLink kept) && kept.HolderId == 4);
        LeashState.Remove(4, 3);
        Assert.Empty(Links);
    }
}
