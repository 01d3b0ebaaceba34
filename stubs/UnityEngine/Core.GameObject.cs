// Stand-in for UnityEngine.GameObject (UnityEngine.CoreModule): components, activation (Awake/OnEnable/OnDisable),
// tags and layers, the GetComponent family, Find/FindWithTag, SendMessage and destruction of a hierarchy.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

    public partial class GameObject
    {
        internal List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal bool m_ActiveInHierarchy;
        internal int m_Layer;
        internal string m_Tag = "Untagged";
        internal int m_SceneHandle;   // meaningful on a root object; children take their root's scene

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            m_Name = name ?? "";
            m_SceneHandle = SceneManager.ActiveHandle;
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            m_ActiveInHierarchy = SceneManager.IsLoadedHandle(m_SceneHandle);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            if (components != null) foreach (var t in components) AddComponent(t);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        public int layer { get => m_Layer; set => m_Layer = value; }
        public bool isStatic { get; set; }
        public string tag
        {
            get => m_Tag;
            set
            {
                if (!StubEngine.Tags.Contains(value ?? "")) throw new UnityException("Tag: " + value + " is not defined.");
                m_Tag = value;
            }
        }
        public bool CompareTag(string tag)
        {
            if (!StubEngine.Tags.Contains(tag ?? "")) { Debug.LogError("Tag: " + tag + " is not defined."); return false; }
            return m_Tag == tag;
        }
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => m_ActiveInHierarchy;
        public Scene scene
        {
            get
            {
                var t = m_Transform;
                if (t == null) return new Scene(m_SceneHandle);
                while (t.m_Parent != null) t = t.m_Parent;
                return new Scene(t.m_GameObject.m_SceneHandle);
            }
        }
        public ulong sceneCullingMask => ulong.MaxValue;

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            RefreshActiveTree();
        }

        internal bool ParentChainActive()
        {
            var p = m_Transform?.m_Parent;
            if (p != null) return p.m_GameObject.m_ActiveInHierarchy;
            return SceneManager.IsLoadedHandle(m_SceneHandle);
        }

        // Recomputes activeInHierarchy for this object and its children, then sends Awake/OnEnable/OnDisable on the
        // changes: the whole tree is marked first, so an Awake already sees its newly active siblings, as in a scene.
        internal void RefreshActiveTree()
        {
            var changed = new List<GameObject>();
            MarkActiveTree(changed);
            foreach (var go in changed)
            {
                bool now = go.m_ActiveInHierarchy;
                foreach (var c in go.m_Components.ToArray())
                {
                    if (go.m_Destroyed || c.m_Destroyed || go.m_ActiveInHierarchy != now) continue;
                    if (!now && c is MonoBehaviour mb) mb.StopAllCoroutines();
                    c.SyncState();
                }
            }
        }

        void MarkActiveTree(List<GameObject> changed)
        {
            if (m_Destroyed) return;
            bool now = m_ActiveSelf && ParentChainActive();
            if (now == m_ActiveInHierarchy) return;
            m_ActiveInHierarchy = now;
            Object.s_Version++;
            changed.Add(this);
            if (m_Transform == null) return;
            foreach (var ch in m_Transform.m_Children.ToArray())
                if (!ch.m_Destroyed && ch.m_Parent == m_Transform) ch.m_GameObject.MarkActiveTree(changed);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent asking for invalid type " + componentType);
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(m_Transform)) return null;
                return ReplaceTransform(componentType);
            }
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rt in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (rt != null && GetComponent(rt) == null) AddComponent(rt);
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            Object.s_Version++;
            StubEngine.Track(c);
            if (m_ActiveInHierarchy) c.SyncState();
            return c;
        }

        Transform ReplaceTransform(Type type)
        {
            var old = m_Transform;
            var t = (Transform)Activator.CreateInstance(type, true);
            t.m_GameObject = this;
            t.m_LocalPosition = old.m_LocalPosition; t.m_LocalRotation = old.m_LocalRotation; t.m_LocalScale = old.m_LocalScale;
            t.m_Parent = old.m_Parent;
            if (old.m_Parent != null) { int i = old.m_Parent.m_Children.IndexOf(old); old.m_Parent.m_Children[i] = t; }
            t.m_Children = old.m_Children;
            foreach (var ch in t.m_Children) ch.m_Parent = t;
            old.m_Children = new List<Transform>();
            m_Components[m_Components.IndexOf(old)] = t;
            m_Transform = t;
            t.Invalidate();
            old.MarkDestroyed();
            StubEngine.Track(t);
            if (m_ActiveInHierarchy) t.SyncState();
            return t;
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_Components) if (!c.m_Destroyed && c is T t) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public Component GetComponent(string type)
        {
            foreach (var c in m_Components) if (!c.m_Destroyed && (c.GetType().Name == type || c.GetType().FullName == type)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }
        public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (var c in m_Components) if (!c.m_Destroyed && c is T t) results.Add(t);
        }
        public Component[] GetComponents(Type type)
        {
            var l = new List<Component>();
            foreach (var c in m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) l.Add(c);
            return l.ToArray();
        }

        static void Collect(GameObject g, Type type, bool includeInactive, List<Component> into, bool firstOnly)
        {
            if (!includeInactive && !g.m_ActiveInHierarchy) return;
            foreach (var c in g.m_Components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) { into.Add(c); if (firstOnly) return; }
            foreach (var ch in g.m_Transform.m_Children)
            {
                if (firstOnly && into.Count > 0) return;
                if (!ch.m_Destroyed) Collect(ch.m_GameObject, type, includeInactive, into, firstOnly);
            }
        }
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            var l = new List<Component>(); Collect(this, type, includeInactive, l, true); return l.Count > 0 ? l[0] : null;
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var l = new List<Component>(); Collect(this, type, includeInactive, l, false); return l.ToArray();
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var l = new List<Component>(); Collect(this, typeof(T), includeInactive, l, false);
            var r = new T[l.Count]; for (int i = 0; i < r.Length; i++) r[i] = (T)(object)l[i]; return r;
        }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }

        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (var t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.m_ActiveInHierarchy) continue;
                var c = t.m_GameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component[] GetComponentsInParent(Type type, bool includeInactive = false)
        {
            var l = new List<Component>();
            for (var t = m_Transform; t != null; t = t.m_Parent)
                if (includeInactive || t.m_GameObject.m_ActiveInHierarchy) l.AddRange(t.m_GameObject.GetComponents(type));
            return l.ToArray();
        }
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var a = GetComponentsInParent(typeof(T), includeInactive);
            var r = new T[a.Length]; for (int i = 0; i < r.Length; i++) r[i] = (T)(object)a[i]; return r;
        }

        // ---- messages ----
        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            if (!m_ActiveInHierarchy) return;
            bool any = false;
            foreach (var c in m_Components.ToArray())
                if (!c.m_Destroyed && StubEngine.SendMessage(c, methodName, value == null ? new object[0] : new[] { value })) any = true;
            if (!any && options == SendMessageOptions.RequireReceiver) Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }
        /// <summary>
        /// The options argument is ignored here: each object is sent DontRequireReceiver, so no
        /// error is logged when nothing receives the message. In Unity, RequireReceiver logs an
        /// error when no receiver is found.
        /// </summary>
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var t in GetComponentsInChildren<Transform>()) t.m_GameObject.SendMessage(methodName, parameter, SendMessageOptions.DontRequireReceiver);
        }
        public void BroadcastMessage(string methodName, SendMessageOptions options) => BroadcastMessage(methodName, null, options);
        /// <summary>
        /// The options argument is ignored here as well: every object on the parent chain is sent
        /// DontRequireReceiver, so a message with no receiver logs nothing. Unity logs an error in
        /// that case under RequireReceiver.
        /// </summary>
        public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            for (var t = m_Transform; t != null; t = t.m_Parent) t.m_GameObject.SendMessage(methodName, value, SendMessageOptions.DontRequireReceiver);
        }

        // ---- find ----
        static IEnumerable<GameObject> LiveInScenes()
        {
            foreach (var o in Object.LiveSnapshot())
                if (o is GameObject g && !g.m_Destroyed && g.m_ActiveInHierarchy) yield return g;
        }
        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.Contains("/"))
            {
                bool absolute = name.StartsWith("/");
                var path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                string first = slash < 0 ? path : path.Substring(0, slash), rest = slash < 0 ? "" : path.Substring(slash + 1);
                foreach (var g in LiveInScenes())
                {
                    if (g.m_Name != first || (absolute && g.m_Transform.m_Parent != null)) continue;
                    var t = rest.Length == 0 ? g.m_Transform : g.m_Transform.Find(rest);
                    if (t != null && t.m_GameObject.m_ActiveInHierarchy) return t.m_GameObject;
                }
                return null;
            }
            foreach (var g in LiveInScenes()) if (g.m_Name == name) return g;
            return null;
        }
        static void CheckTag(string tag)
        {
            if (!StubEngine.Tags.Contains(tag ?? "")) throw new UnityException("Tag: " + tag + " is not defined.");
        }
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        public static GameObject FindGameObjectWithTag(string tag)
        {
            CheckTag(tag);
            foreach (var g in LiveInScenes()) if (g.m_Tag == tag) return g;
            return null;
        }
        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            CheckTag(tag);
            var l = new List<GameObject>();
            foreach (var g in LiveInScenes()) if (g.m_Tag == tag) l.Add(g);
            return l.ToArray();
        }

        // ---- destruction ----
        internal void DestroyHierarchy()
        {
            if (m_Destroyed) return;
            var all = new List<GameObject>();
            void Walk(GameObject g) { all.Add(g); foreach (var ch in g.m_Transform.m_Children.ToArray()) if (!ch.m_GameObject.m_Destroyed) Walk(ch.m_GameObject); }
            Walk(this);
            foreach (var g in all)
                foreach (var c in g.m_Components.ToArray())
                    if (!c.m_Destroyed && c.m_EnabledSent) { c.m_EnabledSent = false; StubEngine.SendLifecycle(c, "OnDisable"); }
            foreach (var g in all)
                foreach (var c in g.m_Components.ToArray())
                {
                    if (c.m_Destroyed) continue;
                    if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                    if (c.m_Awakened) { c.m_Awakened = false; StubEngine.SendLifecycle(c, "OnDestroy"); }
                }
            var p = m_Transform.m_Parent;
            if (p != null) p.m_Children.Remove(m_Transform);
            foreach (var g in all)
            {
                foreach (var c in g.m_Components.ToArray()) c.MarkDestroyed();
                g.m_ActiveInHierarchy = false;
                g.MarkDestroyed();
            }
        }

        internal override string GetName() => m_Name;
    }
}
