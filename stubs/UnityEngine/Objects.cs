// Stand-in for Unity's object model (Object, GameObject, Component, Transform, Behaviour, MonoBehaviour,
// ScriptableObject, Resources), written for this project so the plug-in and the game stand-in can build and run a
// scene graph without the engine. Objects live in a registry until destroyed; a destroyed object compares equal
// to null. MonoBehaviour messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) are found by
// name at any access level and sent here and by EngineLoop; an exception from one is logged and the rest go on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int _nextId;
        /// <summary>Every object made and not yet destroyed, in the order made.</summary>
        internal static readonly List<Object> Live = new List<Object>();
        private static readonly List<Object> PendingDestroy = new List<Object>();

        private readonly int _id;
        private string _name = "";
        internal bool destroyed;

        public Object()
        {
            _id = ++_nextId;
            Live.Add(this);
        }

        /// <summary>
        /// A destroyed object's name can still be read and set here; Unity throws
        /// MissingReferenceException on such access.
        /// </summary>
        public virtual string name { get { return _name; } set { _name = value ?? ""; } }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() { return _id; }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }
        public override int GetHashCode() { return _id; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && destroyed; }

        public static bool operator ==(Object a, Object b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (ReferenceEquals(a, null)) return b.destroyed;
            if (ReferenceEquals(b, null)) return a.destroyed;
            return false;
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }

        /// <summary>Destroys the object at the end of the current frame (see EngineLoop.RunFrame).</summary>
        public static void Destroy(Object obj)
        {
            if (obj && !PendingDestroy.Contains(obj)) PendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            obj.DestroyNow();
        }

        /// <summary>
        /// allowDestroyingAssets is ignored, and every object is destroyed alike; Unity refuses to
        /// destroy an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { DestroyImmediate(obj); }

        /// <summary>Runs the Destroy calls made so far.</summary>
        internal static void FlushDestroyed()
        {
            while (PendingDestroy.Count > 0)
            {
                var batch = PendingDestroy.ToArray();
                PendingDestroy.Clear();
                foreach (var o in batch) DestroyImmediate(o);
            }
            Live.RemoveAll(o => o.destroyed);
        }

        /// <summary>Marks the object destroyed; the registry drops it at the frame's end.</summary>
        internal virtual void DestroyNow() { destroyed = true; }

        /// <summary>Keeps the object's whole hierarchy when a scene is loaded.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // Any object moves its whole root hierarchy here; Unity acts only on a root GameObject
            // or a component on one, and only warns for a child.
            if (go) go.transform.root.gameObject.sceneHandle = SceneManager.DontDestroyOnLoadHandle;
        }

        public static T Instantiate<T>(T original) where T : Object { return (T)Clone(original, null, true); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Clone(original, parent, false); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object { return (T)Clone(original, parent, worldPositionStays); }
        public static Object Instantiate(Object original) { return Clone(original, null, true); }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = (T)Clone(original, null, true);
            var t = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            if (t != null) t.SetPositionAndRotation(position, rotation);
            return copy;
        }

        /// <summary>
        /// Copies an object. A GameObject (or a component's GameObject) is copied with its children and
        /// components; fields are copied one by one (Object references into the copied hierarchy point at the
        /// copies, lists and arrays are new lists, UnityEvents new events with the persistent listeners).
        /// The copy keeps the original's local place under parent, or its world place when worldPositionStays.
        /// </summary>
        private static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<Object, Object>());
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            var root = CopyHierarchy(source, map, parent);
            root.name = source.name + "(Clone)";
            if (worldPositionStays) root.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            foreach (var pair in map.ToArray())
            {
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, map);
            }
            root.ActivateTree();
            return original is GameObject ? root : map[original];
        }

        private static GameObject CopyHierarchy(GameObject source, Dictionary<Object, Object> map, Transform parent)
        {
            var copy = new GameObject(source.name, true);
            if (source.transform is RectTransform) copy.EnsureRectTransform();
            copy.activeSelfField = source.activeSelf;
            copy.tag = source.tag;
            copy.layer = source.layer;
            copy.hideFlags = source.hideFlags;
            map[source] = copy;
            map[source.transform] = copy.transform;
            var st = source.transform;
            var ct = copy.transform;
            if (parent != null) ct.AttachTo(parent);
            ct.localPosition = st.localPosition;
            ct.localRotation = st.localRotation;
            ct.localScale = st.localScale;
            if (st is RectTransform sr && ct is RectTransform cr) sr.CopyTo(cr);
            foreach (var c in source.Components)
            {
                if (c is Transform) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                if (c is Behaviour b) ((Behaviour)cc).enabledField = b.enabledField;
                copy.Attach(cc);
                map[c] = cc;
            }
            foreach (var child in st.Children.ToArray()) CopyHierarchy(child.gameObject, map, ct);
            return copy;
        }

        private static readonly Type[] Bookkeeping =
        {
            typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform)
        };

        /// <summary>
        /// Every instance field below the bookkeeping types is copied, private and non-serialized
        /// ones too, and values of other reference types (dictionaries, plain classes) end up
        /// shared with the original; Unity copies only serialized fields, deep-copies serializable
        /// plain classes and leaves the rest at their defaults.
        /// </summary>
        private static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            for (var type = from.GetType(); type != null && !Bookkeeping.Contains(type); type = type.BaseType)
            {
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out var mapped) ? mapped : o;
                case Events.UnityEventBase e:
                    return e.CopyPersistent(map);
                case Array a:
                    var arr = (Array)a.Clone();
                    for (var i = 0; i < arr.Length; i++) arr.SetValue(CopyValue(arr.GetValue(i), map), i);
                    return arr;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) copy.Add(CopyValue(item, map));
                    return copy;
                default:
                    return value;
            }
        }

        private static IEnumerable<T> LiveOf<T>(bool includeInactive)
        {
            foreach (var o in Live.ToArray())
            {
                if (o.destroyed || !(o is T t)) continue;
                if (!includeInactive)
                {
                    var go = o as GameObject ?? (o as Component)?.gameObject;
                    if (go != null && (!go.activeInHierarchy || !go.scene.isLoaded)) continue;
                }
                yield return t;
            }
        }

        internal static IEnumerable<T> AllLive<T>() { return LiveOf<T>(true); }

        public static T[] FindObjectsOfType<T>() where T : Object { return LiveOf<T>(false).ToArray(); }
        /// <summary>
        /// sortMode is ignored, so the result is always in creation order; Unity sorts by instance
        /// ID only when asked to.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object { return LiveOf<T>(false).ToArray(); }

    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }
        public static ScriptableObject CreateInstance(Type type) { return (ScriptableObject)Activator.CreateInstance(type, true); }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, active or not, in any scene or none.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.AllLive<T>().ToArray(); }

    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        internal bool activeSelfField = true;
        internal int sceneHandle;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, false) { }

        public GameObject(string name, params Type[] components) : this(name, false)
        {
            foreach (var t in components) AddComponent(t);
        }

        /// <summary>A new root object in the active scene holding only its Transform.</summary>
        internal GameObject(string name, bool bare)
        {
            this.name = name;
            sceneHandle = SceneManager.ActiveHandle;
            _components.Add(new Transform());
            _components[0].gameObject = this;
        }

        internal IReadOnlyList<Component> Components { get { return _components; } }

        public Transform transform { get { return (Transform)_components[0]; } }
        public GameObject gameObject { get { return this; } }
        /// <summary>
        /// Any string is taken as a tag here; Unity throws when the tag is not defined in the
        /// project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf { get { return activeSelfField; } }

        public bool activeInHierarchy
        {
            get { return activeSelfField && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public Scene scene { get { return new Scene(transform.root.gameObject.sceneHandle); } }

        public bool CompareTag(string value) { return tag == value; }

        public void SetActive(bool value)
        {
            if (value == activeSelfField) return;
            if (!value) DeactivateTree();
            activeSelfField = value;
            if (value) ActivateTree();
        }

        /// <summary>Sends OnDisable to the enabled behaviours of a tree that is about to go inactive.</summary>
        internal void DeactivateTree()
        {
            if (!activeInHierarchy) return;
            foreach (var child in transform.Children.ToArray()) child.gameObject.DeactivateTree();
            foreach (var b in _components.OfType<MonoBehaviour>().ToArray()) b.Deactivate();
        }

        /// <summary>Sends Awake and OnEnable to the behaviours of an active tree that have not had them.</summary>
        internal void ActivateTree()
        {
            if (!activeInHierarchy) return;
            foreach (var b in _components.OfType<MonoBehaviour>().ToArray()) b.Activate();
            foreach (var child in transform.Children.ToArray()) child.gameObject.ActivateTree();
        }

        /// <summary>Swaps the plain Transform for a RectTransform in the same place, as UI components need.</summary>
        internal RectTransform EnsureRectTransform()
        {
            if (transform is RectTransform r) return r;
            var old = transform;
            r = new RectTransform();
            r.gameObject = this;
            old.MoveInto(r);
            _components[0] = r;
            old.MarkDestroyed();
            return r;
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            _components.Add(c);
        }

        internal void Detach(Component c) { _components.Remove(c); }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        /// <summary>Adds the component; a MonoBehaviour gets Awake (and OnEnable) at once if the object is active.</summary>
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return transform;
            if (typeof(RectTransform).IsAssignableFrom(componentType)) return EnsureRectTransform();
            if (typeof(EventSystems.UIBehaviour).IsAssignableFrom(componentType) || typeof(Canvas).IsAssignableFrom(componentType))
            {
                EnsureRectTransform();
            }
            // RequireComponent and DisallowMultipleComponent are not read here, so nothing extra
            // is added and duplicates are allowed; Unity adds the required components and refuses
            // a second disallowed one.
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Activate();
            return c;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            // Only sphere and capsule get their own collider kind here, and no mesh is assigned;
            // in Unity a cylinder gets a CapsuleCollider and a plane or quad a MeshCollider, while
            // cube, cylinder, plane and quad all get a BoxCollider here.
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule) go.AddComponent<CapsuleCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }

        public T GetComponent<T>() { return _components.OfType<T>().FirstOrDefault(); }
        public T[] GetComponents<T>() { return _components.OfType<T>().ToArray(); }
        public T GetComponentInChildren<T>() { return transform.GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return transform.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return transform.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return transform.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return transform.GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool includeInactive) { return transform.GetComponentInParent<T>(includeInactive); }

        /// <summary>
        /// The first active object with that name, in any loaded scene; a name holding '/' is a path of names
        /// down the hierarchy ("a/b/c" ends in c under b under a; a leading '/' makes a the root).
        /// </summary>
        public static GameObject Find(string name)
        {
            var fromRoot = name.StartsWith("/", StringComparison.Ordinal);
            var parts = name.Trim('/').Split('/');
            foreach (var go in AllLive<GameObject>())
            {
                if (!go.activeInHierarchy || !go.scene.isLoaded || go.name != parts[parts.Length - 1]) continue;
                var t = go.transform;
                var match = true;
                for (var i = parts.Length - 2; i >= 0 && match; i--)
                {
                    t = t.parent;
                    match = t != null && t.name == parts[i];
                }
                if (match && (!fromRoot || t.parent == null)) return go;
            }
            return null;
        }

        internal override void DestroyNow()
        {
            DeactivateTree();
            DestroyTree();
            transform.AttachTo(null);
        }

        private void DestroyTree()
        {
            foreach (var child in transform.Children.ToArray()) child.gameObject.DestroyTree();
            foreach (var c in Enumerable.Reverse(_components.ToArray()))
            {
                if (c is MonoBehaviour mb && mb.awoken) mb.Send("OnDestroy");
                c.MarkDestroyed();
            }
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;

        public GameObject gameObject { get { return _gameObject; } internal set { _gameObject = value; } }
        public Transform transform { get { return _gameObject?.transform; } }
        public override string name { get { return _gameObject != null ? _gameObject.name : base.name; } set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }
        public string tag { get { return _gameObject.tag; } set { _gameObject.tag = value; } }

        public bool CompareTag(string value) { return _gameObject.tag == value; }
        public T GetComponent<T>() { return _gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return _gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

        /// <summary>Components of the object and its descendants, depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.GetComponents<T>());
            foreach (var child in t.Children) Collect(child, includeInactive, found);
        }

        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool includeInactive) { return GetComponentsInParent<T>(includeInactive).FirstOrDefault(); }

        /// <summary>Components of the object and its ancestors, nearest first.</summary>
        private T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var found = new List<T>();
            for (var t = transform; t != null; t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.GetComponents<T>());
            }
            return found.ToArray();
        }

        internal void MarkDestroyed() { base.DestroyNow(); }

        /// <summary>Destroying a component alone: OnDisable and OnDestroy, then it leaves its object.</summary>
        internal override void DestroyNow()
        {
            if (this is Transform) return;
            if (this is MonoBehaviour mb && mb.awoken)
            {
                mb.Deactivate();
                mb.Send("OnDestroy");
            }
            _gameObject.Detach(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledField = true;

        public bool enabled
        {
            get { return enabledField; }
            set
            {
                if (value == enabledField) return;
                enabledField = value;
                if (!(this is MonoBehaviour mb)) return;
                if (value) mb.Activate();
                else mb.Deactivate();
            }
        }

        public bool isActiveAndEnabled { get { return enabledField && gameObject != null && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        internal bool awoken;
        internal bool started;
        private bool _enableSent;

        /// <summary>Awake once, then OnEnable if enabled; for a behaviour whose object is active.</summary>
        internal void Activate()
        {
            if (destroyed || !gameObject.activeInHierarchy) return;
            if (!awoken)
            {
                awoken = true;
                Send("Awake");
            }
            if (enabledField && !_enableSent && !destroyed && gameObject.activeInHierarchy)
            {
                _enableSent = true;
                Send("OnEnable");
            }
        }

        /// <summary>OnDisable, if OnEnable was the last of the two sent.</summary>
        internal void Deactivate()
        {
            if (!_enableSent) return;
            _enableSent = false;
            Send("OnDisable");
        }

        /// <summary>Calls the parameterless method of that name, logging what it throws.</summary>
        internal void Send(string message)
        {
            var m = Find(GetType(), message);
            if (m == null) return;
            try
            {
                m.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, this);
            }
        }

        private static MethodInfo Find(Type type, string message)
        {
            lock (Messages)
            {
                if (Messages.TryGetValue((type, message), out var found)) return found;
                for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                    if (found != null) break;
                }
                Messages[(type, message)] = found;
                return found;
            }
        }
    }

    public class Transform : Component
    {
        private Transform _parent;
        private readonly List<Transform> _children = new List<Transform>();
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        internal List<Transform> Children { get { return _children; } }

        public Transform parent { get { return _parent; } set { SetParent(value, true); } }
        public Transform root { get { return _parent == null ? this : _parent.root; } }
        public int childCount { get { return _children.Count; } }

        public Vector3 localPosition { get { return _localPosition; } set { _localPosition = value; } }
        public Quaternion localRotation { get { return _localRotation; } set { _localRotation = Quaternion.Normalize(value); } }
        public Vector3 localScale { get { return _localScale; } set { _localScale = value; } }
        public Vector3 localEulerAngles { get { return _localRotation.eulerAngles; } set { localRotation = Quaternion.Euler(value); } }

        public Vector3 position
        {
            get { return _parent == null ? _localPosition : _parent.TransformPoint(_localPosition); }
            set { localPosition = _parent == null ? value : _parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return _parent == null ? _localRotation : _parent.rotation * _localRotation; }
            set { localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }

        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }

        /// <summary>The scale along the local axes as seen from the world (exact while rotations are not skewed).</summary>
        public Vector3 lossyScale { get { return _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale); } }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = _localRotation * Vector3.Scale(_localScale, p) + _localPosition;
            return _parent == null ? local : _parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (_parent != null) p = _parent.InverseTransformPoint(p);
            var v = Quaternion.Inverse(_localRotation) * (p - _localPosition);
            return new Vector3(Divide(v.x, _localScale.x), Divide(v.y, _localScale.y), Divide(v.z, _localScale.z));
        }

        private static float Divide(float a, float b) { return b == 0f ? 0f : a / b; }

        public void SetParent(Transform p) { SetParent(p, true); }

        /// <summary>Moves under p (null: to the root of its scene); worldPositionStays keeps where it is in the world.</summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == _parent) return;
            for (var a = p; a != null; a = a._parent)
            {
                if (a == this) return;
            }
            var pos = position;
            var rot = rotation;
            var scale = lossyScale;
            var wasActive = gameObject.activeInHierarchy;
            if (wasActive && p != null && !p.gameObject.activeInHierarchy) gameObject.DeactivateTree();
            AttachTo(p);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(Divide(scale.x, ps.x), Divide(scale.y, ps.y), Divide(scale.z, ps.z));
            }
            gameObject.ActivateTree();
        }

        /// <summary>Hands place, parent and children over to the transform replacing this one.</summary>
        internal void MoveInto(Transform other)
        {
            other._localPosition = _localPosition;
            other._localRotation = _localRotation;
            other._localScale = _localScale;
            other._parent = _parent;
            if (_parent != null) _parent._children[_parent._children.IndexOf(this)] = other;
            other._children.AddRange(_children);
            foreach (var c in _children) c._parent = other;
            _children.Clear();
            _parent = null;
        }

        /// <summary>Moves the transform without keeping its world place or sending messages.</summary>
        internal void AttachTo(Transform p)
        {
            var scene = root.gameObject.sceneHandle;
            if (_parent != null) _parent._children.Remove(this);
            _parent = p;
            if (p != null) p._children.Add(this);
            else gameObject.sceneHandle = scene;
        }

        public Transform GetChild(int index) { return _children[index]; }

        /// <summary>A descendant by name, or by a path of names such as "a/b/c"; inactive ones count.</summary>
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                t = t._children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public int GetSiblingIndex() { return _parent == null ? SceneRoots().IndexOf(this) : _parent._children.IndexOf(this); }

        public void SetSiblingIndex(int index)
        {
            // A root object keeps its place here, since roots are listed in creation order; Unity
            // reorders root objects within their scene.
            if (_parent == null) return;
            var list = _parent._children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }

        public void SetAsFirstSibling() { SetSiblingIndex(0); }

        private List<Transform> SceneRoots()
        {
            var scene = gameObject.scene;
            return AllLive<Transform>().Where(t => t._parent == null && t.gameObject.scene == scene).ToList();
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        internal void CopyTo(RectTransform other)
        {
            other.anchorMin = anchorMin;
            other.anchorMax = anchorMax;
            other.anchoredPosition = anchoredPosition;
            other.sizeDelta = sizeDelta;
            other.pivot = pivot;
        }
    }
}
