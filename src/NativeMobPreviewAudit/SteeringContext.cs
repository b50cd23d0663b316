/*
 * Holds the state for running a monster's steering against a shadow pose instead of its real
 * transform. SteeringContext resolves, once in its constructor, delegates to the private fields of
 * the AI, the humanoid and the target, and throws if the attack-age or solid-ray-mask field is
 * missing. Its callers keep the shadow position, rotation, target lead and attack flags up to
 * date, and its helpers read those in place of live values. MobBridgeWeaponState captures an
 * actor's weapons and cooldowns, writes them to a ZPackage as relative ages, and restores them on
 * a matching actor after checking each weapon's identity. ForkPolicy only groups sets and maps of
 * reflected members.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using TooManyLags;

namespace NativeMobPreviewAudit
{
    /// <summary>
    /// Built for one AI, actor and target; the readonly references are fixed for its lifetime while
    /// the public mutable fields carry the shadow simulation state.
    /// </summary>
    internal sealed class SteeringContext
    {
        internal readonly MonsterAI Ai;
        internal readonly Humanoid Actor;
        internal readonly Character Target;
        internal readonly UnityEngine.Transform Root;
        internal readonly UnityEngine.Transform Eye;
        internal readonly UnityEngine.Transform Visual;
        internal readonly UnityEngine.Transform TargetRoot;
        internal readonly UnityEngine.Transform TargetEye;
        internal readonly ZNetView View;
        internal readonly UnityEngine.Animator TargetAnimation;
        internal readonly int CrouchTag;
        internal readonly NativeSteeringPlan Plan;
        internal readonly Action<MonsterAI, Character> TargetField;
        internal readonly Action<MonsterAI, StaticTarget> StaticTargetField;
        internal readonly Action<BaseAI, bool> AlertField;
        internal readonly Action<BaseAI, bool> HuntField;
        internal readonly Func<BaseAI, bool> HuntRead;
        internal readonly Func<MonsterAI, bool> EventRead;
        internal readonly Func<MonsterAI, bool> DayRead;
        internal readonly Action<BaseAI, string> ChargeField;
        /// <summary>
        /// Fixed 128-entry buffers allocated once per context for callers to reuse across physics
        /// queries.
        /// </summary>
        internal readonly UnityEngine.RaycastHit[] Hits = new UnityEngine.RaycastHit[128];
        internal readonly UnityEngine.Collider[] Colliders = new UnityEngine.Collider[128];
        /// <summary>
        /// Float accessors keyed by field name, filled only in the constructor from the plan's
        /// float fields, split by whether BaseAI declares the field.
        /// </summary>
        private readonly Dictionary<string, Func<BaseAI, float>> baseRead = new Dictionary<string, Func<BaseAI, float>>();
        private readonly Dictionary<string, Action<BaseAI, float>> baseWrite = new Dictionary<string, Action<BaseAI, float>>();
        private readonly Dictionary<string, Func<MonsterAI, float>> aiRead = new Dictionary<string, Func<MonsterAI, float>>();
        private readonly Dictionary<string, Action<MonsterAI, float>> aiWrite = new Dictionary<string, Action<MonsterAI, float>>();
        private readonly Func<Humanoid, float> attackAgeRead;
        private readonly Action<Humanoid, float> attackAgeWrite;
        private readonly Func<BaseAI, int> solidRayMaskRead;
        /// <summary>
        /// Shadow pose that ReadPosition, Altitude and FromRealRootPoint use in place of the
        /// actor's real root.
        /// </summary>
        internal UnityEngine.Vector3 ShadowPosition;
        internal UnityEngine.Vector3 ShadowVelocity;
        internal UnityEngine.Vector3 TargetLead;
        internal UnityEngine.Vector3 TargetVelocity;
        internal UnityEngine.Vector3 TargetCenterOffset;
        internal bool TargetVelocitySeeded;
        internal bool TargetTransformSeeded;
        internal bool ShadowFlying;
        internal bool ShadowSwimming;
        internal bool RandomReplayActive;
        /// <summary>
        /// String state starts empty rather than null so comparisons and concatenation need no null
        /// checks.
        /// </summary>
        internal string AttackTrigger = "";
        internal bool AttackHeld;
        internal bool VisualAttacks;
        internal Attack VisualAttack;
        internal int NextAttackChain;
        internal float PhysicalAttackAge;
        internal string PreviousAttackBase = "";
        internal bool ShadowAttackPending;
        internal bool ShadowStagger;
        internal bool ShadowInAttack;
        internal bool ShadowCanMove = true;
        internal string AttackName = "";
        internal UnityEngine.Quaternion TargetRotation;
        internal TooManyLags.NativeRandomLedger RandomLedger;
        internal UnityEngine.Quaternion ShadowRotation;
        internal float NativeTime;
        internal readonly MobBridgeWeaponState Weapons;

        /// <summary>
        /// When no weapon state is passed, a fresh capture is taken from the actor's inventory;
        /// passing one lets several contexts share the same cooldown record.
        /// </summary>
        internal SteeringContext(NativeSteeringPlan plan, MonsterAI ai, Humanoid actor, Character target, ZNetView view, MobBridgeWeaponState weapons = null)
        {
            Plan = plan;
            Ai = ai;
            Actor = actor;
            Target = target;
            View = view;
            Root = actor.transform;
            Eye = actor.m_eye;
            TargetRoot = target.transform;
            TargetEye = target.m_eye;
            TargetAnimation = FieldAccess.Reader<Character, UnityEngine.Animator>(AccessTools.Field(typeof(Character), "m_animator"))(target);
            CrouchTag = ZSyncAnimation.GetHash("crouch");
            // Stores the collider centre relative to the target root in the root's rotation frame.
            // With the target at (10,0,0), unrotated, unscaled and with collider centre (0,1,0),
            // the offset is (0,1,0) and stays the same as the target turns.
            UnityEngine.Vector3 targetCenter = TargetRoot.TransformPoint(target.GetCollider().center);
            TargetCenterOffset = UnityEngine.Quaternion.Inverse(TargetRoot.rotation) * (
                    targetCenter - TargetRoot.position
                );
            FieldInfo ageField = AccessTools.Field(
                    typeof(Humanoid),
                    "m_timeSinceLastAttack"
                );
            if (ageField == null)
            {
                throw new NotSupportedException("Missing attack age state.");
            }
            attackAgeRead = FieldAccess.Reader<Humanoid, float>(
                    ageField
                );
            attackAgeWrite = FieldAccess.Writer<Humanoid, float>(
                    ageField
                );
            // Falls back to the previous attack when none is running; if both are null,
            // PreviousAttackBase stays empty and NextAttackChain stays 0.
            Attack currentAttack = FieldAccess.Reader<
                    Humanoid,
                    Attack
                >(AccessTools.Field(typeof(Humanoid), "m_currentAttack"))(actor)
                ?? FieldAccess.Reader<
                        Humanoid,
                        Attack
                    >(AccessTools.Field(typeof(Humanoid), "m_previousAttack"))(actor);
            if (currentAttack != null)
            {
                PreviousAttackBase = currentAttack.m_attackAnimation;
                NextAttackChain = FieldAccess.Reader<Attack, int>(
                        AccessTools.Field(typeof(Attack), "m_nextAttackChainLevel")
                    )(currentAttack);
            }
            FieldInfo solidField = AccessTools.Field(typeof(BaseAI), "m_solidRayMask");
            if (solidField == null)
            {
                throw new NotSupportedException("Missing solid ray mask.");
            }
            solidRayMaskRead = FieldAccess.Reader<BaseAI, int>(solidField);
            Weapons = weapons ?? new MobBridgeWeaponState(actor);
            UnityEngine.GameObject visual = actor.GetVisual();
            // Uses Unity's object truth test, so a destroyed visual is treated like a missing one
            // and Visual becomes null.
            Visual = visual ? visual.transform : null;
            TargetField = FieldAccess.Writer<MonsterAI, Character>(AccessTools.Field(typeof(MonsterAI), "m_targetCreature"));
            StaticTargetField = FieldAccess.Writer<MonsterAI, StaticTarget>(AccessTools.Field(typeof(MonsterAI), "m_targetStatic"));
            AlertField = FieldAccess.Writer<BaseAI, bool>(AccessTools.Field(typeof(BaseAI), "m_alerted"));
            HuntField = FieldAccess.Writer<BaseAI, bool>(AccessTools.Field(typeof(BaseAI), "m_huntPlayer"));
            HuntRead = FieldAccess.Reader<BaseAI, bool>(AccessTools.Field(typeof(BaseAI), "m_huntPlayer"));
            EventRead = FieldAccess.Reader<MonsterAI, bool>(AccessTools.Field(typeof(MonsterAI), "m_eventCreature"));
            DayRead = FieldAccess.Reader<MonsterAI, bool>(AccessTools.Field(typeof(MonsterAI), "m_despawnInDay"));
            ChargeField = FieldAccess.Writer<BaseAI, string>(AccessTools.Field(typeof(BaseAI), "m_charging"));
            // Non-float fields are skipped. Fields not declared on BaseAI are read as MonsterAI
            // fields, and Dictionary.Add throws if the plan lists the same name twice.
            foreach (FieldInfo candidate in plan.AiFields)
            {
                if (candidate.FieldType != typeof(float))
                {
                    continue;
                }
                if (candidate.DeclaringType == typeof(BaseAI))
                {
                    baseRead.Add(candidate.Name, FieldAccess.Reader<BaseAI, float>(candidate));
                    baseWrite.Add(candidate.Name, FieldAccess.Writer<BaseAI, float>(candidate));
                }
                else
                {
                    aiRead.Add(candidate.Name, FieldAccess.Reader<MonsterAI, float>(candidate));
                    aiWrite.Add(candidate.Name, FieldAccess.Writer<MonsterAI, float>(candidate));
                }
            }
        }
        /// <summary>
        /// Guard for callers about to mutate an object: only this context's own AI or actor,
        /// compared by reference, is allowed.
        /// </summary>
        internal void Own(object actor)
        {
            if (!ReferenceEquals(actor, Ai) && !ReferenceEquals(actor, Actor))
            {
                throw new InvalidOperationException(
                    "Foreign actor mutation denied."
                );
            }
        }
        /// <summary>
        /// An unknown name throws KeyNotFoundException; only float fields from the plan were
        /// registered.
        /// </summary>
        internal float ReadBaseFloat(string name)
        {
            return baseRead[name](Ai);
        }
        internal void WriteBaseFloat(string name, float value)
        {
            baseWrite[name](Ai, value);
        }
        internal float ReadAiFloat(string name)
        {
            return aiRead[name](Ai);
        }
        internal void WriteAiFloat(string name, float value)
        {
            aiWrite[name](Ai, value);
        }
        /// <summary>
        /// While the shadow is in an attack the age is pinned to 0; otherwise dt is added, for
        /// example 1.5 + 0.02 = 1.52. Non-finite results become 0 and negatives clamp to 0.
        /// </summary>
        internal void AdvanceAttackAge(float dt)
        {
            float age = ShadowInAttack
                ? 0f
                : attackAgeRead(Actor) + dt;
            attackAgeWrite(
                Actor,
                float.IsNaN(age) || float.IsInfinity(age)
                    ? 0f
                    : Math.Max(0f, age)
            );
        }
        internal void ResetAttackAge()
        {
            attackAgeWrite(Actor, 0f);
        }
        /// <summary>
        /// Negative values are clamped, so -0.3 is stored as 0.
        /// </summary>
        internal void SetAttackAge(float value)
        {
            attackAgeWrite(
                Actor,
                Math.Max(0f, value)
            );
        }
        internal float AttackAge
        {
            get
            {
                return attackAgeRead(Actor);
            }
        }
        /// <summary>
        /// Casts straight down from the shadow position with the AI's solid mask and no distance
        /// limit. A shadow at y 12 over ground at y 4 gives 8, and a miss reports 1000.
        /// </summary>
        internal float Altitude()
        {
            UnityEngine.RaycastHit hit;
            return UnityEngine.Physics.Raycast(
                    ShadowPosition,
                    UnityEngine.Vector3.down,
                    out hit,
                    float.MaxValue,
                    solidRayMaskRead(Ai)
                )
                ? ShadowPosition.y - hit.point.y
                : 1000f;
        }
        /// <summary>
        /// Redirects reads of this actor's root and eye to the shadow pose, and shifts the target's
        /// root and eye by TargetLead; any other transform reads unchanged.
        /// </summary>
        internal UnityEngine.Vector3 ReadPosition(UnityEngine.Transform transform)
        {
            if (ReferenceEquals(transform, Root))
            {
                return ShadowPosition;
            }

            if (ReferenceEquals(transform, Eye))
            {
                // The eye keeps its offset from the real root but is carried along to the shadow
                // pose.
                return FromRealRootPoint(Eye.position);
            }

            UnityEngine.Vector3 position = transform.position;
            if (
                ReferenceEquals(transform, TargetRoot)
                || ReferenceEquals(transform, TargetEye)
            )
            {
                position += TargetLead;
            }
            return position;
        }
        /// <summary>
        /// Takes the point's offset from the real root into root-local rotation, then applies the
        /// shadow rotation and position. With the root at the origin unrotated, an identity shadow
        /// rotation at (5,0,0) and a point at (0,1.8,0), the result is (5,1.8,0).
        /// </summary>
        internal UnityEngine.Vector3 FromRealRootPoint(
            UnityEngine.Vector3 point
        )
        {
            return ShadowPosition
                + ShadowRotation
                    * UnityEngine.Quaternion.Inverse(Root.rotation)
                    * (point - Root.position);
        }
    }
    /// <summary>
    /// Snapshot of an actor's weapons, unarmed fallback and equipped weapon at construction time,
    /// with cooldown times recorded separately from the items.
    /// </summary>
    internal sealed class MobBridgeWeaponState
    {
        internal readonly ItemDrop.ItemData Fallback;
        internal ItemDrop.ItemData Current;
        internal readonly List<ItemDrop.ItemData> Items = new List<ItemDrop.ItemData>();
        internal readonly List<ItemDrop.ItemData> Optimal = new List<ItemDrop.ItemData>();
        internal readonly List<ItemDrop.ItemData> OutOfRange = new List<ItemDrop.ItemData>();
        internal readonly List<ItemDrop.ItemData> All = new List<ItemDrop.ItemData>();
        /// <summary>
        /// Captured last-attack times; Attacked updates only this map, not the items' own
        /// m_lastAttackTime.
        /// </summary>
        private readonly Dictionary<ItemDrop.ItemData, float> lastAttackTimes = new Dictionary<ItemDrop.ItemData, float>();
        /// <summary>
        /// Weapons are kept in inventory order, which Write and Read depend on. The equipped weapon
        /// must be one of them or the fallback, otherwise construction throws.
        /// </summary>
        internal MobBridgeWeaponState(Humanoid actor)
        {
            foreach (ItemDrop.ItemData candidate in actor.GetInventory()
                    .GetAllItems())
            {
                if (candidate.IsWeapon())
                {
                    Items.Add(candidate);
                    lastAttackTimes[candidate] = candidate.m_lastAttackTime;
                }
            }
            Fallback = actor.m_unarmedWeapon
                ? actor.m_unarmedWeapon.m_itemData
                : null;
            if (Fallback != null)
            {
                lastAttackTimes[Fallback] = Fallback.m_lastAttackTime;
            }
            Current = actor.GetCurrentWeapon();
            if (Current != null && !lastAttackTimes.ContainsKey(Current))
            {
                throw new NotSupportedException(
                    "Equipped mob weapon is absent from its inventory/fallback."
                );
            }
        }
        /// <summary>
        /// Only weapons captured at construction have a time; any other item throws.
        /// </summary>
        internal float LastAttack(ItemDrop.ItemData item)
        {
            float value;
            if (!lastAttackTimes.TryGetValue(item, out value))
            {
                throw new NotSupportedException(
                    "Uncaptured mob weapon cooldown."
                );
            }
            return value;
        }
        /// <summary>
        /// Records the time against the equipped weapon; with nothing equipped the call has no
        /// effect.
        /// </summary>
        internal void Attacked(float time)
        {
            if (Current != null)
            {
                lastAttackTimes[Current] = time;
            }
        }

        /// <summary>
        /// Builds an identity string from prefab name, shared name, item type, quality and variant
        /// joined by '|', with an empty first part when there is no drop prefab. Identical weapons
        /// share a key.
        /// </summary>
        private static string Key(ItemDrop.ItemData item)
        {
            return (item.m_dropPrefab ? item.m_dropPrefab.name : "")
                + "|" + item.m_shared.m_name + "|"
                + ((int)item.m_shared.m_itemType).ToString(
                    CultureInfo.InvariantCulture
                ) + "|"
                + item.m_quality.ToString(CultureInfo.InvariantCulture)
                + "|"
                + item.m_variant.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Cooldowns travel as ages relative to now so they can be rebased on another clock; a
        /// non-finite age throws.
        /// </summary>
        private static float Age(ItemDrop.ItemData item, float now)
        {
            float age = now - item.m_lastAttackTime;
            if (float.IsNaN(age) || float.IsInfinity(age))
            {
                throw new NotSupportedException("Invalid mob weapon cooldown.");
            }
            return age;
        }

        /// <summary>
        /// Layout: short weapon count (at most 256), a key and age for each weapon in inventory
        /// order, a bool for the fallback followed by its key and age, then the equipped index.
        /// Ages come from the items' live m_lastAttackTime, not the captured map.
        /// </summary>
        internal static void Write(
            ZPackage packet,
            Humanoid actor,
            float now
        )
        {
            MobBridgeWeaponState source = new MobBridgeWeaponState(actor);
            if (source.Items.Count > 256)
            {
                throw new NotSupportedException(
                    "Mob weapon checkpoint exceeds capacity."
                );
            }

            packet.Write((short)source.Items.Count);
            foreach (ItemDrop.ItemData item in source.Items)
            {
                packet.Write(Key(item));
                packet.Write(Age(item, now));
            }

            packet.Write(source.Fallback != null);
            if (source.Fallback != null)
            {
                packet.Write(Key(source.Fallback));
                packet.Write(Age(source.Fallback, now));
            }

            // -1 means nothing equipped and -2 means the fallback; for example, an equipped third
            // weapon is written as 2.
            int current = source.Current == null
                ? -1
                : ReferenceEquals(source.Current, source.Fallback)
                    ? -2
                    : source.Items.IndexOf(source.Current);
            packet.Write(current);
        }

        /// <summary>
        /// Checks everything against a fresh capture of the destination before changing it: count,
        /// each weapon key, fallback presence and key, and the equipped index. After that it
        /// reorders weapons, rebases cooldowns and re-equips; only the final equip can still throw.
        /// </summary>
        internal static void Read(
            ZPackage packet,
            Humanoid actor,
            float now
        )
        {
            MobBridgeWeaponState destination = new MobBridgeWeaponState(actor);
            int count = packet.ReadShort();
            if (count < 0
                || count > 256
                || count != destination.Items.Count
            )
            {
                throw new NotSupportedException(
                    "Destination mob weapon inventory differs from checkpoint."
                );
            }

            ItemDrop.ItemData[] weapons = new ItemDrop.ItemData[count];
            float[] ages = new float[count];
            // Matching takes the first unused destination weapon with the same key, so duplicates
            // pair up in inventory order and no item is used twice.
            HashSet<ItemDrop.ItemData> used = new HashSet<ItemDrop.ItemData>();
            for (int index = 0; index < count; index++)
            {
                string expected = packet.ReadString();
                ages[index] = ReadAge(packet);
                foreach (ItemDrop.ItemData item in destination.Items)
                {
                    if (!used.Contains(item) && Key(item) == expected)
                    {
                        weapons[index] = item;
                        used.Add(item);
                        break;
                    }
                }
                if (weapons[index] == null)
                {
                    throw new NotSupportedException(
                        "Destination mob weapon identity differs from checkpoint."
                    );
                }
            }

            bool hasFallback = packet.ReadBool();
            float fallbackAge = 0f;
            if (hasFallback)
            {
                string expected = packet.ReadString();
                fallbackAge = ReadAge(packet);
                if (destination.Fallback == null
                    || Key(destination.Fallback) != expected
                )
                {
                    throw new NotSupportedException(
                        "Destination unarmed weapon differs from checkpoint."
                    );
                }
            }
            else if (destination.Fallback != null)
            {
                throw new NotSupportedException(
                    "Unexpected destination unarmed weapon."
                );
            }

            int currentIndex = packet.ReadInt();
            // Accepts -2 only when a fallback exists, and -1 only when there is none.
            if (currentIndex < -2
                || currentIndex >= count
                || (currentIndex == -2 && !hasFallback)
                || (currentIndex == -1 && hasFallback)
            )
            {
                throw new InvalidOperationException(
                    "Invalid equipped mob weapon index."
                );
            }

            // Writes the matched weapons into the weapon slots of the list GetAllItems returns, in
            // checkpoint order, leaving non-weapon entries where they are. The count check
            // guarantees the slots and the matches line up.
            List<ItemDrop.ItemData> items = actor.GetInventory()
                .GetAllItems();
            int replacement = 0;
            for (int index = 0; index < items.Count; index++)
            {
                if (items[index].IsWeapon())
                {
                    items[index] = weapons[replacement++];
                }
            }
            for (int index = 0; index < count; index++)
            {
                // For example, now 100 and age 2.5 give a last attack time of 97.5.
                weapons[index].m_lastAttackTime = now - ages[index];
            }
            if (hasFallback)
            {
                destination.Fallback.m_lastAttackTime = now - fallbackAge;
            }

            ItemDrop.ItemData expectedCurrent = currentIndex == -2
                ? destination.Fallback
                : currentIndex == -1
                    ? null
                    : weapons[currentIndex];
            if (!ReferenceEquals(
                    actor.GetCurrentWeapon(),
                    expectedCurrent
                ))
            {
                // If the target state is no weapon or the fallback, the current weapon is
                // unequipped instead of equipping an item; a failed equip of a real weapon throws.
                if (expectedCurrent == null
                    || ReferenceEquals(
                        expectedCurrent,
                        destination.Fallback
                    )
                )
                {
                    actor.UnequipItem(actor.GetCurrentWeapon(), false);
                }
                else if (!actor.EquipItem(expectedCurrent, false))
                {
                    throw new NotSupportedException(
                        "Destination mob weapon could not be restored."
                    );
                }
            }
        }

        /// <summary>
        /// Rejects NaN and infinity; negative and very large ages pass through unchanged.
        /// </summary>
        private static float ReadAge(ZPackage packet)
        {
            float age = packet.ReadSingle();
            if (float.IsNaN(age) || float.IsInfinity(age))
            {
                throw new InvalidOperationException(
                    "Invalid mob weapon cooldown age."
                );
            }
            return age;
        }
    }
    /// <summary>
    /// Holds reflected methods and fields sorted into copy, read, replacement, static-read and
    /// write groups; it has no logic of its own.
    /// </summary>
    internal sealed class ForkPolicy
    {
        internal readonly HashSet<MethodInfo> Copies = new HashSet<MethodInfo>();
        internal readonly HashSet<MethodBase> Reads = new HashSet<MethodBase>();
        internal readonly Dictionary<MethodInfo, MethodInfo> Replacements = new Dictionary<MethodInfo, MethodInfo>();
        internal readonly Dictionary<FieldInfo, MethodInfo> FieldReads = new Dictionary<FieldInfo, MethodInfo>();
        internal readonly Dictionary<FieldInfo, MethodInfo> StaticReads = new Dictionary<FieldInfo, MethodInfo>();
        internal readonly HashSet<FieldInfo> Writes = new HashSet<FieldInfo>();
        internal readonly HashSet<MethodInfo> IndirectWrites = new HashSet<MethodInfo>();
    }
}
