/*
 * Drives the game over the network and checks the leash rules. The tests attach and release by key
 * from both sides and check range. They check that a leashed player can't hold a leash, and that
 * links reach late joiners and vanish when the host quits. The last test forges command frames
 * straight into the host's server to see malformed or forged requests refused. Payload builds a
 * frame body, and Command hands it to the server by reflection as the only joined connection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BigWalkLeash;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Mirror;
using UnityEngine;
using Xunit;

namespace Tests;

public sealed class NetworkTests : WalkTest
{
    [Fact]
    public void TheGameLoadsThePluginAndWritesItsConfig()
    {
        Peer host = Start("host", FreePort());
        Until(() => host.Printed("Big Walk Leash loaded. Everyone in the walk needs this mod for a shared leash."));
        Assert.True(File.Exists(Path.Combine(host.Folder, "BepInEx/config/com.belnetix.bigwalk.leash.cfg")));
    }

    [Fact]
    public void LookingAtAPlayerInRangeAndPressingLLeashesThemFromEitherSide()
    {
        Peer bob = HostWith(1, ConfigWith("AttachRangeMetres", "8"))[0];
        Type("key L");
        Assert.Equal((1u, 2u), Links.Select(l => (l.HolderId, l.TargetId)).Single());
        bob.ShowUntil(this, Shows(1));
        // Each link is drawn by two line renderers, the rope and the collar, so 2 means this one
        // link is on screen.
        Until(() => UnityEngine.Object.FindObjectsOfType<LineRenderer>().Length == 2);
        // A second press by the holder releases the link.
        Type("key L");
        Assert.Empty(Links);

        // Bob, turned away from the host, finds no one in view.
        bob.Type("look 0 0 1");
        bob.Type("key L");
        Until(() => bob.Printed("No nearby player in view to leash."));

        // Bob's own range reaches 6 m, the host's does not.
        bob.Type("look 0 0 -1");
        bob.Type("goto 0 0 6");
        bob.Type("wait 0.3");
        bob.Type("key L");
        Frames(1);
        // One frame after the press from 6 m there is still no link.
        Assert.Empty(Links);

        bob.Type("goto 0 0 3");
        bob.Type("wait 0.3");
        bob.Type("key L");
        Until(() => Links.Length == 1);
        // From 3 m Bob becomes the holder, so the ids are the reverse of the host's link above.
        Assert.Equal((2u, 1u), (Links[0].HolderId, Links[0].TargetId));
        Assert.True(Shows(1)(bob.ShowUntil(this, Shows(1, "collar at"))));
    }

    [Fact]
    public void TheHolderReleasesWithLAndALeashedPlayerCannotHoldALeash()
    {
        Peer bob = HostWith(1)[0];
        Type("key L");
        bob.ShowUntil(this, Shows(1));
        bob.Type("key L");
        Until(() => bob.Printed("Leashed players cannot hold a leash."));
        Assert.Single(Links);

        Type("key L");
        Assert.Empty(Links);
        bob.ShowUntil(this, Shows(0));
        Until(() => UnityEngine.Object.FindObjectsOfType<LineRenderer>().Length == 0);
    }

    [Fact]
    public void LinksReachEveryPlayerAndLateJoinersAndGoWithTheHost()
    {
        Peer[] players = HostWith(2);
        Type("key L");
        players[1].ShowUntil(this, Shows(1));

        Peer late = Join();
        // The late joiner gets five seconds to show the existing link; after the host quits it
        // must show none.
        late.ShowUntil(this, Shows(1), seconds: 5);

        Walk.Quit();
        late.ShowUntil(this, Shows(0));
    }

    /// <summary>
    /// Values for a payload's type byte; PlayerJobTests passes 5 and 6 as literals.
    /// </summary>
    private const byte Attach = 1, Release = 2, Colour = 5, Length = 6;

    /// <summary>A leash payload as a peer writes it; the arguments after length forge it.</summary>
    internal static byte[] Payload(byte type, uint holder, uint target, float length = 3f, uint magic = 0x4C534831, byte protocol = 3)
    {
        // BinaryWriter writes little-endian: uint magic, byte protocol, byte type, uint holder,
        // uint target, float length and three fixed bytes, 21 bytes in all. A cut to 20 bytes
        // therefore loses only the last of them.
        var bytes = new MemoryStream();
        var writer = new BinaryWriter(bytes);
        writer.Write(magic);
        writer.Write(protocol);
        writer.Write(type);
        writer.Write(holder);
        writer.Write(target);
        writer.Write(length);
        writer.Write(new byte[] { 10, 20, 30 });
        return bytes.ToArray();
    }

    /// <summary>Hands the host a command frame as if it came over the joined player's connection.</summary>
    internal static void Command(uint netId, byte[] payload) =>
        typeof(NetworkServer).GetMethod("OnCommandMessage", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[]
        {
            NetworkServer.connections.Values.Single(),
            new CommandMessage { netId = netId, functionHash = 52193, payload = new(new Il2CppStructArray<byte>(payload)) },
            Channels.Reliable,
        });

    [Fact]
    public void TheHostRefusesMalformedAndForgedCommands()
    {
        HostWith(1);
        // Each entry, sent from Bob's object (netId 2), breaks one rule: a 20-byte frame, a wrong
        // magic, protocol 2, a NaN length, a holder other than the sender, a player leashing
        // himself, and the unknown target 9.
        byte[][] refused =
        {
            Payload(Attach, 2, 1)[..20],
            Payload(Attach, 2, 1, magic: 0x4C534832),
            Payload(Attach, 2, 1, protocol: 2),
            Payload(Attach, 2, 1, length: float.NaN),
            Payload(Attach, 1, 2),
            Payload(Attach, 2, 2),
            Payload(Attach, 2, 9),
        };
        foreach (byte[] payload in refused)
        {
            Command(2, payload);
            Assert.Empty(Links);
        }
        // Sent on Bob's connection but naming netId 1, so the sending object isn't the holder.
        Command(1, Payload(Attach, 2, 1));
        Assert.Empty(Links);

        // A 30 m request is accepted but stored as 20 m, the same cap seen on config reload.
        Command(2, Payload(Attach, 2, 1, length: 30f));
        Assert.Equal((2u, 1u, 20f), Links.Select(l => (l.HolderId, l.TargetId, l.Length)).Single());
        // A length change to 0.5 m is raised to the 1.5 m minimum.
        Command(2, Payload(Length, 2, 1, length: 0.5f));
        Assert.Equal(1.5f, Links.Single().Length);

        // A release naming holder 3, who doesn't hold this link, leaves the link in place.
        LeashNet.RequestRelease(3, 1);
        Assert.Single(Links);
    }
}
