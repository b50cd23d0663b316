// Stand-in for Valheim's ISocket, ZRpc (direct per-connection RPC) and ZRoutedRpc (peer/ZDO-addressed RPC through the server) (only what TooManyLags and the net core use).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface ISocket
{
    bool IsConnected();

    void Send(ZPackage pkg);

    // Next complete package received, or null when none is waiting.
    ZPackage Recv();

    // Host sockets: the next incoming connection, or null.
    ISocket Accept();

    void Close();

    string GetHostName();

    void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec);
}

public class ZRpc
{
    private readonly ISocket m_socket;
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new Dictionary<int, Action<ZRpc, ZPackage>>();

    public ZRpc(ISocket socket) { m_socket = socket; }

    public ISocket GetSocket() { return m_socket; }

    public void Register<T>(string name, Action<ZRpc, T> f)
    {
        m_functions[name.GetStableHashCode()] = (rpc, pkg) => f(rpc, Read<T>(pkg));
    }

    public void Register<T, U>(string name, Action<ZRpc, T, U> f)
    {
        m_functions[name.GetStableHashCode()] = (rpc, pkg) =>
        {
            T t = Read<T>(pkg);
            f(rpc, t, Read<U>(pkg));
        };
    }

    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f)
    {
        m_functions[name.GetStableHashCode()] = (rpc, pkg) =>
        {
            T t = Read<T>(pkg);
            U u = Read<U>(pkg);
            f(rpc, t, u, Read<V>(pkg));
        };
    }

    // Sends [method hash][parameters...] to the other end of the connection.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Invoke(string method, params object[] parameters)
    {
        if (!m_socket.IsConnected()) return;
        ZPackage pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        Serialize(parameters, pkg);
        m_socket.Send(pkg);
    }

    // Dispatches every package waiting on the socket, in order.
    public void Update()
    {
        // Valheim's ZRpc update also pings the other end and closes the connection when nothing
        // has come back for too long. This stub has no ping and no timeout, and only hands the
        // waiting packages to their handlers.
        ZPackage pkg;
        while (m_socket.IsConnected() && (pkg = m_socket.Recv()) != null) HandlePackage(pkg);
    }

    public void HandlePackage(ZPackage pkg)
    {
        if (m_functions.TryGetValue(pkg.ReadInt(), out Action<ZRpc, ZPackage> f)) f(this, pkg);
    }

    internal static void Serialize(object[] parameters, ZPackage pkg)
    {
        foreach (object value in parameters)
        {
            switch (value)
            {
                case int v: pkg.Write(v); break;
                case uint v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case Quaternion v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case short v: pkg.Write(v); break;
                case ushort v: pkg.Write(v); break;
                case byte v: pkg.Write(v); break;
                case HitData v:
                    ZPackage hit = new ZPackage();
                    v.Serialize(ref hit);
                    pkg.Write(hit);
                    break;
                default: throw new NotSupportedException("RPC parameter type " + (value == null ? "null" : value.GetType().Name));
            }
        }
    }

    internal static T Read<T>(ZPackage pkg) { return (T)Read(pkg, typeof(T)); }

    private static object Read(ZPackage pkg, Type type)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(uint)) return pkg.ReadUInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(byte[])) return pkg.ReadByteArray();
        if (type == typeof(ZDOID)) return pkg.ReadZDOID();
        if (type == typeof(Vector3)) return pkg.ReadVector3();
        if (type == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        if (type == typeof(short)) return pkg.ReadShort();
        if (type == typeof(ushort)) return pkg.ReadUShort();
        if (type == typeof(byte)) return pkg.ReadByte();
        if (type == typeof(HitData))
        {
            ZPackage data = pkg.ReadPackage();
            HitData hit = new HitData();
            hit.Deserialize(ref data);
            return hit;
        }
        throw new NotSupportedException("RPC parameter type " + type.Name);
    }
}

public class ZRoutedRpc
{
    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }

    // Target peer id meaning "every peer, this one included".
    public const long Everybody = 0L;

    private readonly bool m_server;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();
    private long m_id;
    private int m_rpcMsgID = 1;

    public ZRoutedRpc(bool server)
    {
        instance = this;
        m_server = server;
    }

    public static ZRoutedRpc instance { get; internal set; }

    public void SetUID(long uid) { m_id = uid; }

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
    }

    public void RemovePeer(ZNetPeer peer) { m_peers.Remove(peer); }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name.GetStableHashCode()] = (sender, pkg) => f(sender, ZRpc.Read<T>(pkg));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        RoutedRPCData data = new RoutedRPCData();
        data.m_msgID = m_id + m_rpcMsgID++;
        data.m_senderPeerID = m_id;
        data.m_targetPeerID = targetPeerID;
        data.m_targetZDO = targetZDO;
        data.m_methodHash = methodName.GetStableHashCode();
        ZRpc.Serialize(parameters, data.m_parameters);
        data.m_parameters.SetPos(0);
        if (targetPeerID == m_id || targetPeerID == Everybody) HandleRoutedRPC(data);
        if (targetPeerID != m_id) RouteRPC(data);
    }

    // Server: to the target peer or to everybody but the sender; client: to the server.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RouteRPC(RoutedRPCData data)
    {
        ZPackage pkg = new ZPackage();
        data.Serialize(pkg);
        foreach (ZNetPeer peer in m_peers)
        {
            if (!peer.IsReady()) continue;
            if (!m_server || data.m_targetPeerID == peer.m_uid || data.m_targetPeerID == Everybody && data.m_senderPeerID != peer.m_uid)
                peer.m_rpc.Invoke("RoutedRPC", pkg);
        }
    }

    private void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        RoutedRPCData data = new RoutedRPCData();
        data.Deserialize(pkg);
        if (data.m_targetPeerID == m_id || data.m_targetPeerID == Everybody) HandleRoutedRPC(data);
        if (m_server && data.m_targetPeerID != m_id) RouteRPC(data);
    }

    // Runs a global handler, or the handler of the ZNetView instance of the target ZDO.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleRoutedRPC(RoutedRPCData data)
    {
        if (data.m_targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(data.m_methodHash, out Action<long, ZPackage> f)) f(data.m_senderPeerID, data.m_parameters);
            return;
        }
        ZDO zdo = ZDOMan.instance.GetZDO(data.m_targetZDO);
        if (zdo == null || !ZNetScene.instance) return;
        ZNetView view = ZNetScene.instance.FindInstance(zdo);
        if (view) view.HandleRoutedRPC(data);
    }
}
