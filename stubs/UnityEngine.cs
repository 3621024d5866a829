// Stand-in for the Unity engine core (objects, game objects, transforms), written from the plug-in's callers,
// not from the engine maker's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static int s_nextId;
        int m_id = ++s_nextId;
        string m_name = "";
        internal bool m_destroyed;
        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.m_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = !a, bn = !b;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => m_id;

        internal static void CallMessage(object target, string method)
        {
            for (Type t = target.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(target, null); return; }
            }
        }

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)CloneObject(original, parent, null, null, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)CloneObject(original, null, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)CloneObject(original, parent, position, rotation);
        public static Object Instantiate(Object original) => CloneObject(original, null, null, null);

        static Object CloneObject(Object original, Transform parent, Vector3? pos, Quaternion? rot, bool worldStays = false)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                // Objects that are neither game objects nor components are copied field by field
                // here, so a list or array field stays shared with the original. Unity clones
                // through serialization, which gives serialized collections their own copies.
                Object copy = (Object)original.MemberwiseClone();
                copy.m_id = ++s_nextId;
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = CloneTree(src, map);
            clone.name = src.name + "(Clone)";
            foreach (Object o in map.Values) if (o is Component c) RemapFields(c, map);
            Transform t = clone.transform;
            t.m_parent = null;
            if (parent != null) t.SetParent(parent, worldStays);
            if (pos.HasValue) t.position = pos.Value;
            if (rot.HasValue) t.rotation = rot.Value;
            if (clone.activeInHierarchy) clone.AwakeTree();
            return original is GameObject ? clone : map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = (GameObject)src.MemberwiseClone();
            go.m_id = ++s_nextId;
            GameObject.s_refs.Add(new WeakReference<GameObject>(go));
            map[src] = go;
            go.m_components = new List<Component>();
            foreach (Component c in src.m_components)
            {
                var cc = (Component)c.MemberwiseClone();
                cc.m_id = ++s_nextId;
                cc.m_gameObject = go;
                cc.m_awoken = false;
                map[c] = cc;
                go.m_components.Add(cc);
                if (c is Transform) go.m_transform = (Transform)cc;
            }
            Transform t = go.m_transform;
            t.m_children = new List<Transform>();
            foreach (Transform child in src.m_transform.m_children)
            {
                GameObject cg = CloneTree(child.gameObject, map);
                cg.m_transform.m_parent = t;
                t.m_children.Add(cg.m_transform);
            }
            return go;
        }

        static void RemapFields(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.DeclaringType == typeof(Transform) && (f.Name == nameof(Transform.m_parent) || f.Name == nameof(Transform.m_children))) continue;
                    object v = f.GetValue(c);
                    if (v is Object o && map.TryGetValue(o, out Object n)) f.SetValue(c, n);
                    else if (v is Array arr && typeof(Object).IsAssignableFrom(f.FieldType.GetElementType()))
                    {
                        var copy = (Array)arr.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object e && map.TryGetValue(e, out Object ne)) copy.SetValue(ne, i);
                        f.SetValue(c, copy);
                    }
                    else if (v is IList list && f.FieldType.IsGenericType && typeof(Object).IsAssignableFrom(f.FieldType.GetGenericArguments()[0]))
                    {
                        var copy = (IList)Activator.CreateInstance(f.FieldType);
                        foreach (object e in list) copy.Add(e is Object eo && map.TryGetValue(eo, out Object ne) ? ne : e);
                        f.SetValue(c, copy);
                    }
                }
        }

        /// <summary>
        /// Destroy acts at once in this stub and ignores the delay. In Unity, Destroy takes effect
        /// after the current update loop, and the float overload first waits that many seconds.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        public static void Destroy(Object obj, float t) => DestroyImmediate(obj);
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!obj) return;
            if (obj is GameObject go) { go.transform.SetParent(null, true); go.DestroyTree(); }
            else if (obj is Transform) throw new InvalidOperationException("Can't destroy Transform component.");
            else if (obj is Component c)
            {
                c.m_destroyed = true;
                c.m_gameObject?.m_components.Remove(c);
                // OnDestroy is sent here even to a component whose Awake never ran. Unity sends it
                // only to behaviours on objects that were active at some point.
                CallMessage(c, "OnDestroy");
            }
            else obj.m_destroyed = true;
        }
        /// <summary>
        /// Does nothing here, because the stub has no scenes. In Unity it keeps a root object alive
        /// across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.s_all.Where(g => g && g.activeInHierarchy).SelectMany(g => typeof(T) == typeof(GameObject) ? new Object[] { g } : g.m_components.ToArray()).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<WeakReference<GameObject>> s_refs = new List<WeakReference<GameObject>>();
        internal static IEnumerable<GameObject> s_all
        {
            get
            {
                s_refs.RemoveAll(r => !r.TryGetTarget(out GameObject g) || !g);
                foreach (var r in s_refs.ToArray()) if (r.TryGetTarget(out GameObject g)) yield return g;
            }
        }
        internal List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        bool m_active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_transform = new Transform();
            Attach(m_transform);
            s_refs.Add(new WeakReference<GameObject>(this));
            foreach (Type t in components) AddComponent(t);
        }
        internal void Attach(Component c) { c.m_gameObject = this; m_components.Add(c); }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (m_transform.m_parent == null || m_transform.m_parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;
        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            m_active = value;
            if (!was && activeInHierarchy) AwakeTree();
        }
        /// <summary>
        /// Awake is the only message sent, once per component. Unity also sends OnEnable to enabled
        /// behaviours as they become active, OnDisable when they stop, and Start before the first
        /// update; this stub calls none of these.
        /// </summary>
        internal void AwakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in m_components.ToArray())
                if (!c.m_awoken && !c.m_destroyed) { c.m_awoken = true; CallMessage(c, "Awake"); }
            foreach (Transform ch in m_transform.m_children.ToArray()) ch.gameObject.AwakeTree();
        }
        internal void DestroyTree()
        {
            m_destroyed = true;
            foreach (Transform ch in m_transform.m_children.ToArray()) ch.gameObject.DestroyTree();
            foreach (Component c in m_components.ToArray())
            {
                c.m_destroyed = true;
                if (c.m_awoken) CallMessage(c, "OnDestroy");
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return m_transform;
            var c = (Component)Activator.CreateInstance(type, true);
            if (c is Transform rt)
            {
                // a RectTransform replaces the plain transform, keeping the tree and pose
                Transform old = m_transform;
                rt.m_parent = old.m_parent; rt.m_children = old.m_children;
                rt.localPosition = old.localPosition; rt.localRotation = old.localRotation; rt.localScale = old.localScale;
                if (rt.m_parent != null) rt.m_parent.m_children[rt.m_parent.m_children.IndexOf(old)] = rt;
                foreach (Transform ch in rt.m_children) ch.m_parent = rt;
                m_components[m_components.IndexOf(old)] = rt;
                rt.m_gameObject = this;
                m_transform = rt;
                old.m_destroyed = true;
                return rt;
            }
            Attach(c);
            // Awake waits until the object is active in the hierarchy.
            if (activeInHierarchy) { c.m_awoken = true; CallMessage(c, "Awake"); }
            return c;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(m_components.OfType<T>()); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type) => GetComponentsInChildren(type, false).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Walk(includeInactive).SelectMany(g => g.m_components.OfType<T>()).ToArray();
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Walk(includeInactive).SelectMany(g => g.m_components.Where(type.IsInstanceOfType)).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
                if (includeInactive || t.gameObject.activeInHierarchy) { T c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = m_transform; t != null; t = t.m_parent)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.m_components.OfType<T>());
            return list.ToArray();
        }
        IEnumerable<GameObject> Walk(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform ch in m_transform.m_children.ToArray())
                foreach (GameObject g in ch.gameObject.Walk(includeInactive)) yield return g;
        }

        public static GameObject Find(string name) => s_all.FirstOrDefault(g => g.activeInHierarchy && g.name == name);
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // The mesh here is empty and only named after the primitive. Unity assigns its
            // built-in mesh with the vertices for the shape.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Plane: case PrimitiveType.Quad: go.AddComponent<MeshCollider>(); break;
                // A Cylinder falls through to this default and gets a BoxCollider here. Unity
                // gives a cylinder primitive a CapsuleCollider.
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
        public bool CompareTag(string t) => m_gameObject.CompareTag(t);
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_gameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type) => m_gameObject.GetComponentInChildren(type);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_gameObject.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => m_gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { public readonly float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
    public sealed class Coroutine : YieldInstruction { internal IEnumerator m_routine; }

    public class MonoBehaviour : Behaviour
    {
        // Coroutines run to completion at once; waits are skipped.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) stack.Push(nested);
            }
            return new Coroutine { m_routine = routine };
        }
        /// <summary>
        /// Stopping does nothing here, because StartCoroutine has already run the routine to its
        /// end. In Unity it halts a routine that is still waiting on a yield.
        /// </summary>
        public void StopCoroutine(Coroutine routine) { }
        public void StopAllCoroutines() { }
        /// <summary>
        /// The method runs at once and the delay is ignored. Unity calls it after that many
        /// seconds, so the CancelInvoke overloads below have nothing left to cancel here.
        /// </summary>
        public void Invoke(string methodName, float time) => CallMessage(this, methodName);
        public void CancelInvoke() { }
        public void CancelInvoke(string methodName) { }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
        public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.m_children.IndexOf(this);
        public void SetSiblingIndex(int i) { if (m_parent == null) return; m_parent.m_children.Remove(this); m_parent.m_children.Insert(Math.Max(0, Math.Min(i, m_parent.m_children.Count)), this); }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            for (Transform t = p; t != null; t = t.m_parent) if (t == this) throw new InvalidOperationException("Cannot parent a transform under itself.");
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (gameObject != null && gameObject.activeInHierarchy) gameObject.AwakeTree();
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.m_children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public Transform FindChild(string n) => Find(n);
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.m_parent) if (t == p) return true; return false; }
        public void DetachChildren() { foreach (Transform c in m_children.ToArray()) c.SetParent(null, true); }

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = localPosition + localRotation * Vector3.Scale(localScale, p);
            return m_parent == null ? v : m_parent.TransformPoint(v);
        }
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = m_parent == null ? p : m_parent.InverseTransformPoint(p);
            v = Quaternion.Inverse(localRotation) * (v - localPosition);
            return new Vector3(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
        }
        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);
        public Vector3 InverseTransformVector(Vector3 v) => InverseTransformPoint(v) - InverseTransformPoint(Vector3.zero);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Matrix4x4 localToWorldMatrix => m_parent == null ? Matrix4x4.TRS(localPosition, localRotation, localScale) : m_parent.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public void Rotate(Vector3 euler) => localRotation = localRotation * Quaternion.Euler(euler);
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);
        public void LookAt(Transform target) => LookAt(target.position);
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }

    public static class Time
    {
        static readonly System.Diagnostics.Stopwatch s_clock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Reads a stopwatch that starts when Time is first used, so the value changes between
        /// calls and ignores any time scale. Unity's Time.time holds still through a frame and
        /// follows timeScale. unscaledTime below reads the same clock.
        /// </summary>
        public static float time => (float)s_clock.Elapsed.TotalSeconds;
        public static float unscaledTime => (float)s_clock.Elapsed.TotalSeconds;
        /// <summary>
        /// deltaTime is a settable fixed 0.02 seconds here and never updates. In Unity it is
        /// read-only and measured from the last frame. frameCount likewise stays wherever it is
        /// set, since nothing advances it.
        /// </summary>
        public static float deltaTime { get; set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception e) => Console.Error.WriteLine(e);
    }

    public static class Random
    {
        static readonly System.Random s_rng = new System.Random();
        /// <summary>
        /// The seed is ignored, so results can't be repeated from a seed. Unity's InitState
        /// restarts its generator at that seed.
        /// </summary>
        public static void InitState(int seed) { }
        public static float value => (float)s_rng.NextDouble();
        public static int Range(int min, int max) => max <= min ? min : s_rng.Next(min, max);
        /// <summary>
        /// NextDouble stays below 1, so this never returns max. Unity's float Range can return max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)s_rng.NextDouble() * (max - min);
        public static Vector2 insideUnitCircle { get { float a = Range(0f, 2f * Mathf.PI), r = Mathf.Sqrt(value); return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r); } }
    }

    public static class Application
    {
        public static bool isBatchMode { get; set; }
        public static bool isEditor => false;
        public static string persistentDataPath { get; set; } = System.IO.Path.GetTempPath();
        public static string version { get; set; } = "0.0.0";
        public static bool isPlaying { get; set; } = true;
        /// <summary>
        /// Does nothing here. In a Unity player it closes the application.
        /// </summary>
        public static void Quit() { }
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Null;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
