// Stand-in for UnityEngine.Object.Instantiate: copies a GameObject hierarchy memberwise and runs Awake/OnEnable on the copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloning
    {
        internal static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject;
            if ((object)source == null && original is Component component) source = component.gameObject;
            if ((object)source == null)
            {
                Object copy = original.Copy();
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            List<MonoBehaviour> scripts = new List<MonoBehaviour>();
            GameObject root = CloneTree(source, null, map, scripts);
            root.name = source.name + "(Clone)";
            root.transform.SetPositionAndRotation(position, rotation);
            foreach (Object clone in map.Values) if (clone is Component c && !(clone is Transform)) Remap(c, map);
            foreach (MonoBehaviour script in scripts)
            {
                EngineLoop.Register(script);
                script.awoken = false;
                GameObject.Wake(script);
            }
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map, List<MonoBehaviour> scripts)
        {
            GameObject go = new GameObject(source.name);
            go.SetActive(source.activeSelf);
            go.layer = source.layer;
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            foreach (Component c in source.components)
            {
                if (c is Transform) continue;
                // MemberwiseClone copies every field, private and non-serialized ones too, and the
                // copy shares any array or list that does not refer into the hierarchy, unlike
                // Unity, which copies only serialized fields and gives the clone its own
                // collections.
                Component copy = (Component)c.Copy();
                copy.gameObject = go;
                go.components.Add(copy);
                map[c] = copy;
                if (copy is MonoBehaviour script)
                {
                    script.started = false;
                    scripts.Add(script);
                }
            }
            for (int i = 0; i < source.transform.childCount; i++)
                CloneTree(source.transform.GetChild(i).gameObject, go.transform, map, scripts);
            return go;
        }

        // Points fields (and arrays/lists of objects) that referenced the original hierarchy at the copy.
        private static void Remap(Component clone, Dictionary<Object, Object> map)
        {
            for (Type t = clone.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(clone);
                    if (value is Object o)
                    {
                        if (map.TryGetValue(o, out Object mapped)) f.SetValue(clone, mapped);
                    }
                    else if (value is Array array && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
                    {
                        if (Refers(array, map)) f.SetValue(clone, RemapArray(array, map));
                    }
                    else if (value is IList list && f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>)
                        && typeof(Object).IsAssignableFrom(f.FieldType.GetGenericArguments()[0]))
                    {
                        if (!Refers(list, map)) continue;
                        IList copy = (IList)Activator.CreateInstance(f.FieldType);
                        foreach (object item in list) copy.Add(item is Object io && map.TryGetValue(io, out Object m) ? m : item);
                        f.SetValue(clone, copy);
                    }
                }
            }
        }

        private static bool Refers(IEnumerable items, Dictionary<Object, Object> map)
        {
            foreach (object item in items) if (item is Object o && map.ContainsKey(o)) return true;
            return false;
        }

        private static Array RemapArray(Array array, Dictionary<Object, Object> map)
        {
            Array copy = (Array)array.Clone();
            for (int i = 0; i < copy.Length; i++)
                if (copy.GetValue(i) is Object o && map.TryGetValue(o, out Object mapped)) copy.SetValue(mapped, i);
            return copy;
        }
    }
}
