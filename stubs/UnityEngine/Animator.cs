// Stand-in for UnityEngine.Animator and its value types: it stores what is set; no animation is evaluated (only what TooManyLags uses).
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public class AnimatorControllerParameter
    {
        public int nameHash { get; set; }
        public AnimatorControllerParameterType type { get; set; }
    }

    public struct AnimatorStateInfo
    {
        internal int fullPath, shortName, tag;
        internal float stateLength, time;

        public int fullPathHash { get { return fullPath; } }
        public int shortNameHash { get { return shortName; } }
        public int tagHash { get { return tag; } }
        public float length { get { return stateLength; } }
        public float normalizedTime { get { return time; } }
    }

    public class AnimationEvent { }

    public class Animator : Behaviour
    {
        internal readonly AnimatorParameters values = new AnimatorParameters();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public bool fireEvents { get; set; } = true;
        public bool logWarnings { get; set; } = true;
        public AnimatorCullingMode cullingMode { get; set; }
        public float speed { get; set; } = 1f;
        public Vector3 deltaPosition { get; internal set; }
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
        /// <summary>
        /// Counts only layers touched by SetLayerWeight or Play, while Unity takes the layer count
        /// from the controller.
        /// </summary>
        public int layerCount { get { return values.layerCount; } }

        // A deterministic 32-bit FNV-1a hash of the UTF-8 name.
        public static int StringToHash(string name)
        {
            uint hash = 2166136261u;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                hash ^= b;
                hash *= 16777619u;
            }
            return (int)hash;
        }

        /// <summary>
        /// Always empty here; Unity returns the matching behaviours of the controller's states.
        /// </summary>
        public T[] GetBehaviours<T>() where T : StateMachineBehaviour { return new T[0]; }

        public bool GetBool(int id) { return values.Get<bool>(id); }
        public float GetFloat(int id) { return values.Get<float>(id); }
        public int GetInteger(int id) { return values.Get<int>(id); }
        public void SetBool(int id, bool value) { values.Set(id, value); }
        public void SetFloat(int id, float value) { values.Set(id, value); }

        public float GetLayerWeight(int layer) { return values.GetLayerWeight(layer); }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) { return values.GetState(layer); }
        /// <summary>
        /// Always default, and IsInTransition always false, whereas Unity reports a running
        /// transition and its target state.
        /// </summary>
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) { return default(AnimatorStateInfo); }
        public bool IsInTransition(int layer) { return false; }
    }

    // Parameter values, layer weights and played states shared by Animator and AnimatorControllerPlayable.
    internal sealed class AnimatorParameters
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();
        private readonly Dictionary<int, float> weights = new Dictionary<int, float>();
        private readonly Dictionary<int, AnimatorStateInfo> states = new Dictionary<int, AnimatorStateInfo>();
        internal int layerCount;
        internal double speed = 1.0;

        internal T Get<T>(int id) { return values.TryGetValue(id, out object v) && v is T t ? t : default(T); }
        internal void Set(int id, object value) { values[id] = value; }
        internal void Remove(int id) { values.Remove(id); }

        internal float GetLayerWeight(int layer) { return weights.TryGetValue(layer, out float w) ? w : layer == 0 ? 1f : 0f; }
        internal void SetLayerWeight(int layer, float weight) { weights[layer] = weight; Grow(layer); }

        internal AnimatorStateInfo GetState(int layer) { return states.TryGetValue(layer, out AnimatorStateInfo s) ? s : default(AnimatorStateInfo); }

        internal void Play(int hash, int layer, float normalizedTime)
        {
            AnimatorStateInfo s = GetState(layer);
            // The single given hash fills both the full-path and short-name hashes, and length and
            // tag keep their earlier values; Unity resolves the actual state.
            s.fullPath = hash;
            s.shortName = hash;
            if (!float.IsNegativeInfinity(normalizedTime)) s.time = normalizedTime;
            states[layer] = s;
            Grow(layer);
        }

        private void Grow(int layer) { if (layer >= layerCount) layerCount = layer + 1; }
    }
}
