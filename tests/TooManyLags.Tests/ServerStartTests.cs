/*
 * Starts a server under three configs and checks the FGN settings TooManyLags leaves for the
 * session. By default it turns on server authority, simulation, station routing and creature
 * ownership while both server ownership settings stay off, yet the OBBERIO config file still reads
 * EnableServerSideSimulation = false, so the change is not saved. With
 * AutoConfigureFiresGhettoNetworking off, TooManyLags must stay inactive and name the missing
 * setting. With NoServerSideSimulation set, it must leave simulation off and not log itself as
 * inactive.
 */
using Xunit;

namespace TooManyLags.Tests;

public class ServerStartTests : Host {
    [Fact]
    public void DefaultServerStartsFgnSimulationForTheSessionOnly() {
        using (Server()) {
            Assert.Contains("TooManyLags enabled FiresGhettoNetworking Server-Side Simulation for this session", Log);
            Assert.DoesNotContain("inactive", Log);
            Assert.True((bool)Fgn("ServerAuthorityPatches", "SimulationActive"));
            Assert.True((bool)Fgn("FiresGhettoNetworkMod", "ConfigEnableServerAuthority"));
            Assert.False((bool)Fgn("FiresGhettoNetworkMod", "ConfigEnableServerOwnership"));
            Assert.False((bool)Fgn("FiresGhettoNetworkMod", "ConfigEnableServerOwnershipSelective"));
            Assert.True((bool)Fgn("StationRouter", "ConfigEnabled"));
            Assert.True((bool)Fgn("CreatureOwnership", "ConfigEnabled"));
            Assert.Contains("EnableServerSideSimulation = false", ConfigText(Obberio));
        }
    }

    [Fact]
    public void ManualSetupNamesTheFgnSettingThatIsMissing() {
        WriteConfig(Plugin.Id, "[00 - General]\nAutoConfigureFiresGhettoNetworking = false\n");
        using (Server()) {
            Assert.Contains("TooManyLags inactive: required OBBERIO session settings could not be applied.", Log);
            // The log names the exact setting and the value an admin must set by hand.
            Assert.Contains("Set OBBERIO 'EnableServerSideSimulation' to True for this TML mode and restart.", Log);
            Assert.False((bool)Fgn("ServerAuthorityPatches", "SimulationActive"));
        }
    }

    [Fact]
    public void NoServerSideSimulationLeavesSimulationOnPlayers() {
        WriteConfig(Plugin.Id, "[01 - Simulation Settings]\nNoServerSideSimulation = true\n");
        using (Server()) {
            Assert.DoesNotContain("Server-Side Simulation for this session", Log);
            Assert.DoesNotContain("inactive", Log);
            Assert.False((bool)Fgn("ServerAuthorityPatches", "SimulationActive"));
            Assert.False((bool)Fgn("FiresGhettoNetworkMod", "ConfigEnableServerAuthority"));
        }
    }
}
