/*
 * Runs one isolated step of an existing AI against shadow copies of its state, so a preview can
 * read steering output without keeping any change on the real object. ShadowTransaction.TryStep
 * saves the real fields and random state, installs the shadow copies, enters a thread-static
 * SandboxScope and calls the step callback. A finally block then puts the real state back and
 * exits the scope. While a scope is active on the current thread, the static Block* and
 * TryViewOwner helpers let other code see it and record what was blocked as PreviewSignal flags.
 * NativeCadence limits how often and for how long steps are produced, and ActorBudget caps how
 * many distinct actors are held at once.
 */
using System;
using System.Threading;
using UnityEngine;

namespace NativeMobPreviewAudit
{
    /// <summary>
    /// Equality needs both the owner and the revision to match, so TryStep treats a changed
    /// revision with the same owner as an owner change.
    /// </summary>
    internal struct OwnerStamp : IEquatable<OwnerStamp>
    {
        internal long Owner;
        internal uint Revision;
        internal OwnerStamp(long owner, uint revision) { Owner = owner; Revision = revision; }
        public bool Equals(OwnerStamp other) { return Owner == other.Owner && Revision == other.Revision; }
    }

    internal sealed class SandboxScope
    {
        /// <summary>
        /// Each thread has its own slot, so at most one scope is current per thread, and scopes on
        /// different threads never see each other.
        /// </summary>
        [ThreadStatic] private static SandboxScope current;
        private readonly object actor;
        private readonly object character;
        private readonly object view;
        private readonly object animator;
        /// <summary>
        /// Recorded at construction, so OnThread and Enter only succeed on the thread that created
        /// the scope.
        /// </summary>
        private readonly int unityThread;
        /// <summary>
        /// Cleared by a successful Enter and only ever OR-ed afterwards, so it holds every flag
        /// raised since this scope was last entered.
        /// </summary>
        internal PreviewSignal Signals;

        internal SandboxScope(object ai, object body, object netView, object animation)
        {
            // The animation object may be null; the other three identities are required.
            if (ai == null || body == null || netView == null) throw new ArgumentNullException("scope identity");
            actor = ai; character = body; view = netView; animator = animation;
            unityThread = Thread.CurrentThread.ManagedThreadId;
        }

        internal static bool Active { get { return current != null; } }
        internal bool OnThread { get { return unityThread == Thread.CurrentThread.ManagedThreadId; } }

        /// <summary>
        /// Fails without side effects when called from another thread or when any scope on this
        /// thread is already current, including this one, so scopes cannot nest.
        /// </summary>
        internal bool Enter()
        {
            if (!OnThread || current != null) return false;
            Signals = PreviewSignal.None;
            current = this;
            return true;
        }

        /// <summary>
        /// Clears the thread's slot only when this scope holds it, so calling Exit on a scope that
        /// never entered leaves another active scope in place.
        /// </summary>
        internal void Exit() { if (ReferenceEquals(current, this)) current = null; }

        /// <summary>
        /// Returns false, leaving result untouched, unless a scope is active and netView is its own
        /// view; then it sets result to true and returns true.
        /// </summary>
        internal static bool TryViewOwner(object netView, ref bool result)
        {
            if (current == null || !ReferenceEquals(current.view, netView)) return false;
            result = true;
            return true;
        }

        /// <summary>
        /// Matches the instance by reference against all four stored identities; only on a match
        /// does it add the signal and return true.
        /// </summary>
        internal static bool BlockOwnAction(object instance, PreviewSignal signal)
        {
            SandboxScope scope = current;
            if (scope == null || (!ReferenceEquals(scope.actor, instance) &&
                !ReferenceEquals(scope.character, instance) && !ReferenceEquals(scope.view, instance) &&
                !ReferenceEquals(scope.animator, instance))) return false;
            scope.Signals |= signal;
            return true;
        }

        /// <summary>
        /// Any call made while a scope is active counts, whatever object is involved. Because it
        /// also sets UnsupportedActionRequested, TryStep stops the transaction with
        /// ActionRequested.
        /// </summary>
        internal static bool BlockNetworkWrite()
        {
            if (current == null) return false;
            current.Signals |= PreviewSignal.UnsupportedActionRequested | PreviewSignal.NetworkWriteAttempted;
            return true;
        }

        /// <summary>
        /// Sets only ExternalNotificationSuppressed, which TryStep passes on in the result but does
        /// not treat as a reason to stop.
        /// </summary>
        internal static bool BlockTargetNotification()
        {
            if (current == null) return false;
            current.Signals |= PreviewSignal.ExternalNotificationSuppressed;
            return true;
        }
    }

    internal sealed class NativeCadence
    {
        /// <summary>
        /// The step length handed to every callback; Take also spaces due times by the same 0.05.
        /// </summary>
        internal const float Delta = 0.05f;
        private readonly double started;
        private readonly double lifetime;
        private readonly bool continuous;
        private double next;
        private double previous;

