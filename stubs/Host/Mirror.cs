// Stands in for Mirror, the game's networking library: a small working replacement over loopback
// TCP. A frame on the wire is a 4-byte little-endian length, then the message id and the message.
// Frames are read on background threads and handled on the game's main thread by NetworkEarlyUpdate.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Mirror;

public static class Channels
{
    /// <summary>
    /// Only the reliable channel exists in this stub. Mirror also defines Channels.Unreliable. Send
    /// below ignores the channel id, so every message goes over the one TCP stream.
    /// </summary>
    public const int Reliable = 0;
}

public struct CommandMessage
{
    public uint netId;
    public byte componentIndex;
    public ushort functionHash;
    public Il2CppSystem.ArraySegment<byte> payload;
}

public struct RpcMessage
{
    public uint netId;
    public byte componentIndex;
    public ushort functionHash;
    public Il2CppSystem.ArraySegment<byte> payload;
}

public static class NetworkMessages
{
    /// <summary>The FNV-1a hash of the type's full name, folded to 16 bits: the same in every process.</summary>
    public static ushort GetId<T>()
    {
        uint hash = 2166136261;
        foreach (char c in typeof(T).FullName!) hash = (hash ^ c) * 16777619;
        return (ushort)(hash ^ (hash >> 16));
    }
}

/// <summary>Writes little-endian values.</summary>
public class NetworkWriter
{
    private readonly MemoryStream stream = new();
    private readonly BinaryWriter writer;

    public NetworkWriter() => writer = new BinaryWriter(stream);

    internal void Reset() => stream.SetLength(0);

    public void WriteByte(byte value) => writer.Write(value);
    public void WriteUShort(ushort value) => writer.Write(value);
    public void WriteUInt(uint value) => writer.Write(value);
    public void WriteFloat(float value) => writer.Write(value);

    public void WriteBytesAndSize(Il2CppStructArray<byte> bytes)
    {
        // The plain byte count is written. Mirror writes the count plus one so that zero can mark
        // a null array. Payloads written here therefore don't match Mirror's encoding, and a null
        // array can't be sent.
        WriteUInt((uint)bytes.Items.Length);
        writer.Write(bytes.Items);
    }

    public Il2CppStructArray<byte> ToArray() => new(stream.ToArray());

    /// <summary>
    /// The bytes written so far are copied into a new array. Mirror's ToArraySegment wraps the
    /// writer's own buffer without copying, and that segment is valid only until the writer is
    /// reused.
    /// </summary>
    public Il2CppSystem.ArraySegment<byte> ToArraySegment() => new(ToArray());
}

public sealed class NetworkWriterPooled : NetworkWriter { }

public static class NetworkWriterPool
{
    private static readonly Stack<NetworkWriterPooled> Pool = new();

    public static NetworkWriterPooled Get()
    {
        NetworkWriterPooled writer = Pool.Count > 0 ? Pool.Pop() : new NetworkWriterPooled();
        writer.Reset();
        return writer;
    }

    public static void Return(NetworkWriterPooled writer) => Pool.Push(writer);
}

/// <summary>Reads little-endian values; reading past the end throws EndOfStreamException.</summary>
public sealed class NetworkReader
{
    private readonly BinaryReader reader;

    /// <summary>
    /// The reader covers the segment's whole backing array and ignores its offset and count.
    /// Mirror's reader stays within the segment's bounds.
    /// </summary>
    public NetworkReader(Il2CppSystem.ArraySegment<byte> segment) => reader = new BinaryReader(new MemoryStream(segment.Array));

    public byte ReadByte() => reader.ReadByte();
    public ushort ReadUShort() => reader.ReadUInt16();
    public uint ReadUInt() => reader.ReadUInt32();
    public float ReadFloat() => reader.ReadSingle();

    public byte[] ReadBytesAndSize()
    {
        // The count is read as a plain length, matching WriteBytesAndSize above rather than
        // Mirror's count-plus-one form. A count above int.MaxValue throws OverflowException here.
        int count = checked((int)ReadUInt());
        byte[] bytes = reader.ReadBytes(count);
        if (bytes.Length < count) throw new EndOfStreamException();
        return bytes;
    }

    internal (uint netId, byte componentIndex, ushort functionHash, Il2CppSystem.ArraySegment<byte> payload) ReadRemoteCall() =>
        (ReadUInt(), ReadByte(), ReadUShort(), new(new Il2CppStructArray<byte>(ReadBytesAndSize())));
}

