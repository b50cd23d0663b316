// Stand-in for Valheim's ZNet and ZNetPeer: server/client session, peer handshake, reference positions and character ids (only what TooManyLags and the net core use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    // Ready once the peer's PeerInfo (its uid) has arrived.
    public bool IsReady() { return m_uid != 0L; }

    public Vector3 GetRefPos() { return m_refPos; }
}

public class ZNet : MonoBehaviour
{
    private static bool s_isServer = true;
    private static bool s_isDedicated;

    public List<string> m_adminList = new List<string>();
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private ISocket m_hostSocket;
    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;
    private Vector3 m_referencePosition;
    private Vector3 m_sentReferencePosition;
    private ZDOID m_characterID = ZDOID.None;

    public static ZNet instance { get; private set; }

    public static bool IsSinglePlayer { get; private set; }

    public ZDOID LocalPlayerCharacterID { get { return m_characterID; } }

    // Chooses the role before the ZNet component is added (its Awake builds ZDOMan and ZRoutedRpc for that role).
    public static void SetServer(bool server, bool openServer, bool dedicated)
    {
        s_isServer = server;
        s_isDedicated = server && dedicated;
        IsSinglePlayer = server && !openServer;
    }

    private void Awake()
    {
        instance = this;
        m_routedRpc = new ZRoutedRpc(s_isServer);
        m_zdoMan = new ZDOMan();
        m_routedRpc.SetUID(ZDOMan.GetSessionID());
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        if (ZDOMan.instance == m_zdoMan) ZDOMan.instance = null;
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
    }

    // Server: accept peers from this host socket.
    public void Listen(ISocket hostSocket) { m_hostSocket = hostSocket; }

    // Client: join the server at the other end of this socket.
    public void Connect(ISocket socket) { OnNewConnection(new ZNetPeer(socket, true)); }

    private void Update()
    {
        if (m_hostSocket != null)
            for (ISocket socket = m_hostSocket.Accept(); socket != null; socket = m_hostSocket.Accept()) OnNewConnection(new ZNetPeer(socket, false));
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            peer.m_rpc.Update();
            if (!peer.m_socket.IsConnected()) Disconnect(peer);
        }
        ZNetPeer server = GetServerPeer();
        if (server != null && server.IsReady() && m_referencePosition != m_sentReferencePosition)
        {
            m_sentReferencePosition = m_referencePosition;
            server.m_rpc.Invoke("RefPos", m_referencePosition);
        }
        m_zdoMan.Update(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<Vector3>("RefPos", RPC_RefPos);
        peer.m_rpc.Register<ZDOID>("CharacterID", RPC_CharacterID);
        // Unlike Valheim's ZNet, which runs a server handshake with version and password checks
        // before a peer counts as connected, this stub skips all of that: the side that joined a
        // server sends its PeerInfo as soon as it connects.
        if (peer.m_server) SendPeerInfo(peer.m_rpc);
    }

    private void SendPeerInfo(ZRpc rpc)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(ZDOMan.GetSessionID());
        pkg.Write(m_referencePosition);
        rpc.Invoke("PeerInfo", pkg);
    }

    // The client speaks first; the server answers with its own PeerInfo. Both then start replicating to the peer.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null || peer.IsReady()) return;
        peer.m_uid = pkg.ReadLong();
        peer.m_refPos = pkg.ReadVector3();
        if (IsServer()) SendPeerInfo(rpc);
        ZLog.Log("Peer " + peer.m_uid + " (" + peer.m_socket.GetHostName() + ") connected");
        m_zdoMan.AddPeer(peer);
        m_routedRpc.AddPeer(peer);
    }

    private void RPC_RefPos(ZRpc rpc, Vector3 pos)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null) peer.m_refPos = pos;
    }

    private void RPC_CharacterID(ZRpc rpc, ZDOID id)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null) peer.m_characterID = id;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCharacterID(ZDOID id)
    {
        m_characterID = id;
        ZNetPeer server = GetServerPeer();
        if (server != null) server.m_rpc.Invoke("CharacterID", id);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        ZLog.Log("Peer " + peer.m_uid + " (" + peer.m_socket.GetHostName() + ") disconnected");
        m_zdoMan.RemovePeer(peer);
        m_routedRpc.RemovePeer(peer);
        peer.m_socket.Close();
    }

    // Drops every connection and stops listening; the world itself is not saved by this stand-in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown(bool save = true)
    {
        ZLog.Log("ZNet Shutdown");
        foreach (ZNetPeer peer in m_peers.ToArray()) Disconnect(peer);
        if (m_hostSocket != null) m_hostSocket.Close();
        m_hostSocket = null;
    }

    public bool IsServer() { return s_isServer; }

    public bool IsDedicated() { return s_isDedicated; }

    public bool IsAdmin(string hostName) { return m_adminList.Contains(hostName); }

    public List<ZNetPeer> GetPeers() { return m_peers; }

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers) if (peer.m_uid == uid) return peer;
        return null;
    }

    private ZNetPeer GetPeer(ZRpc rpc)
    {
        foreach (ZNetPeer peer in m_peers) if (peer.m_rpc == rpc) return peer;
        return null;
    }

    public ZNetPeer GetServerPeer()
    {
        foreach (ZNetPeer peer in m_peers) if (peer.m_server) return peer;
        return null;
    }

    public Vector3 GetReferencePosition() { return m_referencePosition; }

    public void SetReferencePosition(Vector3 pos) { m_referencePosition = pos; }
}
