// The stand-in game: the host program's part, no more. It loads the plug-in as BepInEx does, spawns
// and replicates the players of a walk over the Mirror stand-in, runs the engine's frame loop over
// the players and the plug-in's behaviours, and takes typed commands (see README.md).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Mirror;
using UnityEngine;

namespace Game;

public sealed class Walk
{
    private const float FixedStep = 0.02f;
    private static bool pluginsLoaded;

    private readonly ConcurrentQueue<string> commands = new();
    /// <summary>The engine's clock runs from the start of the process, across walks.</summary>
    private static readonly Stopwatch clock = Stopwatch.StartNew();
    private float lastFrame, fixedTime, holdUntil;
    private uint nextNetId = 2;
    private Vector3 look = Vector3.forward;
    private float crouch;
    private bool grounded = true;

    public PlayerCharacter? Local { get; private set; }
    public bool Running { get; private set; }

    // Markers for the game's own messages; their ids come from their names.
    private struct WelcomeMessage { }
    private struct PoseMessage { }
    private struct DespawnMessage { }
    private struct ChatMessage { }

    /// <summary>Creates each BepInPlugin in the plug-in's assembly and calls its Load, once a process.</summary>
    public static void LoadPlugins()
    {
        if (pluginsLoaded) return;
        pluginsLoaded = true;
        // Only this one named assembly is searched, and its plug-ins load in type order. BepInEx
        // instead scans every assembly in its plugins folder and orders plug-ins by their declared
        // dependencies.
        foreach (Type type in Assembly.Load("BigWalkLeash").GetTypes())
        {
            if (type.IsAbstract || !typeof(BasePlugin).IsAssignableFrom(type) || type.GetCustomAttribute<BepInPluginAttribute>() == null) continue;
            ((BasePlugin)Activator.CreateInstance(type)!).Load();
        }
    }

    public void Host(int port)
    {
        NetworkServer.OnConnectedEvent = conn =>
        {
            conn.identity = new NetworkIdentity(nextNetId++);
            conn.isReady = true;
            NetworkWriterPooled welcome = Write<WelcomeMessage>(w => w.WriteUInt(conn.identity.netId));
            conn.Send(welcome.ToArraySegment(), Channels.Reliable);
            NetworkWriterPool.Return(welcome);
        };
        NetworkServer.OnDisconnectedEvent = conn =>
        {
            if (conn.identity == null) return;
            Despawn(conn.identity.netId);
            Send(Write<DespawnMessage>(w => w.WriteUInt(conn.identity.netId)), null);
        };
        NetworkServer.RegisterHandler<PoseMessage>((conn, reader) =>
        {
            uint netId = reader.ReadUInt();
            Pose pose = ReadPose(reader);
            // A player moves only their own body.
            if (conn.identity?.netId != netId) return;
            ApplyPose(netId, pose);
            Send(WritePose(netId, pose), conn);
        });
        NetworkServer.RegisterHandler<ChatMessage>((conn, reader) =>
        {
            if (conn.identity != null) Chat(conn.identity.netId, Encoding.UTF8.GetString(reader.ReadBytesAndSize()));
        });
        PlayerTexter.send = (player, text) => Chat(player.playerNetworking.netId, text);
        NetworkServer.Listen(port);
        NetworkClient.ConnectHost();
        Spawn(1);
        Console.WriteLine($"Hosting a walk on 127.0.0.1:{port}. You are player 1.");
    }

    public void Join(int port)
    {
        NetworkClient.RegisterHandler<WelcomeMessage>(reader =>
        {
            uint netId = reader.ReadUInt();
            Spawn(netId);
            Console.WriteLine($"Joined the walk. You are player {netId}.");
        });
        NetworkClient.RegisterHandler<PoseMessage>(reader => ApplyPose(reader.ReadUInt(), ReadPose(reader)));
        NetworkClient.RegisterHandler<DespawnMessage>(reader => Despawn(reader.ReadUInt()));
        NetworkClient.RegisterHandler<ChatMessage>(reader =>
            PrintChat(reader.ReadUInt(), Encoding.UTF8.GetString(reader.ReadBytesAndSize())));
        NetworkClient.OnDisconnectedEvent = () =>
        {
            Console.WriteLine("Disconnected from the walk.");
            foreach (PlayerCharacter other in PlayerCharacter.allPlayerCharacters.Where(p => !p.isLocalPlayer).ToList()) other.Remove();
        };
        PlayerTexter.send = (_, text) => Send(Write<ChatMessage>(w => w.WriteBytesAndSize(new(Encoding.UTF8.GetBytes(text)))), null);
        NetworkClient.Connect(port);
        Running = true;
    }

    /// <summary>Leaves the walk: the network stops and every player goes.</summary>
    public void Quit()
    {
        NetworkServer.Shutdown();
        NetworkClient.Shutdown();
        foreach (PlayerCharacter player in PlayerCharacter.allPlayerCharacters.ToList()) player.Remove();
        Local = null;
        Running = false;
    }

    /// <summary>Queues a typed command; it is applied at the next frame.</summary>
    public void Type(string line) => commands.Enqueue(line);

