// Stand-in for Valheim's ZDO (replicated object record), ZDOID and the ZDOVars key hashes (only what TooManyLags and the net core use).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }

    public uint ID { get; }

    public bool IsNone() { return UserID == 0L && ID == 0u; }

    public bool Equals(ZDOID other) { return UserID == other.UserID && ID == other.ID; }

    public override bool Equals(object obj) { return obj is ZDOID other && Equals(other); }

    public override int GetHashCode() { return UserID.GetHashCode() ^ (int)ID * 486187739; }

    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }

    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }

    public override string ToString() { return UserID + ":" + ID; }
}

public class ZDO
{
    public enum ObjectType
    {
        Default,
        Prioritized,
        Solid,
        Terrain
    }

    public ZDOID m_uid;
    private long m_owner;
    private Vector3 m_position;
    private Vector2s m_sector;
    private Quaternion m_rotation = Quaternion.identity;
    internal int m_prefab;
    private Dictionary<int, int> m_ints;
    private Dictionary<int, long> m_longs;
    private Dictionary<int, float> m_floats;
    private Dictionary<int, string> m_strings;
    private Dictionary<int, Vector3> m_vec3;
    private Dictionary<int, Quaternion> m_quats;

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
        m_sector = ZoneSystem.GetZone(position);
    }

    public bool Persistent { [MethodImpl(MethodImplOptions.NoInlining)] get; set; }

    // True while a scene instance (ZNetView) exists for this ZDO.
    public bool Created { get; set; }

    public ObjectType Type { get; set; }

    public ushort OwnerRevision { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

    public uint DataRevision { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

    // A destroyed ZDO has its id cleared.
    public bool IsValid() { return !m_uid.IsNone(); }

    public long GetOwner() { return m_owner; }

    public bool HasOwner() { return m_owner != 0L; }

    public bool IsOwner() { return m_owner == ZDOMan.GetSessionID(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        SetOwnerInternal(uid);
        OwnerRevision++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOwnerInternal(long uid) { m_owner = uid; }

    public Vector3 GetPosition() { return m_position; }

    public Vector2s GetSector() { return m_sector; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPosition(Vector3 pos)
    {
        if (m_position == pos) return;
        InternalSetPosition(pos);
        DataRevision++;
    }

    // Moves the record without counting a data change (used when importing remote state).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalSetPosition(Vector3 pos)
    {
        m_position = pos;
        Vector2s sector = ZoneSystem.GetZone(pos);
        if (sector.Equals(m_sector)) return;
        Vector2s previous = m_sector;
        m_sector = sector;
        if (ZDOMan.instance != null) ZDOMan.instance.SectorChanged(this, previous);
    }

    public Quaternion GetRotation() { return m_rotation; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRotation(Quaternion rot)
    {
        if (m_rotation.Equals(rot)) return;
        m_rotation = rot;
        DataRevision++;
    }

    public int GetPrefab() { return m_prefab; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPrefab(int prefab)
    {
        if (m_prefab == prefab) return;
        m_prefab = prefab;
        DataRevision++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, int value, bool okForNotOwner = false) { Store(ref m_ints, hash, value); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, bool value) { Store(ref m_ints, hash, value ? 1 : 0); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, long value) { Store(ref m_longs, hash, value); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, float value) { Store(ref m_floats, hash, value); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, string value) { Store(ref m_strings, hash, value); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, Vector3 value) { Store(ref m_vec3, hash, value); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, Quaternion value) { Store(ref m_quats, hash, value); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(KeyValuePair<int, int> hashes, ZDOID id)
    {
        Set(hashes.Key, id.UserID);
        Set(hashes.Value, (long)id.ID);
    }

    public int GetInt(int hash, int defaultValue = 0) { return Load(m_ints, hash, defaultValue); }

    public bool GetBool(int hash, bool defaultValue = false) { return Load(m_ints, hash, defaultValue ? 1 : 0) != 0; }

    public long GetLong(int hash, long defaultValue = 0L) { return Load(m_longs, hash, defaultValue); }

    public float GetFloat(int hash, float defaultValue = 0f) { return Load(m_floats, hash, defaultValue); }

    public string GetString(int hash, string defaultValue = "") { return Load(m_strings, hash, defaultValue); }

    public Vector3 GetVec3(int hash, Vector3 defaultValue) { return Load(m_vec3, hash, defaultValue); }

    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) { return Load(m_quats, hash, defaultValue); }

    public ZDOID GetZDOID(KeyValuePair<int, int> hashes)
    {
        long userID = GetLong(hashes.Key);
        uint id = (uint)GetLong(hashes.Value);
        return userID == 0L || id == 0u ? ZDOID.None : new ZDOID(userID, id);
    }

    // A ZDOID is stored as two longs: "<name>_u" (user id) and "<name>_i" (id).
    public static KeyValuePair<int, int> GetHashZDOID(string name)
    {
        return new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());
    }

    private void Store<T>(ref Dictionary<int, T> map, int hash, T value)
    {
        if (map == null) map = new Dictionary<int, T>();
        if (map.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return;
        map[hash] = value;
        DataRevision++;
    }

    private static T Load<T>(Dictionary<int, T> map, int hash, T defaultValue)
    {
        return map != null && map.TryGetValue(hash, out T value) ? value : defaultValue;
    }

    // The replicated body; id, revisions, owner and position travel in the ZDOData header.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Serialize(ZPackage pkg)
    {
        // The layout here is the stub's own: the game packs persistence and type into a flags word
        // and writes only the values that are present.
        pkg.Write(m_prefab);
        pkg.Write(m_rotation);
        pkg.Write(Persistent);
        pkg.Write((byte)Type);
        WriteMap(pkg, m_ints, pkg.Write);
        WriteMap(pkg, m_longs, pkg.Write);
        WriteMap(pkg, m_floats, pkg.Write);
        WriteMap(pkg, m_strings, pkg.Write);
        WriteMap(pkg, m_vec3, pkg.Write);
        WriteMap(pkg, m_quats, pkg.Write);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg)
    {
        m_prefab = pkg.ReadInt();
        m_rotation = pkg.ReadQuaternion();
        Persistent = pkg.ReadBool();
        Type = (ObjectType)pkg.ReadByte();
        m_ints = ReadMap(pkg, pkg.ReadInt);
        m_longs = ReadMap(pkg, pkg.ReadLong);
        m_floats = ReadMap(pkg, pkg.ReadSingle);
        m_strings = ReadMap(pkg, pkg.ReadString);
        m_vec3 = ReadMap(pkg, pkg.ReadVector3);
        m_quats = ReadMap(pkg, pkg.ReadQuaternion);
    }

    private static void WriteMap<T>(ZPackage pkg, Dictionary<int, T> map, Action<T> write)
    {
        pkg.Write(map == null ? 0 : map.Count);
        if (map == null) return;
        foreach (KeyValuePair<int, T> pair in map)
        {
            pkg.Write(pair.Key);
            write(pair.Value);
        }
    }

    private static Dictionary<int, T> ReadMap<T>(ZPackage pkg, Func<T> read)
    {
        int count = pkg.ReadInt();
        if (count == 0) return null;
        Dictionary<int, T> map = new Dictionary<int, T>(count);
        for (int i = 0; i < count; i++)
        {
            int key = pkg.ReadInt();
            map[key] = read();
        }
        return map;
    }
}

public static class ZDOVars
{
    public static readonly int s_aggravated = "aggravated".GetStableHashCode();
    public static readonly int s_attachJointHash = "attachJoint".GetStableHashCode();
    public static readonly int s_despawnInDay = "DespawnInDay".GetStableHashCode();
    public static readonly int s_eventCreature = "EventCreature".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_ownerZDOUserId = ZDO.GetHashZDOID("ownerZDO").Key;
    public static readonly int s_ownerZDOId = ZDO.GetHashZDOID("ownerZDO").Value;
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
}
