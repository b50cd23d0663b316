/*
 * Draws tracked mobs at a predicted or replayed pose for rendering, while their gameplay
 * transforms stay where the game puts them. Each Track pairs a mob with a recorded path. Start
 * builds one that steps a local simulation into History and streams it onward, while StartObserver
 * and AppendObserver build one that fills History from received samples. Tick advances each entry
 * at most once per frame and, once ObserveClock shows the destination's clock has reached the
 * played-back time, starts a takeover blend into the live transform and retires the track when it
 * settles. Camera callbacks save, overwrite and restore the visual child's local pose around
 * rendering, OwnerGain entries run the same cycle to smooth a locally gained mob, and Harmony
 * prefixes point damage, projectile lookup, weak spots and HUD anchors at the presented pose.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace TooManyLags
{
    internal static class MobBridgeVisual
    {
        /// <summary>
        /// An attack the local simulation asked for at simulation time Time. UpdateVisualAttack
        /// shows it once playback reaches that time, then checks it against the destination's
        /// reported attack.
        /// </summary>
        private sealed class AttackEvent
        {
            /// <summary>
            /// Time is in simulation seconds. Length is the value BeginVisualAttack returns, and it
            /// is compared with wall-clock seconds since StartedAt.
            /// </summary>
            internal float Time, Length;
            internal Attack Template;
            internal string Trigger, Name;
            internal int WeaponState;
            /// <summary>
            /// Started is set when the attack is shown, and Cancelled when the destination clock
            /// contradicts it. Checked is set once the destination's simulation has passed Time
            /// plus one destination interval, so that check runs only once.
            /// </summary>
            internal bool Started, Cancelled, Checked;
            /// <summary>
            /// Both are realtimeSinceStartup values. LastVisualAt gives the per-frame delta handed
            /// to AdvanceVisual.
            /// </summary>
            internal double StartedAt, LastVisualAt;
        }

        /// <summary>
        /// Ownership state kept while a takeover is running and the owner revision changes again.
        /// </summary>
        private sealed class OwnershipBlend
        {
            internal ZSyncTransform Sync;
            /// <summary>
            /// True while this client has just become owner but ZSyncTransform has not yet reported
            /// m_wasOwner. While it is true, the rebase is deferred to OwnershipSynced and the
            /// track cannot settle.
            /// </summary>
            internal bool Waiting;
            /// <summary>
            /// Snapshot of the presented local model pose taken at rebase. ComputeModelPose blends
            /// away from it by OwnershipWeight.
            /// </summary>
            internal Vector3 ModelPosition;
            internal Quaternion ModelRotation;
        }

        /// <summary>
        /// A short visual blend for a mob this client has just gained. Motion eases from the
        /// caller's prior pose toward the actor's real drawn pose, and the result is applied as a
        /// local pose on the visual child.
        /// </summary>
        private sealed class OwnerGain
        {
            internal ZDOID Id;
            internal Character Actor;
            internal Transform Visual;
            internal double Started;
            internal float Duration;
            internal MobBridgeTakeover Motion;
            /// <summary>
            /// Presented* is what rendering shows. Saved* is the real local pose to put back.
            /// Applied tells whether the transform currently holds the presented values.
            /// </summary>
            internal Vector3 PresentedLocalPosition;
            internal Quaternion PresentedLocalRotation;
            internal Vector3 SavedLocalPosition;
            internal Quaternion SavedLocalRotation;
            internal bool Applied;
            /// <summary>
            /// -1 never equals Time.frameCount, so Tick always processes a new entry on its first
            /// call.
            /// </summary>
            internal int PresentationFrame = -1;
        }

        /// <summary>
        /// One mob under bridged presentation: its recorded path, timeline, destination clock
        /// state, takeover blend and the disposable proxies (hit, skin, effects, body) that
        /// RemoveAt or Stop releases.
        /// </summary>
        private sealed class Track
        {
            internal ZDO Data;
            internal ZNetView View;
            internal Character Actor;
            internal Transform Visual;
            /// <summary>
            /// Destination is the expected new owner. The handoff counts as live only while the
            /// ZDO's owner equals Destination and its OwnerRevision equals Revision + 1.
            /// </summary>
            internal long Destination;
            internal uint Revision;
            internal MobBridgeTimeline Timeline;
            internal MobBridgeSimulation Simulation;
            internal MobBridgeBody Body;
            internal MobBridgeTakeover Takeover;
            internal List<AttackEvent> Attacks;
            internal AttackEvent VisualAttack;
            /// <summary>
            /// Owner revision the takeover was last based on. Valid calls OwnershipChanged when the
            /// ZDO's revision differs from it.
            /// </summary>
            internal uint CorrectionRevision;
            internal OwnershipBlend Ownership;
            internal MobBridgeAnimation Animation;
            /// <summary>
            /// True for tracks replaying samples from another peer. Those tracks have no
            /// Simulation, Body or TargetTimeline.
            /// </summary>
            internal bool Observer;
            /// <summary>
            /// Wall time of the most recent observer sample batch. Advance uses it to judge input
            /// starvation.
            /// </summary>
            internal double InputAt;
            /// <summary>
            /// Position in the recording already published, advanced by MobBridgeObserver.Publish
            /// through ref.
            /// </summary>
            internal int StreamCursor;
            internal MobBridgeTargetTimeline TargetTimeline;
            internal MobBridgeHit Hit;
            internal MobStatusState.Shadow Status;
            internal MobBridgeSkin Skin;
            internal MobBridgeEffects Effects;
            internal MobBridgePlacement Placement;
            internal int PhysicsLayer;
            internal MobBridgeRateTracker Rate, AiRate;
            internal NativeMobPreviewAudit.SteeringFrame Command;
            /// <summary>
            /// Wall-clock realtimeSinceStartup values. Last is the time of the previous Advance.
            /// </summary>
            internal double Started, Last, LastSimulation;
            internal MobBridgeCaptureClock CaptureClock;
            /// <summary>
            /// Simulation time of the newest History sample. It is copied into Frozen when the
            /// simulation stops producing.
            /// </summary>
            internal float Simulated, Latency, DestinationInterval;
            internal float PhysicsInterval;
            internal float RecordingWindow;
            /// <summary>
            /// MatchingHorizon is in simulation seconds: the recording window times the rate. For
            /// example, a 2 s window at rate 1.2 gives 2.4.
            /// </summary>
            internal float FirstArrival, MatchingHorizon;
            internal float OwnerStep;
            internal MobBridgeTiming Timing;
            internal float PlannedDelay;
            internal bool CaptureAttack;
            internal Vector3 Origin;
            internal uint Token;
            internal bool ClockSeen;
            /// <summary>
            /// Highest simulation time any destination clock has reported for this handoff. It
            /// never moves backwards.
            /// </summary>
            internal float DestinationSimulation;
            /// <summary>
            /// When set, the simulation stopped at this simulation time. Playback then runs to the
            /// end of the recording and waits for the destination to pass this time before taking
            /// over.
            /// </summary>
            internal float? Frozen;
            /// <summary>
            /// Inherited* values record how far the pose already on screen sits from the
            /// recording's origin. Adding them to every sample lets playback carry on from what was
            /// shown instead of jumping to the origin.
            /// </summary>
            internal Vector3 PresentedPosition, InheritedOffset;
            internal Quaternion PresentedRotation, InheritedRotation, InheritedModelRotation;
            internal Vector3 InheritedModelOffset;
            /// <summary>
            /// Model pose and playback time at the moment takeover began. Takeover blends the model
            /// from here to the live local pose.
            /// </summary>
            internal Vector3 JoinModelPosition;
            internal Quaternion JoinModelRotation;
            internal float AnimationJoinTime;
            internal double DestinationSampleWall;
            internal MobBridgeRecording History;
            /// <summary>
            /// Presented local model pose, computed each frame by ComputeModelPose.
            /// </summary>
            internal Vector3 LocalPosition;
            internal Quaternion LocalRotation;
            /// <summary>
            /// Real local pose saved by ApplyPose and put back by RestorePose. Applied marks that
            /// the transform currently holds the presented pose.
            /// </summary>
            internal Vector3 SavedPosition;
            internal Quaternion SavedRotation;
            internal bool Applied;
            internal int PresentationFrame = -1;
            /// <summary>
            /// Latest clock reported by the destination. ObserveClock feeds it, and it rejects
            /// samples its Observe does not accept.
            /// </summary>
            internal readonly MobBridgeFrame DestinationFrame = new MobBridgeFrame();
            /// <summary>
            /// Destination tick current when takeover started or was rebased. TakeoverSettled
            /// refuses to finish until a newer tick arrives. -1 means none is set.
            /// </summary>
            internal long TakeoverStartTick = -1;
        }

        /// <summary>
        /// Live presentation tracks. Removal goes through RemoveAt so proxies are disposed and
        /// callbacks unhooked when the list empties.
        /// </summary>
        private static readonly List<Track> tracks = new List<Track>(16);
        private static readonly List<OwnerGain> ownerGains =
            new List<OwnerGain>(16);
        /// <summary>
        /// Maximum tracks per kind. Observer tracks and non-observer tracks are counted separately.
        /// </summary>
        private const int Limit = 16;
        /// <summary>
        /// Stack of cameras currently rendering with poses applied. Only the first camera applies
        /// the poses, and the stack emptying triggers Restore.
        /// </summary>
        private static readonly List<Camera> rendering = new List<Camera>(4);
        private static Harmony presentationHooks;
        /// <summary>
        /// Set for a prepared session. While it is set, Unsubscribe keeps the Harmony patches even
        /// with no tracks.
        /// </summary>
        private static bool sessionHooks;
        /// <summary>
        /// Maps a watched ZSyncTransform to the track waiting for it to report ownership.
        /// </summary>
        private static Dictionary<ZSyncTransform, Track> ownershipSync;
        private static Func<ZSyncTransform, bool> syncWasOwner;
        /// <summary>
        /// Nesting count of EnemyHud.UpdateHuds calls on this thread. BeforeTopPoint only redirects
        /// while it is above zero.
        /// </summary>
        [ThreadStatic] private static int hudAnchorDepth;
        private static int forwardSpeedHash;
        private static int sidewaySpeedHash;
        private static int onGroundHash;
        private static int flyingHash;
        private static int inWaterHash;
        private static bool animationHashesReady;

        /// <summary>
        /// Matches only non-observer tracks. The id, owner revision and token must all match, so a
        /// newer handoff of the same mob is a different entry.
        /// </summary>
        internal static bool Contains(ZDOID id, uint revision, uint token)
        {
            return tracks.Exists(item =>
                !item.Observer && item.Data != null && item.Data.m_uid == id &&
                item.Revision == revision && item.Token == token);
        }

        /// <summary>
        /// Counts only tracks whose Observer flag equals the argument. It stops early at Limit, so
        /// a 17th track of either kind is refused.
        /// </summary>
        private static bool AtCapacity(bool observer)
        {
            int count = 0;
            foreach (Track track in tracks)
            {
                if (track.Observer != observer)
                {
                    continue;
                }
                if (++count >= Limit)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compares the exact ZDO instance by reference. It returns -1 when there is no track, 2
        /// during playback and 3 once a takeover exists.
        /// </summary>
        internal static int DebugPhase(ZDO data)
        {
            foreach (Track track in tracks)
            {
                if (object.ReferenceEquals(track.Data, data))
                {
                    return track.Takeover == null ? 2 : 3;
                }
            }
            return -1;
        }

        internal static void Cancel(ZDOID id)
        {
            // Restore first so every visual gets its real local pose back before RemoveAt disposes
            // the track's proxies.
            Restore();
            // Runs backwards because RemoveAt shifts later entries down. Every track for the id is
            // removed, not just the first.
            for (int index = tracks.Count - 1; index >= 0; index--)
            {
                if (tracks[index].Data.m_uid == id)
                {
                    RemoveAt(index);
                }
            }
            // An owner-gain blend for the same mob is dropped too, and both lists empty means
            // callbacks are unhooked.
            CancelOwnerGain(id);
        }

        /// <summary>
        /// Writes the locomotion animator parameters straight from the actor's current motion.
        /// Velocity is projected on the actor's forward and right axes, so velocity (3, 0, 4) on an
        /// actor facing +Z gives forward_speed 4 and sideway_speed 3.
        /// </summary>
        internal static void PrimeOwnerAnimation(Humanoid actor)
        {
            if (!actor || !actor.transform)
            {
                return;
            }
            ZSyncAnimation animation = actor.GetZAnim();
            if (animation)
            {
                // Hashes are computed once and reused across calls and actors.
                if (!animationHashesReady)
                {
                    forwardSpeedHash = Animator.StringToHash("forward_speed");
                    sidewaySpeedHash = Animator.StringToHash("sideway_speed");
                    onGroundHash = Animator.StringToHash("onGround");
                    flyingHash = Animator.StringToHash("flying");
                    inWaterHash = Animator.StringToHash("inWater");
                    animationHashesReady = true;
                }
                Vector3 velocity = actor.GetVelocity();
                Vector3 forward = actor.transform.forward;
                Vector3 side = actor.transform.right;
                float forwardSpeed = Vector3.Dot(velocity, forward);
                float sideSpeed = Vector3.Dot(velocity, side);
                // Each parameter is written only when the controller declares it with that name
                // and type. A controller lacking one is left alone.
                if (animation.HasParameter(
                    "forward_speed",
                    AnimatorControllerParameterType.Float))
                {
                    animation.SetFloat(forwardSpeedHash, forwardSpeed);
                }
                if (animation.HasParameter(
                    "sideway_speed",
                    AnimatorControllerParameterType.Float))
                {
                    animation.SetFloat(sidewaySpeedHash, sideSpeed);
                }
                if (animation.HasParameter(
                    "onGround",
                    AnimatorControllerParameterType.Bool))
                {
                    animation.SetBool(onGroundHash, actor.IsOnGround());
                }
                if (animation.HasParameter(
                    "flying",
                    AnimatorControllerParameterType.Bool))
                {
                    animation.SetBool(flyingHash, actor.IsFlying());
                }
                if (animation.HasParameter(
                    "inWater",
                    AnimatorControllerParameterType.Bool))
                {
                    animation.SetBool(inWaterHash, actor.IsSwimming());
                }
            }
            // Writes -1 into Character's private m_cachedAnimHashFrame by reflection after the
            // parameters are set. The field lookup is repeated on every call.
            AccessTools.Field(typeof(Character), "m_cachedAnimHashFrame")
                .SetValue(actor, -1);
        }

        /// <summary>
        /// Starts a short blend for a mob this client has just gained, easing its visual from
        /// priorPosition/priorRotation to where the actor is now drawn. It is skipped on a server,
        /// in batch mode, for an empty id, or when a bridge track already owns the mob's
        /// presentation.
        /// </summary>
        internal static void BeginOwnerGain(
            ZDOID id,
            Character actor,
            Vector3 priorPosition,
            Quaternion priorRotation,
            Vector3 priorVelocity,
            Vector3 velocity,
            float minimumSeconds)
        {
            if (id.IsNone() || !actor || ZNet.instance == null ||
                ZNet.instance.IsServer() || Application.isBatchMode)
            {
                return;
            }
            for (int index = 0; index < tracks.Count; index++)
            {
                if (tracks[index].Data != null && tracks[index].Data.m_uid == id)
                {
                    return;
                }
            }
            GameObject visualObject = actor.GetVisual();
            Transform visual = visualObject ? visualObject.transform : null;
            // The visual must be a real descendant of the actor, because its local pose is
            // overwritten and later restored relative to the actor.
            if (!visual || visual == actor.transform ||
                !visual.IsChildOf(actor.transform))
            {
                return;
            }
            // Restore first so visual.position and rotation below are the real drawn pose, not a
            // pose presented for a camera.
            Restore();
            CancelOwnerGain(id);
            Vector3 drawPosition = visual.position;
            Quaternion drawRotation = visual.rotation;
            Vector3 correction = priorPosition - drawPosition;
            float angle = Quaternion.Angle(priorRotation, drawRotation);
            // No blend when the jump is at most 1 mm (squared 0.000001) and at most 0.1 degrees.
            if (correction.sqrMagnitude <= 0.000001f && angle <= 0.1f)
            {
                return;
            }
            // The speed is floored at 0.1 m/s so the distance term cannot divide by zero.
            float speed = Math.Max(
                0.1f,
                Math.Max(actor.m_speed, Math.Max(priorVelocity.magnitude, velocity.magnitude)));
            // The duration is the largest of the minimum, one render frame, 1.5× distance over
            // speed and 1.5× angle over turn speed (floored at 30°/s), capped at 0.5 s. For
            // example, 0.4 m at 4 m/s gives 0.15 s and 10° at 60°/s gives 0.25 s, so with a 0.1 s
            // minimum it lasts 0.25 s.
            float seconds = Math.Max(
                Math.Max(minimumSeconds, RenderFrameSeconds()),
                Math.Max(
                    1.5f * correction.magnitude / speed,
                    1.5f * angle / Math.Max(30.0f, actor.m_turnSpeed)));
            seconds = Math.Min(0.5f, seconds);
            double now = Time.realtimeSinceStartupAsDouble;
            ownerGains.Add(new OwnerGain
            {
                Id = id,
                Actor = actor,
                Visual = visual,
                Started = now,
                Duration = seconds,
                Motion = new MobBridgeTakeover(
                    now,
                    seconds,
                    priorPosition,
                    priorRotation,
                    drawPosition,
                    drawRotation,
                    velocity,
                    priorVelocity)
            });
            // The gain is applied to the transform at once, after saving the real local pose, so
            // the very next draw already shows the prior pose.
            OwnerGain gain = ownerGains[ownerGains.Count - 1];
            gain.SavedLocalPosition = visual.localPosition;
            gain.SavedLocalRotation = visual.localRotation;
            ComputeOwnerGainPose(gain, now);
            visual.localPosition = gain.PresentedLocalPosition;
            visual.localRotation = gain.PresentedLocalRotation;
            gain.Applied = true;
            // The first entry of either list subscribes the camera callbacks. Later entries find
            // them already attached.
            if (tracks.Count == 0 && ownerGains.Count == 1)
            {
                Camera.onPreCull += BeforeRender;
                Camera.onPreRender += BeforeDraw;
                Camera.onPostRender += AfterRender;
            }
        }

        /// <summary>
        /// Restores and removes every blend for the id, walking backwards because RemoveAt shifts
        /// later entries.
        /// </summary>
        internal static void CancelOwnerGain(ZDOID id)
        {
            for (int index = ownerGains.Count - 1; index >= 0; index--)
            {
                OwnerGain gain = ownerGains[index];
                if (gain.Id != id)
                {
                    continue;
                }
                RestoreOwnerGain(gain);
                ownerGains.RemoveAt(index);
            }
            if (tracks.Count == 0 && ownerGains.Count == 0)
            {
                Unsubscribe();
            }
        }

        internal static void CancelOwnerGains()
        {
            // Restore already puts gains back. The loop then calls RestoreOwnerGain again, which
            // does nothing for entries whose Applied is false.
            Restore();
            for (int index = 0; index < ownerGains.Count; index++)
            {
                RestoreOwnerGain(ownerGains[index]);
            }
            ownerGains.Clear();
            if (tracks.Count == 0)
            {
                Unsubscribe();
            }
        }

        /// <summary>
        /// Reports the end of a handoff to whichever side owns the track. BeginTakeover passes
        /// final=false, while removal and Stop pass true.
        /// </summary>
        private static void Finish(Track item, bool final)
        {
            if (item.Observer)
            {
                MobBridgeObserver.Finish(item.Data.m_uid, item.Revision,
                    item.Token, final);
            }
            else
            {
                MobBridgeProtocol.Finish(item.Data.m_uid, item.Destination,
                    item.Revision, item.Token, final);
            }
        }

        /// <summary>
        /// Only non-observer tracks whose handoff is currently published stream their recording. A
        /// send failure is logged and the local playback keeps running.
        /// </summary>
        private static void StreamRecording(Track item, bool closed)
        {
            if (item.Observer ||
                !MobBridgeObserver.Publishing(item.Data.m_uid, item.Revision,
                    item.Token))
            {
                return;
            }
            try
            {
                MobBridgeObserver.Publish(item.Data, item.History, item.Animation,
                    ref item.StreamCursor, closed);
            }
            catch (Exception exception)
            {
                Plugin.Warn("Observer recording send retained local playback: " +
                    exception.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Begins replaying a handoff recorded by another peer. It needs at least two samples, this
        /// client must not own the ZDO, and the owner must be the descriptor's destination at
        /// exactly one revision past the descriptor's.
        /// </summary>
        internal static bool StartObserver(
            ZDO data,
            MobBridgeObserverPacket descriptor,
            IList<MobBridgeObserverPacket.Sample> samples,
            bool closed)
        {
            if (samples.Count < 2 || data == null || !data.IsValid() ||
                data.IsOwner() || data.GetOwner() != descriptor.Destination ||
                data.OwnerRevision != descriptor.Revision + 1U ||
                ZNet.instance == null || ZNet.instance.IsServer() ||
                Application.isBatchMode)
            {
                return false;
            }
            ZNetView view = ZNetScene.instance == null ? null :
                ZNetScene.instance.FindInstance(data);
            Character actor = view == null ? null : view.GetComponent<Character>();
            GameObject visualObject = actor == null ? null : actor.GetVisual();
            Transform visual = visualObject == null ? null : visualObject.transform;
            if (!actor || !view.IsValid() || !visual || visual == actor.transform ||
                !visual.IsChildOf(actor.transform))
            {
                return false;
            }
            // Any owner-gain blend is cancelled first so the two presentations never write the
            // same visual.
            CancelOwnerGain(data.m_uid);
            double now = Time.realtimeSinceStartupAsDouble;
            Vector3 presentedPosition = actor.transform.position;
            Quaternion presentedRotation = actor.transform.rotation;
            Vector3 presentedModel = visual.localPosition;
            Quaternion presentedModelRotation = visual.localRotation;
            // A track for the same ZDO with the same token and revision means this start is a
            // duplicate, and true is returned without change. Any other track for the ZDO is
            // replaced, and its presented pose becomes the starting point so the replacement does
            // not jump.
            for (int index = tracks.Count - 1; index >= 0; index--)
            {
                if (!object.ReferenceEquals(tracks[index].Data, data))
                {
                    continue;
                }
                if (tracks[index].Token == descriptor.Token &&
                    tracks[index].Revision == descriptor.Revision)
                {
                    return true;
                }
                presentedPosition = tracks[index].PresentedPosition;
                presentedRotation = tracks[index].PresentedRotation;
                presentedModel = tracks[index].LocalPosition;
                presentedModelRotation = tracks[index].LocalRotation;
                Restore();
                RemoveAt(index);
            }
            // Capacity is checked after the replaced track is gone, so a replacement never counts
            // against itself. At capacity the old track has still been removed.
            if (AtCapacity(true) || !EnsurePresentationHooks())
            {
                return false;
            }
            // World offsets are measured from the descriptor's origin, while model offsets are
            // measured from the first sample's model pose. MatchingHorizon is in simulation
            // seconds, the window times the rate.
            Track track = new Track
            {
                Data = data,
                View = view,
                Actor = actor,
                Visual = visual,
                Observer = true,
                Destination = descriptor.Destination,
                Revision = descriptor.Revision,
                Token = descriptor.Token,
                Started = now,
                Last = now,
                InputAt = now,
                Latency = descriptor.Window,
                RecordingWindow = descriptor.RecordingSeconds,
                FirstArrival = descriptor.ExpectedArrival,
                MatchingHorizon = descriptor.RecordingSeconds * descriptor.Rate,
                OwnerStep = descriptor.NativeStep,
                PhysicsLayer = descriptor.PhysicsLayer,
                Timeline = new MobBridgeTimeline(now, descriptor.Window, descriptor.Rate, true),
                History = new MobBridgeRecording(now, descriptor.RecordingSeconds, descriptor.Rate),
                Rate = new MobBridgeRateTracker(descriptor.Rate),
                AiRate = new MobBridgeRateTracker(descriptor.AiRate),
                DestinationInterval = MobBridgeClockCadence.InitialInterval(descriptor.AiRate),
                Origin = descriptor.Origin,
                PresentedPosition = presentedPosition,
                PresentedRotation = presentedRotation,
                InheritedOffset = presentedPosition - descriptor.Origin,
                InheritedRotation = Quaternion.Inverse(descriptor.Rotation) * presentedRotation,
                LocalPosition = visual.localPosition,
                LocalRotation = visual.localRotation,
                InheritedModelOffset = presentedModel - samples[0].ModelPosition,
                InheritedModelRotation = Quaternion.Inverse(samples[0].ModelRotation) *
                    presentedModelRotation
            };
            // Any exception disposes whatever proxies were already built and rethrows. A null hit
            // proxy instead disposes the animation and returns false.
            try
            {
                track.Animation = new MobBridgeAnimation(actor, descriptor.Paths, samples[0]);
                track.Timeline.ExpectFirst(track.FirstArrival);
                track.Timeline.ExpectMatch(descriptor.MatchArrival, descriptor.Startup);
                track.Timeline.ExpectFrames(MobBridgeProtocol.FrameSeconds);
                track.Hit = MobBridgeHit.Create(actor, presentedPosition, presentedRotation);
                if (track.Hit == null)
                {
                    track.Animation.Dispose();
                    return false;
                }
                track.Skin = new MobBridgeSkin(visualObject);
                track.Effects = new MobBridgeEffects(actor, descriptor.Effects);
                // History begins with the origin at time 0, so the first received sample always
                // has a point to interpolate from.
                track.History.Add(0.0f, descriptor.Origin, descriptor.Rotation);
                foreach (MobBridgeObserverPacket.Sample sample in samples)
                {
                    AddObserverSample(track, sample);
                }
                if (closed)
                {
                    track.History.Close();
                    track.Animation.History.Close();
                }
                // The callbacks are subscribed only after every part is built, so a failed start
                // leaves no hook behind.
                if (tracks.Count == 0 && ownerGains.Count == 0)
                {
                    Camera.onPreCull += BeforeRender;
                    Camera.onPreRender += BeforeDraw;
                    Camera.onPostRender += AfterRender;
                }
                tracks.Add(track);
                return true;
            }
            catch
            {
                if (track.Hit != null)
                {
                    track.Hit.Dispose();
                }
                if (track.Animation != null)
                {
                    track.Animation.Dispose();
                }
                if (track.Skin != null)
                {
                    track.Skin.Dispose();
                }
                if (track.Effects != null)
                {
                    track.Effects.Dispose();
                }
                throw;
            }
        }

        /// <summary>
        /// Drops samples once the recording is closed, and samples not strictly after History.End,
        /// so duplicated or reordered packets are ignored.
        /// </summary>
        private static void AddObserverSample(
            Track item,
            MobBridgeObserverPacket.Sample sample)
        {
            if (item.History.Closed || sample.Time <= item.History.End)
            {
                return;
            }
            item.History.Add(sample.Time, sample.Position, sample.Rotation);
            item.Animation.Receive(sample);
            item.Simulated = sample.Time;
        }

        /// <summary>
        /// Adds samples only to the matching observer track that has not begun takeover. The first
        /// match ends the search.
        /// </summary>
        internal static void AppendObserver(
            ZDOID id,
            uint revision,
            uint token,
            IList<MobBridgeObserverPacket.Sample> samples,
            bool closed)
        {
            foreach (Track track in tracks)
            {
                if (!track.Observer || track.Data.m_uid != id ||
                    track.Revision != revision || track.Token != token ||
                    track.Takeover != null)
                {
                    continue;
                }
                foreach (MobBridgeObserverPacket.Sample sample in samples)
                {
                    AddObserverSample(track, sample);
                }
                // Refreshing InputAt tells the input buffer that data is still arriving.
                track.InputAt = Time.realtimeSinceStartupAsDouble;
                if (closed && !track.History.Closed)
                {
                    track.History.Close();
                    track.Animation.History.Close();
                }
                return;
            }
        }

        /// <summary>
        /// The presentation hooks must exist for a session. If they cannot be installed, the native
        /// actor session is ended again and NotSupportedException is thrown.
        /// </summary>
        internal static void PrepareSession()
        {
            MobBridgeEffects.PrepareSession();
            MobBridgeNativeActor.PrepareSession();
            if (!EnsurePresentationHooks())
            {
                MobBridgeNativeActor.EndSession();
                throw new NotSupportedException("Preview presentation hooks unavailable.");
            }
            // Keeps the Harmony patches installed when the track list empties; only EndSession
            // removes them.
            sessionHooks = true;
        }

        internal static void EndSession()
        {
            // Tracks are finished and disposed while the patches still exist, and only afterwards
            // are the flag cleared and the patches removed.
            Stop();
            sessionHooks = false;
            MobBridgeEffects.EndSession();
            DisablePresentationHooks();
            MobBridgeNativeActor.EndSession();
        }

        /// <summary>
        /// Starts a non-observer track: this client simulates where the mob goes during the handoff
        /// to destination and replays that locally until the destination's clock catches up. Every
        /// failure path before the track is added disposes what was built and returns quietly.
        /// </summary>
        internal static void Start(
            ZDO data,
            long destination,
            MonsterAI ai,
            Humanoid actor,
            Character target,
            MobBridgeSeed seed,
            MobStatusState.Shadow status,
            Vector3 origin,
            Quaternion rotation,
            Vector3 velocity,
            float latency,
            float initialRate,
            float initialAiRate,
            uint sourceRevision,
            MobBridgeTiming timing = null)
        {
            if (!MobBridgeProtocol.Prepare() || data == null || !data.IsValid() ||
                actor == null || ai == null || target == null || seed == null ||
                ZNet.instance == null || ZNet.instance.IsServer() ||
                Application.isBatchMode)
            {
                return;
            }
            ZNetView view = actor.GetComponent<ZNetView>();
            GameObject visualObject = actor.GetVisual();
            Transform visual = visualObject ? visualObject.transform : null;
            if (!view || !view.IsValid() || !visual || visual == actor.transform ||
                !visual.IsChildOf(actor.transform))
            {
                return;
            }
            CancelOwnerGain(data.m_uid);
            double now = Time.realtimeSinceStartupAsDouble;
            Vector3 presentedPosition = actor.transform.position;
            Quaternion presentedRotation = actor.transform.rotation;
            Vector3 presentedModel = visual.localPosition;
            Quaternion presentedModelRotation = visual.localRotation;
            // A previous track for the same mob hands over its presented pose and is retired, so
            // the new playback starts from what was on screen.
            for (int index = tracks.Count - 1; index >= 0; index--)
            {
                if (tracks[index].Data != null && tracks[index].Data.m_uid == data.m_uid)
                {
                    presentedPosition = tracks[index].PresentedPosition;
                    presentedRotation = tracks[index].PresentedRotation;
                    presentedModel = tracks[index].LocalPosition;
                    presentedModelRotation = tracks[index].LocalRotation;
                    Restore();
                    RemoveAt(index);
                }
            }
            if (AtCapacity(false))
            {
                return;
            }
            // Without timing, the recording window and first arrival both fall back to latency,
            // and the owner step falls back to the physics step.
            float recordingWindow = timing == null ? latency : timing.RecordingWindow;
            float firstArrival = timing == null ? latency : timing.FirstArrival;
            float physicsStep = timing == null ? Time.fixedDeltaTime : timing.PhysicsStep;
            NativeMobPreviewAudit.NativeSteeringPlan plan = MobBridgeProtocol.Plan;
            if (plan == null)
            {
                return;
            }
            // The cost is always passed to MobBridgeBody as null.
            MobBridgeCost cost = null;
            MobBridgeHit hit;
            try
            {
                hit = MobBridgeHit.Create(actor, origin, rotation);
            }
            catch (Exception exception)
            {
                Plugin.Warn("bridge hit proxy unavailable; native transfer retained: " +
                    exception.GetBaseException().Message);
                return;
            }
            if (hit == null)
            {
                return;
            }
            MobBridgeBody body;
            try
            {
                body = new MobBridgeBody(actor, target, origin, rotation, velocity,
                    recordingWindow, status, cost);
            }
            catch (Exception exception)
            {
                hit.Dispose();
                Plugin.Warn("native recording unavailable; native handoff retained: " +
                    exception.GetBaseException().Message);
                return;
            }
            Track item = new Track
            {
                Data = data,
                View = view,
                Actor = actor,
                Visual = visual,
                Destination = destination,
                Revision = sourceRevision,
                Timeline = new MobBridgeTimeline(now, latency, initialRate, true),
                Hit = hit,
                Status = status,
                PhysicsLayer = body.PhysicsLayer,
                Body = body,
                Animation = body.Animation,
                Started = now,
                Last = now,
                History = new MobBridgeRecording(now, recordingWindow, initialRate),
                CaptureClock = new MobBridgeCaptureClock(
                    Time.fixedDeltaTime, recordingWindow * initialRate),
                RecordingWindow = recordingWindow,
                FirstArrival = firstArrival,
                MatchingHorizon = recordingWindow * initialRate,
                OwnerStep = physicsStep,
                Timing = timing,
                LastSimulation = now,
                Latency = latency,
                Rate = new MobBridgeRateTracker(initialRate),
                AiRate = new MobBridgeRateTracker(initialAiRate),
                Token = seed.Seed,
                DestinationInterval = MobBridgeClockCadence.InitialInterval(
                    initialAiRate),
                TargetTimeline = new MobBridgeTargetTimeline(
                    target, now, latency, initialRate, MobBridgeProtocol.GameRate),
                LocalPosition = visual.localPosition,
                LocalRotation = visual.localRotation,
                PresentedPosition = presentedPosition,
                PresentedRotation = presentedRotation,
                Origin = origin,
                InheritedOffset = presentedPosition - origin,
                InheritedRotation = Quaternion.Inverse(rotation) * presentedRotation,
                InheritedModelOffset = presentedModel - visual.localPosition,
                InheritedModelRotation = Quaternion.Inverse(visual.localRotation) *
                    presentedModelRotation
            };
            // The timeline is told when the first destination clock is expected. The match
            // expectation is set only when timing is supplied, and the frame length is taken from
            // timing or the protocol default.
            item.Timeline.ExpectFirst(firstArrival);
            if (timing != null)
            {
                item.Timeline.ExpectMatch(timing.ExpectedMatch, timing.Startup);
            }
            item.Timeline.ExpectFrames(
                timing == null ? MobBridgeProtocol.FrameSeconds : timing.ReceiverFrame);
            try
            {
                // The simulation covers recordingWindow × initialRate simulation seconds, starting
                // at 0.
                item.Simulation = new MobBridgeSimulation(plan, ai, target, seed,
                    status, 0.0, recordingWindow * initialRate);
            }
            catch (Exception exception)
            {
                hit.Dispose();
                item.Body.Dispose();
                Plugin.Warn("bridge simulation unavailable; native transfer retained: " +
                    exception.GetBaseException().Message);
                return;
            }
            if (!EnsurePresentationHooks())
            {
                hit.Dispose();
                item.Body.Dispose();
                return;
            }
            try
            {
                item.Skin = new MobBridgeSkin(visualObject);
            }
            catch (Exception exception)
            {
                hit.Dispose();
                item.Body.Dispose();
                Plugin.Warn("bridge skin refresh unavailable; native handoff retained: " +
                    exception.GetBaseException().Message);
                return;
            }
            // A failure here is only logged. The track goes on with Effects null, and every later
            // use checks for that.
            try
            {
                item.Effects = new MobBridgeEffects(actor,
                    status == null ? null : status.VisualFxIds);
            }
            catch (Exception exception)
            {
                Plugin.Warn("Mob attached FX retain native presentation: " +
                    exception.GetBaseException().Message);
            }
            // History begins with the origin at time 0.
            item.History.Add(0.0f, origin, rotation);
            if (tracks.Count == 0 && ownerGains.Count == 0)
            {
                Camera.onPreCull += BeforeRender;
                Camera.onPreRender += BeforeDraw;
                Camera.onPostRender += AfterRender;
            }
            tracks.Add(item);
            // Announced to observers after the track is added, with the same revision, token,
            // window, timing and physics layer that StartObserver checks and copies on the
            // receiving side.
            MobBridgeObserver.Begin(data, destination, sourceRevision, seed.Seed,
                latency, initialRate, initialAiRate, origin, rotation,
                item.Animation, status == null ? null : status.VisualFxIds,
                recordingWindow, firstArrival, physicsStep,
                timing == null ? 0.0f : timing.ExpectedMatch,
                timing == null ? 0.0f : timing.Startup, body.PhysicsLayer);
        }

        /// <summary>
        /// Advances every track and owner gain once per frame. It is reached from BeforeRender for
        /// each camera, from the HUD prefix and from PrepareEffectAnchors.
        /// </summary>
        internal static void Tick()
        {
            if (tracks.Count == 0 && ownerGains.Count == 0)
            {
                return;
            }
            // If every entry was already handled this frame, return before Restore. Otherwise a
            // second call in the same frame, from another camera or the HUD, would undo the poses
            // applied for a camera still rendering.
            int frame = Time.frameCount;
            bool pending = false;
            for (int index = 0; index < tracks.Count; index++)
            {
                if (tracks[index].PresentationFrame != frame)
                {
                    pending = true;
                    break;
                }
            }
            for (int index = 0; index < ownerGains.Count; index++)
            {
                if (ownerGains[index].PresentationFrame != frame)
                {
                    pending = true;
                    break;
                }
            }
            if (!pending)
            {
                return;
            }
            // Restore first so validity checks, takeover targets and model blends read the real
            // transforms, not presented ones.
            Restore();
            double now = Time.realtimeSinceStartupAsDouble;
            // Walks backwards because RemoveAt shifts later entries. PresentationFrame is set
            // before the work, so a failing track is not retried in the same frame.
            for (int index = tracks.Count - 1; index >= 0; index--)
            {
                Track item = tracks[index];
                if (item.PresentationFrame == frame)
                {
                    continue;
                }
                item.PresentationFrame = frame;
                if (!Valid(item, now))
                {
                    RemoveAt(index);
                    continue;
                }
                // While this client owns the mob, the hit proxy puts the actor's physics back
                // before the frame is advanced.
                if (item.View.IsOwner())
                {
                    item.Hit.RestorePhysics();
                }
                try
                {
                    Advance(item, now);
                    UpdatePresentation(item, now);
                    // A takeover may finish only once any ownership wait is over and the blend has
                    // settled against a destination tick newer than the one at takeover start.
                    if (item.Takeover != null &&
                        (item.Ownership == null || !item.Ownership.Waiting) &&
                        TakeoverSettled(item, now))
                    {
                        RemoveAt(index);
                    }
                }
                catch (Exception exception)
                {
                    Plugin.Warn("Mob bridge frame failed; mob=" + item.Data.m_uid +
                        "; error=" + exception);
                    RemoveAt(index);
                }
            }
            for (int index = ownerGains.Count - 1; index >= 0; index--)
            {
                OwnerGain gain = ownerGains[index];
                if (gain.PresentationFrame == frame)
                {
                    continue;
                }
                gain.PresentationFrame = frame;
                // A blend whose actor or visual was destroyed or deactivated is dropped, as is one
                // whose motion has settled.
                if (!gain.Actor || !gain.Visual || !gain.Visual.gameObject.activeInHierarchy)
                {
                    RestoreOwnerGain(gain);
                    ownerGains.RemoveAt(index);
                }
                else if (ComputeOwnerGainPose(gain, now))
                {
                    RestoreOwnerGain(gain);
                    ownerGains.RemoveAt(index);
                }
            }
            // The callbacks stay attached only while either list has entries.
            if (tracks.Count == 0 && ownerGains.Count == 0)
            {
                Unsubscribe();
            }
        }

        /// <summary>
        /// Ends every presentation immediately. Recordings still open are closed, each handoff gets
        /// a final Finish, proxies are disposed, owner gains are restored and callbacks are
        /// unhooked.
        /// </summary>
        internal static void Stop()
        {
            Restore();
            // Ownership watches are dropped wholesale here instead of per track.
            MobBridgeEffects.OwnershipSynced = null;
            ownershipSync = null;
            foreach (Track item in tracks)
            {
                if (!item.Observer && !item.History.Closed)
                {
                    CloseRecording(item, "presentation stopped");
                }
                Finish(item, true);
                if (item.Hit != null)
                {
                    item.Hit.Dispose();
                }
                if (item.Effects != null)
                {
                    item.Effects.Dispose();
                }
                // A Body is disposed instead of the Animation it supplied. The Animation is
                // disposed directly only for tracks without a Body, which are observer tracks.
                if (item.Body != null)
                {
                    item.Body.Dispose();
                }
                else if (item.Animation != null)
                {
                    item.Animation.Dispose();
                }
                if (item.Skin != null)
                {
                    item.Skin.Dispose();
                }
            }
            tracks.Clear();
            foreach (OwnerGain gain in ownerGains)
            {
                RestoreOwnerGain(gain);
            }
            ownerGains.Clear();
            Unsubscribe();
        }

        private static string Number(float value)
        {
            return value.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Takes a clock report from the destination. It is used only by the track whose id, token
        /// and revision match and whose handoff is still live (owner is the destination at revision
        /// + 1), and the first such track ends the search.
        /// </summary>
        internal static void ObserveClock(ZDOID id, uint revision,
            uint token, long tick, float simulationTime, float sampleTime,
            Vector3 position, Quaternion rotation, Vector3 velocity,
            float attackTime, string attack, float aiSimulation, double now,
            bool attackActive = false)
        {
            for (int index = 0; index < tracks.Count; index++)
            {
                Track track = tracks[index];
                if (track.Data == null || track.Data.m_uid != id ||
                    track.Token != token || track.Revision != revision ||
                    track.Data.GetOwner() != track.Destination ||
                    track.Data.OwnerRevision != revision + 1U)
                {
                    continue;
                }
                // The gap is measured against the previous frame before Observe overwrites it, so
                // it is the wall spacing between two consecutive destination samples.
                float sampleGap = sampleTime -
                    track.DestinationFrame.SampleTime;
                bool simulationAdvanced = simulationTime >
                    track.DestinationFrame.Simulation;
                // Observe rejects reports it will not take, and then nothing else is updated.
                if (!track.DestinationFrame.Observe(tick, simulationTime,
                    sampleTime, position, rotation, velocity,
                    attackTime, attack, aiSimulation, attackActive))
                {
                    return;
                }
                bool firstClock = !track.ClockSeen;
                // During takeover only the clock, cadence and rate estimates are kept current.
                // Delivery delay and route estimates no longer matter once playback has stopped.
                if (track.Takeover != null)
                {
                    track.ClockSeen = true;
                    track.DestinationSimulation = Math.Max(
                        track.DestinationSimulation, simulationTime);
                    track.DestinationSampleWall = now;
                    if (!firstClock)
                    {
                        track.DestinationInterval =
                            MobBridgeClockCadence.ObserveInterval(
                                track.DestinationInterval, sampleGap);
                    }
                    // Rate estimates are fed only from ticks above zero.
                    if (tick > 0)
                    {
                        track.AiRate.Observe(aiSimulation, simulationTime);
                    }
                    if (tick > 0 && track.Rate.Observe(
                        simulationTime, sampleTime))
                    {
                        track.Timeline.ObserveRealRate(track.Rate.Estimate,
                            track.DestinationInterval);
                        if (!track.Observer)
                        {
                            track.TargetTimeline.ObserveRates(
                                track.Rate.Estimate, MobBridgeProtocol.GameRate);
                        }
                    }
                    return;
                }
                // The gap is counted as a physics interval only when the destination is just short
                // of the matching horizon, within one cadence interval. For example, with a 2.0 s
                // horizon, a 0.1 s interval and simulation at 1.95, it counts; at 1.8 it does not.
                if (simulationAdvanced &&
                    simulationTime < track.MatchingHorizon &&
                    track.MatchingHorizon - simulationTime < MobBridgeClockCadence.Interval)
                {
                    track.PhysicsInterval = Math.Max(
                        track.PhysicsInterval, sampleGap);
                }
                // The first clock only starts the cadence, and later gaps refine it.
                if (!firstClock)
                {
                    track.DestinationInterval =
                        MobBridgeClockCadence.ObserveInterval(
                            track.DestinationInterval, sampleGap);
                }
                track.ClockSeen = true;
                track.DestinationSimulation = Math.Max(
                    track.DestinationSimulation, simulationTime);
                track.DestinationSampleWall = now;
                // Delivery is judged from wall time since the track began against the
                // destination's sample time.
                float delay = track.Timeline.ObserveDelivery(
                    (float)Math.Max(0.0, now - track.Started), sampleTime);
                // When the delay estimate changes, the expected match point is recomputed for the
                // new route latency (latency plus delay), and the delay is remembered so an
                // unchanged value does not redo it.
                if (track.Timing != null && delay != track.PlannedDelay)
                {
                    track.Timeline.ExpectMatch(
                        track.Timing.MatchForRoute(track.Latency + delay), delay);
                    track.PlannedDelay = delay;
                }
                // The route estimate is wall time since start minus the sample time, floored at 1
                // ms. For example, starting at 10.0 with now 10.5 and sample time 0.3 gives 0.2 s.
                if (!track.Observer)
                {
                    track.TargetTimeline.ObserveRoute(
                        (float)Math.Max(
                            0.001, now - track.Started - sampleTime));
                }
                track.Timeline.ObserveReal(now, false);
                if (tick > 0)
                {
                    track.AiRate.Observe(aiSimulation, simulationTime);
                }
                if (tick > 0 && track.Rate.Observe(
                    simulationTime, sampleTime))
                {
                    track.Timeline.ObserveRealRate(track.Rate.Estimate,
                        track.DestinationInterval);
                }
                if (!track.Observer)
                {
                    track.TargetTimeline.ObserveRates(
                        track.Rate.Estimate, MobBridgeProtocol.GameRate);
                }
                return;
            }
        }

        /// <summary>
        /// False retires the track. It returns false when any part is destroyed or dead, the ZDO is
        /// invalid, or the clock is before Started.
        /// </summary>
        private static bool Valid(Track item, double now)
        {
            if (item.Actor == null || !item.Visual ||
                !item.View || !item.View.IsValid() || item.Hit == null ||
                !item.Hit.Alive || !item.Data.IsValid() || item.Actor.IsDead() ||
                now < item.Started)
            {
                return false;
            }
            // During takeover, a new owner revision rebases the blend toward the new owner instead
            // of ending it.
            if (item.Takeover != null)
            {
                if (item.Data.OwnerRevision != item.CorrectionRevision)
                {
                    OwnershipChanged(item, now);
                }
                return true;
            }
            // Ownership moved away from the expected destination or revision before the
            // destination caught up. Takeover then starts from the previous frame's time and is
            // immediately rebased for the actual owner.
            if (item.Data.GetOwner() != item.Destination ||
                item.Data.OwnerRevision != item.Revision + 1U)
            {
                BeginTakeover(item, item.Last, true);
                OwnershipChanged(item, now);
            }
            return true;
        }

        /// <summary>
        /// Does nothing unless a watch is pending. The shared callback is cleared when no watched
        /// sync remains.
        /// </summary>
        private static void RemoveOwnershipWatch(Track item)
        {
            if (item.Ownership == null || !item.Ownership.Waiting)
            {
                return;
            }
            if (ownershipSync != null && !object.ReferenceEquals(
                item.Ownership.Sync, null))
            {
                ownershipSync.Remove(item.Ownership.Sync);
            }
            item.Ownership.Waiting = false;
            if (ownershipSync == null || ownershipSync.Count == 0)
            {
                ownershipSync = null;
                MobBridgeEffects.OwnershipSynced = null;
            }
        }

        /// <summary>
        /// Placement is dropped so it is rebuilt for the new owner. Recording CorrectionRevision
        /// stops Valid from repeating this for the same revision.
        /// </summary>
        private static void OwnershipChanged(Track item, double now)
        {
            item.Placement = null;
            RemoveOwnershipWatch(item);
            item.CorrectionRevision = item.Data.OwnerRevision;
            if (item.Ownership == null)
            {
                item.Ownership = new OwnershipBlend();
            }
            // When this client is the new owner, the rebase waits for ZSyncTransform's private
            // m_wasOwner flag, read through a field accessor built once. Until the flag is set,
            // OwnershipSynced is registered and the method returns without rebasing.
            if (item.View.IsOwner())
            {
                ZSyncTransform sync = item.Actor.GetComponent<ZSyncTransform>();
                if (sync)
                {
                    if (syncWasOwner == null)
                    {
                        syncWasOwner = FieldReader.Create<ZSyncTransform, bool>(
                            AccessTools.Field(typeof(ZSyncTransform),
                                "m_wasOwner"));
                    }
                    if (!syncWasOwner(sync))
                    {
                        item.Ownership.Sync = sync;
                        item.Ownership.Waiting = true;
                        if (ownershipSync == null)
                        {
                            ownershipSync = new Dictionary<ZSyncTransform, Track>();
                        }
                        ownershipSync[sync] = item;
                        MobBridgeEffects.OwnershipSynced = OwnershipSynced;
                        return;
                    }
                }
            }
            RebaseOwnership(item, now);
        }

        /// <summary>
        /// Callback from the effects layer. It acts only for a watched sync whose m_wasOwner is now
        /// set, and rebases only if the revision has not moved again and this client still owns the
        /// mob.
        /// </summary>
        private static void OwnershipSynced(ZSyncTransform sync)
        {
            Track item;
            if (ownershipSync == null || !ownershipSync.TryGetValue(sync, out item) ||
                !syncWasOwner(sync))
            {
                return;
            }
            RemoveOwnershipWatch(item);
            if (item.Data.IsValid() &&
                item.Data.OwnerRevision == item.CorrectionRevision &&
                item.View.IsOwner())
            {
                RebaseOwnership(item, Time.realtimeSinceStartupAsDouble);
            }
        }

        /// <summary>
        /// Restarts the takeover blend toward the current owner's transform from the pose now
        /// presented. TakeoverStartTick is reset, so settling waits for a fresh destination tick.
        /// </summary>
        private static void RebaseOwnership(Track item, double now)
        {
            item.TakeoverStartTick = item.DestinationFrame.Tick;
            Vector3 position;
            Quaternion rotation;
            Vector3 motion;
            TakeoverTarget(item, now, out position, out rotation, out motion);
            Vector3 correction = item.PresentedPosition - position;
            float distance = correction.magnitude;
            float turn = Quaternion.Angle(item.PresentedRotation, rotation);
            // Both durations are capped at twice the recorded length: one for the world pose, one
            // for the model's local pose. The longer of the two is used, so neither visibly snaps.
            float priorSeconds = Math.Max(0.001f, item.History.End);
            float speed = Math.Max(item.Actor.m_speed, motion.magnitude);
            float frame = RenderFrameSeconds();
            float readySeconds = OwnerReadySeconds(item, frame);
            float seconds = MobBridgeTakeover.SettleForPlaybackCapped(
                2.0f * priorSeconds, distance, turn, speed,
                item.Actor.m_turnSpeed, readySeconds, frame);
            seconds = Math.Max(seconds, MobBridgeTakeover.SettleForPlaybackCapped(
                2.0f * priorSeconds,
                (item.LocalPosition - item.Visual.localPosition).magnitude,
                Quaternion.Angle(item.LocalRotation, item.Visual.localRotation),
                speed, item.Actor.m_groundTiltSpeed, readySeconds, frame));
            // The current presented model pose is kept, and ComputeModelPose blends away from it
            // by OwnershipWeight.
            item.Ownership.ModelPosition = item.LocalPosition;
            item.Ownership.ModelRotation = item.LocalRotation;
            item.Takeover.RebaseOwnership(now, seconds, item.PresentedRotation,
                position, rotation, motion);
        }

        /// <summary>
        /// Steps one track for this frame. First, playback is advanced and compared with the
        /// destination's clock to decide whether to start the takeover; then the takeover blend is
        /// fed its target.
        /// </summary>
        private static void Advance(Track item, double now)
        {
            double previous = item.Last;
            item.Last = now;
            // If the destination clock and the recording both already reached the time played at
            // the previous frame, takeover starts at that earlier time, so the presented pose does
            // not run past the destination.
            if (item.Takeover == null && !item.Frozen.HasValue &&
                item.ClockSeen && item.DestinationSimulation > 0.0f &&
                item.DestinationSimulation + 0.000001f >=
                    item.Timeline.FakeTime(previous) &&
                item.History.End + 0.000001f >= item.Timeline.FakeTime(previous))
            {
                BeginTakeover(item, previous);
            }
            if (item.Takeover == null)
            {
                // Observer playback also manages starvation: if samples stop arriving past the 50
                // ms allowance, the input buffer adjusts.
                if (item.Observer)
                {
                    item.Timeline.ManageInputBuffer(item.History.End,
                        (float)Math.Max(0.0, now - item.InputAt), 0.050f,
                        item.History.Closed);
                }
                float destinationInterval = item.DestinationInterval;
                float physicsInterval = item.OwnerStep;
                // Near the matching horizon the expected destination interval is narrowed to the
                // physics cadence: the larger of the measured physics gap and the owner step
                // divided by the rate.
                if (item.ClockSeen && item.DestinationSimulation <
                    item.MatchingHorizon &&
                    item.MatchingHorizon - item.DestinationSimulation < MobBridgeClockCadence.Interval)
                {
                    destinationInterval = Math.Min(destinationInterval,
                        Math.Max(item.PhysicsInterval,
                            physicsInterval / item.Rate.Estimate));
                }
                // A closed observer recording can play only up to its last sample. Otherwise the
                // buffer targets how far the recording will reach by its deadline.
                item.Timeline.ManageBuffer(
                    item.Observer && item.History.Closed ? item.History.End :
                        item.History.Horizon(item.History.Deadline),
                    item.DestinationSimulation,
                    item.ClockSeen ? (float)Math.Max(
                        0.0, now - item.DestinationSampleWall) : 0.0f,
                    item.Rate.Estimate, destinationInterval, item.ClockSeen,
                    physicsInterval, Time.deltaTime);
                item.Timeline.AdvanceFrame(now, Time.deltaTime);
                // The target and body inputs are sampled only while the recording still accepts
                // input.
                if (!item.Observer && item.History.AcceptsInput(now))
                {
                    item.TargetTimeline.Observe(now);
                    item.Body.ObserveInputs();
                }
                // If no destination clock arrived by 0.25 s after the expected first arrival, real
                // time is assumed to have started then. For example, a 0.2 s arrival starts it
                // 0.45 s after Started.
                if (!item.Timeline.RealStarted &&
                    now >= item.Started + item.FirstArrival + 0.25)
                {
                    item.Timeline.ObserveReal(
                        item.Started + item.FirstArrival + 0.25, true);
                }
                // Steers playback so it meets the destination's reported simulation time, allowing
                // for the age of that report.
                float target = ObservedDestination(item);
                item.Timeline.MatchHorizon(now, target,
                    (float)(now - item.DestinationSampleWall));
                AdvanceSimulation(item, false);
                // Playback time never exceeds the last recorded sample.
                float sample = Math.Min(item.History.End,
                    item.Timeline.FakeTime(now));
                bool localEnd = item.History.Closed &&
                    sample + 0.000001f >= item.History.End;
                bool observed = item.ClockSeen && target > 0.0f &&
                    target + 0.000001f >= sample;
                // A frozen simulation waits until playback reaches the end of the recording.
                // Takeover then needs the destination past the frozen time and at or beyond the
                // simulation's decision tick.
                if (item.Frozen.HasValue)
                {
                    if (!localEnd)
                    {
                        return;
                    }
                    if (item.ClockSeen &&
                        target + 0.00001f >= item.Frozen.Value &&
                        item.DestinationFrame.Tick >=
                            item.Simulation.DecisionTick)
                    {
                        BeginTakeover(item, now);
                    }
                    return;
                }
                // The ordinary case: the destination's clock has reached the time being shown.
                if (observed && !item.Frozen.HasValue)
                {
                    BeginTakeover(item, now);
                }
            }
            // Each frame during takeover, the blend gets the live target and velocity.
            if (item.Takeover != null)
            {
                Vector3 position;
                Quaternion rotation;
                Vector3 velocity;
                TakeoverTarget(item, now, out position, out rotation, out velocity);
                item.Takeover.AdvancePosition(position, now, velocity);
            }
        }

        /// <summary>
        /// Returns 0 until the first destination clock, so callers treat the destination as not
        /// started.
        /// </summary>
        private static float ObservedDestination(Track item)
        {
            if (!item.ClockSeen)
            {
                return 0.0f;
            }
            return item.DestinationSimulation;
        }

        /// <summary>
        /// Extends a non-observer recording up to the horizon the timeline allows at item.Last.
        /// Observer and closed recordings are skipped.
        /// </summary>
        private static void AdvanceSimulation(Track item, bool unused)
        {
            if (item.Observer || item.History.Closed)
            {
                return;
            }
            try
            {
                float horizon = item.History.Horizon(item.Last);
                bool quit = item.Last >= item.History.Deadline;
                float simulationTime;
                float customSeconds;
                bool custom;
                bool frameControl;
                // CaptureClock hands out steps until the horizon. Custom steps run the AI
                // decision, and the other steps move the body with the last decided command. AI
                // steps are spaced 50 ms divided by the AI rate, with the rate floored at 0.1; a
                // rate of 0.5 gives 0.1 s, and the floor caps it at 0.5 s.
                while (item.CaptureClock.Take(horizon, quit,
                    0.050f / Math.Max(0.1f, item.AiRate.Estimate),
                    out simulationTime, out customSeconds,
                    out custom, out frameControl))
                {
                    if (custom)
                    {
                        Vector3 targetPosition;
                        Vector3 targetVelocity;
                        Quaternion targetRotation;
                        item.TargetTimeline.Prepare(simulationTime,
                            out targetPosition, out targetVelocity,
                            out targetRotation);
                        item.Simulation.SetTargetInput(targetPosition,
                            targetVelocity, targetRotation);
                        // Once an attack has been captured, later AI steps are told an attack is
                        // in progress with age zero.
                        item.Simulation.SetAttackState(
                            item.CaptureAttack || item.Animation.InAttack,
                            item.Animation.Pending,
                            item.Body.CanMove, item.Body.Staggering,
                            item.Body.Flying, item.CaptureAttack
                                ? 0.0f : item.Animation.AttackAge);
                        NativeMobPreviewAudit.StepResult result =
                            item.Simulation.TryStep(simulationTime,
                                item.Timeline.RealStartOffset(item.Last),
                                item.Body.Position, item.Body.Rotation,
                                item.Body.Velocity, item.Body.Swimming);
                        // A step that produces nothing freezes playback at the last simulated time
                        // and closes the recording. No more movement is simulated.
                        if (!result.Produced)
                        {
                            item.Frozen = item.Simulated;
                            CloseRecording(item, null);
                            return;
                        }
                        item.Animation.Alerted = item.Simulation.Alerted;
                        // Requested attacks are queued with their simulation time.
                        // UpdateVisualAttack shows them when playback reaches that time.
                        if (item.Simulation.AttackRequested)
                        {
                            if (item.Attacks == null)
                            {
                                item.Attacks =
                                    new List<AttackEvent>(2);
                            }
                            item.Attacks.Add(new AttackEvent
                            {
                                Time = simulationTime,
                                Template = item.Simulation.VisualAttack,
                                Trigger = item.Simulation.AttackTrigger,
                                Name = item.Simulation.AttackName,
                                WeaponState = item.Simulation.WeaponState
                            });
                            item.CaptureAttack = true;
                        }
                        item.Command = result.Frame;
                    }
                    else
                    {
                        Vector3 localTarget;
                        Vector3 localVelocity;
                        Quaternion localRotation;
                        item.TargetTimeline.Prepare(simulationTime,
                            out localTarget, out localVelocity,
                            out localRotation);
                        item.Body.TargetInput(localTarget, localRotation);
                        // An invalid pose from native movement freezes and closes the recording
                        // the same way.
                        if (!item.Body.Move(item.Command, simulationTime,
                            customSeconds, frameControl))
                        {
                            item.Frozen = item.Simulated;
                            Plugin.Warn("Mob bridge native movement returned an invalid pose; " +
                                "native handoff retained.");
                            CloseRecording(item, "invalid native pose");
                            return;
                        }
                        // Only body steps add History samples, so History advances in movement
                        // steps, not AI decisions.
                        item.Simulated = simulationTime;
                        item.History.Add(item.Simulated, item.Body.Position,
                            item.Body.Rotation);
                    }
                }
                // Once wall time passes the deadline, the recording is complete.
                if (item.Last >= item.History.Deadline)
                {
                    CloseRecording(item, "complete");
                }
            }
            finally
            {
                StreamRecording(item, item.History.Closed);
            }
        }

        /// <summary>
        /// Closes History. The animation history is closed when attacks are queued or there is no
        /// Body; otherwise the Body is disposed. Non-observer tracks then publish the closed
        /// recording.
        /// </summary>
        private static void CloseRecording(Track item, string reason)
        {
            item.History.Close();
            if (item.Attacks != null && item.Attacks.Count != 0)
            {
                item.Animation.History.Close();
            }
            else if (item.Body != null)
            {
                item.Body.Dispose();
            }
            else
            {
                item.Animation.History.Close();
            }
            if (!item.Observer)
            {
                StreamRecording(item, true);
            }
        }

        [System.Diagnostics.Conditional("TML_BRIDGE_DIAGNOSTICS")]
        private static void ReportEntry(Track item)
        {
        }

        /// <summary>
        /// The takeover target is the actor's live transform. Its velocity comes from the
        /// destination's clock once a tick of 0 or more is seen, and from the actor otherwise.
        /// </summary>
        private static void TakeoverTarget(
            Track item, double now, out Vector3 position, out Quaternion rotation,
            out Vector3 velocity)
        {
            Transform current = item.Actor.transform;
            position = current.position;
            rotation = current.rotation;
            velocity = item.Actor.GetVelocity();
            if (!item.ClockSeen || item.DestinationFrame.Tick < 0)
            {
                return;
            }
            velocity = item.DestinationFrame.Velocity;
        }

        /// <summary>
        /// Not settled until the destination reports a tick newer than the one at takeover start,
        /// which keeps a stale destination pose from ending the blend.
        /// </summary>
        private static bool TakeoverSettled(Track item, double now)
        {
            if (item.TakeoverStartTick >= 0 &&
                item.DestinationFrame.Tick <= item.TakeoverStartTick)
            {
                return false;
            }
            Vector3 target;
            Quaternion rotation;
            Vector3 velocity;
            TakeoverTarget(item, now, out target, out rotation, out velocity);
            return item.Takeover.Settled(now, target);
        }

        /// <summary>
        /// Runs a shown attack until it is contradicted or finished. Otherwise it starts the next
        /// queued attack whose time playback has reached.
        /// </summary>
        private static void UpdateVisualAttack(Track item, double now, float sample)
        {
            AttackEvent visual = item.VisualAttack;
            if (visual != null)
            {
                // Animation advances by wall-clock delta until Length seconds have passed since it
                // started.
                float delta = (float)Math.Max(0.0, now - visual.LastVisualAt);
                visual.LastVisualAt = now;
                bool finished = now - visual.StartedAt >= visual.Length;
                if (!finished)
                {
                    item.Animation.AdvanceVisual(delta);
                }
                // Once checked, the destination reporting its attack inactive ends the visual
                // attack.
                if (visual.Checked && item.DestinationFrame.AttackActiveObserved &&
                    !item.DestinationFrame.AttackActive)
                {
                    item.Animation.EndVisualAttack();
                    item.VisualAttack = null;
                    return;
                }
                // The check happens once the destination's simulation passes the attack time by
                // one destination interval. An earlier attack time, a different name or an
                // inactive report cancels the attack so it is never restarted.
                if (!visual.Checked && item.ClockSeen &&
                    item.DestinationSimulation + 0.000001f >=
                        visual.Time + item.DestinationInterval)
                {
                    visual.Checked = true;
                    if (item.DestinationFrame.AttackTime + 0.000001f < visual.Time ||
                        item.DestinationFrame.Attack != visual.Name ||
                        (item.DestinationFrame.AttackActiveObserved &&
                            !item.DestinationFrame.AttackActive))
                    {
                        item.Animation.EndVisualAttack();
                        visual.Cancelled = true;
                        item.VisualAttack = null;
                    }
                }
                // An attack whose length ran out ends only if the destination never reported an
                // active flag; otherwise it continues until that flag turns off.
                if (finished && !item.DestinationFrame.AttackActiveObserved)
                {
                    item.Animation.EndVisualAttack();
                    item.VisualAttack = null;
                }
                return;
            }
            if (item.VisualAttack != null || item.Attacks == null)
            {
                return;
            }
            // Takes the first queued attack that is not started or cancelled and is due at this
            // playback time. One attack is shown at a time.
            for (int index = 0; index < item.Attacks.Count; index++)
            {
                AttackEvent candidate = item.Attacks[index];
                if (candidate.Started || candidate.Cancelled ||
                    sample + 0.000001f < candidate.Time)
                {
                    continue;
                }
                candidate.Started = true;
                candidate.StartedAt = candidate.LastVisualAt = now;
                candidate.Length = item.Animation.BeginVisualAttack(
                    candidate.Template, candidate.Trigger,
                    candidate.WeaponState, sample);
                item.VisualAttack = candidate;
                return;
            }
        }

        /// <summary>
        /// Switches from playback to blending toward the live transform. The recording is closed
        /// first, so no more simulation is appended.
        /// </summary>
        private static void BeginTakeover(Track item, double now,
            bool interrupted = false)
        {
            if (!item.History.Closed)
            {
                CloseRecording(item, "observed takeover");
            }
            Vector3 priorPosition;
            Quaternion priorRotation;
            // Join time is playback time clamped to the recording end. The prior world and model
            // poses are computed before Takeover is assigned, so they come from playback, not the
            // blend.
            float joinTime = Math.Min(item.History.End,
                item.Timeline.FakeTime(now));
            item.AnimationJoinTime = joinTime;
            item.TakeoverStartTick = item.DestinationFrame.Tick;
            ComputePose(item, now, out priorPosition, out priorRotation);
            ComputeModelPose(item, joinTime, now,
                out item.JoinModelPosition, out item.JoinModelRotation);
            Vector3 position;
            Quaternion rotation;
            Vector3 velocity;
            TakeoverTarget(item, now, out position, out rotation, out velocity);
            // The yaw correction is passed negated, as the turn from the shown pose to the target.
            float correctionYaw = -MobVisualCurve.Yaw(
                priorRotation, rotation);
            Vector3 correction = priorPosition - position;
            float distance = correction.magnitude;
            float speed = Math.Max(item.Actor.m_speed, velocity.magnitude);
            float priorSeconds = Math.Max(0.001f, joinTime);
            float frame = RenderFrameSeconds();
            float readySeconds = OwnerReadySeconds(item, frame);
            // As in RebaseOwnership, both world and model settle times are capped at twice the
            // played length, and the longer one is used.
            float seconds = MobBridgeTakeover.SettleForPlaybackCapped(
                2.0f * priorSeconds, distance, correctionYaw, speed,
                item.Actor.m_turnSpeed, readySeconds, frame);
            seconds = Math.Max(seconds, MobBridgeTakeover.SettleForPlaybackCapped(
                2.0f * priorSeconds,
                (item.JoinModelPosition - item.Visual.localPosition).magnitude,
                Quaternion.Angle(item.JoinModelRotation, item.Visual.localRotation),
                speed, item.Actor.m_groundTiltSpeed, readySeconds, frame));
            // The start velocity comes from the recording at the join time if any was recorded,
            // else from the body, else from the actor, and is scaled by the playback rate. For
            // example, 2 m/s at rate 1.1 gives 2.2.
            item.Takeover = new MobBridgeTakeover(
                now, seconds, priorPosition, priorRotation, position, rotation,
                velocity, (item.History.End > 0.0f
                    ? item.History.Velocity(joinTime) : (
                        item.Body != null
                            ? item.Body.Velocity
                            : item.Actor.GetVelocity())) * item.Timeline.PlaybackRate);
            // Recording the revision means Valid only reacts to later ownership changes. Finish
            // with final=false reports that takeover began.
            item.CorrectionRevision = item.Data.OwnerRevision;
            Finish(item, false);
        }

        /// <summary>
        /// Smallest useful settle time: the largest of one render frame, one owner step at the
        /// current rate, the destination interval (50 ms if unknown) and the protocol frame. For
        /// example, a 0.02 s step at rate 0.8 gives 0.025 s, and a 0.1 s interval then wins.
        /// </summary>
        private static float OwnerReadySeconds(Track item, float frame)
        {
            float playbackRate = item.Rate == null ? 1.0f : item.Rate.Estimate;
            float ownerStep = item.OwnerStep > 0.0f
                ? item.OwnerStep : Time.fixedDeltaTime;
            float ownerWorkerSeconds = MobBridgeTimeline.Finite(ownerStep) &&
                MobBridgeTimeline.Finite(playbackRate) && playbackRate > 0.0f
                ? ownerStep / playbackRate : frame;
            float frameBudget = MobBridgeTimeline.Finite(
                    item.DestinationInterval) && item.DestinationInterval > 0.0f
                ? item.DestinationInterval : 0.050f;
            return Math.Max(frame, Math.Max(ownerWorkerSeconds,
                Math.Max(frameBudget, MobBridgeProtocol.FrameSeconds)));
        }

        /// <summary>
        /// Uses deltaTime, then smoothDeltaTime, then 16 ms if neither is a positive finite value.
        /// </summary>
        private static float RenderFrameSeconds()
        {
            float delta = Time.deltaTime;
            if (!MobBridgeTimeline.Finite(delta) || delta <= 0.0f)
            {
                delta = Time.smoothDeltaTime;
            }
            return MobBridgeTimeline.Finite(delta) && delta > 0.0f
                ? delta : 0.016f;
        }

        /// <summary>
        /// Runs before each camera culls. Any failure stops the whole bridge and restores every
        /// visual, while the game carries on with native poses.
        /// </summary>
        private static void BeforeRender(Camera camera)
        {
            try
            {
                Tick();
                ApplyRender(camera);
            }
            catch (Exception exception)
            {
                Stop();
                Plugin.Report("Mob bridge render stopped; gameplay retained: " +
                    exception.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Only the first camera of a pass applies poses. Nested cameras are pushed onto the stack
        /// and see the poses already in place.
        /// </summary>
        private static void ApplyRender(Camera camera)
        {
            if (rendering.Count != 0)
            {
                rendering.Add(camera);
                return;
            }
            Restore();
            rendering.Add(camera);
            foreach (Track item in tracks)
            {
                if (item.Visual && item.Visual.gameObject.activeInHierarchy)
                {
                    ApplyPose(item);
                    if (item.Effects != null)
                    {
                        item.Effects.Update(item.PresentedPosition,
                            item.PresentedRotation, item.Animation);
                    }
                }
            }
            foreach (OwnerGain gain in ownerGains)
            {
                if (gain.Visual && gain.Visual.gameObject.activeInHierarchy)
                {
                    // A gain restored by Restore needs its real pose saved again before it is
                    // overwritten.
                    if (!gain.Applied)
                    {
                        gain.SavedLocalPosition = gain.Visual.localPosition;
                        gain.SavedLocalRotation = gain.Visual.localRotation;
                    }
                    gain.Visual.localPosition = gain.PresentedLocalPosition;
                    gain.Visual.localRotation = gain.PresentedLocalRotation;
                    gain.Applied = true;
                }
            }
        }

        /// <summary>
        /// Applies the prepared animation only while a pass is active and the track's pose is
        /// applied. The hit proxy follows only while the animation is blending.
        /// </summary>
        private static void BeforeDraw(Camera camera)
        {
            if (rendering.Count == 0)
            {
                return;
            }
            try
            {
                foreach (Track item in tracks)
                {
                    if (item.Applied && item.Visual)
                    {
                        item.Animation.Apply();
                        if (item.Effects != null)
                        {
                            item.Effects.Update(item.PresentedPosition,
                                item.PresentedRotation, item.Animation);
                        }
                        if (item.Animation.Blending)
                        {
                            item.Hit.Follow(item.PresentedPosition,
                                item.PresentedRotation, item.Animation);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Stop();
                Plugin.Report("Mob bridge draw stopped; gameplay retained: " +
                    exception.GetBaseException().Message);
            }
        }

        [System.Diagnostics.Conditional("TML_BRIDGE_DIAGNOSTICS")]
        private static void MeasureDraw(Camera camera)
        {
        }

        /// <summary>
        /// Saves the real local pose, then sets the world pose from the presented root pose, the
        /// model offset and the presented local rotation.
        /// </summary>
        private static void ApplyPose(Track item)
        {
            item.SavedPosition = item.Visual.localPosition;
            item.SavedRotation = item.Visual.localRotation;
            item.Applied = true;
            item.Visual.SetPositionAndRotation(ModelPosition(item),
                item.PresentedRotation * item.LocalRotation);
        }

        /// <summary>
        /// Animation is always restored. The transform is put back only if ApplyPose ran, and
        /// effects are resynced afterwards.
        /// </summary>
        private static void RestorePose(Track item)
        {
            if (item.Animation != null)
            {
                item.Animation.Restore();
            }
            if (!item.Applied)
            {
                return;
            }
            if (item.Visual)
            {
                item.Visual.localPosition = item.SavedPosition;
                item.Visual.localRotation = item.SavedRotation;
            }
            item.Applied = false;
            if (item.Effects != null && item.Actor && item.Visual)
            {
                item.Effects.Update(item.PresentedPosition,
                    item.PresentedRotation, item.Animation);
            }
        }

        /// <summary>
        /// A camera ending out of stack order restores everything at once. Otherwise, poses stay
        /// applied until the outermost camera finishes.
        /// </summary>
        private static void AfterRender(Camera camera)
        {
            if (rendering.Count == 0)
            {
                return;
            }
            if (!object.ReferenceEquals(rendering[rendering.Count - 1], camera))
            {
                Restore();
                return;
            }
            rendering.RemoveAt(rendering.Count - 1);
            if (rendering.Count == 0)
            {
                Restore();
            }
        }

        /// <summary>
        /// Puts every visual back to its real pose and empties the camera stack. Nothing is
        /// presented until the next BeforeRender.
        /// </summary>
        private static void Restore()
        {
            foreach (Track item in tracks)
            {
                RestorePose(item);
            }
            foreach (OwnerGain gain in ownerGains)
            {
                RestoreOwnerGain(gain);
            }
            rendering.Clear();
        }

        private static void RestoreOwnerGain(OwnerGain gain)
        {
            if (gain == null || !gain.Applied)
            {
                return;
            }
            if (gain.Visual)
            {
                gain.Visual.localPosition = gain.SavedLocalPosition;
                gain.Visual.localRotation = gain.SavedLocalRotation;
            }
            gain.Applied = false;
        }

        /// <summary>
        /// Advances the gain's motion toward the real drawn pose, then stores the result as a local
        /// pose under the actor. The visual must hold its real pose when this runs. Returns whether
        /// the motion has settled.
        /// </summary>
        private static bool ComputeOwnerGainPose(OwnerGain gain, double now)
        {
            Vector3 drawPosition = gain.Actor.transform.TransformPoint(
                gain.Visual.localPosition);
            Quaternion drawRotation = gain.Actor.transform.rotation *
                gain.Visual.localRotation;
            gain.Motion.AdvancePosition(drawPosition, now,
                gain.Actor.GetVelocity());
            Vector3 presentedPosition = gain.Motion.Position;
            gain.PresentedLocalPosition = gain.Actor.transform.InverseTransformPoint(
                presentedPosition);
            Quaternion presentedRotation = gain.Motion.Rotation(
                drawRotation, now);
            gain.PresentedLocalRotation = Quaternion.Inverse(
                gain.Actor.transform.rotation) * presentedRotation;
            return gain.Motion.Settled(now, drawPosition);
        }

        /// <summary>
        /// During takeover the pose is the blend's current position and rotation, eased toward the
        /// live rotation. Otherwise it is the recording sampled at the clamped playback time plus
        /// the inherited offset.
        /// </summary>
        private static void ComputePose(Track item, double now,
            out Vector3 position, out Quaternion rotation)
        {
            if (item.Takeover != null)
            {
                Vector3 target;
                Quaternion targetRotation;
                Vector3 velocity;
                TakeoverTarget(item, now, out target, out targetRotation,
                    out velocity);
                position = item.Takeover.Position;
                rotation = item.Takeover.Rotation(targetRotation, now);
                return;
            }
            float sample = Math.Min(item.History.End, item.Timeline.FakeTime(now));
            item.History.Sample(sample, out position, out rotation);
            position += item.InheritedOffset;
            rotation = rotation * item.InheritedRotation;
        }

        /// <summary>
        /// Without takeover, the model pose comes from the recorded animation root plus the
        /// inherited model offset. During takeover it moves from the join pose toward the live
        /// local pose by AnimationWeight; at weight 0.25 it is 75% join pose.
        /// </summary>
        private static void ComputeModelPose(Track item, float sample, double now,
            out Vector3 position, out Quaternion rotation)
        {
            if (item.Takeover == null)
            {
                item.Animation.History.SampleRoot(sample, out position, out rotation);
                position += item.InheritedModelOffset;
                rotation = rotation * item.InheritedModelRotation;
                return;
            }
            float weight = item.Takeover.AnimationWeight(now);
            position = item.JoinModelPosition * (1.0f - weight) +
                item.Visual.localPosition * weight;
            rotation = Quaternion.Slerp(item.JoinModelRotation,
                item.Visual.localRotation, weight);
            // After an ownership rebase, the result is blended again from the rebase snapshot by
            // OwnershipWeight.
            if (item.Ownership != null && !item.Ownership.Waiting)
            {
                float ownershipWeight = item.Takeover.OwnershipWeight(now);
                position = item.Ownership.ModelPosition * (1.0f - ownershipWeight) +
                    position * ownershipWeight;
                rotation = Quaternion.Slerp(item.Ownership.ModelRotation,
                    rotation, ownershipWeight);
            }
        }

        private static Vector3 ModelPosition(Track item)
        {
            return MobBridgePresentationPoint.ModelPosition(
                item.PresentedPosition, item.PresentedRotation,
                item.LocalPosition, item.Actor.transform.lossyScale);
        }

        /// <summary>
        /// Computes everything the next render shows for a track: root pose, placement, attack
        /// state, model pose, animation weight, effects and hit proxy.
        /// </summary>
        private static void UpdatePresentation(Track item, double now)
        {
            Vector3 previousPosition = item.PresentedPosition;
            ComputePose(item, now, out item.PresentedPosition,
                out item.PresentedRotation);
            // Placement corrects the presented position only when playback was shifted off the
            // recording's origin.
            if (!item.InheritedOffset.Equals(Vector3.zero))
            {
                if (item.Placement == null)
                {
                    item.Placement = new MobBridgePlacement(
                        item.Actor, item.PhysicsLayer);
                }
                item.PresentedPosition = item.Placement.Resolve(previousPosition,
                    item.PresentedPosition, item.PresentedRotation);
            }
            // Playback time comes from the timeline, or from the takeover's animation clock once
            // takeover has started.
            float sample = item.Takeover == null
                ? Math.Min(item.History.End,
                    item.Timeline.FakeTime(now))
                : item.Takeover.AnimationTime(item.AnimationJoinTime, now);
            UpdateVisualAttack(item, now, sample);
            ComputeModelPose(item, sample, now, out item.LocalPosition,
                out item.LocalRotation);
            float weight = MobBridgeAnimationBlend.NativeWeight(
                (float)Math.Max(0.0, now - item.Started), sample,
                item.History.Horizon(item.History.Deadline),
                item.Takeover == null
                    ? 0.0f : item.Takeover.AnimationWeight(now),
                item.Animation.History.AttackWeight(sample));
            // With no recorded animation, the native animation is used fully.
            if (item.Animation.History.End <= 0.0f)
            {
                weight = 1.0f;
            }
            // While a visual attack runs, the animation is driven live instead of sampled from the
            // recording.
            if (item.VisualAttack != null)
            {
                item.Animation.PrepareLive(ModelPosition(item),
                    item.PresentedRotation * item.LocalRotation);
            }
            else
            {
                item.Animation.Prepare(sample, weight, ModelPosition(item),
                    item.PresentedRotation * item.LocalRotation);
            }
            if (item.Effects != null)
            {
                item.Effects.Update(item.PresentedPosition, item.PresentedRotation,
                    item.Animation);
            }
            FollowHit(item, now);
        }

        /// <summary>
        /// Runs Tick so effect anchors read this frame's presented poses. Tick's per-frame guard
        /// makes repeated calls cheap.
        /// </summary>
        internal static void PrepareEffectAnchors()
        {
            Tick();
        }

        /// <summary>
        /// Returns the pose stored by the last UpdatePresentation.
        /// </summary>
        private static void CurrentPose(Track item, double now,
            out Vector3 position, out Quaternion rotation)
        {
            position = item.PresentedPosition;
            rotation = item.PresentedRotation;
        }

        private static void FollowHit(Track item, double now)
        {
            if (item.Hit == null || !item.Hit.Alive)
            {
                return;
            }
            Vector3 position;
            Quaternion rotation;
            CurrentPose(item, now, out position, out rotation);
            item.Hit.Follow(position, rotation, item.Animation);
        }

        /// <summary>
        /// Installs the five Harmony patches once. If any patch fails, the ones already applied are
        /// removed and false is returned, and callers then keep native handling.
        /// </summary>
        private static bool EnsurePresentationHooks()
        {
            if (presentationHooks != null)
            {
                return true;
            }
            Harmony created = new Harmony("examplemaker.toomanylags.fgnaddon.mobbridge.presentation");
            try
            {
                created.Patch(AccessTools.Method(typeof(Character), "Damage",
                        new Type[] { typeof(HitData) }),
                    prefix: new HarmonyMethod(typeof(MobBridgeVisual), "BeforeHit"));
                created.Patch(AccessTools.Method(typeof(EnemyHud), "UpdateHuds"),
                    prefix: new HarmonyMethod(typeof(MobBridgeVisual), "BeforeHud"),
                    finalizer: new HarmonyMethod(typeof(MobBridgeVisual), "AfterHud"));
                created.Patch(AccessTools.Method(typeof(Projectile), "FindHitObject",
                        new Type[] { typeof(Collider) }),
                    prefix: new HarmonyMethod(typeof(MobBridgeVisual), "BeforeHitObject"));
                created.Patch(AccessTools.Method(typeof(Character), "FindWeakSpotIndex",
                        new Type[] { typeof(Collider) }),
                    prefix: new HarmonyMethod(typeof(MobBridgeVisual), "BeforeWeakSpot"));
                created.Patch(AccessTools.Method(typeof(Character), "GetTopPoint"),
                    prefix: new HarmonyMethod(typeof(MobBridgeVisual), "BeforeTopPoint"));
                presentationHooks = created;
                return true;
            }
            catch (Exception exception)
            {
                created.UnpatchSelf();
                Plugin.Warn("bridge presentation hooks unavailable; native transfer retained: " +
                    exception.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Resets the HUD depth counter even when no patches are installed.
        /// </summary>
        private static void DisablePresentationHooks()
        {
            hudAnchorDepth = 0;
            if (presentationHooks == null)
            {
                return;
            }
            presentationHooks.UnpatchSelf();
            presentationHooks = null;
        }

        /// <summary>
        /// Damage against a tracked actor is decided by its hit proxy. A rejected hit returns
        /// false, which skips Character.Damage. An accepted hit is first moved to the presented
        /// pose.
        /// </summary>
        private static bool BeforeHit(Character __instance, HitData hit)
        {
            if (!__instance || hit == null)
            {
                return true;
            }
            for (int index = 0; index < tracks.Count; index++)
            {
                Track track = tracks[index];
                if (object.ReferenceEquals(track.Actor, __instance) &&
                    track.Hit != null && track.Hit.Alive)
                {
                    bool accepted = track.Hit.Accepts(hit);
                    if (accepted)
                    {
                        track.Hit.HitsFakePose(hit);
                    }
                    return accepted;
                }
            }
            return true;
        }

        /// <summary>
        /// A collider belonging to a bridge hit proxy resolves to the owning actor's GameObject,
        /// and returning false skips the original lookup.
        /// </summary>
        private static bool BeforeHitObject(Collider __0,
            ref GameObject __result)
        {
            Character actor;
            if (!MobBridgeHit.TryOwner(__0, out actor))
            {
                return true;
            }
            __result = actor ? actor.gameObject : null;
            return false;
        }

        /// <summary>
        /// Replaces the collider argument with the matching native collider before the game
        /// searches weak spots.
        /// </summary>
        private static void BeforeWeakSpot(Character __instance, ref Collider __0)
        {
            __0 = MobBridgeHit.NativeCollider(__instance, __0);
        }

        /// <summary>
        /// Advances tracks before the HUD reads them and marks that HUD code is running. The
        /// counter is raised only when tracks exist.
        /// </summary>
        private static void BeforeHud()
        {
            if (tracks.Count == 0)
            {
                return;
            }
            Tick();
            hudAnchorDepth++;
        }

        /// <summary>
        /// Harmony finalizer: it runs even when UpdateHuds throws, and returning the exception
        /// unchanged rethrows it.
        /// </summary>
        private static Exception AfterHud(Exception __exception)
        {
            if (hudAnchorDepth > 0)
            {
                hudAnchorDepth--;
            }
            return __exception;
        }

        /// <summary>
        /// Inside HUD updates, a tracked actor's top point comes from its hit proxy at the
        /// presented pose, so the HUD follows what is drawn.
        /// </summary>
        private static bool BeforeTopPoint(Character __instance, ref Vector3 __result)
        {
            if (hudAnchorDepth <= 0 || !__instance)
            {
                return true;
            }
            double now = Time.realtimeSinceStartupAsDouble;
            for (int index = 0; index < tracks.Count; index++)
            {
                Track track = tracks[index];
                if (!object.ReferenceEquals(track.Actor, __instance) ||
                    track.Hit == null || !track.Hit.Alive)
                {
                    continue;
                }
                Vector3 position;
                Quaternion rotation;
                CurrentPose(track, now, out position, out rotation);
                __result = track.Hit.TopPoint(position, rotation,
                    track.LocalRotation);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Retires one track. An open local recording is closed and published, the handoff gets a
        /// final Finish, the animation is restored before disposal, and callbacks are unhooked when
        /// nothing is left.
        /// </summary>
        private static void RemoveAt(int index)
        {
            Track item = tracks[index];
            if (!item.Observer && !item.History.Closed)
            {
                CloseRecording(item, "presentation retired");
            }
            RemoveOwnershipWatch(item);
            Finish(item, true);
            if (item.Hit != null)
            {
                item.Hit.Dispose();
            }
            if (item.Effects != null)
            {
                item.Effects.Dispose();
            }
            if (item.Body != null)
            {
                item.Animation.Restore();
                item.Body.Dispose();
            }
            else if (item.Animation != null)
            {
                item.Animation.Restore();
                item.Animation.Dispose();
            }
            if (item.Skin != null)
            {
                item.Skin.Dispose();
            }
            tracks.RemoveAt(index);
            if (tracks.Count == 0 && ownerGains.Count == 0)
            {
                Unsubscribe();
            }
        }

        /// <summary>
        /// Detaches the camera callbacks and, outside a prepared session, removes the Harmony
        /// patches. Removing a delegate that is not attached does nothing in C#.
        /// </summary>
        private static void Unsubscribe()
        {
            Camera.onPreCull -= BeforeRender;
            Camera.onPreRender -= BeforeDraw;
            Camera.onPostRender -= AfterRender;
            if (!sessionHooks)
            {
                DisablePresentationHooks();
            }
            rendering.Clear();
        }
    }
}
