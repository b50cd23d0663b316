// Stand-in for Valheim's StatusEffect, SE_Demister/SE_Finder/SE_Harpooned, SEMan and the environment queries (liquids, day, events, mist) TooManyLags uses.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    [System.Flags]
    public enum StatusAttribute { None = 0, ColdResistance = 1, DoubleImpactDamage = 2, SailingPower = 4 }

    public float m_ttl;
    public StatusAttribute m_attributes;
    public Character m_character;
    public float m_time;
    public GameObject[] m_startEffectInstances;

    public int NameHash() { return name.GetStableHashCode(); }

    public StatusEffect Clone() { return (StatusEffect)MemberwiseClone(); }

    public float GetDuration() { return m_time; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool IsDone() { return m_ttl > 0f && m_time > m_ttl; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveStartEffects()
    {
        if (m_startEffectInstances == null) return;
        foreach (GameObject instance in m_startEffectInstances) if (instance) Destroy(instance);
        m_startEffectInstances = null;
    }
}

public class SE_Demister : StatusEffect
{
    public GameObject m_ballPrefab;
    public GameObject m_ballInstance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (!m_ballInstance && m_ballPrefab && m_character)
            m_ballInstance = Instantiate(m_ballPrefab, m_character.GetCenterPoint(), Quaternion.identity);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveEffects()
    {
        if (m_ballInstance) Destroy(m_ballInstance);
        m_ballInstance = null;
    }
}

public class SE_Finder : StatusEffect
{
    public GameObject m_beacon;
}

public class SE_Harpooned : StatusEffect
{
    public Character m_attacker;
    public LineConnect m_line;
    public bool m_broken;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool IsDone() { return m_broken || !m_attacker || base.IsDone(); }
}

public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly HashSet<int> m_statusEffectsHashSet = new HashSet<int>();
    private readonly List<StatusEffect> m_removeStatusEffects = new List<StatusEffect>();
    private int m_statusEffectAttributes;
    private int m_statusEffectAttributesOld = -1;

    public SEMan(Character character) { m_character = character; }

    public List<StatusEffect> GetStatusEffects() { return m_statusEffects; }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        if (!m_statusEffectsHashSet.Contains(nameHash)) return null;
        foreach (StatusEffect effect in m_statusEffects) if (effect.NameHash() == nameHash) return effect;
        return null;
    }

    // Gives the character ObjectDB's status effect of that name; one it already has starts over when resetTime is set.
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false)
    {
        StatusEffect current = GetStatusEffect(nameHash);
        if (current)
        {
            if (resetTime) current.m_time = 0f;
            return current;
        }
        StatusEffect template = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (!template) return null;
        // The game runs the clone's Setup, which starts its effects; this stub only sets
        // m_character.
        StatusEffect effect = template.Clone();
        effect.m_character = m_character;
        m_statusEffects.Add(effect);
        m_statusEffectsHashSet.Add(nameHash);
        m_statusEffectAttributes |= (int)effect.m_attributes;
        return effect;
    }

    // Owner, each physics step: every effect runs, and those that are done are removed.
    public void Update(float dt)
    {
        m_removeStatusEffects.Clear();
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone()) m_removeStatusEffects.Add(effect);
        }
        foreach (StatusEffect effect in m_removeStatusEffects)
        {
            effect.RemoveStartEffects();
            m_statusEffects.Remove(effect);
            m_statusEffectsHashSet.Remove(effect.NameHash());
        }
        m_removeStatusEffects.Clear();
        m_statusEffectAttributesOld = m_statusEffectAttributes;
        m_statusEffectAttributes = 0;
        foreach (StatusEffect effect in m_statusEffects) m_statusEffectAttributes |= (int)effect.m_attributes;
    }

    // No stand-in status effect changes movement speed, so the speed is left as it is.
    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir) { }
}

public enum LiquidType { Water, Tar }

public class Floating : MonoBehaviour
{
    private const float WaterLevel = 30f;

    // The stand-in world has a flat sea at Valheim's water level and no tar pits.
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.Water) { return type == LiquidType.Water ? WaterLevel : -10000f; }
}

public class EnvMan : MonoBehaviour
{
    /// <summary>
    /// Nothing here changes this flag, so IsDay always answers true; in the game it follows the day
    /// cycle.
    /// </summary>
    private static bool s_isDay = true;

    public static bool IsDay() { return s_isDay; }
}

public class RandEventSystem : MonoBehaviour
{
    /// <summary>
    /// Never set here, so InEvent always answers false; the game reports whether a random event is
    /// running.
    /// </summary>
    private static bool s_inEvent;

    public static bool InEvent() { return s_inEvent; }
}

public class ParticleMist : MonoBehaviour { }
