/*
 * Steps a humanoid's own private motion code against a hidden physics copy, so its movement can be
 * run ahead without moving the real character. The constructor builds an inactive root with a
 * cloned rigidbody, collider, eye and preview animation. It saves the actor's real field values,
 * points the motion fields at the clones, stores those as the shadow state and puts the real
 * values back. Each Step swaps the shadow in, clears delegate fields, drives Character's update
 * methods through bound delegates, simulates the world and reads results. Nested finally blocks
 * then restore every real value. While a step runs, the thread-static current lets Harmony
 * prefixes fake ownership, block network writes, RPCs, damage and effects, and send animator calls
 * to the preview animation.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TooManyLags
{
    internal sealed class MobBridgeNativeActor : IDisposable
    {
        /// <summary>
        /// Shared empty array returned by the EffectList.Create prefix, so no effect objects are
        /// spawned while a step runs.
        /// </summary>
        private static readonly GameObject[] noEffects = new GameObject[0];
        /// <summary>
        /// DeclaredOnly makes each level of the base-type walk in StateFields and DelegateFields
        /// list only its own fields, so inherited fields are not added twice.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Unlike Flags, this includes inherited methods, so every overload found on the patched
        /// types is covered.
        /// </summary>
        private const BindingFlags HookFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Binds a private Character method taking a delta time to an open-instance delegate, so
        /// Step can call it on any actor without reflective invoke. If the method is missing or its
        /// signature differs, delegate creation throws and type initialisation fails.
        /// </summary>
        private static Action<Character, float> Bind(string name) { return (Action<Character, float>)Delegate.CreateDelegate(typeof(Action<Character, float>), AccessTools.Method(typeof(Character), name)); }
        private static readonly Action<Character, float> motion = Bind("UpdateMotion");
        private static readonly Action<Character, float> water = Bind("UpdateWater");
        private static readonly Action<Character, float> tilt = Bind("UpdateGroundTilt");
        private static readonly Action<Character, float> ground = Bind("UpdateGroundContact");
        private static readonly Action<Character, Collision> collision = (Action<Character, Collision>)Delegate.CreateDelegate(typeof(Action<Character, Collision>), AccessTools.Method(typeof(Character), "OnCollisionStay"));
        private static readonly Action<Character> depth = (Action<Character>)Delegate.CreateDelegate(typeof(Action<Character>), AccessTools.Method(typeof(Character), "CalculateLiquidDepth"));
        private static readonly Action<Character> layer = (Action<Character>)Delegate.CreateDelegate(typeof(Action<Character>), AccessTools.Method(typeof(Character), "UpdateLayer"));
        private static readonly Action<Character, float> lookTransition = Bind("UpdateLookTransition");
        /// <summary>
        /// Type.EmptyTypes selects the parameterless overload.
        /// </summary>
        private static readonly Func<Character, bool> swimDepth = (Func<Character, bool>)Delegate.CreateDelegate(typeof(Func<Character, bool>), AccessTools.Method(typeof(Character), "InLiquidSwimDepth", Type.EmptyTypes));
        /// <summary>
        /// Name-to-FieldInfo cache filled by Field; it has no locking.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> fields = new Dictionary<string, FieldInfo>();
        /// <summary>
        /// Looks up a Humanoid field through AccessTools, which also searches base types, and
        /// caches it. A missing field throws NotSupportedException, so a changed game layout fails
        /// as soon as the type initialises.
        /// </summary>
        private static FieldInfo Field(string name)
        {
            FieldInfo field;
            if (!fields.TryGetValue(name, out field))
            {
                field = AccessTools.Field(typeof(Humanoid), name);
                if (field == null) { throw new NotSupportedException("Missing native motion field: " + name); }
                fields.Add(name, field);
            }
            return field;
        }
        /// <summary>
        /// Typed accessors for private motion fields, built once and used on every step instead of
        /// FieldInfo.SetValue.
        /// </summary>
        private static readonly Action<Humanoid, bool> writeWalk = NativeMobPreviewAudit.FieldAccess.Writer<Humanoid, bool>(Field("m_walk"));
        private static readonly Action<Humanoid, bool> writeFlying = NativeMobPreviewAudit.FieldAccess.Writer<Humanoid, bool>(Field("m_flying"));
        private static readonly Action<Humanoid, Vector3> writeLook = NativeMobPreviewAudit.FieldAccess.Writer<Humanoid, Vector3>(Field("m_lookDir"));
        private static readonly Action<Humanoid, Quaternion> writeYaw = NativeMobPreviewAudit.FieldAccess.Writer<Humanoid, Quaternion>(Field("m_lookYaw"));
        /// <summary>
        /// Step resets this to -1 around its updates, and BeforeAnimHashes stamps it with
        /// MonoUpdaters.UpdateCount when it fills the hash cache from the preview animation.
        /// </summary>
        private static readonly Action<Humanoid, int> writeAnimFrame = NativeMobPreviewAudit.FieldAccess.Writer<Humanoid, int>(Field("m_cachedAnimHashFrame"));
        private static readonly Func<Humanoid, float> readHitTime = NativeMobPreviewAudit.FieldAccess.Reader<Humanoid, float>(Field("m_hitWorldTime"));
        private static readonly Action<Humanoid, float> writeHitTime = NativeMobPreviewAudit.FieldAccess.Writer<Humanoid, float>(Field("m_hitWorldTime"));
        private static readonly Func<Humanoid, float> readGroundTimer = NativeMobPreviewAudit.FieldAccess.Reader<Humanoid, float>(Field("m_groundForceTimer"));
        private static readonly Action<Humanoid, float> writeGroundTimer = NativeMobPreviewAudit.FieldAccess.Writer<Humanoid, float>(Field("m_groundForceTimer"));
        private static readonly Func<Humanoid, Vector3> readVelocity = NativeMobPreviewAudit.FieldAccess.Reader<Humanoid, Vector3>(Field("m_currentVel"));
        private static readonly Action<Humanoid, int> writeCurrentHash = NativeMobPreviewAudit.FieldAccess.Writer<Humanoid, int>(Field("m_cachedCurrentAnimHash"));
        private static readonly Action<Humanoid, int> writeNextHash = NativeMobPreviewAudit.FieldAccess.Writer<Humanoid, int>(Field("m_cachedNextAnimHash"));
        private static readonly Action<Humanoid, int> writeAnyHash = NativeMobPreviewAudit.FieldAccess.Writer<Humanoid, int>(Field("m_cachedNextOrCurrentAnimHash"));
        /// <summary>
        /// The Harmony instance while patches are applied; null when unpatched.
        /// </summary>
        private static Harmony hooks;
        /// <summary>
        /// Count of live actors, incremented in the constructor and decremented in Dispose; patches
        /// stay while it is above zero.
        /// </summary>
        private static int sessions;
        /// <summary>
        /// Set by PrepareSession to keep the patches applied even when no actor exists.
        /// </summary>
        private static bool sessionHooks;
        private static FieldInfo[] stateFields;
        private static FieldInfo[] delegateFields;
        /// <summary>
        /// The actor whose Step is running on this thread, or null. Every prefix compares against
        /// it, so patched methods behave normally outside a step and for other objects.
        /// </summary>
        [ThreadStatic] private static MobBridgeNativeActor current;

        /// <summary>
        /// Holds both the real and the shadow values of the StateFields for this actor; Step swaps
        /// between them.
        /// </summary>
        private readonly NativeMobPreviewAudit.ShadowSnapshot<Humanoid> state;
        private readonly MobBridgeNativeWorld world;
        private readonly GameObject root;
        private readonly Transform eye;
        /// <summary>
        /// The actor's real rigidbody; Step saves its pose and velocities and writes them back
        /// afterwards.
        /// </summary>
        private readonly Rigidbody originalBody;
        /// <summary>
        /// Collider.material returns an instanced copy in Unity, so this copy is kept and destroyed
        /// in Dispose.
        /// </summary>
        private readonly PhysicsMaterial material;
        private readonly ICallback[] callbacks;
        private readonly MobStatusState.Shadow status;
        private bool disposed;
        /// <summary>
        /// Last flight state a command asked for, so the takeoff or landing trigger fires only when
        /// a command changes it.
        /// </summary>
        private bool desiredFlight;
        internal readonly Humanoid Actor;
        internal readonly Rigidbody Body;
        internal readonly ZNetView View;
        private readonly ZSyncAnimation animation;
        internal readonly MobBridgeAnimation Animation;
        /// <summary>
        /// Results of the last Step, read from the shadow state before the real values return.
        /// </summary>
        internal bool Swimming;
        internal bool CanMove;
        internal bool Flying;
        internal bool Staggering;
        internal Vector3 ControlVelocity;

        /// <summary>
        /// Collects the writable instance fields from Humanoid up to, but not including,
        /// MonoBehaviour whose types are primitive, enum, string, Vector3, Quaternion or
        /// UnityEngine.Object references. These are the values the snapshot swaps. The result is
        /// computed once and cached.
        /// </summary>
        private static FieldInfo[] StateFields()
        {
            if (stateFields != null) { return stateFields; }
            List<FieldInfo> fields = new List<FieldInfo>();
            for (Type type = typeof(Humanoid); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(Flags))
                {
                    Type valueType = field.FieldType;
                    if (field.IsStatic || field.IsInitOnly) { continue; }
                    if (valueType.IsPrimitive || valueType.IsEnum || valueType == typeof(string) || valueType == typeof(Vector3) || valueType == typeof(Quaternion) || typeof(UnityEngine.Object).IsAssignableFrom(valueType)) { fields.Add(field); }
                }
            }
            return stateFields = fields.ToArray();
        }

        /// <summary>
        /// Let a caller build the field accessors and snapshot support for each state field before
        /// the first actor needs them.
        /// </summary>
        internal static FieldInfo[] WarmFields() { return StateFields(); }
        internal static void WarmField(FieldInfo field)
        {
            NativeMobPreviewAudit.FieldAccess.Prepare(typeof(Humanoid), field.FieldType, field);
            NativeMobPreviewAudit.ShadowSnapshot<Humanoid>.PrepareType(field.FieldType);
        }
        /// <summary>
        /// Collects every instance delegate-typed field in the same hierarchy range. None of these
        /// match StateFields' type filter, so they are handled separately as callbacks that are
        /// nulled during a step.
        /// </summary>
        private static FieldInfo[] DelegateFields()
        {
            if (delegateFields != null) { return delegateFields; }
            List<FieldInfo> fields = new List<FieldInfo>();
            for (Type type = typeof(Humanoid); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(Flags))
                {
                    if (!field.IsStatic && typeof(Delegate).IsAssignableFrom(field.FieldType)) { fields.Add(field); }
                }
            }
            return delegateFields = fields.ToArray();
        }
        /// <summary>
        /// Non-generic handle, so callbacks of different delegate types can share one array.
        /// </summary>
        private interface ICallback
        {
            void Capture();
            void Clear();
            void Restore();
        }
        /// <summary>
        /// Holds one delegate field of one actor. Capture saves the value, Clear writes null and
        /// Restore writes the saved value back.
        /// </summary>
        private sealed class Callback<V> : ICallback where V : class
        {
            private readonly Humanoid actor;
            private readonly Func<Humanoid, V> read;
            private readonly Action<Humanoid, V> write;
            private V saved;
            public Callback(Humanoid actor, FieldInfo field)
            {
                this.actor = actor;
                read = NativeMobPreviewAudit.FieldAccess.Reader<Humanoid, V>(field);
                write = NativeMobPreviewAudit.FieldAccess.Writer<Humanoid, V>(field);
            }
            public void Capture() { saved = read(actor); }
            public void Clear() { write(actor, null); }
            public void Restore() { write(actor, saved); }
        }
        /// <summary>
        /// Closes Callback&lt;&gt; over each field's exact delegate type and passes the actor and
        /// field to its constructor. For example, an Action&lt;float&gt; field yields a
        /// Callback&lt;Action&lt;float&gt;&gt;.
        /// </summary>
        private static ICallback[] CreateCallbacks(Humanoid actor)
        {
            FieldInfo[] fields = DelegateFields();
            ICallback[] callbacks = new ICallback[fields.Length];
            for (int i = 0; i < fields.Length; i++)
                callbacks[i] = (ICallback)Activator.CreateInstance(typeof(Callback<>).MakeGenericType(fields[i].FieldType), actor, fields[i]);
            return callbacks;
        }
        private void CaptureCallbacks() { foreach (ICallback callback in callbacks) callback.Capture(); }
        private void ClearCallbacks() { foreach (ICallback callback in callbacks) callback.Clear(); }
        private void RestoreCallbacks() { foreach (ICallback callback in callbacks) callback.Restore(); }

        /// <summary>
        /// EnsureHooks and the session increment come before the try, so the Dispose in the catch
        /// balances the count and may unpatch. If EnsureHooks itself throws, sessions is never
        /// incremented.
        /// </summary>
        internal MobBridgeNativeActor(Humanoid actor, Vector3 origin, Quaternion rotation, Vector3 velocity, float seconds, MobStatusState.Shadow status, MobBridgeCost cost)
        {
            EnsureHooks(); sessions++; Actor = actor; View = actor.GetComponent<ZNetView>();
            animation = actor.GetZAnim(); this.status = status;
            try
            {
                world = new MobBridgeNativeWorld(actor, origin, seconds, cost);
                // The root is created inactive and is activated only after the body, collider, eye
                // and contact relay are configured. AddRoot registers it with the private world.
                root = new GameObject("TooManyLags_NativeRecording"); root.SetActive(false); world.AddRoot(root);
                root.layer = actor.gameObject.layer; root.transform.SetPositionAndRotation(origin, rotation);
                // lossyScale gives the clone the actor's world size, so the copied collider
                // dimensions match.
                root.transform.localScale = actor.transform.lossyScale;
                Body = root.AddComponent<Rigidbody>();
                CapsuleCollider clone = root.AddComponent<CapsuleCollider>(), original = actor.GetCollider();
                clone.direction = original.direction; clone.center = original.center; clone.height = original.height; clone.radius = original.radius;
                clone.sharedMaterial = original.sharedMaterial; clone.contactOffset = original.contactOffset; material = clone.material;
                // Copies the real body's physics settings so the clone responds to forces the same
                // way.
                originalBody = actor.GetComponent<Rigidbody>(); actor.CanMove(); Body.mass = originalBody.mass; Body.linearDamping = originalBody.linearDamping;
                Body.angularDamping = originalBody.angularDamping; Body.constraints = originalBody.constraints; Body.collisionDetectionMode = originalBody.collisionDetectionMode;
                Body.maxAngularVelocity = originalBody.maxAngularVelocity; Body.maxDepenetrationVelocity = originalBody.maxDepenetrationVelocity;
                Body.solverIterations = originalBody.solverIterations; Body.solverVelocityIterations = originalBody.solverVelocityIterations;
                Body.useGravity = originalBody.useGravity;
                // Forced non-kinematic so world.Simulate moves it; with interpolation off,
                // Body.position reads the simulated pose directly.
                Body.isKinematic = false; Body.interpolation = RigidbodyInterpolation.None;
                // The eye keeps the same offset and rotation relative to the root that the real
                // eye has relative to the actor.
                if (actor.m_eye) { GameObject eyeObject = new GameObject("RecordingEye"); eye = eyeObject.transform;
                    eye.SetParent(root.transform, false); eye.localPosition = actor.transform.InverseTransformPoint(actor.m_eye.position);
                    eye.localRotation = Quaternion.Inverse(actor.transform.rotation) * actor.m_eye.rotation; }
                // The relay passes the clone's collisions back to Contact.
                MobBridgeNativeContact relay = root.AddComponent<MobBridgeNativeContact>(); relay.Recorder = this;
                root.SetActive(true); Body.position = origin; Body.rotation = rotation; Body.linearVelocity = velocity;
                Animation = new MobBridgeAnimation(actor, root.transform);
                // Starting desiredFlight at the real flight state means the first command fires a
                // trigger only if it changes flight.
                desiredFlight = Flying = actor.IsFlying(); Staggering = actor.IsStaggering();
                state = NativeMobPreviewAudit.ShadowSnapshot<Humanoid>.Create(actor, StateFields(), 0);
                callbacks = CreateCallbacks(actor);
                // Real values are saved first, so the shadow can be built by writing into the
                // actor's own fields and the real values put back afterwards.
                state.CaptureReal();
                try
                {
                    state.InstallShadow();
                    // Redirects body, collider, eye, visual and animator to the clones, so
                    // Character code run during Step acts on the copy.
                    Field("m_body").SetValue(actor, Body); Field("m_collider").SetValue(actor, clone);
                    if (eye) { Field("m_eye").SetValue(actor, eye); }
                    Field("m_visual").SetValue(actor, Animation.VisualRoot.gameObject);
                    Field("m_animator").SetValue(actor, Animation.Animator); Field("m_deepSnowWalkObj").SetValue(actor, null);
                    string[] colliderFields = { "m_lastGroundCollider", "m_lowestContactCollider" };
                    // Ground contact colliders are swapped for the world's mirrored counterparts.
                    // The ground body is then taken from the mirrored collider so the two agree.
                    foreach (string fieldName in colliderFields) Field(fieldName).SetValue(actor, world.Mirror((Collider)Field(fieldName).GetValue(actor)));
                    Collider ground = (Collider)Field("m_lastGroundCollider").GetValue(actor);
                    Field("m_lastGroundBody").SetValue(actor, ground ? ground.attachedRigidbody : null);
                    Field("m_lastAttachBody").SetValue(actor, null);
                    // The redirected values become the stored shadow; the finally restores the
                    // real actor even if setup throws.
                    state.CaptureShadow();
                }
                finally { state.RestoreReal(); }
            }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Runs one simulated frame: the command is written into the shadow state, the motion
        /// pipeline runs when controller is true, and then physics and animation advance. Results
        /// land in the public fields, and the real actor is left as it was found.
        /// </summary>
        internal void Step(NativeMobPreviewAudit.SteeringFrame command, float time, float dt, bool controller, Character target, Vector3 lead, Quaternion targetRotation)
        {
            if (disposed) { throw new ObjectDisposedException("native recording"); }
            // A nested step would overwrite the saved real state and current, so it is rejected.
            if (current != null) { throw new InvalidOperationException("Nested native motion recording."); }
            // The world is rebuilt around the target's position offset by lead.
            world.Refresh(target.transform.position + lead, targetRotation);
            Transform transform = Actor.transform; Vector3 position = transform.position, bodyPosition = originalBody.position;
            Quaternion rotation = transform.rotation, bodyRotation = originalBody.rotation;
            int actorLayer = transform.gameObject.layer;
            Vector3 bodyVelocity = originalBody.linearVelocity, bodyAngular = originalBody.angularVelocity;
            // Random state is saved because the game code run below may draw random numbers;
            // restoring it leaves the real sequence unchanged.
            UnityEngine.Random.State randomState = UnityEngine.Random.state;
            bool hadStatus = false;
            // Real values and delegates are captured before current is set, so a failure here
            // leaves no prefixes active.
            state.CaptureReal(); CaptureCallbacks();
            current = this;
            try
            {
                // Nulling the delegate fields keeps the actor's registered handlers from firing
                // for simulated events.
                state.InstallShadow(); ClearCallbacks();
                // Character code reads the transform, so it is moved to the simulated body pose;
                // the real pose returns in the finally.
                transform.SetPositionAndRotation(Body.position, Body.rotation);
                Actor.SetMoveDir(command.MoveDirection);
                Actor.SetRun(command.Run); writeWalk(Actor, command.Walk);
                if (command.Flying != desiredFlight) { writeFlying(Actor, command.Flying); desiredFlight = command.Flying;
                    Animation.Trigger(command.Flying ? "fly_takeoff" : "fly_land"); }
                writeLook(Actor, command.LookDirection); writeYaw(Actor, command.LookYaw); writeAnimFrame(Actor, -1);
                // Water and tar levels are sampled at the simulated position, not the real one.
                Actor.SetLiquidLevel(Floating.GetLiquidLevel(Body.position, 1f, LiquidType.Water), LiquidType.Water, null);
                Actor.SetLiquidLevel(Floating.GetLiquidLevel(Body.position, 1f, LiquidType.Tar), LiquidType.Tar, null);
                // hadStatus records that Enter succeeded, so Exit and RetainCurrent run only in
                // that case.
                if (status != null) { status.Enter(); hadStatus = true; }
                // Animation events are applied before and after the animation advances, so a jump
                // or flight change is acted on in the frame it appears.
                ApplyAnimationEvents();
                Actor.AddRootMotion(Animation.RootMotion); Animation.RootMotion = Vector3.zero;
                // Without controller, only physics and animation advance and the motion methods
                // are not called.
                if (controller)
                {
                    // UpdateLayer may change the actor's layer; the body object takes that layer
                    // so physics matches. The real layer is restored later.
                    depth(Actor); layer(Actor); transform.gameObject.layer = Body.gameObject.layer;
                    water(Actor, dt); tilt(Actor, dt); lookTransition(Actor, dt);
                    // Dot of the visual forward with up: 0 when level, 1 when facing straight up,
                    // -1 straight down.
                    Animation.SetFloat(Animator.StringToHash("tilt"), Vector3.Dot(Animation.VisualRoot.forward, Vector3.up));
                    // The hit timer is advanced by dt here, before ground contact and motion read
                    // it.
                    writeHitTime(Actor, readHitTime(Actor) + dt); ground(Actor, dt); motion(Actor, dt);
                    Body.rotation = transform.rotation; float groundTimer = readGroundTimer(Actor);
                    // Only counts down while positive. For example, 0.05 with dt 0.1 becomes
                    // -0.05, and then stays there.
                    if (groundTimer > 0f) { writeGroundTimer(Actor, groundTimer - dt); }
                }
                // Physics runs after the control code has set velocities; collisions during it
                // reach Contact while current is this actor.
                world.Simulate(dt);
                Animation.Advance(time, true); ApplyAnimationEvents();
                Actor.AddRootMotion(Animation.RootMotion); Animation.RootMotion = Vector3.zero;
                writeAnimFrame(Actor, -1);
                // Results are read while the shadow is still installed.
                Swimming = Actor.IsSwimming(); CanMove = Actor.CanMove(); Flying = Actor.IsFlying();
                Staggering = Actor.IsStaggering(); ControlVelocity = readVelocity(Actor);
                if (hadStatus) { status.RetainCurrent(); }
                // Saves the shadow as it stands now, so the next step continues from it.
                state.CaptureShadow();
            }
            finally
            {
                // Each restore sits in its own finally, so all of them run even if an earlier one
                // throws. Clearing current and restoring the random state come last.
                try { if (hadStatus) { status.Exit(); } }
                finally
                {
                    try { state.RestoreReal(); }
                    finally
                    {
                        try { RestoreCallbacks(); }
                        finally
                        {
                            try
                            {
                                // Unity's destroyed-object check: the real body may be gone by
                                // now.
                                if (originalBody)
                                {
                                    originalBody.position = bodyPosition; originalBody.rotation = bodyRotation;
                                    // Velocities are written back only for non-kinematic bodies.
                                    if (!originalBody.isKinematic) { originalBody.linearVelocity = bodyVelocity; originalBody.angularVelocity = bodyAngular; }
                                }
                            }
                            finally
                            {
                                try { if (transform) { try { transform.SetPositionAndRotation(position, rotation); } finally { transform.gameObject.layer = actorLayer; } } }
                                finally { current = null; UnityEngine.Random.state = randomState; }
                            }
                        }
                    }
                }
            }
            // Status advances after the real state is back, outside the shadow.
            if (status != null) { status.Advance(dt); }
        }
        /// <summary>
        /// Called by the relay for the clone's collisions. It acts only while this actor is
        /// stepping, which means during world.Simulate. The transform is synced first so
        /// OnCollisionStay sees the simulated pose.
        /// </summary>
        internal void Contact(Collision value)
        {
            if (!object.ReferenceEquals(current, this)) { return; }
            Actor.transform.SetPositionAndRotation(Body.position, Body.rotation);
            ContactName = value.collider ? value.collider.name : "none";
            collision(Actor, value);
        }
        internal string ContactName = "none";
        /// <summary>
        /// Consumes the flight event and jump request raised by the preview animation. A jump
        /// happens only when on the ground, or at swim depth with the hit timer below 0.25.
        /// </summary>
        private void ApplyAnimationEvents()
        {
            if (Animation.FlightEvent.HasValue) { writeFlying(Actor, Animation.FlightEvent.Value); Animation.FlightEvent = null; }
            if (Animation.JumpRequested)
            {
                Animation.JumpRequested = false;
                if (Actor.IsOnGround() || (swimDepth(Actor) && readHitTime(Actor) < .25f)) { Actor.Jump(true); }
            }
        }

        internal void Observe(Character target) { world.Observe(target); }
        /// <summary>
        /// True only while a step runs and the view is the stepping actor's.
        /// </summary>
        private static bool Own(ZNetView view) { return current != null && ReferenceEquals(view, current.View); }
        /// <summary>
        /// Harmony prefix: returning false skips IsOwner and reports ownership, so owner-only code
        /// runs on the preview.
        /// </summary>
        private static bool BeforeOwner(ZNetView __instance, ref bool __result) { if (!Own(__instance)) { return true; }
            __result = true; return false; }
        /// <summary>
        /// RPCs from the stepping actor's view are dropped; others run.
        /// </summary>
        private static bool BeforeRpc(ZNetView __instance) { return !Own(__instance); }
        /// <summary>
        /// Blocks every ZDO write on this thread while any step runs, for any object.
        /// </summary>
        private static bool BeforeDataWrite() { return current == null; }
        /// <summary>
        /// Returns true, which runs the original, unless the call targets the stepping actor's
        /// ZSyncAnimation.
        /// </summary>
        private static bool BeforeAnimation(ZSyncAnimation __instance) { return current == null || !ReferenceEquals(__instance, current.animation); }
        /// <summary>
        /// Skips Damage and AddPushbackForce for the stepping actor only.
        /// </summary>
        private static bool BeforeOwnAction(Character __instance) { return current == null || !ReferenceEquals(__instance, current.Actor); }
        /// <summary>
        /// Answers InAttack from the preview animation, or false when it is missing.
        /// </summary>
        private static bool BeforeAttack(Character __instance, ref bool __result) { if (current == null || !ReferenceEquals(__instance, current.Actor)) { return true; } __result = current.Animation != null && current.Animation.InAttack; return false; }
        /// <summary>
        /// The condition is Animation not null and (flying or on ground). When it holds, the
        /// preview MoveFactor is returned; otherwise 1.
        /// </summary>
        private static bool BeforeMoveFactor(Humanoid __instance, ref float __result) { if (current == null || !ReferenceEquals(__instance, current.Actor)) { return true; } __result = current.Animation != null && (__instance.IsFlying() || __instance.IsOnGround()) ? current.Animation.MoveFactor : 1f; return false; }
        private static bool BeforeTurnFactor(Humanoid __instance, ref float __result) { if (current == null || !ReferenceEquals(__instance, current.Actor)) { return true; } __result = current.Animation == null ? 1f : current.Animation.TurnFactor; return false; }
        /// <summary>
        /// Fills the actor's hash cache from the preview animation instead of its animator. The
        /// combined hash is the next tag when nonzero, else the current tag; with next 0 and
        /// current 5 it becomes 5.
        /// </summary>
        private static bool BeforeAnimHashes(Character __instance)
        {
            if (current == null || !ReferenceEquals(__instance, current.Actor) || current.Animation == null) { return true; }
            int next = current.Animation.NextTag, actual = current.Animation.CurrentTag;
            Humanoid humanoid = (Humanoid)__instance;
            writeCurrentHash(humanoid, actual); writeNextHash(humanoid, next); writeAnyHash(humanoid, next == 0 ? actual : next);
            writeAnimFrame(humanoid, MonoUpdaters.UpdateCount);
            return false;
        }
        /// <summary>
        /// When BeforeAnimation returns false, current is non-null, so reading current.Animation
        /// here is safe.
        /// </summary>
        private static bool BeforeFloat(ZSyncAnimation __instance, int hash, float value)
        {
            if (BeforeAnimation(__instance)) { return true; }
            if (current.Animation != null) { current.Animation.SetFloat(hash, value); }
            return false;
        }
        /// <summary>
        /// Short-circuits to true for other instances; otherwise it hashes the name and returns
        /// BeforeFloat's false.
        /// </summary>
        private static bool BeforeFloatName(ZSyncAnimation __instance, string name, float value) { return BeforeAnimation(__instance) || BeforeFloat(__instance, Animator.StringToHash(name), value); }
        private static bool BeforeBool(ZSyncAnimation __instance, int hash, bool value)
        {
            if (BeforeAnimation(__instance)) { return true; }
            if (current.Animation != null) { current.Animation.SetBool(hash, value); }
            return false;
        }
        private static bool BeforeBoolName(ZSyncAnimation __instance, string name, bool value) { return BeforeAnimation(__instance) || BeforeBool(__instance, Animator.StringToHash(name), value); }
        private static bool BeforeTrigger(ZSyncAnimation __instance, string name)
        {
            if (BeforeAnimation(__instance)) { return true; }
            if (current.Animation != null) { current.Animation.Trigger(name); }
            return false;
        }
        /// <summary>
        /// AnimSetTrigger behaviours on the preview animator are sent to the preview animation;
        /// other animators run the original.
        /// </summary>
        private static bool BeforeBehaviourEnter(AnimSetTrigger __instance, Animator __0)
        { if (!MobBridgeAnimation.Own(__0)) { return true; } MobBridgeAnimation.Current.BehaviourTrigger(__instance.TriggerOnEnter, __instance.TriggerOnEnterEnable); return false; }
        private static bool BeforeBehaviourExit(AnimSetTrigger __instance, Animator __0)
        { if (!MobBridgeAnimation.Own(__0)) { return true; } MobBridgeAnimation.Current.BehaviourTrigger(__instance.TriggerOnExit, __instance.TriggerOnExitEnable); return false; }
        /// <summary>
        /// RandomIdle enter and update on the preview animator go to Idle; the flag tells which one
        /// called.
        /// </summary>
        private static bool BeforeIdleEnter(RandomIdle __instance, Animator __0, AnimatorStateInfo __1) { if (!MobBridgeAnimation.Own(__0)) { return true; } MobBridgeAnimation.Current.Idle(__instance, __1, true); return false; }
        private static bool BeforeIdleUpdate(RandomIdle __instance, Animator __0, AnimatorStateInfo __1) { if (!MobBridgeAnimation.Own(__0)) { return true; } MobBridgeAnimation.Current.Idle(__instance, __1, false); return false; }
        /// <summary>
        /// StateController's enter is skipped for the preview animator.
        /// </summary>
        private static bool BeforeStateController(Animator __0) { return !MobBridgeAnimation.Own(__0); }
        /// <summary>
        /// While any step runs on this thread, EffectList.Create returns the empty array and
        /// creates nothing.
        /// </summary>
        private static bool BeforeEffects(ref GameObject[] __result) { if (current == null) { return true; } __result = noEffects; return false; }
        /// <summary>
        /// Applies all prefixes once. If any patch fails, UnpatchSelf removes those already applied
        /// and hooks stays null, so the next call tries again.
        /// </summary>
        private static void EnsureHooks()
        {
            if (hooks != null) { return; }
            Harmony harmony = new Harmony("examplemods.toomanylags.fgnaddon.native-recording");
            try
            {
                harmony.Patch(AccessTools.Method(typeof(ZNetView), "IsOwner"), new HarmonyMethod(typeof(MobBridgeNativeActor), "BeforeOwner") { priority = Priority.First });
                // Patches every non-generic overload of the ZDO setters listed.
                foreach (MethodInfo method in typeof(ZDO).GetMethods(HookFlags))
                    if (!method.ContainsGenericParameters && (method.Name == "Set" || method.Name == "SetOwner" || method.Name == "SetPosition" || method.Name == "SetRotation"))
                        harmony.Patch(method, new HarmonyMethod(typeof(MobBridgeNativeActor), "BeforeDataWrite") { priority = Priority.First });
                foreach (MethodInfo method in typeof(ZNetView).GetMethods(HookFlags))
                    if (method.Name == "InvokeRPC") { harmony.Patch(method, new HarmonyMethod(typeof(MobBridgeNativeActor), "BeforeRpc") { priority = Priority.First }); }
                // The handler is chosen per overload: SetTrigger goes to BeforeTrigger. A string
                // first parameter adds Name, so SetFloat(string, float) goes to BeforeFloatName
                // and SetBool(int, bool) to BeforeBool.
                foreach (MethodInfo method in typeof(ZSyncAnimation).GetMethods(HookFlags))
                    if (method.Name == "SetFloat" || method.Name == "SetBool" || method.Name == "SetTrigger")
                        harmony.Patch(method, new HarmonyMethod(typeof(MobBridgeNativeActor), method.Name == "SetTrigger" ? "BeforeTrigger" : (method.Name == "SetFloat" ? "BeforeFloat" : "BeforeBool") + (method.GetParameters()[0].ParameterType == typeof(string) ? "Name" : "")) { priority = Priority.First });
                harmony.Patch(AccessTools.Method(typeof(Character), "Damage", new[] { typeof(HitData) }), new HarmonyMethod(typeof(MobBridgeNativeActor), "BeforeOwnAction") { priority = Priority.First });
                harmony.Patch(AccessTools.Method(typeof(Character), "AddPushbackForce"), new HarmonyMethod(typeof(MobBridgeNativeActor), "BeforeOwnAction"));
                harmony.Patch(AccessTools.Method(typeof(Humanoid), "InAttack"), new HarmonyMethod(typeof(MobBridgeNativeActor), "BeforeAttack") { priority = Priority.First });
                harmony.Patch(AccessTools.Method(typeof(Humanoid), "GetAttackSpeedFactorMovement"), new HarmonyMethod(typeof(MobBridgeNativeActor), "BeforeMoveFactor"));
                harmony.Patch(AccessTools.Method(typeof(Humanoid), "GetAttackSpeedFactorRotation"), new HarmonyMethod(typeof(MobBridgeNativeActor), "BeforeTurnFactor"));
                harmony.Patch(AccessTools.Method(typeof(Character), "UpdateCachedAnimHashes"), new HarmonyMethod(typeof(MobBridgeNativeActor), "BeforeAnimHashes"));
                // The state-behaviour callback signature, used to pick the declared overloads.
                Type[] stateArgs = { typeof(Animator), typeof(AnimatorStateInfo), typeof(int) };
                harmony.Patch(AccessTools.DeclaredMethod(typeof(AnimSetTrigger), "OnStateEnter", stateArgs), new HarmonyMethod(typeof(MobBridgeNativeActor), "BeforeBehaviourEnter"));
                harmony.Patch(AccessTools.DeclaredMethod(typeof(AnimSetTrigger), "OnStateExit", stateArgs), new HarmonyMethod(typeof(MobBridgeNativeActor), "BeforeBehaviourExit"));
                harmony.Patch(AccessTools.DeclaredMethod(typeof(RandomIdle), "OnStateEnter", stateArgs), new HarmonyMethod(typeof(MobBridgeNativeActor), "BeforeIdleEnter"));
                harmony.Patch(AccessTools.DeclaredMethod(typeof(RandomIdle), "OnStateUpdate", stateArgs), new HarmonyMethod(typeof(MobBridgeNativeActor), "BeforeIdleUpdate"));
                harmony.Patch(AccessTools.DeclaredMethod(typeof(StateController), "OnStateEnter", stateArgs), new HarmonyMethod(typeof(MobBridgeNativeActor), "BeforeStateController"));
                harmony.Patch(AccessTools.Method(typeof(EffectList), "Create"), new HarmonyMethod(typeof(MobBridgeNativeActor), "BeforeEffects"));
                hooks = harmony;
            }
            catch { harmony.UnpatchSelf(); throw; }
        }
        /// <summary>
        /// Idempotent. Destroying the root also removes its body, collider, eye and relay; the
        /// session count drops and patches may be removed.
        /// </summary>
        public void Dispose() { if (disposed) { return; } disposed = true;
            if (Animation != null) { Animation.Dispose(); }
            if (root) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
            if (material) { UnityEngine.Object.Destroy(material); } if (world != null) { world.Dispose(); }
            sessions--; ReleaseHooks(); }
        /// <summary>
        /// PrepareSession holds the patches across actors; EndSession drops the hold and unpatches
        /// if no actor is alive.
        /// </summary>
        internal static void PrepareSession() { EnsureHooks(); sessionHooks = true; }
        internal static void EndSession() { sessionHooks = false; ReleaseHooks(); }
        /// <summary>
        /// Unpatches only when no session hold exists, no actor is alive and patches are applied.
        /// </summary>
        private static void ReleaseHooks() { if (!sessionHooks && sessions == 0 && hooks != null) { hooks.UnpatchSelf(); hooks = null; } }
    }
}
