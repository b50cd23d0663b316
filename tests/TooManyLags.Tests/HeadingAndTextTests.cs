using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using GameHost = TooManyLags.Example.Host;

namespace TooManyLags.Tests;

// Two players in their own processes beside a sign at (0, 2) the server placed: `north` stands at (0, 10), `south` at (0, -6).
// Facing south (180°) the sign is 8 m ahead of north and 8 m behind south; facing north (0°) the other way round.
public class HeadingAndTextTests : Host {
    static readonly int Coverage = "botanic.toomanylags.fgnaddon.cameraCoverageConfigured".GetStableHashCode();
    static readonly int SignText = "text".GetStableHashCode();
    GameHost server;

    [Fact]
    public void PublishedHeadingDecidesWhichPlayerTheGridGivesTheSign() {
        // Join, Place and Arrange all go through the `server` field, so it is assigned here.
        using (server = Server())
        using (var north = Join("north"))
        using (var south = Join("south")) {
            ZDO sign = Arrange(north, south);
            // Both face south here: north has the sign 8 m ahead, south has it 8 m behind.
            Assert.True(server.RunUntil(() => sign.GetOwner() == Uid("north"), 20), "sign owner " + sign.GetOwner());

            Place(north, "north", 10, 0);
            Place(south, "south", -6, 0);
            // Now both face north, so the sign is 8 m ahead of south and behind north.
            Assert.True(server.RunUntil(() => sign.GetOwner() == Uid("south"), 20), "sign owner " + sign.GetOwner());
        }
    }

    [Fact]
    public void WritingASignWaitsForOwnershipAndKeepsItWithTheWriter() {
        using (server = Server())
        using (var north = Join("north"))
        using (var south = Join("south")) {
            ZDO sign = Arrange(north, south);
            Assert.True(server.RunUntil(() => sign.GetOwner() == Uid("north"), 20), "sign owner " + sign.GetOwner());

            south.Send("use " + sign.m_uid + " hello");
            Assert.True(server.RunUntil(() => south.Output.Contains(sign.m_uid + " now reads 'hello'; owner=me (south)."), 20), south.Output);
            // The dialog opens only after south owns the sign, and this line shows the request had
            // to wait.
            Assert.Contains("The text dialog of " + sign.m_uid + " waits for the server.", south.Output);
            Assert.True(server.RunUntil(() => sign.GetString(SignText) == "hello", 20));

            // North turns away and back, which hands it the sign when nobody edits it; south still stands at the sign.
            Place(north, "north", 10, 0);
            Place(north, "north", 10, 180);
            // The result is not checked; this only gives the grid 8 s to move the sign before the
            // owner is asserted.
            server.RunUntil(() => sign.GetOwner() != Uid("south"), 8);
            Assert.Equal(Uid("south"), sign.GetOwner());

            north.Send("use " + sign.m_uid + " mine");
            Assert.True(server.RunUntil(() => north.Output.Contains("TooManyLags: Text editing was cancelled or the object is busy. Please try again."), 20), north.Output);
            // North's refused edit must leave south's text in place.
            Assert.Equal("hello", sign.GetString(SignText));
            north.Send("objects");
            Assert.True(server.RunUntil(() => north.Output.Contains(" sign (0.0, 0.0, 2.0) owner=" + Uid("south") + " category=1 text='hello'"), 20), north.Output);

            // South steps away, which ends its edit; north's next turn gets the sign.
            Place(south, "south", -7, 180);
            Place(north, "north", 10, 0);
            Place(north, "north", 10, 180);
            Assert.True(server.RunUntil(() => sign.GetOwner() == Uid("north"), 20), "sign owner " + sign.GetOwner());
        }
    }

    // South faces away from the sign's place, north first faces away and then turns to it (a turn is what makes the grid request fields).
    ZDO Arrange(Peer north, Peer south) {
        Place(south, "south", -6, 180);
        Place(north, "north", 10, 0);
        string spawned = server.Execute("spawn sign");
        var id = Regex.Match(spawned, @"Spawned sign (\d+):(\d+)\.");
        ZDO sign = ZDOMan.instance.GetZDO(new ZDOID(long.Parse(id.Groups[1].Value), uint.Parse(id.Groups[2].Value)));
        Assert.NotNull(sign);
        Place(north, "north", 10, 180);
        return sign;
    }

    Peer Join(string name) {
        var client = new Peer("client", "--port", server.Port.ToString(CultureInfo.InvariantCulture), "--name", name, "--config", Path.Combine(ConfigFolder, name));
        Assert.True(server.RunUntil(() => client.Output.Contains("joined") && Character(name) != null, 20), client.Output);
        return client;
    }

    /// <summary>
    /// A client's host name is the --name it joined with.
    /// </summary>
    ZNetPeer PeerOf(string name) => ZNet.instance.GetPeers().FirstOrDefault(peer => peer.m_socket.GetHostName() == name);

    long Uid(string name) => PeerOf(name).m_uid;

    ZDO Character(string name) => PeerOf(name) is { } peer ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;

    // The player walks to (0, z) and looks that way; returns once the server has its position and the camera heading its client published.
    void Place(Peer client, string name, float z, int degrees) {
        client.Send("move 0 " + z.ToString(CultureInfo.InvariantCulture));
        client.Send("look " + degrees);
        // The published heading reads back in 45° steps, so 180° gives 4 and 0° gives 0; -1 means
        // the player has published none yet.
        Assert.True(server.RunUntil(() => Character(name) is { } player && Math.Abs(player.GetPosition().z - z) < 0.01f
            && player.GetInt(Coverage, -1) == degrees / 45, 20), client.Output);
    }
}
