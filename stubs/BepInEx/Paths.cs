// Stand-in for BepInEx's Paths: where plugin configuration files live.
namespace BepInEx;

using System.IO;

public static class Paths {
    private static string configPath;

    // Defaults to BepInEx/config under the current directory; tests may point it elsewhere.
    public static string ConfigPath {
        get => configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        set => configPath = value;
    }
}
