/*
 * Carries leash attach, release and colour changes between Mirror peers by riding on Mirror's
 * command and RPC messages under a fixed function hash. A client wraps each request in a
 * hand-built CommandMessage. A Harmony prefix on the server recognizes the hash, checks the
 * sender, updates LeashState and relays the result as an RpcMessage to every ready client, whose
 * own prefix applies it. On a host the Request methods skip the network and call the server logic
 * directly. Install must run first, because it looks up the relay method.
 */
using HarmonyLib;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Mirror;

namespace BigWalkLeash;

internal static class LeashNet
{
    private const ushort FunctionHash = 52193;
    private const uint Magic = 0x4C534831; // LSH1
    private const byte Protocol = 2;
    private const byte AttachRequest = 1, ReleaseRequest = 2, SyncAttach = 3, SyncRelease = 4, ColourRequest = 5;
    /// <summary>
    /// Bytes in a payload are magic 4, protocol 1, type 1, holder 4, target 4, length 4 and colour
    /// 3, which totals 21.
    /// </summary>
    private const int PayloadSize = 21;
    /// <summary>
    /// Install fills this through reflection; if Mirror's method isn't found it stays null and
    /// Relay sends nothing.
    /// </summary>
    private static System.Reflection.MethodInfo bufferRpc;

    internal static void Install(Harmony harmony)
    {
        // A Harmony prefix that returns false stops Mirror's own handler, so leash messages skip
        // its normal dispatch, while returning true lets other messages through.
        harmony.Patch(AccessTools.Method(typeof(NetworkServer), "OnCommandMessage"),
            prefix: new HarmonyMethod(typeof(LeashNet), nameof(OnCommandMessage)));
        harmony.Patch(AccessTools.Method(typeof(NetworkClient), "OnRPCMessage"),
            prefix: new HarmonyMethod(typeof(LeashNet), nameof(OnRpcMessage)));
        bufferRpc = AccessTools.Method(typeof(NetworkConnectionToClient), "BufferRpc",
            new[] { typeof(RpcMessage), typeof(int) });
        if (bufferRpc == null) Plugin.Log.LogError("Could not access Mirror's RPC relay; leash links will not synchronize.");
    }

    internal static void RequestAttach(uint holderId, uint targetId)
    {
        if (NetworkServer.active) AttachOnServer(holderId, targetId, LeashConfig.LeashColour);
        else SendCommand(AttachRequest, holderId, targetId, LeashConfig.LeashColour);
    }

    internal static void RequestRelease(uint holderId, uint targetId)
    {
        if (NetworkServer.active) ReleaseOnServer(holderId, targetId);
        else SendCommand(ReleaseRequest, holderId, targetId, Color.white);
    }

    internal static void RequestColourUpdate(uint holderId)
    {
        // Only the local holder's current link is recoloured; if there is no link, nothing is
        // sent.
        if (!LeashState.TryGetForHolder(holderId, out LeashLink link)) return;
        if (NetworkServer.active) UpdateColourOnServer(holderId, link.TargetId, LeashConfig.LeashColour);
        else SendCommand(ColourRequest, holderId, link.TargetId, LeashConfig.LeashColour);
    }

    internal static void RebroadcastCurrentLinks()
    {
        // Clients have nothing to rebroadcast; only the server relays links.
        if (!NetworkServer.active) return;
        // Relay sets each link again in host mode, so the loop walks a copy.
        foreach (LeashLink link in new System.Collections.Generic.List<LeashLink>(LeashState.All))
            Relay(SyncAttach, link.HolderId, link.TargetId, link.Length, link.Colour);
    }

