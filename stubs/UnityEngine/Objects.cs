// Stand-in for Unity's Object: names, instance ids, destroyed objects equal to null, Instantiate and Destroy, the live-object registry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public partial class Object
    {
        private static int s_nextId;
        internal static readonly Dictionary<int, Object> s_live = new Dictionary<int, Object>();

        [NonSerialized] private int engineId;
        [NonSerialized] internal bool engineDestroyed;
        [NonSerialized] private string engineName = "";
        [NonSerialized] internal bool enginePersistent;

        public Object()
        {
            engineId = ++s_nextId;
            s_live[engineId] = this;
        }

        public virtual string name
        {
            get => engineName;
            set => engineName = value ?? "";
        }

        public int GetInstanceID() => engineId;

        internal bool IsAlive => !engineDestroyed;

        private static bool Alive(Object o) => o is not null && !o.engineDestroyed;

        public static implicit operator bool(Object exists) => Alive(exists);

        public static bool operator ==(Object x, Object y)
        {
            if (x is null) return !Alive(y);
            if (y is null) return !Alive(x);
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other is null && engineDestroyed;
        }

        public override int GetHashCode() => engineId;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Copies an asset (mesh, material ...); game objects and components are copied as hierarchies.
        internal virtual Object CloneObject()
        {
            var copy = (Object)MemberwiseClone();
            copy.engineId = ++s_nextId;
            copy.engineDestroyed = false;
            s_live[copy.engineId] = copy;
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null, true, false, default, default);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Copy(original, parent, worldPositionStays, false, default, default);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Copy(original, null, true, true, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Copy(original, parent, true, true, position, rotation);
        }

        private static Object Copy(Object original, Transform parent, bool worldPositionStays, bool place, Vector3 position, Quaternion rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source is null)
            {
                var asset = original.CloneObject();
                asset.name = original.name + "(Clone)";
                return asset;
            }
            var map = new Dictionary<Object, Object>();
            GameObject copy = Cloner.CopyHierarchy(source, map);
            copy.name = source.name + "(Clone)";
            Transform t = copy.transform;
            if (parent) t.SetParentQuiet(parent, worldPositionStays);
            if (place)
            {
                t.position = position;
                t.rotation = rotation;
            }
            Cloner.CopyFields(map);
            GameObject.Activate(copy);
            return original is GameObject ? copy : map[original];
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            Engine.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            obj.DestroyNow();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // Any live object is flagged, whether or not it is a root game object or sits on one.
            // Unity only honours DontDestroyOnLoad for root game objects and components on them,
            // and warns otherwise.
            if (target) target.enginePersistent = true;
        }

        internal virtual void DestroyNow()
        {
            engineDestroyed = true;
            s_live.Remove(engineId);
        }

        /// <summary>
        /// The sort mode is ignored. Results always come in ascending instance id, which is
        /// creation order, even for FindObjectsSortMode.None.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>();

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var o in LiveObjects())
            {
                if (o is not T match) continue;
                if (o is GameObject go && !go.activeInHierarchy) continue;
                if (o is Component c && !c.gameObject.activeInHierarchy) continue;
                found.Add(match);
            }
            return found.ToArray();
        }

        internal static IEnumerable<Object> LiveObjects()
        {
            return s_live.Values.Where(o => !o.engineDestroyed).OrderBy(o => o.engineId).ToList();
        }
    }

    // Copies a game object hierarchy for Instantiate: objects first, then the fields of every component with references
    // inside the copy remapped to their copies.
    internal static class Cloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        internal static GameObject CopyHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, source.transform is RectTransform);
            go.SetActiveQuiet(source.activeSelf);
            go.layer = source.layer;
            go.tag = source.tag;
            map[source] = go;
            foreach (var component in source.ComponentList)
            {
                if (component is Transform st)
                {
                    go.transform.CopyLocal(st);
                    map[st] = go.transform;
                    continue;
                }
                var made = (Component)Activator.CreateInstance(component.GetType(), true);
                go.Attach(made);
                map[component] = made;
            }
            for (int i = 0; i < source.transform.childCount; i++)
            {
                var child = CopyHierarchy(source.transform.GetChild(i).gameObject, map);
                child.transform.SetParentQuiet(go.transform, false);
            }
            return go;
        }

        internal static void CopyFields(Dictionary<Object, Object> map)
        {
            foreach (var pair in map)
            {
                if (pair.Key is Component from && pair.Value is Component to && from is not Transform)
                {
                    var memo = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                    foreach (var f in FieldsOf(from.GetType())) f.SetValue(to, CopyValue(f.GetValue(from), map, memo, 0));
                    to.AfterCopy(from);
                }
            }
        }

        private static FieldInfo[] FieldsOf(Type type)
        {
            if (s_fields.TryGetValue(type, out var known)) return known;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Private fields of value, string or engine-object types, and arrays or lists
                    // of them, pass Copyable even without [SerializeField], so Instantiate copies
                    // them. Unity's Instantiate copies only public or [SerializeField] fields.
                    if (!f.IsNotSerialized && Copyable(f.FieldType, f.IsPublic)) list.Add(f);
                }
            }
            return s_fields[type] = list.ToArray();
        }

        // Engine objects, text, plain values, arrays and lists of them, and data classes (public, or [Serializable])
        // are copied; other references (dictionaries, delegates, runtime state) keep what the new component's
        // constructor gave them.
        private static bool Copyable(Type t, bool isPublic)
        {
            if (t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return Copyable(t.GetElementType(), isPublic);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Copyable(t.GetGenericArguments()[0], isPublic);
            if (typeof(Delegate).IsAssignableFrom(t) || typeof(IEnumerable).IsAssignableFrom(t) || t.IsPointer) return false;
            // A public field whose type is a class not marked [Serializable] is still deep-copied
            // here. Unity serializes custom classes only when they carry [Serializable].
            return t.IsClass && (isPublic || t.IsSerializable);
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map, Dictionary<object, object> memo, int depth)
        {
            switch (value)
            {
                // A null reference to a data class stays null in the copy. Unity's serializer
                // fills such a field with a new instance.
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out var copy) ? copy : o;
                case string:
                    return value;
                case Array array:
                {
                    var made = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) made.SetValue(CopyValue(array.GetValue(i), map, memo, depth + 1), i);
                    return made;
                }
            }
            var vt = value.GetType();
            if (vt.IsValueType) return value;
            // The memo makes two fields that point at one data object still share one copy, and it
            // keeps cycles intact. Unity serializes plain classes inline, so shared data there
            // splits into separate copies.
            if (memo.TryGetValue(value, out var done)) return done;
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(vt);
                memo[value] = list;
                foreach (var item in (IList)value) list.Add(CopyValue(item, map, memo, depth + 1));
                return list;
            }
            // Past eight levels of nesting, or for a type this branch skips, the original object
            // is returned, so the copy shares that instance with the source. Unity's copies never
            // share plain class instances with the original.
            if (depth < 8 && !typeof(Delegate).IsAssignableFrom(vt) && !typeof(IEnumerable).IsAssignableFrom(vt))
            {
                var made = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(vt);
                memo[value] = made;
                for (var t = vt; t != null && t != typeof(object); t = t.BaseType)
                {
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var v = f.GetValue(value);
                        f.SetValue(made, f.IsNotSerialized || !Copyable(f.FieldType, f.IsPublic) ? v : CopyValue(v, map, memo, depth + 1));
                    }
                }
                return made;
            }
            return value;
        }
    }
}
