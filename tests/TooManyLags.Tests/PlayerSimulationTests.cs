using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace TooManyLags.Tests;

// J8: a server with NoServerSideSimulation = true coordinates; its clients own objects and mobs.
public class PlayerSimulationTests : Host {
    const string Mode = "[01 - Simulation Settings]\nNoServerSideSimulation = true\n";

    [Fact]
    public void ObjectOnlyOneClientCoversIsCommittedToIt() {
        WriteConfig(Plugin.Id, Mode);
        using var server = Server();
        using var admin = Join(server, "admin1");
        using var guest = Join(server, "guest");
        Assert.True(server.RunUntil(() => ZNet.instance.GetPeers().Count(peer => peer.IsReady()) == 2, 20), Log);
        admin.Send("spawn piece_chest_wood");
        admin.Send("move 40 40");
        ZDO chest = null;
        Assert.True(server.RunUntil(() => (chest = Find("piece_chest_wood")) != null, 10), Log);

        Assert.True(server.RunUntil(() => chest.GetOwner() == Uid("guest"), 20), Log + admin.Output + guest.Output);
        Assert.DoesNotContain("Ignored invalid standalone packet", admin.Output + guest.Output);
    }

    Peer Join(TooManyLags.Example.Host server, string name, params string[] options) =>
        new Peer(new[] { "client", "--port", server.Port.ToString(), "--name", name, "--config", Path.Combine(ConfigFolder, name) }.Concat(options).ToArray());

    static long Uid(string name) => ZNet.instance.GetPeers().First(peer => peer.m_socket.GetHostName() == name).m_uid;

    static ZDO Find(string prefab) {
        var near = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(Vector3.zero), new SimulationDistance(2, 0, false), near);
        return near.FirstOrDefault(zdo => zdo.GetPrefab() == prefab.GetStableHashCode());
    }
}
