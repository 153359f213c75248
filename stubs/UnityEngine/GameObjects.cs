// Stand-in for Unity's GameObject, Component, Behaviour and MonoBehaviour: components, activation and the script messages.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        [NonSerialized] private readonly List<Component> engineComponents = new List<Component>();
        [NonSerialized] private bool engineActiveSelf = true;
        [NonSerialized] private string engineTag = "Untagged";
        [NonSerialized] private int engineLayer;

        public GameObject() : this("New Game Object", false)
        {
        }

        public GameObject(string name) : this(name, false)
        {
        }

        public GameObject(string name, params Type[] engineComponents) : this(name, Array.Exists(engineComponents, t => t == typeof(RectTransform)))
        {
            foreach (var type in engineComponents)
            {
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
            }
        }

        internal GameObject(string name, bool rect)
        {
            this.name = name;
            Attach(rect ? new RectTransform() : new Transform());
        }

        internal List<Component> ComponentList => engineComponents;

        public Transform transform => (Transform)engineComponents[0];

        public int layer
        {
            get => engineLayer;
            set => engineLayer = value;
        }

        public string tag
        {
            get => engineTag;
            set => engineTag = value ?? "Untagged";
        }

        public bool CompareTag(string tag) => engineTag == tag;

        public bool activeSelf => engineActiveSelf;

        // A holder kept inactive so the prefabs under it never wake; asked for their components, the prefabs answer by
        // their own active state, as prefab assets do.
        [NonSerialized] internal bool engineAssetHolder;

        private bool ActiveForQuery
        {
            get
            {
                if (engineDestroyed) return false;
                for (var t = transform; t != null; t = t.parent)
                {
                    if (t.gameObject.engineAssetHolder) return true;
                    if (!t.gameObject.engineActiveSelf) return false;
                }
                return true;
            }
        }

        public bool activeInHierarchy
        {
            get
            {
                if (engineDestroyed) return false;
                for (var t = transform; t != null; t = t.parent)
                {
                    if (!t.gameObject.engineActiveSelf) return false;
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (engineActiveSelf == value) return;
            engineActiveSelf = value;
            Activate(this);
        }

        internal void SetActiveQuiet(bool value) => engineActiveSelf = value;

        // Brings the behaviours of a hierarchy in line with its active state: Awake, OnEnable or OnDisable as due.
        internal static void Activate(GameObject root)
        {
            var all = new List<Behaviour>();
            Collect(root, all);
            foreach (var b in all) b.Refresh();
        }

        private static void Collect(GameObject go, List<Behaviour> into)
        {
            foreach (var c in go.engineComponents)
            {
                if (c is Behaviour b) into.Add(b);
            }
            var t = go.transform;
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i).gameObject, into);
        }

        internal void Attach(Component c)
        {
            c.engineOwner = this;
            engineComponents.Add(c);
        }

        internal void Detach(Component c) => engineComponents.Remove(c);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && transform is not RectTransform) return transform.BecomeRect();
                return null;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            c.OnAttached();
            if (c is Behaviour b) b.Refresh();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in engineComponents)
            {
                if (c is T match && c.IsAlive) return match;
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in engineComponents)
            {
                if (type.IsInstanceOfType(c) && c.IsAlive) return c;
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (var c in engineComponents)
            {
                if (c is T match && c.IsAlive) found.Add(match);
            }
            return found.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !ActiveForQuery) return default;
            return FirstInChildren<T>(this, includeInactive);
        }

        private static T FirstInChildren<T>(GameObject go, bool includeInactive)
        {
            if (!includeInactive && !go.engineActiveSelf) return default;
            var own = go.GetComponent<T>();
            if (own != null) return own;
            var t = go.transform;
            for (int i = 0; i < t.childCount; i++)
            {
                var found = FirstInChildren<T>(t.GetChild(i).gameObject, includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            GetComponentsInChildren(includeInactive, found);
            return found.ToArray();
        }

        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            if (!includeInactive && !ActiveForQuery) return;
            AllInChildren(this, includeInactive, result);
        }

        private static void AllInChildren<T>(GameObject go, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !go.engineActiveSelf) return;
            foreach (var c in go.engineComponents)
            {
                if (c is T match && c.IsAlive) into.Add(match);
            }
            var t = go.transform;
            for (int i = 0; i < t.childCount; i++) AllInChildren(t.GetChild(i).gameObject, includeInactive, into);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public static GameObject Find(string name)
        {
            foreach (var o in LiveObjects())
            {
                if (o is GameObject go && go.activeInHierarchy)
                {
                    if (name.Contains('/'))
                    {
                        if (go.transform.parent == null && name.StartsWith(go.name + "/"))
                        {
                            var found = go.transform.Find(name.Substring(go.name.Length + 1));
                            if (found && found.gameObject.activeInHierarchy) return found.gameObject;
                        }
                    }
                    else if (go.name == name)
                    {
                        return go;
                    }
                }
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = Mesh.Primitive(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                default:
                    go.AddComponent<MeshCollider>().sharedMesh = mesh;
                    break;
            }
            return go;
        }

        internal override void DestroyNow()
        {
            if (engineDestroyed) return;
            var t = transform;
            bool wasActive = activeInHierarchy;
            for (int i = engineComponents.Count - 1; i >= 1; i--) engineComponents[i].Teardown(wasActive);
            for (int i = t.childCount - 1; i >= 0; i--) t.GetChild(i).gameObject.DestroyNow();
            t.SetParentQuiet(null, false);
            foreach (var c in engineComponents) c.MarkDestroyed();
            engineComponents.RemoveRange(1, engineComponents.Count - 1);
            base.DestroyNow();
        }
    }

    public partial class Component : Object
    {
        [NonSerialized] internal GameObject engineOwner;

        public GameObject gameObject => engineOwner;

        public Transform transform => engineOwner?.transform;

        public override string name
        {
            get => engineOwner != null ? engineOwner.name : base.name;
            set
            {
                if (engineOwner != null) engineOwner.name = value;
                else base.name = value;
            }
        }

        public string tag
        {
            get => engineOwner.tag;
            set => engineOwner.tag = value;
        }

        public bool CompareTag(string tag) => engineOwner.CompareTag(tag);

        public T GetComponent<T>() => engineOwner.GetComponent<T>();

        public Component GetComponent(Type type) => engineOwner.GetComponent(type);

        public bool TryGetComponent<T>(out T component) => engineOwner.TryGetComponent(out component);

        public T[] GetComponents<T>() => engineOwner.GetComponents<T>();

        public T GetComponentInChildren<T>() => engineOwner.GetComponentInChildren<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => engineOwner.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => engineOwner.GetComponentsInChildren<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => engineOwner.GetComponentsInChildren<T>(includeInactive);

        public void GetComponentsInChildren<T>(List<T> results) => engineOwner.GetComponentsInChildren(results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => engineOwner.GetComponentsInChildren(includeInactive, result);

        public T GetComponentInParent<T>() => engineOwner.GetComponentInParent<T>();

        public T GetComponentInParent<T>(bool includeInactive) => engineOwner.GetComponentInParent<T>(includeInactive);

        // Called when the component joins its game object (not for copies made by Instantiate, which get AfterCopy).
        internal virtual void OnAttached()
        {
        }

        // Called on a copy made by Instantiate once its fields are set.
        internal virtual void AfterCopy(Component from)
        {
            OnAttached();
        }

        // Runs the script's goodbye (OnDisable, OnDestroy) before the component goes away.
        internal virtual void Teardown(bool wasActive)
        {
        }

        internal void MarkDestroyed() => base.DestroyNow();

        internal override void DestroyNow()
        {
            if (engineDestroyed) return;
            if (this is Transform) return;
            Teardown(engineOwner != null && engineOwner.activeInHierarchy);
            engineOwner?.Detach(this);
            base.DestroyNow();
        }
    }

    public partial class Behaviour : Component
    {
        [NonSerialized] private bool engineEnabled = true;
        [NonSerialized] internal bool engineLive;

        public bool enabled
        {
            get => engineEnabled;
            set
            {
                if (engineEnabled == value) return;
                engineEnabled = value;
                Refresh();
            }
        }

        public bool isActiveAndEnabled => engineEnabled && engineOwner != null && engineOwner.activeInHierarchy && IsAlive;

        internal override void AfterCopy(Component from)
        {
            engineEnabled = ((Behaviour)from).engineEnabled;
            base.AfterCopy(from);
        }

        // Awake on first activation, then OnEnable or OnDisable when the enabled-and-active state changes.
        internal virtual void Refresh()
        {
            bool now = isActiveAndEnabled;
            if (now == engineLive) return;
            engineLive = now;
            if (now) BecameLive();
            else BecameDead();
        }

        internal virtual void BecameLive()
        {
        }

        internal virtual void BecameDead()
        {
        }

        internal override void Teardown(bool wasActive)
        {
            if (engineLive)
            {
                engineLive = false;
                BecameDead();
            }
        }
    }

    public partial class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        [NonSerialized] internal bool engineAwoken;
        [NonSerialized] internal bool engineStarted;

        internal static MethodInfo Message(Type type, string name)
        {
            if (s_messages.TryGetValue((type, name), out var known)) return known;
            MethodInfo found = null;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
            {
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            return s_messages[(type, name)] = found;
        }

        internal bool Send(string message)
        {
            var m = Message(GetType(), message);
            if (m == null) return false;
            try
            {
                m.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            return true;
        }

        internal override void Refresh()
        {
            if (!engineAwoken && !engineDestroyed && engineOwner != null && engineOwner.activeInHierarchy)
            {
                engineAwoken = true;
                Send("Awake");
            }
            if (engineAwoken) base.Refresh();
        }

        internal override void BecameLive()
        {
            Engine.Register(this);
            Send("OnEnable");
        }

        internal override void BecameDead()
        {
            Engine.Unregister(this);
            Send("OnDisable");
        }

        internal override void Teardown(bool wasActive)
        {
            base.Teardown(wasActive);
            Engine.CancelInvokes(this, null);
            if (engineAwoken) Send("OnDestroy");
        }

        public void Invoke(string methodName, float time) => Engine.AddInvoke(this, methodName, time, -1f);

        public void InvokeRepeating(string methodName, float time, float repeatRate) => Engine.AddInvoke(this, methodName, time, repeatRate);

        public void CancelInvoke() => Engine.CancelInvokes(this, null);

        public void CancelInvoke(string methodName) => Engine.CancelInvokes(this, methodName);

    }
}
