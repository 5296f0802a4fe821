/*
 * Stand-in for the Unity engine: objects, the scene graph and the life cycle. Only the members the
 * plug-in, the example and the tests call are here. The scene graph and life cycle really work:
 * Awake when a behaviour first finds its object active, OnEnable/OnDisable as a behaviour goes live
 * or stops being live, OnDestroy on destroy, Destroy carried out at the end of the frame, and a
 * destroyed object compares equal to null. Stand-in only: Engine.Frame runs one frame (Update,
 * then LateUpdate, then the pending destroys) and Engine.Reset destroys everything and resets the
 * static state, so each test starts from nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        [NonSerialized] private readonly int id = ++nextId;
        [NonSerialized] internal bool destroyed;
        private string objectName;

        public virtual string name { get { return objectName; } set { objectName = value; } }

        public int GetInstanceID() { return id; }

        // Unity's rule: a destroyed object is equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        /// <summary>
        /// Equals is plain reference equality in this stub, so a destroyed object does not Equals
        /// null, unlike Unity, where Equals follows the same destroyed-is-null rule as ==.
        /// </summary>
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return id; }

        public static void Destroy(Object obj)
        {
            // Any other object, such as a ScriptableObject, is marked destroyed at once here,
            // while Unity delays every Destroy until after the current Update loop.
            if (obj is GameObject || obj is Component) Engine.ScheduleDestroy(obj);
            else if (!(obj is null)) obj.destroyed = true;
        }

        /// <summary>A deep copy of the original's GameObject and its children under parent.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = Engine.CopyTree(source, map);
            copy.transform.SetParent(parent, false);
            return (T)map[original];
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (GameObject gameObject in Engine.Objects.ToList())
                if (gameObject.activeInHierarchy)
                    foreach (Component component in gameObject.components)
                        if (component is T found) return found;
            return null;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            // No Awake or OnEnable is sent to the new instance in this stub, unlike Unity, which
            // sends both to a ScriptableObject when it is created.
            return (T)Activator.CreateInstance(typeof(T), true);
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] private bool active = true;
        public int layer;

        /// <summary>A RectTransform in the list replaces the Transform.</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            Engine.Objects.Add(this);
            foreach (Type type in components)
                if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }

        // Used by Instantiate: an object with no components yet.
        internal GameObject(string name, Transform transform, bool active)
        {
            this.name = name; this.active = active;
            Attach(transform);
            Engine.Objects.Add(this);
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get { return active; } }

        public bool activeInHierarchy
        {
            get
            {
                return !destroyed && active &&
                    (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
            }
        }

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Engine.SyncTree(this);
        }

        internal void Attach(Component component)
        {
            component.owner = this;
            components.Add(component);
            if (component is Transform t) transform = t;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (component is Behaviour behaviour) Engine.Sync(behaviour);
            return component;
        }

        public T GetComponent<T>() { return transform.GetComponent<T>(); }
        public T[] GetComponents<T>() { return components.OfType<T>().ToArray(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return transform.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return transform.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject owner;

        public GameObject gameObject { get { return owner; } }
        public Transform transform { get { return owner.transform; } }
        public override string name { get { return owner.name; } set { owner.name = value; } }

        public T GetComponent<T>()
        {
            foreach (Component component in owner.components)
                if (component is T found) return found;
            return default(T);
        }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var results = new List<T>();
            GetComponentsInChildren(includeInactive, results);
            return results.ToArray();
        }

        /// <summary>Refills results: the object itself first, then its children depth first.</summary>
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(transform, includeInactive, results);
        }

        private static void Collect<T>(Transform node, bool includeInactive, List<T> results)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy) return;
            foreach (Component component in node.gameObject.components)
                if (component is T found) results.Add(found);
            foreach (Transform child in node.children) Collect(child, includeInactive, results);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform node = transform; node != null; node = node.parent)
                if (node.gameObject.activeInHierarchy)
                    foreach (Component component in node.gameObject.components)
                        if (component is T found) return found;
            return default(T);
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        // Life cycle bookkeeping; never copied by Instantiate.
        [NonSerialized] internal bool awoken, live;

        public bool enabled
        {
            get { return isEnabled; }
            set { if (isEnabled == value) return; isEnabled = value; Engine.Sync(this); }
        }

        public bool isActiveAndEnabled { get { return !destroyed && isEnabled && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour { }

    /// <summary>Stand-in only: runs frames and resets the engine between tests.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<Object> pending = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Advances the unscaled time, runs Update then LateUpdate on every live behaviour,
        /// then carries out the pending destroys.</summary>
        public static void Frame(float seconds = 0.05f)
        {
            Time.unscaledTime += seconds;
            // No Start message is sent before a behaviour's first Update here, unlike Unity, which
            // calls Start once before that Update.
            foreach (string message in new[] { "Update", "LateUpdate" })
                foreach (Behaviour behaviour in LiveBehaviours())
                    if (behaviour.isActiveAndEnabled) Send(behaviour, message);
            CarryOutDestroys();
        }

        /// <summary>Destroys everything and resets time, the screen, the resources and the selection.</summary>
        public static void Reset()
        {
            foreach (GameObject gameObject in Objects.ToList())
                if (gameObject.transform.parent is null) pending.Add(gameObject);
            CarryOutDestroys();
            Objects.Clear();
            Time.unscaledTime = 0f;
            Screen.Reset();
            Resources.Clear();
            EventSystems.EventSystem.current = null;
        }

        private static List<Behaviour> LiveBehaviours()
        {
            return Objects.SelectMany(o => o.components).OfType<Behaviour>().ToList();
        }

        internal static void ScheduleDestroy(Object obj)
        {
            if (!obj.destroyed && !pending.Contains(obj)) pending.Add(obj);
        }

        private static void CarryOutDestroys()
        {
            while (pending.Count > 0)
            {
                Object obj = pending[0];
                pending.RemoveAt(0);
                if (obj.destroyed) continue;
                if (obj is GameObject gameObject)
                {
                    List<GameObject> tree = Tree(gameObject);
                    foreach (GameObject node in tree)
                        foreach (Behaviour behaviour in node.components.OfType<Behaviour>().ToList())
                            StopLiving(behaviour);
                    foreach (GameObject node in tree)
                        foreach (Component component in node.components.ToList())
                            Finish(component);
                    if (!(gameObject.transform.parent is null)) gameObject.transform.parent.children.Remove(gameObject.transform);
                    foreach (GameObject node in tree) { node.destroyed = true; Objects.Remove(node); }
                }
                else
                {
                    var component = (Component)obj;
                    if (component is Behaviour behaviour) StopLiving(behaviour);
                    Finish(component);
                    component.owner.components.Remove(component);
                }
            }
        }

        private static void StopLiving(Behaviour behaviour)
        {
            if (!behaviour.live) return;
            behaviour.live = false;
            Send(behaviour, "OnDisable");
        }

        private static void Finish(Component component)
        {
            if (component is Behaviour behaviour && behaviour.awoken) Send(behaviour, "OnDestroy");
            component.destroyed = true;
        }

        internal static List<GameObject> Tree(GameObject root)
        {
            var tree = new List<GameObject> { root };
            for (int i = 0; i < tree.Count; i++)
                foreach (Transform child in tree[i].transform.children) tree.Add(child.gameObject);
            return tree;
        }

        internal static void SyncTree(GameObject root)
        {
            foreach (GameObject node in Tree(root))
                foreach (Behaviour behaviour in node.components.OfType<Behaviour>().ToList()) Sync(behaviour);
        }

        /// <summary>Awake the first time the object is active; OnEnable and OnDisable as the behaviour
        /// starts or stops being enabled on an active object.</summary>
        internal static void Sync(Behaviour behaviour)
        {
            if (behaviour.destroyed) return;
            bool activeObject = behaviour.gameObject.activeInHierarchy;
            if (!behaviour.awoken && activeObject)
            {
                behaviour.awoken = true;
                Send(behaviour, "Awake");
                if (behaviour.destroyed) return;
            }
            bool live = behaviour.enabled && behaviour.gameObject.activeInHierarchy;
            if (live == behaviour.live) return;
            behaviour.live = live;
            Send(behaviour, live ? "OnEnable" : "OnDisable");
        }

        // Messages are found by name, private ones too, up the class chain.
        private static void Send(Behaviour behaviour, string message)
        {
            Type type = behaviour.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                        BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return;
            // An exception thrown by a message is passed on to whoever triggered it, which stops
            // the rest of the frame, while Unity logs such an exception and goes on with the other
            // behaviours.
            try { method.Invoke(behaviour, null); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        /// <summary>Copies an object tree: every component field by field, references inside the tree
        /// pointing at the copy, events renewed; no Awake until the whole tree is there.</summary>
        internal static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var pairs = new List<(Component from, Component to)>();
            GameObject copy = CopyNode(source, map, pairs);
            foreach ((Component from, Component to) in pairs)
                for (Type t = from.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
                    foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public |
                        BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!field.IsDefined(typeof(NonSerializedAttribute), false))
                            field.SetValue(to, CopyValue(field.GetValue(from), map));
            return copy;
        }

        private static GameObject CopyNode(GameObject source, Dictionary<Object, Object> map,
            List<(Component, Component)> pairs)
        {
            var transform = (Transform)Activator.CreateInstance(source.transform.GetType(), true);
            // The copy keeps the source's name here, while Unity's Instantiate adds "(Clone)" to
            // the name of the copied root.
            var copy = new GameObject(source.name, transform, source.activeSelf) { layer = source.layer };
            map[source] = copy;
            foreach (Component component in source.components)
            {
                Component clone = component is Transform ? transform
                    : (Component)Activator.CreateInstance(component.GetType(), true);
                if (!(component is Transform)) copy.Attach(clone);
                map[component] = clone;
                pairs.Add((component, clone));
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CopyNode(child.gameObject, map, pairs);
                childCopy.transform.parentTransform = transform;
                transform.children.Add(childCopy.transform);
            }
            return copy;
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            if (value is Object obj) return map.TryGetValue(obj, out Object mapped) ? mapped : obj;
            if (value is Events.UnityEventBase) return Activator.CreateInstance(value.GetType(), true);
            if (value is IList list && value.GetType().IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(CopyValue(item, map));
                return copy;
            }
            // Any other reference-type value, such as an instance of a serializable class, ends up
            // shared by the source and the copy, while Unity gives the copy its own instance of a
            // serialized field of that kind.
            return value;
        }
    }
}
