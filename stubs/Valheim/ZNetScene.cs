// Stand-in for Valheim's ZNetScene and ZNetView: scene instances for nearby ZDOs and the per-object network view (only what TooManyLags and the net core use).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class ZNetScene : MonoBehaviour
{
    private const int MaxCreatedPerFrame = 100;

    // Prefab templates; ZDO.GetPrefab() is the stable hash of a template's name.
    public List<GameObject> m_prefabs = new List<GameObject>();
    private Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();
    private readonly HashSet<ZDO> m_tempKeep = new HashSet<ZDO>();
    private readonly List<ZDO> m_tempRemoved = new List<ZDO>();

    public static ZNetScene instance { get; private set; }

    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (ZNet.instance && ZDOMan.instance != null) CreateDestroyObjects();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        foreach (ZNetView view in m_instances.Values)
        {
            if (!view) continue;
            view.ResetZDO();
            Object.Destroy(view.gameObject);
        }
        m_instances.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddInstance(ZDO zdo, ZNetView nview)
    {
        zdo.Created = true;
        m_instances[zdo] = nview;
    }

    internal void RemoveInstance(ZDO zdo) { m_instances.Remove(zdo); }

    public ZNetView FindInstance(ZDO zdo)
    {
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = FindInstance(ZDOMan.instance.GetZDO(id));
        return view ? view.gameObject : null;
    }

    public GameObject GetPrefab(int hash)
    {
        foreach (GameObject prefab in m_prefabs) if (prefab && prefab.name.GetStableHashCode() == hash) return prefab;
        return null;
    }

    // Instantiates the ZDO's prefab; the new ZNetView takes the ZDO in its Awake and registers through AddInstance.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (!prefab) return null;
        ZNetView.m_initZDO = zdo;
        try { return Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.m_initZDO = null; }
    }

    // The owner's destroy also removes the ZDO; other instances only go away.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out ZNetView view)) return;
        m_instances.Remove(zdo);
        if (!view) return;
        view.ResetZDO();
        Object.Destroy(view.gameObject);
    }

    // Creates instances for the ZDOs around the local reference point and drops the ones that left the area.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateDestroyObjects()
    {
        Vector2s zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(ZoneSystem.ActiveArea, ZoneSystem.ActiveDistantArea, false), m_tempCurrentObjects, m_tempCurrentDistantObjects);
        int created = 0;
        CreateObjectsSorted(m_tempCurrentObjects, MaxCreatedPerFrame, ref created);
        CreateObjectsSorted(m_tempCurrentDistantObjects, MaxCreatedPerFrame, ref created);
        RemoveObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateObjectsSorted(List<ZDO> currentNearObjects, int maxCreatedPerFrame, ref int created)
    {
        Vector3 center = ZNet.instance.GetReferencePosition();
        currentNearObjects.Sort((a, b) => (a.GetPosition() - center).sqrMagnitude.CompareTo((b.GetPosition() - center).sqrMagnitude));
        foreach (ZDO zdo in currentNearObjects)
        {
            if (created >= maxCreatedPerFrame) return;
            if (zdo.Created || !zdo.IsValid()) continue;
            if (CreateObject(zdo)) created++;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        m_tempKeep.Clear();
        m_tempKeep.UnionWith(currentNearObjects);
        m_tempKeep.UnionWith(currentDistantObjects);
        m_tempRemoved.Clear();
        foreach (ZDO zdo in m_instances.Keys) if (!m_tempKeep.Contains(zdo)) m_tempRemoved.Add(zdo);
        foreach (ZDO zdo in m_tempRemoved)
        {
            ZNetView view = m_instances[zdo];
            m_instances.Remove(zdo);
            if (!view) continue;
            view.ResetZDO();
            Object.Destroy(view.gameObject);
        }
    }

    // Every zone around the point is loaded and every ZDO in its zone that has a prefab has an instance.
    public bool IsAreaReady(Vector3 point)
    {
        Vector2s zone = ZoneSystem.GetZone(point);
        if (!ZoneSystem.instance || !ZoneSystem.instance.IsZoneLoaded(zone)) return false;
        List<ZDO> objects = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(0, 0, false), objects);
        foreach (ZDO zdo in objects) if (!zdo.Created && GetPrefab(zdo.GetPrefab())) return false;
        return true;
    }

    public static bool InActiveArea(Vector3 point, Vector2s refCenterZone)
    {
        Vector2s zone = ZoneSystem.GetZone(point);
        int area = ZoneSystem.ActiveArea - 1;
        return Math.Abs(zone.x - refCenterZone.x) <= area && Math.Abs(zone.y - refCenterZone.y) <= area;
    }

    public static bool InActiveArea(Vector3 point, Vector3 refPoint) { return InActiveArea(point, ZoneSystem.GetZone(refPoint)); }
}

public class ZNetView : MonoBehaviour
{
    // The ZDO a ZNetScene.CreateObject call hands to the instance being created.
    internal static ZDO m_initZDO;
    // Set while building prefab templates so their views do not create ZDOs.
    public static bool m_forceDisableInit;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    private ZDO m_zdo;
    private Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    // Takes the pending ZDO from ZNetScene.CreateObject, or creates and owns a new one for a locally spawned object.
    private void Awake()
    {
        // Unity does not copy the RPC table (not serialized) into an instance: each instance registers its own handlers.
        m_functions = new Dictionary<int, Action<long, ZPackage>>();
        if (m_forceDisableInit || ZDOMan.instance == null || !ZNetScene.instance) return;
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            string prefab = gameObject.name.EndsWith("(Clone)") ? gameObject.name.Substring(0, gameObject.name.Length - 7) : gameObject.name;
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefab.GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (m_zdo == null) return;
        if (ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo);
        ResetZDO();
    }

    public ZDO GetZDO() { return m_zdo; }

    public bool IsValid() { return m_zdo != null && m_zdo.IsValid(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsOwner() { return IsValid() && m_zdo.IsOwner(); }

    public void ClaimOwnership()
    {
        if (!IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    // The instance lets go of its ZDO (unloaded); the ZDO itself stays.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetZDO()
    {
        if (m_zdo != null) m_zdo.Created = false;
        m_zdo = null;
    }

    public void Destroy() { ZNetScene.instance.Destroy(gameObject); }

    /// <summary>
    /// Registering a name a second time replaces the earlier handler in this stub, unlike Valheim,
    /// where ZNetView adds to its table and a duplicate name throws.
    /// </summary>
    public void Register(string name, Action<long> f) { m_functions[name.GetStableHashCode()] = (sender, pkg) => f(sender); }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name.GetStableHashCode()] = (sender, pkg) => f(sender, ZRpc.Read<T>(pkg));
    }

    public void Register<T, U>(string name, Action<long, T, U> f)
    {
        m_functions[name.GetStableHashCode()] = (sender, pkg) =>
        {
            T t = ZRpc.Read<T>(pkg);
            f(sender, t, ZRpc.Read<U>(pkg));
        };
    }

    public void Register<T, U, V>(string name, Action<long, T, U, V> f)
    {
        m_functions[name.GetStableHashCode()] = (sender, pkg) =>
        {
            T t = ZRpc.Read<T>(pkg);
            U u = ZRpc.Read<U>(pkg);
            f(sender, t, u, ZRpc.Read<V>(pkg));
        };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    internal void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData data)
    {
        // A method hash with no registered handler is dropped silently in this stub, unlike
        // Valheim, which logs a warning that the RPC method was not found.
        if (m_functions.TryGetValue(data.m_methodHash, out Action<long, ZPackage> f)) f(data.m_senderPeerID, data.m_parameters);
    }
}
