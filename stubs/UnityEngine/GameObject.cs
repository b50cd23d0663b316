// Stand-in for UnityEngine's GameObject/Component/Behaviour/MonoBehaviour hierarchy (only what TooManyLags uses).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        internal SceneManagement.Scene scene;


        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
            EngineLoop.Register(this);
        }

        public Transform transform { get; }

        public int layer { get; set; }

        public bool activeSelf { get { return active; } }

        public bool activeInHierarchy
        {
            get { return !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        // Unity runs a script's Awake when its object is first active in the hierarchy: on AddComponent, or later on activation.
        public void SetActive(bool value)
        {
            // Only Awake and OnEnable for scripts not yet awoken run from here: deactivating sends
            // no OnDisable and reactivating sends no second OnEnable, unlike Unity, which calls
            // OnDisable and OnEnable on each change of activity.
            active = value;
            if (activeInHierarchy) AwakeTree(this);
        }

        internal static void AwakeTree(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
                if (c is MonoBehaviour behaviour) Wake(behaviour);
            foreach (Transform child in go.transform.children.ToArray()) if (child.gameObject.activeSelf) AwakeTree(child.gameObject);
        }

        internal static void Wake(MonoBehaviour behaviour)
        {
            if (behaviour.awoken || !behaviour.gameObject.activeInHierarchy) return;
            behaviour.awoken = true;
            MagicMethods.Call(behaviour, "Awake");
            if (behaviour.isActiveAndEnabled) MagicMethods.Call(behaviour, "OnEnable");
        }

        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                EngineLoop.Register(behaviour);
                Wake(behaviour);
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T found) return found;
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (includeInactive || activeInHierarchy)
            {
                T found = GetComponent<T>();
                if (found != null) return found;
            }
            for (int i = 0; i < transform.childCount; i++)
            {
                T found = transform.GetChild(i).gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default(T);
        }

        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }


        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            CollectInChildren(result, includeInactive);
            return result.ToArray();
        }

        private void CollectInChildren<T>(List<T> result, bool includeInactive)
        {
            if (includeInactive || activeInHierarchy)
                foreach (Component c in components) if (c is T found) result.Add(found);
            for (int i = 0; i < transform.childCount; i++)
                transform.GetChild(i).gameObject.CollectInChildren(result, includeInactive);
        }

        // Runs the scripts' callbacks, destroys the child GameObjects, then marks everything destroyed and detaches.
        internal override void DestroyNow()
        {
            // Runs as soon as Object.Destroy is called, whereas Unity delays the actual
            // destruction until after the current Update loop.
            destroying = true;
            foreach (Component c in components.ToArray()) c.RunDestroyCallbacks();
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                GameObject child = transform.GetChild(i).gameObject;
                if (!child.destroying) child.DestroyNow();
            }
            foreach (Component c in components) c.MarkDestroyed();
            destroyed = true;
            if (transform.parent != null) transform.parent.children.Remove(transform);
            EngineLoop.Unregister(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform { get { return gameObject.transform; } }

        internal override string GetName() { return gameObject.name; }
        internal override void SetName(string value) { gameObject.name = value; }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        public Component GetComponent(Type type) { return gameObject.GetComponent(type); }

        public T GetComponentInChildren<T>() { return gameObject.GetComponentInChildren<T>(false); }

        public T GetComponentInChildren<T>(bool includeInactive) { return gameObject.GetComponentInChildren<T>(includeInactive); }

        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(false); }

        public T GetComponentInParent<T>(bool includeInactive) { return gameObject.GetComponentInParent<T>(includeInactive); }


        public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObject.GetComponentsInChildren<T>(includeInactive); }

        // Destroying a component removes it from its GameObject; a Transform goes only with its GameObject.
        internal override void DestroyNow()
        {
            if (this is Transform) return;
            RunDestroyCallbacks();
            gameObject.components.Remove(this);
            MarkDestroyed();
        }

        // Scripts get OnDisable (when they were running) and then OnDestroy, once.
        internal void RunDestroyCallbacks()
        {
            if (destroying) return;
            destroying = true;
            if (!(this is MonoBehaviour behaviour)) return;
            if (behaviour.isActiveAndEnabled) MagicMethods.Call(behaviour, "OnDisable");
            MagicMethods.Call(behaviour, "OnDestroy");
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
            if (this is MonoBehaviour behaviour) EngineLoop.Unregister(behaviour);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain property in this stub: changing it calls neither OnEnable nor OnDisable, unlike
        /// Unity.
        /// </summary>
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled { get { return enabled && gameObject != null && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal bool awoken;

        /// <summary>
        /// Always false here, whereas Unity reports whether an Invoke of that method is pending.
        /// </summary>
        public bool IsInvoking(string methodName) { return false; }
    }
}
