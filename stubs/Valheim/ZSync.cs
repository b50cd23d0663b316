// Stand-in for Valheim's ZSyncTransform and ZSyncAnimation: transform and animator parameters carried through the object's ZDO (only what TooManyLags uses).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZSyncTransform : MonoBehaviour
{
    internal static readonly List<ZSyncTransform> s_instances = new List<ZSyncTransform>();
    private static readonly int s_velHash = "vel".GetStableHashCode();

    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncBodyVelocity;
    private ZNetView m_nview;
    private Rigidbody m_body;
    private bool m_wasOwner;
    private bool m_isKinematicBody;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_isKinematicBody = m_body && m_body.isKinematic;
        s_instances.Add(this);
    }

    private void OnDestroy() { s_instances.Remove(this); }

    // Each fixed step: only the owner simulates a dynamic body (kinematic elsewhere), and the owner writes its transform into the ZDO.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float dt)
    {
        if (!m_nview.IsValid()) return;
        bool owner = m_nview.IsOwner();
        if (m_body && !m_isKinematicBody) m_body.isKinematic = !owner;
        if (owner) SyncNow();
        m_wasOwner = owner;
    }

    // Each late step: the owner's dynamic body simulates again; a non-owner follows the ZDO.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomLateUpdate(float dt)
    {
        if (!m_nview.IsValid()) return;
        // Owner: its body simulates again (a gain is seen here, in the owner's late sync, before the next fixed step).
        if (m_nview.IsOwner())
        {
            if (m_body && !m_isKinematicBody) m_body.isKinematic = false;
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        transform.SetPositionAndRotation(m_syncPosition ? zdo.GetPosition() : transform.position, m_syncRotation ? zdo.GetRotation() : transform.rotation);
        if (m_syncBodyVelocity && m_body) m_body.linearVelocity = zdo.GetVec3(s_velHash, Vector3.zero);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncNow()
    {
        if (!m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (m_syncPosition) zdo.SetPosition(transform.position);
        if (m_syncRotation) zdo.SetRotation(transform.rotation);
        if (m_syncBodyVelocity && m_body) zdo.Set(s_velHash, m_body.linearVelocity);
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    // Keeps animator parameter keys apart from other ZDO data.
    private const int ParameterOffset = 438569;

    private ZNetView m_nview;
    private Animator m_animator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponentInChildren<Animator>();
    }

    public static int GetHash(string name) { return Animator.StringToHash(name); }

    public bool HasParameter(string name, AnimatorControllerParameterType type)
    {
        int hash = GetHash(name);
        foreach (AnimatorControllerParameter parameter in m_animator.parameters)
            if (parameter.nameHash == hash && parameter.type == type) return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetFloat(int hash, float value)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ParameterOffset + hash, value);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetFloat(string name, float value) { SetFloat(GetHash(name), value); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetBool(int hash, bool value)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ParameterOffset + hash, value);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetBool(string name, bool value) { SetBool(GetHash(name), value); }

    // Triggers are one-shot events, so they go to everybody as an RPC instead of ZDO state.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTrigger(string name)
    {
        if (m_nview.IsOwner()) m_nview.InvokeRPC(ZRoutedRpc.Everybody, "SetTrigger", name);
    }
}
