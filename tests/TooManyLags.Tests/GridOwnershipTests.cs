using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using Xunit;
using GameHost = TooManyLags.Example.Host;

namespace TooManyLags.Tests;

// Grid ownership on the dedicated server: the server runs in this process, the players are example clients in their own.
public class GridOwnershipTests : Host {
    [Fact]
    public void CoveringPlayerGetsTheChestAndTheLogOverlapStaysWithTheServerAndCellExitKeepsThem() {
        using var server = Server();
        using var admin = Player(server, "admin1");
        using var guest = Player(server, "guest");
        admin.Send("spawn piece_chest_wood");
        admin.Send("spawn beech_log");
        // Both players are near the origin, so their areas overlap there and the server keeps both
        // objects.
        ZDO chest = Wait(server, () => Find("piece_chest_wood"));
        ZDO log = Wait(server, () => Find("beech_log"));
        Assert.True(Run(server, () => chest.GetOwner() == ZDOMan.GetSessionID() && log.GetOwner() == ZDOMan.GetSessionID(), 10),
            "the overlap of both players keeps the chest and the log on the server");
        // Waits past the 1 s overlap cooldown before admin1 moves, so the next handoff is not held
        // back by it.
        Cooldown(server);

        // admin1, the first peer, walks off with both still in its area; the log, a physics prop, goes once the server's body sleeps.
        admin.Send("move 40 40");
        Assert.True(Run(server, () => chest.GetOwner() == Uid("guest") && log.GetOwner() == Uid("guest"), 10),
            "the chest and the log follow the player whose cell covers them");

        // Guest leaves its cell. Ownership must stay with guest, and the log must not be moved by
        // the handoff.
        guest.Send("move 0 24");
        Run(server, () => false, 3);
        Assert.Equal(Uid("guest"), chest.GetOwner());
        Assert.Equal(Uid("guest"), log.GetOwner());
        Assert.Equal(new Vector3(0, 0, 2), log.GetPosition());
    }

    [Fact]
    public void ServerOwnedInteractivesByDefaultGiveAnUnownedChestToTheServer() {
        // Written before Server() so the server reads it at start.
        WriteConfig(Plugin.Id, "[01 - Simulation Settings]\nServerOwnedInteractivesByDefault = true\n");
        using var server = Server();
        using var admin = Player(server, "admin1");
        admin.Send("move 30 0");
        Run(server, () => false, 1);
        // A chest of the saved world: nobody owns it until the native initial assignment near a player.
        ZDO chest = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood".GetStableHashCode()), new Vector3(0, 0, 2), Quaternion.identity)
            .GetComponent<ZNetView>().GetZDO();
        // Clearing the owner makes the chest look like an unowned object from a saved world.
        chest.SetOwner(0L);
        Run(server, () => false, 3);
        Assert.Equal(ZDOMan.GetSessionID(), chest.GetOwner());
    }

    [Fact]
    public void AChestItsOwnerHasOpenIsHandedOnOnlyOnceClosed() {
        using var server = Server();
        using var admin = Player(server, "admin1");
        using var guest = Player(server, "guest");
        ZDO chest = ChestOfGuest(server, admin);
        guest.Send("use " + chest.m_uid);
        Assert.True(Run(server, () => guest.Output.Contains("Chest " + chest.m_uid + ": open granted."), 10), guest.Output);

        // admin1's return makes an overlap again, but the chest stays with guest while guest has
        // it open.
        admin.Send("move 0 0");
        Run(server, () => false, 3);
        Assert.Equal(Uid("guest"), chest.GetOwner());

        // A refused request waits for the field to be requested again: the next move after closing.
        guest.Send("use " + chest.m_uid + " close");
        guest.Send("move 0 -4");
        Assert.True(Run(server, () => chest.GetOwner() == ZDOMan.GetSessionID(), 10), "the overlap takes the closed chest to the server");
    }

    [Fact]
    public void ChestRequestDuringATransferIsHeldThenDeliveredToTheNewOwner() {
        using var server = Server();
        using var admin = Player(server, "admin1");
        using var guest = Player(server, "guest");
        ZDO chest = StallTransfer(server, admin, guest);
        Run(server, () => false, 1);
        // Once guest runs again the held request is answered. The test expects admin1 to own the
        // chest.
        Freeze(guest, false);
        Assert.True(Run(server, () => admin.Output.Contains("Chest " + chest.m_uid + ": open granted."), 10), admin.Output);
        Assert.Equal(Uid("admin1"), chest.GetOwner());
    }

    [Fact]
    public void ChestRequestHeldPastFiveSecondsIsDenied() {
        using var server = Server();
        using var admin = Player(server, "admin1");
        using var guest = Player(server, "guest");
        ZDO chest = StallTransfer(server, admin, guest);
        // No reply in the first 4 s, then a refusal within the next 4 s: the 5 s limit falls
        // between them.
        Assert.False(Run(server, () => admin.Output.Contains("Chest " + chest.m_uid + ": open"), 4), admin.Output);
        Assert.True(Run(server, () => admin.Output.Contains("Chest " + chest.m_uid + ": open refused"), 4), admin.Output);
        // Guest must not stay stopped when it is disposed.
        Freeze(guest, false);
    }

