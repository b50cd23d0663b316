using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using HarmonyLib;
using Xunit;
using GameHost = TooManyLags.Example.Host;

namespace TooManyLags.Tests;

// A mob changes owner between two fighting players while a third watches: bob fights in the open, carol watches from 70 m,
// alice (this process) owns the mob first. `objects` says where each client draws the mob when that is not where the mob is.
public class MobHandoffVisualTests : Host {
    const string Mob = "Greydwarf";

    // The server, bob and carol in processes of their own. dave spawns the mob and leaves, so the server gives it to alice (its
    // first owner change, which the bridge skips). Then bob stands 25 m east, carol 70 m south-west and alice 60 m north.
    (Peer server, Peer bob, Peer carol, GameHost alice, ZDO mob) Fight(string serverConfig) {
        Directory.CreateDirectory(Path.Combine(ConfigFolder, "server"));
        File.WriteAllText(Path.Combine(ConfigFolder, "server", "botanic.toomanylags.fgnaddon.cfg"), serverConfig);
        var server = new Peer("server", "--port", "0", "--config", Path.Combine(ConfigFolder, "server"));
        string port = server.Port.ToString();
        var bob = new Peer("client", "--port", port, "--name", "bob", "--config", Path.Combine(ConfigFolder, "bob"));
        var carol = new Peer("client", "--port", port, "--name", "carol", "--config", Path.Combine(ConfigFolder, "carol"));
        using var dave = new Peer("client", "--port", port, "--name", "dave", "--config", Path.Combine(ConfigFolder, "dave"));
        // "type help" shows that a client's console is ready for commands.
        Assert.True(Wait(() => new[] { bob, carol, dave }.All(peer => peer.Output.Contains("type help")), 20), bob.Output + carol.Output + dave.Output);
        bob.Send("move 1000 1000");
        carol.Send("move 1000 1000");
        dave.Send("spawn " + Mob);
        Assert.True(Wait(() => dave.Output.Contains("Spawned " + Mob), 10), dave.Output);
        // The user id part may be negative, so the pattern allows a sign.
        var spawned = Regex.Match(dave.Output, "Spawned " + Mob + @" (-?\d+):(\d+)").Groups;
        var id = new ZDOID(long.Parse(spawned[1].Value), uint.Parse(spawned[2].Value));
        var alice = Client(server.Port, "alice");
        ZDO mob = null;
        // The mob's ZDO has to reach alice before she can be handed the mob.
        Assert.True(alice.RunUntil(() => (mob = ZDOMan.instance.GetZDO(id)) != null, 10));
        // dave's departure leaves the mob without an owner, so the server passes it to alice.
        dave.Send("quit");
        Assert.True(alice.RunUntil(() => mob.IsOwner(), 10), alice.Execute("objects"));
        bob.Send("move 25 0");
        carol.Send("move -50 -50");
        alice.Execute("move 0 60");
        // && binds tighter than ||, so each line counts if it is bob at x=25 or carol at x=-50;
        // both must be seen.
        Assert.True(alice.RunUntil(() => Players(alice).Count(line => line.Contains("'bob'") && line.Contains("(25.0,") || line.Contains("'carol'") && line.Contains("(-50.0,")) == 2, 10));
        return (server, bob, carol, alice, mob);
    }

    // Runs until alice's mob runs after bob (not attacking); returns bob's peer id.
    static long ChasingBob(GameHost alice, ZDO mob) {
        var actor = ZNetScene.instance.FindInstance(mob.m_uid).GetComponent<Humanoid>();
        var ai = actor.GetComponent<MonsterAI>();
        // Each `objects` player line starts with the peer id before the first ':'.
        long bob = Players(alice).Where(line => line.Contains("'bob'")).Select(line => long.Parse(line.Split(':')[0])).Single();
        // Unity's bool conversion on the target also rules out a destroyed creature. Speed above 1
        // and no attack means the mob is running, not striking.
        Assert.True(alice.RunUntil(() => mob.IsOwner() && ai.GetTargetCreature() && ai.GetTargetCreature().GetZDOID().UserID == bob
            && !actor.InAttack() && actor.GetVelocity().magnitude > 1f, 10), alice.Execute("objects"));
        return bob;
    }

    // The (x, 0, z) after the mob's name, "shown at" or "nameplate at" in an `objects` line (none: below the ground).
    static UnityEngine.Vector3 Place(string line, string what) {
        var place = Regex.Match(line, what + @" \((-?[\d.]+), -?[\d.]+, (-?[\d.]+)\)").Groups;
        // A missing place maps 1000 m below the ground, so any distance check against it fails.
        return place[0].Success ? new UnityEngine.Vector3(float.Parse(place[1].Value, CultureInfo.InvariantCulture), 0f,
            float.Parse(place[2].Value, CultureInfo.InvariantCulture)) : UnityEngine.Vector3.down * 1000f;
    }

    /// <summary>
    /// Largest distance between consecutive places. Fewer than two places make Max throw on an
    /// empty sequence.
    /// </summary>
    static float LargestStep(List<UnityEngine.Vector3> places) => places.Zip(places.Skip(1), (from, to) => (to - from).magnitude).Max();

    static IEnumerable<string> Players(GameHost host) => host.Execute("objects").Split('\n').Where(line => line.Contains(" Player '"));

    /// <summary>
    /// An empty string when no line mentions the mob, so Contains checks simply fail.
    /// </summary>
    static string MobLine(string objects) => objects.Split('\n').LastOrDefault(line => line.Contains(" " + Mob + " ")) ?? "";

    static string MobLine(Peer peer) => MobLines(peer).LastOrDefault() ?? "";

