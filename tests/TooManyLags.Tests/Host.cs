using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TooManyLags.Tests;

// Test side of the host: a fresh config folder, captured console output, and a clean engine after each test.
public abstract class Host : IDisposable {
    readonly TextWriter original = Console.Out;
    readonly StringWriter output = new StringWriter();
    protected readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "tml-tests-" + Guid.NewGuid().ToString("N"));

    protected Host() {
        Directory.CreateDirectory(ConfigFolder);
        Paths.ConfigPath = ConfigFolder;
        Chainloader.PluginInfos.Clear();
        Console.SetOut(output);
    }

    protected string Log => output.ToString();

    protected string ConfigText(string guid) => File.ReadAllText(Path.Combine(ConfigFolder, guid + ".cfg"));

    public virtual void Dispose() {
        EngineLoop.Shutdown();
        Chainloader.PluginInfos.Clear();
        Console.SetOut(original);
        Application.isBatchMode = false;
        Directory.Delete(ConfigFolder, true);
    }
}
