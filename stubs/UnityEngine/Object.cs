// Stand-in for UnityEngine.Object and the plain asset types (only what TooManyLags uses).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string objectName;
        internal bool destroyed;

        public string name { get { return GetName(); } set { SetName(value); } }

        internal virtual string GetName() { return objectName; }
        internal virtual void SetName(string value) { objectName = value; }

        // Null and destroyed objects both compare equal to null, like Unity's lifetime check.
        private static bool IsNull(Object o) { return (object)o == null || o.destroyed; }

        public static implicit operator bool(Object o) { return !IsNull(o); }

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        // Set while OnDisable/OnDestroy run; like Unity, the object still counts as alive until they return.
        internal bool destroying;

        public static void Destroy(Object obj)
        {
            if (IsNull(obj) || obj.destroying) return;
            obj.DestroyNow();
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Cloning.Instantiate(original, position, rotation);
        }

        // A memberwise copy that starts out alive.
        internal Object Copy()
        {
            Object copy = (Object)MemberwiseClone();
            copy.destroyed = false;
            copy.destroying = false;
            return copy;
        }

        internal virtual void DestroyNow()
        {
            destroying = true;
            MagicMethods.Call(this, "OnDestroy");
            destroyed = true;
        }

        public override string ToString() { return IsNull(this) ? "null" : name + " (" + GetType().FullName + ")"; }
    }

    public class ScriptableObject : Object { }

    public class StateMachineBehaviour : ScriptableObject { }

    public class Mesh : Object { }

    public class TerrainData : Object { }

    public class PhysicsMaterial : Object { }

    public class RuntimeAnimatorController : Object { }

    public class Avatar : Object { }

    public class Sprite : Object { }

    public class AsyncOperation { }

    // Finds Unity magic methods (Awake, Start, Update, OnDestroy, ...) by name in the class chain, cached per type.
    internal static class MagicMethods
    {
        private static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            lock (cache)
            {
                if (cache.TryGetValue((type, name), out MethodInfo found)) return found;
                for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
                {
                    found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (found != null) break;
                }
                cache[(type, name)] = found;
                return found;
            }
        }

        // Exceptions are logged to Console.Error like Unity logs them and do not propagate.
        internal static void Call(object target, string name)
        {
            MethodInfo method = Find(target.GetType(), name);
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException ?? e); }
            catch (Exception e) { Console.Error.WriteLine(e); }
        }
    }
}
