/*
 * Runs servers with NoServerSideSimulation set through the Mode config text and checks which
 * client ends up owning each object. Most tests join separate client peers with Join, wait until
 * the server sees two ready peers, move players so only some of them cover an object, and poll
 * GetOwner against the expected player's Uid. Find and Near search around the origin's zone on the
 * calling peer, so they see only ZDOs that peer knows; Find limits the search to 8 m. The cases
 * cover a single covering player, a container request forwarded to its owner, latency, a mob
 * following its target and a sign edit waiting for ownership.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace TooManyLags.Tests;

// Player simulation: a server with NoServerSideSimulation = true coordinates; its clients own objects and mobs.
public class PlayerSimulationTests : Host {
    /// <summary>
    /// Written as the TooManyLags config text before the server starts.
    /// </summary>
    const string Mode = "[01 - Simulation Settings]\nNoServerSideSimulation = true\n";

    [Fact]
    public void ObjectOnlyOneClientCoversIsCommittedToIt() {
        WriteConfig(Plugin.Id, Mode);
        using var server = Server();
        // FGN's own creature balancing is off: the players' mob handoffs replace it.
        Assert.False((bool)Fgn("CreatureOwnership", "ConfigEnabled"));
        using var admin = Join(server.Port, "admin1");
        using var guest = Join(server.Port, "guest");
        Assert.True(server.RunUntil(() => ZNet.instance.GetPeers().Count(peer => peer.IsReady()) == 2, 20), Log);
        admin.Send("spawn piece_chest_wood");
        admin.Send("move 40 40");
        ZDO chest = null;
        Assert.True(server.RunUntil(() => (chest = Find("piece_chest_wood")) != null, 10), Log);

        // admin1 spawns the chest at the origin and then walks to (40, 40), leaving guest as the
        // only player near it, so the chest must end with guest.
        Assert.True(server.RunUntil(() => chest.GetOwner() == Uid("guest"), 20), Log + admin.Output + guest.Output);
        // Neither client may log an invalid standalone packet while ownership moves.
        Assert.DoesNotContain("Ignored invalid standalone packet", admin.Output + guest.Output);

        // Open on guest, the chest stays with it when admin1 alone covers it, and goes to admin1 once closed.
        guest.Send("use " + chest.m_uid);
        Assert.True(server.RunUntil(() => guest.Output.Contains("Chest " + chest.m_uid + ": open granted."), 10), guest.Output);
        guest.Send("move -40 -40");
        admin.Send("move 0 0");
        server.RunUntil(() => false, 3);
        Assert.Equal(Uid("guest"), chest.GetOwner());
        guest.Send("use " + chest.m_uid + " close");
        Assert.True(server.RunUntil(() => chest.GetOwner() == Uid("admin1"), 10), Log + admin.Output + guest.Output);
    }

    // Rules the mode rests on.

    [Fact]
    public void ContainerRequestToANonOwnerIsForwardedToTheOwner() {
        // Here the config file is written straight into the server folder, and admin1 is made with
        // Client, so it can drive the test with Execute and RunUntil.
        Directory.CreateDirectory(Path.Combine(ConfigFolder, "server"));
        File.WriteAllText(Path.Combine(ConfigFolder, "server", Plugin.Id + ".cfg"), Mode);
        using var server = new Peer("server", "--port", "0", "--config", Path.Combine(ConfigFolder, "server"));
        using var admin = Client(server.Port, "admin1");
        using var guest = Join(server.Port, "guest");
        using var other = Join(server.Port, "other");
        Assert.True(admin.RunUntil(() => Near("Player", 60).Count == 3, 20), Log);
        admin.Execute("spawn piece_chest_wood");
        other.Send("move 40 -40");
        admin.Execute("move 40 40");
        // The grid hands the chest to guest, the one player covering it.
        ZDO chest = Find("piece_chest_wood");
        Assert.True(admin.RunUntil(() => chest.GetOwner() == Find("Player").GetOwner(), 20), Log + guest.Output);
        // Picks a player owner that is neither the chest's owner nor this peer, so the RPC below
        // goes to a client that does not hold the chest.
        long nonOwner = Near("Player", 60).Select(zdo => zdo.GetOwner()).First(uid => uid != chest.GetOwner() && uid != ZDOMan.GetSessionID());

        // The open request goes to that non-owner; the test passes only if it reaches the owner
        // and the container shows as in use on admin1's copy.
        ZRoutedRpc.instance.InvokeRoutedRPC(nonOwner, chest.m_uid, "RPC_RequestOpen", ZDOMan.GetSessionID());

        var container = ZNetScene.instance.FindInstance(chest).GetComponent<Container>();
        Assert.True(admin.RunUntil(() => container.IsInUse(), 10), Log + guest.Output + other.Output);
    }

    [Fact]
    public void LowerLatencyPlayerWinsASharedField() {
        WriteConfig(Plugin.Id, Mode);
        using var server = Server();
        using var fast = Join(server.Port, "fast");
        // Only slow gets --lag 300; it spawns the door itself, yet the door must still end with
        // fast.
        using var slow = Join(server.Port, "slow", "--lag", "300");
        Assert.True(server.RunUntil(() => ZNet.instance.GetPeers().Count(peer => peer.IsReady()) == 2, 20), Log);
        slow.Send("spawn wood_door");
        ZDO door = null;
        Assert.True(server.RunUntil(() => (door = Find("wood_door")) != null, 10), Log);

        Assert.True(server.RunUntil(() => door.GetOwner() == Uid("fast"), 20), Log + fast.Output + slow.Output);
    }

    [Fact]
    public void MobFollowsItsTargetPlayer() {
        WriteConfig(Plugin.Id, Mode);
        using var server = Server();
        using var admin = Join(server.Port, "admin1");
        using var guest = Join(server.Port, "guest");
        Assert.True(server.RunUntil(() => ZNet.instance.GetPeers().Count(peer => peer.IsReady()) == 2, 20), Log);
        guest.Send("move 10 0");
        guest.Send("spawn Greydwarf");
        ZDO mob = null;
        Assert.True(server.RunUntil(() => (mob = Near("Greydwarf", 30).FirstOrDefault()) != null, 10), Log);
        // The Greydwarf turns to the closest player, admin1, and goes with its target.
        admin.Send("move 10 4");
        // guest moves to x 60, so the mob's owner must change from guest to admin1.
        guest.Send("move 60 0");

        Assert.True(server.RunUntil(() => mob.GetOwner() == Uid("admin1"), 20), Log + admin.Output + guest.Output);
    }

    [Fact]
    public void TextEditWaitsUntilTheServerHandsTheSignToTheWriter() {
        WriteConfig(Plugin.Id, Mode);
        using var server = Server();
        using var admin = Join(server.Port, "admin1");
        using var guest = Join(server.Port, "guest");
        Assert.True(server.RunUntil(() => ZNet.instance.GetPeers().Count(peer => peer.IsReady()) == 2, 20), Log);
        admin.Send("spawn sign");
        admin.Send("move 40 40");
        ZDO sign = null;
        // admin1 walks away first, so the sign settles with guest; admin1 then returns to within 2
        // m of the origin.
        Assert.True(server.RunUntil(() => (sign = Find("sign")) != null && sign.GetOwner() == Uid("guest"), 20), Log);
        admin.Send("move 1 0");
        Assert.True(server.RunUntil(() => Near("Player", 2).Count == 2, 10), Log);

        // The edit starts while guest owns the sign, so admin1's client must hold the dialog until
        // ownership moves to it, and the server's ZDO must then carry the text.
        admin.Send("use " + sign.m_uid + " hello");
        Assert.True(server.RunUntil(() => admin.Output.Contains(sign.m_uid + " now reads 'hello'; owner=me (admin1)."), 20), admin.Output);
        Assert.Contains("The text dialog of " + sign.m_uid + " waits for the server.", admin.Output);
        Assert.True(server.RunUntil(() => sign.GetString("text".GetStableHashCode()) == "hello", 10));
    }

    /// <summary>
    /// Each player gets its own config folder, and extra options such as --lag go after the
    /// standard client arguments.
    /// </summary>
    Peer Join(int port, string name, params string[] options) =>
        new Peer(new[] { "client", "--port", port.ToString(), "--name", name, "--config", Path.Combine(ConfigFolder, name) }.Concat(options).ToArray());

    static ZDO Find(string prefab) => Near(prefab, 8).FirstOrDefault();

    // The ZDOs of a prefab within metres of the origin that this peer knows.
    static List<ZDO> Near(string prefab, float metres) {
        var near = new List<ZDO>();
        // Collects the objects around the origin's zone, then keeps those with the prefab's hash
        // within the given distance of the world origin, measured in all three axes.
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(Vector3.zero), new SimulationDistance(2, 0, false), near);
        return near.Where(zdo => zdo.GetPrefab() == prefab.GetStableHashCode() && zdo.GetPosition().magnitude <= metres).ToList();
    }
}