public sealed class NetworkIdentity
{
    public readonly uint netId;

    public NetworkIdentity(uint netId) => this.netId = netId;
}

/// <summary>One end of a TCP connection. A reader thread puts each frame in the inbox, and null when the connection drops.</summary>
public class NetworkConnection
{
    private readonly TcpClient client;
    private readonly NetworkStream stream;

    internal NetworkConnection(TcpClient client, ConcurrentQueue<(NetworkConnection, byte[]?)> inbox)
    {
        this.client = client;
        client.NoDelay = true;
        stream = client.GetStream();
        new Thread(() => Receive(inbox)) { IsBackground = true }.Start();
    }

    private void Receive(ConcurrentQueue<(NetworkConnection, byte[]?)> inbox)
    {
        try
        {
            var reader = new BinaryReader(stream);
            while (true)
            {
                int length = reader.ReadInt32();
                byte[] frame = reader.ReadBytes(length);
                if (frame.Length < length) break;
                inbox.Enqueue((this, frame));
            }
        }
        catch (Exception) { }
        inbox.Enqueue((this, null));
    }

    /// <summary>
    /// The frame is written at once, on the calling thread. Mirror instead collects messages into
    /// batches that its transport sends in NetworkLateUpdate.
    /// </summary>
    public void Send(Il2CppSystem.ArraySegment<byte> segment, int channelId)
    {
        try
        {
            lock (stream)
            {
                stream.Write(BitConverter.GetBytes(segment.Count));
                stream.Write(segment.Array);
            }
        }
        catch (Exception) { Disconnect(); }
    }

    internal void Disconnect() => client.Close();

    internal static void Handle(NetworkReader reader, Action<ushort> dispatch)
    {
        try { dispatch(reader.ReadUShort()); }
        catch (EndOfStreamException) { Console.WriteLine("[Mirror] Dropped a malformed frame."); }
    }
}

public sealed class NetworkConnectionToClient : NetworkConnection
{
    public readonly int connectionId;
    public NetworkIdentity? identity;
    public bool isReady;

    internal NetworkConnectionToClient(int connectionId, TcpClient client, ConcurrentQueue<(NetworkConnection, byte[]?)> inbox)
        : base(client, inbox) => this.connectionId = connectionId;

    private void BufferRpc(RpcMessage message, int channelId)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteUShort(NetworkMessages.GetId<RpcMessage>());
        writer.WriteUInt(message.netId);
        writer.WriteByte(message.componentIndex);
        writer.WriteUShort(message.functionHash);
        writer.WriteBytesAndSize(new Il2CppStructArray<byte>(message.payload.Array));
        Send(writer.ToArraySegment(), channelId);
        NetworkWriterPool.Return(writer);
    }
}

public static class NetworkServer
{
    private static readonly ConcurrentQueue<(NetworkConnection, byte[]?)> Inbox = new();
    private static readonly ConcurrentQueue<NetworkConnectionToClient> Accepted = new();
    private static readonly Dictionary<ushort, Action<NetworkConnectionToClient, NetworkReader>> Handlers = new();
    private static TcpListener? listener;
    private static int nextConnectionId = 1;

    public static bool active { get; private set; }
    public static readonly Dictionary<int, NetworkConnectionToClient> connections = new();
    public static Action<NetworkConnectionToClient>? OnConnectedEvent;
    public static Action<NetworkConnectionToClient>? OnDisconnectedEvent;

    public static void RegisterHandler<T>(Action<NetworkConnectionToClient, NetworkReader> handler) =>
        Handlers[NetworkMessages.GetId<T>()] = handler;