    static IEnumerable<string> MobLines(Peer peer) => peer.Output.Split('\n').Where(line => line.Contains(" " + Mob + " ")).Select(line => line.TrimEnd());

    // The peer draws the mob where it is, three times in a row.
    static bool Settled(Peer peer) => Wait(() => {
        peer.Send("objects");
        // Gives the peer time to print its answer before its output is read.
        Thread.Sleep(60);
        var lines = MobLines(peer).TakeLast(3).ToList();
        // Only the latest three answers count, so an earlier replay does not spoil a settled view.
        return lines.Count == 3 && lines.All(line => !line.Contains(" shown at "));
    }, 10);

    // Frames at the pace of the other processes, with each frame's `objects` line of the mob.
    static List<string> Watch(GameHost alice, int frames, params Peer[] watchers) {
        var lines = new List<string>();
        for (int frame = 0; frame < frames; frame++) {
            alice.Tick();
            // About one frame per 18 ms, so alice's replay runs close to real time next to the
            // other processes.
            Thread.Sleep(18);
            lines.Add(MobLine(alice.Execute("objects")));
            // Watchers are asked only every second frame, to keep their consoles from falling
            // behind.
            if (frame % 2 == 0) {
                foreach (var watcher in watchers) {
                    watcher.Send("objects");
                }
            }
        }
        return lines;
    }

    [Fact]
    public void NewOwnerTakesOverTheRecordedPathAndTheWatcherReplaysIt() {
        var (server, bob, carol, alice, mob) = Fight("[03 - AI Mob Ownership]\nEnableAIOwnership = false\n");
        using (server) using (bob) using (carol) using (alice) {
            long destination = ChasingBob(alice, mob);
            // alice looks on from 60 m; her enemy hud shows the mob's nameplate from there.
            EnemyHud.instance.m_maxShowDistance = 100f;

            MobFlightHandoff.Transfer(mob, destination);
            var shown = Watch(alice, 120, bob, carol);
            // Lets the watchers' last answers arrive before their output is read.
            Thread.Sleep(500);

            Assert.Equal(destination, mob.GetOwner());
            // alice, the old owner, goes on drawing its native simulation of the mob, slowed, then blends into bob's.
            var replay = shown.Where(line => line.Contains(" shown at ")).ToList();
            // More than three distinct lines shows a moving replay and not one frozen frame.
            Assert.True(replay.Count > 3 && replay.Distinct().Count() > 3, string.Join("\n", shown));
            // Her nameplate of the mob stands over the mob she draws, not over the mob itself.
            Assert.All(replay, line => Assert.True((Place(line, "shown at") - Place(line, "nameplate at")).magnitude < 0.15f, line));
            Assert.DoesNotContain(" shown at ", shown.Last());
            Assert.Equal(-1, MobBridgeVisual.DebugPhase(mob));
            // bob, the new owner, goes on from the checkpoint with its own simulation; it draws the mob where it is.
            Assert.True(Settled(bob), MobLine(bob));
            Assert.Contains("owner=me (bob)", MobLine(bob));
            // carol receives the recording, replays it too, and ends on the mob once it has caught up with bob.
            Assert.Contains(MobLines(carol), line => line.Contains(" shown at "));
            // Her display does not jump: between two looks it never moves further than the mob itself does at most.
            var mobAt = MobLines(carol).Select(line => Place(line, Mob)).ToList();
            var drawnAt = MobLines(carol).Select(line => line.Contains(" shown at ") ? Place(line, "shown at") : Place(line, Mob)).ToList();
            // The 0.15 m slack matches the tolerance used for the nameplate above.
            Assert.True(LargestStep(drawnAt) <= LargestStep(mobAt) + 0.15f, string.Join("\n", MobLines(carol)));
            Assert.True(Settled(carol), MobLine(carol));
        }
    }

    // Without the bridge's native plan the client falls back on the light visual handoff. The old owner commits the mob as the
    // player-simulation agent does: capture the visual, transfer, then play it; the transfer also tells the watchers.
    [Fact]
    public void WithoutTheBridgePlanTheOldOwnerShowsTheLightHandoffAndTellsTheWatchers() {
        // These are static fields that outlive the test, so they are saved here and restored in
        // finally.
        var bridge = Traverse.Create(typeof(MobBridgeProtocol));
        object plan = bridge.Field("plan").GetValue(), tried = bridge.Field("tried").GetValue();
        // Marking the plan as already tried and absent stops the bridge from loading it again.
        bridge.Field("tried").SetValue(true);
        bridge.Field("plan").SetValue(null);
        try {
            var (server, bob, carol, alice, mob) = Fight("[03 - AI Mob Ownership]\nEnableAIOwnership = false\n");
            using (server) using (bob) using (carol) using (alice) {
                Assert.False(MobBridgeProtocol.Started);
                long destination = ChasingBob(alice, mob);

                // This order matters: capture happens while alice still owns the mob, and the
                // commit comes after the transfer.
                object playback = PlayerSimulation.LocalAgent.VisualCapture(mob, destination);
                MobFlightHandoff.Transfer(mob, destination);
                PlayerSimulation.LocalAgent.VisualCommitted(playback);
                Assert.NotNull(playback);
                // The transfer registered the mob for the watchers' handoff.
                Assert.True(Traverse.Create(typeof(MobObserverHandoff)).Field<System.Collections.IDictionary>("active").Value.Contains(mob.m_uid));
                var shown = Watch(alice, 60);

                Assert.Equal(destination, mob.GetOwner());
                Assert.Contains(shown, line => line.Contains(" shown at "));
                Assert.DoesNotContain(" shown at ", shown.Last());
            }
        } finally {
            bridge.Field("plan").SetValue(plan);
            bridge.Field("tried").SetValue(tried);
        }
    }
}
