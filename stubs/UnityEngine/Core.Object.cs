// Stand-in for UnityEngine.Object (UnityEngine.CoreModule): identity, names, "destroyed equals null", Destroy,
// Instantiate (hierarchy clone with reference remapping) and the live-object searches.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public partial class Object
    {
        static int s_NextId;
        internal static readonly List<Object> s_Live = new List<Object>();
        static int s_DeadCount;
        internal static int s_Version;   // bumped on any change that can alter a search result
        static readonly Dictionary<(Type, int), (int, Object[])> s_FindCache = new Dictionary<(Type, int), (int, Object[])>();

        internal int m_InstanceID;
        internal string m_Name = "";
        internal HideFlags m_HideFlags;
        internal bool m_Destroyed;

        public Object() { Register(); }

        internal void Register()
        {
            lock (s_Live) { m_InstanceID = ++s_NextId; s_Live.Add(this); s_Version++; }
        }

        internal void MarkDestroyed()
        {
            if (m_Destroyed) return;
            m_Destroyed = true;
            lock (s_Live)
            {
                s_Version++;
                if (++s_DeadCount > 1024 && s_DeadCount > s_Live.Count / 2) { s_Live.RemoveAll(o => o.m_Destroyed); s_DeadCount = 0; }
            }
        }

        internal static Object[] LiveSnapshot() { lock (s_Live) return s_Live.ToArray(); }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string value) => m_Name = value;

        public HideFlags hideFlags { get => m_HideFlags; set { m_HideFlags = value; s_Version++; } }
        public int GetInstanceID() => m_InstanceID;
        public override int GetHashCode() => m_InstanceID;
        public override string ToString() => m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";

        static bool Alive(Object o) => (object)o != null && !o.m_Destroyed;
        static bool Compare(Object l, Object r)
        {
            bool ln = (object)l == null, rn = (object)r == null;
            if (ln && rn) return true;
            if (rn) return !Alive(l);
            if (ln) return !Alive(r);
            return ReferenceEquals(l, r);
        }
        public static bool operator ==(Object x, Object y) => Compare(x, y);
        public static bool operator !=(Object x, Object y) => !Compare(x, y);
        public static implicit operator bool(Object exists) => Alive(exists);
        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return Compare(this, other as Object);
        }

        // ---- destroy ----
        internal static readonly List<(Object obj, float due)> s_PendingDestroy = new List<(Object, float)>();

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            s_PendingDestroy.Add((obj, Time.time + Math.Max(0f, t)));
        }
        public static void DestroyImmediate(Object obj) => DestroyNow(obj);
        /// <summary>
        /// allowDestroyingAssets is ignored and the object is destroyed at once; Unity refuses to
        /// destroy an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyNow(obj);
        public static void DestroyObject(Object obj) => Destroy(obj);

        internal static void ProcessPendingDestroys(bool all)
        {
            for (int guard = 0; guard < 16 && s_PendingDestroy.Count > 0; guard++)
            {
                var due = new List<Object>();
                for (int i = s_PendingDestroy.Count - 1; i >= 0; i--)
                    if (all || s_PendingDestroy[i].due <= Time.time) { due.Add(s_PendingDestroy[i].obj); s_PendingDestroy.RemoveAt(i); }
                if (due.Count == 0) return;
                due.Reverse();
                foreach (var o in due) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!Alive(obj)) return;
            switch (obj)
            {
                case GameObject g: g.DestroyHierarchy(); break;
                case Transform t:
                    Debug.LogError("Destroying the transform component is not allowed. (" + t.name + ")");
                    break;
                case Component c: c.DestroyComponent(); break;
                case ScriptableObject so: so.DestroyAsset(); break;
                default: obj.MarkDestroyed(); break;
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!Alive(go)) return;
            if (go.transform.parent != null) { Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects."); return; }
            go.m_SceneHandle = SceneManager.DdolHandle;
            go.RefreshActiveTree();
            s_Version++;
        }

        // ---- find ----
        static bool IsFindable(Object o, bool includeInactive)
        {
            if (o.m_Destroyed) return false;
            if ((o.m_HideFlags & HideFlags.DontSave) != 0) return false;
            GameObject go = o as GameObject ?? (o as Component)?.m_GameObject;
            if ((object)go == null) return true;
            if ((go.m_HideFlags & HideFlags.DontSave) != 0 || go.m_Destroyed) return false;
            if (includeInactive) return go.scene.IsValid();
            return go.m_ActiveInHierarchy;
        }

        internal static Object[] FindAll(Type type, bool includeInactive)
        {
            var key = (type, includeInactive ? 1 : 0);
            if (s_FindCache.TryGetValue(key, out var hit) && hit.Item1 == s_Version) return hit.Item2;
            var list = new List<Object>();
            foreach (var o in LiveSnapshot()) if (type.IsInstanceOfType(o) && IsFindable(o, includeInactive)) list.Add(o);
            var arr = list.ToArray();
            s_FindCache[key] = (s_Version, arr);
            return arr;
        }

        static T[] Cast<T>(Object[] a) { var r = new T[a.Length]; for (int i = 0; i < a.Length; i++) r[i] = (T)(object)a[i]; return r; }

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object { var a = FindAll(typeof(T), includeInactive); return a.Length > 0 ? (T)a[0] : null; }
        public static Object FindObjectOfType(Type type) => FindObjectOfType(type, false);
        public static Object FindObjectOfType(Type type, bool includeInactive) { var a = FindAll(type, includeInactive); return a.Length > 0 ? a[0] : null; }
        public static T[] FindObjectsOfType<T>() where T : Object => Cast<T>(FindAll(typeof(T), false));
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Cast<T>(FindAll(typeof(T), includeInactive));
        public static Object[] FindObjectsOfType(Type type) => (Object[])FindAll(type, false).Clone();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => (Object[])FindAll(type, includeInactive).Clone();
        /// <summary>
        /// sortMode is ignored; results keep registry order, which is rising instance ID because
        /// IDs are handed out as objects are appended.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => FindObjectsOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindObjectOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindObjectOfType<T>(findObjectsInactive == FindObjectsInactive.Include);

        // ---- instantiate ----
        public static Object Instantiate(Object original) => CloneRoot(original, null, false, false, default, default);
        public static Object Instantiate(Object original, Transform parent) => CloneRoot(original, parent, false, false, default, default);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => CloneRoot(original, parent, instantiateInWorldSpace, false, default, default);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => CloneRoot(original, null, false, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => CloneRoot(original, parent, false, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)CloneRoot(original, null, false, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneRoot(original, parent, false, false, default, default);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)CloneRoot(original, parent, worldPositionStays, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)CloneRoot(original, null, false, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)CloneRoot(original, parent, false, true, position, rotation);

        sealed class RefEq : IEqualityComparer<object>
        {
            public static readonly RefEq I = new RefEq();
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }

        static readonly Func<object, object> s_Memberwise = (Func<object, object>)Delegate.CreateDelegate(typeof(Func<object, object>),
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic));

        static Object CloneRoot(Object original, Transform parent, bool worldStays, bool hasPose, Vector3 pos, Quaternion rot)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.m_GameObject;
            var map = new Dictionary<object, object>(RefEq.I);
            if ((object)srcGo == null)
            {
                var c = (Object)s_Memberwise(original);
                c.InitClone();
                c.m_Name = original.name + "(Clone)";
                map[original] = c;
                CloneFields(c, map, 0);
                if (c is ScriptableObject so) so.AwakeAsset();
                return c;
            }
            var clones = new List<Component>();
            var root = CloneGameObject(srcGo, map, clones);
            foreach (var cc in clones) CloneFields(cc, map, 0);
            root.m_Name = srcGo.name + "(Clone)";
            Transform st = srcGo.m_Transform, rt = root.m_Transform;
            rt.m_Parent = null;
            root.m_SceneHandle = SceneManager.ActiveHandle;
            if (hasPose)
            {
                if (parent != null) rt.SetParentRaw(parent);
                rt.position = pos; rt.rotation = rot;
            }
            else if (parent != null)
            {
                if (worldStays) { rt.SetParentRaw(parent); rt.position = st.position; rt.rotation = st.rotation; }
                else rt.SetParentRaw(parent);
            }
            else { rt.m_LocalPosition = st.position; rt.m_LocalRotation = st.rotation; rt.Invalidate(); }
            foreach (var cc in clones) StubEngine.Track(cc);
            s_Version++;
            root.RefreshActiveTree();
            return original is Component ? (Object)map[original] : root;
        }

        static GameObject CloneGameObject(GameObject src, Dictionary<object, object> map, List<Component> clones)
        {
            var g = (GameObject)s_Memberwise(src);
            g.InitClone();
            g.m_Components = new List<Component>();
            g.m_ActiveInHierarchy = false;
            map[src] = g;
            foreach (var c in src.m_Components)
            {
                if (c.m_Destroyed) continue;
                var cc = (Component)s_Memberwise(c);
                cc.InitClone();
                cc.m_GameObject = g;
                cc.ResetComponentState();
                g.m_Components.Add(cc);
                map[c] = cc;
                clones.Add(cc);
                if (cc is Transform t) { g.m_Transform = t; t.m_Children = new List<Transform>(); t.m_Parent = null; t.Invalidate(); }
            }
            foreach (var ch in src.m_Transform.m_Children)
            {
                if (ch.m_Destroyed || ch.m_GameObject.m_Destroyed) continue;
                var cg = CloneGameObject(ch.m_GameObject, map, clones);
                cg.m_Transform.m_Parent = g.m_Transform;
                g.m_Transform.m_Children.Add(cg.m_Transform);
            }
            return g;
        }

        internal virtual void InitClone()
        {
            m_Destroyed = false;
            Register();
        }

        // ---- field remapping (memberwise copy, collections copied, references into the clone remapped) ----
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> s_HasRefs = new Dictionary<Type, bool>();

        static bool IsCoreType(Type t) => t == typeof(Object) || t == typeof(GameObject) || t == typeof(Component) || t == typeof(Transform)
            || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject);

        static FieldInfo[] FieldsOf(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out var f)) return f;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    if (IsCoreType(t)) continue;
                    foreach (var fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        list.Add(fi);
                }
                return s_Fields[type] = list.ToArray();
            }
        }

        static bool Simple(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t.IsPointer;

        static bool HasRefs(Type t)
        {
            lock (s_HasRefs)
            {
                if (s_HasRefs.TryGetValue(t, out var r)) return r;
                s_HasRefs[t] = false;
                r = false;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var ft = f.FieldType;
                    if (Simple(ft)) continue;
                    if (ft.IsValueType && ft != t && !HasRefs(ft)) continue;
                    if (ft.IsValueType && ft == t) continue;
                    r = true; break;
                }
                return s_HasRefs[t] = r;
            }
        }

        /// <summary>
        /// Every instance field of a script class is carried over, including private fields without
        /// SerializeField, whereas Unity's Instantiate copies only serialized fields. Class-typed
        /// values are deep-copied only for arrays, List, Dictionary, UnityEvents and [Serializable]
        /// classes outside System and Microsoft namespaces; other objects are shared with the
        /// original.
        /// </summary>
        static void CloneFields(object target, Dictionary<object, object> map, int depth)
        {
            foreach (var f in FieldsOf(target.GetType()))
            {
                if (f.IsLiteral || f.IsStatic) continue;
                var ft = f.FieldType;
                if (Simple(ft) || (ft.IsValueType && !HasRefs(ft))) continue;
                var v = f.GetValue(target);
                if (v == null) continue;
                var nv = CloneValue(v, map, depth);
                if (!ReferenceEquals(nv, v) || v.GetType().IsValueType) f.SetValue(target, nv);
            }
        }

        static bool IsDeepCopyClass(Type t)
        {
            if (t.IsValueType || typeof(Object).IsAssignableFrom(t) || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (!t.IsDefined(typeof(SerializableAttribute), false)) return false;
            var ns = t.Namespace ?? "";
            return !(ns == "System" || ns.StartsWith("System.") || ns.StartsWith("Microsoft."));
        }

        static object CloneValue(object v, Dictionary<object, object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object uo) return map.TryGetValue(uo, out var mo) ? mo : uo;
            var t = v.GetType();
            if (Simple(t)) return v;
            if (t.IsValueType)
            {
                if (!HasRefs(t)) return v;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var fv = f.GetValue(v);
                    if (fv == null || Simple(fv.GetType())) continue;
                    f.SetValue(v, CloneValue(fv, map, depth));
                }
                return v;
            }
            if (map.TryGetValue(v, out var done)) return done;
            if (depth > 10) return v;
            if (v is Array arr)
            {
                var copy = (Array)arr.Clone();
                map[v] = copy;
                var et = t.GetElementType();
                if (Simple(et) || (et.IsValueType && !HasRefs(et)) || arr.Rank != 1) return copy;
                for (int i = 0; i < copy.Length; i++) { var e = copy.GetValue(i); if (e != null) copy.SetValue(CloneValue(e, map, depth + 1), i); }
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)v;
                var copy = (IList)Activator.CreateInstance(t, src.Count);
                map[v] = copy;
                foreach (var e in src) copy.Add(e == null ? null : CloneValue(e, map, depth + 1));
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var src = (IDictionary)v;
                var copy = (IDictionary)Activator.CreateInstance(t, t.GetProperty("Comparer").GetValue(v));
                map[v] = copy;
                foreach (DictionaryEntry e in src) copy[CloneValue(e.Key, map, depth + 1)] = CloneValue(e.Value, map, depth + 1);
                return copy;
            }
            if (v is Events.UnityEventBase ev)
            {
                var copy = ev.StubClone(o => o is Object ob && map.TryGetValue(ob, out var m) ? m : o);
                map[v] = copy;
                CloneFields(copy, map, depth + 1);
                return copy;
            }
            if (IsDeepCopyClass(t))
            {
                var copy = s_Memberwise(v);
                map[v] = copy;
                CloneFields(copy, map, depth + 1);
                return copy;
            }
            return v;
        }

        // ---- reset (test isolation) ----
        internal static void DestroyEverything()
        {
            s_PendingDestroy.Clear();
            foreach (var o in LiveSnapshot())
                if (o is GameObject g && !g.m_Destroyed && g.m_Transform != null && g.m_Transform.m_Parent == null)
                    try { g.DestroyHierarchy(); } catch (Exception e) { Debug.LogException(e); }
            foreach (var o in LiveSnapshot())
                if (!o.m_Destroyed)
                    try { if (o is ScriptableObject so) so.DestroyAsset(); else o.MarkDestroyed(); } catch (Exception e) { Debug.LogException(e); }
            lock (s_Live) { foreach (var o in s_Live) o.m_Destroyed = true; s_Live.Clear(); s_DeadCount = 0; s_Version++; }
            s_FindCache.Clear();
        }
    }

    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
        public UnityException(string message, Exception inner) : base(message, inner) { }
    }
    public class MissingReferenceException : Exception
    {
        public MissingReferenceException() { }
        public MissingReferenceException(string message) : base(message) { }
    }
}