    /// <summary>Runs frames in real time, about 60 a second, until quit.</summary>
    public void Run()
    {
        while (Running)
        {
            float start = Now;
            Frame();
            int rest = (int)((1f / 60f - (Now - start)) * 1000f);
            if (rest > 0) System.Threading.Thread.Sleep(rest);
        }
    }

    private static float Now => (float)clock.Elapsed.TotalSeconds;

    /// <summary>One engine frame: received frames, fixed steps, Update, arms and LateUpdate, OnGUI.</summary>
    public void Frame()
    {
        Time.unscaledTime = Now;
        Time.deltaTime = Time.unscaledTime - lastFrame;
        lastFrame = Time.unscaledTime;
        ApplyCommands();
        NetworkServer.NetworkEarlyUpdate();
        NetworkClient.NetworkEarlyUpdate();

        // Physics catches up with real time, at most five steps a frame.
        fixedTime = Math.Max(fixedTime, Time.unscaledTime - 5 * FixedStep);
        // These fixed steps are 0.02 s, which is Unity's default. At most five run per frame, so
        // no more than 0.1 s of physics is made up. Unity's default limit lets about a third of a
        // second be caught up in one frame.
        for (; fixedTime + FixedStep <= Time.unscaledTime; fixedTime += FixedStep)
        {
            foreach (PlayerCharacter player in PlayerCharacter.allPlayerCharacters) player.mover.FixedUpdate();
            if (Local != null) Local.Place(Local.kernal.position + Local.rb.linearVelocity * FixedStep, look, crouch, grounded);
        }

        SendToBehaviours("Update");
        foreach (PlayerCharacter player in PlayerCharacter.allPlayerCharacters) player.arms.LateUpdate();
        SendToBehaviours("LateUpdate");
        // A fresh GUI pass is made once per frame.
        GUILayout.pass = new GUIPass();
        // OnGUI is called once per frame here. Unity calls it several times per frame, once for
        // each GUI event such as layout, repaint and input.
        SendToBehaviours("OnGUI");
        GUILayout.typedSliders.Clear();
        GUILayout.typedClick = null;
        Input.keysDown.Clear();
        Input.mouseScrollDelta = Vector2.zero;

        if (Local != null) SendPose();
    }

    private static void SendToBehaviours(string message)
    {
        foreach (MonoBehaviour behaviour in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
        {
            try { behaviour.SendMessage(message); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Exception] {behaviour.GetType().Name}.{message}: {e.InnerException}"); }
        }
    }

    /// <summary>Applies waiting commands; each key, wheel or panel input gets a frame of its own.</summary>
    private void ApplyCommands()
    {
        while (Time.unscaledTime >= holdUntil && commands.TryPeek(out string? line))
        {
            string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string verb = words.Length > 0 ? words[0] : "", rest = words.Length > 1 ? words[1] : "";
            if (verb is "key" or "scroll" or "slide" or "click" && (Input.keysDown.Count > 0 || Input.mouseScrollDelta.y != 0 ||
                GUILayout.typedSliders.Count > 0 || GUILayout.typedClick != null)) return;
            commands.TryDequeue(out _);
            try { Apply(verb, rest); }
            catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException) { Console.WriteLine($"Could not read \"{line}\": {e.Message}"); }
        }
    }

    private void Apply(string verb, string rest)
    {
        float[] numbers = verb is "say" or "click" or "key" or "ground" ? Array.Empty<float>()
            : rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(n => float.Parse(n, CultureInfo.InvariantCulture)).ToArray();
        switch (verb)
        {
            case "key": Input.keysDown.Add(Enum.Parse<KeyCode>(rest, true)); break;
            case "scroll": Input.mouseScrollDelta = new Vector2(0f, numbers[0]); break;
            case "goto": Local?.Place(Vec(numbers), look, crouch, grounded); break;
            case "walk": if (Local != null) Local.mover.walkVelocity = Vec(numbers); break;
            case "look": look = Vec(numbers); Local?.Place(Local.kernal.position, look, crouch, grounded); break;
            case "crouch": crouch = Mathf.Clamp01(numbers[0]); Local?.Place(Local.kernal.position, look, crouch, grounded); break;
            case "ground": grounded = rest == "on"; Local?.Place(Local.kernal.position, look, crouch, grounded); break;
            case "say": Local?.texter.CompleteInput(rest); break;
            case "slide": GUILayout.typedSliders[(int)numbers[0]] = numbers[1]; break;
            case "click": GUILayout.typedClick = rest; break;
            case "wait": holdUntil = Time.unscaledTime + numbers[0]; break;
            case "show": Show(); break;
            case "quit": Quit(); Console.WriteLine("Left the walk."); break;
            default: Console.WriteLine($"Unknown command \"{verb}\"."); break;
        }
    }

    private static Vector3 Vec(float[] n) => new(n[0], n[1], n[2]);