    /// <summary>Listens on 127.0.0.1 at the port.</summary>
    public static void Listen(int port)
    {
        // The argument is a TCP port here. Mirror's Listen takes the maximum number of connections
        // and leaves the address and port to its transport.
        var tcp = new TcpListener(IPAddress.Loopback, port);
        tcp.Start();
        listener = tcp;
        active = true;
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    TcpClient client = tcp.AcceptTcpClient();
                    Accepted.Enqueue(new NetworkConnectionToClient(Interlocked.Increment(ref nextConnectionId), client, Inbox));
                }
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
    }

    public static void Shutdown()
    {
        listener?.Stop();
        foreach (NetworkConnectionToClient conn in connections.Values) conn.Disconnect();
        connections.Clear();
        Inbox.Clear();
        Accepted.Clear();
        active = false;
    }

    public static void NetworkEarlyUpdate()
    {
        if (!active) return;
        while (Accepted.TryDequeue(out NetworkConnectionToClient? conn))
        {
            connections[conn.connectionId] = conn;
            OnConnectedEvent?.Invoke(conn);
        }
        while (Inbox.TryDequeue(out var item))
        {
            var conn = (NetworkConnectionToClient)item.Item1;
            if (item.Item2 == null)
            {
                if (connections.Remove(conn.connectionId)) OnDisconnectedEvent?.Invoke(conn);
                continue;
            }
            if (!connections.ContainsKey(conn.connectionId)) continue;
            var reader = new NetworkReader(new(new Il2CppStructArray<byte>(item.Item2)));
            NetworkConnection.Handle(reader, id =>
            {
                if (id == NetworkMessages.GetId<CommandMessage>())
                {
                    var (netId, componentIndex, functionHash, payload) = reader.ReadRemoteCall();
                    OnCommandMessage(conn, new CommandMessage { netId = netId, componentIndex = componentIndex, functionHash = functionHash, payload = payload }, Channels.Reliable);
                }
                else if (Handlers.TryGetValue(id, out var handler)) handler(conn, reader);
                else Console.WriteLine($"[Mirror] Unknown message id {id} from connection {conn.connectionId}.");
            });
        }
    }

    /// <summary>
    /// Commands are only logged in this stub. Mirror looks up the identity for the netId and
    /// invokes the command on the matching component.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void OnCommandMessage(NetworkConnectionToClient conn, CommandMessage msg, int channelId) =>
        Console.WriteLine($"[Mirror] Unknown command hash {msg.functionHash} for netId {msg.netId} from connection {conn.connectionId}.");
}

public static class NetworkClient
{
    private static readonly ConcurrentQueue<(NetworkConnection, byte[]?)> Inbox = new();
    private static readonly Dictionary<ushort, Action<NetworkReader>> Handlers = new();

    public static bool active { get; private set; }
    /// <summary>The connection to the host; null on the host itself.</summary>
    public static NetworkConnection? connection { get; private set; }
    public static Action? OnDisconnectedEvent;

    public static void RegisterHandler<T>(Action<NetworkReader> handler) => Handlers[NetworkMessages.GetId<T>()] = handler;

    /// <summary>Connects to a host on 127.0.0.1 at the port.</summary>
    public static void Connect(int port)
    {
        // The argument is a port, and the address is always loopback. Mirror's Connect takes an
        // address string and leaves the port to its transport.
        var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        connection = new NetworkConnection(client, Inbox);
        active = true;
    }

    /// <summary>The host's own client: it shares the server's process and needs no connection.</summary>
    public static void ConnectHost() => active = true;

    public static void Shutdown()
    {
        connection?.Disconnect();
        connection = null;
        Inbox.Clear();
        active = false;
    }

    public static void NetworkEarlyUpdate()
    {
        while (active && Inbox.TryDequeue(out var item))
        {
            if (item.Item1 != connection) continue;
            if (item.Item2 == null)
            {
                Shutdown();
                OnDisconnectedEvent?.Invoke();
                return;
            }
            var reader = new NetworkReader(new(new Il2CppStructArray<byte>(item.Item2)));
            NetworkConnection.Handle(reader, id =>
            {
                if (id == NetworkMessages.GetId<RpcMessage>())
                {
                    var (netId, componentIndex, functionHash, payload) = reader.ReadRemoteCall();
                    OnRPCMessage(new RpcMessage { netId = netId, componentIndex = componentIndex, functionHash = functionHash, payload = payload });
                }
                else if (Handlers.TryGetValue(id, out var handler)) handler(reader);
                else Console.WriteLine($"[Mirror] Unknown message id {id}.");
            });
        }
    }

    /// <summary>
    /// RPCs are only logged in this stub. Mirror looks up the spawned identity for the netId and
    /// invokes the RPC on the matching component.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void OnRPCMessage(RpcMessage message) =>
        Console.WriteLine($"[Mirror] Unknown RPC hash {message.functionHash} for netId {message.netId}.");
}
