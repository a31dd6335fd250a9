/*
 * Keeps leash links in step across peers by carrying a fixed 21-byte payload inside Mirror command
 * and RPC messages tagged with a private function hash. When this process is the server, the
 * Request methods act on the server state directly; otherwise they send a command. Harmony
 * prefixes on the server's command handler and the client's RPC handler catch messages with that
 * hash and skip Mirror's own handling of them. The server checks each command against the sending
 * connection's player, updates LeashState, then relays a SyncAttach or SyncRelease to every ready
 * connection through BufferRpc, which Install must look up first. Clients apply those syncs to
 * their own LeashState.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace BigWalkLeash;

internal static class LeashNet
{
    // This packet uses only supported primitives and is placed on Mirror's existing relay.
    private const ushort FunctionHash = 52193;
    private const uint Magic = 0x4C534831; // LSH1
    /// <summary>
    /// TryRead rejects any packet whose protocol byte differs, so peers using a different protocol
    /// value ignore each other's leash packets.
    /// </summary>
    private const byte Protocol = 3;

    /// <summary>
    /// Types 1, 2, 5 and 6 travel from client to server as commands, and 3 and 4 travel from server
    /// to clients as RPCs; each handler ignores the other set.
    /// </summary>
    private const byte AttachRequest = 1;
    private const byte ReleaseRequest = 2;
    private const byte SyncAttach = 3;
    private const byte SyncRelease = 4;
    private const byte ColourRequest = 5;
    private const byte LengthRequest = 6;
    /// <summary>
    /// 4 + 1 + 1 + 4 + 4 + 4 + 3 bytes; TryRead rejects anything shorter but accepts trailing
    /// bytes.
    /// </summary>
    private const int PayloadSize = 21; // magic, protocol, type, holder, target, length, RGB

    /// <summary>
    /// Stays null if the lookup in Install fails, and Relay then sends nothing and also leaves the
    /// host's own state unchanged.
    /// </summary>
    private static MethodInfo bufferRpc;

    /// <summary>
    /// Call once at load, before any traffic. The prefixes return false for leash packets, so
    /// Mirror's original handlers never process the private hash.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        harmony.Patch(
            AccessTools.Method(typeof(NetworkServer), "OnCommandMessage"),
            prefix: new HarmonyMethod(typeof(LeashNet), nameof(OnCommandMessage)));
        harmony.Patch(
            AccessTools.Method(typeof(NetworkClient), "OnRPCMessage"),
            prefix: new HarmonyMethod(typeof(LeashNet), nameof(OnRpcMessage)));
        // Looked up through reflection by its (RpcMessage, int) signature; Relay invokes it once
        // for each ready connection.
        bufferRpc = AccessTools.Method(typeof(NetworkConnectionToClient), "BufferRpc",
            new[] { typeof(RpcMessage), typeof(int) });
        if (bufferRpc == null)
        {
            Plugin.Log.LogError("Could not access Mirror's RPC relay; leash links will not synchronize.");
        }
    }

    internal static void RequestAttach(uint holderId, uint targetId)
    {
        // Requests half the configured length, at least 1.5 and at most the full setting: a
        // setting of 8 gives 4, and a setting of 2 gives 1, which is raised to 1.5. The server
        // clamps again to 1.5–20.
        float length = Mathf.Clamp(LeashConfig.LeashLength.Value * 0.5f, 1.5f, LeashConfig.LeashLength.Value);
        // When this process is the host, the server path runs in place, and Relay also updates the
        // local LeashState.
        if (NetworkServer.active)
        {
            AttachOnServer(holderId, targetId, LeashConfig.LeashColour, length);
            return;
        }
        SendCommand(AttachRequest, holderId, targetId, length, LeashConfig.LeashColour);
    }

    internal static void RequestRelease(uint holderId, uint targetId)
    {
        if (NetworkServer.active) { ReleaseOnServer(holderId, targetId); return; }
        // The server ignores length and colour on release, so fixed values fill the fixed-size
        // payload.
        SendCommand(ReleaseRequest, holderId, targetId, 0f, Color.white);
    }

    /// <summary>
    /// Does nothing when the holder has no link. The target id comes from the existing link because
    /// the server looks links up by target.
    /// </summary>
    internal static void RequestColourUpdate(uint holderId)
    {
        if (!LeashState.TryGetForHolder(holderId, out LeashLink link)) return;
        if (NetworkServer.active) { UpdateColourOnServer(holderId, link.TargetId, LeashConfig.LeashColour); return; }
        SendCommand(ColourRequest, holderId, link.TargetId, 0f, LeashConfig.LeashColour);
    }

    internal static void RequestLengthUpdate(uint holderId, float length)
    {
        if (!LeashState.TryGetForHolder(holderId, out LeashLink link)) return;
        if (NetworkServer.active) { UpdateLengthOnServer(holderId, link.TargetId, length); return; }
        // Sent unclamped; UpdateLengthOnServer clamps it on arrival.
        SendCommand(LengthRequest, holderId, link.TargetId, length, Color.white);
    }

    /// <summary>
    /// Resends every stored link as a SyncAttach. Clients that already have a link just overwrite
    /// it through LeashState.Set.
    /// </summary>
    internal static void RebroadcastCurrentLinks()
    {
        if (!NetworkServer.active) return;
        // Relay sets each link again in host mode, so the loop walks a copy.
        foreach (LeashLink link in new List<LeashLink>(LeashState.All))
        {
            Relay(SyncAttach, link.HolderId, link.TargetId, link.Length, link.Colour);
        }
    }

    /// <summary>
    /// Drops the request without any message when there is no active client connection or the local
    /// player's net id is unknown.
    /// </summary>
    private static void SendCommand(byte packetType, uint holderId, uint targetId, float length, Color colour)
    {
        if (!NetworkClient.active || NetworkClient.connection == null || !LeashController.TryGetLocalNetId(out uint senderId)) return;

        NetworkWriterPooled message = NetworkWriterPool.Get();
        try
        {
            // Writes a CommandMessage by hand: message id, netId, component index 0, function
            // hash, then the length-prefixed payload. Because the fields follow CommandMessage's
            // order, the server routes it to OnCommandMessage, where the prefix catches it.
            message.WriteUShort(NetworkMessages.GetId<CommandMessage>());
            // The sender's own player id goes in netId; the host drops commands whose netId is not
            // the sender's own player.
            message.WriteUInt(senderId);
            message.WriteByte(0);
            message.WriteUShort(FunctionHash);
            message.WriteBytesAndSize(BuildPayload(packetType, holderId, targetId, length, colour));
            NetworkClient.connection.Send(message.ToArraySegment(), Channels.Reliable);
        }
        finally
        {
            NetworkWriterPool.Return(message);
        }
    }

    /// <summary>
    /// Writes fields in the same order TryRead reads them. Colour channels are clamped to 0–1 and
    /// scaled to bytes, so 0.2 becomes 51 and 1.3 becomes 255; alpha is not sent.
    /// </summary>
    private static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte> BuildPayload(
        byte packetType, uint holderId, uint targetId, float length, Color colour)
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
            writer.WriteByte((byte)Mathf.RoundToInt(Mathf.Clamp01(colour.r) * 255f));
            writer.WriteByte((byte)Mathf.RoundToInt(Mathf.Clamp01(colour.g) * 255f));
            writer.WriteByte((byte)Mathf.RoundToInt(Mathf.Clamp01(colour.b) * 255f));
            return writer.ToArray();
        }
        finally
        {
            NetworkWriterPool.Return(writer);
        }
    }

    /// <summary>
    /// Fails on a short payload, wrong magic, wrong protocol or a non-finite length. Colour comes
    /// back with alpha 1.
    /// </summary>
    private static bool TryRead(Il2CppSystem.ArraySegment<byte> payload, out NetworkReader reader,
        out byte packetType, out uint holderId, out uint targetId, out float length, out Color colour)
    {
        reader = null;
        packetType = 0; holderId = 0; targetId = 0; length = 0f; colour = Color.white;
        if (payload.Count < PayloadSize) return false;

        reader = new NetworkReader(payload);
        if (reader.ReadUInt() != Magic || reader.ReadByte() != Protocol) return false;
        packetType = reader.ReadByte();
        holderId = reader.ReadUInt();
        targetId = reader.ReadUInt();
        length = reader.ReadFloat();
        colour = new Color(reader.ReadByte() / 255f, reader.ReadByte() / 255f, reader.ReadByte() / 255f, 1f);
        // NaN would pass through Mathf.Clamp unchanged, so non-finite lengths are refused here.
        return float.IsFinite(length);
    }

    /// <summary>
    /// Returning true lets Mirror handle ordinary commands. Every packet with the leash hash
    /// returns false, accepted or not, so Mirror's handler is skipped.
    /// </summary>
    private static bool OnCommandMessage(NetworkConnectionToClient conn, CommandMessage msg, int channelId)
    {
        if (msg.functionHash != FunctionHash) return true;
        if (!TryRead(msg.payload, out NetworkReader _, out byte packetType, out uint holderId,
                out uint targetId, out float length, out Color colour)) return false;

        NetworkIdentity sender = conn.identity;
        // Ties the request to the connection that sent it; commands from a connection without a
        // player are dropped.
        if (sender == null || sender.netId != msg.netId) return false;

        switch (packetType)
        {
            // Only the holder may attach, recolour or resize its leash.
            case AttachRequest:
                if (sender.netId != holderId) return false;
                AttachOnServer(holderId, targetId, colour, length);
                return false;
            case ReleaseRequest:
                // Either end of the leash may release it.
                if (sender.netId != holderId && sender.netId != targetId) return false;
                ReleaseOnServer(holderId, targetId);
                return false;
            case ColourRequest:
                if (sender.netId != holderId) return false;
                UpdateColourOnServer(holderId, targetId, colour);
                return false;
            case LengthRequest:
                if (sender.netId != holderId) return false;
                UpdateLengthOnServer(holderId, targetId, length);
                return false;
            default:
                return false;
        }
    }

    /// <summary>
    /// Client-side counterpart of OnCommandMessage. It applies server syncs to the local LeashState
    /// and keeps Mirror from dispatching the leash hash.
    /// </summary>
    private static bool OnRpcMessage(RpcMessage message)
    {
        if (message.functionHash != FunctionHash) return true;
        if (!TryRead(message.payload, out NetworkReader _, out byte packetType, out uint holderId,
                out uint targetId, out float length, out Color colour)) return false;

        switch (packetType)
        {
            case SyncAttach:
                LeashState.Set(holderId, targetId, length, colour);
                return false;
            case SyncRelease:
                LeashState.Remove(holderId, targetId);
                return false;
            default:
                return false;
        }
    }

    /// <summary>
    /// Refuses id 0, leashing a player to themselves, unknown players, missing kernal transforms
    /// and pairs farther apart than AttachRange; with a range of 3, players 3.5 apart are refused.
    /// </summary>
    private static void AttachOnServer(uint holderId, uint targetId, Color colour, float requestedLength)
    {
        if (holderId == 0 || holderId == targetId) return;
        if (!LeashController.TryFindPlayer(holderId, out PlayerCharacter holder) ||
            !LeashController.TryFindPlayer(targetId, out PlayerCharacter target)) return;

        Transform holderKernal = holder.kernal;
        Transform targetKernal = target.kernal;
        if (holderKernal == null || targetKernal == null ||
            Vector3.Distance(holderKernal.position, targetKernal.position) > LeashConfig.AttachRange.Value) return;

        // Clamps whatever the client sent: 25 becomes 20, and 0.5 becomes 1.5.
        float length = Mathf.Clamp(requestedLength, 1.5f, 20f);
        // Set first drops any earlier link of this holder or this target, so attaching again moves
        // the leash.
        LeashState.Set(holderId, targetId, length, colour);
        Relay(SyncAttach, holderId, targetId, length, colour);
    }

    /// <summary>
    /// Acts only when the stored link for this target has the same holder; a mismatched pair is
    /// ignored. The two update methods below follow the same rule.
    /// </summary>
    private static void ReleaseOnServer(uint holderId, uint targetId)
    {
        if (!LeashState.TryGetForTarget(targetId, out LeashLink link) || link.HolderId != holderId) return;
        LeashState.Remove(holderId, targetId);
        Relay(SyncRelease, holderId, targetId, 0f, Color.white);
    }

    private static void UpdateColourOnServer(uint holderId, uint targetId, Color colour)
    {
        if (!LeashState.TryGetForTarget(targetId, out LeashLink link) || link.HolderId != holderId) return;
        LeashState.Set(holderId, targetId, link.Length, colour);
        Relay(SyncAttach, holderId, targetId, link.Length, colour);
    }

    private static void UpdateLengthOnServer(uint holderId, uint targetId, float length)
    {
        if (!LeashState.TryGetForTarget(targetId, out LeashLink link) || link.HolderId != holderId) return;
        // Clamped to 1.5–20, the same range attach uses.
        float adjusted = Mathf.Clamp(length, 1.5f, 20f);
        LeashState.Set(holderId, targetId, adjusted, link.Colour);
        Relay(SyncAttach, holderId, targetId, adjusted, link.Colour);
    }

    // Use Mirror's relay for each ready peer.
    private static void Relay(byte packetType, uint holderId, uint targetId, float length, Color colour)
    {
        if (bufferRpc == null) return;
        // netId carries the target id, but the client prefix reads both ids from the payload and
        // never uses it.
        RpcMessage message = new()
        {
            netId = targetId,
            componentIndex = 0,
            functionHash = FunctionHash,
            payload = new(BuildPayload(packetType, holderId, targetId, length, colour)),
        };
        foreach (NetworkConnectionToClient receiver in NetworkServer.connections.Values)
        {
            // Connections that are not ready are skipped and receive no copy of this update.
            if (!receiver.isReady) continue;
            // If one connection fails, the error is logged and the loop continues with the rest.
            try { bufferRpc.Invoke(receiver, new object[] { message, Channels.Reliable }); }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Could not synchronize leash state: {e.Message}"); }
        }

        // Host BufferRpc does not loop local packets, so update this process too.
        if (NetworkClient.active)
        {
            // Any type other than SyncAttach is treated as a release.
            if (packetType == SyncAttach) LeashState.Set(holderId, targetId, length, colour);
            else LeashState.Remove(holderId, targetId);
        }
    }
}
