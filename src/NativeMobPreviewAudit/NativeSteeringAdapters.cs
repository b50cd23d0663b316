/*
 * Routes calls made during one previewed AI step into a per-thread shadow scope, so the step runs
 * against copied state instead of the live game objects. Each adapter reaches the thread's context
 * through C, and most call Own with the actor before they read or write shadow fields, timers,
 * weapons or randomness. Questions about the previewed actor or its target are answered from
 * shadow or seeded values, while other objects fall through to their live methods. Requests the
 * preview does not model end the call by throwing PreviewAction, and random draws come from a
 * recorded ledger while replay is active.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NativeMobPreviewAudit
{
    internal static class NativeSteeringAdapters
    {
        // Per-thread preview scope for the actor currently being stepped.
        [ThreadStatic]
        internal static SteeringContext Current;
        /// <summary>
        /// Any adapter that reads this throws InvalidOperationException unless Current is set on
        /// the calling thread, so adapters must run on the same thread that set the scope.
        /// </summary>
        private static SteeringContext C
        {
            get
            {
                if (Current == null)
                    throw new InvalidOperationException("No native preview scope.");
                return Current;
            }
        }

        internal static void IgnoreBaseTick(BaseAI actor, float dt) { C.Own(actor); }

        internal static void CheckFlight(BaseAI actor, float dt)
        {
            SteeringContext c = C; c.Own(actor);
            // The fly timer is read and written through the context rather than through the
            // actor's own field.
            float timer = c.ReadBaseFloat("m_randomFlyTimer");
            bool flying = c.ShadowFlying;
            // With visual attacks on, stagger comes from the shadow flag; otherwise the live
            // IsStaggering of the actor is used.
            bool attacking = c.ShadowInAttack || (c.VisualAttacks
                ? c.ShadowStagger : c.Actor.IsStaggering());
            float altitude = actor.m_randomFly ? c.Altitude() : 0f;
            // This repeats the transition test up front so that a random value is drawn only on a
            // tick where landing or takeoff can happen; other ticks pass 1 and take no ledger
            // entry. Example: flying, timer 4.98, dt 0.05, air duration 5 and altitude under the
            // landing limit give 5.03 > 5, so a value is drawn.
            bool pending = actor.m_randomFly && !attacking && (flying
                ? timer + dt > actor.m_airDuration && altitude < actor.m_maxLandAltitude
                : timer + dt > actor.m_groundDuration);
            TooManyLags.NativeFlightTransition.Advance(actor.m_randomFly, dt, attacking, flying,
                altitude, actor.m_maxLandAltitude, actor.m_airDuration,
                actor.m_groundDuration, actor.m_chanceToLand, actor.m_chanceToTakeoff,
                pending ? RandomValue() : 1f, ref timer, ref flying);
            // Advance updates timer and flying by ref, and both are stored back so the next tick
            // continues from them.
            c.WriteBaseFloat("m_randomFlyTimer", timer);
            c.ShadowFlying = flying;
        }
        internal static void CheckAwake(MonsterAI actor, float dt)
        {
            C.Own(actor);
            // A sleeping actor is not previewed, and the call throws PreviewAction.
            if (actor.IsSleeping())
                throw new PreviewAction();
        }
        internal static bool ReadSleeping(BaseAI actor)
        {
            C.Own(actor);
            return C.Ai.IsSleeping();
        }

        /// <summary>
        /// Pins the actor's target to the context target and clears its static target, then
        /// advances the targeting timers by dt and asks the plan about hearing and sight. A missing
        /// or dead target throws before any field is written. The humanoid argument is not read.
        /// </summary>
        internal static void KeepTarget(MonsterAI actor, Humanoid humanoid, float dt,
                                        out bool canHear, out bool canSee)
        {
            SteeringContext c = C; c.Own(actor);
            if (c.Target == null || c.Target.IsDead())
                throw new PreviewAction();
            c.TargetField.Invoke(actor, c.Target);
            c.StaticTargetField.Invoke(actor, null);
            // The update timer is clamped at zero but the unable-to-attack timer is not: with 0.03
            // left on each and dt 0.05, the first becomes 0 and the second -0.02.
            c.WriteAiFloat("m_updateTargetTimer", Math.Max(0f, c.ReadAiFloat("m_updateTargetTimer") - dt));
            c.WriteAiFloat("m_unableToAttackTargetTimer", c.ReadAiFloat("m_unableToAttackTargetTimer") - dt);
            canHear = c.Plan.Hear(actor, c.Target);
            canSee = c.Plan.See(actor, c.Target);
            // If the target is sensed in this step, the since-sensed time resets to dt; otherwise
            // dt is added to the old value.
            c.WriteAiFloat("m_timeSinceSensedTargetCreature", canHear || canSee
                ? dt : c.ReadAiFloat("m_timeSinceSensedTargetCreature") + dt);
            c.WriteAiFloat("m_timeSinceAttacking", c.ReadAiFloat("m_timeSinceAttacking") + dt);
        }

        internal static ItemDrop.ItemData CurrentWeapon(Humanoid actor)
        { C.Own(actor); return C.Weapons.Current; }

        /// <summary>
        /// Only items in the context's weapon list can be equipped, and any other item throws.
        /// Equipping just moves the shadow current weapon, so effects is ignored and the result is
        /// always true.
        /// </summary>
        internal static bool EquipWeapon(Humanoid actor, ItemDrop.ItemData item, bool effects)
        {
            C.Own(actor);
            if (!C.Weapons.Items.Contains(item))
                throw new PreviewAction();
            C.Weapons.Current = item;
            return true;
        }

        internal static void UnequipWeapon(Humanoid actor, ItemDrop.ItemData item,
                                          bool effects)
        {
            C.Own(actor);
            // Nothing changes unless the item is the current shadow weapon, which is then replaced
            // by the context's fallback.
            if (ReferenceEquals(item, C.Weapons.Current))
                C.Weapons.Current = C.Weapons.Fallback;
        }

        internal static List<ItemDrop.ItemData> InventoryWeapons(Inventory inventory)
        {
            // Only the previewed actor's own inventory is answered, with the shadow weapon list;
            // any other inventory throws.
            if (!ReferenceEquals(inventory, C.Actor.GetInventory())) throw new PreviewAction();
            return C.Weapons.Items;
        }
        /// <summary>
        /// These return the context's list instances themselves, so a caller that modifies one
        /// changes the shadow weapon state.
        /// </summary>
        internal static List<ItemDrop.ItemData> OptimalWeapons() { return C.Weapons.Optimal; }
        internal static List<ItemDrop.ItemData> OutOfRangeWeapons() { return C.Weapons.OutOfRange; }
        internal static List<ItemDrop.ItemData> AllWeapons() { return C.Weapons.All; }

        // Animator guards are shadowed for the previewed actor.
        internal static bool InAttack(Character actor)
        {
            return !ReferenceEquals(actor, C.Actor) ? actor.InAttack() : C.ShadowInAttack;
        }

        internal static bool HumanoidInAttack(Humanoid actor)
        { return InAttack(actor); }

        /// <summary>
        /// Bound once at class initialisation to the static Attack.HaveAmmo taking a humanoid and
        /// an item; if no such method is found, type initialisation fails and no adapter in this
        /// class can be used.
        /// </summary>
        private static readonly Func<Humanoid, ItemDrop.ItemData, bool> haveAmmo =
            (Func<Humanoid, ItemDrop.ItemData, bool>)Delegate.CreateDelegate(
                typeof(Func<Humanoid, ItemDrop.ItemData, bool>),
                AccessTools.Method(typeof(Attack), "HaveAmmo"));

        /// <summary>
        /// Replaces the native attack with a recorded shadow attack. It returns false with no
        /// writes when the shadow actor is busy, the current weapon cannot attack or has no
        /// animation, or, with visual attacks, ammo is missing. On success it stores the trigger,
        /// resets attack age and since-attacking time, marks the weapon's attack time and sets the
        /// shadow in-attack flag. Target and friend are not read.
        /// </summary>
        internal static bool IgnoreAttack(MonsterAI actor, Character target, bool friend)
        {
            SteeringContext c = C; c.Own(actor);
            if (c.VisualAttacks && (c.ShadowInAttack || c.ShadowAttackPending ||
                !c.ShadowCanMove || c.ShadowStagger)) return false;
            ItemDrop.ItemData item = c.Weapons.Current;
            if (item == null || !c.Plan.CanAttack(actor, item)) return false;
            Attack attack = item.m_shared.m_attack;
            if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation))
                return false;
            if (c.VisualAttacks && !haveAmmo(c.Actor, item)) return false;
            int chainLevels = attack.m_attackChainLevels;
            string trigger = attack.m_attackAnimation;
            // The chain continues only when the same base animation was last used at an attack age
            // of at most 0.2; otherwise it restarts at 0. Example with 3 levels: a stored index of
            // 2 at age 0.1 gives suffix 2 and stores 0 next, while at age 0.3 the suffix is 0 and
            // 1 is stored.
            if (chainLevels > 1)
            {
                int selected = c.PreviousAttackBase == attack.m_attackAnimation &&
                    c.AttackAge <= .2f ? c.NextAttackChain : 0;
                // A stored index at or past the chain length wraps back to 0.
                if (selected >= chainLevels) selected = 0;
                trigger += selected;
                c.NextAttackChain = (selected + 1) % chainLevels;
            }
            else if (attack.m_attackRandomAnimations >= 2)
            {
                // The suffix runs from 0 to one less than the animation count and is drawn through
                // the replay-aware RandomRangeInt.
                trigger += RandomRangeInt(0,
                    attack.m_attackRandomAnimations);
            }
            // These writes come only after every rejection check, so a refused attack leaves the
            // shadow state unchanged.
            c.Weapons.Attacked(c.NativeTime);
            c.ResetAttackAge();
            c.WriteAiFloat("m_timeSinceAttacking", 0f);
            c.AttackName = attack.m_attackAnimation;
            c.VisualAttack = attack;
            c.AttackTrigger = trigger;
            c.PreviousAttackBase = attack.m_attackAnimation;
            c.AttackHeld = true;
            c.ShadowInAttack = true;
            return true;
        }

        internal static bool RejectConsume(MonsterAI actor, Humanoid humanoid, float dt)
        { C.Own(actor); return false; }
        /// <summary>
        /// Throws without reading C, so it ends the call even when no scope is set.
        /// </summary>
        internal static bool RejectRiding(Sadle saddle, float dt) { throw new PreviewAction(); }
        internal static void RejectDespawn(BaseAI actor, float dt, bool run)
        { C.Own(actor); throw new PreviewAction(); }
        internal static void RejectJump(Character actor, bool force)
        { C.Own(actor); throw new PreviewAction(); }

        internal static void Alert(BaseAI actor, bool alert)
        {
            C.Own(actor);
            // Only the shadow alert state is updated; no effects, messages or RPCs are run.
            if (alert) C.WriteAiFloat("m_timeSinceSensedTargetCreature", 0f);
            // The alert field is set only for actors that can be alerted, but the since-sensed
            // timer is still reset for the others.
            if (actor.m_canBeAlerted) C.AlertField.Invoke(actor, alert);
        }
        internal static void MonsterAlert(MonsterAI actor, bool alert)
        {
            C.Own(actor);
            if (alert) C.WriteAiFloat("m_timeSinceSensedTargetCreature", 0f);
            Alert(actor, alert);
        }
        // Target info is not written to the actor's ZDO during a preview.
        internal static void IgnoreTargetInfo(BaseAI actor, ZDOID target) { C.Own(actor); }
        internal static void Hunt(BaseAI actor, bool hunt) { C.Own(actor); C.HuntField.Invoke(actor, hunt); }
        /// <summary>
        /// Hunting holds only when the hunt flag is set, the actor is not an event creature outside
        /// an active event, and it either does not despawn by day or it is not day. The ZDO flags
        /// fall back to the actor's own settings when unset. Example: hunt set, no event flag, and
        /// despawn-in-day set during the day give false.
        /// </summary>
        internal static bool ReadHunt(BaseAI actor)
        {
            C.Own(actor);
            if (!C.HuntRead.Invoke(actor))
                return false;
            ZDO zdo = C.View.GetZDO();
            if (zdo.GetBool(ZDOVars.s_eventCreature, C.EventRead.Invoke(C.Ai)) &&
                !RandEventSystem.InEvent())
                return false;
            return !zdo.GetBool(ZDOVars.s_despawnInDay,
                C.DayRead.Invoke(C.Ai)) || !EnvMan.IsDay();
        }
        internal static bool ReadMonsterHunt(MonsterAI actor) { return ReadHunt(actor); }
        internal static void Friends(BaseAI actor, float range, out Character hurtFriend,
                                     out Character friend)
        {
            C.Own(actor);
            // Two separate scans are made, so the friend and the hurt friend can be the same
            // character.
            friend = FindFriend(range, false);
            hurtFriend = FindFriend(range, true);
        }
        internal static Character Friend(BaseAI actor, float range) { C.Own(actor); return FindFriend(range, false); }
        internal static Character HurtFriend(BaseAI actor, float range) { C.Own(actor); return FindFriend(range, true); }

        /// <summary>
        /// Returns the first non-enemy within range of the shadow position in GetAllCharacters
        /// order, not the nearest. The plain search skips the actor. The hurt search does not skip
        /// it and measures it at distance 0 through its shadow position, keeping only characters
        /// below maximum health. No match gives null.
        /// </summary>
        private static Character FindFriend(float range, bool hurt)
        {
            SteeringContext c = C;
            foreach (Character candidate in Character.GetAllCharacters())
            {
                if (!hurt && candidate == c.Actor) continue;
                if (BaseAI.IsEnemy(c.Actor, candidate)) continue;
                Vector3 point = ReferenceEquals(candidate, c.Actor)
                    ? c.ShadowPosition : candidate.transform.position;
                if (Vector3.Distance(point, c.ShadowPosition) > range) continue;
                if (hurt && candidate.GetHealth() >= candidate.GetMaxHealth()) continue;
                return candidate;
            }
            return null;
        }

        internal static void Charge(BaseAI actor, string charge) { C.Own(actor); C.ChargeField.Invoke(actor, charge); }
        internal static void Uncharge(BaseAI actor) { C.Own(actor); C.ChargeField.Invoke(actor, null); }
        /// <summary>
        /// Does nothing and does not read the scope.
        /// </summary>
        internal static void IgnoreTargeted(Character actor, bool heard, bool alerted) { }
        /// <summary>
        /// The previewed view counts as owned whatever its live state; other views defer to
        /// IsOwner.
        /// </summary>
        internal static bool ViewOwner(ZNetView view)
        { return ReferenceEquals(C.View, view) || view.IsOwner(); }
        /// <summary>
        /// The previewed actor and players are reported untamed, and asking about any other
        /// character throws PreviewAction; TamedAt ignores the time.
        /// </summary>
        internal static bool Tamed(Character actor)
        {
            if (ReferenceEquals(actor, C.Actor) || actor is Player) return false;
            throw new PreviewAction();
        }
        internal static bool TamedAt(Character actor, float time)
        { return Tamed(actor); }
        /// <summary>
        /// Uses no scope and reads the flag straight from the actor's live view; an actor that is
        /// not aggravatable or has no valid view gives false.
        /// </summary>
        internal static bool Aggravated(BaseAI actor)
        {
            ZNetView view = actor.GetComponent<ZNetView>();
            return actor.m_aggravatable && view && view.IsValid() &&
                view.GetZDO().GetBool(ZDOVars.s_aggravated, false);
        }

        /// <summary>
        /// The actor gets its shadow velocity, and the target gets the seeded velocity when one is
        /// set; everyone else gets the live value.
        /// </summary>
        internal static Vector3 Velocity(Character actor)
        {
            if (ReferenceEquals(actor, C.Actor))
                return C.ShadowVelocity;
            return ReferenceEquals(actor, C.Target) && C.TargetVelocitySeeded
                ? C.TargetVelocity : actor.GetVelocity();
        }
        /// <summary>
        /// For the target, crouching means the base animator layer's current state carries the
        /// crouch tag hash, and no animator means false; any other character is reported not
        /// crouching.
        /// </summary>
        internal static bool Crouching(Character actor)
        {
            if (ReferenceEquals(actor, C.Target))
                return C.TargetAnimation
                    ? C.TargetAnimation.GetCurrentAnimatorStateInfo(0).tagHash == C.CrouchTag
                    : false;
            C.Own(actor);
            return false;
        }
        internal static bool Swimming(Character actor)
        { return !ReferenceEquals(actor, C.Actor) ? actor.IsSwimming() : C.ShadowSwimming; }
        internal static bool Flying(Character actor)
        { return !ReferenceEquals(actor, C.Actor) ? actor.IsFlying() : C.ShadowFlying; }

        /// <summary>
        /// The point is measured on the live collider and then mapped. The actor's point goes
        /// through FromRealRootPoint and an unrelated character's point is returned as is. The
        /// target's point is shifted by the lead, or with a seeded transform it is rebuilt from the
        /// live position, the lead and the seeded rotation applied to the stored center offset.
        /// </summary>
        internal static Vector3 CenterPoint(Character actor)
        {
            Vector3 result = actor.transform.TransformPoint(actor.GetCollider().center);
            if (ReferenceEquals(actor, C.Actor))
                return C.FromRealRootPoint(result);
            if (!ReferenceEquals(actor, C.Target))
                return result;
            if (C.TargetTransformSeeded)
                return actor.transform.position + C.TargetLead + C.TargetRotation *
                    C.TargetCenterOffset;
            return result + C.TargetLead;
        }

        internal static Vector3 Position(Transform transform)
        { return C.ReadPosition(transform); }

        /// <summary>
        /// The previewed root's axes come from the shadow rotation and a seeded target's axes from
        /// the seeded rotation; other transforms keep their live axes.
        /// </summary>
        internal static Vector3 Forward(Transform transform)
        {
            if (ReferenceEquals(transform, C.Root)) return C.ShadowRotation * Vector3.forward;
            return ReferenceEquals(transform, C.TargetRoot) && C.TargetTransformSeeded
                ? C.TargetRotation * Vector3.forward : transform.forward;
        }
        internal static Vector3 Right(Transform transform)
        {
            if (ReferenceEquals(transform, C.Root)) return C.ShadowRotation * Vector3.right;
            return ReferenceEquals(transform, C.TargetRoot) && C.TargetTransformSeeded
                ? C.TargetRotation * Vector3.right : transform.right;
        }
        internal static Vector3 Up(Transform transform)
        {
            if (ReferenceEquals(transform, C.Root)) return C.ShadowRotation * Vector3.up;
            // The visual child's live up vector is taken into root space with the root's real
            // rotation and then turned by the shadow rotation, so an unchanged shadow rotation
            // returns the live vector.
            if (ReferenceEquals(transform, C.Visual))
                return C.ShadowRotation * Quaternion.Inverse(C.Root.rotation) * transform.up;
            return ReferenceEquals(transform, C.TargetRoot) && C.TargetTransformSeeded
                ? C.TargetRotation * Vector3.up : transform.up;
        }

        /// <summary>
        /// A seeded target point is rebuilt from the live root position, the lead and the seeded
        /// rotation alone, so the transform's scale does not enter it; an unseeded target point is
        /// only shifted by the lead.
        /// </summary>
        internal static Vector3 TransformPoint(Transform transform, Vector3 point)
        {
            Vector3 measured = transform.TransformPoint(point);
            if (ReferenceEquals(transform, C.Root))
                return C.FromRealRootPoint(measured);
            if (ReferenceEquals(transform, C.TargetRoot) && C.TargetTransformSeeded)
                return C.TargetRoot.position + C.TargetLead + C.TargetRotation * point;
            return ReferenceEquals(transform, C.TargetRoot)
                ? measured + C.TargetLead : measured;
        }
        /// <summary>
        /// The same scratch array instances are returned on every call within a scope.
        /// </summary>
        internal static RaycastHit[] RayBuffer() { return C.Hits; }
        internal static Collider[] ColliderBuffer() { return C.Colliders; }
        internal static void IgnoreLog(object message) { }
        internal static float NativeTime() { return C.NativeTime; }
        /// <summary>
        /// A null weapon gives 0 without touching the weapon record.
        /// </summary>
        internal static float WeaponAttackTime(ItemDrop.ItemData weapon)
        { return weapon == null ? 0f : C.Weapons.LastAttack(weapon); }

        /// <summary>
        /// The next recorded value is used only while replay is active and the ledger has one left;
        /// otherwise Unity's generator is drawn from.
        /// </summary>
        internal static float RandomValue()
        {
            float recorded;
            return C.RandomReplayActive && C.RandomLedger != null &&
                C.RandomLedger.TryTake(out recorded) ? recorded : UnityEngine.Random.value;
        }

        /// <summary>
        /// A recorded value is scaled into the range: min 2, max 6 and 0.25 give 3.
        /// </summary>
        internal static float RandomRangeFloat(float min, float max)
        {
            float recorded;
            return C.RandomReplayActive && C.RandomLedger != null &&
                C.RandomLedger.TryTake(out recorded) ? min + (max - min) * recorded :
                UnityEngine.Random.Range(min, max);
        }

        /// <summary>
        /// An empty or inverted range returns min without taking a ledger entry. A recorded value
        /// adds floor((max - min) * value) to min, clamped to max - 1, so min 0 and max 3 give 1
        /// for 0.5 and 2 for 1.0.
        /// </summary>
        internal static int RandomRangeInt(int min, int max)
        {
            if (max <= min) return min;
            float recorded;
            return !C.RandomReplayActive || C.RandomLedger == null ||
                !C.RandomLedger.TryTake(out recorded) ? UnityEngine.Random.Range(min, max) :
                Math.Min(max - 1, min + (int)Math.Floor((max - min) * recorded));
        }
    }
}
