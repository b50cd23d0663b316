/*
 * Checks that starting a server over an old-style config rewrites it into numbered sections in a
 * fixed order. Values carry over, including those of renamed keys, and the untouched old text is
 * saved as a backup. The config folder and server come from Host.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace TooManyLags.Tests;

public class ConfigLayoutTests : Host {
    /// <summary>
    /// The expected section headers, listed in the order they must appear in the rewritten file.
    /// </summary>
    static readonly string[] Sections = { "[00 - General]", "[01 - Simulation Settings]", "[02 - Default Ownership and Overrides]",
        "[03 - AI Mob Ownership]", "[04 - Grid Settings]", "[05 - Directional Grid Mode]", "[06 - Full Grid Mode]",
        "[07 - Camera Heading]", "[08 - PUP FPS Compatibility]", "[09 - Logs]", "[10 - Object Categories]" };

    // First start writes the same layout (PluginStartTests); an older file also keeps its values and a backup.
    [Fact]
    public void OlderLayoutIsMigratedIntoOrderedSectionsKeepingValuesAndABackup() {
        const string old = "[General]\nEnabled = false\nServerOwnedStaticBuildings = true\nHighTargetPingMs = 350\n";
        WriteConfig(Plugin.Id, old);
        using (Server()) {
            string config = ConfigText(Plugin.Id);
            // IndexOf gives -1 for a missing header. Sorting the positions then leaves them
            // unchanged only when the headers appear in this listed order.
            var positions = Sections.Select(section => config.IndexOf(section)).ToArray();
            Assert.DoesNotContain(-1, positions);
            Assert.Equal(positions.OrderBy(position => position), positions);
            Assert.Contains("## Enable TooManyLags for this server session. Clients follow the server; their local value is ignored.\nEnabled = false\n", config);
            // GridCellSizeMeters is absent from the old file, so the line comes with its written
            // default and its list of acceptable values.
            Assert.Contains("# Acceptable values: 4, 6.4, 8, 16\nGridCellSizeMeters = 4\n", config);
            Assert.Contains("\nServerOwnedStaticBuildingsByDefault = true\n", config);
            Assert.DoesNotContain("[General]", config);
            Assert.DoesNotContain("ServerOwnedStaticBuildings =", config);
            // A setting under its previous name keeps its value under the current one.
            Assert.Contains("\nServerFallbackPingMs = 350\n", config);
            Assert.DoesNotContain("HighTargetPingMs", config);
            // The backup must hold the old text byte for byte, not a rewritten form of it.
            Assert.Equal(old, File.ReadAllText(Path.Combine(ConfigFolder, Plugin.Id + ".cfg.pre-layout.bak")));
        }
    }
}
