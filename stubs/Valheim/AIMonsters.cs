// Stand-in for Valheim's BaseAI, MonsterAI, Tameable, Sadle and the AI-side helper components (only what TooManyLags uses; the AI is kept plain).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    private static readonly List<BaseAI> s_instances = new List<BaseAI>();
    private static readonly KeyValuePair<int, int> s_targetHash = ZDO.GetHashZDOID("target");
    private static RaycastHit[] s_tempRaycastHits = new RaycastHit[128];
    private static Collider[] s_tempSphereOverlap = new Collider[128];

    public float m_viewRange = 50f;
    public float m_hearRange = 9999f;
    public bool m_aggravatable;
    public bool m_canBeAlerted = true;
    public bool m_randomFly;
    public float m_chanceToTakeoff = 1f;
    public float m_chanceToLand = 1f;
    public float m_groundDuration = 10f;
    public float m_airDuration = 10f;
    public float m_maxLandAltitude = 5f;

    public ZNetView m_nview;
    public Character m_character;
    public Tameable m_tamable;
    public bool m_alerted;
    public bool m_huntPlayer;
    public string m_charging;
    public float m_randomFlyTimer;
    public float m_regenTimer;
    public int m_solidRayMask;
    public readonly List<Vector3> m_path = new List<Vector3>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_tamable = GetComponent<Tameable>();
        m_solidRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    }

    protected virtual void OnDestroy() { s_instances.Remove(this); }

    public static List<BaseAI> GetAllInstances() { return s_instances; }

    // Each physics step: the AI thinks on the owner of the mob only.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float dt)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        UpdateAI(dt);
    }

    public static bool IsEnemy(Character a, Character b)
    {
        if (a == b) return false;
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.GetFaction();
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.GetFaction();
        return fa != fb;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool UpdateAI(float dt) { return m_nview.IsValid(); }

    public virtual Character GetTargetCreature() { return null; }
    public bool IsAlerted() { return m_alerted; }
    public bool HaveRider() { return m_tamable && m_tamable.HaveRider(); }

    /// <summary>
    /// In this stub the whole test is distance against m_viewRange, while the game's BaseAI also
    /// needs the target inside its view angle and a clear line of sight, so here neither facing nor
    /// walls ever hide a target.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSeeTarget(Character target)
    {
        if (target == null) return false;
        return Vector3.Distance(target.transform.position, transform.position) <= m_viewRange;
    }

    /// <summary>
    /// Here only distance against m_hearRange counts, and with the default of 9999 nearly any
    /// target is heard, whereas the game's BaseAI also needs the target within its own noise range.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanHearTarget(Character target)
    {
        if (target == null) return false;
        return Vector3.Distance(target.transform.position, transform.position) <= m_hearRange;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanUseAttack(ItemDrop.ItemData item) { return item != null && item.IsWeapon(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegeneration(float dt)
    {
        m_regenTimer += dt;
        if (m_regenTimer < 2f || !m_nview.IsOwner()) return;
        m_regenTimer = 0f;
        float health = m_character.GetHealth();
        if (health < m_character.GetMaxHealth()) m_character.SetHealth(Mathf.Min(m_character.GetMaxHealth(), health + m_character.GetMaxHealth() * 0.01f));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTakeoffLanding(float dt)
    {
        if (!m_randomFly) return;
        m_randomFlyTimer += dt;
        if (m_character.IsFlying() ? m_randomFlyTimer > m_airDuration && Random.value <= m_chanceToLand : m_randomFlyTimer > m_groundDuration && Random.value <= m_chanceToTakeoff)
        {
            m_character.m_flying = !m_character.m_flying;
            m_randomFlyTimer = 0f;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool IsSleeping() { return false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HaveFriendsInRange(float range, out Character hurtFriend, out Character friend)
    {
        friend = HaveFriendInRange(range);
        hurtFriend = HaveHurtFriendInRange(range);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Character HaveFriendInRange(float range)
    {
        foreach (Character other in Character.GetAllCharacters())
            if (other != m_character && !IsEnemy(m_character, other) && Vector3.Distance(other.transform.position, transform.position) <= range) return other;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Character HaveHurtFriendInRange(float range)
    {
        foreach (Character other in Character.GetAllCharacters())
            if (other != m_character && !IsEnemy(m_character, other) && other.GetHealth() < other.GetMaxHealth() && Vector3.Distance(other.transform.position, transform.position) <= range) return other;
        return null;
    }

    // Walks away from the closest player and despawns once none is within 40 m.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveAwayAndDespawn(float dt, bool run)
    {
        Character closest = null;
        foreach (Character other in Character.GetAllCharacters())
            if (other.IsPlayer() && (closest == null || Vector3.Distance(other.transform.position, transform.position) < Vector3.Distance(closest.transform.position, transform.position))) closest = other;
        if (closest == null || Vector3.Distance(closest.transform.position, transform.position) > 40f)
        {
            m_nview.Destroy();
            return;
        }
        m_character.SetMoveDir((transform.position - closest.transform.position).normalized);
        m_character.SetRun(run);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SetAlerted(bool alert)
    {
        if (m_canBeAlerted || !alert) m_alerted = alert;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTargetInfo(ZDOID targetID)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(s_targetHash, targetID);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHuntPlayer(bool hunt) { m_huntPlayer = hunt; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool HuntPlayer() { return m_huntPlayer; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChargeStart(string animBool)
    {
        m_charging = animBool;
        if (m_character.GetZAnim()) m_character.GetZAnim().SetBool(animBool, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChargeStop()
    {
        if (!string.IsNullOrEmpty(m_charging) && m_character.GetZAnim()) m_character.GetZAnim().SetBool(m_charging, false);
        m_charging = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsAggravated() { return m_aggravatable && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_aggravated, false); }
}

public class MonsterAI : BaseAI
{
    public bool m_eventCreature;
    public bool m_despawnInDay;
    public bool m_sleeping;
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public float m_timeSinceSensedTargetCreature;
    public float m_timeSinceAttacking;
    public float m_updateTargetTimer;
    public float m_updateWeaponTimer;
    public float m_unableToAttackTargetTimer;

    // Follows the target and, once in range, attacks it with the current weapon at the weapon's interval.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!m_nview.IsValid()) return false;
        Humanoid humanoid = m_character as Humanoid;
        if (!humanoid) return true;
        m_timeSinceAttacking += dt;
        UpdateTarget(humanoid, dt, out bool canHearTarget, out bool canSeeTarget);
        Character target = m_targetCreature;
        SetTargetInfo(target ? target.GetZDOID() : ZDOID.None);
        if (!target || humanoid.InAttack())
        {
            m_character.SetMoveDir(Vector3.zero);
            return true;
        }
        Vector3 offset = target.transform.position - transform.position;
        offset.y = 0f;
        ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
        if (weapon == null) return true;
        if (offset.magnitude > weapon.m_shared.m_aiAttackRange)
        {
            m_character.SetMoveDir(offset.normalized);
            m_character.SetRun(true);
            return true;
        }
        m_character.SetMoveDir(Vector3.zero);
        if ((canSeeTarget || canHearTarget) && m_timeSinceAttacking >= weapon.m_shared.m_aiAttackInterval) DoAttack(target, false);
        return true;
    }

    public override Character GetTargetCreature() { return m_targetCreature; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool IsSleeping() { return m_sleeping; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSleep(float dt)
    {
        if (m_sleeping && (m_alerted || m_targetCreature)) m_sleeping = false;
    }

    // Drops a dead target; every 2 s, outside an attack, picks the closest enemy player it can see or hear.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        m_updateTargetTimer -= dt;
        if (m_targetCreature && m_targetCreature.IsDead()) m_targetCreature = null;
        if (m_updateTargetTimer <= 0f && !humanoid.InAttack())
        {
            m_updateTargetTimer = 2f;
            Character closest = null;
            foreach (Character other in Character.GetAllCharacters())
                if (other.IsPlayer() && IsEnemy(humanoid, other) && !other.IsDead() && (CanSeeTarget(other) || CanHearTarget(other)) && (closest == null || Vector3.Distance(other.transform.position, transform.position) < Vector3.Distance(closest.transform.position, transform.position))) closest = other;
            if (closest) m_targetCreature = closest;
        }
        canHearTarget = m_targetCreature && CanHearTarget(m_targetCreature);
        canSeeTarget = m_targetCreature && CanSeeTarget(m_targetCreature);
        m_timeSinceSensedTargetCreature = canHearTarget || canSeeTarget ? 0f : m_timeSinceSensedTargetCreature + dt;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DoAttack(Character target, bool isFriend)
    {
        Humanoid humanoid = m_character as Humanoid;
        if (!humanoid || !CanUseAttack(humanoid.GetCurrentWeapon()) || !humanoid.StartAttack(target, false)) return false;
        m_timeSinceAttacking = 0f;
        return true;
    }

    // The stand-in has no consumable items for monsters, so there is never anything to eat.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateConsumeItem(Humanoid humanoid, float dt) { return false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void SetAlerted(bool alert)
    {
        if (alert) m_timeSinceSensedTargetCreature = 0f;
        base.SetAlerted(alert);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool HuntPlayer()
    {
        if (!base.HuntPlayer() || m_eventCreature && !RandEventSystem.InEvent()) return false;
        return !m_despawnInDay || !EnvMan.IsDay();
    }
}

public class Tameable : MonoBehaviour
{
    public bool m_commandable;
    public float m_unsummonDistance;
    public float m_unsummonOnOwnerLogoutSeconds;
    public Sadle m_saddle;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() != null) m_nview.Register<bool>("RPC_SetTamed", RPC_SetTamed);
    }

    public bool HaveRider() { return m_saddle && m_saddle.HaveValidUser(); }

    // Fed to the full: asks the owner to tame the animal.
    public void Tame() { m_nview.InvokeRPC(m_nview.GetZDO().GetOwner(), "RPC_SetTamed", true); }

    private void RPC_SetTamed(long sender, bool tamed)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }
}

public class Sadle : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponentInParent<ZNetView>(); }

    public bool HaveValidUser() { return m_nview && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_user, 0L) != 0L; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateRiding(float dt) { return HaveValidUser(); }
}

public class Pathfinding : MonoBehaviour { }

public class StaticTarget : MonoBehaviour { }

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance { get; private set; }
    public float m_maxShowDistance = 10f;
    // Each shown hud and where its nameplate stands (the character's top point; there is no screen to project it on).
    private readonly Dictionary<Character, Vector3> m_huds = new Dictionary<Character, Vector3>();

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void LateUpdate() { UpdateHuds(Player.m_localPlayer, null, Time.deltaTime); }

    // Shows a hud for every living character near the player, its nameplate over the character's top point.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHuds(Player player, Sadle sadle, float dt)
    {
        m_huds.Clear();
        if (!player) return;
        foreach (Character c in Character.GetAllCharacters())
            if (c != player && !c.IsDead() && Vector3.Distance(c.transform.position, player.transform.position) <= m_maxShowDistance) m_huds[c] = c.GetTopPoint();
    }

    public bool TryGetNameplate(Character c, out Vector3 position) { return m_huds.TryGetValue(c, out position); }
}

public class AnimSetTrigger : StateMachineBehaviour
{
    public string TriggerOnEnter;
    public bool TriggerOnEnterEnable;
    public string TriggerOnExit;
    public bool TriggerOnExitEnable;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        if (TriggerOnEnterEnable) animator.SetBool(Animator.StringToHash(TriggerOnEnter), true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        if (TriggerOnExitEnable) animator.SetBool(Animator.StringToHash(TriggerOnExit), true);
    }
}

public class RandomIdle : StateMachineBehaviour
{
    public int m_animations = 4;
    public string m_valueName = "";
    public int m_alertedIdle = -1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { PickIdle(animator); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        if (stateInfo.normalizedTime >= 1f) PickIdle(animator);
    }

    private void PickIdle(Animator animator)
    {
        BaseAI ai = animator.GetComponentInParent<BaseAI>();
        int index = ai && ai.IsAlerted() && m_alertedIdle >= 0 ? m_alertedIdle : Random.Range(0, m_animations);
        animator.SetFloat(Animator.StringToHash(m_valueName), index);
    }
}

public class StateController : StateMachineBehaviour
{
    public EffectList m_enterEffect = new EffectList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        m_enterEffect.Create(animator.transform.position, animator.transform.rotation, animator.transform);
    }
}
