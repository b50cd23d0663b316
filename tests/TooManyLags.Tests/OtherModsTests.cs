/*
 * Checks how TooManyLags behaves with other mods loaded, by setting GameHost.Mods or a peer's
 * --mods argument before the server or client starts, then reading the log, fix states, plugin
 * flags and Harmony patch owners. Dispose resets GameHost.Mods to an empty array, so one test's
 * mod list does not carry into the next. The CommunityPatch tests compare a session where scene
 * scheduling is handed over with one whose config forbids it. The PUP tests drive a client with
 * move and spawn commands and wait on cell readiness, collision and mob handoff.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;
using GameHost = TooManyLags.Example.Host;

namespace TooManyLags.Tests;

// The jobs that run with PUP FPS, Valheim Community Patch or BotanicPupPatch loaded beside TooManyLags.
public class OtherModsTests : Host {
    /// <summary>
    /// After a handover each of these fixes must report state 3, while RemoveObjectsNrePatch, which
    /// is left out of this list, must still report 1.
    /// </summary>
    static readonly string[] SceneFixes = { "SceneIdleSkipPatch", "SpawnQueueCachePatch", "ZoneDiffRemovalPatch", "RemoveSweepPacingPatch" };

    public override void Dispose() {
        GameHost.Mods = new string[0];
        base.Dispose();
    }

    /// <summary>
    /// Reads the non-public static SchedulesSceneObjects property through reflection; passing true
    /// to GetType makes it throw when the type is missing, instead of returning null.
    /// </summary>
    static bool SchedulesSceneObjects() => (bool)typeof(FiresGhettoNetworkMod.FiresGhettoNetworkMod).Assembly
        .GetType("FiresGhettoNetworkMod.ValheimCommunityPatchCompat", true)
        .GetProperty("SchedulesSceneObjects", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

    [Fact]
    public void CommunityPatchHandsItsSceneSchedulingToFiresGhettoNetworking() {
        GameHost.Mods = new[] { "communitypatch" };
        using (Server()) {
            Assert.Contains("TooManyLags coordinated CommunityPatch scene scheduling for this server session.", Log);
            Assert.DoesNotContain("inactive", Log);
            foreach (string fix in SceneFixes) {
                Assert.Equal(3, ValheimCommunityPatch.APIReceiver.GetFixState(fix));
            }
            Assert.Equal(1, ValheimCommunityPatch.APIReceiver.GetFixState("RemoveObjectsNrePatch"));
            Assert.False(SchedulesSceneObjects());
            Assert.True((bool)Fgn("ServerAuthorityPatches", "SimulationActive"));
        }
    }

    [Fact]
    public void CommunityPatchThatKeepsItsFixesLeavesTooManyLagsInactive() {
        GameHost.Mods = new[] { "communitypatch" };
        // Written before the server starts, this setting forbids the handover, so TooManyLags must
        // stay inactive and name the first fix it could not take over.
        WriteConfig("MidnightsFX.ValheimCommunityPatch", "[Fix Control]\nAllowOtherModsToDisableFixes = false\n");
        using (Server()) {
            Assert.Contains("TooManyLags inactive: required OBBERIO session settings could not be applied.", Log);
            Assert.Contains("CommunityPatch cannot hand over scene scheduling: SceneIdleSkipPatch", Log);
            Assert.Equal(1, ValheimCommunityPatch.APIReceiver.GetFixState("SceneIdleSkipPatch"));
            Assert.False((bool)Fgn("ServerAuthorityPatches", "SimulationActive"));
        }
    }

    /// <summary>
    /// Takes the last WearNTear whose network view is valid and whose ZDO prefab hash matches the
    /// name, or null when none match, which callers test with Unity's implicit bool.
    /// </summary>
    static WearNTear Piece(string prefab) => WearNTear.GetAllInstances().LastOrDefault(piece =>
        piece.GetComponent<ZNetView>().IsValid() && piece.GetComponent<ZNetView>().GetZDO().GetPrefab() == prefab.GetStableHashCode());

    // A wall in cell (1, 0) rests on a floor combined into PUP's cell (0, 0); a new floor makes PUP build that cell again.
    [Fact]
    public void PupGuardsKeepAWallNextToACellThatIsNotReady() {
        // The server gets PUP through --mods; GameHost.Mods is set only afterwards, before the
        // client is created.
        using var server = new Peer("server", "--port", "0", "--config", Path.Combine(ConfigFolder, "server"), "--mods", "pup");
        GameHost.Mods = new[] { "pup" };
        using var client = Client(server.Port, "alice");
        Assert.NotNull(TooManyLags.PupCompatibility.Plugin.Native);
        client.Execute("move 63 0");
        client.Execute("spawn wood_floor");
        var floor = Piece("wood_floor");
        Assert.True(client.RunUntil(() => floor.isActiveAndEnabled, 10));
        client.Execute("move 64.5 0");
        client.Execute("spawn wood_wall");
        var wall = Piece("wood_wall");
        client.Execute("move 10 0");
        client.Execute("spawn wood_floor");
        client.Tick();

        // Right after the tick the first floor is disabled while its cell is rebuilt; the wait
        // also ends if the wall is destroyed, and the next assert then fails.
        Assert.False(floor.isActiveAndEnabled);
        Assert.True(client.RunUntil(() => !wall || floor.isActiveAndEnabled, 10));
        Assert.True(wall);
        client.Tick();
        Assert.True(wall && wall.HaveSupport());
        Assert.DoesNotContain("Built-in PUP compatibility inactive", Log);
    }

    // The server asks for a mob that a client owns; PUP has no collision yet in the mob's cell.
    [Fact]
    public void ServerBoundMobHandoffWaitsForPupCollision() {
        GameHost.Mods = new[] { "pup" };
        using var server = Server();
        using var client = new Peer("client", "--port", server.Port.ToString(), "--name", "alice",
            "--config", Path.Combine(ConfigFolder, "alice"), "--mods", "pup");
        Assert.True(server.RunUntil(() => client.Output.Contains("joined"), 20), client.Output);
        client.Send("move 63 0");
        client.Send("spawn wood_floor");
        client.Send("spawn Greydwarf");
        ZDO mob = null;
        // The mob is looked up by the first peer's uid with id 3, and the wait also requires the
        // floor to exist but be disabled, so its PUP cell is not ready yet.
        Assert.True(server.RunUntil(() => (mob = ZDOMan.instance.GetZDO(new ZDOID(ZNet.instance.GetPeers()[0].m_uid, 3))) != null
            && Piece("wood_floor") && !Piece("wood_floor").isActiveAndEnabled, 20), client.Output);

        // Request is reached by reflection through AccessTools and called with the mob, the
        // server's session id and the current real time.
        var request = AccessTools.Method(typeof(ObberioCombatOwnership), "Request");
        bool Request() => (bool)request.Invoke(null, new object[] { mob, ZDOMan.GetSessionID(), Time.realtimeSinceStartupAsDouble });
        // The first request must be refused while the cell has no collision, then succeed within 5
        // s, after PUP has logged collision ready.
        Assert.False(Request());
        Assert.True(server.RunUntil(Request, 5));
        Assert.Contains("[Info:PUP FPS] Cell (0, 0) collision ready", Log);
        Assert.False(BepInEx.Bootstrap.Chainloader.PluginInfos["com.pup.instancecombiner.safe"].Instance.GetComponent<ServerZoneStreamBlock>().enabled);
    }

    [Fact]
    public void BotanicPupPatchPolicyIsSuspendedWhileTooManyLagsOwnsMobs() {
        using var server = new Peer("server", "--port", "0", "--config", Path.Combine(ConfigFolder, "server"));
        GameHost.Mods = new[] { "pup", "botanicpup" };
        using var client = Client(server.Port, "alice");
        Assert.Null(TooManyLags.PupCompatibility.Plugin.Native);
        Assert.True(client.RunUntil(() => Log.Contains("TooManyLags server session applied"), 10), Log);
        Assert.True(ObberioCombatOwnership.Enabled);
        Assert.False(BotanicPupPatch.ObberioCombatOwnership.Enabled);
        // While TooManyLags owns mobs, no patched method may list BotanicPupPatch's ownership id
        // among its owners.
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains("botanic.pup.patch.obberio.aiownership"));

        // Ending the server session must re-enable BotanicPupPatch's policy on the client and
        // bring its Harmony patches back.
        server.Send("quit");
        Assert.True(client.RunUntil(() => BotanicPupPatch.ObberioCombatOwnership.Enabled, 10), Log);
        Assert.Contains(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains("botanic.pup.patch.obberio.aiownership"));
    }
}
