/*
 * Checks that a client joining a server with server ownership enabled switches the two settings
 * read through Fgn to follow the server. Disposing the client sets them back, and Obberio's config
 * file keeps the value written before the test.
 */
using System.IO;
using Xunit;

namespace TooManyLags.Tests;

public class ClientSessionTests : Host {
    [Fact]
    public void ClientFollowsTheServerSessionAndRestoresFgnWhenItEnds() {
        WriteConfig(Obberio, "[Server]\nEnableServerOwnership = true\n\n[Creatures]\nEnableCreatureOwnershipBalancing = false\n");
        using var server = new Peer("server", "--port", "0", "--config", Path.Combine(ConfigFolder, "server"));
        using var client = Client(server.Port, "alice");

        // Polls up to 20 s because the session applies only after joining.
        Assert.True(client.RunUntil(() => !(bool)Fgn("FiresGhettoNetworkMod", "ConfigEnableServerOwnership"), 20), Log);
        Assert.True((bool)Fgn("CreatureOwnership", "ConfigEnabled"));
        Assert.DoesNotContain("Server-controlled startup failed", Log);

        client.Dispose();
        Assert.True((bool)Fgn("FiresGhettoNetworkMod", "ConfigEnableServerOwnership"), Log);
        Assert.False((bool)Fgn("CreatureOwnership", "ConfigEnabled"));
        Assert.Contains("EnableServerOwnership = true", ConfigText(Obberio));
    }
}
