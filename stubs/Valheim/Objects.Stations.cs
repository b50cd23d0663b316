// Stand-in for Valheim's Smelter, a refill station: players add fuel and ore through its owner (only what TooManyLags and the example use).
using UnityEngine;

public class Smelter : MonoBehaviour, Interactable
{
    private static readonly int s_fuel = "fuel".GetStableHashCode();
    private static readonly int s_queued = "queued".GetStableHashCode();
    public int m_maxFuel = 10;
    public int m_maxOre = 10;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null) return;
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<string>("RPC_AddOre", RPC_AddOre);
    }

    public float GetFuel() { return m_nview.GetZDO().GetFloat(s_fuel); }

    public int GetQueueSize() { return m_nview.GetZDO().GetInt(s_queued); }

    // A player's use: hands one piece of fuel or ore to the owner.
    public void AddFuel() { m_nview.InvokeRPC(m_nview.GetZDO().GetOwner(), "RPC_AddFuel"); }

    public void AddOre(string name) { m_nview.InvokeRPC(m_nview.GetZDO().GetOwner(), "RPC_AddOre", name); }

    private void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner() && GetFuel() < m_maxFuel) m_nview.GetZDO().Set(s_fuel, GetFuel() + 1f);
    }

    private void RPC_AddOre(long sender, string name)
    {
        if (m_nview.IsOwner() && GetQueueSize() < m_maxOre) m_nview.GetZDO().Set(s_queued, GetQueueSize() + 1);
    }
}
