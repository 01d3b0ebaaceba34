// Stand-in for UnityEngine.Component, Behaviour, MonoBehaviour (coroutines, Invoke) and ScriptableObject
// (UnityEngine.CoreModule).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component
    {
        internal GameObject m_GameObject;
        internal bool m_Awakened, m_EnabledSent, m_Started;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);
        internal override string GetName() => m_GameObject != null ? m_GameObject.m_Name : m_Name;
        internal override void SetName(string value) { if (m_GameObject != null) m_GameObject.m_Name = value; else m_Name = value; }

        internal virtual bool SelfEnabled => true;

        internal void ResetComponentState() { m_Awakened = m_EnabledSent = m_Started = false; }

        // Brings Awake/OnEnable/OnDisable in line with the object's activity and the component's enabled flag.
        internal void SyncState()
        {
            if (m_Destroyed || m_GameObject == null) return;
            if (m_GameObject.m_ActiveInHierarchy && !m_Awakened)
            {
                m_Awakened = true;
                StubEngine.SendLifecycle(this, "Awake");
                if (m_Destroyed) return;
            }
            bool want = m_GameObject.m_ActiveInHierarchy && SelfEnabled && m_Awakened;
            if (want && !m_EnabledSent) { m_EnabledSent = true; StubEngine.SendLifecycle(this, "OnEnable"); }
            else if (!want && m_EnabledSent) { m_EnabledSent = false; StubEngine.SendLifecycle(this, "OnDisable"); }
        }

        internal void DestroyComponent()
        {
            if (m_Destroyed) return;
            if (m_EnabledSent) { m_EnabledSent = false; StubEngine.SendLifecycle(this, "OnDisable"); }
            if (this is MonoBehaviour mb) mb.StopAllCoroutines();
            if (m_Awakened) { m_Awakened = false; StubEngine.SendLifecycle(this, "OnDestroy"); }
            m_GameObject?.m_Components.Remove(this);
            MarkDestroyed();
        }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public Component GetComponent(string type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => m_GameObject.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => m_GameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type t) => m_GameObject.GetComponentInChildren(t, false);
        public Component GetComponentInChildren(Type t, bool includeInactive) => m_GameObject.GetComponentInChildren(t, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_GameObject.GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type t) => m_GameObject.GetComponentsInChildren(t, false);
        public Component[] GetComponentsInChildren(Type t, bool includeInactive) => m_GameObject.GetComponentsInChildren(t, includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type t) => m_GameObject.GetComponentInParent(t, false);
        public Component GetComponentInParent(Type t, bool includeInactive) => m_GameObject.GetComponentInParent(t, includeInactive);
        public T[] GetComponentsInParent<T>() => m_GameObject.GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObject.GetComponentsInParent<T>(includeInactive);
        public Component[] GetComponentsInParent(Type t, bool includeInactive = false) => m_GameObject.GetComponentsInParent(t, includeInactive);

        public void SendMessage(string methodName) => m_GameObject.SendMessage(methodName);
        public void SendMessage(string methodName, object value) => m_GameObject.SendMessage(methodName, value);
        public void SendMessage(string methodName, SendMessageOptions options) => m_GameObject.SendMessage(methodName, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options) => m_GameObject.SendMessage(methodName, value, options);
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
            => m_GameObject.BroadcastMessage(methodName, parameter, options);
        public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
            => m_GameObject.SendMessageUpwards(methodName, value, options);
    }

    public partial class Behaviour
    {
        internal bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set { if (m_Enabled == value) return; m_Enabled = value; SyncState(); }
        }
        internal override bool SelfEnabled => m_Enabled;
        public bool isActiveAndEnabled => !m_Destroyed && m_Enabled && m_GameObject != null && m_GameObject.m_ActiveInHierarchy;
    }

    public partial class MonoBehaviour
    {
        internal List<Coroutine> m_Coroutines;
        public bool useGUILayout { get; set; } = true;
        // Host-facing: how many coroutines are still running on this behaviour.
        public int StubCoroutineCount => m_Coroutines?.Count ?? 0;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_Destroyed || m_GameObject == null || !m_GameObject.m_ActiveInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            (m_Coroutines ??= new List<Coroutine>()).Add(co);
            StubEngine.s_Coroutines.Add(co);
            co.Advance();
            return co;
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            var m = StubEngine.FindMethod(GetType(), methodName, value == null ? 0 : 1);
            if (m == null) { Debug.LogError("Coroutine '" + methodName + "' couldn't be started!"); return null; }
            return StartCoroutine((IEnumerator)m.Invoke(this, value == null ? null : new[] { value }));
        }
        public Coroutine StartCoroutine_Auto(IEnumerator routine) => StartCoroutine(routine);

        public void StopCoroutine(Coroutine routine) { if (routine != null && routine.m_Owner == this) routine.Stop(); }
        public void StopCoroutine(IEnumerator routine)
        {
            if (m_Coroutines == null || routine == null) return;
            foreach (var c in m_Coroutines.ToArray()) if (c.m_Root == routine) c.Stop();
        }
        public void StopCoroutine(string methodName)
        {
            if (m_Coroutines == null) return;
            foreach (var c in m_Coroutines.ToArray()) if (c.m_MethodName == methodName) c.Stop();
        }
        public void StopAllCoroutines()
        {
            if (m_Coroutines == null) return;
            foreach (var c in m_Coroutines.ToArray()) c.Stop();
            m_Coroutines.Clear();
        }

        public void Invoke(string methodName, float time) => StubEngine.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => StubEngine.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => StubEngine.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => StubEngine.CancelInvoke(this, methodName);
        public bool IsInvoking() => StubEngine.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => StubEngine.IsInvoking(this, methodName);

        public static void print(object message) => Debug.Log(message);

        internal override void InitClone() { base.InitClone(); m_Coroutines = null; }
    }

    public partial class ScriptableObject
    {
        internal bool m_SoAwakened, m_SoEnabled;

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("Instance of " + type + " couldn't be created because it is not a ScriptableObject type.");
                return null;
            }
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.AwakeAsset();
            return so;
        }
        public static ScriptableObject CreateInstance(string className)
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                foreach (var t in SafeTypes(a))
                    if (t.Name == className && typeof(ScriptableObject).IsAssignableFrom(t)) return CreateInstance(t);
            // No match gives null here with nothing logged, whereas Unity logs an error before
            // returning null; the first ScriptableObject type found with this simple name, in any
            // loaded assembly and namespace, is the one created.
            return null;
        }
        static Type[] SafeTypes(System.Reflection.Assembly a)
        {
            try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return Array.FindAll(e.Types, t => t != null); }
        }

        internal void AwakeAsset()
        {
            m_SoAwakened = true;
            StubEngine.SendLifecycle(this, "Awake");
            if (m_Destroyed) return;
            m_SoEnabled = true;
            StubEngine.SendLifecycle(this, "OnEnable");
        }
        internal void DestroyAsset()
        {
            if (m_Destroyed) return;
            if (m_SoEnabled) { m_SoEnabled = false; StubEngine.SendLifecycle(this, "OnDisable"); }
            if (m_SoAwakened) { m_SoAwakened = false; StubEngine.SendLifecycle(this, "OnDestroy"); }
            MarkDestroyed();
        }
        internal override void InitClone() { base.InitClone(); m_SoAwakened = m_SoEnabled = false; }
    }
}
