using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace TooManyLags.Tests;

public class StateTransferTests : Host {
    /// <summary>
    /// Key of a sign's text value in its ZDO.
    /// </summary>
    static readonly int SignText = "text".GetStableHashCode();

    [Fact]
    public void OwnershipOnlyUpdatesLeaveTheDataOutAndAMissingCopyIsRepaired() {
        // The server runs in another process; ZDOMan.instance below is this client's.
        using var server = new Peer("server", "--port", "0", "--config", Path.Combine(ConfigFolder, "server"));
        using var client = Client(server.Port, "client");
        // 150 m east the signs at (0, 2) are sent to this client, but not in its active area, so they stay with the server.
        client.Execute("move 150 0");
        server.Send("spawn sign");
        server.Send("spawn sign");
        // Both spawns have to be logged before the ids, given as "user:id", are parsed.
        Assert.True(Wait(() => Regex.Matches(server.Output, @"Spawned sign (\d+:\d+)\.").Count == 2, 20), server.Output);
        string[] ids = Regex.Matches(server.Output, @"Spawned sign (\d+:\d+)\.").Select(match => match.Groups[1].Value).ToArray();
        server.Send("use " + ids[0] + " first");
        server.Send("use " + ids[1] + " second");
        ZDO Sign(int index) {
            string[] parts = ids[index].Split(':');
            return ZDOMan.instance.GetZDO(new ZDOID(long.Parse(parts[0]), uint.Parse(parts[1])));
        }
        Assert.True(client.RunUntil(() => Sign(0)?.GetString(SignText) == "first" && Sign(1)?.GetString(SignText) == "second", 20), server.Output);
        // Precondition: the server, not this client, owns both signs.
        Assert.False(Sign(0).IsOwner() || Sign(1).IsOwner());

        // This client loses its copy of the first sign; the server still has it as sent.
        var forgotten = Sign(0);
        // Removed from both indexes, so the client has no copy left at all.
        Field<IDictionary>("m_objectsByID").Remove(forgotten.m_uid);
        foreach (IList sector in Field<IDictionary>("m_objectsBySector").Values) {
            sector.Remove(forgotten);
        }
        var stats = ZDOMan.instance.GetPeerStats(ZNet.instance.GetServerPeer());
        // Baseline for the counter of updates that arrive without a data body.
        int withoutData = stats.m_zdosRecvWithoutData;

        // Walking up to the signs makes this client their owner: the server sends the new owner without the data body,
        // and the client that lacks the first sign's state asks for it.
        client.Execute("move 0 0");
        Assert.True(client.RunUntil(() => Sign(0) != null && Sign(0).IsOwner() && Sign(1).IsOwner(), 20), server.Output);
        Assert.Equal("first", Sign(0).GetString(SignText));
        Assert.Equal("second", Sign(1).GetString(SignText));
        // At least two such updates, one ownership change per sign.
        Assert.True(stats.m_zdosRecvWithoutData >= withoutData + 2, "without data body: " + withoutData + " -> " + stats.m_zdosRecvWithoutData);
    }

    /// <summary>
    /// Reads a private ZDOMan field; if the field name changes, GetField returns null and this
    /// throws.
    /// </summary>
    static T Field<T>(string name) => (T)typeof(ZDOMan).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ZDOMan.instance);
}
