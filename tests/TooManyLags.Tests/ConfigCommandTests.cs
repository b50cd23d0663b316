/*
 * Tests of the tml_config console command. On the server it lists settings marked live or restart,
 * shows help for one setting, and saves valid values to the plugin's config file. It refuses
 * invalid values, invalid combinations and unknown names, leaving the file unchanged. From a
 * client, a change is applied only when the player's name is in adminlist.txt; Applied is the
 * exact reply expected for a live change.
 */
using System.Globalization;
using System.IO;
using Xunit;

namespace TooManyLags.Tests;

public class ConfigCommandTests : Host {
    const string Applied = "SERVER: MovementRotationCheckIntervalSeconds = 0.2 (saved and applied; existing handoffs remain protected).";

    [Fact]
    public void ServerConsoleListsShowsAndSavesSettings() {
        using var server = Server();
        string list = server.Execute("tml_config list");
        Assert.StartsWith("SERVER settings (live/restart):", list);
        Assert.Contains("\nMovementRotationCheckIntervalSeconds = 0.1 [live]\n", list);
        Assert.DoesNotContain("EnableLogs", list);
        // The setting name is matched regardless of case; the reply begins with the value and its
        // mode, then the help text.
        Assert.StartsWith("GridCellSizeMeters = 4 [restart]\nServer only; restart required.", server.Execute("tml_config gridcellsizemeters"));

        Assert.Equal(Applied, server.Execute("tml_config MovementRotationCheckIntervalSeconds 0.2"));
        Assert.Equal("SERVER: GridCellSizeMeters = 8 (saved). Takes effect after server restart; the current session is unchanged.",
            server.Execute("tml_config GridCellSizeMeters 8"));
        // A restart setting is saved, but the running session keeps 4, so the listing shows both
        // values.
        Assert.Contains("\nGridCellSizeMeters = 8 [restart pending; active: 4]\n", server.Execute("tml_config list"));
        string config = ConfigText(Plugin.Id);
        Assert.Contains("\nMovementRotationCheckIntervalSeconds = 0.2\n", config);
        Assert.Contains("\nGridCellSizeMeters = 8\n", config);
        Assert.Contains("[04 - Grid Settings]", config);
    }

    [Fact]
    public void ServerConsoleRefusesInvalidValuesAndCombinations() {
        using var server = Server();
        Assert.StartsWith("Invalid value for GridCellSizeMeters.\n", server.Execute("tml_config GridCellSizeMeters 5"));
        // Square3x3 conflicts with the current 4 m cells, so it is refused before anything is
        // saved.
        Assert.Equal("Invalid grid combination: 4-metre cells require Rounded5x5 or Rounded7x7. Change the other setting first.",
            server.Execute("tml_config GridCoveragePattern Square3x3"));
        Assert.StartsWith("Invalid ownership combination: KeepOwnershipOnCellExit=false requires Server-Side Simulation",
            server.Execute("tml_config KeepOwnershipOnCellExit false"));
        Assert.Equal("Unknown setting. Use tml_config list.", server.Execute("tml_config GridSize 8"));
        // After the refusals, the file must still hold the values it had before them.
        string config = ConfigText(Plugin.Id);
        Assert.Contains("\nGridCellSizeMeters = 4\n", config);
        Assert.Contains("\nGridCoveragePattern = Rounded7x7\n", config);
        Assert.Contains("\nKeepOwnershipOnCellExit = true\n", config);
    }

    [Fact]
    public void ClientConsoleChangesServerSettingsOnlyAsAdmin() {
        // Written before the server starts. A client started with this name counts as admin,
        // because the server compares the name each client announces with this list.
        File.WriteAllText(Path.Combine(ConfigFolder, "adminlist.txt"), "alice\n");
        using var server = Server();
        void Request(string name, string reply) {
            using var client = new Peer("client", "--port", server.Port.ToString(CultureInfo.InvariantCulture), "--name", name,
                "--config", Path.Combine(ConfigFolder, name));
            // The server's own loop keeps running while it waits for the child to report that it
            // joined.
            Assert.True(server.RunUntil(() => client.Output.Contains("joined"), 20), client.Output);
            client.Send("tml_config MovementRotationCheckIntervalSeconds 0.2");
            Assert.True(server.RunUntil(() => client.Output.Contains(reply), 20), client.Output);
        }

        Request("bob", "Server configuration requires admin rights (adminlist.txt).");
        // The non-admin request must leave the saved value at 0.1.
        Assert.Contains("\nMovementRotationCheckIntervalSeconds = 0.1\n", ConfigText(Plugin.Id));
        Request("alice", Applied);
        Assert.Contains("\nMovementRotationCheckIntervalSeconds = 0.2\n", ConfigText(Plugin.Id));
    }
}
