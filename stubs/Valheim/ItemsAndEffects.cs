// Stand-in for Valheim's ItemDrop, Attack, Inventory, ObjectDB, EffectList, EffectArea, Projectile and Aoe (only what TooManyLags uses).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Items, one attack per weapon, a list inventory, status-effect lookup, effect spawning and area
/// checks, each with little game logic.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Ammo, TwoHandedWeapon, Torch, Tool, TwoHandedWeaponLeft }

        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, Crossbow }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public AnimationState m_animationState;
            public Attack m_attack;
            // How close the AI gets before it attacks with this weapon.
            public float m_aiAttackRange = 2f;
            // Seconds the AI waits between two attacks with this weapon.
            public float m_aiAttackInterval = 3f;
        }

        public SharedData m_shared = new SharedData();
        public int m_quality = 1;
        public int m_variant;
        public float m_lastAttackTime;
        public GameObject m_dropPrefab;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsWeapon()
        {
            ItemType type = m_shared.m_itemType;
            return type == ItemType.OneHandedWeapon || type == ItemType.Bow || type == ItemType.TwoHandedWeapon || type == ItemType.TwoHandedWeaponLeft || type == ItemType.Torch;
        }
    }

    public bool m_autoPickup = true;
    public ItemData m_itemData = new ItemData();
    public bool m_piece;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.GetZDO() != null) m_nview.Register("RPC_RequestOwn", RPC_RequestOwn);
    }

    // A player's pickup: the owner takes the item into the inventory and removes it; anyone else asks the owner for it and gets false.
    public bool Pickup(Humanoid character)
    {
        if (!m_nview || !m_nview.IsValid()) return false;
        if (!m_nview.IsOwner())
        {
            m_nview.InvokeRPC(m_nview.GetZDO().GetOwner(), "RPC_RequestOwn");
            return false;
        }
        character.GetInventory().AddItem(m_itemData);
        m_nview.Destroy();
        return true;
    }

    private void RPC_RequestOwn(long uid)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().SetOwner(uid);
    }

    public bool IsPiece() { return m_piece; }
}

public class Attack
{
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
    public float m_speedFactor = 0.2f;
    public float m_speedFactorRotation = 0.2f;
    public bool m_toggleFlying;
    public int m_nextAttackChainLevel;
    public bool m_attackDone;
    // Seconds the attack lasts, and how long it has run.
    public float m_duration = 1f;
    public float m_time;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsDone() { return m_attackDone; }

    /// <summary>
    /// Ends the attack after a fixed m_duration; the game's attacks end with their animation
    /// instead.
    /// </summary>
    public void Update(float dt)
    {
        m_time += dt;
        if (m_time >= m_duration) m_attackDone = true;
    }

    public Attack Clone() { return (Attack)MemberwiseClone(); }

    /// <summary>
    /// Only bows need ammo here and any ammo item counts; the game checks for ammo of the weapon's
    /// own ammo type.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool HaveAmmo(Humanoid character, ItemDrop.ItemData weapon) { return weapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow || character.GetInventory().HaveItemType(ItemDrop.ItemData.ItemType.Ammo); }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }

    /// <summary>
    /// Appends without limit; the game's inventory places items into grid slots, stacks them and
    /// can refuse them when full.
    /// </summary>
    public void AddItem(ItemDrop.ItemData item) { m_inventory.Add(item); }

    public bool HaveItemType(ItemDrop.ItemData.ItemType type)
    {
        foreach (ItemDrop.ItemData item in m_inventory) if (item.m_shared.m_itemType == type) return true;
        return false;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_StatusEffects) if (effect.NameHash() == nameHash) return effect;
        return null;
    }
}

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_follow;
        public string m_childTransform = "";
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    // Instantiates every enabled effect prefab of the variant at basePos, or at (and attached to) baseParent.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (!effect.m_enabled || !effect.m_prefab || variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant) continue;
            Transform parent = baseParent && !string.IsNullOrEmpty(effect.m_childTransform) ? Utils.FindChild(baseParent, effect.m_childTransform) : baseParent;
            GameObject instance = Object.Instantiate(effect.m_prefab, parent ? parent.position : basePos, parent ? parent.rotation : baseRot);
            instance.transform.localScale = effect.m_prefab.transform.localScale * scale;
            if (effect.m_attach && parent) instance.transform.SetParent(parent, true);
            created.Add(instance);
        }
        return created.ToArray();
    }
}

public class EffectArea : MonoBehaviour
{
    [System.Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32 }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    public Type m_type;
    public float m_radius = 1f;

    private void Awake() { s_allAreas.Add(this); }

    private void OnDestroy() { s_allAreas.Remove(this); }

    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in s_allAreas)
            if ((area.m_type & type) != 0 && Vector3.Distance(area.transform.position, p) <= area.m_radius + radius) return area;
        return null;
    }
}

public class Projectile : MonoBehaviour
{
    // The hit object is the networked object the collider belongs to, or the collider's own object.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject FindHitObject(Collider collider)
    {
        ZNetView view = collider.GetComponentInParent<ZNetView>();
        return view ? view.gameObject : collider.gameObject;
    }
}

public class Aoe : MonoBehaviour { }
