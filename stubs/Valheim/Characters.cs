// Stand-in for Valheim's Character, Humanoid, Player and HitData (only what TooManyLags uses; movement and combat are kept plain).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Health lives in the ZDO, damage is routed to the owner by remote call, and characters move
/// straight along their move direction. Hit damage here is a single number, where the game splits
/// it by damage type.
/// </summary>
public class HitData
{
    public Collider m_hitCollider;
    public float m_damage;
    public float m_pushForce;
    public Vector3 m_dir;
    // The status effect the hit gives (e.g. "Burning" for fire damage), 0 for none.
    public int m_statusEffectHash;

    public void Serialize(ref ZPackage pkg)
    {
        pkg.Write(m_damage);
        pkg.Write(m_pushForce);
        pkg.Write(m_dir);
        pkg.Write(m_statusEffectHash);
    }

    public void Deserialize(ref ZPackage pkg)
    {
        m_damage = pkg.ReadSingle();
        m_pushForce = pkg.ReadSingle();
        m_dir = pkg.ReadVector3();
        m_statusEffectHash = pkg.ReadInt();
    }
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }

    private static readonly List<Character> s_characters = new List<Character>();
    private static readonly int s_animatorTagStagger = ZSyncAnimation.GetHash("stagger");

    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public float m_health = 10f;
    public Transform m_eye;
    public float m_speed = 4f;
    public float m_turnSpeed = 300f;
    public float m_runSpeed = 10f;
    public float m_runTurnSpeed = 300f;
    public float m_flySlowSpeed = 5f;
    public float m_flyFastSpeed = 12f;
    public float m_flyTurnSpeed = 12f;
    public float m_groundTiltSpeed = 50f;
    public float m_jumpForce = 10f;
    public float m_swimDepth = 2f;
    public Collider[] m_weakSpots;

    public ZNetView m_nview;
    public ZSyncAnimation m_zanim;
    public Animator m_animator;
    public Rigidbody m_body;
    public CapsuleCollider m_collider;
    public GameObject m_visual;
    public GameObject m_deepSnowWalkObj;
    public Rigidbody m_lastAttachBody;
    public Rigidbody m_lastGroundBody;
    public Collider m_lastGroundCollider;
    public Collider m_lowestContactCollider;
    public SEMan m_seman;
    public GameObject[] m_waterEffects_instances;
    public GameObject[] m_slideEffects_instances;
    public GameObject[] m_flyingEffects_instances;

    public Vector3 m_moveDir;
    public Vector3 m_lookDir = Vector3.forward;
    public Quaternion m_lookYaw = Quaternion.identity;
    public bool m_run;
    public bool m_walk;
    public bool m_flying;
    public float currentRotSpeedFactor = 1f;
    public Vector3 m_currentVel;
    public float m_currentTurnVel;
    public float m_currentTurnVelChange;
    public Vector3 m_rootMotion;
    public float m_swimTimer = 999f;
    public float m_lavaTimer = 999f;
    public float m_aboveOrInLavaTimer = 999f;
    public float m_hitWorldTime;
    public float m_groundForceTimer;
    public bool m_groundContact;
    public float m_lastGroundTouch = 999f;
    public float m_waterLevel = -10000f;
    public float m_tarLevel = -10000f;
    public float m_liquidLevel = -10000f;
    public float m_cashedInLiquidDepth;
    public int m_cachedAnimHashFrame = -1;
    public int m_cachedCurrentAnimHash;
    public int m_cachedNextAnimHash;
    public int m_cachedNextOrCurrentAnimHash;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_animator = GetComponentInChildren<Animator>();
        if (m_animator) m_visual = m_animator.gameObject;
        m_seman = new SEMan(this);
        if (m_nview) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    protected virtual void OnDestroy() { s_characters.Remove(this); }

    // Owner, each physics step: status effects run out, and the character moves along its move direction (no physics engine here).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void CustomFixedUpdate(float dt)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_seman.Update(dt);
        UpdateMotion(dt);
        if (!m_body) transform.position += m_currentVel * dt;
        if (m_moveDir.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(new Vector3(m_moveDir.x, 0f, m_moveDir.z));
    }

    public static List<Character> GetAllCharacters() { return s_characters; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZDOID GetZDOID() { return m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None; }

    public virtual bool IsPlayer() { return false; }
    public Faction GetFaction() { return m_faction; }
    public bool IsBoss() { return m_boss; }
    public float GetMaxHealth() { return m_health; }
    public float GetHealth() { return m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : GetMaxHealth(); }
    public void SetHealth(float health) { if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Max(0f, health)); }
    public virtual bool IsDead() { return GetHealth() <= 0f; }
    public SEMan GetSEMan() { return m_seman; }
    public CapsuleCollider GetCollider() { return m_collider; }
    public GameObject GetVisual() { return m_visual; }
    public ZSyncAnimation GetZAnim() { return m_zanim; }
    public Quaternion GetLookYaw() { return m_lookYaw; }
    public Vector3 GetMoveDir() { return m_moveDir; }
    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public void SetRun(bool run) { m_run = run; }
    public bool GetWalk() { return m_walk; }
    public bool IsRunning() { return m_run && m_moveDir.magnitude > 0.1f; }
    public bool IsOnGround() { return m_lastGroundTouch < 0.2f; }
    public virtual bool IsAttached() { return false; }
    public virtual bool IsRiding() { return false; }
    public bool CanMove() { return !IsDead() && !IsStaggering(); }
    public void AddRootMotion(Vector3 vel) { m_rootMotion += vel; }
    public virtual float GetTimeSinceLastAttack() { return 99999f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsStaggering() { return m_animator && m_animator.GetCurrentAnimatorStateInfo(0).tagHash == s_animatorTagStagger; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool InAttack() { return false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump(bool force = false)
    {
        if (!m_body || !force && (!IsOnGround() || !CanMove())) return;
        Vector3 velocity = m_body.linearVelocity;
        velocity.y = m_jumpForce;
        m_body.linearVelocity = velocity;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnTargeted(bool sensed, bool alerted) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTamed() { return m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed, false); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTamed(float maxLovePoints) { return IsTamed(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetVelocity() { return m_body ? m_body.linearVelocity : Vector3.zero; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool IsCrouching() { return false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsFlying() { return m_flying; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSwimming() { return m_swimTimer < 0.5f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetCenterPoint() { return m_collider ? transform.TransformPoint(m_collider.center) : transform.position; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetTopPoint() { return m_collider ? transform.TransformPoint(m_collider.center + Vector3.up * (m_collider.height * 0.5f)) : transform.position; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { if (m_nview.IsValid()) m_nview.InvokeRPC(m_nview.GetZDO().GetOwner(), "RPC_Damage", hit); }

    // Owner: the hit lowers health and gives its status effect; a creature it kills is removed from the world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        // Damage comes straight off health here. The game first applies resistances and blocking,
        // and a death there plays effects and drops loot before the creature is removed.
        if (!m_nview.IsOwner() || IsDead()) return;
        m_hitWorldTime = Time.time;
        SetHealth(GetHealth() - hit.m_damage);
        AddPushbackForce(hit);
        if (IsDead())
        {
            if (!IsPlayer()) m_nview.Destroy();
            return;
        }
        if (hit.m_statusEffectHash != 0) m_seman.AddStatusEffect(hit.m_statusEffectHash, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPushbackForce(HitData hit) { m_currentVel += hit.m_dir * hit.m_pushForce; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int FindWeakSpotIndex(Collider c)
    {
        if (m_weakSpots == null) return -1;
        for (int i = 0; i < m_weakSpots.Length; i++) if (m_weakSpots[i] == c) return i;
        return -1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCachedAnimHashes()
    {
        if (m_cachedAnimHashFrame == Time.frameCount || !m_animator) return;
        m_cachedAnimHashFrame = Time.frameCount;
        m_cachedCurrentAnimHash = m_animator.GetCurrentAnimatorStateInfo(0).fullPathHash;
        m_cachedNextAnimHash = m_animator.IsInTransition(0) ? m_animator.GetNextAnimatorStateInfo(0).fullPathHash : 0;
        m_cachedNextOrCurrentAnimHash = m_cachedNextAnimHash != 0 ? m_cachedNextAnimHash : m_cachedCurrentAnimHash;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupContinuousEffect(Transform point, Vector3 pos, bool enabledEffect, EffectList effects, ref GameObject[] instances)
    {
        if (enabledEffect && instances == null) instances = effects.Create(pos, Quaternion.identity, point);
        else if (!enabledEffect && instances != null)
        {
            foreach (GameObject instance in instances) Destroy(instance);
            instances = null;
        }
    }

    public void SetLiquidLevel(float level, LiquidType type, Component liquidObj)
    {
        if (type == LiquidType.Water) m_waterLevel = level;
        else m_tarLevel = level;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CalculateLiquidDepth()
    {
        m_liquidLevel = Mathf.Max(m_waterLevel, m_tarLevel);
        m_cashedInLiquidDepth = Mathf.Max(0f, m_liquidLevel - transform.position.y);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InLiquidSwimDepth() { return m_cashedInLiquidDepth > m_swimDepth; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWater(float dt)
    {
        CalculateLiquidDepth();
        m_swimTimer = InLiquidSwimDepth() ? 0f : m_swimTimer + dt;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMotion(float dt)
    {
        float speed = m_flying ? (m_run ? m_flyFastSpeed : m_flySlowSpeed) : (m_run ? m_runSpeed : m_speed);
        m_seman.ApplyStatusEffectSpeedMods(ref speed, m_moveDir);
        m_currentVel = m_moveDir * speed;
        if (m_body)
        {
            Vector3 velocity = m_currentVel + (dt > 0f ? m_rootMotion / dt : Vector3.zero);
            if (!m_flying) velocity.y = m_body.linearVelocity.y;
            m_body.linearVelocity = velocity;
        }
        m_rootMotion = Vector3.zero;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGroundTilt(float dt)
    {
        if (m_visual) m_visual.transform.localRotation = Quaternion.RotateTowards(m_visual.transform.localRotation, Quaternion.identity, m_groundTiltSpeed * dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGroundContact(float dt)
    {
        m_lastGroundTouch = m_groundContact ? 0f : m_lastGroundTouch + dt;
        m_groundContact = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLookTransition(float dt)
    {
        Vector3 flat = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        if (flat.magnitude > 0.001f) m_lookYaw = Quaternion.RotateTowards(m_lookYaw, Quaternion.LookRotation(flat), m_turnSpeed * currentRotSpeedFactor * dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionStay(Collision collision)
    {
        m_groundContact = true;
        m_lastGroundCollider = collision.collider;
        m_lastGroundBody = collision.collider ? collision.collider.attachedRigidbody : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLayer() { gameObject.layer = LayerMask.NameToLayer(m_flying ? "character_noenv" : "character"); }
}

public class Humanoid : Character
{
    private static readonly List<ItemDrop.ItemData> optimalWeapons = new List<ItemDrop.ItemData>();
    private static readonly List<ItemDrop.ItemData> outofRangeWeapons = new List<ItemDrop.ItemData>();
    private static readonly List<ItemDrop.ItemData> allWeapons = new List<ItemDrop.ItemData>();

    public ItemDrop m_unarmedWeapon;
    public Inventory m_inventory = new Inventory();
    public ItemDrop.ItemData m_rightItem;
    public Attack m_currentAttack;
    public Attack m_previousAttack;
    public float m_timeSinceLastAttack = 99999f;

    public Inventory GetInventory() { return m_inventory; }

    public override float GetTimeSinceLastAttack() { return m_timeSinceLastAttack; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        // Only the right hand is checked here; the game also returns a weapon held in the left
        // hand, such as a bow.
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        return m_unarmedWeapon ? m_unarmedWeapon.m_itemData : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // Every item goes to the right hand and equip effects are never triggered; the game picks
        // a slot by item type (left hand, helmet, chest and so on).
        if (item == null) return false;
        m_rightItem = item;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item != null && item == m_rightItem) m_rightItem = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool InAttack() { return m_currentAttack != null && !m_currentAttack.IsDone(); }

    // Owner: the current attack runs on until it is done.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void CustomFixedUpdate(float dt)
    {
        base.CustomFixedUpdate(dt);
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_timeSinceLastAttack += dt;
        if (m_currentAttack != null && !m_currentAttack.IsDone()) m_currentAttack.Update(dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        // The target and secondaryAttack arguments are ignored and no stamina is checked; the game
        // uses the weapon's secondary attack when that is asked for.
        if (InAttack() || weapon == null || weapon.m_shared.m_attack == null) return false;
        m_previousAttack = m_currentAttack;
        m_currentAttack = weapon.m_shared.m_attack.Clone();
        weapon.m_lastAttackTime = Time.time;
        m_timeSinceLastAttack = 0f;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackSpeedFactorMovement() { return InAttack() ? m_currentAttack.m_speedFactor : 1f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackSpeedFactorRotation() { return InAttack() ? m_currentAttack.m_speedFactorRotation : 1f; }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static bool m_enableAutoPickup = true;
    public float m_autoPickupRange = 2f;
    private bool m_teleporting;

    public override bool IsPlayer() { return true; }

    public bool IsTeleporting() { return m_teleporting; }

    // The stand-in has no HUD; messages to the local player go to the game log.
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (m_localPlayer == this) ZLog.Log(msg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
        base.OnDestroy();
    }
}
