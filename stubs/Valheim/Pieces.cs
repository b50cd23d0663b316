// Stand-in for Valheim's building pieces: WearNTear structural support and the PrivateArea ward (only what TooManyLags uses).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    // World-space box of one collider: centre, half size and rotation.
    private struct BoundData
    {
        public Vector3 m_pos;
        public Vector3 m_size;
        public Quaternion m_rot;
    }

    // How close a piece's bottom must be to the ground (the plane y = 0 in the stand-in world) or to the top of a piece below.
    private const float SupportReach = 0.1f;
    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    public bool m_noSupportWear = true;
    public bool m_staticPosition;
    private ZNetView m_nview;
    private Collider[] m_colliders;
    private List<BoundData> m_bounds;
    private bool m_supportCached;
    private bool m_haveSupport = true;
    // The piece this one rests on (null on the ground).
    private WearNTear m_supporter;

    private void Awake() { m_nview = GetComponent<ZNetView>(); s_allInstances.Add(this); }

    private void OnDestroy() { s_allInstances.Remove(this); }

    public static List<WearNTear> GetAllInstances() { return s_allInstances; }

    // Collects the piece's colliders and their world boxes; a piece without colliders is a point at its position.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupColliders()
    {
        m_colliders = GetComponentsInChildren<Collider>(true);
        m_bounds = new List<BoundData>();
        foreach (Collider collider in m_colliders)
        {
            Bounds bounds = collider.bounds;
            m_bounds.Add(new BoundData { m_pos = bounds.center, m_size = bounds.extents, m_rot = Quaternion.identity });
        }
    }

    private List<BoundData> Boxes()
    {
        if (m_bounds == null || m_colliders == null) SetupColliders();
        if (m_bounds.Count > 0) return m_bounds;
        return new List<BoundData> { new BoundData { m_pos = transform.position, m_rot = Quaternion.identity } };
    }

    // The owner removes a piece that has lost its support.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWear()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (m_noSupportWear)
        {
            UpdateSupport();
            if (!HaveSupport()) m_nview.Destroy();
        }
    }

    // A piece is supported when one of its boxes stands on the ground or on the top of an active supported piece; the result is
    // cached while the piece it rests on stays active.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSupport()
    {
        if (m_supportCached && (ReferenceEquals(m_supporter, null) || m_supporter.isActiveAndEnabled)) return;
        // Support here is a yes/no from box contact; Valheim's WearNTear computes a support value
        // passed down from the ground by material.
        bool supported = false;
        m_supporter = null;
        foreach (BoundData box in Boxes())
        {
            float bottom = box.m_pos.y - box.m_size.y;
            supported |= bottom <= SupportReach;
            foreach (WearNTear other in s_allInstances)
                if (!supported && other != this && other.isActiveAndEnabled && other.m_haveSupport && other.Holds(box, bottom)) { supported = true; m_supporter = other; }
        }
        m_haveSupport = supported;
        m_supportCached = true;
    }

    private bool Holds(BoundData above, float bottom)
    {
        foreach (BoundData box in Boxes())
            if (Mathf.Abs(box.m_pos.y + box.m_size.y - bottom) <= SupportReach &&
                Mathf.Abs(box.m_pos.x - above.m_pos.x) <= box.m_size.x + above.m_size.x &&
                Mathf.Abs(box.m_pos.z - above.m_pos.z) <= box.m_size.z + above.m_size.z)
                return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearCachedSupport() { m_supportCached = false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveSupport() { return m_haveSupport; }
}

public class PrivateArea : MonoBehaviour, Interactable
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();
    private static readonly int s_enabled = "enabled".GetStableHashCode();
    private static readonly int s_creator = "creator".GetStableHashCode();
    public float m_radius = 32f;
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); s_allAreas.Add(this); }

    private void OnDestroy() { s_allAreas.Remove(this); }

    // A point is off limits when it lies inside an enabled ward created by someone else (the creator is a session id).
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        // flash and wardCheck are ignored and no permitted-player list is consulted; Valheim
        // flashes the ward and admits permitted players.
        foreach (PrivateArea area in s_allAreas)
        {
            if (!area.m_nview.IsValid()) continue;
            ZDO zdo = area.m_nview.GetZDO();
            Vector3 offset = point - area.transform.position;
            if (zdo.GetBool(s_enabled) && offset.magnitude <= area.m_radius + radius && zdo.GetLong(s_creator) != ZDOMan.GetSessionID())
                return false;
        }
        return true;
    }
}
