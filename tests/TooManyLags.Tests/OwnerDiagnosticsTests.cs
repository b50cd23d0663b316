/*
 * Exercises the owner diagnostics an admin client asks for with tml_config owner_status, and the
 * server's objects listing. The first test writes admin1 into adminlist.txt before the server
 * starts, checks that the request is refused until EnableLogs is set, then matches the count line
 * and one sample line. The second spawns three prefabs on the server and checks the category each
 * one shows.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace TooManyLags.Tests;

public class OwnerDiagnosticsTests : Host {
    [Fact]
    public void OwnerStatusAnswersWithCountsAndSamplesOnlyWithServerLogs() {
        File.WriteAllText(Path.Combine(ConfigFolder, "adminlist.txt"), "admin1\n");
        using var server = Server();
        server.Execute("spawn sign");
        using var admin = new Peer("client", "--port", server.Port.ToString(CultureInfo.InvariantCulture), "--name", "admin1",
            "--config", Path.Combine(ConfigFolder, "admin1"));
        Assert.True(server.RunUntil(() => admin.Output.Contains("joined"), 20), admin.Output);

        admin.Send("tml_config owner_status");
        Assert.True(server.RunUntil(() => admin.Output.Contains("EnableLogs must be enabled on the server before requesting owner diagnostics."), 20), admin.Output);
        Assert.DoesNotContain("SERVER owner status", admin.Output);

        server.Execute("tml_config EnableLogs true");
        // A wait of just over 2 s keeps the second request clear of the limit that the refused
        // first request started.
        server.RunUntil(() => false, 2.1); // one request per 2 s
        admin.Send("tml_config owner_status sign");
        Assert.True(server.RunUntil(() => admin.Output.Contains("; baked=False"), 20), admin.Output);
        Assert.Contains("SERVER owner status: active=True;", admin.Output);
        // The count line covers both ZDOs in the sector, while the sign argument keeps the samples
        // to the one sign.
        Assert.Matches(new Regex(@"\nsector ZDOs=2; initialEligible=1; liveOnly=0; serverOwned=\d; playerOwned=\d; unowned=0; withoutNode=0; filteredSamples=True; samples=1\n"), admin.Output);
        Assert.Matches(new Regex(@"\nsign @\(0\.0,2\.0\): owner=\d+; activePeer=\w+; initialEligible=True; .*; kind=Signs;"), admin.Output);
    }

    [Fact]
    public void ObjectsShowTheOwnerDebugApiCategoryOfEachKind() {
        using var server = Server();
        foreach (string prefab in new[] { "piece_chest_wood", "wood_door", "Greydwarf" }) {
            server.Execute("spawn " + prefab);
        }
        string objects = server.Execute("objects");
        // All three prefabs spawn at (0, 0, 2); only the Greydwarf shows a different category.
        Assert.Matches(@" piece_chest_wood \(0\.0, 0\.0, 2\.0\) owner=server \(this session\) category=1\n", objects);
        Assert.Matches(@" wood_door \(0\.0, 0\.0, 2\.0\) owner=server \(this session\) category=1\n", objects);
        Assert.Matches(@" Greydwarf \(0\.0, 0\.0, 2\.0\) owner=server \(this session\) category=16", objects);
    }
}
