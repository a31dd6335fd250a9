/*
 * Plays the walk with a host and joined peers and checks what players see and feel. It covers the
 * wheel reeling the rope, the colour panel saving to config and updating the held rope on every
 * peer, and the rope's shape from hand to collar. It also covers the debug preview keys, the pull
 * on a leashed player, chat barks, config edits applied at the next press, and refused colour and
 * length requests. Line renderers and the lines a peer shows are the main things inspected.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BigWalkLeash;
using UnityEngine;
using Xunit;

namespace Tests;

public sealed class PlayerJobTests : WalkTest
{
    /// <summary>
    /// World-space renderers are taken as ropes and local-space ones as collars, which the
    /// rope-shape test relies on.
    /// </summary>
    private static LineRenderer[] Lines(bool rope) =>
        Object.FindObjectsOfType<LineRenderer>().Where(line => line.useWorldSpace == rope).ToArray();

    /// <summary>The vector a show line prints after the word.</summary>
    private static Vector3 At(string line, string word)
    {
        // Takes the bracketed text after the word and parses it with the invariant culture, so "at
        // (1.00, 0.80, 3.00)" gives (1, 0.8, 3). Fewer than three numbers would throw.
        float[] n = Regex.Match(line, word + @" \(([^)]*)\)").Groups[1].Value.Split(", ").Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        return new Vector3(n[0], n[1], n[2]);
    }

    [Fact]
    public void TheHoldersWheelReelsTheRopeAndTheLeashedPlayerStopsAtItsLength()
    {
        Peer bob = HostWith(1)[0];
        Type("key L", "scroll 2");
        // Two wheel steps leave the rope at 3.5 m, and Bob's walk must end within 0.1 m of 3.5 on
        // z.
        Assert.Equal(3.5f, Links.Single().Length);

        bob.Type("walk 0 0 3");
        Frames(1.5);
        Assert.InRange(Player(2).kernal.position.z, 3.4f, 3.6f);
    }

    [Fact]
    public void TheColourPanelSavesAndRecoloursAndRelengthensTheHeldRopeEverywhere()
    {
        Peer bob = HostWith(1)[0];
        Type("key L", "key F7");
        Assert.Equal("Big Walk Leash — Colour", GUILayout.pass.title);
        Assert.Equal(1.6f, GUILayout.pass.scale);
        // The panel opens at the MenuScale of 1.6, with its sliders on the configured red, green,
        // blue and length.
        Assert.Equal(new[] { 0.95f, 0.45f, 0.08f, 5f }, GUILayout.pass.sliders);

        // Sliders are numbered from 1: red, green, blue, then length. Apply writes them to the
        // config and to the held link.
        Type("slide 1 0.2", "slide 2 0.3", "slide 3 0.4", "slide 4 8", "click Apply colour");
        string config = File.ReadAllText(ConfigPath);
        Assert.Contains("Red = 0.2\n", config);
        Assert.Contains("Blue = 0.4\n", config);
        Assert.Contains("LeashLengthMetres = 8\n", config);
        Assert.Equal((8f, 0.2f), (Links.Single().Length, Links.Single().Colour.r));
        bob.ShowUntil(this, Shows(1, "rope from (0.25, 1.00, 0.30) middle"));
        // Bob's view must show the new colour too, so the change has to reach the joined peer.
        bob.ShowUntil(this, shown => shown.Any(line => line.Contains("colour RGBA(0.200, 0.298, 0.400, 1.000)")));

        Type("click Close");
        Assert.Null(GUILayout.pass.title);
    }

    [Fact]
    public void TheRopeRunsFromTheHoldersHandToTheCollarWhichFollowsACrouch()
    {
        Peer bob = HostWith(1)[0];
        Type("key L");
        Frames(0.2);
        LineRenderer rope = Lines(true).Single(), collar = Lines(false).Single();
        // The rope has 20 points, 0 to 19, so point 10 lies at fraction 10/19 of the straight
        // line. It must hang at least 0.1 below that point to show a sag.
        Vector3 start = rope.GetPosition(0), middle = rope.GetPosition(10), end = rope.GetPosition(19);
        Assert.Equal(Player(1).arms.localRightHand!.position, start);
        Assert.True(middle.y < Vector3.Lerp(start, end, 10f / 19f).y - 0.1f);
        // The rope ends on the collar's ring, 0.11 from its centre, which is the CollarRadius
        // default. The width is the RopeWidth default of 0.045, and the collar shares the rope's
        // colour.
        Assert.Equal(0.11f, Vector3.Distance(end, collar.transform.position), 3);
        Assert.Equal((Links.Single().Colour, 0.045f), (rope.startColor, rope.widthMultiplier));
        Assert.Equal(rope.startColor, collar.startColor);

        float standing = collar.transform.position.y;
        bob.Type("crouch 1");
        Until(() => collar.transform.position.y < standing - 0.3f);

        // In Bob's own first-person view his collar is hidden and the rope ends by his camera.
        string[] shown = bob.ShowUntil(this, Shows(0, "collar"));
        Vector3 bobAt = At(shown.Single(line => line.StartsWith("player 2 (local)")), "at");
        Assert.True(Vector3.Distance(bobAt + new Vector3(0f, 0.8f, 1.2f), At(shown.Single(line => line.StartsWith("rope from")), "to")) < 0.02f);

        Type("key L");
        Until(() => Object.FindObjectsOfType<LineRenderer>().Length == 0);
    }

    [Fact]
    public void TheDebugKeysPreviewARopeToYourOwnNeckOneAtATime()
    {
        Walk.Host(FreePort());
        Type("key F8");
        // F8 draws a rope from the local hand and one collar on the local player.
        Assert.Equal(Walk.Local!.arms.localRightHand!.position, Lines(true).Single().GetPosition(0));
        Assert.Single(Lines(false));

        Type("key F9");
        // F9 switches to the first-person preview: no collar, and the rope's last point sits at
        // the camera shifted by the default anchor height of -0.3 and behind distance of 1.2.
        Assert.Empty(Lines(false));
        Vector3 camera = Walk.Local.cameraTransform.position;
        Assert.Equal(camera + new Vector3(0f, -0.3f, -1.2f), Lines(true).Single().GetPosition(19));
        // A second F9 turns the preview off entirely.
        Type("key F9");
        Assert.Empty(Object.FindObjectsOfType<LineRenderer>());

        // Once the debug keys are written off and reloaded, F8 and F9 draw nothing.
        EditConfig("EnableDebugKeys", "false");
        LeashConfig.ReloadFromDisk();
        Type("key F8", "key F9");
        Assert.Empty(Object.FindObjectsOfType<LineRenderer>());
    }

    [Fact]
    public void ALeashedPlayerIsHeldNearTheRopesLengthAndCanAlwaysWalkBack()
    {
        Peer bob = HostWith(1)[0];
        bob.Type("key L");
        Until(() => Links.Length == 1);
        // Bob holds the host, so the host walking toward -z is held between 0.4 and 0.6, while
        // walking back toward +z is not blocked.
        Type("walk 0 0 -3");
        Frames(1.5);
        Assert.InRange(Walk.Local!.kernal.position.z, 0.4f, 0.6f);

        Type("walk 0 0 3");
        Until(() => Walk.Local.kernal.position.z > 1f, 1);
    }

    [Fact]
    public void ALeashedPlayersChatBarksAndOthersChatAsTyped()
    {
        Peer bob = HostWith(1)[0];
        Type("key L");
        bob.ShowUntil(this, Shows(1));
        foreach (string line in new[] { "say hello", "say how are you", "say bye" }) bob.Type(line);
        Type("say hi bob");
        // The split gives four parts only when Player 2's chat line has been printed three times
        // on the host.
        Until(() => bob.Printed("[chat] Player 1: hi bob") && Printed.Split("[chat] Player 2: ").Length == 4);
        // Bob's three lines arrive as woof, bark, woof, while the host's own line reaches Bob
        // unchanged.
        Assert.Equal(new[] { "woof", "bark", "woof" },
            Printed.Split('\n').Where(line => line.StartsWith("[chat] Player 2: ")).Select(line => line["[chat] Player 2: ".Length..].Trim()));
    }

    [Fact]
    public void ConfigEditsApplyAtTheNextPressClampedToTheirRange()
    {
        Peer bob = HostWith(1)[0];
        // No reload follows this edit, yet a 1 m range already stops the press, so the value is
        // taken from the file at the press.
        EditConfig("AttachRangeMetres", "1");
        Type("key L");
        Assert.Contains("No nearby player in view to leash.", Printed);
        Assert.Empty(Links);

        EditConfig("AttachRangeMetres", "50");
        bob.Type("goto 0 0 6");
        Until(() => Player(2).kernal.position.z == 6f);
        Type("key L");
        // The 50 m range is clamped to 8 m, which still reaches Bob at 6 m.
        Assert.Equal(8f, LeashConfig.AttachRange.Value);
        Assert.Single(Links);
    }

    [Fact]
    public void AJoinedHoldersWheelStaysBetweenItsMinimumAndTheConfiguredLength()
    {
        Peer bob = HostWith(1)[0];
        bob.Type("key L");
        Until(() => Links.Length == 1);
        // Bob's wheel reels in no shorter than 1.5 m and out no further than the configured 5 m.
        bob.Type("scroll -10");
        Until(() => Links.Single().Length == 1.5f);
        bob.Type("scroll 40");
        Until(() => Links.Single().Length == 5f);
    }

    [Fact]
    public void ThePullIsCappedAtPullBackStrengthAndKeepsInwardMotion()
    {
        var holder = new PlayerCharacter(1, false);
        var dog = new PlayerCharacter(2, true);
        PlayerCharacter.allPlayerCharacters.AddRange(new[] { holder, dog });
        LeashState.Set(1, 2, 5f, Color.white);
        try
        {
            (float at, float walk, float expected)[] cases = { (10f, 3f, -18f), (10f, -3f, -21f), (5.1f, 3f, -1.8f), (4f, 3f, 3f) };
            foreach (var (at, walk, expected) in cases)
            {
                dog.Place(new Vector3(0f, 0f, at), Vector3.forward, 0f, true);
                dog.mover.walkVelocity = new Vector3(0f, 0f, walk);
                dog.mover.FixedUpdate();
                Assert.Equal(expected, dog.rb.linearVelocity.z, 3);
            }
        }
        finally
        {
            // Runs even when a case fails, since both characters were added to a static list
            // shared with other tests.
            holder.Remove();
            dog.Remove();
        }
    }

    [Fact]
    public void AColourOrLengthRequestFromAPlayerWhoHoldsNoLeashChangesNothing()
    {
        HostWith(1);
        Type("key L");
        LeashLink before = Links.Single();
        // Types 5 and 6 are the colour and length messages; Bob holds no leash, so the host's link
        // must stay exactly as it was.
        NetworkTests.Command(2, NetworkTests.Payload(5, 2, 2));
        NetworkTests.Command(2, NetworkTests.Payload(6, 2, 2, length: 9f));
        Assert.Equal(before, Links.Single());
    }
}
