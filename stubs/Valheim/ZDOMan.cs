// Stand-in for Valheim's ZDOMan: the ZDO registry, per-peer replication ledger, ownership release and destroy propagation (only what TooManyLags and the net core use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDOMan
{
    // ZDOData packages and the objects they carried on one connection; an object without its data body carries only owner and position.
    public class NetStats
    {
        public int m_packagesSent;
        public int m_zdosSent;
        public int m_zdosSentWithoutData;
        public int m_packagesRecv;
        public int m_zdosRecv;
        public int m_zdosRecvWithoutData;
    }

    private class ZDOPeer
    {
        public struct PeerZDOInfo
        {
            public uint m_dataRevision;
            public ushort m_ownerRevision;

            public PeerZDOInfo(uint dataRevision, ushort ownerRevision)
            {
                m_dataRevision = dataRevision;
                m_ownerRevision = ownerRevision;
            }
        }

        public ZNetPeer m_peer;
        public Dictionary<ZDOID, PeerZDOInfo> m_zdos = new Dictionary<ZDOID, PeerZDOInfo>();
        public HashSet<ZDOID> m_forceSend = new HashSet<ZDOID>();
        public NetStats m_stats = new NetStats();

        // True when the peer has not yet seen this owner or data revision.
        public bool ShouldSend(ZDO zdo)
        {
            return !m_zdos.TryGetValue(zdo.m_uid, out PeerZDOInfo info) || zdo.OwnerRevision > info.m_ownerRevision || zdo.DataRevision > info.m_dataRevision;
        }
    }

    private const float SendInterval = 0.05f;
    private const float ReleaseInterval = 2f;
    private static readonly long m_sessionID = System.Random.Shared.NextInt64(1L, long.MaxValue);
    private static readonly HashSet<int> s_portalPrefabs = new HashSet<int> { "portal_wood".GetStableHashCode(), "portal_stone".GetStableHashCode(), "portal".GetStableHashCode() };

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly Dictionary<Vector2s, List<ZDO>> m_objectsBySector = new Dictionary<Vector2s, List<ZDO>>();
    private readonly List<ZDOPeer> m_peers = new List<ZDOPeer>();
    private readonly List<ZDO> m_portalObjects = new List<ZDO>();
    private readonly HashSet<ZDOID> m_deadZDOs = new HashSet<ZDOID>();
    private readonly List<ZDOID> m_destroySendList = new List<ZDOID>();
    private readonly List<ZDO> m_tempToSync = new List<ZDO>();
    private readonly List<ZDO> m_tempSectorObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempNearObjects = new List<ZDO>();
    private readonly List<ZDOID> m_tempRemoveList = new List<ZDOID>();
    private uint m_nextUid = 1u;
    private float m_sendTimer;
    private float m_releaseZDOTimer;

    public ZDOMan()
    {
        instance = this;
        ZRoutedRpc.instance.Register<ZPackage>("DestroyZDO", RPC_DestroyZDO);
    }

    public static ZDOMan instance { get; internal set; }

    public static long GetSessionID() { return m_sessionID; }

    // Called once per frame by ZNet.
    public void Update(float dt)
    {
        if (ZNet.instance.IsServer()) ReleaseZDOS(dt);
        m_sendTimer += dt;
        if (m_sendTimer >= SendInterval)
        {
            m_sendTimer = 0f;
            foreach (ZDOPeer peer in m_peers) SendZDOs(peer, false);
        }
        SendDestroyed();
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID uid = new ZDOID(m_sessionID, m_nextUid++);
        while (GetZDO(uid) != null) uid = new ZDOID(m_sessionID, m_nextUid++);
        ZDO zdo = CreateNewZDO(uid, position, prefabHash);
        zdo.SetOwnerInternal(m_sessionID);
        return zdo;
    }

    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash = 0)
    {
        ZDO zdo = new ZDO(uid, position);
        zdo.m_prefab = prefabHash;
        m_objectsByID[uid] = zdo;
        AddToSector(zdo, zdo.GetSector());
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    // Only the owner destroys; the removal is applied here at once and announced to everybody on the next update.
    public void DestroyZDO(ZDO zdo)
    {
        if (!zdo.IsOwner() || !zdo.IsValid()) return;
        m_destroySendList.Add(zdo.m_uid);
        HandleDestroyedZDO(zdo.m_uid);
    }

    public void ForceSendZDO(ZDOID id)
    {
        foreach (ZDOPeer peer in m_peers) peer.m_forceSend.Add(id);
    }

    public void ForceSendZDO(long peerID, ZDOID id)
    {
        ZDOPeer peer = GetPeer(peerID);
        if (peer != null) peer.m_forceSend.Add(id);
    }

    public void AddPeer(ZNetPeer netPeer)
    {
        m_peers.Add(new ZDOPeer { m_peer = netPeer });
        netPeer.m_rpc.Register<ZPackage>("ZDOData", RPC_ZDOData);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePeer(ZNetPeer netPeer)
    {
        ZDOPeer peer = null;
        foreach (ZDOPeer item in m_peers) if (item.m_peer == netPeer) peer = item;
        if (peer == null) return;
        m_peers.Remove(peer);
        if (ZNet.instance.IsServer()) RemoveOrphanNonPersistentZDOS();
    }

    public NetStats GetPeerStats(ZNetPeer netPeer)
    {
        foreach (ZDOPeer peer in m_peers) if (peer.m_peer == netPeer) return peer.m_stats;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private ZDOPeer FindPeer(ZRpc rpc)
    {
        foreach (ZDOPeer peer in m_peers) if (peer.m_peer.m_rpc == rpc) return peer;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private ZDOPeer GetPeer(long uid)
    {
        foreach (ZDOPeer peer in m_peers) if (peer.m_peer.m_uid == uid) return peer;
        return null;
    }

    // Server: every 2 s hand ownership of persistent ZDOs near each player to that player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleaseZDOS(float dt)
    {
        m_releaseZDOTimer += dt;
        if (m_releaseZDOTimer < ReleaseInterval) return;
        m_releaseZDOTimer = 0f;
        if (!ZNet.instance.IsDedicated()) ReleaseNearbyZDOS(ZNet.instance.GetReferencePosition(), m_sessionID);
        foreach (ZDOPeer peer in m_peers) ReleaseNearbyZDOS(peer.m_peer.GetRefPos(), peer.m_peer.m_uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        Vector2s zone = ZoneSystem.GetZone(refPosition);
        m_tempNearObjects.Clear();
        FindSectorObjects(zone, new SimulationDistance(ZoneSystem.ActiveArea, 0, false), m_tempNearObjects);
        foreach (ZDO zdo in m_tempNearObjects)
        {
            if (!zdo.Persistent) continue;
            if (zdo.GetOwner() == uid)
            {
                if (!ZNetScene.InActiveArea(zdo.GetPosition(), zone)) zdo.SetOwner(0L);
            }
            else if ((!zdo.HasOwner() || !IsInPeerActiveArea(zdo.GetPosition(), zdo.GetOwner())) && ZNetScene.InActiveArea(zdo.GetPosition(), zone))
            {
                zdo.SetOwner(uid);
            }
        }
    }

    private bool IsInPeerActiveArea(Vector3 point, long uid)
    {
        if (uid == m_sessionID) return !ZNet.instance.IsDedicated() && ZNetScene.InActiveArea(point, ZNet.instance.GetReferencePosition());
        ZNetPeer peer = ZNet.instance.GetPeer(uid);
        return peer != null && ZNetScene.InActiveArea(point, peer.GetRefPos());
    }

    // Server: non-persistent ZDOs whose owner is gone are destroyed.
    private void RemoveOrphanNonPersistentZDOS()
    {
        List<ZDO> orphans = new List<ZDO>();
        foreach (ZDO zdo in m_objectsByID.Values)
            if (!zdo.Persistent && (!zdo.HasOwner() || zdo.GetOwner() != m_sessionID && ZNet.instance.GetPeer(zdo.GetOwner()) == null)) orphans.Add(zdo);
        foreach (ZDO zdo in orphans)
        {
            zdo.SetOwner(m_sessionID);
            DestroyZDO(zdo);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SendZDOs(ZDOPeer peer, bool flush)
    {
        m_tempToSync.Clear();
        CreateSyncList(peer, m_tempToSync);
        if (m_tempToSync.Count == 0) return false;
        // Every pending ZDO goes into one package; the game skips a peer whose send queue is full
        // and limits how much each package carries.
        ZPackage pkg = new ZPackage();
        ZPackage body = new ZPackage();
        // The game's package starts with the ids of objects whose sector must be invalidated; the stand-in has none.
        pkg.Write(0);
        foreach (ZDO zdo in m_tempToSync)
        {
            body.Clear();
            zdo.Serialize(body);
            if (body.Size() == 0) peer.m_stats.m_zdosSentWithoutData++;
            pkg.Write(zdo.m_uid);
            pkg.Write(zdo.OwnerRevision);
            pkg.Write(zdo.DataRevision);
            pkg.Write(zdo.GetOwner());
            pkg.Write(zdo.GetPosition());
            pkg.Write(body);
            peer.m_zdos[zdo.m_uid] = new ZDOPeer.PeerZDOInfo(zdo.DataRevision, zdo.OwnerRevision);
            peer.m_forceSend.Remove(zdo.m_uid);
        }
        pkg.Write(ZDOID.None);
        peer.m_stats.m_packagesSent++;
        peer.m_stats.m_zdosSent += m_tempToSync.Count;
        peer.m_peer.m_rpc.Invoke("ZDOData", pkg);
        return true;
    }

    // Server: what the peer has not seen in its area; client: every local change. Forced ZDOs are added on top.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateSyncList(ZDOPeer peer, List<ZDO> toSync)
    {
        m_tempSectorObjects.Clear();
        if (ZNet.instance.IsServer())
            FindSectorObjects(ZoneSystem.GetZone(peer.m_peer.GetRefPos()), new SimulationDistance(ZoneSystem.ActiveArea, ZoneSystem.ActiveDistantArea, true), m_tempSectorObjects);
        else
            m_tempSectorObjects.AddRange(m_objectsByID.Values);
        foreach (ZDO zdo in m_tempSectorObjects) if (peer.ShouldSend(zdo)) toSync.Add(zdo);
        AddForceSendZdos(peer, toSync);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddForceSendZdos(ZDOPeer peer, List<ZDO> syncList)
    {
        if (peer.m_forceSend.Count == 0) return;
        m_tempRemoveList.Clear();
        foreach (ZDOID id in peer.m_forceSend)
        {
            ZDO zdo = GetZDO(id);
            if (zdo != null && peer.ShouldSend(zdo)) syncList.Add(zdo);
            else m_tempRemoveList.Add(id);
        }
        foreach (ZDOID id in m_tempRemoveList) peer.m_forceSend.Remove(id);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        ZDOPeer peer = FindPeer(rpc);
        if (peer == null) return;
        peer.m_stats.m_packagesRecv++;
        ZPackage body = new ZPackage();
        int invalidSectors = pkg.ReadInt();
        // The ids are read and dropped; the game invalidates each listed ZDO's sector.
        for (int i = 0; i < invalidSectors; i++) pkg.ReadZDOID();
        while (true)
        {
            ZDOID id = pkg.ReadZDOID();
            if (id.IsNone()) break;
            ushort ownerRevision = pkg.ReadUShort();
            uint dataRevision = pkg.ReadUInt();
            long owner = pkg.ReadLong();
            Vector3 position = pkg.ReadVector3();
            pkg.ReadPackage(ref body);
            peer.m_stats.m_zdosRecv++;
            if (body.Size() == 0) peer.m_stats.m_zdosRecvWithoutData++;
            ZDO zdo = GetZDO(id);
            bool created = false;
            if (zdo != null)
            {
                if (dataRevision <= zdo.DataRevision)
                {
                    if (ownerRevision > zdo.OwnerRevision)
                    {
                        zdo.SetOwnerInternal(owner);
                        zdo.OwnerRevision = ownerRevision;
                        peer.m_zdos[id] = new ZDOPeer.PeerZDOInfo(dataRevision, ownerRevision);
                    }
                    continue;
                }
            }
            else
            {
                zdo = CreateNewZDO(id, position);
                created = true;
            }
            zdo.SetOwnerInternal(owner);
            zdo.OwnerRevision = ownerRevision;
            zdo.DataRevision = dataRevision;
            zdo.Deserialize(body);
            zdo.InternalSetPosition(position);
            peer.m_zdos[id] = new ZDOPeer.PeerZDOInfo(dataRevision, ownerRevision);
            AddIfPortal(zdo, zdo.GetPrefab());
            if (created && m_deadZDOs.Contains(id))
            {
                zdo.SetOwner(m_sessionID);
                DestroyZDO(zdo);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddIfPortal(ZDO zdo, int prefab)
    {
        if (s_portalPrefabs.Contains(prefab) && !m_portalObjects.Contains(zdo)) m_portalObjects.Add(zdo);
    }

    private void SendDestroyed()
    {
        if (m_destroySendList.Count == 0) return;
        ZPackage pkg = new ZPackage();
        pkg.Write(m_destroySendList.Count);
        foreach (ZDOID id in m_destroySendList) pkg.Write(id);
        m_destroySendList.Clear();
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, ZDOID.None, "DestroyZDO", pkg);
    }

    private void RPC_DestroyZDO(long sender, ZPackage pkg)
    {
        if (sender == m_sessionID) return;
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) HandleDestroyedZDO(pkg.ReadZDOID());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleDestroyedZDO(ZDOID uid)
    {
        if (uid.UserID == m_sessionID && uid.ID >= m_nextUid) m_nextUid = uid.ID + 1u;
        ZDO zdo = GetZDO(uid);
        if (zdo == null) return;
        if (ZNetScene.instance) ZNetScene.instance.OnZDODestroyed(zdo);
        RemoveFromSector(zdo, zdo.GetSector());
        m_objectsByID.Remove(uid);
        m_portalObjects.Remove(zdo);
        foreach (ZDOPeer peer in m_peers) peer.m_zdos.Remove(uid);
        m_deadZDOs.Add(uid);
        zdo.m_uid = ZDOID.None;
    }

    // Collects the ZDOs around a sector: `area` rings into sectorObjects, the following distant rings into distantSectorObjects.
    public void FindSectorObjects(Vector2s sector, SimulationDistance d, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        List<ZDO> distant = distantSectorObjects ?? (d.m_includeDistant ? sectorObjects : null);
        int outer = d.m_area + d.m_distantArea;
        for (int y = -outer; y <= outer; y++)
            for (int x = -outer; x <= outer; x++)
            {
                bool near = System.Math.Abs(x) <= d.m_area && System.Math.Abs(y) <= d.m_area;
                if (near || distant != null) FindObjects(new Vector2s((short)(sector.x + x), (short)(sector.y + y)), near ? sectorObjects : distant, null);
            }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FindObjects(Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> visited)
    {
        if (visited != null && !visited.Add(new ZoneSystem.SectorIndex(sector))) return;
        if (m_objectsBySector.TryGetValue(sector, out List<ZDO> list)) objects.AddRange(list);
    }

    internal void SectorChanged(ZDO zdo, Vector2s previous)
    {
        if (GetZDO(zdo.m_uid) != zdo) return;
        RemoveFromSector(zdo, previous);
        AddToSector(zdo, zdo.GetSector());
    }

    private void AddToSector(ZDO zdo, Vector2s sector)
    {
        if (!m_objectsBySector.TryGetValue(sector, out List<ZDO> list)) m_objectsBySector[sector] = list = new List<ZDO>();
        list.Add(zdo);
    }

    private void RemoveFromSector(ZDO zdo, Vector2s sector)
    {
        if (m_objectsBySector.TryGetValue(sector, out List<ZDO> list)) list.Remove(zdo);
    }
}