        /// <summary>
        /// maxLifetime is validated even in continuous mode, although there the lifetime becomes
        /// infinite and the cadence never expires.
        /// </summary>
        internal NativeCadence(double now, double maxLifetime, bool continuous = false)
        {
            if (!Finite(now) || maxLifetime <= 0d || !Finite(maxLifetime))
                throw new ArgumentOutOfRangeException("cadence");
            this.continuous = continuous;
            started = previous = next = now;
            lifetime = continuous ? double.PositiveInfinity : maxLifetime;
        }

        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        /// <summary>
        /// Example with start 0 and lifetime 2: Take(0) gives Produced and sets next to 0.05;
        /// Take(0.03) gives NotDue; Take(0.06) gives Produced and sets next to 0.11; Take(2.0)
        /// gives Expired. A time earlier than the last accepted one gives InvalidTime and does not
        /// move previous. A NotDue or Expired call still advances previous. In continuous mode
        /// every valid call is Produced.
        /// </summary>
        internal StepStatus Take(double now)
        {
            if (!Finite(now) || now < previous) return StepStatus.InvalidTime;
            previous = now;
            if (now - started >= lifetime) return StepStatus.Expired;
            if (!continuous && now < next) return StepStatus.NotDue;
            next = now + 0.05;
            return StepStatus.Produced;
        }
    }

    internal sealed class ActorBudget
    {
        /// <summary>
        /// Fixed-size slot array in which null marks a free slot.
        /// </summary>
        private readonly object[] actors;
        internal ActorBudget(int maxActors)
        {
            if (maxActors < 1) throw new ArgumentOutOfRangeException("maxActors");
            actors = new object[maxActors];
        }

        /// <summary>
        /// Scans the whole array before inserting, so an actor already held is refused even if a
        /// free slot comes earlier. It also refuses null and a full array, and fills the last free
        /// slot it found.
        /// </summary>
        internal bool Acquire(object actor)
        {
            if (actor == null) return false;
            int empty = -1;
            for (int i = 0; i < actors.Length; i++)
            {
                if (ReferenceEquals(actors[i], actor)) return false;
                if (actors[i] == null) empty = i;
            }
            if (empty < 0) return false;
            actors[empty] = actor;
            return true;
        }

        /// <summary>
        /// Clears every slot holding the actor; an actor that is not held leaves the array
        /// unchanged.
        /// </summary>
        internal void Release(object actor)
        {
            for (int i = 0; i < actors.Length; i++) if (ReferenceEquals(actors[i], actor)) actors[i] = null;
        }
    }

    internal sealed class ShadowTransaction<A, C, R> where A : class where C : class
    {
        private readonly ShadowSnapshot<A> ai;
        private readonly ShadowSnapshot<C> controls;
        private readonly SandboxScope scope;
        private readonly NativeCadence cadence;
        private readonly Func<R> readRandom;
        private readonly Action<R> writeRandom;
        private readonly Func<OwnerStamp> owner;
        private readonly Func<float, bool> step;
        private readonly Func<SteeringFrame> output;
        /// <summary>
        /// Read once at construction; every owner check in TryStep compares against this value.
        /// </summary>
        private readonly OwnerStamp expectedOwner;
        /// <summary>
        /// The random state the step sees. It is read back after each produced step and carried
        /// into the next one, so shadow randomness advances on its own while the real value is
        /// always restored.
        /// </summary>
        private R shadowRandom;
        /// <summary>
        /// Once set it stays set: every later TryStep returns Stopped.
        /// </summary>
        private bool stopped;

        internal int Calls { get; private set; }

        /// <summary>
        /// This overload seeds the shadow random from the current real random state; the next one
        /// uses the given initialRandom instead.
        /// </summary>
        internal ShadowTransaction(ShadowSnapshot<A> state, ShadowSnapshot<C> inputs, SandboxScope activeScope,
            NativeCadence clock, Func<R> getRandom, Action<R> setRandom, Func<OwnerStamp> getOwner,
            Func<float, bool> isolatedStep, Func<SteeringFrame> readOutput) : this(state, inputs, activeScope,
            clock, getRandom, setRandom, getOwner, isolatedStep, readOutput, default(R), false) { }

        internal ShadowTransaction(ShadowSnapshot<A> state, ShadowSnapshot<C> inputs, SandboxScope activeScope,
            NativeCadence clock, Func<R> getRandom, Action<R> setRandom, Func<OwnerStamp> getOwner,
            Func<float, bool> isolatedStep, Func<SteeringFrame> readOutput, R initialRandom) : this(state, inputs,
            activeScope, clock, getRandom, setRandom, getOwner, isolatedStep, readOutput, initialRandom, true) { }