    /// <summary>
    /// Builds a CommandMessage by hand: message id, netId, component index 0, hash, payload.
    /// The sender's own player id goes out as the netId, which the server checks against the
    /// sender's identity.
    /// Length is sent as 0 because the server ignores it.
    /// </summary>
    private static void SendCommand(byte packetType, uint holderId, uint targetId, Color colour)
    {
        // The request is dropped when there is no connection or the local player's netId is
        // unknown, since the server checks that netId against the sender.
        if (!NetworkClient.active || NetworkClient.connection == null || !LeashController.TryGetLocalNetId(out uint senderId)) return;
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        // The pooled writer goes back to the pool even if sending throws.
        try
        {
            writer.WriteUShort(NetworkMessages.GetId<CommandMessage>());
            writer.WriteUInt(senderId);
            writer.WriteByte(0);
            writer.WriteUShort(FunctionHash);
            writer.WriteBytesAndSize(BuildPayload(packetType, holderId, targetId, 0, colour));
            NetworkClient.connection.Send(writer.ToArraySegment(), Channels.Reliable);
        }
        finally { NetworkWriterPool.Return(writer); }
    }

    private static Il2CppStructArray<byte> BuildPayload(byte packetType, uint holderId, uint targetId,
        float length, Color colour)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        try
        {
            writer.WriteUInt(Magic);
            writer.WriteByte(Protocol);
            writer.WriteByte(packetType);
            writer.WriteUInt(holderId);
            writer.WriteUInt(targetId);
            writer.WriteFloat(length);
            // Each channel is clamped to 0..1 and scaled to a byte: r = 0.2 gives 51, and r = 1.4
            // clamps to 255. Alpha isn't sent, and TryRead restores it as 1.
            writer.WriteByte((byte)Mathf.RoundToInt(Mathf.Clamp01(colour.r) * 255));
            writer.WriteByte((byte)Mathf.RoundToInt(Mathf.Clamp01(colour.g) * 255));
            writer.WriteByte((byte)Mathf.RoundToInt(Mathf.Clamp01(colour.b) * 255));
            return writer.ToArray();
        }
        finally { NetworkWriterPool.Return(writer); }
    }

    private static bool TryRead(Il2CppSystem.ArraySegment<byte> payload, out NetworkReader reader, out byte packetType,
        out uint holderId, out uint targetId, out float length, out Color colour)
    {
        reader = null; packetType = 0; holderId = 0; targetId = 0; length = 0; colour = Color.white;
        // Shorter payloads are rejected before any read; extra trailing bytes are ignored.
        if (payload.Count < PayloadSize) return false;
        reader = new NetworkReader(payload);
        if (reader.ReadUInt() != Magic || reader.ReadByte() != Protocol) return false;
        packetType = reader.ReadByte(); holderId = reader.ReadUInt(); targetId = reader.ReadUInt();
        length = reader.ReadFloat();
        colour = new Color(reader.ReadByte() / 255f, reader.ReadByte() / 255f, reader.ReadByte() / 255f, 1f);
        // A NaN or infinite length fails the read, although the other outs are already filled by
        // then.
        return float.IsFinite(length);
    }

    private static bool OnCommandMessage(NetworkConnectionToClient conn, CommandMessage msg, int channelId)
    {
        // Commands with any other hash go to Mirror unchanged.
        if (msg.functionHash != FunctionHash) return true;
        // The received length is discarded, because AttachOnServer takes the length from the
        // server's own config.
        if (!TryRead(msg.payload, out _, out byte packetType, out uint holderId, out uint targetId,
            out _, out Color colour)) return false;
        NetworkIdentity sender = conn.identity;
        // The netId written by SendCommand must match the connection's own player, so one client
        // can't send requests in another player's name.
        if (sender == null || sender.netId != msg.netId) return false;
        switch (packetType)
        {
            case AttachRequest:
                // Only the holder may attach or recolour, but either end of the link may release
                // it.
                if (sender.netId != holderId) return false;
                AttachOnServer(holderId, targetId, colour); break;
            case ReleaseRequest:
                if (sender.netId != holderId && sender.netId != targetId) return false;
                ReleaseOnServer(holderId, targetId); break;
            case ColourRequest:
                if (sender.netId != holderId) return false;
                UpdateColourOnServer(holderId, targetId, colour); break;
        }
        // Leash commands are consumed even when the packet type is unknown or a check fails, so
        // Mirror never dispatches them.
        return false;
    }

    private static bool OnRpcMessage(RpcMessage message)
    {
        if (message.functionHash != FunctionHash) return true;
        if (!TryRead(message.payload, out _, out byte packetType, out uint holderId, out uint targetId,
            out float length, out Color colour)) return false;
        // Clients apply the relayed length and colour as given; other packet types are ignored.
        if (packetType == SyncAttach) LeashState.Set(holderId, targetId, length, colour);
        else if (packetType == SyncRelease) LeashState.Remove(holderId, targetId);
        return false;
    }

    private static void AttachOnServer(uint holderId, uint targetId, Color colour)
    {
        // Rejects a zero holder id, a player leashing themselves, and ids that don't resolve to a
        // player.
        if (holderId == 0 || holderId == targetId
            || !LeashController.TryFindPlayer(holderId, out PlayerCharacter holderPlayer)
            || !LeashController.TryFindPlayer(targetId, out PlayerCharacter targetPlayer)) return;
        Transform holderKernal = holderPlayer.kernal, targetKernal = targetPlayer.kernal;
        // Both players' kernal transforms must exist and lie within AttachRange of each other.
        if (holderKernal == null || targetKernal == null
            || Vector3.Distance(holderKernal.position, targetKernal.position) > LeashConfig.AttachRange.Value) return;
        // The configured length is clamped to 1..20, so 25 becomes 20 and 0.5 becomes 1.
        float length = Mathf.Clamp(LeashConfig.LeashLength.Value, 1f, 20f);
        // Set replaces any earlier link of this holder or this target before the new link is
        // relayed.
        LeashState.Set(holderId, targetId, length, colour);
        Relay(SyncAttach, holderId, targetId, length, colour);
    }

    private static void ReleaseOnServer(uint holderId, uint targetId)
    {
        // A release is ignored unless the target's current link belongs to this holder, so a stale
        // request can't free a target held by someone else.
        if (!LeashState.TryGetForTarget(targetId, out LeashLink link) || link.HolderId != holderId) return;
        LeashState.Remove(holderId, targetId); Relay(SyncRelease, holderId, targetId, 0, Color.white);
    }

    private static void UpdateColourOnServer(uint holderId, uint targetId, Color colour)
    {
        if (!LeashState.TryGetForTarget(targetId, out LeashLink link) || link.HolderId != holderId) return;
        // The existing length is kept and only the colour changes; clients receive the change as a
        // fresh SyncAttach.
        LeashState.Set(holderId, targetId, link.Length, colour);
        Relay(SyncAttach, holderId, targetId, link.Length, colour);
    }

    private static void Relay(byte packetType, uint holderId, uint targetId, float length, Color colour)
    {
        if (bufferRpc == null) return;
        // The RPC is addressed to the target's netId with component index 0 and carries the same
        // payload layout that SendCommand uses.
        RpcMessage rpc = new()
        {
            netId = targetId, componentIndex = 0, functionHash = FunctionHash,
            payload = new(BuildPayload(packetType, holderId, targetId, length, colour)),
        };
        var connections = NetworkServer.connections.Values;
        var enumerator = connections.GetEnumerator();
        while (enumerator.MoveNext())
        {
            NetworkConnectionToClient connection = enumerator.Current;
            // Connections that are not yet ready are skipped and get no copy of this change.
            if (!connection.isReady) continue;
            // A failure on one connection is logged, and the loop goes on to the rest.
            try { bufferRpc.Invoke(connection, new object[] { rpc, Channels.Reliable }); }
            catch (System.Exception exception) { Plugin.Log.LogWarning($"Could not synchronize leash state: {exception.Message}"); }
        }
        // On a host the local client shares this LeashState, so the change is written here
        // directly; any type other than SyncAttach counts as a release.
        if (!NetworkClient.active) return;
        if (packetType == SyncAttach) LeashState.Set(holderId, targetId, length, colour);
        else LeashState.Remove(holderId, targetId);
    }
}
