namespace TooManyLags.Example;

using System.Linq;

// What another mod reads through TooManyLags' public API, and the network statistics of each connection.
public sealed partial class Host {
    // OwnerDebugApi.Category of the object's loaded instance, as another mod reads it (0 none, 1 interactive, 2 building, 4 physics, 8 tamed, 16 mob, 32 loose item).
    private static string Category(ZDO zdo) {
        var go = ZNetScene.instance.FindInstance(zdo.m_uid);
        return go ? " category=" + OwnerDebugApi.Category(go.GetComponent<ZNetView>()) : " (not loaded)";
    }

    // Per connection, as the game's network statistics: bytes and packages on the socket, ZDOData packages and the objects they carried.
    private void NetStats() {
        var peers = ZNet.instance.GetPeers();
        if (peers.Count == 0) {
            Terminal.AddString("No connections.");
        }
        foreach (var peer in peers) {
            var socket = (ZSocket)peer.m_socket;
            var zdos = ZDOMan.instance.GetPeerStats(peer) ?? new ZDOMan.NetStats();
            Terminal.AddString((peer.m_server ? "server" : peer.m_socket.GetHostName() + " (" + peer.m_uid + ")") + ":"
                + " sent " + socket.m_totalSent + " bytes in " + socket.m_packagesSent + " packages, ZDOData " + zdos.m_packagesSent
                + " with " + zdos.m_zdosSent + " objects (" + zdos.m_zdosSentWithoutData + " without data body);"
                + " received " + socket.m_totalRecv + " bytes in " + socket.m_packagesRecv + " packages, ZDOData " + zdos.m_packagesRecv
                + " with " + zdos.m_zdosRecv + " objects (" + zdos.m_zdosRecvWithoutData + " without data body)");
        }
    }
}