        private ShadowTransaction(ShadowSnapshot<A> state, ShadowSnapshot<C> inputs, SandboxScope activeScope,
            NativeCadence clock, Func<R> getRandom, Action<R> setRandom, Func<OwnerStamp> getOwner,
            Func<float, bool> isolatedStep, Func<SteeringFrame> readOutput, R initialRandom, bool useInitialRandom)
        {
            if (state == null || inputs == null || activeScope == null || clock == null || getRandom == null ||
                setRandom == null || getOwner == null || isolatedStep == null || readOutput == null)
                throw new ArgumentNullException("transaction input");
            ai = state; controls = inputs; scope = activeScope; cadence = clock;
            readRandom = getRandom; writeRandom = setRandom; owner = getOwner; step = isolatedStep;
            // Calls getOwner during construction, so an exception from it surfaces here rather
            // than in TryStep.
            output = readOutput; expectedOwner = owner();
            shadowRandom = useInitialRandom ? initialRandom : readRandom();
        }

        internal StepResult TryStep(double now)
        {
            StepResult result = new StepResult();
            if (stopped) { result.Status = StepStatus.Stopped; return result; }
            if (!scope.OnThread) { result.Status = StepStatus.WrongThread; return result; }
            if (SandboxScope.Active) { result.Status = StepStatus.NestedScope; return result; }
            R realRandom = default(R);
            bool randomRead = false, entered = false;
            try
            {
                // Owner is checked before the cadence, so an owner change stops the transaction
                // even on a call that would not be due.
                if (!owner().Equals(expectedOwner)) { stopped = true; result.Status = StepStatus.OwnerChanged; return result; }
                result.Status = cadence.Take(now);
                if (result.Status != StepStatus.Produced)
                {
                    // NotDue leaves the transaction usable; Expired and InvalidTime stop it for
                    // good.
                    if (result.Status == StepStatus.Expired || result.Status == StepStatus.InvalidTime) stopped = true;
                    return result;
                }
                // Real state is saved before anything is installed, so the finally block has
                // values to put back. randomRead makes sure only a value actually read is written
                // back.
                ai.CaptureReal(); controls.CaptureReal(); realRandom = readRandom(); randomRead = true;
                // Returning here still runs the finally block, which restores the real random
                // value. Neither snapshot is installed yet, so their RestoreReal calls do nothing.
                if (!scope.Enter()) { result.Status = StepStatus.NestedScope; return result; }
                entered = true;
                ai.InstallShadow(); controls.InstallShadow(); writeRandom(shadowRandom);
                // Checked again with the shadow state in place; a mismatch stops the transaction
                // without running the step.
                if (!owner().Equals(expectedOwner)) { stopped = true; result.Status = StepStatus.OwnerChanged; }
                else
                {
                    // Counts every callback invocation, including ones whose result then stops the
                    // transaction.
                    ++Calls; result.CallbackRan = true;
                    bool completed = step(NativeCadence.Delta);
                    result.Signals = scope.Signals;
                    // After the step, an owner change, a false return, AttackRequested or
                    // UnsupportedActionRequested stops the transaction. Only a clean step reads
                    // the frame and saves the shadow fields and random state, so state from a
                    // rejected step is discarded.
                    if (!owner().Equals(expectedOwner)) { stopped = true; result.Status = StepStatus.OwnerChanged; }
                    else if (!completed || (result.Signals & (PreviewSignal.AttackRequested |
                        PreviewSignal.UnsupportedActionRequested)) != 0) { stopped = true; result.Status = StepStatus.ActionRequested; }
                    else { result.Frame = output(); result.Frame.NativeTime = now; ai.CaptureShadow(); controls.CaptureShadow(); shadowRandom = readRandom(); }
                }
            }
            catch (Exception error) { stopped = true; result.Status = StepStatus.ExceptionThrown; result.Error = error; }
            finally
            {
                // Restores the random state, then the controls, then the AI, each in its own try
                // so one failure does not skip the rest. The first error is kept. The scope is
                // still entered during the restores, and Signals is read again just before Exit so
                // flags raised while restoring are included.
                try { if (randomRead) writeRandom(realRandom); } catch (Exception restoreError) { stopped = true; result.Status = StepStatus.ExceptionThrown; if (result.Error == null) result.Error = restoreError; }
                try { controls.RestoreReal(); } catch (Exception restoreError) { stopped = true; result.Status = StepStatus.ExceptionThrown; if (result.Error == null) result.Error = restoreError; }
                try { ai.RestoreReal(); } catch (Exception restoreError) { stopped = true; result.Status = StepStatus.ExceptionThrown; if (result.Error == null) result.Error = restoreError; }
                if (entered) { result.Signals = scope.Signals; scope.Exit(); }
            }
            // A final owner check after the real state is back; it only runs for results that are
            // still Produced.
            if (result.Status == StepStatus.Produced)
            {
                try { if (!owner().Equals(expectedOwner)) { stopped = true; result.Status = StepStatus.OwnerChanged; } }
                catch (Exception error) { stopped = true; result.Status = StepStatus.ExceptionThrown; result.Error = error; }
            }
            // Any result that is not produced carries an empty frame, never partial output.
            if (!result.Produced) result.Frame = new SteeringFrame();
            return result;
        }
    }
}
