// Stand-in for Valheim's pickables, trees, rocks and destructibles (only what TooManyLags uses).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Pickable : MonoBehaviour, Interactable
{
    private static readonly int s_picked = "picked".GetStableHashCode();
    private static readonly System.Collections.Generic.KeyValuePair<int, int> s_picker = ZDO.GetHashZDOID("picker");
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    // Owner side of a pick request: marks the pickable as picked in its ZDO and records who picked it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Pick(long sender, int bonus)
    {
        if (!m_nview.IsOwner()) return;
        ZDOID actor = Player.m_localPlayer.GetZDOID();
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetBool(s_picked)) return;
        zdo.Set(s_picked, true);
        zdo.Set(s_picker, actor);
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
