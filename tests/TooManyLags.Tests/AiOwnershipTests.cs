/*
 * Integration tests of hostile mob ownership across a dedicated server, child client processes and
 * one player run in this process. StartServer and Join launch the children as Peer processes, each
 * with its own config folder. Children are driven by console lines through Send, the local game
 * through Execute. Every wait goes through RunUntil, so the local game keeps ticking while a
 * condition is polled. Ownership is read from this process's copy of each ZDO, and a player's peer
 * uid from the owner of that player's ZDO, found by its name field.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using GameHost = TooManyLags.Example.Host;

namespace TooManyLags.Tests;

// Hostile mob ownership: a dedicated server and the other players as child processes, the player "alice" in this process.
public class AiOwnershipTests : Host {
    /// <summary>
    /// Hash of the ZDO field that holds a player's name; PlayerZdo compares it with the wanted
    /// name.
    /// </summary>
    static readonly int PlayerName = "playerName".GetStableHashCode();

    /// <summary>
    /// Set only by StartServer; Dispose allows it to be null for a test that never started one.
    /// </summary>
    Peer server;

    /// <summary>
    /// The config is written before launch so the server reads it at startup, and an empty string
    /// leaves an empty config file; port 0 lets the server take a free port, which is read back
    /// from the Peer.
    /// </summary>
    int StartServer(string config = "") {
        Directory.CreateDirectory(Path.Combine(ConfigFolder, "server"));
        File.WriteAllText(Path.Combine(ConfigFolder, "server", Plugin.Id + ".cfg"), config);
        server = new Peer("server", "--port", "0", "--config", Path.Combine(ConfigFolder, "server"));
        return server.Port;
    }

    /// <summary>
    /// Extra options such as --lag are appended after the fixed arguments. The test fails with the
    /// child's output if it does not print "session applied" within 20 seconds.
    /// </summary>
    Peer Join(int port, string name, params string[] options) {
        var peer = new Peer(new[] { "client", "--port", port.ToString(CultureInfo.InvariantCulture), "--name", name,
            "--config", Path.Combine(ConfigFolder, name) }.Concat(options).ToArray());
        Assert.True(Wait(() => peer.Output.Contains("session applied"), 20), peer.Output);
        return peer;
    }

    // Runs a console line on the child and waits until its `objects` listing shows the object's line with that text.
    static bool Shows(GameHost local, Peer peer, ZDOID id, string text) =>
        local.RunUntil(() => {
            // Each attempt asks for a fresh listing, then runs the local game 0.3 s with a
            // condition that is never true, giving the reply time to arrive before the output is
            // scanned.
            peer.Send("objects");
            local.RunUntil(() => false, 0.3);
            // The id must be followed by a space, so an id that is only the start of a longer id
            // does not match.
            return peer.Output.Split('\n').Any(line => line.StartsWith(id + " ") && line.Contains(text));
        }, 30);

    /// <summary>
    /// Takes the id from the spawn reply; if the reply does not match, the group is empty and
    /// ParseId throws.
    /// </summary>
    static ZDOID Spawn(GameHost host, string prefab) =>
        ParseId(Regex.Match(host.Execute("spawn " + prefab), @"Spawned \S+ (\S+)\.").Groups[1].Value);

    /// <summary>
    /// Expects "UserID:ID", for example "12345:7" gives ZDOID(12345, 7).
    /// </summary>
    static ZDOID ParseId(string text) {
        string[] parts = text.Split(':');
        return new ZDOID(long.Parse(parts[0], CultureInfo.InvariantCulture), uint.Parse(parts[1], CultureInfo.InvariantCulture));
    }

    // The named player's ZDO as loaded here; its owner is that player's peer.
    static ZDO PlayerZdo(GameHost host, string name) {
        ZDO player = null;
        // Polls up to 20 s because the other player's character may not be loaded here yet; the
        // assignment inside the lambda keeps the match for the return.
        Assert.True(host.RunUntil(() => (player = Character.GetAllCharacters().OfType<global::Player>()
            .Select(character => character.GetComponent<ZNetView>().GetZDO()).FirstOrDefault(zdo => zdo != null && zdo.GetString(PlayerName) == name)) != null, 20));
        return player;
    }

    static long Uid(GameHost host, string name) => PlayerZdo(host, name).GetOwner();

    /// <summary>
    /// Uses this process's copy of the ZDO, so callers wait until it has arrived where that is not
    /// certain.
    /// </summary>
    static long Owner(ZDOID id) => ZDOMan.instance.GetZDO(id).GetOwner();

    static long ServerUid => ZNet.instance.GetServerPeer().m_uid;

    static Humanoid Mob(ZDOID id) => ZNetScene.instance.FindInstance(id).GetComponent<Humanoid>();

    [Fact]
    public void MobFollowsItsTargetsOwnerBossStaysServerOwnedHighPingFallsBackToServer() {
        int port = StartServer();
        using var guest = Join(port, "guest");
        using var slow = Join(port, "slow", "--lag", "400");
        using var alice = Client(port, "alice");
        guest.Send("move 1 12");
        slow.Send("move 40 1");
        alice.Execute("move 1 1");
        long guestUid = Uid(alice, "guest");

        ZDOID greydwarf = Spawn(alice, "Greydwarf");
        var ai = Mob(greydwarf).GetComponent<MonsterAI>();
        // The mob must first target the local player, so the later change of owner follows a
        // change of target.
        Assert.True(alice.RunUntil(() => ai.GetTargetCreature() == global::Player.m_localPlayer, 5));
        // Brings guest closer. The mob is expected to switch its target to guest, and ownership to
        // move to guest's peer.
        guest.Send("move 1 4");
        Assert.True(alice.RunUntil(() => Owner(greydwarf) == guestUid, 30), server.Output + guest.Output);
        Assert.True(Shows(alice, guest, greydwarf, "target=" + PlayerZdo(alice, "guest").m_uid), guest.Output);
        // Closer again, alice gets it back, and it stays (owner revisions: spawn 0, guest 1, alice 2).
        alice.Execute("move 1 2.6");
        Assert.True(alice.RunUntil(() => Owner(greydwarf) == ZDOMan.GetSessionID(), 30), server.Output + guest.Output);
        // Runs 3 s with nothing to check, so a further handover would already show in the revision
        // read next.
        alice.RunUntil(() => false, 3);
        Assert.Equal(2u, ZDOMan.instance.GetZDO(greydwarf).OwnerRevision);

        alice.Execute("move 1 -3");
        ZDOID eikthyr = Spawn(alice, "Eikthyr");
        // A boss spawned next to the local player must go to the server peer and still be there 8
        // s later.
        Assert.True(alice.RunUntil(() => Owner(eikthyr) == ServerUid, 30), server.Output);
        alice.RunUntil(() => false, 8);
        Assert.Equal(ServerUid, Owner(eikthyr));

        // The slow player's own mob goes to the server once alice is within ServerFallbackRadius (6 m) of it.
        alice.Execute("move 43 4");
        slow.Send("spawn Greydwarf");
        Assert.True(alice.RunUntil(() => slow.Output.Contains("Spawned Greydwarf"), 10), slow.Output);
        // The id is read from the slow child's own reply because that child spawned the mob.
        ZDOID slowMob = ParseId(Regex.Match(slow.Output, @"Spawned Greydwarf (\S+)\.").Groups[1].Value);
        long slowUid = Uid(alice, "slow");
        // First waits until the ZDO is here and owned by the slow player, so the change to the
        // server is a real handover.
        Assert.True(alice.RunUntil(() => ZDOMan.instance.GetZDO(slowMob) != null && Owner(slowMob) == slowUid, 10));
        Assert.True(alice.RunUntil(() => Owner(slowMob) == ServerUid, 40), server.Output + slow.Output);
    }

    [Fact]
    public void MobInAnAttackIsHandedOverOnlyWhenTheAttackEnds() {
        int port = StartServer();
        using var guest = Join(port, "guest");
        using var alice = Client(port, "alice");
        guest.Send("move 1 8");
        alice.Execute("move 1 1");
        ZDOID guestPlayer = PlayerZdo(alice, "guest").m_uid;
        // Waits until guest's position has arrived here, so that the mob is spawned with guest
        // already in place.
        Assert.True(alice.RunUntil(() => PlayerZdo(alice, "guest").GetPosition().z > 7f, 10));

        // Spawned between the two, the mob goes for guest, the closer one, and attacks; the attack is held on.
        ZDOID greydwarf = Spawn(alice, "Greydwarf");
        alice.Execute("move 1 -6");
        Humanoid mob = Mob(greydwarf);
        Assert.True(alice.RunUntil(() => mob.InAttack(), 10));
        // Keeps the attack running until the duration is set back to 0 below.
        mob.m_currentAttack.m_duration = float.MaxValue;
        ZDO data = ZDOMan.instance.GetZDO(greydwarf);
        Assert.True(alice.RunUntil(() => data.GetZDOID(ZDO.GetHashZDOID("toomanylags.obberio.ai.target")) == guestPlayer, 30), server.Output);
        alice.RunUntil(() => false, 5);
        // Even with the target written for guest, five seconds into the held attack the owner must
        // still be this process.
        Assert.Equal(ZDOMan.GetSessionID(), data.GetOwner());

        mob.m_currentAttack.m_duration = 0f;
        // The user id inside the guest's player ZDOID is taken as guest's peer uid.
        Assert.True(alice.RunUntil(() => data.GetOwner() == guestPlayer.UserID, 20), server.Output);
    }

    [Fact]
    public void BurningMobIsStillBurningAtItsNewOwner() {
        int port = StartServer();
        using var guest = Join(port, "guest");
        using var alice = Client(port, "alice");
        guest.Send("move 1 1");
        alice.Execute("move 1 12");
        guest.Send("spawn Greydwarf");
        Assert.True(alice.RunUntil(() => guest.Output.Contains("Spawned Greydwarf"), 10), guest.Output);
        ZDOID greydwarf = ParseId(Regex.Match(guest.Output, @"Spawned Greydwarf (\S+)\.").Groups[1].Value);
        ZDOID guestPlayer = PlayerZdo(alice, "guest").m_uid;
        // Waits both for the ZDO to reach this process and for its stored target to be the guest
        // player.
        Assert.True(alice.RunUntil(() => ZDOMan.instance.GetZDO(greydwarf) is ZDO data
            && data.GetZDOID(ZDO.GetHashZDOID("toomanylags.obberio.ai.target")) == guestPlayer, 30), server.Output);

        guest.Send("hit " + greydwarf + " 5 Burning");
        // The Burning status must appear in the child's listing before ownership is moved.
        Assert.True(Shows(alice, guest, greydwarf, "Burning("), guest.Output);
        alice.Execute("move 1 3.5");
        Assert.True(alice.RunUntil(() => Owner(greydwarf) == ZDOMan.GetSessionID(), 20), server.Output + guest.Output);
        StatusEffect burning = Mob(greydwarf).GetSEMan().GetStatusEffect("Burning".GetStableHashCode());
        Assert.NotNull(burning);
        // The effect must carry over with time left: at least 0.5 s and at most its ttl.
        Assert.InRange(burning.GetDuration(), 0.5f, burning.m_ttl);
        Assert.Equal(35f, Mob(greydwarf).GetHealth());
    }

    [Fact]
    public void AiStatusListsTheWatchedMobWithItsTargetAndTheServersView() {
        // Enables logging on the server and in the local plugin config.
        const string logs = "[09 - Logs]\nEnableLogs = true\n";
        int port = StartServer(logs);
        WriteConfig(Plugin.Id, logs);
        using var guest = Join(port, "guest");
        using var alice = Client(port, "alice");
        guest.Send("move 1 12");
        alice.Execute("move 1 1");
        ZDOID greydwarf = Spawn(alice, "Greydwarf");
        ZDOID me = global::Player.m_localPlayer.GetZDOID();
        Assert.True(alice.RunUntil(() => ZDOMan.instance.GetZDO(greydwarf).GetZDOID(ZDO.GetHashZDOID("toomanylags.obberio.ai.target")) == me, 30));

        string status = alice.Execute("toomanylags_ai_status");
        // Revision 0 because the mob never changed hands; both the AI target and the reported
        // target are the local player.
        Assert.Contains("Greydwarf(Clone): mob=" + greydwarf + "; owner=" + ZDOMan.GetSessionID() + "; revision=0; rule=AI target; AI=" + me
            + " (authoritative); report=" + me + ";", status);
        Assert.DoesNotContain("unavailable", status);
        Assert.True(alice.RunUntil(() => alice.Terminal.m_chatBuffer.Any(line => line.StartsWith("SERVER mob=" + greydwarf)), 10));
        // The server's answer comes back as a chat line; the last one received is checked.
        string reply = alice.Terminal.m_chatBuffer.Last(line => line.StartsWith("SERVER mob="));
        Assert.Contains("; rule=AI target;", reply);
        Assert.Contains("; watch owner=" + ZDOMan.GetSessionID() + "; watch revision=0; acknowledged=True; reported target peer=" + ZDOMan.GetSessionID() + ";", reply);
    }

    /// <summary>
    /// Stops the server child before the base cleanup.
    /// </summary>
    public override void Dispose() {
        server?.Dispose();
        base.Dispose();
    }
}