    private static void Show()
    {
        foreach (PlayerCharacter p in PlayerCharacter.allPlayerCharacters)
            Console.WriteLine($"player {p.playerNetworking.netId}{(p.isLocalPlayer ? " (local)" : "")} at {p.kernal.position} velocity {p.rb.linearVelocity}");
        foreach (LineRenderer line in UnityEngine.Object.FindObjectsOfType<LineRenderer>())
        {
            int count = line.positionCount;
            if (line.useWorldSpace)
                Console.WriteLine($"rope from {line.GetPosition(0)} middle {line.GetPosition(count / 2)} to {line.GetPosition(count - 1)} colour {line.startColor} width {line.widthMultiplier:0.000}");
            else
            {
                Transform ring = line.transform;
                Vector3 sum = Vector3.zero;
                for (int i = 0; i < count; i++) sum += line.GetPosition(i);
                Console.WriteLine($"collar at {ring.position + ring.rotation * (sum / count)} radius {(line.GetPosition(0) - sum / count).magnitude:0.000} colour {line.startColor}");
            }
        }
        GUIPass pass = GUILayout.pass;
        if (pass.title != null)
            Console.WriteLine($"panel \"{pass.title}\" scale {pass.scale:0.00}: labels {string.Join(" | ", pass.labels)}; sliders {string.Join(" ", pass.sliders.Select(v => v.ToString("0.00", CultureInfo.InvariantCulture)))}; buttons {string.Join(" | ", pass.buttons)}");
    }

    private void Spawn(uint netId)
    {
        Local = new PlayerCharacter(netId, true);
        PlayerCharacter.allPlayerCharacters.Add(Local);
        // The host starts at the origin facing +z; each joining player starts 3 m ahead of it, facing back.
        look = netId == 1 ? Vector3.forward : -Vector3.forward;
        Local.Place(netId == 1 ? Vector3.zero : new Vector3(2f * (netId - 2), 0f, 3f), look, crouch, grounded);
        Running = true;
    }

    private static void Despawn(uint netId) =>
        PlayerCharacter.allPlayerCharacters.FirstOrDefault(p => p.playerNetworking.netId == netId && !p.isLocalPlayer)?.Remove();

    private readonly record struct Pose(Vector3 Position, Vector3 Look, Vector3 Velocity, float Crouch, bool Grounded);

    private void SendPose() =>
        Send(WritePose(Local!.playerNetworking.netId, new Pose(Local.kernal.position, look, Local.rb.linearVelocity, crouch, grounded)), null);

    private static NetworkWriterPooled WritePose(uint netId, Pose pose) => Write<PoseMessage>(w =>
    {
        w.WriteUInt(netId);
        foreach (Vector3 v in new[] { pose.Position, pose.Look, pose.Velocity })
        {
            w.WriteFloat(v.x); w.WriteFloat(v.y); w.WriteFloat(v.z);
        }
        w.WriteFloat(pose.Crouch);
        w.WriteByte(pose.Grounded ? (byte)1 : (byte)0);
    });

    private static Pose ReadPose(NetworkReader reader) =>
        new(ReadVector(reader), ReadVector(reader), ReadVector(reader), reader.ReadFloat(), reader.ReadByte() == 1);

    /// <summary>Moves a remote player as their own game placed them; an unknown id spawns them.</summary>
    private static void ApplyPose(uint netId, Pose pose)
    {
        PlayerCharacter? player = PlayerCharacter.allPlayerCharacters.FirstOrDefault(p => p.playerNetworking.netId == netId);
        if (player == null)
        {
            player = new PlayerCharacter(netId, false);
            PlayerCharacter.allPlayerCharacters.Add(player);
        }
        if (player.isLocalPlayer) return;
        player.Place(pose.Position, pose.Look, pose.Crouch, pose.Grounded);
        player.rb.linearVelocity = pose.Velocity;
    }

    private static Vector3 ReadVector(NetworkReader reader) => new(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());

    /// <summary>The host prints a chat line and hands it to every joined player.</summary>
    private static void Chat(uint netId, string text)
    {
        PrintChat(netId, text);
        Send(Write<ChatMessage>(w =>
        {
            w.WriteUInt(netId);
            w.WriteBytesAndSize(new(Encoding.UTF8.GetBytes(text)));
        }), null);
    }

    private static void PrintChat(uint netId, string text) => Console.WriteLine($"[chat] Player {netId}: {text}");

    private static NetworkWriterPooled Write<T>(Action<NetworkWriterPooled> body)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteUShort(NetworkMessages.GetId<T>());
        body(writer);
        return writer;
    }

    /// <summary>
    /// A joined player sends to the host; the host hands the message to every ready joined player
    /// but the one it came from.
    /// </summary>
    private static void Send(NetworkWriterPooled writer, NetworkConnectionToClient? except)
    {
        if (!NetworkServer.active) NetworkClient.connection?.Send(writer.ToArraySegment(), Channels.Reliable);
        foreach (NetworkConnectionToClient conn in NetworkServer.connections.Values)
            if (conn != except && conn.isReady) conn.Send(writer.ToArraySegment(), Channels.Reliable);
        NetworkWriterPool.Return(writer);
    }
}
