// Stand-in for UnityEngine.SceneManagement (Scene, SceneManager, LoadSceneMode). Scenes hold no content of their
// own: the host loads a named (empty) scene with SceneManager.StubLoadScene and builds into it; unloading destroys
// its objects and fires sceneUnloaded.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }

        SceneManager.SceneData Data => SceneManager.Get(m_Handle);
        public int handle => m_Handle;
        public string name { get => Data?.name; set { if (Data != null) Data.name = value; } }
        /// <summary>
        /// Built from the scene name under a fixed Assets/Scenes folder, whereas Unity returns the
        /// asset path the scene was actually loaded from.
        /// </summary>
        public string path => Data == null ? null : "Assets/Scenes/" + Data.name + ".unity";
        /// <summary>
        /// Only the initial SampleScene gets index 0 and every scene loaded afterwards reports -1,
        /// while Unity reports the scene's index in Build Settings.
        /// </summary>
        public int buildIndex => Data?.buildIndex ?? -1;
        public bool isLoaded => Data?.loaded ?? false;
        public bool isDirty => false;
        public bool isSubScene { get; set; }
        public bool IsValid() => Data != null && Data.loaded;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects()
        {
            var l = new List<GameObject>();
            GetRootGameObjects(l);
            return l.ToArray();
        }
        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            if (m_Handle == 0) return;
            foreach (var o in Object.LiveSnapshot())
                if (o is GameObject g && !g.m_Destroyed && g.m_Transform != null && g.m_Transform.m_Parent == null && g.m_SceneHandle == m_Handle)
                    rootGameObjects.Add(g);
        }

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
        public override string ToString() => name ?? "(invalid scene)";
    }

    public class SceneManager
    {
        internal sealed class SceneData { public int handle; public string name; public bool loaded; public int buildIndex = -1; }

        static readonly Dictionary<int, SceneData> s_All = new Dictionary<int, SceneData>();
        static readonly List<SceneData> s_Loaded = new List<SceneData>();   // load order, without DontDestroyOnLoad
        static int s_NextHandle;
        static int s_Active;
        internal static int DdolHandle { get; private set; }
        static readonly List<(string name, LoadSceneMode mode, AsyncOperation op, bool unload, int handle)> s_Pending = new List<(string, LoadSceneMode, AsyncOperation, bool, int)>();

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        static SceneManager() { ResetScenes(); }

        internal static SceneData Get(int handle) => handle != 0 && s_All.TryGetValue(handle, out var d) ? d : null;
        internal static int ActiveHandle => s_Active;
        internal static bool IsLoadedHandle(int handle) => Get(handle)?.loaded ?? false;

        internal static void ResetScenes()
        {
            s_All.Clear(); s_Loaded.Clear(); s_Pending.Clear();
            var ddol = New("DontDestroyOnLoad");
            DdolHandle = ddol.handle;
            var main = New("SampleScene");
            main.buildIndex = 0;
            s_Loaded.Add(main);
            s_Active = main.handle;
        }
        static SceneData New(string name)
        {
            var d = new SceneData { handle = ++s_NextHandle, name = name, loaded = true };
            s_All[d.handle] = d;
            return d;
        }

        public static int sceneCount => s_Loaded.Count;
        public static int loadedSceneCount => s_Loaded.Count;
        /// <summary>
        /// Counts the loaded scenes, not the Build Settings list that Unity counts, so this value
        /// changes as scenes load and unload.
        /// </summary>
        public static int sceneCountInBuildSettings => s_Loaded.Count;
        public static Scene GetActiveScene() => new Scene(s_Active);
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.IsValid() || scene.m_Handle == DdolHandle) return false;
            var old = new Scene(s_Active);
            s_Active = scene.m_Handle;
            if (old != scene) Raise(() => activeSceneChanged?.Invoke(old, scene));
            return true;
        }
        public static Scene GetSceneAt(int index) => new Scene(s_Loaded[index].handle);
        public static Scene GetSceneByName(string name)
        {
            foreach (var d in s_Loaded) if (d.name == name) return new Scene(d.handle);
            return default;
        }
        public static Scene GetSceneByPath(string scenePath)
        {
            foreach (var d in s_Loaded) if (new Scene(d.handle).path == scenePath || d.name == scenePath) return new Scene(d.handle);
            return default;
        }
        public static Scene GetSceneByBuildIndex(int buildIndex)
        {
            foreach (var d in s_Loaded) if (d.buildIndex == buildIndex) return new Scene(d.handle);
            return default;
        }
        /// <summary>
        /// No check is made for an existing loaded scene with the same name, which Unity rejects
        /// with an exception.
        /// </summary>
        public static Scene CreateScene(string sceneName) => Load(sceneName, LoadSceneMode.Additive, false);

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null) throw new ArgumentException("The GameObject is null.");
            if (!scene.IsValid()) throw new ArgumentException("The scene is invalid.");
            if (go.transform.parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
            go.m_SceneHandle = scene.m_Handle;
            go.RefreshActiveTree();
            Object.s_Version++;
        }

        // Real loads happen at the start of the next frame (StubEngine.Step), as in the engine.
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// Any name is accepted and becomes an empty scene at the next step, whereas Unity logs an
        /// error and loads nothing when the name is not in Build Settings.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode) => s_Pending.Add((sceneName, mode, null, false, 0));
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            s_Pending.Add((sceneName, mode, op, false, 0));
            return op;
        }
        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (!scene.IsValid()) return null;
            var op = new AsyncOperation();
            s_Pending.Add((scene.name, LoadSceneMode.Additive, op, true, scene.m_Handle));
            return op;
        }

        internal static void ProcessPending()
        {
            if (s_Pending.Count == 0) return;
            var work = s_Pending.ToArray();
            s_Pending.Clear();
            foreach (var p in work)
            {
                if (p.unload) { var d = Get(p.handle); if (d != null) Unload(d); }
                else Load(p.name, p.mode, true);
                if (p.op != null) p.op.StubComplete();
            }
        }

        // ---- host-facing ----
        // Loads a named, empty scene at once and fires sceneLoaded. Additive (default) keeps the other scenes and the
        // active scene; Single unloads every other scene first and makes the new one active.
        public static Scene StubLoadScene(string name, LoadSceneMode mode = LoadSceneMode.Additive) => Load(name, mode, true);
        // Unloads the (first) loaded scene of that name at once: destroys its objects, fires sceneUnloaded.
        // Returns false when no such scene is loaded or it is the last loaded scene.
        public static bool StubUnloadScene(string name)
        {
            foreach (var d in s_Loaded) if (d.name == name) return Unload(d);
            return false;
        }

        static Scene Load(string name, LoadSceneMode mode, bool fire)
        {
            if (mode == LoadSceneMode.Single)
                foreach (var d in s_Loaded.ToArray()) Unload(d, true);
            var nd = New(name);
            s_Loaded.Add(nd);
            var scene = new Scene(nd.handle);
            if (mode == LoadSceneMode.Single)
            {
                SetActiveScene(scene);
                Time.s_LevelLoadTime = Time.s_Time;
            }
            if (fire) Raise(() => sceneLoaded?.Invoke(scene, mode));
            return scene;
        }

        static bool Unload(SceneData d, bool force = false)
        {
            if (!d.loaded || d.handle == DdolHandle) return false;
            if (!force && s_Loaded.Count <= 1) { Debug.LogWarning("Unloading the last loaded scene " + d.name + " is not supported."); return false; }
            var scene = new Scene(d.handle);
            foreach (var g in scene.GetRootGameObjects())
                try { g.DestroyHierarchy(); } catch (Exception e) { StubEngine.LogCaught(e, null); }
            d.loaded = false;
            s_Loaded.Remove(d);
            Object.s_Version++;
            if (s_Active == d.handle && s_Loaded.Count > 0) SetActiveScene(new Scene(s_Loaded[0].handle));
            Raise(() => sceneUnloaded?.Invoke(scene));
            return true;
        }

        static void Raise(Action a)
        {
            try { a(); } catch (Exception e) { StubEngine.LogCaught(e, null); }
        }
    }
}
