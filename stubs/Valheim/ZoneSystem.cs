// Stand-in for Valheim's ZoneSystem: 64 m zone grid and the zones loaded around the local and peer reference points (only what TooManyLags and the net core use).
using System;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public struct SectorIndex : IEquatable<SectorIndex>
    {
        public Vector2s m_sector;

        public SectorIndex(Vector2s sector) { m_sector = sector; }

        public bool Equals(SectorIndex other) { return m_sector.Equals(other.m_sector); }

        public override bool Equals(object obj) { return obj is SectorIndex other && Equals(other); }

        public override int GetHashCode() { return m_sector.GetHashCode(); }
    }

    private const float ZoneSize = 64f;

    public float m_zoneSize = ZoneSize;
    public int m_activeArea = 2;
    public int m_activeDistantArea = 1;

    public static ZoneSystem instance { get; private set; }

    internal static int ActiveArea { get { return instance ? instance.m_activeArea : 2; } }

    internal static int ActiveDistantArea { get { return instance ? instance.m_activeDistantArea : 1; } }

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static Vector2s GetZone(Vector3 point)
    {
        int x = (int)Math.Floor((point.x + ZoneSize / 2f) / ZoneSize);
        int y = (int)Math.Floor((point.z + ZoneSize / 2f) / ZoneSize);
        return new Vector2s((short)x, (short)y);
    }

    // A zone is loaded while it lies in the active area of the local reference point or of a connected peer.
    public bool IsZoneLoaded(Vector2s zone)
    {
        ZNet net = ZNet.instance;
        if (!net) return false;
        if (Near(zone, GetZone(net.GetReferencePosition()))) return true;
        foreach (ZNetPeer peer in net.GetPeers())
            if (peer.IsReady() && Near(zone, GetZone(peer.GetRefPos()))) return true;
        return false;
    }

    public bool IsZoneReadyForType(Vector2s zone, ZDO.ObjectType type) { return IsZoneLoaded(zone); }

    private bool Near(Vector2s zone, Vector2s center)
    {
        return Math.Abs(zone.x - center.x) <= m_activeArea && Math.Abs(zone.y - center.y) <= m_activeArea;
    }
}