    [Fact]
    public void PickOnTheServerDropsTheItemAtThePicker() {
        using var server = Server();
        using var admin = Player(server, "admin1");
        using var guest = Player(server, "guest");
        guest.Send("move 0 -4");
        // The pickable is created only after guest is at z = -4, so the drop position can be
        // checked against guest.
        Assert.True(Run(server, () => guest.Output.Contains("Player at (0.0, -4.0)"), 10));
        var pickable = Object.Instantiate(ZNetScene.instance.GetPrefab("Pickable_Mushroom".GetStableHashCode()), new Vector3(0, 0, 2), Quaternion.identity);
        ZDO data = pickable.GetComponent<ZNetView>().GetZDO();
        Run(server, () => false, 1);
        Assert.Equal(ZDOMan.GetSessionID(), data.GetOwner());

        guest.Send("use " + data.m_uid);
        ZDO item = Wait(server, () => Find("Mushroom"));
        // The item lands at z = -3, beside guest at z = -4, not at the pickable's z = 2.
        Assert.Equal(new Vector3(0, 0, -3), item.GetPosition());
        Assert.True(Run(server, () => guest.Output.Contains("Picked " + data.m_uid), 10), guest.Output);
    }

    [Fact]
    public void APickReachesTheNewOwnerOnlyOnceItHasLoadedThePickable() {
        using var server = Server();
        using var admin = Player(server, "admin1");
        using var guest = Player(server, "guest");
        ZDO chest = ChestOfGuest(server, admin);
        // The guest's game stalls before a new pickable in its cell reaches it: the server hands the pickable to the guest, which
        // has not loaded it. admin1's pick waits (server readiness probe, or the guest relaying it back) until the guest has it loaded.
        Freeze(guest, true);
        var pickable = Object.Instantiate(ZNetScene.instance.GetPrefab("Pickable_Mushroom".GetStableHashCode()), new Vector3(0, 0, 3), Quaternion.identity);
        ZDO data = pickable.GetComponent<ZNetView>().GetZDO();
        Assert.True(Run(server, () => data.GetOwner() == Uid("guest"), 10));
        admin.Send("use " + data.m_uid);
        Run(server, () => false, 1);
        Freeze(guest, false);
        Assert.True(Run(server, () => admin.Output.Contains("Picked " + data.m_uid), 10), admin.Output);
    }

    // Runs server frames at the clients' pace (a frame each 20 ms, as example/ runs), so the server's clock keeps to theirs.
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

    // admin1 spawns a chest at the origin, which the overlap gives the server, and walks off (40, 40) during the overlap
    // cooldown: once it ends, the grid hands the chest to guest, the one player covering it.
    ZDO ChestOfGuest(GameHost server, Peer admin) {
        admin.Send("spawn piece_chest_wood");
        ZDO chest = Wait(server, () => Find("piece_chest_wood"));
        Assert.True(Run(server, () => chest.GetOwner() == ZDOMan.GetSessionID(), 10));
        admin.Send("move 40 40");
        Assert.True(Run(server, () => chest.GetOwner() == Uid("guest"), 10), "no move of guest is needed after the overlap cooldown");
        return chest;
    }

    // Guest owns a chest and stalls while the server takes it back for the overlap; then admin1 asks to open it.
    ZDO StallTransfer(GameHost server, Peer admin, Peer guest) {
        ZDO chest = ChestOfGuest(server, admin);
        Freeze(guest, true);
        admin.Send("move 0 0");
        // Waits until the transfer is in progress, so admin1's request arrives while it is held.
        Assert.True(Run(server, () => Plugin.Controller.TransferPending(chest), 10));
        admin.Send("use " + chest.m_uid);
        return chest;
    }

    // After an overlap the server keeps the field for ServerOverlapCooldownSeconds (1 s).
    static void Cooldown(GameHost server) => Run(server, () => false, 1.5);

    Peer Player(GameHost server, string name) {
        var peer = new Peer("client", "--port", server.Port.ToString(), "--name", name, "--config", Path.Combine(ConfigFolder, name));
        Assert.True(Run(server, () => peer.Output.Contains("joined"), 20), peer.Output);
        // The grid hands objects to a player once its client has greeted the server's handoff protocol.
        Assert.True(Run(server, () => TooManyLags.GridHandoffs.Protocol.Capable(ZNet.instance.GetPeer(Uid(name))), 20));
        return peer;
    }

    // The first object of the prefab near the origin (other than the one given).
    static ZDO Find(string prefab, ZDO other = null) {
        // The search is centred on the zone of the origin. Other lets a caller skip an object it
        // already holds.
        var found = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(Vector3.zero), new SimulationDistance(8, 0, false), found);
        return found.FirstOrDefault(zdo => zdo.GetPrefab() == prefab.GetStableHashCode() && zdo != other);
    }

    static ZDO Wait(GameHost server, System.Func<ZDO> find) {
        ZDO found = null;
        Assert.True(Run(server, () => (found = find()) != null, 10));
        return found;
    }

    // A player whose game stalls (SIGSTOP) answers nothing until it runs again (SIGCONT).
    static void Freeze(Peer peer, bool stop) => Assert.Equal(0, kill(peer.Id, stop ? 19 : 18));

    [DllImport("libc", SetLastError = true)]
    static extern int kill(int pid, int signal);
}
