// Stand-in for BepInEx's ManualLogSource: writes each message as one line to Console.Out.
namespace BepInEx.Logging;

using System;

public class ManualLogSource {
    internal static readonly ManualLogSource Host = new ManualLogSource("BepInEx");

    public ManualLogSource(string sourceName) {
        SourceName = sourceName;
    }

    public string SourceName { get; }

    public void LogInfo(object data) {
        Log("Info", data);
    }

    public void LogWarning(object data) {
        Log("Warning", data);
    }

    public void LogError(object data) {
        Log("Error", data);
    }

    /// <summary>
    /// Prints directly, whereas BepInEx raises LogEvent for whatever listeners are registered.
    /// </summary>
    private void Log(string level, object data) {
        Console.Out.WriteLine("[" + level + ":" + SourceName + "] " + data);
    }
}
