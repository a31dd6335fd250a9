using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BigWalkLeash;
using Game;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// The plug-in is loaded once per test process, as the stand-in game loads it, in a folder of its
/// own. Each test gets the config as it was at load, no links, and a walk of its own; other
/// players are stand-in game processes in folders of their own.
/// </summary>
public abstract class WalkTest : IDisposable
{
    protected static readonly string ConfigPath;
    protected static readonly string ConfigAtLoad;
    protected static readonly StringWriter Output = new();
    protected readonly Walk Walk = new();
    private readonly int outputStart = Output.ToString().Length;
    private readonly List<Peer> peers = new();

    static WalkTest()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("leash-test-").FullName);
        Console.SetOut(Output);
        Walk.LoadPlugins();
        ConfigPath = Path.GetFullPath("BepInEx/config/com.belnetix.bigwalk.leash.cfg");
        ConfigAtLoad = File.ReadAllText(ConfigPath);
    }

    protected WalkTest()
    {
        File.WriteAllText(ConfigPath, ConfigAtLoad);
        LeashConfig.ReloadFromDisk();
        LeashState.Clear();
        Input.keysDown.Clear();
        Input.mouseScrollDelta = Vector2.zero;
    }

    public void Dispose()
    {
        foreach (Peer peer in peers) peer.Dispose();
        Walk.Quit();
        LeashState.Clear();
        // One frame lets the controller drop the ropes of this test's links.
        Walk.Frame();
    }

    /// <summary>What this process has printed since the test began.</summary>
    protected string Printed => Output.ToString()[outputStart..];

    protected static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Runs frames of this process's walk until the condition holds.</summary>
    protected void Until(Func<bool> condition, double seconds = 10)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("The walk never reached the expected state.");
            Walk.Frame();
            Thread.Sleep(10);
        }
    }

    /// <summary>Runs frames of this process's walk for a while.</summary>
    protected void Frames(double seconds)
    {
        var clock = Stopwatch.StartNew();
        Until(() => clock.Elapsed.TotalSeconds >= seconds, seconds + 5);
    }

    /// <summary>Types commands into this process's walk and runs frames until each has been applied.</summary>
    protected void Type(params string[] lines)
    {
        foreach (string line in lines)
        {
            Walk.Type(line);
            Frames(0.05);
        }
    }

    /// <summary>Hosts a walk here and lets the players join it, each from its own stand-in game.</summary>
    protected Peer[] HostWith(int players, string? config = null)
    {
        Port = FreePort();
        Walk.Host(Port);
        return Enumerable.Range(0, players).Select(_ => Join(config)).ToArray();
    }

    protected int Port { get; private set; }

    protected Peer Join(string? config = null)
    {
        var peer = new Peer("join", Port, config);
        peers.Add(peer);
        int before = PlayerCharacter.allPlayerCharacters.Count;
        Until(() => PlayerCharacter.allPlayerCharacters.Count > before && peer.Printed("Joined the walk."));
        return peer;
    }

    protected Peer Start(string mode, int port)
    {
        var peer = new Peer(mode, port, null);
        peers.Add(peer);
        return peer;
    }

    protected static PlayerCharacter Player(uint netId) =>
        PlayerCharacter.allPlayerCharacters.Single(p => p.playerNetworking.netId == netId);

    /// <summary>A check that a show prints that many lines starting with the text.</summary>
    protected static Func<string[], bool> Shows(int count, string start = "rope from") =>
        shown => shown.Count(line => line.StartsWith(start)) == count;

    private protected static LeashLink[] Links => LeashState.All.ToArray();

    protected static string ConfigWith(string key, string value) =>
        string.Join('\n', ConfigAtLoad.Split('\n').Select(line => line.StartsWith(key + " = ") ? $"{key} = {value}" : line));

    /// <summary>Edits the config file of this process's walk, as a player would in a text editor.</summary>
    protected static void EditConfig(string key, string value) => File.WriteAllText(ConfigPath, ConfigWith(key, value));

    /// <summary>Another player: a stand-in game process in a folder of its own.</summary>
    protected sealed class Peer : IDisposable
    {
        private readonly Process process;
        private readonly List<string> lines = new();
        public readonly string Folder = Directory.CreateTempSubdirectory("leash-peer-").FullName;
        private int shows;

        public Peer(string mode, int port, string? config)
        {
            if (config != null)
            {
                Directory.CreateDirectory(Path.Combine(Folder, "BepInEx/config"));
                File.WriteAllText(Path.Combine(Folder, "BepInEx/config/com.belnetix.bigwalk.leash.cfg"), config);
            }
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = Folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "Game.dll"), mode, port.ToString() }) start.ArgumentList.Add(arg);
            process = Process.Start(start)!;
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
        }

        public string[] Lines { get { lock (lines) return lines.ToArray(); } }

        public bool Printed(string text) => Lines.Any(line => line.Contains(text));

        public void Type(string line)
        {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        /// <summary>What this player's show prints, while the test's own walk runs on.</summary>
        public string[] Show(WalkTest test)
        {
            string end = $"end-of-show-{++shows}";
            int from = Lines.Length;
            Type("show");
            Type(end);
            test.Until(() => Printed(end));
            return Lines.Skip(from).TakeWhile(line => !line.Contains(end)).ToArray();
        }

        /// <summary>Shows until what is shown passes the check.</summary>
        public string[] ShowUntil(WalkTest test, Func<string[], bool> check, double seconds = 10)
        {
            string[] shown = Array.Empty<string>();
            test.Until(() => check(shown = Show(test)), seconds);
            return shown;
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill(true);
            process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
