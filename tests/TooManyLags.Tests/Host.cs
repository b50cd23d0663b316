using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using GameHost = TooManyLags.Example.Host;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TooManyLags.Tests;

// Test side of the host: a fresh config folder, captured console output, and a clean engine after each test.
public abstract class Host : IDisposable {
    readonly TextWriter original = Console.Out;
    readonly StringWriter output = new StringWriter();
    protected const string Obberio = "com.Fire.FiresGhettoNetworkMod";
    protected readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "tml-tests-" + Guid.NewGuid().ToString("N"));

    protected Host() {
        Directory.CreateDirectory(ConfigFolder);
        // BepInEx writes config files into the per-test folder, so ConfigText and WriteConfig see
        // the same files the plugins use.
        Paths.ConfigPath = ConfigFolder;
        // Plugins registered by an earlier test would otherwise still count as loaded.
        Chainloader.PluginInfos.Clear();
        Console.SetOut(output);
    }

    // The example host in this process. The test thread plays the game's main thread, which Unity gives its own
    // synchronization context before any plugin loads (xunit sets its own for the test method).
    protected GameHost Server() {
        // This must run before the host starts so plugins pick up Unity's context and not the one
        // xunit installed.
        UnitySynchronizationContext.InitializeSynchronizationContext();
        return GameHost.Server(0, ConfigFolder);
    }

    protected GameHost Client(int port, string name) {
        UnitySynchronizationContext.InitializeSynchronizationContext();
        return GameHost.Client(port, name, ConfigFolder);
    }

    protected string Log => output.ToString();

    // On the server: the peer id of the client that joined as `name` (0 while it has not).
    protected static long Uid(string name) => ZNet.instance.GetPeers().Where(peer => peer.m_socket.GetHostName() == name).Select(peer => peer.m_uid).FirstOrDefault();

    protected string ConfigText(string guid) => File.ReadAllText(Path.Combine(ConfigFolder, guid + ".cfg"));

    protected void WriteConfig(string guid, string text) => File.WriteAllText(Path.Combine(ConfigFolder, guid + ".cfg"), text);

    // A static field of FiresGhettoNetworking's internal types, as TooManyLags reaches it; a config entry gives its value.
    protected static object Fgn(string type, string field) {
        object value = typeof(FiresGhettoNetworkMod.FiresGhettoNetworkMod).Assembly.GetType("FiresGhettoNetworkMod." + type, true)
            .GetField(field, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);
        // Config-backed flags come back as their bool value; any other field comes back as it is.
        return value is ConfigEntry<bool> entry ? entry.Value : value;
    }

    public virtual void Dispose() {
        // The engine stops before the console is restored, and the folder it writes into is
        // deleted last.
        EngineLoop.Shutdown();
        Chainloader.PluginInfos.Clear();
        Console.SetOut(original);
        Application.isBatchMode = false;
        Directory.Delete(ConfigFolder, true);
    }

    // The other side of a session: the example host in its own process (one game lives in a process); stdin takes console lines.
    protected sealed class Peer : IDisposable {
        readonly Process process;
        readonly StringBuilder lines = new StringBuilder();

        public Peer(params string[] arguments) {
            var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
            foreach (string argument in arguments) {
                start.ArgumentList.Add(argument);
            }
            process = Process.Start(start)!;
            // Output lines arrive on a thread-pool thread, so every access to the buffer locks it.
            // When the stream ends, Data is null and only a line break is added.
            process.OutputDataReceived += (_, line) => { lock (lines) lines.AppendLine(line.Data); };
            process.BeginOutputReadLine();
        }

        public string Output { get { lock (lines) return lines.ToString(); } }

        public int Id => process.Id;

        // A server started with --port 0 prints the port it listens on.
        public int Port {
            get {
                Assert.True(Wait(() => Output.Contains("listening on"), 20), "example server did not start:\n" + Output);
                return int.Parse(Regex.Match(Output, @"listening on 127\.0\.0\.1:(\d+)").Groups[1].Value);
            }
        }

        public void Send(string line) {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        public bool Exited(double seconds) => process.WaitForExit(TimeSpan.FromSeconds(seconds));

        public void Dispose() {
            if (!process.HasExited) {
                // Kill(true) also ends any child processes, and WaitForExit then makes sure the
                // process is gone before its handle is released.
                process.Kill(true);
            }
            process.WaitForExit();
            process.Dispose();
        }
    }

    protected static bool Wait(Func<bool> condition, double seconds) {
        var clock = Stopwatch.StartNew();
        // Polls every 20 ms. The condition is checked once more after the deadline, so a change
        // during the last sleep still counts.
        while (!condition() && clock.Elapsed.TotalSeconds < seconds) {
            Thread.Sleep(20);
        }
        return condition();
    }
}
