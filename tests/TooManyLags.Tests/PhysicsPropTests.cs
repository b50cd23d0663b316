using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using GameHost = TooManyLags.Example.Host;

namespace TooManyLags.Tests;

// J7c: a physics prop the grid hands to the covering player stays where it lay (server in this process, players as example clients).
public class PhysicsPropTests : Host {
    [Fact]
    public void ALogGoesToTheCoveringPlayerAndStaysWhereItLay() {
        using var server = Server();
        using var admin = Player(server, "admin1");
        using var guest = Player(server, "guest");
        admin.Send("spawn beech_log");
        ZDO log = null;
        Assert.True(Run(server, () => (log = Log()) != null && log.GetOwner() == ZDOMan.GetSessionID(), 10), "the overlap keeps the log on the server");
        Run(server, () => false, 1.5);

        // admin1, the first peer, walks off with the log still in its area; the grid hands it to guest once the server's body sleeps.
        admin.Send("move 40 40");
        Assert.True(Run(server, () => log.GetOwner() == Uid("guest"), 10), "owner " + log.GetOwner());
        Run(server, () => false, 2);
        Assert.Equal(Uid("guest"), log.GetOwner());
        Assert.Equal(new Vector3(0, 0, 2), log.GetPosition());
    }

    static ZDO Log() {
        var found = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(Vector3.zero), new SimulationDistance(1, 0, false), found);
        return found.FirstOrDefault(zdo => zdo.GetPrefab() == "beech_log".GetStableHashCode());
    }

    // Server frames at the clients' pace (20 ms).
    static bool Run(GameHost server, System.Func<bool> condition, double seconds) {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!condition()) {
            if (clock.Elapsed.TotalSeconds > seconds) {
                return false;
            }
            server.Tick();
            System.Threading.Thread.Sleep(20);
        }
        return true;
    }

    Peer Player(GameHost server, string name) {
        var peer = new Peer("client", "--port", server.Port.ToString(), "--name", name, "--config", Path.Combine(ConfigFolder, name));
        Assert.True(Run(server, () => peer.Output.Contains("joined"), 20), peer.Output);
        Assert.True(Run(server, () => TooManyLags.GridHandoffs.Protocol.Capable(ZNet.instance.GetPeer(Uid(name))), 20), peer.Output);
        return peer;
    }

    static long Uid(string name) => ZNet.instance.GetPeers().Where(peer => peer.m_socket.GetHostName() == name).Select(peer => peer.m_uid).FirstOrDefault();
}
