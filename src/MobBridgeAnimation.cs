/*
 * Drives a copy of a character's visual rig with its own Animator and a manually stepped
 * PlayableGraph, or on a receiving client rebuilds the pose from network samples, and stores each
 * local bone pose in a MobBridgeAnimationHistory. On the sending side the constructor seeds the
 * mirror from the source Animator. Start or BeginVisualAttack then fire an attack trigger, and
 * Advance or AdvanceVisual step the graph and track whether the attack state is reached. Later,
 * Prepare samples the history and fixes the model placement. Apply writes the blended pose onto
 * the real bones, TryPose computes world transforms for any bone under the root, and Restore puts
 * the saved values back. The static Current is set around each graph evaluation so that animation
 * events and behaviour callbacks can reach the owning mirror.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace TooManyLags {
  // Mirrors a character's Animator on a copied rig, or replays a received pose stream on an observer.
  // The mirror's Animator and PlayableGraph live on the copied rig, never on the real character.
  internal sealed class MobBridgeAnimation : IDisposable {
    /// <summary>
    /// Maps each real bone to its slot in the pose arrays; TryPose uses a missing entry to fall
    /// back to the transform's own values.
    /// </summary>
    readonly Dictionary<Transform, int> poseIndices = new Dictionary<Transform, int>();
    /// <summary>
    /// Real bones in depth-first preorder; index 0 is the visual root.
    /// </summary>
    readonly Transform[] visible;
    /// <summary>
    /// Copied bones at the same indices as visible; on a receiver this is the same array as
    /// visible.
    /// </summary>
    readonly Transform[] shadow;
    /// <summary>
    /// Parameter types by name hash. Setters check the type first, so unknown hashes or hashes of
    /// the wrong type are ignored.
    /// </summary>
    readonly Dictionary<int, AnimatorControllerParameterType> parameters =
        new Dictionary<int, AnimatorControllerParameterType>();
    /// <summary>
    /// Last seen normalized phase of each RandomIdle behaviour; a drop in phase means the state
    /// looped.
    /// </summary>
    readonly Dictionary<RandomIdle, float> idlePhases = new Dictionary<RandomIdle, float>();
    readonly bool receiving;
    /// <summary>
    /// For each sent bone path, its index in visible, or -1 when this client has no such bone.
    /// </summary>
    readonly int[] receivedBones;
    /// <summary>
    /// World placement used for the visual root by TryPose; set by Prepare or PrepareLive, then
    /// replaced by Apply with the root's real world matrix.
    /// </summary>
    Matrix4x4 modelMatrix;
    Quaternion modelRotation;
    /// <summary>
    /// 0 uses the recorded pose fully, 1 keeps the real rig's pose, and values in between blend
    /// linearly and with Slerp.
    /// </summary>
    float realWeight;
    readonly Vector3[] positions;
    readonly Vector3[] scales;
    /// <summary>
    /// Real-rig local values captured by Apply, used by Restore and by TryPose while applied.
    /// </summary>
    readonly Vector3[] savedPositions;
    readonly Vector3[] savedScales;
    readonly Quaternion[] rotations;
    readonly Quaternion[] savedRotations;
    // Set while the mirrored graph evaluates, so behaviour and event callbacks can find their owner.
    [ThreadStatic]internal static MobBridgeAnimation Current;

    /// <summary>
    /// The mirror's own random sequence, seeded from the global state when constructed; Evaluate
    /// swaps it in.
    /// </summary>
    UnityEngine.Random.State random;
    internal bool Alerted;
    /// <summary>
    /// True during the constructor's first evaluation, so behaviour callbacks record phases without
    /// changing parameters.
    /// </summary>
    internal bool Initialising = true;
    PlayableGraph graph;
    AnimatorControllerPlayable controller;
    readonly Animator sourceAnimator;
    readonly int attackTag;
    bool disposed;
    bool applied;
    /// <summary>
    /// Pending means the trigger is set but the attack-tagged state has not been reached; entered
    /// means it has been reached since the attack began.
    /// </summary>
    bool pending;
    bool entered;
    /// <summary>
    /// Time of the last Advance; the next step is measured from here.
    /// </summary>
    float simulation;
    float speed = 1f;
    Attack attack;
    bool stopped;
    bool flying;
    internal readonly Animator Animator;
    internal readonly MobBridgeAnimationHistory History;
    internal bool JumpRequested;
    internal bool? FlightEvent;
    internal Vector3 RootMotion;
    /// <summary>
    /// Trigger hash set by BeginVisualAttack and cleared by EndVisualAttack; 0 means none.
    /// </summary>
    int visualTrigger;
    internal bool Blending { get { return realWeight > 0f; } }
    internal Transform VisualRoot { get { return shadow[0]; } }
    internal int BoneCount { get { return visible.Length; } }
    internal int TransitionLayers { get; private set; }
    internal float InitialRootGap { get; private set; }
    internal bool InAttack { get; private set; }
    internal bool Pending { get { return pending; } }
    internal float AttackAge { get; private set; }
    // Attack state is read from the mirrored Animator rather than from the snapshot's weapon hash.
    internal int CurrentTag { get { return controller.GetCurrentAnimatorStateInfo(0).tagHash; } }
    internal int NextTag {
      get { return controller.IsInTransition(0) ? controller.GetNextAnimatorStateInfo(0).tagHash : 0; }
    }
    /// <summary>
    /// Outside an attack this is 1; during one it is the attack's factor, and 0 after a Stop event.
    /// </summary>
    internal float MoveFactor { get { return attack != null && InAttack ? (stopped ? 0f : attack.m_speedFactor) : 1f; } }
    internal float TurnFactor {
      get { return attack != null && InAttack ? (stopped ? 0f : attack.m_speedFactorRotation) : 1f; }
    }

    /// <summary>
    /// Builds the copied rig under parent and seeds its controller with the source's parameters,
    /// states, layer weights and speed. It throws NotSupportedException when there is no controller
    /// or when a state machine behaviour is of an unlisted type.
    /// </summary>
    internal MobBridgeAnimation(Character actor, Transform parent) {
      Animator source = actor.GetComponentInChildren<Animator>(); sourceAnimator = source;
      Transform visualRoot = actor.GetVisual().transform;
      if (!source || !source.runtimeAnimatorController) throw new NotSupportedException("Visual attack preview requires an Animator controller.");
      // Only behaviours whose effects are mirrored below are accepted.
      foreach (StateMachineBehaviour m in source.GetBehaviours<StateMachineBehaviour>())
        if (m.GetType() != typeof(RandomIdle) && m.GetType() != typeof(AnimSetTrigger) &&
            m.GetType() != typeof(StateController))
          throw new NotSupportedException("Unreviewed visual animation behaviour: " + m.GetType().Name);

      // Real transform to copy, used to place the new Animator on the copy of the source
      // Animator's object.
      Dictionary<Transform, Transform> map = new Dictionary<Transform, Transform>();
      List<Transform> actual = new List<Transform>(), copies = new List<Transform>();
      CopyRig(visualRoot, parent, map, actual, copies); visible = actual.ToArray(); shadow = copies.ToArray();
      for (int i = 0; i < visible.Length; i++) poseIndices.Add(visible[i], i);
      positions = new Vector3[visible.Length]; rotations = new Quaternion[visible.Length];
      scales = new Vector3[visible.Length]; savedPositions = new Vector3[visible.Length];
      savedRotations = new Quaternion[visible.Length]; savedScales = new Vector3[visible.Length];
      History = new MobBridgeAnimationHistory(visible.Length);
      attackTag = Animator.StringToHash("attack");
      AttackAge = actor.GetTimeSinceLastAttack(); flying = actor.IsFlying();
      BaseAI ai = actor.GetComponent<BaseAI>();
      Alerted = ai && ai.IsAlerted();
      // The mirror's random state starts from the current global state, and the global state is
      // saved so the finally block restores it.
      random = UnityEngine.Random.state;
      MobBridgeAnimation previous = Current; UnityEngine.Random.State global = UnityEngine.Random.state;
      Current = this;
      try {
        try {
          // Placed on the copy of the source Animator's object so the same relative bone paths
          // resolve on the copied hierarchy.
          Animator = map[source.transform].gameObject.AddComponent<Animator>(); Animator.avatar = source.avatar;
          Animator.applyRootMotion = true; Animator.fireEvents = true;
          Animator.cullingMode = AnimatorCullingMode.AlwaysAnimate; Animator.logWarnings = false;
          // Animation events fired by this Animator arrive at this component.
          Animator.gameObject.AddComponent<MobBridgeAnimationRoot>().Recording = this;
          // In Manual mode the graph only advances through Evaluate, so nothing steps it behind
          // the mirror's clock.
          graph = PlayableGraph.Create("TooManyLags_VisualAttack"); graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
          // Animator.Play on a source Animator does not populate a second Animator's state cache,
          // so an AnimatorControllerPlayable supplies the same state machine and transition rules.
          // This lets Evaluate run without touching the real character's Animator.
          controller = AnimatorControllerPlayable.Create(graph, source.runtimeAnimatorController);
          AnimationPlayableOutput output = AnimationPlayableOutput.Create(graph, "Recording", Animator);
          output.SetSourcePlayable(controller);
          // Duplicate every snapshot parameter without altering the real controller.
          foreach (AnimatorControllerParameter p in source.parameters) {
            parameters.Add(p.nameHash, p.type);
            // Trigger parameters are only registered here; their current values on the source are
            // not copied.
            if (p.type == AnimatorControllerParameterType.Float) controller.SetFloat(p.nameHash, source.GetFloat(p.nameHash));
            else if (p.type == AnimatorControllerParameterType.Bool) controller.SetBool(p.nameHash, source.GetBool(p.nameHash));
            else if (p.type == AnimatorControllerParameterType.Int) controller.SetInteger(p.nameHash, source.GetInteger(p.nameHash));
          }
          for (int layer = 0; layer < source.layerCount; layer++) {
            // Preserve the captured state, its normalized time and the source layer weight.
            AnimatorStateInfo current = source.GetCurrentAnimatorStateInfo(layer);
            controller.SetLayerWeight(layer, source.GetLayerWeight(layer));
            // A fullPathHash of 0 means there is no state to resume on that layer.
            if (current.fullPathHash != 0) controller.Play(current.fullPathHash, layer, current.normalizedTime);
          }
          speed = source.speed; controller.SetSpeed(speed); graph.Play();
          // A zero-length step applies the seeded state to the copied bones without advancing
          // time.
          Evaluate(0f);
          // Behaviour callbacks during the initial evaluation do not change parameters.
          Initialising = false;
          // The first history entry, at time 0, is never flagged as an attack.
          ReadPose(visible); History.Add(0f, positions, rotations, scales, false);
        } catch { Dispose(); throw; }
      } finally { Current = previous; UnityEngine.Random.state = global; }
    }

    // The receiver has no Animator or graph; received samples fill the pose arrays.
    internal MobBridgeAnimation(Character actor, string[] paths, MobBridgeObserverPacket.Sample initial) {
      receiving = true;
      sourceAnimator = null;
      Transform visualRoot = actor.GetVisual().transform;
      Transform[] bones = visualRoot.GetComponentsInChildren<Transform>(true);
      // The sent paths may name bones this client lacks.
      int[] mapping = MapRig(paths, RigPaths(bones));
      // A bone missing on this client is marked -1 and skipped.
      List<Transform> actual = new List<Transform>();
      receivedBones = new int[paths.Length];
      for (int i = 0; i < paths.Length; i++) {
        int index = mapping[i];
        // Packs the found bones densely. For example, if paths A, B and C match local bones 0,
        // none and 5, then receivedBones is [0, -1, 1] and visible is [bone 0, bone 5].
        receivedBones[i] = index < 0 ? -1 : actual.Count;
        if (index >= 0) actual.Add(bones[index]);
      }
      visible = actual.ToArray();
      // The receiver has no copied rig.
      shadow = visible;
      for (int i = 0; i < visible.Length; i++) poseIndices.Add(visible[i], i);
      positions = new Vector3[visible.Length]; rotations = new Quaternion[visible.Length];
      scales = new Vector3[visible.Length]; savedPositions = new Vector3[visible.Length];
      savedRotations = new Quaternion[visible.Length]; savedScales = new Vector3[visible.Length];
      History = new MobBridgeAnimationHistory(visible.Length);
      ReadReceivedPose(initial); History.Add(0f, positions, rotations, scales, initial.Attack);
    }
    /// <summary>
    /// Returns, for each source path, its index in local or -1. Dictionary.Add throws on a repeated
    /// local path; RigPaths keeps equal sibling names apart by rank.
    /// </summary>
    static int[] MapRig(string[] source, string[] local) {
      Dictionary<string, int> index = new Dictionary<string, int>();
      for (int i = 0; i < local.Length; i++) index.Add(local[i], i);
      int[] result = new int[source.Length];
      for (int i = 0; i < source.Length; i++) result[i] = index.TryGetValue(source[i], out int found) ? found : -1;
      return result;
    }
    internal string[] RigPaths() { return RigPaths(visible); }
    /// <summary>
    /// Builds a unique path for each bone from segments of the form "length:name:rank/". It needs
    /// bones[0] to be the root and each parent to come before its children. For example, an only
    /// child named Hips under the root becomes "4:Hips:0/", and two siblings both named Arm get
    /// ranks 0 and 1. The length prefix stops names containing ':' or '/' from running together.
    /// </summary>
    static string[] RigPaths(Transform[] bones) {
      string[] result = new string[bones.Length];
      // Parents precede their children, so the parent path is already built.  Sibling ranks are
      // resolved in one pass per parent.
      Dictionary<Transform, string> built = new Dictionary<Transform, string>();
      Dictionary<Transform, KeyValuePair<string, int>> segments = new Dictionary<Transform, KeyValuePair<string, int>>();
      Dictionary<string, int> ranks = new Dictionary<string, int>(StringComparer.Ordinal);
      result[0] = "";
      built.Add(bones[0], "");
      for (int i = 1; i < bones.Length; i++) {
        Transform child = bones[i]; KeyValuePair<string, int> segment;
        // When a parent has several children, the first child visited fills segments for all of
        // them, so later siblings are found in the cache.
        if (!segments.TryGetValue(child, out segment)) {
          Transform parent = child.parent; int count = parent.childCount;
          if (count == 1) segment = new KeyValuePair<string, int>(child.name, 0);
          else {
            // Ranks count repeated names among one parent's children only, in child order.
            ranks.Clear();
            for (int childIndex = 0; childIndex < count; childIndex++) {
              Transform sibling = parent.GetChild(childIndex); string name = sibling.name; int rank;
              ranks.TryGetValue(name, out rank); segments.Add(sibling, new KeyValuePair<string, int>(name, rank));
              ranks[name] = rank + 1;
            }
            segment = segments[child];
          }
        }
        result[i] = built[child.parent] + segment.Key.Length + ":" + segment.Key + ":" + segment.Value + "/";
        built.Add(child, result[i]);
      }
      return result;
    }

    /// <summary>
    /// Ignores samples on a sender, after Dispose, or not newer than the last history entry. A
    /// sample whose bone count does not match adds only a root entry.
    /// </summary>
    internal void Receive(MobBridgeObserverPacket.Sample sample) {
      // Samples without a matching full pose only advance the root.
      if (!receiving || disposed || sample.Time <= History.End) return;
      if (sample.Positions != null && sample.Positions.Length == receivedBones.Length) {
        ReadReceivedPose(sample);
        History.Add(sample.Time, positions, rotations, scales, sample.Attack);
      } else History.AddRoot(sample.Time, sample.ModelPosition, sample.ModelRotation);
    }
    /// <summary>
    /// Without a matching pose, the real rig's current local values are used for the bones.
    /// </summary>
    void ReadReceivedPose(MobBridgeObserverPacket.Sample sample) {
      if (sample.Positions != null && sample.Positions.Length == receivedBones.Length) {
        for (int i = 0; i < receivedBones.Length; i++) {
          int bone = receivedBones[i]; if (bone < 0) continue;
          positions[bone] = sample.Positions[i]; rotations[bone] = sample.Rotations[i];
          scales[bone] = sample.Scales[i];
        }
      } else ReadPose(visible);
      // Server mapping zero is the captured visual root; on the receiver that is visible[0].
      positions[0] = sample.ModelPosition; rotations[0] = sample.ModelRotation;
    }
    /// <summary>
    /// Recurses depth-first preorder, so actual and copies share indices and parents precede
    /// children. The copies are bare GameObjects carrying only transforms.
    /// </summary>
    static void CopyRig(Transform source, Transform parent, Dictionary<Transform, Transform> map,
        List<Transform> actual, List<Transform> copies) {
      GameObject o = new GameObject(source.name); Transform t = o.transform; t.SetParent(parent, false);
      t.localPosition = source.localPosition; t.localRotation = source.localRotation; t.localScale = source.localScale;
      map.Add(source, t); actual.Add(source); copies.Add(t);
      for (int i = 0; i < source.childCount; i++) CopyRig(source.GetChild(i), t, map, actual, copies);
    }
    bool Has(int hash, AnimatorControllerParameterType type) {
      AnimatorControllerParameterType actual;
      return parameters.TryGetValue(hash, out actual) && actual == type;
    }
    internal void SetFloat(int hash, float value) { if (Has(hash, AnimatorControllerParameterType.Float)) controller.SetFloat(hash, value); }
    internal void SetBool(int hash, bool value) {
      // The flying flag is tracked even when the controller has no such parameter, so VisualFlight
      // can detect changes.
      if (hash == Animator.StringToHash("flying")) flying = value;
      if (Has(hash, AnimatorControllerParameterType.Bool)) controller.SetBool(hash, value);
    }
    internal void Trigger(string name) {
      if (parameters.Count == 0) return;
      int hash = Animator.StringToHash(name);
      if (Has(hash, AnimatorControllerParameterType.Trigger)) controller.SetTrigger(hash);
    }
    /// <summary>
    /// Advances to time without recording, resets the attack bookkeeping and sets statef and
    /// statei. It then fires the trigger and evaluates a zero step to see whether the attack-tagged
    /// state is current or next. If it is not, pending stays true and Advance completes the entry
    /// later. The result is recorded at time.
    /// </summary>
    internal void Start(Attack template, string trigger, int weaponState, float time) {
      Advance(time, false); RootMotion = Vector3.zero; attack = template; stopped = false; entered = false; AttackAge = 0f;
      SetFloat(Animator.StringToHash("statef"), weaponState);
      int weapon = Animator.StringToHash("statei");
      if (Has(weapon, AnimatorControllerParameterType.Int)) controller.SetInteger(weapon, weaponState);
      int hash = Animator.StringToHash(trigger); pending = Has(hash, AnimatorControllerParameterType.Trigger);
      if (pending) { controller.SetTrigger(hash); Evaluate(0f); InAttack = CurrentTag == attackTag || NextTag == attackTag; entered = InAttack; pending = !InAttack; }
      else Plugin.Warn("Mob bridge visual attack trigger unavailable; trigger=" + trigger);
      Record(time);
    }

    // Continue at the visible attack state, rather than sending its first frame through a new
    // CrossFade/cooldown. Returns the remaining local source-clip duration, including animator speed.
    internal float BeginVisualAttack(Attack template, string trigger, int weaponState, float time) {
      Advance(time, false); RootMotion = Vector3.zero; attack = template; stopped = false; entered = false; AttackAge = 0f;
      SetFloat(Animator.StringToHash("statef"), weaponState);
      int weapon = Animator.StringToHash("statei");
      if (Has(weapon, AnimatorControllerParameterType.Int)) controller.SetInteger(weapon, weaponState);
      visualTrigger = Animator.StringToHash(trigger);
      pending = Has(visualTrigger, AnimatorControllerParameterType.Trigger);
      int expected = Animator.StringToHash(template == null ? "" : template.m_attackAnimation);
      AnimatorStateInfo state;
      // On the receiving form sourceAnimator is null, so this check fails.
      if (TryAttackState(sourceAnimator, expected, out state)) {
        // Continue the visible clip at the source's observed phase and speed.
        controller.Play(state.fullPathHash, 0, state.normalizedTime);
        // Speed is floored at 0.01 so later divisions stay finite.
        speed = Math.Max(0.01f, sourceAnimator.speed); controller.SetSpeed(speed);
        // For example, a 2 s clip at normalized time 0.25 and speed 1 leaves 1.5 s.
        entered = InAttack = true; pending = false; return Remaining(state);
      }
      // The mirror has already entered the attack clip; continue it without restarting.
      if (pending && !entered && TryAttackState(controller, expected, out state)) {
        entered = InAttack = true; pending = false; return Remaining(state);
      }
      // Otherwise fire the trigger on the mirror.
      if (pending) { controller.SetTrigger(visualTrigger); Evaluate(0f);
        InAttack = CurrentTag == attackTag || NextTag == attackTag; entered = InAttack; pending = !InAttack; }
      AnimatorStateInfo current = controller.GetCurrentAnimatorStateInfo(0);
      if (current.tagHash != attackTag && controller.IsInTransition(0)) current = controller.GetNextAnimatorStateInfo(0);
      // Falls back to the whole clip length at the current speed, never below 0.001 s.
      float length = current.length / Math.Max(0.01f, speed);
      return length > 0.001f ? length : 0.001f;
    }
    /// <summary>
    /// Prefers the next state when the current one is not tagged attack and a transition is
    /// running. It fails for a missing Animator, once normalized time reaches 1, or when the clip
    /// name differs from a nonzero expected hash.
    /// </summary>
    bool TryAttackState(Animator animator, int attackHash, out AnimatorStateInfo state) {
      state = animator ? animator.GetCurrentAnimatorStateInfo(0) : default(AnimatorStateInfo);
      if (animator && state.tagHash != attackTag && animator.IsInTransition(0))
        state = animator.GetNextAnimatorStateInfo(0);
      return animator && state.normalizedTime < 1f && state.tagHash == attackTag &&
          (attackHash == 0 || state.shortNameHash == attackHash);
    }
    bool TryAttackState(AnimatorControllerPlayable playable, int attackHash, out AnimatorStateInfo state) {
      state = playable.GetCurrentAnimatorStateInfo(0);
      if (state.tagHash != attackTag && playable.IsInTransition(0)) state = playable.GetNextAnimatorStateInfo(0);
      return state.normalizedTime < 1f && state.tagHash == attackTag &&
          (attackHash == 0 || state.shortNameHash == attackHash);
    }
    float Remaining(AnimatorStateInfo state) {
      // Only the phase within one loop counts: 2.25 becomes 0.25, and -0.25 becomes 0.75.
      float normalized = state.normalizedTime % 1f; if (normalized < 0f) normalized++;
      float result = state.length * (1f - normalized) / Math.Max(0.01f, speed);
      return result > 0.001f ? result : 0.001f;
    }
    /// <summary>
    /// Steps the graph by dt without touching the simulation clock, root motion or history.
    /// </summary>
    internal void AdvanceVisual(float dt) {
      if (disposed || dt <= 0f) return;
      Evaluate(dt);
      AnimatorStateInfo state = controller.GetCurrentAnimatorStateInfo(0);
      bool inAttackState = state.tagHash == attackTag || NextTag == attackTag;
      // Age stays at 0 while in an attack-tagged state and otherwise grows by dt.
      AttackAge = inAttackState ? 0f : AttackAge + dt;
      InAttack = inAttackState;
      if (!inAttackState && !pending && entered) entered = false;
      // Leaving the attack undoes speed changes from Speed events and from BeginVisualAttack.
      if (!InAttack && speed != 1f) { speed = 1f; controller.SetSpeed(1d); }
    }
    internal void EndVisualAttack() {
      if (visualTrigger != 0) controller.ResetTrigger(visualTrigger);
      attack = null; pending = entered = false; InAttack = false; stopped = false; visualTrigger = 0;
      if (speed != 1f) { speed = 1f; controller.SetSpeed(1d); }
    }

    /// <summary>
    /// Uses the mirror's current copied pose at full weight. The root is placed at modelPosition
    /// and rotation in its parent's space, keeping its own local scale.
    /// </summary>
    internal void PrepareLive(Vector3 modelPosition, Quaternion rotation) {
      ReadPose(shadow); realWeight = 0f; modelRotation = rotation;
      Transform root = visible[0], parent = root.parent;
      // Parent's world matrix times the root's would-be local TRS gives the world matrix the root
      // would have at that world position and rotation.
      modelMatrix = parent ? parent.localToWorldMatrix * Matrix4x4.TRS(
          parent.InverseTransformPoint(modelPosition), Quaternion.Inverse(parent.rotation) * rotation, root.localScale)
          : Matrix4x4.TRS(modelPosition, rotation, root.localScale);
    }

    /// <summary>
    /// Throws after Dispose. A time not after the last step is clamped to a zero step, so nothing
    /// is evaluated but recording is still attempted.
    /// </summary>
    internal void Advance(float time, bool record) {
      if (disposed) throw new ObjectDisposedException("visual attack recording");
      float dt = Math.Max(0f, time - simulation);
      if (dt > 0f) {
        // Uses the attack flag from before this step.
        AttackAge = InAttack ? 0f : AttackAge + dt;
        Evaluate(dt); simulation = time;
        AnimatorStateInfo state = controller.GetCurrentAnimatorStateInfo(0);
        bool inAttackState = state.tagHash == attackTag || NextTag == attackTag;
        // Accumulate root motion while the attack is pending or playing.
        if (inAttackState || pending) RootMotion += Animator.deltaPosition;
        if (inAttackState) { entered = true; pending = false; }
        // Once the attack state has been entered and then left, the attack is finished and its
        // template is dropped.
        if (entered && !inAttackState) { entered = pending = false; attack = null; stopped = false; }
        InAttack = inAttackState;
        if (!InAttack && speed != 1f) { speed = 1f; controller.SetSpeed(1d); }
      }
      if (record) Record(time);
    }

    void Evaluate(float dt) {
      // Evaluate with this mirror's own random state and restore the global one afterwards, so the
      // mirror does not advance gameplay randomness.
      UnityEngine.Random.State global = UnityEngine.Random.state;
      MobBridgeAnimation previous = Current; Current = this; try {
        UnityEngine.Random.state = random; graph.Evaluate(dt);
      } finally { random = UnityEngine.Random.state; Current = previous; UnityEngine.Random.state = global; }
    }

    /// <summary>
    /// True only while this mirror is evaluating and the given Animator is its own, so callbacks
    /// can tell the mirror from the real character.
    /// </summary>
    internal static bool Own(Animator animator) { return Current != null && ReferenceEquals(Current.Animator, animator); }
    internal void BehaviourTrigger(string name, bool enable) {
      if (Initialising || string.IsNullOrEmpty(name)) return;
      int hash = Animator.StringToHash(name);
      if (Has(hash, AnimatorControllerParameterType.Trigger)) {
        if (enable) controller.SetTrigger(hash); else controller.ResetTrigger(hash);
      }
    }
    /// <summary>
    /// On entry, or when the phase falls (for example from 0.9 to 0.1 on a loop), picks the alerted
    /// idle if one is set, else a random index in [0, m_animations). It uses the mirror's random
    /// state when called inside Evaluate.
    /// </summary>
    internal void Idle(RandomIdle behaviour, AnimatorStateInfo state, bool enter) {
      float normalized = state.normalizedTime % 1f;
      if (!Initialising) {
        // Pick a new idle variant on entry and on each loop.
        float old;
        if (enter || !idlePhases.TryGetValue(behaviour, out old) || normalized < old)
          SetFloat(Animator.StringToHash(behaviour.m_valueName), Alerted && behaviour.m_alertedIdle >= 0 ?
              behaviour.m_alertedIdle : UnityEngine.Random.Range(0, behaviour.m_animations));
      }
      // The phase is stored even while initialising, so the first loop after setup is detected.
      idlePhases[behaviour] = normalized;
    }
    internal void VisualSpeed(float value) { speed = value; controller.SetSpeed(speed); }
    internal void VisualStop() { stopped = true; }
    /// <summary>
    /// Fires takeoff or landing only when the state changes; FlightEvent keeps the last value for
    /// later reading.
    /// </summary>
    internal void VisualFlight(bool value) {
      if (flying != value) Trigger(value ? "fly_takeoff" : "fly_land");
      FlightEvent = flying = value;
    }
    internal void VisualHit() {
      // Attacks that toggle flying do so on hit.
      if (attack != null && attack.m_toggleFlying) VisualFlight(!flying);
    }
    /// <summary>
    /// Skips times not after the last history entry; the attack flag also counts a pending trigger.
    /// </summary>
    void Record(float time) {
      if (time <= History.End) return; ReadPose(shadow);
      History.Add(time, positions, rotations, scales, InAttack || pending);
    }
    void ReadPose(Transform[] rig) {
      for (int i = 0; i < rig.Length; i++) {
        positions[i] = rig[i].localPosition; rotations[i] = rig[i].localRotation; scales[i] = rig[i].localScale;
      }
    }

    /// <summary>
    /// Throws while a pose is applied. At full real weight the history is not sampled, because only
    /// the real pose is used.
    /// </summary>
    internal void Prepare(float time, float realWeight, Vector3 modelPosition, Quaternion rotation) {
      if (applied) throw new InvalidOperationException("Cannot prepare a pose over an applied rig.");
      if (realWeight < 1f) History.Sample(time, positions, rotations, scales);
      this.realWeight = realWeight; modelRotation = rotation;
      Transform root = visible[0], parent = root.parent;
      modelMatrix = parent ? parent.localToWorldMatrix * Matrix4x4.TRS(
          parent.InverseTransformPoint(modelPosition), Quaternion.Inverse(parent.rotation) * rotation, root.localScale)
          : Matrix4x4.TRS(modelPosition, rotation, root.localScale);
    }
    /// <summary>
    /// Walks from source up to the root, multiplying each bone's local TRS, then places the result
    /// with modelMatrix. It returns false for a null transform or one outside the root. The root
    /// itself contributes only modelMatrix and modelRotation.
    /// </summary>
    internal bool TryPose(Transform source, out Vector3 position, out Quaternion rotation, out Vector3 scale) {
      position = scale = Vector3.zero; rotation = Quaternion.identity;
      if (!source || !source.IsChildOf(visible[0])) return false;
      Matrix4x4 local = Matrix4x4.identity;
      for (Transform t = source; t != visible[0]; t = t.parent) {
        int i; bool mapped = poseIndices.TryGetValue(t, out i);
        Vector3 p; Quaternion q; Vector3 s;
        // At full real weight the real pose is wanted; while applied it sits in the saved arrays,
        // otherwise on the transform.
        if (mapped && realWeight >= 1f) { p = applied ? savedPositions[i] : t.localPosition; q = applied ? savedRotations[i] : t.localRotation; s = applied ? savedScales[i] : t.localScale; }
        else { p = mapped ? positions[i] : t.localPosition; q = mapped ? rotations[i] : t.localRotation; s = mapped ? scales[i] : t.localScale;
          // While applied the transform holds the written blend, so the blend is rebuilt from the
          // recorded and saved values.
          if (mapped && applied && realWeight > 0f) { p = p * (1f - realWeight) + savedPositions[i] * realWeight; q = Quaternion.Slerp(q, savedRotations[i], realWeight); s = s * (1f - realWeight) + savedScales[i] * realWeight; }
          else if (mapped && !applied && realWeight > 0f) { p = p * (1f - realWeight) + t.localPosition * realWeight; q = Quaternion.Slerp(q, t.localRotation, realWeight); s = s * (1f - realWeight) + t.localScale * realWeight; } }
        local = Matrix4x4.TRS(p, q, s) * local;
        // Prepending each parent's rotation builds the product from the root's child down to
        // source.
        rotation = q * rotation;
      }
      // lossyScale is an approximation when skewed scales are involved.
      Matrix4x4 whole = modelMatrix * local; position = whole.MultiplyPoint3x4(Vector3.zero);
      scale = whole.lossyScale; rotation = modelRotation * rotation; return true;
    }

    // Write the prepared pose onto the real rig, blended by the real weight.
    internal void Apply() {
      if (applied) return; applied = true;
      // After this, TryPose places bones relative to the actual root rather than the prepared
      // model placement.
      modelMatrix = visible[0].localToWorldMatrix; modelRotation = visible[0].rotation;
      // Save each bone so Restore can put it back.
      for (int i = 1; i < visible.Length; i++) {
        // Destroyed bones are skipped.
        Transform t = visible[i]; if (!t) continue;
        savedPositions[i] = t.localPosition; savedRotations[i] = t.localRotation; savedScales[i] = t.localScale;
        // At full real weight the bone is only saved, not changed.
        if (realWeight >= 1f) continue;
        if (realWeight > 0f) {
          t.localPosition = positions[i] * (1f - realWeight) + savedPositions[i] * realWeight;
          t.localRotation = Quaternion.Slerp(rotations[i], savedRotations[i], realWeight);
          t.localScale = scales[i] * (1f - realWeight) + savedScales[i] * realWeight;
        } else {
          t.localPosition = positions[i]; t.localRotation = rotations[i]; t.localScale = scales[i];
        }
      }
    }
    /// <summary>
    /// At full real weight Apply changed nothing, so there is nothing to write back.
    /// </summary>
    internal void Restore() {
      if (!applied) return;
      for (int i = 1; realWeight < 1f && i < visible.Length; i++)
        if (visible[i]) { visible[i].localPosition = savedPositions[i]; visible[i].localRotation = savedRotations[i]; visible[i].localScale = savedScales[i]; }
      applied = false;
    }

    /// <summary>
    /// Safe to call repeatedly. It closes the history and destroys the graph only on the sending
    /// form, which is the only form that creates one.
    /// </summary>
    public void Dispose() {
      if (disposed) return; disposed = true;
      History.Close();
      if (!receiving && graph.IsValid()) graph.Destroy();
    }
  }

  // Receives the mirrored Animator's events; only those that change the mirrored state are forwarded.
  internal sealed class MobBridgeAnimationRoot : MonoBehaviour {
    /// <summary>
    /// Set by the mirror's constructor; each handler does nothing while it is null.
    /// </summary>
    internal MobBridgeAnimation Recording;
    void OnAnimatorMove() {
      // Present so root motion is not applied to the copied rig; it is read from deltaPosition.
    }
    void Speed(float value) { if (Recording != null) Recording.VisualSpeed(value); }
    void Stop(AnimationEvent value) { if (Recording != null) Recording.VisualStop(); }
    void Jump() { if (Recording != null) Recording.JumpRequested = true; }
    void TakeOff() { if (Recording != null) Recording.VisualFlight(true); }
    void Land() { if (Recording != null) Recording.VisualFlight(false); }
    void Hit() { if (Recording != null) Recording.VisualHit(); }
    /// <summary>
    /// Handled the same as a Hit event, so a toggling attack flips flight once per event.
    /// </summary>
    void OnAttackTrigger() { if (Recording != null) Recording.VisualHit(); }
    /// <summary>
    /// These handlers give the remaining events a receiver on the copy without changing the
    /// mirrored state.
    /// </summary>
    void FootStep(AnimationEvent value) {}
    void TrailOn() {}
    void TrailOff() {}
    void Chain() {}
    void ResetChain() {}
    void FreezeFrame(float value) {}
    void DodgeMortal() {}
    void GPower() {}
    void Die() {}
  }
}
