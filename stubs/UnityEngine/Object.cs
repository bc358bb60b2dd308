// Stand-in of the Unity engine: objects, game objects, components and the scene list. No rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model: Object with a null-like destroyed state, GameObjects holding
    /// components in a transform hierarchy, Instantiate by field-by-field copying, and lifecycle
    /// messages sent by reflection.
    /// </summary>
    public enum FindObjectsSortMode { None, InstanceID }
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        static int s_nextId = 1;
        internal readonly int m_instanceId = s_nextId++;
        internal bool m_destroyed;
        public string name { get; set; } = string.Empty;
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_instanceId;
        public override string ToString() => name;
        public override int GetHashCode() => m_instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;

        static bool Alive(Object o) => (object)o != null && !o.m_destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            if (!Alive(a) || !Alive(b))
                return !Alive(a) && !Alive(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        /// <summary>
        /// The delay is ignored and the object is destroyed at once, whereas Unity destroys it
        /// after t seconds and never before the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj, float t) => DestroyImmediate(obj);
        public static void DestroyImmediate(Object obj)
        {
            if (!Alive(obj))
                return;
            if (obj is GameObject go)
                go.DestroyNow();
            else if (obj is Component c)
                c.DestroyNow();
            else
                obj.m_destroyed = true;
        }
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);
        /// <summary>
        /// worldPositionStays is ignored here: the copy always keeps its local values under the
        /// parent.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = (T)Clone(original, null);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            if (t != null)
            {
                t.position = position;
                t.rotation = rotation;
            }
            return copy;
        }
        /// <summary>
        /// instantiateInWorldSpace is ignored here in the same way.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace) => (GameObject)Clone(original, parent);

        // Copia la jerarquía: cada componente se copia campo a campo y las referencias internas apuntan a las copias.
        static Object Clone(Object original, Transform parent)
        {
            if (original is GameObject go)
                return CloneGameObject(go, parent);
            if (original is Component c)
            {
                GameObject copy = CloneGameObject(c.gameObject, parent);
                // Returns the first live component of that type on the copy, which may not be the
                // copy of c when the object has several; Unity returns the copy of c itself.
                return copy.GetComponent(c.GetType());
            }
            var o = (Object)original.MemberwiseClone();
            return o;
        }

        static GameObject CloneGameObject(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(original, map);
            copy.name = original.name + "(Clone)";
            var copies = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            foreach (Object o in map.Values)
                if (o is Component comp)
                    foreach (FieldInfo f in AllFields(comp.GetType()))
                        f.SetValue(comp, CopyValue(f.GetValue(comp), map, copies));
            if (parent != null)
                copy.transform.SetParent(parent, false);
            foreach (Object o in map.Values)
                if (o is Component comp)
                    comp.Created();
            return copy;
        }

        static GameObject CopyTree(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name, original.transform is RectTransform);
            copy.m_activeSelf = original.m_activeSelf;
            copy.layer = original.layer;
            map[original] = copy;
            Transform t = copy.transform;
            t.CopyLocal(original.transform);
            map[original.transform] = t;
            foreach (Component comp in original.m_components)
            {
                if (comp is Transform)
                    continue;
                // MemberwiseClone keeps m_instanceId, so each copied component has the same
                // GetInstanceID and hash code as its original, unlike Unity, which gives clones
                // new IDs.
                var c = (Component)comp.MemberwiseClone();
                c.ResetIdentity(copy);
                copy.m_components.Add(c);
                map[comp] = c;
            }
            foreach (Transform child in original.transform.m_children.ToArray())
            {
                GameObject cc = CopyTree(child.gameObject, map);
                cc.transform.SetParent(t, false);
            }
            return copy;
        }

        // Como al instanciar en Unity: las referencias a objetos de la jerarquía pasan a las copias y
        // los datos (clases, listas, tablas) se copian; los objetos de fuera se comparten.
        static object CopyValue(object value, Dictionary<Object, Object> map, Dictionary<object, object> copies)
        {
            if (value == null || value is string || value is Delegate || value.GetType().IsValueType)
                return value;
            if (value is Object uo)
                return map.TryGetValue(uo, out Object mapped) ? mapped : uo;
            if (copies.TryGetValue(value, out object done))
                return done;
            Type t = value.GetType();
            if (t.Assembly == typeof(object).Assembly && !(value is System.Collections.IList) && !(value is System.Collections.IDictionary))
                return value;
            if (value is Array array)
            {
                var a = (Array)array.Clone();
                copies[value] = a;
                for (int i = 0; i < a.Length; i++)
                    a.SetValue(CopyValue(array.GetValue(i), map, copies), i);
                return a;
            }
            if (value is System.Collections.IList list)
            {
                var l = (System.Collections.IList)Activator.CreateInstance(t);
                copies[value] = l;
                foreach (object item in list)
                    l.Add(CopyValue(item, map, copies));
                return l;
            }
            if (value is System.Collections.IDictionary dict)
            {
                var d = (System.Collections.IDictionary)Activator.CreateInstance(t);
                copies[value] = d;
                foreach (System.Collections.DictionaryEntry e in dict)
                    d[e.Key] = CopyValue(e.Value, map, copies);
                return d;
            }
            object copy = MemberwiseCopy(value);
            copies[value] = copy;
            foreach (FieldInfo f in AllFields(t))
                if (!f.IsInitOnly)
                    f.SetValue(copy, CopyValue(f.GetValue(copy), map, copies));
            return copy;
        }

        static readonly MethodInfo s_memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static object MemberwiseCopy(object o) => s_memberwise.Invoke(o, null);

        // Campos de instancia del tipo y sus bases, hasta Component (en un tipo que no lo es, todos).
        internal static IEnumerable<FieldInfo> AllFields(Type type)
        {
            for (Type t = type; t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return f;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (T o in FindObjectsOfType<T>())
                return o;
            return null;
        }
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var list = new List<T>();
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (!includeInactive && !go.activeInHierarchy)
                    continue;
                if (go is T g)
                    list.Add(g);
                foreach (Component c in go.m_components)
                    if (c is T tc)
                        list.Add(tc);
            }
            return list.ToArray();
        }
        /// <summary>
        /// The sort mode is ignored; results come in GameObject creation order, with each object's
        /// components after it.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(false);
    }

    public sealed partial class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        readonly Transform m_transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] components) : this(name, Array.IndexOf(components, typeof(RectTransform)) >= 0)
        {
            foreach (Type t in components)
                if (t != typeof(RectTransform) && t != typeof(Transform))
                    AddComponent(t);
        }
        internal GameObject(string name, bool rect)
        {
            this.name = name;
            m_transform = rect ? new RectTransform() : new Transform();
            m_transform.ResetIdentity(this);
            m_components.Add(m_transform);
            s_all.Add(this);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => !m_destroyed && m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (m_activeSelf == value)
                return;
            m_activeSelf = value;
            SetActiveChanged();
        }

        internal void SetActiveChanged()
        {
            foreach (Component c in m_components.ToArray())
                if (c is Behaviour b)
                    b.ActiveChanged();
            foreach (Transform child in transform.m_children.ToArray())
                child.gameObject.SetActiveChanged();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.ResetIdentity(this);
            m_components.Add(c);
            c.Created();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
                if (type.IsInstanceOfType(c) && !c.m_destroyed)
                    return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
        public T[] GetComponents<T>() => transform.GetComponents<T>();
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        /// <summary>
        /// Does nothing here, whereas Unity calls the named method on every MonoBehaviour of the
        /// object.
        /// </summary>
        public void SendMessage(string methodName, object value = null) { }

        /// <summary>
        /// Matches the name only, whereas Unity also accepts a slash-separated hierarchy path.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject go in s_all)
                if (go.name == name && go.activeInHierarchy)
                    return go;
            return null;
        }

        internal void DestroyNow()
        {
            foreach (Transform child in transform.m_children.ToArray())
                child.gameObject.DestroyNow();
            foreach (Component c in m_components.ToArray())
                c.DestroyNow();
            m_destroyed = true;
            transform.SetParent(null);
            s_all.Remove(this);
        }
    }

    public class Component : Object
    {
        GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public new string name { get => m_gameObject?.name; set { if (m_gameObject != null) m_gameObject.name = value; } }
        public string tag { get => m_gameObject?.tag; set => m_gameObject.tag = value; }

        internal void ResetIdentity(GameObject go)
        {
            m_gameObject = go;
            m_destroyed = false;
            if (this is Behaviour b)
                b.ResetLifecycle();
        }

        internal virtual void Created() { }
        internal virtual void DestroyNow()
        {
            if (m_destroyed)
                return;
            if (this is Behaviour b)
                b.Destroying();
            m_destroyed = true;
            m_gameObject?.m_components.Remove(this);
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in m_gameObject.m_components)
                if (c is T t)
                    list.Add(t);
            return list.ToArray();
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => result.AddRange(GetComponentsInChildren<T>(includeInactive));
        static void Collect<T>(Transform t, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy)
                return;
            foreach (Component c in t.gameObject.m_components)
                if (c is T tc)
                    list.Add(tc);
            foreach (Transform child in t.m_children)
                Collect(child, includeInactive, list);
        }
        /// <summary>
        /// Looks at inactive objects too, whereas Unity skips components on inactive GameObjects
        /// unless asked to include them.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null)
                    return c;
            }
            return default;
        }
        public T[] GetComponentsInParent<T>()
        {
            var list = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                list.AddRange(t.GetComponents<T>());
            return list.ToArray();
        }
    }

    public class Behaviour : Component
    {
        bool m_enabled = true;
        internal bool m_awoken, m_started, m_isEnabledCalled;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value)
                    return;
                m_enabled = value;
                ActiveChanged();
            }
        }
        public bool isActiveAndEnabled => m_enabled && gameObject != null && gameObject.activeInHierarchy && !m_destroyed;

        internal void ResetLifecycle()
        {
            m_awoken = m_started = m_isEnabledCalled = false;
        }

        // Awake al crearse, o al activarse si el objeto estaba inactivo (como en Unity).
        internal override void Created() => ActiveChanged();

        internal void ActiveChanged()
        {
            if (!m_awoken)
            {
                if (gameObject == null || !gameObject.activeInHierarchy)
                    return;
                m_awoken = true;
                Messages.Send(this, "Awake");
            }
            bool now = isActiveAndEnabled;
            if (now == m_isEnabledCalled)
                return;
            m_isEnabledCalled = now;
            Messages.Send(this, now ? "OnEnable" : "OnDisable");
        }

        internal void Destroying()
        {
            if (m_isEnabledCalled)
            {
                m_isEnabledCalled = false;
                Messages.Send(this, "OnDisable");
            }
            if (this is MonoBehaviour mb)
                mb.StopAllCoroutines();
            // OnDestroy is sent even if Awake never ran, whereas Unity calls it only on objects
            // that were active at some point.
            Messages.Send(this, "OnDestroy");
        }
    }

    // Mensajes de Unity (Awake, Start, Update...) por reflexión, con la caché de métodos por tipo.
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_cache = new Dictionary<(Type, string), MethodInfo>();

        public static MethodInfo Find(Type type, string name)
        {
            if (s_cache.TryGetValue((type, name), out MethodInfo m))
                return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            s_cache[(type, name)] = m;
            return m;
        }

        public static void Send(Component target, string name)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null)
                return;
            try
            {
                object result = m.Invoke(target, null);
                // Any message that returns IEnumerator becomes a coroutine here, while Unity
                // allows this for Start and some other messages but not for Awake or Update.
                if (result is IEnumerator routine && target is MonoBehaviour mb)
                    mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }
    }
}
