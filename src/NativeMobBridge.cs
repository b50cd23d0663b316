/*
 * Supports a shadow simulation of a melee mob's native AI, fed and recorded outside the live game
 * state. MobBridgeSeed captures AI and control snapshots, a seeded random state and the weapon and
 * attack state. MobBridgeSimulation consumes the seed and wires Ownership, Step and Output
 * callbacks into a ShadowTransaction; each TryStep loads the caller's physical state into a shared
 * SteeringContext before the transaction runs the plan. MobBridgeRecording stores timestamped
 * poses, with times that must increase, and interpolates them, and MobBridgeRateTracker estimates
 * how fast simulation time advances against sample time. MobBridgeSkin forces per-render skinning
 * on a visual for as long as it is alive.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace TooManyLags
{
    internal static class MobBridgeRandom
    {
        /// <summary>
        /// Mixes the tick count with elapsed real milliseconds, then applies one linear
        /// congruential step that wraps modulo 2^32 inside unchecked. A zero result becomes 1, so
        /// callers never get a zero seed.
        /// </summary>
        internal static uint NewSeed()
        {
            unchecked
            {
                uint seed = (uint)Environment.TickCount;
                seed ^= (uint)(Time.realtimeSinceStartup * 1000f);
                seed = seed * 1664525u + 1013904223u;
                return seed == 0u ? 1u : seed;
            }
        }

        /// <summary>
        /// Returns the generator state that InitState(seed) produces, without disturbing Unity's
        /// global Random for other code. Seeds above int.MaxValue are reinterpreted as negative
        /// ints by the unchecked cast rather than throwing.
        /// </summary>
        internal static Random.State Create(uint seed)
        {
            Random.State saved = Random.state;
            try
            {
                Random.InitState(unchecked((int)seed));
                return Random.state;
            }
            finally
            {
                // Runs even if InitState throws, so the caller's random sequence always continues
                // where it left off.
                Random.state = saved;
            }
        }
    }

    /// <summary>
    /// Keeps the last eight (simulation time, sample time) pairs in a ring buffer and derives a
    /// smoothed ratio of simulation seconds per sample second. The ratio is clamped to 0.1–1.5.
    /// </summary>
    internal sealed class MobBridgeRateTracker
    {
        const int Capacity = 8;
        int count, next;
        float estimate;
        readonly float[] simulation = new float[Capacity];
        readonly float[] sample = new float[Capacity];
        internal MobBridgeRateTracker(float initial = 1f)
        { estimate = MobBridgeTimeline.Finite(initial) ? Math.Max(.1f, Math.Min(1.5f, initial)) : 1f; }
        internal float Estimate { get { return estimate; } }
        internal int Count { get { return count; } }
        /// <summary>
        /// Projects simulation time forward by the real time elapsed since the sample, scaled by
        /// the estimate and capped at limit. For example, time 2, elapsed 0.5 and estimate 1.2 give
        /// 2.6, and a limit of 2.5 returns 2.5. Invalid input, or a now earlier than sampledAt,
        /// yields 0.
        /// </summary>
        internal float Frontier(float simulationTime, double sampledAt, double now, float limit)
        {
            if (!MobBridgeTimeline.Finite(simulationTime) ||
                !MobBridgeTimeline.Finite(sampledAt) ||
                !MobBridgeTimeline.Finite(now) ||
                !MobBridgeTimeline.Finite(limit) ||
                now < sampledAt || limit < 0f) return 0f;
            float elapsed = (float)Math.Max(0, now - sampledAt);
            return Math.Min(limit, simulationTime + elapsed * estimate);
        }
        /// <summary>
        /// Returns false and stores nothing when sample time fails to advance by more than 1e-5 or
        /// simulation time goes backwards. A true result means the pair was stored, even when the
        /// estimate was left unchanged.
        /// </summary>
        internal bool Observe(float simulationTime, float sampleTime)
        {
            if (!MobBridgeTimeline.Finite(simulationTime) ||
                !MobBridgeTimeline.Finite(sampleTime) ||
                simulationTime < 0f || sampleTime < 0f) return false;
            if (count > 0)
            {
                // The newest entry is the slot just behind next, wrapping from slot 0 to slot 7.
                int latest = (next + Capacity - 1) % Capacity;
                if (sampleTime <= sample[latest] + .00001f ||
                    simulationTime < simulation[latest] - .00001f)
                    return false;
            }
            simulation[next] = simulationTime;
            sample[next] = sampleTime;
            next = (next + 1) % Capacity;
            if (count < Capacity) count++;
            if (count < 2) return true;
            // This is the oldest retained entry: slot 0 until the buffer fills, then the slot next
            // is about to overwrite.
            int first = (next + Capacity - count) % Capacity;
            int last = (next + Capacity - 1) % Capacity;
            float dt = sample[last] - sample[first];
            // Spans under 40 ms keep the sample but skip the update, because dividing by a tiny
            // interval would make the slope noisy.
            if (dt < .04f) return true;
            float current = (simulation[last] - simulation[first]) / dt;
            // The pair is already stored at this point, so a false here only means the estimate
            // was not updated.
            if (!MobBridgeTimeline.Finite(current)) return false;
            current = Math.Max(.1f, Math.Min(1.5f, current));
            // Moves 35% of the way toward the clamped slope, so an estimate of 1 with a slope of
            // 1.4 becomes 1.14.
            estimate += (current - estimate) * .35f;
            return true;
        }
    }

    /// <summary>
    /// Records poses in strictly increasing time order until Close, and serves interpolated poses
    /// and velocities from them. The input deadline is set by the wall-clock window passed to the
    /// constructor.
    /// </summary>
    internal sealed class MobBridgeRecording
    {
        struct Pose
        {
            internal float Time;
            internal Vector3 Position;
            internal Quaternion Rotation;
        }
        readonly double started;
        readonly float window;
        readonly float rate;
        readonly List<Pose> poses = new List<Pose>();
        internal bool Closed { get; private set; }
        internal float End { get; private set; }
        internal double Deadline { get { return started + window; } }
        internal bool AcceptsInput(double now) { return !Closed && now <= Deadline; }
        /// <summary>
        /// Converts elapsed wall time, clamped to 0..window, into simulation time. With window 2
        /// and rate 0.8, an elapsed time of 3 gives 1.6.
        /// </summary>
        internal float Horizon(double now)
        { return rate * (float)Math.Max(0, Math.Min(window, now - started)); }
        internal MobBridgeRecording(double now, float seconds, float simulationRate)
        {
            // Rejects non-finite values and non-positive windows or rates, so Deadline and Horizon
            // are always finite.
            if (!MobBridgeTimeline.Finite(now) || !MobBridgeTimeline.Finite(seconds) ||
                seconds <= 0f || !MobBridgeTimeline.Finite(simulationRate) || simulationRate <= 0f)
                throw new ArgumentException("Invalid native recording window.");
            started = now;
            window = seconds;
            rate = simulationRate;
        }
        internal void Add(float time, Vector3 position, Quaternion rotation)
        {
            if (Closed) throw new InvalidOperationException("Native recording is read-only.");
            // The first pose may have any finite non-negative time, and each later pose must be
            // strictly later than End. That guarantees the time differences Velocity divides by
            // are positive.
            if (time < 0f || !MobBridgeTimeline.Finite(time) ||
                (poses.Count > 0 && time <= End))
                throw new InvalidOperationException("Native recording time must increase.");
            poses.Add(new Pose { Time = time, Position = position, Rotation = rotation });
            End = time;
        }
        internal void Close() { Closed = true; }
        /// <summary>
        /// Finite difference between the two poses that bracket time. The search keeps low and high
        /// adjacent, with poses[low].Time below time wherever possible. Fewer than two poses, or a
        /// time outside 0..End, gives zero.
        /// </summary>
        internal Vector3 Velocity(float time)
        {
            if (poses.Count < 2 || time < 0f || time > End) return Vector3.zero;
            int low = 0, high = poses.Count - 1;
            while (high - low > 1)
            {
                int middle = (low + high) / 2;
                if (poses[middle].Time < time) low = middle;
                else high = middle;
            }
            Pose a = poses[low], b = poses[high];
            return (b.Position - a.Position) / (b.Time - a.Time);
        }
        /// <summary>
        /// Interpolates position linearly and rotation by slerp between the bracketing poses. With
        /// poses at 1 and 2, time 1.25 gives a weight of 0.25. Times at or before the first pose
        /// return that pose, times past End clamp to the last pose, and an empty recording yields
        /// the origin with the identity rotation.
        /// </summary>
        internal void Sample(float time, out Vector3 position, out Quaternion rotation)
        {
            if (poses.Count == 0)
            {
                position = Vector3.zero;
                rotation = Quaternion.identity;
                return;
            }
            int low = 0, high = poses.Count - 1;
            // Forces a and b to be the first pose, which also covers a recording that holds a
            // single pose.
            if (time <= poses[0].Time) high = 0;
            else while (high - low > 1)
            {
                int middle = (low + high) / 2;
                if (poses[middle].Time < time) low = middle;
                else high = middle;
            }
            Pose a = poses[low], b = poses[high];
            // Equal times only occur when a and b are the same pose, so the weight is 0 and no
            // division by zero happens.
            float range = b.Time <= a.Time ? 0f
                : Math.Max(0f, Math.Min(1f, (time - a.Time) /
                    (b.Time - a.Time)));
            position = a.Position * (1f - range) + b.Position * range;
            rotation = Quaternion.Slerp(a.Rotation, b.Rotation, range);
        }
    }

    /// <summary>
    /// Immutable capture of everything a simulation needs to start from the actor's current state.
    /// </summary>
    internal sealed class MobBridgeSeed
    {
        internal readonly NativeMobPreviewAudit.ShadowSnapshot<MonsterAI> Ai;
        internal readonly NativeMobPreviewAudit.ShadowSnapshot<Humanoid> Controls;
        internal readonly Random.State RandomState;
        internal readonly ZDOID Target;
        internal readonly uint Seed;
        internal readonly double CapturedAt;
        internal readonly float GameTime;
        internal readonly NativeMobPreviewAudit.MobBridgeWeaponState Weapons;
        internal readonly bool InAttack;
        internal MobBridgeSeed(NativeMobPreviewAudit.NativeSteeringPlan plan,
            MonsterAI ai, Humanoid actor, Character target, uint seed, double now)
        {
            // Unity's bool operator also treats destroyed objects as missing here.
            if (plan == null || !ai || !actor || !target)
                throw new ArgumentNullException("bridge seed");
            if (!MobBridgeTimeline.Finite(now))
                throw new ArgumentException("Invalid seed clock.");
            Ai = NativeMobPreviewAudit.ShadowSnapshot<MonsterAI>.Create(
                ai, plan.AiFields, 256);
            Controls = NativeMobPreviewAudit.ShadowSnapshot<Humanoid>.Create(
                actor, plan.ControlFields, 0);
            RandomState = MobBridgeRandom.Create(seed);
            Target = target.GetZDOID();
            Seed = seed == 0u ? 1u : seed;
            CapturedAt = now;
            // Time.time at capture is later added to the simulation clock to build the native time
            // the AI sees.
            GameTime = Time.time;
            Weapons = new NativeMobPreviewAudit.MobBridgeWeaponState(actor);
            InAttack = actor.InAttack();
        }
    }

    /// <summary>
    /// Runs the mob's MonsterAI plan inside a ShadowTransaction, feeding it shadow position, target
    /// and attack state instead of live values. The result is returned as steering frames.
    /// </summary>
    internal sealed class MobBridgeSimulation
    {
        readonly NativeMobPreviewAudit.NativeSteeringPlan plan;
        readonly NativeMobPreviewAudit.SteeringContext context;
        readonly NativeMobPreviewAudit.ShadowTransaction<MonsterAI, Humanoid,
            Random.State> transaction;
        readonly Func<Character, Vector3> move;
        readonly Func<Character, Vector3> look;
        readonly Func<Character, Quaternion> yaw;
        readonly Func<Character, bool> run;
        readonly float gameTime;
        readonly int thread;
        readonly MobStatusState.Shadow status;
        bool nativeInvoked;
        Vector3 targetLead, targetVelocity;
        Quaternion targetRotation;
        bool targetSeeded;
        double previousDecisionTime;
        float physicalElapsed;
        internal bool Alerted { get; private set; }
        internal bool AttackRequested { get { return context.AttackHeld; } }
        internal long DecisionTick { get { return transaction.Calls; } }
        internal string AttackName { get { return context.AttackName; } }
        internal Attack VisualAttack { get { return context.VisualAttack; } }
        internal string AttackTrigger { get { return context.AttackTrigger; } }
        internal int WeaponState
        {
            get
            {
                return context.Weapons.Current == null ? 0
                    : (int)context.Weapons.Current.m_shared.m_animationState;
            }
        }
        internal MobBridgeSimulation(NativeMobPreviewAudit.NativeSteeringPlan plan,
            MonsterAI ai, Character target, MobBridgeSeed seed,
            MobStatusState.Shadow status, double now, float simulationSeconds)
        {
            if (plan == null || seed == null || !ai || !target)
                throw new NotSupportedException("MonsterAI with a live Character target required.");
            Humanoid actor = ai.GetComponent<Humanoid>();
            ZNetView view = ai.GetComponent<ZNetView>();
            // Only actors whose exact type is Humanoid are accepted; subclasses are rejected.
            // Actors that are dead, tamed, bosses, riding, attached or captured mid-attack are
            // rejected as well.
            if (!actor || !view || !view.IsValid() || actor.GetType() != typeof(Humanoid) ||
                actor.IsDead() || actor.IsTamed() || actor.IsBoss() || actor.IsRiding() ||
                actor.IsAttached() || seed.InAttack)
                throw new NotSupportedException("Actor state not suitable for bridge simulation.");
            this.plan = plan;
            this.status = status;
            gameTime = seed.GameTime;
            // TryStep compares against this thread and refuses calls from any other.
            thread = Thread.CurrentThread.ManagedThreadId;
            context = new NativeMobPreviewAudit.SteeringContext(plan, ai, actor, target, view, seed.Weapons);
            context.ShadowInAttack = seed.InAttack;
            context.VisualAttacks = true;
            context.ShadowFlying = actor.IsFlying();
            // Private Character fields are read through Harmony's AccessTools so Output can copy
            // the AI's steering after each step.
            move = NativeMobPreviewAudit.FieldAccess.Reader<Character, Vector3>(
                AccessTools.Field(typeof(Character), "m_moveDir"));
            look = NativeMobPreviewAudit.FieldAccess.Reader<Character, Vector3>(
                AccessTools.Field(typeof(Character), "m_lookDir"));
            yaw = NativeMobPreviewAudit.FieldAccess.Reader<Character, Quaternion>(
                AccessTools.Field(typeof(Character), "m_lookYaw"));
            run = NativeMobPreviewAudit.FieldAccess.Reader<Character, bool>(
                AccessTools.Field(typeof(Character), "m_run"));
            NativeMobPreviewAudit.SandboxScope scope =
                new NativeMobPreviewAudit.SandboxScope(ai, actor, view, actor.GetZAnim());
            // The value passed on is clamped to at least 0.06 seconds.
            NativeMobPreviewAudit.NativeCadence cadence =
                new NativeMobPreviewAudit.NativeCadence(now,
                Math.Max(0.06f, simulationSeconds), true);
            // Gives the transaction access to Unity's global random state, plus the seeded state
            // it should start from, along with the three callbacks that are defined below.
            transaction = new NativeMobPreviewAudit.ShadowTransaction<MonsterAI,
                Humanoid, Random.State>(seed.Ai, seed.Controls, scope, cadence,
                () => Random.state, value => Random.state = value,
                Ownership, Step, Output, seed.RandomState);
        }
        internal NativeMobPreviewAudit.StepResult TryStep(double now,
            float realStartOffset, Vector3 position, Quaternion rotation,
            Vector3 velocity, bool swimming)
        {
            // Also refuses to run while any steering context is already installed, because Step
            // installs one and nested steps would share it.
            if (thread != Thread.CurrentThread.ManagedThreadId)
                return new NativeMobPreviewAudit.StepResult
                    { Status = NativeMobPreviewAudit.StepStatus.WrongThread };
            if (NativeMobPreviewAudit.NativeSteeringAdapters.Current != null)
                return new NativeMobPreviewAudit.StepResult
                    { Status = NativeMobPreviewAudit.StepStatus.NestedScope };
            // Cleared on every call, so AttackRequested reflects only what this step held.
            context.AttackHeld = false;
            context.NativeTime = gameTime + (float)now;
            // Elapsed time since the previous call, never negative. The first call measures from
            // zero.
            physicalElapsed = (float)Math.Max(0d, now - previousDecisionTime);
            previousDecisionTime = now;
            context.ShadowPosition = position;
            context.ShadowRotation = rotation;
            context.ShadowVelocity = velocity;
            context.ShadowSwimming = swimming;
            // The transaction may not call Step, so this flag reports whether the plan actually
            // ran during this call.
            nativeInvoked = false;
            NativeMobPreviewAudit.StepResult result = transaction.TryStep(now);
            result.NativeRan = nativeInvoked;
            return result;
        }
        /// <summary>
        /// Non-finite inputs are replaced with zero or identity. After the first call, Step stops
        /// reading the live target and uses these values instead.
        /// </summary>
        internal void SetTargetInput(Vector3 lead, Vector3 velocity,
            Quaternion rotation)
        {
            targetLead = Finite(lead) ? lead : Vector3.zero;
            targetVelocity = Finite(velocity) ? velocity : Vector3.zero;
            targetRotation = IsFinite(rotation) ? rotation : Quaternion.identity;
            targetSeeded = true;
        }
        /// <summary>
        /// Overwrites the shadow attack and movement flags that the next Step reads. attackAge is
        /// used when attack visuals are on.
        /// </summary>
        internal void SetAttackState(bool inAttack, bool pending, bool canMove,
            bool stagger, bool flying, float attackAge)
        {
            context.ShadowInAttack = inAttack;
            context.ShadowAttackPending = pending;
            context.ShadowCanMove = canMove;
            context.ShadowStagger = stagger;
            context.ShadowFlying = flying;
            context.PhysicalAttackAge = attackAge;
        }
        /// <summary>
        /// An invalid view or ZDO yields a stamp with owner 0 and revision uint.MaxValue, instead
        /// of throwing.
        /// </summary>
        NativeMobPreviewAudit.OwnerStamp Ownership()
        {
            ZDO zdo = context.View && context.View.IsValid() ? context.View.GetZDO() : null;
            return zdo == null || !zdo.IsValid()
                ? new NativeMobPreviewAudit.OwnerStamp(0L, uint.MaxValue)
                : new NativeMobPreviewAudit.OwnerStamp(zdo.GetOwner(), zdo.OwnerRevision);
        }
        /// <summary>
        /// Installs the context as the current adapter for the duration of the plan step. The
        /// finally block always clears it and exits the status shadow, including when the step
        /// throws.
        /// </summary>
        bool Step(float dt)
        {
            NativeMobPreviewAudit.NativeSteeringAdapters.Current = context;
            bool statusActive = status != null;
            try
            {
                if (statusActive) status.Enter();
                // With visual attacks on, as the constructor sets them, age comes from the
                // physical age given to SetAttackState. Otherwise it advances by the wall time
                // since the previous step.
                if (context.VisualAttacks)
                    context.SetAttackAge(context.PhysicalAttackAge);
                else
                    context.AdvanceAttackAge(physicalElapsed);
                Character target = context.Target;
                // A missing or dead target, or an actor that is dead, riding or attached, ends the
                // step before the plan runs, so NativeRan stays false.
                if (!target || target.IsDead() ||
                    context.Actor.IsDead() || context.Actor.IsRiding() ||
                    context.Actor.IsAttached()) return false;
                context.TargetVelocity = targetSeeded ? targetVelocity : target.GetVelocity();
                if (!Finite(context.TargetVelocity)) context.TargetVelocity = Vector3.zero;
                context.TargetLead = targetSeeded ? targetLead : Vector3.zero;
                context.TargetRotation = targetSeeded
                    ? targetRotation : target.transform.rotation;
                context.TargetTransformSeeded = targetSeeded;
                context.TargetVelocitySeeded = targetSeeded;
                nativeInvoked = true;
                return plan.Step(context.Ai, dt);
            }
            catch (NativeMobPreviewAudit.PreviewAction)
            {
                NativeMobPreviewAudit.SandboxScope.BlockOwnAction(
                    context.Ai, NativeMobPreviewAudit.PreviewSignal.UnsupportedActionRequested);
                return false;
            }
            finally
            {
                if (statusActive) status.Exit();
                NativeMobPreviewAudit.NativeSteeringAdapters.Current = null;
            }
        }
        /// <summary>
        /// Runs after the step and copies the AI's resulting steering fields. It also refreshes
        /// Alerted.
        /// </summary>
        NativeMobPreviewAudit.SteeringFrame Output()
        {
            Alerted = context.Ai.IsAlerted();
            NativeMobPreviewAudit.SteeringFrame frame = new NativeMobPreviewAudit.SteeringFrame
            {
                MoveDirection = move(context.Actor), Run = run(context.Actor),
                Walk = context.Actor.GetWalk(), Flying = context.ShadowFlying,
                LookDirection = look(context.Actor), LookYaw = yaw(context.Actor)
            };
            // Attack holding is folded into the frame only when attack visuals are off.
            if (context.AttackHeld && !context.VisualAttacks) NativeMobPreviewAudit.NativeSteeringPolicy.HoldAttack(ref frame);
            return frame;
        }
        static bool Finite(Vector3 value)
        { return MobBridgeTimeline.Finite(value.x) && MobBridgeTimeline.Finite(value.y) && MobBridgeTimeline.Finite(value.z); }
        static bool IsFinite(Quaternion value)
        { return MobBridgeTimeline.Finite(value.x) && MobBridgeTimeline.Finite(value.y) && MobBridgeTimeline.Finite(value.z) && MobBridgeTimeline.Finite(value.w); }
    }

    /// <summary>
    /// While alive, it forces per-render matrix recalculation on every skinned renderer under the
    /// visual, including inactive ones. Dispose restores only the renderers it changed, and Changed
    /// counts them.
    /// </summary>
    internal sealed class MobBridgeSkin : IDisposable
    {
        sealed class Entry
        {
            internal SkinnedMeshRenderer Renderer;
            internal bool Original;
        }
        bool disposed;
        readonly List<Entry> entries = new List<Entry>();
        internal int Count { get { return entries.Count; } }
        internal int Changed { get; private set; }
        internal MobBridgeSkin(GameObject visual)
        {
            try
            {
                foreach (SkinnedMeshRenderer renderer in
                    visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    bool original = renderer.forceMatrixRecalculationPerRender;
                    entries.Add(new Entry { Renderer = renderer, Original = original });
                    if (original) continue;
                    renderer.forceMatrixRecalculationPerRender = true;
                    Changed++;
                }
            }
            catch
            {
                Dispose();
                throw;
            }
        }
        public void Dispose()
        {
            // Repeated calls do nothing, so disposing more than once cannot flip flags a second
            // time.
            if (disposed) return;
            disposed = true;
            foreach (Entry entry in entries)
                if (entry.Renderer && !entry.Original)
                    entry.Renderer.forceMatrixRecalculationPerRender = false;
            entries.Clear();
        }
    }
}
