// Stand-in for Valheim's Container, InventoryGui, Incinerator and Vagon (only what TooManyLags uses).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    private static readonly int s_creator = "creator".GetStableHashCode();
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public ZNetView m_rootObjectOverride;
    private ZNetView m_nview;
    private bool m_inUse;
    private bool m_loading;

    private void Awake()
    {
        m_nview = m_rootObjectOverride ? m_rootObjectOverride : GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null) return;
        m_nview.Register<long>("RPC_RequestOpen", RPC_RequestOpen);
        m_nview.Register<long>("RPC_RequestStack", RPC_RequestStack);
        m_nview.Register<long>("RPC_RequestTakeAll", RPC_RequestTakeAll);
        m_nview.Register<bool>("RPC_OpenResponse", RPC_OpenResponse);
        m_nview.Register<bool>("RPC_StackResponse", RPC_StackResponse);
        m_nview.Register<bool>("RPC_TakeAllResponse", RPC_TakeAllResponse);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsInUse() { return m_inUse; }

    // The owner keeps the ZDO's in-use flag on what its GUI shows (the game's UpdateUseVisual); ownership may arrive after the GUI opened.
    private void Update()
    {
        if (m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse) != (m_inUse ? 1 : 0)) m_nview.GetZDO().Set(ZDOVars.s_inUse, m_inUse ? 1 : 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    private bool CheckAccess(long playerID)
    {
        return m_privacy == PrivacySetting.Public || m_nview.GetZDO().GetLong(s_creator) == playerID;
    }

    // Owner side: grants the request by handing the container's ZDO to the requester, or refuses it.
    private bool Grant(long uid, long playerID, string response)
    {
        if (!m_nview.IsOwner()) return false;
        bool inUse = (m_inUse || m_nview.GetZDO().GetInt(ZDOVars.s_inUse) != 0) && uid != ZDOMan.GetSessionID();
        bool granted = !m_loading && !inUse && CheckAccess(playerID);
        if (granted)
        {
            ZDOMan.instance.ForceSendZDO(uid, m_nview.GetZDO().m_uid);
            m_nview.GetZDO().SetOwner(uid);
        }
        m_nview.InvokeRPC(uid, response, granted);
        return granted;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestOpen(long uid, long playerID) { Grant(uid, playerID, "RPC_OpenResponse"); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestStack(long uid, long playerID) { Grant(uid, playerID, "RPC_StackResponse"); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestTakeAll(long uid, long playerID) { Grant(uid, playerID, "RPC_TakeAllResponse"); }

    // Requester side: a granted open shows the container in the inventory GUI.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_OpenResponse(long uid, bool granted)
    {
        if (granted && InventoryGui.instance) InventoryGui.instance.Show(this);
    }

    // Requester side: the stand-in container holds no items, so a granted stack or take-all has nothing to move.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_StackResponse(long uid, bool granted) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_TakeAllResponse(long uid, bool granted) { }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private Container m_currentContainer;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Only records the container and marks it in use; Valheim's Show also opens the inventory
    /// panel.
    /// </summary>
    public void Show(Container container)
    {
        if (m_currentContainer && m_currentContainer != container) CloseContainer();
        m_currentContainer = container;
        container.SetInUse(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide() { CloseContainer(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseContainer()
    {
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
    }
}

public class Incinerator : MonoBehaviour, Interactable
{
    public Container m_container;
    private bool isInUse;

    // Owner side: the incinerator is busy from the request until the burn finishes.
    public void RPC_RequestIncinerate(long uid)
    {
        if (isInUse) return;
        isInUse = true;
    }

    /// <summary>
    /// Only clears the busy flag; Valheim's Incinerate also burns the container's items.
    /// </summary>
    public void Incinerate() { isInUse = false; }
}

public class Vagon : MonoBehaviour, Interactable
{
    private Container m_container;

    private void Awake() { m_container = GetComponentInChildren<Container>(); }

    /// <summary>
    /// Only the container counts here; Valheim's Vagon is also in use while attached to a player.
    /// </summary>
    public bool InUse() { return m_container && m_container.IsInUse(); }
}
