/*
 * Smooths how a mob looks on this client while its network ownership passes to another peer. Start
 * hooks a handoff method with a prefix that captures a Track (root pose, velocity, intended
 * direction, aim and turn limits) and a postfix that keeps it only if the ZDO's owner and owner
 * revision show the handoff went through. Player transfers and observer calls enter through the
 * same capture and commit pair. Tick advances every track, first predicting a position and yaw
 * lead for a latency window, then reconciling and fading it once new data arrives or the window
 * ends. Camera pre-cull shifts only each mob's visual child by that lead, and post-render puts it
 * back.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TooManyLags {
  internal static class MobHandoffVisual {
    /// <summary>
    /// Per-handoff playback state. Revision is the owner revision before the handoff, so a live
    /// track expects the ZDO at Revision + 1 with Destination as owner. Times are
    /// realtimeSinceStartup seconds. Offset and Turn are the current position and yaw lead.
    /// HasState marks the move from prediction to reconcile-and-fade.
    /// </summary>
    private sealed class Track {
      internal ZDO Data;
      internal ZNetView View;
      internal Character Actor;
      internal Transform Visual;
      internal long Destination;
      internal uint Revision;
      /// <summary>
      /// Snapshot of the ZDO's data revision at acceptance; any later change ends prediction.
      /// </summary>
      internal uint DataRevision;
      internal double Started;
      internal double Last;
      internal double Received;
      internal Vector3 Origin;
      internal Vector3 Motion;
      internal Vector3 Intent;
      internal Vector3 Offset;
      internal Vector3 LastRoot;
      internal Quaternion OriginRotation;
      internal Quaternion Aim;
      internal Quaternion LastRotation;
      internal float Window;
      internal float Blend;
      internal float TurnSpeed;
      internal float Turn;
      /// <summary>
      /// Running fade multiplier already applied to Offset and Turn, starting at 1, so each tick
      /// rescales by the ratio of the new fade to this one.
      /// </summary>
      internal float Fade;
      internal bool HasState;
      internal bool Flight;
      internal float Height;
      internal BaseAI Ai;
      internal Character Target;
      internal ZDOID TargetId;
      internal bool TargetAim;
      internal bool TargetChanged;
      internal bool CheckTarget;
      internal bool Observer;
      /// <summary>
      /// Set once Accepted has stored the track, so a second commit for the same capture is
      /// ignored.
      /// </summary>
      internal bool Begun;
      internal float FlightFactor;
      internal float FlightDesired;
      internal float BaseTurnSpeed;
      internal Vector3 SavedPosition;
      internal Quaternion SavedRotation;
      /// <summary>
      /// True only between ApplyRender moving the visual and Restore writing back SavedPosition and
      /// SavedRotation.
      /// </summary>
      internal bool Applied;
      internal Vector3 TargetPoint;
      internal float TargetHorizon;
      internal float FutureWeight;
      internal float WindowGoal;
      internal float HorizonGoal;
      internal float SimTime;
      internal bool RemoteFrame;
      internal Vector3 RemotePosition;
      internal float RemoteYaw;
      internal double RemoteAt;
    }

    /// <summary>
    /// Cap on live tracks; Accepted drops the oldest entry when the list is full.
    /// </summary>
    private const int Limit = 32;
    private static readonly List<Track> tracks = new List<Track>(8);
    private static Harmony harmony;
    private static ZNet network;
    private static ZDOMan world;
    /// <summary>
    /// Compiled reader for the private current-attack field, so Busy can also catch humanoid
    /// attacks that InAttack does not report.
    /// </summary>
    private static readonly Func<Humanoid, Attack> attack =
      FieldReader.Create<Humanoid, Attack>(AccessTools.Field(typeof(Humanoid), "m_currentAttack"));
    private static readonly Func<Character, float> flightFactor =
      FieldReader.Create<Character, float>(AccessTools.Field(typeof(Character), "currentRotSpeedFactor"));

    /// <summary>
    /// Removes every track for the ZDO. Restore runs first so no removed track leaves its visual
    /// displaced, and camera hooks are dropped once nothing is left.
    /// </summary>
    internal static void Cancel(ZDOID id) {
      Restore();
      for (int i = tracks.Count - 1; i >= 0; i--) {
        if (tracks[i].Data.m_uid == id) tracks.RemoveAt(i);
      }
      if (tracks.Count == 0) Unsubscribe();
    }

    /// <summary>
    /// Client-only setup: a server or batch-mode process, or a disabled flag, leaves everything
    /// stopped. If the handoff method is missing, does not return void or fails to patch, Stop
    /// undoes any partial setup and the failure is reported instead of thrown.
    /// </summary>
    internal static void Start(Assembly obberio, bool enabled) {
      Stop();
      if (!enabled || ZNet.instance == null || ZNet.instance.IsServer() || Application.isBatchMode) return;
      try {
        Type type = obberio.GetType("FiresGhettoNetworkMod.CreatureOwnership", true);
        // Harmony argument names in BeforeCommit (__1 and __2) index into this signature, so the
        // ZDOID and long must stay in second and third place.
        MethodInfo method = AccessTools.Method(type, "OnHandOff", new Type[] { typeof(ZRpc), typeof(ZDOID), typeof(long) });
        if (method == null || method.ReturnType != typeof(void))
          throw new NotSupportedException("OBBERIO mob visual handoff site unavailable.");
        harmony = new Harmony("botanic.toomanylags.fgnaddon.mobvisual");
        harmony.Patch(method,
          prefix: new HarmonyMethod(typeof(MobHandoffVisual), "BeforeCommit"),
          postfix: new HarmonyMethod(typeof(MobHandoffVisual), "AfterCommit"));
        network = ZNet.instance;
        world = ZDOMan.instance;
        PlayerSimulation.LocalAgent.VisualCapture = CapturePlayerTransfer;
        PlayerSimulation.LocalAgent.VisualCommitted = CompletePlayerTransfer;
      } catch (Exception e) {
        Stop();
        Plugin.Report("Mob handoff visual bridge inactive: " + e.GetBaseException().Message);
      }
    }

    /// <summary>
    /// Full teardown that is safe to repeat: visuals are restored before tracks are cleared, then
    /// camera hooks, player callbacks and the patch are removed. Every exception handler here calls
    /// it.
    /// </summary>
    internal static void Stop() {
      Restore();
      tracks.Clear();
      Unsubscribe();
      PlayerSimulation.LocalAgent.VisualCapture = null;
      PlayerSimulation.LocalAgent.VisualCommitted = null;
      if (harmony != null) {
        harmony.UnpatchSelf();
        harmony = null;
      }
      network = null;
      world = null;
    }

    /// <summary>
    /// A mob that is attacking, staggering, dead, attached or riding is treated as busy; capture,
    /// advance and render all skip it and leave its native motion alone.
    /// </summary>
    private static bool Busy(Character actor) {
      if (actor.InAttack() || actor.IsStaggering() || actor.IsDead() ||
          actor.IsAttached() || actor.IsRiding())
        return true;
      Humanoid humanoid = actor as Humanoid;
      Attack current = humanoid != null ? attack(humanoid) : null;
      return current != null && !current.IsDone();
    }

    /// <summary>
    /// Server round-trip time in seconds, for example 120 ms gives 0.12. Any missing peer,
    /// non-positive reading or exception gives 0.
    /// </summary>
    private static float Rtt() {
      try {
        ZNetPeer peer = network.GetServerPeer();
        if (peer == null || !peer.IsReady() || peer.m_socket == null) return 0f;
        peer.m_socket.GetConnectionQuality(out _, out _, out int milliseconds,
          out _, out _);
        return milliseconds > 0 ? milliseconds / 1000f : 0f;
      } catch (Exception) { return 0f; }
    }

    /// <summary>
    /// Harmony prefix. The captured Track, or null, reaches AfterCommit through __state. A capture
    /// failure stops the whole bridge, so the handoff itself still runs.
    /// </summary>
    private static void BeforeCommit(ZDOID __1, long __2, out Track __state) {
      __state = null;
      try { __state = Capture(__1, __2); } catch (Exception e) {
        Stop();
        Plugin.Report("Mob visual capture stopped; native handoffs retained: " + e.GetBaseException().Message);
      }
    }

    /// <summary>
    /// Player-side transfer hook: runs the same capture as the patched handoff and returns the
    /// Track boxed as object.
    /// </summary>
    private static object CapturePlayerTransfer(ZDO data, long target) {
      Track item;
      BeforeCommit(data.m_uid, target, out item);
      return item;
    }

    internal static object CaptureSource(ZDO data, long target) {
      return CapturePlayerTransfer(data, target);
    }

    private static void CompletePlayerTransfer(object item) {
      AfterCommit(item as Track);
    }

    /// <summary>
    /// Captures only when this client owns a valid ZDO that is moving to a different, non-zero
    /// session. The target creature is kept only when the AI reports it as fresh. The window comes
    /// from the ping, passed through LatencyWindow when one is set.
    /// </summary>
    private static Track Capture(ZDOID id, long destination) {
      if (!Current() || destination == 0 || destination == ZDOMan.GetSessionID()) return null;
      ZDO data = world.GetZDO(id);
      if (data == null || !data.IsValid() || !data.IsOwner()) return null;
      ZNetView view = ZNetScene.instance.FindInstance(data);
      Character actor = view ? view.GetComponent<Character>() : null;
      if (!actor || actor is Player || Busy(actor)) return null;
      BaseAI ai = view.GetComponent<BaseAI>();
      bool fresh = ai && ObberioTargetBoundary.FreshTarget(ai);
      return CaptureModel(data, destination, data.OwnerRevision, actor.GetVelocity(),
        actor.GetMoveDir(), fresh ? ai.GetTargetCreature() : null, fresh,
        actor.IsFlying(), MobVisualCurve.Window(LatencyWindow == null ? Rtt() :
          LatencyWindow(destination, Rtt())));
    }

    /// <summary>
    /// Checks that the bridge is patched and still bound to the live network and ZDO manager. A
    /// null world is first re-read from ZDOMan.instance if the network still matches.
    /// </summary>
    private static bool Current() {
      if (world == null && object.ReferenceEquals(network, ZNet.instance))
        world = ZDOMan.instance;
      return harmony != null && object.ReferenceEquals(network, ZNet.instance) &&
             object.ReferenceEquals(world, ZDOMan.instance) && world != null &&
             ZNetScene.instance;
    }

    /// <summary>
    /// Capture seen by a third peer, which is neither source nor destination. The ZDO must still be
    /// at the source with sourceRevision, or already at the destination with sourceRevision + 1.
    /// Revisions at or above ushort.MaxValue are refused, so Revision + 1 stays within ushort
    /// range.
    /// </summary>
    internal static object CaptureObserver(ZDO data, long source,
        long destination, uint sourceRevision, ZDOID realTarget,
        Vector3 sourceVelocity, Vector3 sourceDirection,
        bool flight, float window) {
      if (!Current() || data == null || !data.IsValid() ||
          !object.ReferenceEquals(world.GetZDO(data.m_uid), data) ||
          source == 0 || destination == 0 || source == destination ||
          source == ZDOMan.GetSessionID() || destination == ZDOMan.GetSessionID() ||
          sourceRevision >= ushort.MaxValue ||
          (data.OwnerRevision != sourceRevision || data.GetOwner() != source) &&
          (data.OwnerRevision != sourceRevision + 1 ||
           data.GetOwner() != destination)) return null;
      ZDO target = realTarget.IsNone() ? null : world.GetZDO(realTarget);
      ZNetView view = target != null && target.IsValid() ?
        ZNetScene.instance.FindInstance(target) : null;
      Character actor = view ? view.GetComponent<Character>() : null;
      // The target may resolve to null locally, but fresh is still set from whether the sender
      // named a target.
      Track item = CaptureModel(data, destination, sourceRevision,
        sourceVelocity, sourceDirection, actor, !realTarget.IsNone(), flight,
        MobVisualCurve.Window(window));
      if (item != null) item.Observer = true;
      return item;
    }

    /// <summary>
    /// Same as the overload above, plus the source's rotation-speed factor. It must be finite and
    /// within 0 to 1, or nothing is captured.
    /// </summary>
    internal static object CaptureObserver(ZDO data, long source,
        long destination, uint sourceRevision, ZDOID realTarget,
        Vector3 sourceVelocity, Vector3 sourceDirection,
        bool flight, float window, float sourceRotationFactor) {
      if (!MobVisualCurve.Finite(sourceRotationFactor) ||
          sourceRotationFactor < 0 || sourceRotationFactor > 1) return null;
      Track item = CaptureObserver(data, source, destination, sourceRevision,
        realTarget, sourceVelocity, sourceDirection, flight, window) as Track;
      if (item != null) item.FlightFactor = sourceRotationFactor;
      return item;
    }

    internal static void CommitObserver(object state) {
      AfterCommit(state as Track);
    }

    /// <summary>
    /// Builds the Track shared by all capture paths. Any non-finite pose, velocity, direction, turn
    /// speed or max speed returns null, so playback never starts from a bad value.
    /// </summary>
    private static Track CaptureModel(ZDO data, long destination,
        uint sourceRevision, Vector3 velocity, Vector3 direction,
        Character target, bool fresh, bool flight, float window) {
      if (SkipPresentation != null && SkipPresentation(data)) return null;
      ZNetView view = ZNetScene.instance.FindInstance(data);
      Character actor = view ? view.GetComponent<Character>() : null;
      if (!actor || actor is Player || Busy(actor)) return null;
      // Prefab visuals are safe; colliders, rigidbodies and controllers are not.
      GameObject root = actor.GetVisual();
      Transform t = root ? root.transform : null;
      // The visual root must be a strict descendant of the actor so that restoring its local
      // transform is enough to undo the render shift.
      if (!t || t == actor.transform || !t.IsChildOf(actor.transform) ||
          root.GetComponentsInChildren<Collider>(true).Length != 0 ||
          root.GetComponentsInChildren<Rigidbody>(true).Length != 0 ||
          root.GetComponentsInChildren<ZNetView>(true).Length != 0) return null;
      Vector3 origin = actor.transform.position;
      Quaternion originRotation = actor.transform.rotation;
      if (!MobVisualCurve.Finite(origin) || !MobVisualCurve.Finite(velocity) ||
          !MobVisualCurve.Finite(originRotation)) return null;
      // Direction is flattened to the ground plane. Below 0.0001 squared length it is treated as
      // no input, and the look yaw becomes the goal.
      direction.y = 0f;
      Quaternion goal = direction.sqrMagnitude > 0.0001f ?
        Quaternion.LookRotation(direction) : actor.GetLookYaw();
      if (!MobVisualCurve.Finite(direction) || !MobVisualCurve.Finite(goal))
        return null;
      BaseAI ai = view.GetComponent<BaseAI>();
      ZDOID id = ZDOID.None;
      // With a fresh target the move direction is ignored: the goal starts at the current facing
      // and is turned toward the target when one is alive and not directly overhead.
      if (fresh) goal = originRotation;
      if (target && !target.IsDead()) {
        ZNetView targetView = target.GetComponent<ZNetView>();
        ZDO targetData = targetView && targetView.IsValid() ? targetView.GetZDO() : null;
        Vector3 point = target.transform.position;
        // The target's id is stored only if its ZDO is the registered instance, so Advance can
        // later tell when the same Character starts standing for a different object.
        if (targetData != null && targetData.IsValid() &&
            object.ReferenceEquals(world.GetZDO(targetData.m_uid), targetData))
          id = targetData.m_uid;
        Vector3 toward = point - origin;
        toward.y = 0f;
        if (MobVisualCurve.Finite(toward) && toward.sqrMagnitude > 0.0001f)
          goal = Quaternion.LookRotation(toward);
      }
      float attackTurn = flight ? actor.m_flyTurnSpeed :
        actor.IsRunning() ? actor.m_runTurnSpeed : actor.m_turnSpeed;
      if (!MobVisualCurve.Finite(attackTurn)) return null;
      float flightValue = flight ? flightFactor(actor) : 0f;
      if (!MobVisualCurve.Finite(flightValue)) return null;
      // Turn speed is clamped to 0 to 720 and scaled by the square root of the share of a
      // 90-degree turn still needed. For example, a 22.5-degree gap gives sqrt(0.25) = 0.5, so a
      // 360 deg/s mob leads at 180 deg/s.
      float nominalTurn = Math.Max(0, Math.Min(720, attackTurn));
      float needed = (float)Math.Sqrt(Math.Min(1,
        Math.Abs(MobVisualCurve.Yaw(originRotation, goal)) / 90));
      attackTurn = nominalTurn * needed;
      // Velocity is capped at 20 m/s. Intent points along the input direction with the horizontal
      // speed capped by the mob's max speed: direction (3,0,4), speed 10, max 6 gives (3.6,0,4.8).
      // A fresh target zeroes intent.
      Vector3 rootVelocity = Vector3.ClampMagnitude(velocity, 20);
      float maxSpeed = flight ? actor.IsRunning() ? actor.m_flyFastSpeed : actor.m_flySlowSpeed :
        actor.IsRunning() ? actor.m_runSpeed : actor.m_speed;
      if (!MobVisualCurve.Finite(maxSpeed)) return null;
      Vector3 horizontal = rootVelocity; horizontal.y = 0f;
      Vector3 intent = !fresh && direction.sqrMagnitude >= 0.0001f ?
        direction.normalized *
        Math.Min(horizontal.magnitude, Math.Max(0, maxSpeed)) : Vector3.zero;
      return new Track {
        Data = data, View = view, Actor = actor, Visual = t,
        Destination = destination, Revision = sourceRevision,
        Origin = origin, LastRoot = origin,
        Motion = rootVelocity, Intent = intent,
        OriginRotation = originRotation,
        LastRotation = originRotation, Aim = goal,
        Fade = 1, Window = window, TurnSpeed = attackTurn,
        Flight = flight, Ai = ai, Target = target, TargetId = id,
        TargetAim = fresh && target && !target.IsDead(),
        CheckTarget = fresh && target && ai &&
          object.ReferenceEquals(ai.GetTargetCreature(), target),
        FlightFactor = flightValue, FlightDesired = needed,
        BaseTurnSpeed = nominalTurn
      };
    }

    /// <summary>
    /// Harmony postfix and shared commit path. Any exception stops the bridge rather than reaching
    /// the handoff caller.
    /// </summary>
    private static void AfterCommit(Track __state) {
      try { Accepted(__state); } catch (Exception e) {
        Stop();
        Plugin.Report("Mob visual bridge stopped; native handoff retained: " + e.GetBaseException().Message);
      }
    }

    /// <summary>
    /// Keeps the track only if the ZDO is now owned by Destination at exactly Revision + 1. A
    /// capture whose handoff did not go through is dropped here.
    /// </summary>
    private static void Accepted(Track item) {
      if (item == null || item.Begun || !Current() || !item.View ||
          !item.Data.IsValid() || !object.ReferenceEquals(world.GetZDO(item.Data.m_uid), item.Data) ||
          item.Data.GetOwner() != item.Destination ||
          item.Revision >= ushort.MaxValue || item.Data.OwnerRevision != item.Revision + 1)
        return;
      item.Begun = true;
      if (item.Target) item.TargetPoint = item.Target.transform.position;
      item.WindowGoal = item.Window;
      // The target-lead horizon starts at half the window; TargetTiming may later move its goal.
      item.HorizonGoal = item.TargetHorizon = .5f * item.Window;
      // Visuals are restored before the list changes so no displaced transform is lost. An older
      // track for the same ZDO is replaced rather than kept alongside the new one.
      Restore();
      for (int i = tracks.Count - 1; i >= 0; i--)
        if (object.ReferenceEquals(tracks[i].Data, item.Data)) tracks.RemoveAt(i);
      if (tracks.Count >= Limit) tracks.RemoveAt(0);
      item.Started = item.Last = Time.realtimeSinceStartupAsDouble;
      item.DataRevision = item.Data.DataRevision;
      bool first = tracks.Count == 0;
      tracks.Add(item);
      // Camera hooks are added only on the empty-to-one transition, matching the Unsubscribe calls
      // when the list empties again.
      if (first) {
        Camera.onPreCull += BeforeRender;
        Camera.onPostRender += AfterRender;
      }
    }

    internal static void Tick() {
      try { AdvanceAll(); } catch (Exception e) {
        Stop();
        Plugin.Report("Mob visual playback stopped; native simulation retained: " + e.GetBaseException().Message);
      }
    }

    /// <summary>
    /// Runs once per tick. Visuals are restored first so Advance reads the simulated transforms,
    /// not shifted ones. A changed network or ZDO manager means a new session, so everything stops.
    /// </summary>
    private static void AdvanceAll() {
      if (tracks.Count == 0) return;
      Restore();
      if (!object.ReferenceEquals(network, ZNet.instance) || !object.ReferenceEquals(world, ZDOMan.instance)) {
        Stop();
        return;
      }
      double now = Time.realtimeSinceStartupAsDouble;
      for (int i = tracks.Count - 1; i >= 0; i--) {
        Track item = tracks[i];
        if (!Advance(item, now)) tracks.RemoveAt(i);
      }
      if (tracks.Count == 0) Unsubscribe();
    }

    /// <summary>
    /// Returns false to drop the track. This happens on invalid objects, an ownership change, a
    /// busy mob, an age over 2 s, a gap over 0.25 s between ticks, a root jump over 5 m, or a fully
    /// faded lead.
    /// </summary>
    private static bool Advance(Track item, double now) {
      if (!item.Actor || !item.Visual || !item.View || !item.View.IsValid() ||
          !item.Data.IsValid() || !object.ReferenceEquals(item.View.GetZDO(), item.Data) ||
          item.Data.GetOwner() != item.Destination || item.Data.OwnerRevision != item.Revision + 1 ||
          Busy(item.Actor)) return false;
      float age = (float)(now - item.Started);
      float dt = (float)(now - item.Last);
      if (age < 0 || age > 2 || dt < 0 || dt > .25f) return false;
      if (dt > 0 && (Math.Abs(item.TargetHorizon - item.HorizonGoal) > 1e-5f ||
                     (!item.HasState && Math.Abs(item.Window - item.WindowGoal) > 1e-5f))) {
        // Exponential approach with a 0.1 s time constant; dt 0.1 closes about 63% of the gap.
        // Window tracks its goal only while still predicting.
        float approach = 1 - (float)Math.Exp(-dt / .1f);
        item.TargetHorizon += (item.HorizonGoal - item.TargetHorizon) * approach;
        if (!item.HasState) item.Window += (item.WindowGoal - item.Window) * approach;
      }
      Vector3 root = item.Actor.transform.position;
      Quaternion rotation = item.Actor.transform.rotation;
      if (!MobVisualCurve.Finite(root) || !MobVisualCurve.Finite(rotation) ||
          (root - item.LastRoot).sqrMagnitude > 25f) return false;
      // A flight-mode change on the source, or a lost, dead, re-identified or AI-abandoned aim
      // target, ends prediction early. Blend is then sized from whichever lead, position or turn,
      // needs longer to recover.
      bool targetChanged = (!item.Observer && item.Flight != item.Actor.IsFlying()) ||
        item.TargetAim && (!item.Target || item.Target.IsDead() ||
        (!item.TargetId.IsNone() && item.Target.GetZDOID() != item.TargetId) ||
        (item.CheckTarget && item.Ai && !object.ReferenceEquals(item.Ai.GetTargetCreature(), item.Target)));
      if (targetChanged && !item.TargetChanged) {
        item.TargetChanged = true;
        item.HasState = true;
        item.Received = now;
        item.Blend = Math.Max(
          MobVisualCurve.Recovery(Math.Min(age, item.Window), item.Offset.magnitude,
            item.Actor.GetVelocity().magnitude),
          MobVisualCurve.Recovery(Math.Min(age, item.Window), Math.Abs(item.Turn),
            item.TurnSpeed));
        item.Flight = item.Actor.IsFlying();
      }
      // While the aim target holds, the aim point is smoothed toward the target's position. It is
      // led along the target's velocity only when another peer owns the target and it is not the
      // local player. Aim then turns at least 30 deg/s.
      if (item.TargetAim && !item.TargetChanged && item.Target && dt > 0) {
        float lead = item.HasState ?
          (float)(item.Received - item.Started) + item.Blend :
          item.Window + MobVisualCurve.Recovery(item.Window);
        float weight = item.FutureWeight = Math.Max(item.FutureWeight,
          MobVisualCurve.FutureWeight(age, lead));
        Vector3 point = item.Target.transform.position;
        ZNetView targetView = item.Target.GetComponent<ZNetView>();
        if (targetView && targetView.IsValid() && !targetView.IsOwner() &&
            !object.ReferenceEquals(item.Target, Player.m_localPlayer))
          point += MobVisualCurve.ProgressiveTargetLead(item.Target.GetVelocity(),
            item.TargetHorizon, weight);
        float approach = 1 - (float)Math.Exp(-dt / Math.Max(.03f,
          Math.Min(.15f, item.Window * .3f)));
        item.TargetPoint += (point - item.TargetPoint) * approach;
        Vector3 toward = item.TargetPoint - root;
        toward.y = 0f;
        if (MobVisualCurve.Finite(toward) && toward.sqrMagnitude > 0.0001f)
          item.Aim = Quaternion.RotateTowards(item.Aim,
            Quaternion.LookRotation(toward), Math.Max(30f, item.BaseTurnSpeed) * dt);
      }
      // Vertical lead for flyers decays with a time constant of a third of the window's recovery
      // time before HeightCorrection adds this tick's climb.
      if (item.Flight) {
        float velocity = item.Actor.GetVelocity().y;
        if (!MobVisualCurve.Finite(velocity)) return false;
        item.Height = MobVisualCurve.HeightCorrection(item.Height *
          (float)Math.Exp(-3f * dt / MobVisualCurve.Recovery(item.Window)),
          root.y - item.LastRoot.y,
          Math.Max(Math.Abs(item.Motion.y), Math.Abs(velocity)), dt);
      }
      if (!item.HasState) {
        // Prediction ends when fresh data arrives (Received = now) or when the window runs out
        // (Received = Started + Window). Either way, Blend sets how long the lead takes to fade.
        if (item.Data.DataRevision != item.DataRevision || age >= item.Window) {
          item.HasState = true;
          item.Received = item.Data.DataRevision != item.DataRevision ?
            now : item.Started + item.Window;
          item.Blend = MobVisualCurve.Recovery(Math.Min(age, item.Window),
            item.Offset.magnitude, item.Actor.GetVelocity().magnitude);
          item.Blend = Math.Max(item.Blend, MobVisualCurve.Recovery(
            Math.Min(age, item.Window), Math.Abs(item.Turn), item.TurnSpeed));
        }
      }
      // Observers with a remote preview ease toward the source's reported pose, capped at 0.25 m
      // and ±10 degrees. A preview older than 0.2 s ends prediction instead.
      if (!item.HasState && item.Observer && item.RemoteFrame) {
        if (now - item.RemoteAt > .2) {
          item.HasState = true;
          item.Received = now;
          item.Blend = MobVisualCurve.Recovery(item.Window);
        } else {
          float approach = 1 - (float)Math.Exp(-dt / .06f);
          item.Offset += (Vector3.ClampMagnitude(
            item.RemotePosition - root, .25f) - item.Offset) * approach;
          Quaternion remote = Quaternion.AngleAxis(item.RemoteYaw, new Vector3(0, 1, 0));
          float delta = Math.Max(-10, Math.Min(10,
            MobVisualCurve.Yaw(rotation, remote)));
          item.Turn += (delta - item.Turn) * approach;
        }
      } else if (!item.HasState) {
        Predict(item, root, rotation, age);
      } else {
        Vector3 velocity = item.Actor.GetVelocity();
        if (!MobVisualCurve.Finite(velocity)) return false;
        item.Offset = MobVisualCurve.Reconcile(item.Offset,
          root - item.LastRoot, velocity.magnitude, dt);
        item.Turn = MobVisualCurve.ReconcileTurn(item.Turn,
          MobVisualCurve.Yaw(item.LastRotation, rotation), item.TurnSpeed, dt);
        // Dividing by the previous Fade makes the total scaling equal the fade value. For example,
        // a fade going 1 to 0.5 to 0.25 scales by 0.5 each step.
        float held = MobVisualCurve.Fade((float)(now - item.Received), item.Blend);
        float scale = item.Fade > 0 ? held / item.Fade : 0f;
        item.Offset *= scale;
        item.Turn *= scale;
        item.Fade = held;
        if (held <= 0) return false;
      }
      item.Last = now;
      item.LastRoot = root;
      item.LastRotation = rotation;
      // Only the source peer, while still predicting, publishes its displayed pose so observers
      // can match it through ReceivePreview.
      if (!item.Observer && !item.HasState && SourcePreview != null)
        SourcePreview(item.Data, root + item.Offset + new Vector3(0, item.Height, 0),
          MobVisualCurve.Yaw(Quaternion.identity,
            MobVisualCurve.TurnOffset(item.Turn) * rotation));
      return true;
    }

    /// <summary>
    /// Accepts a preview only for an observer track that is still predicting, with matching ZDO,
    /// revision and destination. The ZDO must already be at the destination, and the preview must
    /// lie within 5 m of the mob.
    /// </summary>
    internal static void ReceivePreview(ZDO data, long source, long destination,
        uint revision, Vector3 position, float yaw) {
      if (!MobVisualCurve.Finite(position) || !MobVisualCurve.Finite(yaw) ||
          source == ZDOMan.GetSessionID() || destination == ZDOMan.GetSessionID()) return;
      foreach (Track item in tracks) {
        if (!item.Observer || item.HasState || !object.ReferenceEquals(item.Data, data) ||
            item.Revision != revision || item.Destination != destination ||
            data.OwnerRevision != revision + 1 || data.GetOwner() != destination) continue;
        if ((position - item.Actor.transform.position).sqrMagnitude >= 25) continue;
        item.RemoteFrame = true;
        item.RemotePosition = position;
        item.RemoteYaw = yaw;
        item.RemoteAt = Time.realtimeSinceStartupAsDouble;
      }
    }

    /// <summary>
    /// Timing from the destination for non-observer tracks at this revision. The horizon goal is
    /// clamped to 0 to 0.5 s; for example, 0.3 s sets HorizonGoal 0.3 and, while predicting,
    /// WindowGoal from 0.6 s.
    /// </summary>
    internal static void TargetTiming(ZDO data, uint revision, float seconds) {
      if (!MobVisualCurve.Finite(seconds)) return;
      foreach (Track item in tracks) {
        if (item.Observer || !object.ReferenceEquals(item.Data, data) ||
            item.Revision != revision) continue;
        item.HorizonGoal = Math.Max(0, Math.Min(.5f, seconds));
        if (!item.HasState)
          item.WindowGoal = MobVisualCurve.Window(2f * seconds);
      }
    }

    /// <summary>
    /// SimTime never goes backwards, so the predicted lead cannot shrink from a jittery age.
    /// Horizontal motion and intent give a displacement that is then set against how far the root
    /// has actually moved since the origin.
    /// </summary>
    private static void Predict(Track item, Vector3 root, Quaternion rotation,
        float age) {
      float time = item.SimTime = Math.Max(item.SimTime, MobVisualCurve.PredictionTime(age, item.Window));
      Vector3 horizontalMotion = item.Motion; horizontalMotion.y = 0f;
      Vector3 traveled = root - item.Origin; traveled.y = 0f;
      item.Offset = MobVisualCurve.Lead(MobVisualCurve.Displacement(horizontalMotion,
        item.Intent, time), traveled);
      float maxTurn = item.Flight
        ? MobVisualCurve.FlightTurn(item.BaseTurnSpeed, item.FlightFactor,
          item.FlightDesired, time)
        : item.TurnSpeed * time;
      item.Turn = MobVisualCurve.TurnLead(item.OriginRotation, rotation, item.Aim,
        maxTurn);
    }

    private static void BeforeRender(Camera camera) {
      try { ApplyRender(camera); } catch (Exception e) {
        Stop();
        Plugin.Report("Mob visual rendering stopped; native simulation retained: " + e.GetBaseException().Message);
      }
    }

    /// <summary>
    /// Cameras can render inside one another. A nested call only pushes its camera, and at 64 deep
    /// everything is restored instead. The outermost camera applies the leads after saving each
    /// visual's local pose.
    /// </summary>
    private static void ApplyRender(Camera camera) {
      if (rendering.Count != 0) {
        if (rendering.Count >= 64) Restore();
        else rendering.Add(camera);
        return;
      }
      Restore();
      rendering.Add(camera);
      foreach (Track item in tracks) {
        if (!item.Actor || !item.Visual || !item.View || !item.View.IsValid() || item.Data.GetOwner() != item.Destination ||
            item.Data.OwnerRevision != item.Revision + 1 || Busy(item.Actor) ||
            !item.Visual.gameObject.activeInHierarchy || !item.Visual.IsChildOf(item.Actor.transform)) continue;
        Transform actor = item.Actor.transform;
        item.SavedPosition = item.Visual.localPosition;
        item.SavedRotation = item.Visual.localRotation;
        item.Applied = true;
        float dt = (float)Math.Max(0,
          Time.realtimeSinceStartupAsDouble - item.Last);
        // Offset is recomputed for the time since the last tick, so the shift keeps pace with
        // frames between ticks.
        Vector3 offset = item.HasState ? MobVisualCurve.Reconcile(item.Offset,
          actor.position - item.LastRoot, item.Actor.GetVelocity().magnitude, dt) :
          MobVisualCurve.Consume(item.Offset, actor.position - item.LastRoot);
        if (item.Flight) {
          float velocity = item.Actor.GetVelocity().y;
          if (!MobVisualCurve.Finite(velocity)) velocity = item.Motion.y;
          offset.y = MobVisualCurve.HeightCorrection(item.Height,
            actor.position.y - item.LastRoot.y,
            Math.Max(Math.Abs(item.Motion.y), Math.Abs(velocity)),
            (float)Math.Max(0, Time.realtimeSinceStartupAsDouble - item.Last));
        }
        float actorTurn = MobVisualCurve.Yaw(item.LastRotation, actor.rotation);
        float turn = item.HasState ?
          MobVisualCurve.ReconcileTurn(item.Turn, actorTurn, item.TurnSpeed, dt) :
          MobVisualCurve.ConsumeTurn(item.Turn, actorTurn);
        // Unless the target changed, the yaw lead is bounded against the aim so the visual does
        // not turn past it.
        if (!item.TargetChanged)
          turn = MobVisualCurve.BoundTurn(turn, actor.rotation, item.Aim);
        Quaternion rotation = MobVisualCurve.TurnOffset(turn);
        // Turns the visual about the actor's root by the yaw lead and then adds the position
        // offset; the actor's own transform stays where it is.
        Vector3 position = actor.position + offset +
          rotation * (item.Visual.position - actor.position);
        item.Visual.SetPositionAndRotation(position, rotation * item.Visual.rotation);
      }
    }

    /// <summary>
    /// Pops the matching camera and restores once the outermost render ends. An out-of-order camera
    /// restores at once and clears the stack.
    /// </summary>
    private static void AfterRender(Camera camera) {
      if (rendering.Count == 0) return;
      // Rendering may nest synchronously.
      if (!object.ReferenceEquals(rendering[rendering.Count - 1], camera)) {
        Restore();
        return;
      }
      rendering.RemoveAt(rendering.Count - 1);
      if (rendering.Count == 0) Restore();
    }

    private static void Restore() {
      // Exact restoration from the last captured transform baseline.
      foreach (Track item in tracks)
        if (item.Applied) {
          if (item.Visual) {
            item.Visual.localPosition = item.SavedPosition;
            item.Visual.localRotation = item.SavedRotation;
          }
          item.Applied = false;
        }
      rendering.Clear();
    }

    /// <summary>
    /// Also clears the camera stack so a later first track starts with no leftover nesting.
    /// </summary>
    private static void Unsubscribe() {
      Camera.onPreCull -= BeforeRender;
      Camera.onPostRender -= AfterRender;
      rendering.Clear();
    }

    /// <summary>
    /// Optional hooks set from outside: SourcePreview publishes the source's displayed pose,
    /// SkipPresentation vetoes capture per ZDO, and LatencyWindow maps a destination and ping to a
    /// window.
    /// </summary>
    internal static Action<ZDO, Vector3, float> SourcePreview = null;
    internal static Func<ZDO, bool> SkipPresentation = null;
    internal static Func<long, float, float> LatencyWindow = null;
    /// <summary>
    /// Stack of cameras currently between pre-cull and post-render.
    /// </summary>
    private static readonly List<Camera> rendering = new List<Camera>(4);
  }
}
