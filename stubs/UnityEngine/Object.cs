// Stand-in for the Unity engine's object model: objects that can be destroyed (and then compare
// equal to null), game objects with components, a transform hierarchy, Instantiate copying a
// hierarchy, coroutines, and the scene that the host loads and unloads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61,
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object : Il2CppObjectBase
    {
        /// <summary>Every object alive, in the order made.</summary>
        internal static readonly List<Object> Live = new();
        internal bool Destroyed;
        internal bool Kept;

        public Object()
        {
            Live.Add(this);
        }

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// The ID comes from the object's pointer shifted right by four, where Unity hands out its
        /// own engine instance IDs.
        /// </summary>
        public int GetInstanceID() => (int)(Pointer.ToInt64() >> 4);

        /// <summary>
        /// Uses the short type name, as in "Cube (GameObject)", where Unity prints the
        /// namespace-qualified name, as in "Cube (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => $"{name} ({GetType().Name})";

        public static bool operator ==(Object a, Object b) =>
            a is null || a.Destroyed ? b is null || b.Destroyed : b is not null && !b.Destroyed && ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && Destroyed;
        public override int GetHashCode() => Pointer.GetHashCode();

        /// <summary>
        /// Destroys at once, where Unity waits until the end of the current frame; the overload
        /// below ignores its delay as well.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        public static void Destroy(Object obj, float delay) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            switch (obj)
            {
                case GameObject go:
                    foreach (var child in go.transform.Children.ToArray()) DestroyImmediate(child.gameObject);
                    go.transform.SetParent(null, true);
                    foreach (var c in go.Components.ToArray()) c.Gone();
                    break;
                case Transform t:
                    // A Transform is silently left alone; Unity also refuses to destroy it but
                    // logs an error.
                    return;
                case Component c:
                    c.gameObject.Components.Remove(c);
                    c.Gone();
                    break;
            }
            obj.Gone();
        }

        internal static object Copy(Object o) => o.MemberwiseClone();

        internal void Gone()
        {
            Destroyed = true;
            Live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.Kept = true;
            else if (target != null) target.Kept = true;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static Il2CppReferenceArray<T> FindObjectsOfType<T>() where T : Object =>
            new(Live.OfType<T>().Where(o => o switch
            {
                GameObject go => go.activeInHierarchy,
                Component c => c.gameObject.activeInHierarchy,
                _ => true,
            }).ToArray());

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, null);

        /// <summary>
        /// worldPositionStays is ignored and the copy always keeps its local pose, as if it were
        /// false, where Unity keeps the world pose when it is true.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            Clone(original, parent, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Clone(original, null, (position, rotation));

        private static T Clone<T>(T original, Transform parent, (Vector3, Quaternion)? pose) where T : Object
        {
            var go = original as GameObject ?? (original as Component)?.gameObject;
            if (go == null)
            {
                var asset = (Object)original.MemberwiseClone();
                asset.Pointer = NewPointer();
                asset.Destroyed = asset.Kept = false;
                asset.name = original.name + "(Clone)";
                Live.Add(asset);
                return (T)asset;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = go.CloneTree(map);
            foreach (var made in map.Values.OfType<Component>().ToArray()) Remap(made, map);
            copy.name = go.name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, false);
            if (pose is var (position, rotation))
            {
                copy.transform.position = position;
                copy.transform.rotation = rotation;
            }
            return (T)map[original];
        }

        /// <summary>Points the copied components' references into the copied hierarchy, as Unity does.</summary>
        private static void Remap(object target, Dictionary<object, object> map)
        {
            if (target is Transform) return;
            for (var type = target.GetType(); type != null && type != typeof(Object); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.FieldType.IsPrimitive || field.FieldType.IsEnum) continue;
                    var value = field.GetValue(target);
                    var mapped = MapValue(value, map);
                    if (!ReferenceEquals(mapped, value)) field.SetValue(target, mapped);
                }
        }

        private static object MapValue(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value is Delegate || value.GetType().IsValueType) return value;
            if (map.TryGetValue(value, out var mapped)) return mapped;
            if (value is Object) return value;
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                for (var i = 0; i < copy.Length; i++) copy.SetValue(MapValue(copy.GetValue(i), map), i);
                map[value] = copy;
                return copy;
            }
            if (value.GetType().Assembly != typeof(Object).Assembly && value is not IList) return value;
            var clone = MemberwiseCopy(value);
            map[value] = clone;
            if (clone is IList list && clone.GetType().Assembly != typeof(Object).Assembly)
            {
                for (var i = 0; i < list.Count; i++) list[i] = MapValue(list[i], map);
                return clone;
            }
            Remap(clone, map);
            return clone;
        }

        private static object MemberwiseCopy(object value)
        {
            var copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(value, null);
            if (copy is Il2CppObjectBase b) b.Pointer = NewPointer();
            if (copy is IList && copy.GetType().Assembly != typeof(Object).Assembly)
                copy = Activator.CreateInstance(value.GetType(), value);
            return copy;
        }

        /// <summary>The host, when the world scene is left: every object not kept goes.</summary>
        internal static void UnloadScene()
        {
            foreach (var go in Live.OfType<GameObject>().Where(g => g.transform.parent == null && !g.Kept).ToArray())
                DestroyImmediate(go);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        private bool _active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted, where Unity throws when a tag that is not defined is set.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes: Unity would also send OnEnable or OnDisable, and here a
        /// deactivated owner's coroutines stop only when Step next checks activeInHierarchy.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = Mesh.Primitive(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            // A Cylinder falls through to the last branch and gets a MeshCollider, where Unity
            // gives it a CapsuleCollider.
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule) go.AddComponent<CapsuleCollider>();
            else if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) && transform is not RectTransform)
            {
                var old = transform;
                var rect = new RectTransform();
                rect.gameObject = this;
                rect.TakeOver(old);
                Components[0] = rect;
                old.Gone();
                return rect;
            }
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            // Only Awake runs here; Unity would also call OnEnable straight away on an active
            // object.
            component.Awake();
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
        }

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);
        public Il2CppArrayBase<T> GetComponents<T>() where T : class => new Il2CppReferenceArray<T>(Components.OfType<T>().ToArray());
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => transform.InChildren<T>(includeInactive).FirstOrDefault();
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : class =>
            new Il2CppReferenceArray<T>(transform.InChildren<T>(includeInactive).ToArray());
        public T GetComponentInParent<T>() where T : class => transform.InParents<T>().FirstOrDefault();

        /// <summary>
        /// Matches the whole name exactly, where Unity also reads a name that contains slashes as a
        /// path down the hierarchy.
        /// </summary>
        public static GameObject Find(string name) =>
            Live.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        /// <summary>
        /// Every field is copied by MemberwiseClone, not just the serialized ones that Unity
        /// copies, and Awake is never run on the copies, unlike Unity.
        /// </summary>
        internal GameObject CloneTree(Dictionary<object, object> map)
        {
            var copy = (GameObject)Copy(this);
            copy.Pointer = NewPointer();
            copy.Destroyed = copy.Kept = false;
            Live.Add(copy);
            map[this] = copy;
            typeof(GameObject).GetField(nameof(Components), BindingFlags.Instance | BindingFlags.NonPublic)!
                .SetValue(copy, new List<Component>());
            foreach (var c in Components)
            {
                var cc = (Component)Copy(c);
                cc.Pointer = NewPointer();
                cc.Destroyed = false;
                cc.gameObject = copy;
                Live.Add(cc);
                map[c] = cc;
                copy.Components.Add(cc);
            }
            var t = (Transform)copy.Components[0];
            t.ResetLinks();
            foreach (var child in transform.Children)
            {
                var childCopy = child.gameObject.CloneTree(map);
                childCopy.transform.Link(t);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject?.name ?? "";
            set
            {
                if (gameObject != null) gameObject.name = value;
            }
        }

        public string tag => gameObject.tag;

        /// <summary>Called once when the component is added, as Unity calls Awake.</summary>
        internal virtual void Awake() { }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public Il2CppArrayBase<T> GetComponents<T>() where T : class => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentInChildren<T>(includeInactive);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : class =>
            gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Coroutine.Start(routine, this);
        public void StopCoroutine(Coroutine routine) => Coroutine.Stop(routine);
    }

    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Il2CppSystem.Type type) =>
            (ScriptableObject)Activator.CreateInstance(type.Managed, true);

        /// <summary>
        /// Only constructs the object, where Unity would also call Awake and OnEnable on it.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        public static Il2CppReferenceArray<T> FindObjectsOfTypeAll<T>() where T : Object => new(Object.Live.OfType<T>().ToArray());
    }

    /// <summary>A running routine; the host steps every routine once a frame.</summary>
    public sealed class Coroutine
    {
        private static readonly List<Coroutine> Running = new();
        private readonly Stack<IEnumerator> _stack = new();
        private MonoBehaviour _owner;
        private float _until;
        private Coroutine _waitFor;

        internal bool Done { get; private set; }

        internal static Coroutine Start(IEnumerator routine, MonoBehaviour owner)
        {
            var c = new Coroutine { _owner = owner };
            c._stack.Push(routine);
            Running.Add(c);
            c.Step();
            return c;
        }

        internal static void Stop(Coroutine routine)
        {
            if (routine == null) return;
            routine.Done = true;
            Running.Remove(routine);
        }

        internal static void Stop(IEnumerator body) => Running.Where(c => c._stack.Contains(body)).ToList().ForEach(Stop);

        internal static void Clear() => Running.ToList().ForEach(Stop);

        /// <summary>The host, once a frame.</summary>
        internal static void Process()
        {
            foreach (var c in Running.ToArray())
                if (!c.Done && Time.time >= c._until && (c._waitFor == null || c._waitFor.Done)) c.Step();
        }

        private void Step()
        {
            if (_owner is not null && (_owner == null || !_owner.gameObject.activeInHierarchy))
            {
                Stop(this);
                return;
            }
            _waitFor = null;
            _until = 0f;
            while (_stack.Count > 0)
            {
                var top = _stack.Peek();
                if (!top.MoveNext())
                {
                    _stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case WaitForSeconds wait:
                        _until = Time.time + wait.Seconds;
                        return;
                    case Coroutine other:
                        _waitFor = other;
                        return;
                    case IEnumerator nested:
                        _stack.Push(nested);
                        continue;
                    default:
                        return;
                }
            }
            Stop(this);
        }
    }
}
