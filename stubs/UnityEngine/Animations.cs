// Stand-in for UnityEngine.Animations and UnityEngine.Playables: playables and constraints store what is set; nothing is evaluated (only what TooManyLags uses).
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    public struct PlayableGraph
    {
        internal Graph graph;

        internal sealed class Graph
        {
            internal string name;
            internal bool valid = true;
            internal bool playing;
            internal DirectorUpdateMode mode = DirectorUpdateMode.GameTime;
        }

        public static PlayableGraph Create(string name) { return new PlayableGraph { graph = new Graph { name = name } }; }

        public bool IsValid() { return graph != null && graph.valid; }

        public void Destroy() { if (graph != null) graph.valid = false; }

        public void Play() { graph.playing = true; }

        public void SetTimeUpdateMode(DirectorUpdateMode value) { graph.mode = value; }

        /// <summary>
        /// A no-op here, whereas Unity evaluates the graph's playables.
        /// </summary>
        public void Evaluate(float deltaTime) { }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimatorControllerPlayable
    {
        internal AnimatorParameters state;
        internal RuntimeAnimatorController controller;

        public static AnimatorControllerPlayable Create(PlayableGraph graph, RuntimeAnimatorController controller)
        {
            // The graph is ignored, so nothing links the playable to the graph as Unity does.
            return new AnimatorControllerPlayable { state = new AnimatorParameters(), controller = controller };
        }

        public void SetBool(int id, bool value) { state.Set(id, value); }
        public void SetFloat(int id, float value) { state.Set(id, value); }
        public void SetInteger(int id, int value) { state.Set(id, value); }
        public void SetTrigger(int id) { state.Set(id, true); }
        public void ResetTrigger(int id) { state.Remove(id); }
        public void SetLayerWeight(int layer, float weight) { state.SetLayerWeight(layer, weight); }
        public void SetSpeed(double value) { state.speed = value; }
        public void Play(int stateNameHash, int layer, float normalizedTime) { state.Play(stateNameHash, layer, normalizedTime); }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) { return state.GetState(layer); }
        /// <summary>
        /// No transitions happen here: the next state is always default and IsInTransition is
        /// false, unlike Unity.
        /// </summary>
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) { return default(AnimatorStateInfo); }
        public bool IsInTransition(int layer) { return false; }
    }

    public struct AnimationPlayableOutput
    {
        internal Animator target;
        internal AnimatorControllerPlayable source;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            return new AnimationPlayableOutput { target = target };
        }

        public void SetSourcePlayable(AnimatorControllerPlayable playable) { source = playable; }
    }

    public struct ConstraintSource
    {
        public Transform sourceTransform { get; set; }
    }

    /// <summary>
    /// Sources and offsets are only stored here; Unity's constraint also moves the transform.
    /// </summary>
    public class ParentConstraint : Behaviour
    {
        private readonly List<ConstraintSource> sources = new List<ConstraintSource>();
        private readonly List<Vector3> translationOffsets = new List<Vector3>();
        private readonly List<Vector3> rotationOffsets = new List<Vector3>();

        public int sourceCount { get { return sources.Count; } }

        public ConstraintSource GetSource(int index) { return sources[index]; }

        public void SetSource(int index, ConstraintSource source) { sources[index] = source; }

        public int AddSource(ConstraintSource source)
        {
            sources.Add(source);
            translationOffsets.Add(Vector3.zero);
            rotationOffsets.Add(Vector3.zero);
            return sources.Count - 1;
        }

        public Vector3 GetTranslationOffset(int index) { return translationOffsets[index]; }

        public Vector3 GetRotationOffset(int index) { return rotationOffsets[index]; }
    }
}
