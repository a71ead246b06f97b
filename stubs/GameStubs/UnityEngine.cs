// Stand-in for the Unity engine's core (UnityEngine): objects and components, the hierarchy, the
// frame loop that the start program drives, input, physics queries, logging and the math types.
// Unity can't run here; this is a plain stand-in written from the plug-in's and the start program's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's objects, whose live list and destroyed flag make a destroyed object compare
    /// equal to null. Instantiate copies a whole hierarchy shallowly, then points references
    /// between copied objects at the copies. Awake runs once a Behaviour sits in an active
    /// hierarchy. EngineLoop.RunFrame runs Start, Update and coroutine steps, then carries out the
    /// destroys queued by Destroy and rolls input into the previous frame. Transforms combine
    /// parent position, rotation and scale by hand, and physics queries test bounds boxes.
    /// </summary>
    public class Object
    {
        private static int s_nextId;
        internal static readonly List<Object> s_live = new List<Object>();
        private int m_id;
        internal bool m_destroyed;
        internal string m_objectName = "";

        public Object()
        {
            m_id = ++s_nextId;
            s_live.Add(this);
        }

        public virtual string name { get => m_objectName; set => m_objectName = value; }
        public int GetInstanceID() => m_id;
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => m_id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.m_destroyed;
            bool bNull = ReferenceEquals(b, null) || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;

        internal Object CloneShallow()
        {
            Object copy = (Object)MemberwiseClone();
            copy.m_id = ++s_nextId;
            s_live.Add(copy);
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, null, position, rotation);

        private static T Clone<T>(T original, Transform parent, Vector3? position, Quaternion? rotation) where T : Object
        {
            GameObject source = original is GameObject g ? g : (original as Component)?.gameObject;
            if (source == null) return (T)original.CloneShallow();
            var map = new Dictionary<Object, Object>();
            GameObject copy = GameObject.CloneHierarchy(source, map);
            copy.name = source.name + "(Clone)";
            foreach (var pair in map)
            {
                if (pair.Value is Component c) RemapFields(c, map);
            }
            copy.transform.SetParent(parent, false);
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            copy.Activate();
            return original is GameObject ? (T)(Object)copy : (T)map[original];
        }

        /// <summary>
        /// MemberwiseClone copies every instance field, private ones included, and this remaps only
        /// single references and arrays, not lists. Unity's Instantiate copies only serialized
        /// fields, leaving other private fields at their initial values, and it also remaps
        /// references held in serialized lists.
        /// </summary>
        private static void RemapFields(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(c);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) f.SetValue(c, mapped);
                    else if (value is Object[] arr && arr.Any(e => e != null && map.ContainsKey(e)))
                    {
                        var copy = (Object[])arr.Clone();
                        for (int i = 0; i < copy.Length; i++)
                        {
                            if (copy[i] != null && map.TryGetValue(copy[i], out Object m)) copy[i] = m;
                        }
                        f.SetValue(c, copy);
                    }
                }
            }
        }

        public static void Destroy(Object obj)
        {
            if (obj != null) EngineLoop.s_pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go) go.DestroyHierarchy();
            else if (obj is Component c) c.DestroyComponent();
            else obj.MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            m_destroyed = true;
            s_live.Remove(this);
        }

        internal bool m_dontDestroyOnLoad;
        /// <summary>
        /// The flag is set, but Reset destroys these objects as well, while Unity keeps them when a
        /// scene is left.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) => target.m_dontDestroyOnLoad = true;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;
        private Transform m_transform;
        public string tag = "Untagged";
        public int layer;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(m_transform);
            foreach (Type t in components)
            {
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
            }
        }

        private GameObject(bool bare) { }

        public Transform transform => m_transform;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        private void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is Behaviour b) EngineLoop.s_behaviours.Add(b);
        }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            Attach(c);
            if (activeInHierarchy && c is Behaviour b) b.CallAwake();
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public void SetActive(bool value)
        {
            m_activeSelf = value;
            if (activeInHierarchy) Activate();
        }

        internal void Activate()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in m_components.ToArray())
            {
                if (c is Behaviour b) b.CallAwake();
            }
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.Activate();
        }

        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => !c.m_destroyed && type.IsInstanceOfType(c));
        public Component GetComponent(string type) => m_components.FirstOrDefault(c => !c.m_destroyed && c.GetType().Name == type);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            result.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform.Children) Collect(child.gameObject, includeInactive, result);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(false) { m_objectName = source.m_objectName, tag = source.tag, layer = source.layer, m_activeSelf = source.m_activeSelf };
            map[source] = copy;
            foreach (Component c in source.m_components.Where(c => !c.m_destroyed))
            {
                var cc = (Component)c.CloneShallow();
                if (cc is Transform t) t.ResetHierarchy();
                if (cc is Behaviour b) b.ResetLifecycle();
                copy.m_components.Add(cc);
                cc.m_gameObject = copy;
                if (cc is Behaviour bb) EngineLoop.s_behaviours.Add(bb);
                if (c == source.m_transform) copy.m_transform = (Transform)cc;
                map[c] = cc;
            }
            foreach (Transform child in source.transform.Children)
            {
                GameObject childCopy = CloneHierarchy(child.gameObject, map);
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        internal void DestroyHierarchy()
        {
            if (m_destroyed) return;
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyHierarchy();
            foreach (Component c in m_components.ToArray()) c.DestroyComponent();
            transform.SetParent(null, false);
            MarkDestroyed();
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject.CompareTag(t);
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public Component GetComponent(string type) => gameObject.GetComponent(type);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal void DestroyComponent()
        {
            if (m_destroyed) return;
            if (this is Behaviour b && b.m_awoken) EngineLoop.Call(b, "OnDestroy");
            m_gameObject.m_components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        internal bool m_awoken;
        internal bool m_started;

        internal void ResetLifecycle()
        {
            m_awoken = false;
            m_started = false;
        }

        /// <summary>
        /// Only Awake, Start, Update and OnDestroy are ever called. Setting enabled, SetActive and
        /// AddComponent never send OnEnable or OnDisable, unlike Unity, where enabled is a property
        /// whose changes send those messages.
        /// </summary>
        internal void CallAwake()
        {
            if (m_awoken || m_destroyed) return;
            m_awoken = true;
            EngineLoop.Call(this, "Awake");
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { m_owner = this, m_routine = routine };
            if (routine.MoveNext()) EngineLoop.s_coroutines.Add(co);
            return co;
        }
    }

    public class Coroutine
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
    }

    public class ScriptableObject : Object { }

    /// <summary>The frame loop: the start program calls RunFrame once a frame.</summary>
    public static class EngineLoop
    {
        internal static readonly List<Behaviour> s_behaviours = new List<Behaviour>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        internal static readonly List<Object> s_pendingDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(Behaviour b, string method)
        {
            Type type = b.GetType();
            if (!s_methods.TryGetValue((type, method), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null && t != typeof(Behaviour); t = t.BaseType)
                {
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                s_methods[(type, method)] = m;
            }
            if (m == null) return;
            try
            {
                m.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(method + " of " + type.Name + " threw " + e.InnerException);
            }
        }

        private static bool Runs(Behaviour b) => !b.m_destroyed && b.m_awoken && b.enabled && b.gameObject.activeInHierarchy;

        /// <summary>
        /// LateUpdate and FixedUpdate are never called, unlike Unity. Time.deltaTime stays at
        /// whatever value it was given, 0.05 by default, so every frame adds the same step to
        /// Time.time, whereas Unity measures it each frame.
        /// </summary>
        public static void RunFrame()
        {
            Time.time += Time.deltaTime;
            s_behaviours.RemoveAll(b => b.m_destroyed);
            var behaviours = s_behaviours.ToArray();
            foreach (Behaviour b in behaviours)
            {
                if (Runs(b) && !b.m_started)
                {
                    b.m_started = true;
                    Call(b, "Start");
                }
            }
            foreach (Behaviour b in behaviours)
            {
                if (Runs(b) && b.m_started) Call(b, "Update");
            }
            // Each step waits exactly one frame whatever the routine yields, so WaitForSeconds and
            // the like are not honoured. A routine whose object is inactive pauses here and
            // resumes later, whereas Unity stops a GameObject's coroutines when it is deactivated.
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (co.m_owner == null) s_coroutines.Remove(co);
                else if (co.m_owner.gameObject.activeInHierarchy && !co.m_routine.MoveNext()) s_coroutines.Remove(co);
            }
            while (s_pendingDestroy.Count > 0)
            {
                var pending = s_pendingDestroy.ToArray();
                s_pendingDestroy.Clear();
                foreach (Object o in pending) Object.DestroyImmediate(o);
            }
            Input.EndFrame();
        }

        /// <summary>Destroys every live object, as leaving a scene does; the start program's tests begin each world with it.</summary>
        public static void Reset()
        {
            foreach (GameObject go in Object.s_live.OfType<GameObject>().Where(g => g.transform.parent == null).ToArray()) go.DestroyHierarchy();
            foreach (Object o in Object.s_live.ToArray()) o.MarkDestroyed();
            s_coroutines.Clear();
            s_pendingDestroy.Clear();
        }
    }

    public static class Time
    {
        public static float time;
        public static float deltaTime = 0.05f;
    }

    public class Transform : Component, IEnumerable
    {
        private Vector3 m_localPosition;
        private Quaternion m_localRotation = Quaternion.identity;
        private Vector3 m_localScale = Vector3.one;
        private Transform m_parent;
        private List<Transform> m_children = new List<Transform>();

        internal List<Transform> Children => m_children;

        internal void ResetHierarchy()
        {
            m_parent = null;
            m_children = new List<Transform>();
        }

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }
        public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);

        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }

        public Transform parent { get => m_parent; set => SetParent(value, true); }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_parent != null) t = t.m_parent;
                return t;
            }
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = newParent;
            if (newParent != null) newParent.m_children.Add(this);
            // Only position and rotation are restored, so world scale is not kept. Unity also
            // adjusts localScale to keep the world scale.
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
            gameObject.Activate();
        }

        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.m_children.FirstOrDefault(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.m_children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(Mathf.Clamp(index, 0, m_parent.m_children.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);

        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin;
        public Vector2 offsetMax;

        /// <summary>Layout is not computed: the anchored position is the local position.</summary>
        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }
    }

    /// <summary>Screen hits on UI rectangles; the screen's pixels are the canvases' world units.</summary>
    public static class RectTransformUtility
    {
        /// <summary>
        /// The rectangle's rotation is ignored, unlike Unity, which tests the point against the
        /// rotated rectangle.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            Vector3 p = rect.position;
            Vector3 s = rect.lossyScale;
            float minX = p.x - rect.sizeDelta.x * s.x * rect.pivot.x;
            float minY = p.y - rect.sizeDelta.y * s.y * rect.pivot.y;
            return screenPoint.x >= minX && screenPoint.x <= minX + rect.sizeDelta.x * s.x &&
                   screenPoint.y >= minY && screenPoint.y <= minY + rect.sizeDelta.y * s.y;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.s_live.OfType<T>().Where(o => !o.m_destroyed).ToArray();
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("LOG " + message);
        public static void LogWarning(object message) => Console.WriteLine("WARN " + message);
        public static void LogError(object message) => Console.WriteLine("ERROR " + message);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Delete = 127,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2
    }

    /// <summary>Keys and the mouse, set by the start program for the frames that follow.</summary>
    public static class Input
    {
        private static HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_previous = new HashSet<KeyCode>();
        public static Vector3 mousePosition;

        public static void SetHeld(IEnumerable<KeyCode> keys) => s_held = new HashSet<KeyCode>(keys);
        internal static void EndFrame() => s_previous = new HashSet<KeyCode>(s_held);

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_held.Contains(key) && !s_previous.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState;
        public static bool visible;
    }

    public static class LayerMask
    {
        private static readonly string[] s_layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "", "character", "piece", "terrain", "item" };
        public static int NameToLayer(string layerName) => Array.IndexOf(s_layers, layerName);
    }

    public static class Physics
    {
        /// <summary>
        /// Each collider is tested by its bounds box rather than its true shape, so a point near
        /// the corner of a sphere's or capsule's box counts as a hit. Unity tests the actual shape
        /// and also takes an optional layer mask.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            return Object.s_live.OfType<Collider>()
                .Where(c => !c.m_destroyed && c.enabled && c.gameObject.activeInHierarchy)
                .Where(c => Vector3.Distance(c.bounds.ClosestPoint(position), position) <= radius)
                .ToArray();
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Vector3 center;
        protected virtual Vector3 LocalSize => Vector3.zero;
        public Bounds bounds => Bounds.Transformed(transform, new Bounds(center, LocalSize));
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
        protected override Vector3 LocalSize => size;
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
        protected override Vector3 LocalSize => Vector3.one * (radius * 2f);
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;

        protected override Vector3 LocalSize
        {
            get
            {
                Vector3 s = Vector3.one * (radius * 2f);
                if (direction == 0) s.x = Mathf.Max(height, s.x);
                else if (direction == 1) s.y = Mathf.Max(height, s.y);
                else s.z = Mathf.Max(height, s.z);
                return s;
            }
        }
    }
}
