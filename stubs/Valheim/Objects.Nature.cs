// Stand-in for Valheim's pickables, trees, rocks and destructibles (only what TooManyLags uses).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Pickable : MonoBehaviour, Interactable
{
    private static readonly int s_picked = "picked".GetStableHashCode();
    private static readonly System.Collections.Generic.KeyValuePair<int, int> s_picker = ZDO.GetHashZDOID("picker");
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() != null) m_nview.Register<int>("RPC_Pick", RPC_Pick);
    }

    public bool IsPicked() { return m_nview.IsValid() && m_nview.GetZDO().GetBool(s_picked); }

    // A player's interact: asks the owner to pick it.
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (!m_nview.IsValid() || IsPicked()) return false;
        m_nview.InvokeRPC(m_nview.GetZDO().GetOwner(), "RPC_Pick", 0);
        return true;
    }

    // Owner side of a pick request: marks the pickable as picked in its ZDO, records the local player as the picker and drops the item in front of it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Pick(long sender, int bonus)
    {
        if (!m_nview.IsOwner()) return;
        ZDOID actor = Player.m_localPlayer.GetZDOID();
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetBool(s_picked)) return;
        zdo.Set(s_picked, true);
        zdo.Set(s_picker, actor);
        ZDO picker = ZDOMan.instance.GetZDO(actor);
        // Items appear in front of the picker here; Valheim drops them at the pickable itself.
        Vector3 at = picker != null ? picker.GetPosition() + picker.GetRotation() * Vector3.forward : transform.position;
        for (int i = 0; i < m_amount + bonus; i++) Object.Instantiate(m_itemPrefab, at, Quaternion.identity);
    }
}

public class Destructible : MonoBehaviour
{
    public GameObject m_spawnWhenDestroyed;
    public float m_ttl;
}

public class TreeBase : MonoBehaviour
{
    public GameObject m_logPrefab;
}

public class TreeLog : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
