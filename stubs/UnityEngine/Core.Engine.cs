// Stand-in for the Unity player loop (the frame the engine runs): UnityEngine.StubEngine drives it for the host and
// tests; also Time, coroutines and their yield instructions (WaitForSeconds, WaitForEndOfFrame, WaitUntil, ...),
// AsyncOperation and the reflection-based message dispatch (Awake, Start, Update, ...).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class StubEngine
    {
        // Per-frame hooks for other stand-ins (input clears its "pressed this frame" keys in AfterFrame, ...).
        public static event Action BeforeFrame;
        public static event Action AfterFrame;

        // Exceptions the engine caught from messages and coroutines (and logged), in order; cleared by Reset.
        public static readonly List<Exception> LoggedExceptions = new List<Exception>();
        public static bool QuitRequested { get; internal set; }
        public static bool InFrame { get; private set; }

        // Tag and layer tables (the game's project settings); add to them for the game's own tags.
        public static readonly HashSet<string> Tags = new HashSet<string> {
            "Untagged", "Respawn", "Finish", "EditorOnly", "MainCamera", "Player", "GameController",
            "AINode", "OutsideAINode", "InteractTrigger", "PhysicsProp", "Enemy", "EnemyAI", "PlayerBody", "PlayerRagdoll",
            "Concrete", "Grass", "Gravel", "Wood", "Metal", "Carpet", "Snow", "Rock", "Catwalk", "Aluminum", "Puddle",
            "Mud", "Tiles", "Water", "Door", "Terrain", "DoNotSet", "Ladder", "Bush", "MapRadar", "Poster" };
        public static readonly string[] LayerNames = {
            "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "Props", "HelmetVisor",
            "Room", "InteractableObject", "Foliage", "Colliders", "PhysicsObject", "Triggers", "MapRadar", "NavigationSurface",
            "RoomLight", "Anomaly", "LineOfSight", "Enemies", "PlayerRagdoll", "MapHazards", "ScanNode", "EnemiesNotRendered",
            "MiscLevelGeometry", "Terrain", "PlaceableShipObjects", "PlacementBlocker", "Railing", "DecalStickableSurface",
            "Vehicle", "CompanyCruiser" };

        // ---- the frame ----
        public static void Step(float dt = 1f / 60f)
        {
            if (InFrame) throw new InvalidOperationException("StubEngine.Step called from inside a frame");
            InFrame = true;
            try
            {
                Time.Advance(dt);
                SceneManager.ProcessPending();
                Safe(BeforeFrame);
                RunStarts();
                while (Time.s_FixedTime + Time.fixedDeltaTime <= Time.s_Time + 1e-5f)
                {
                    Time.s_FixedTime += Time.fixedDeltaTime;
                    Time.s_InFixed = true;
                    try { RunStarts(); RunPass(FixedUpdate); } finally { Time.s_InFixed = false; }
                }
                RunPass(Update);
                RunInvokes();
                RunCoroutines(false);
                RunPass(LateUpdate);
                RunCoroutines(true);
                PollAsyncOperations();
                Safe(AfterFrame);
                Object.ProcessPendingDestroys(false);
            }
            finally { InFrame = false; }
        }

        public static void Run(float seconds, float dt = 1f / 60f)
        {
            int n = Math.Max(1, (int)Math.Ceiling(seconds / dt - 1e-4));
            for (int i = 0; i < n; i++) Step(dt);
        }

        // Steps until cond() holds (checked after each frame) or maxSeconds pass; returns whether it held.
        public static bool RunUntil(Func<bool> cond, float maxSeconds, float dt = 1f / 60f)
        {
            if (cond()) return true;
            int n = Math.Max(1, (int)Math.Ceiling(maxSeconds / dt - 1e-4));
            for (int i = 0; i < n; i++) { Step(dt); if (cond()) return true; }
            return false;
        }

        // Destroys every object (OnDisable/OnDestroy run), clears coroutines, invokes and PlayerPrefs, puts time and
        // frame count to 0 and the scenes back to one empty active scene ("SampleScene") plus DontDestroyOnLoad.
        public static void Reset()
        {
            InFrame = false;
            Object.DestroyEverything();
            foreach (var c in s_Coroutines) c.m_Done = true;
            s_Coroutines.Clear();
            s_Invokes.Clear();
            s_Tracked.Clear();
            s_AsyncWatch.Clear();
            Time.ResetClock();
            SceneManager.ResetScenes();
            PlayerPrefs.DeleteAll();
            LoggedExceptions.Clear();
            QuitRequested = false;
        }

        // Makes a root GameObject a prefab asset: in no scene (scene.IsValid() is false), never awake, not found by
        // Find/FindObjectsOfType, only by Resources.FindObjectsOfTypeAll; Instantiate puts copies in the active scene.
        // Call it before adding components so none of them wakes.
        public static GameObject MakeAsset(GameObject go)
        {
            if (go.transform.parent != null) go.transform.SetParent(null, true);
            go.m_SceneHandle = 0;
            go.RefreshActiveTree();
            Object.s_Version++;
            return go;
        }

        // Sends a message (any access level, found on the type chain) to one component or ScriptableObject;
        // returns whether a receiver existed. Exceptions from it are logged, as in the engine.
        public static bool SendMessage(Object target, string message, params object[] args)
        {
            if (target == null) return false;
            var m = FindMethod(target.GetType(), message, args?.Length ?? 0);
            if (m == null) return false;
            var ps = m.GetParameters();
            Invoke(target, m, ps.Length == 0 ? null : args);
            return true;
        }

        static void Safe(Action a)
        {
            if (a == null) return;
            foreach (Action h in a.GetInvocationList())
                try { h(); } catch (Exception e) { LogCaught(e, null); }
        }

        internal static void LogCaught(Exception e, Object context)
        {
            if (e is TargetInvocationException tie && tie.InnerException != null) e = tie.InnerException;
            LoggedExceptions.Add(e);
            Debug.LogException(e, context);
        }

        // ---- message lookup ----
        sealed class TypeMessages
        {
            public MethodInfo Start, Update, LateUpdate, FixedUpdate;
            public int Order;
        }
        static readonly Dictionary<Type, TypeMessages> s_TypeMsgs = new Dictionary<Type, TypeMessages>();
        static readonly Dictionary<(Type, string, int), MethodInfo> s_Methods = new Dictionary<(Type, string, int), MethodInfo>();

        internal static MethodInfo FindMethod(Type type, string name, int argCount)
        {
            var key = (type, name, argCount);
            lock (s_Methods)
            {
                if (s_Methods.TryGetValue(key, out var found)) return found;
                MethodInfo best = null;
                for (var t = type; t != null && t != typeof(Object) && t != typeof(object) && best == null; t = t.BaseType)
                {
                    MethodInfo zero = null;
                    foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name != name || m.IsGenericMethodDefinition) continue;
                        int n = m.GetParameters().Length;
                        if (n == argCount) { best = m; break; }
                        if (n == 0 && zero == null) zero = m;
                    }
                    if (best == null && zero != null) best = zero;
                }
                return s_Methods[key] = best;
            }
        }

        static TypeMessages Msgs(Type t)
        {
            if (s_TypeMsgs.TryGetValue(t, out var tm)) return tm;
            tm = new TypeMessages
            {
                Start = FindMethod(t, "Start", 0), Update = FindMethod(t, "Update", 0),
                LateUpdate = FindMethod(t, "LateUpdate", 0), FixedUpdate = FindMethod(t, "FixedUpdate", 0),
            };
            if (tm.Start?.GetParameters().Length > 0) tm.Start = null;
            if (tm.Update?.GetParameters().Length > 0) tm.Update = null;
            if (tm.LateUpdate?.GetParameters().Length > 0) tm.LateUpdate = null;
            if (tm.FixedUpdate?.GetParameters().Length > 0) tm.FixedUpdate = null;
            var order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), true);
            tm.Order = order?.order ?? 0;
            return s_TypeMsgs[t] = tm;
        }

        static object Invoke(Object target, MethodInfo m, object[] args)
        {
            try { return m.Invoke(target, args); }
            catch (Exception e) { LogCaught(e, target); return null; }
        }

        // Lifecycle messages (Awake, OnEnable, OnDisable, OnDestroy): no arguments.
        internal static void SendLifecycle(Object target, string message)
        {
            var m = FindMethod(target.GetType(), message, 0);
            if (m == null || m.GetParameters().Length != 0) return;
            Invoke(target, m, null);
        }

        // ---- per-frame components ----
        static readonly List<Component> s_Tracked = new List<Component>();
        static bool s_TrackedDirty;

        internal static void Track(Component c)
        {
            var tm = Msgs(c.GetType());
            if (tm.Start == null && tm.Update == null && tm.LateUpdate == null && tm.FixedUpdate == null) return;
            s_Tracked.Add(c);
            s_TrackedDirty = true;
        }

        static Component[] Snapshot()
        {
            if (s_TrackedDirty)
            {
                s_Tracked.RemoveAll(c => c.m_Destroyed);
                var keyed = new List<(int order, int id, Component c)>(s_Tracked.Count);
                foreach (var c in s_Tracked) keyed.Add((Msgs(c.GetType()).Order, c.m_InstanceID, c));
                keyed.Sort((a, b) => a.order != b.order ? a.order.CompareTo(b.order) : a.id.CompareTo(b.id));
                s_Tracked.Clear();
                foreach (var k in keyed) s_Tracked.Add(k.c);
                s_TrackedDirty = false;
            }
            else if (s_Tracked.Count > 0 && s_Tracked.Exists(c => c.m_Destroyed)) s_Tracked.RemoveAll(c => c.m_Destroyed);
            return s_Tracked.ToArray();
        }

        static void RunStarts()
        {
            foreach (var c in Snapshot())
            {
                if (c.m_Destroyed || c.m_Started || !c.m_EnabledSent) continue;
                c.m_Started = true;
                var m = Msgs(c.GetType()).Start;
                if (m == null) continue;
                var r = Invoke(c, m, null);
                if (r is IEnumerator e && c is MonoBehaviour mb && !mb.m_Destroyed) mb.StartCoroutine(e);
            }
        }

        static MethodInfo Update(TypeMessages t) => t.Update;
        static MethodInfo LateUpdate(TypeMessages t) => t.LateUpdate;
        static MethodInfo FixedUpdate(TypeMessages t) => t.FixedUpdate;

        static void RunPass(Func<TypeMessages, MethodInfo> pick)
        {
            foreach (var c in Snapshot())
            {
                if (c.m_Destroyed || !c.m_Started || !c.m_EnabledSent) continue;
                var m = pick(Msgs(c.GetType()));
                if (m != null) Invoke(c, m, null);
            }
        }

        // ---- coroutines ----
        internal static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();

        static void RunCoroutines(bool endOfFrame)
        {
            if (s_Coroutines.Count == 0) return;
            foreach (var co in s_Coroutines.ToArray())
            {
                if (co.m_Done) continue;
                var o = co.m_Owner;
                if (o == null || o.m_GameObject == null || !o.m_GameObject.m_ActiveInHierarchy) { co.Stop(); continue; }
                if (co.Ready(endOfFrame)) co.Advance();
            }
            s_Coroutines.RemoveAll(c => c.m_Done);
        }

        // ---- Invoke / InvokeRepeating ----
        sealed class InvokeEntry { public MonoBehaviour target; public string method; public float due, rate; public bool dead; }
        static readonly List<InvokeEntry> s_Invokes = new List<InvokeEntry>();

        internal static void AddInvoke(MonoBehaviour t, string method, float time, float rate)
            => s_Invokes.Add(new InvokeEntry { target = t, method = method, due = Time.time + Math.Max(0f, time), rate = rate });
        internal static void CancelInvoke(MonoBehaviour t, string method)
        {
            foreach (var i in s_Invokes) if (ReferenceEquals(i.target, t) && (method == null || i.method == method)) i.dead = true;
            s_Invokes.RemoveAll(i => i.dead);
        }
        internal static bool IsInvoking(MonoBehaviour t, string method)
            => s_Invokes.Exists(i => !i.dead && ReferenceEquals(i.target, t) && (method == null || i.method == method));

        static void RunInvokes()
        {
            foreach (var i in s_Invokes.ToArray())
            {
                if (i.dead) continue;
                if (i.target == null) { i.dead = true; continue; }
                if (i.due > Time.time || !i.target.m_GameObject.m_ActiveInHierarchy) continue;
                if (i.rate > 0f) i.due += i.rate; else i.dead = true;
                if (!SendMessage(i.target, i.method)) Debug.LogError("Trying to Invoke method: " + i.target.GetType().Name + "." + i.method + " couldn't be called.");
            }
            s_Invokes.RemoveAll(i => i.dead);
        }

        // ---- AsyncOperation.completed ----
        internal static readonly List<AsyncOperation> s_AsyncWatch = new List<AsyncOperation>();
        static void PollAsyncOperations()
        {
            if (s_AsyncWatch.Count == 0) return;
            foreach (var op in s_AsyncWatch.ToArray())
                if (op.isDone) { s_AsyncWatch.Remove(op); op.FireCompleted(); }
        }
    }

    public class Time
    {
        internal static float s_Time, s_DeltaTime, s_UnscaledTime, s_UnscaledDelta, s_Realtime, s_FixedTime, s_LevelLoadTime;
        internal static int s_FrameCount;
        internal static bool s_InFixed;
        static float s_TimeScale = 1f;

        public static float time => s_InFixed ? s_FixedTime : s_Time;
        public static float deltaTime => s_InFixed ? fixedDeltaTime : s_DeltaTime;
        public static float unscaledTime => s_UnscaledTime;
        public static float unscaledDeltaTime => s_UnscaledDelta;
        /// <summary>
        /// smoothDeltaTime is only the last scaled deltaTime here, with none of the smoothing over
        /// recent frames that Unity applies.
        /// </summary>
        public static float smoothDeltaTime => s_DeltaTime;
        /// <summary>
        /// realtimeSinceStartup advances only by the dt passed to Step, so it stands still between
        /// frames and follows simulated time, whereas Unity reads the real clock;
        /// WaitForSecondsRealtime waits on this value too.
        /// </summary>
        public static float realtimeSinceStartup => s_Realtime;
        public static double realtimeSinceStartupAsDouble => s_Realtime;
        public static double timeAsDouble => time;
        public static float timeSinceLevelLoad => s_Time - s_LevelLoadTime;
        public static float fixedTime => s_FixedTime;
        /// <summary>
        /// fixedUnscaledTime returns the scaled fixedTime here, so it follows timeScale, unlike
        /// Unity's unscaled value.
        /// </summary>
        public static float fixedUnscaledTime => s_FixedTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        /// <summary>
        /// captureDeltaTime and captureFramerate are only stored; Step ignores them, whereas Unity
        /// uses them to fix the frame step.
        /// </summary>
        public static float captureDeltaTime { get; set; }
        public static int captureFramerate { get; set; }
        public static bool inFixedTimeStep => s_InFixed;
        public static int frameCount => s_FrameCount;
        public static float timeScale { get => s_TimeScale; set => s_TimeScale = Math.Max(0f, value); }

        internal static void Advance(float dt)
        {
            s_FrameCount++;
            s_UnscaledDelta = dt;
            // deltaTime is dt times timeScale with no cap at maximumDeltaTime, which Unity
            // applies, so a Step of 1 second gives a deltaTime of 1 and about 50 FixedUpdate
            // passes at the default 0.02 step, where Unity would cap deltaTime at one third of a
            // second.
            s_DeltaTime = dt * s_TimeScale;
            s_Time += s_DeltaTime;
            s_UnscaledTime += dt;
            s_Realtime += dt;
        }
        internal static void ResetClock()
        {
            s_Time = s_DeltaTime = s_UnscaledTime = s_UnscaledDelta = s_Realtime = s_FixedTime = s_LevelLoadTime = 0f;
            s_FrameCount = 0; s_TimeScale = 1f; s_InFixed = false; fixedDeltaTime = 0.02f;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_Until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_Until < 0f) m_Until = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_Until;
                if (!wait) m_Until = -1f;
                return wait;
            }
        }
        public override void Reset() { m_Until = -1f; }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        internal bool m_Done;
        internal float m_Progress;
        Action<AsyncOperation> m_Completed;
        bool m_Fired;

        public virtual bool isDone => m_Done;
        public virtual float progress => isDone ? 1f : m_Progress;
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed
        {
            add
            {
                if (m_Fired || isDone) { m_Fired = true; value?.Invoke(this); return; }
                m_Completed += value;
                if (!StubEngine.s_AsyncWatch.Contains(this)) StubEngine.s_AsyncWatch.Add(this);
            }
            remove { m_Completed -= value; }
        }
        // For stand-ins that finish an operation: marks it done and fires `completed` at once.
        protected internal void StubComplete() { m_Done = true; m_Progress = 1f; StubEngine.s_AsyncWatch.Remove(this); FireCompleted(); }
        internal void FireCompleted()
        {
            if (m_Fired) return;
            m_Fired = true;
            var c = m_Completed; m_Completed = null;
            try { c?.Invoke(this); } catch (Exception e) { StubEngine.LogCaught(e, null); }
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        enum Wait { Frame, Seconds, EndOfFrame, Routine, Async }
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Root;
        internal string m_MethodName;
        internal bool m_Done;
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        Wait m_Wait;
        int m_WaitFrame;
        float m_WaitUntil;
        object m_WaitObj;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner; m_Root = routine; m_Stack.Push(routine);
        }

        internal void Stop()
        {
            if (m_Done) return;
            m_Done = true;
            m_Stack.Clear();
            m_Owner?.m_Coroutines?.Remove(this);
        }

        internal bool Ready(bool endOfFrame)
        {
            if (endOfFrame) return m_Wait == Wait.EndOfFrame && Time.frameCount >= m_WaitFrame;
            switch (m_Wait)
            {
                case Wait.Frame: return Time.frameCount >= m_WaitFrame;
                case Wait.Seconds: return Time.frameCount >= m_WaitFrame && Time.time >= m_WaitUntil;
                case Wait.Routine: return ((Coroutine)m_WaitObj).m_Done;
                case Wait.Async: return ((AsyncOperation)m_WaitObj).isDone;
                default: return false;
            }
        }

        internal void Advance()
        {
            for (int guard = 0; guard < 100000; guard++)
            {
                if (m_Done) return;
                if (m_Stack.Count == 0) { Finish(); return; }
                var top = m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { StubEngine.LogCaught(e, m_Owner); Stop(); return; }
                if (m_Done) return;
                if (!more) { m_Stack.Pop(); continue; }
                var cur = top.Current;
                switch (cur)
                {
                    case null: SetWait(Wait.Frame); return;
                    case WaitForSeconds ws: SetWait(Wait.Seconds); m_WaitUntil = Time.time + ws.m_Seconds; return;
                    case WaitForEndOfFrame _: m_Wait = Wait.EndOfFrame; m_WaitFrame = Time.frameCount; return;
                    case Coroutine c: if (c.m_Done) continue; SetWait(Wait.Routine); m_WaitObj = c; (c.m_Waiters ??= new List<Coroutine>()).Add(this); return;
                    case AsyncOperation op: if (op.isDone) continue; SetWait(Wait.Async); m_WaitObj = op; return;
                    case IEnumerator nested: m_Stack.Push(nested); continue;
                    // Any other value, WaitForFixedUpdate included, waits one frame and resumes in
                    // the coroutine pass after Update; Unity resumes a WaitForFixedUpdate after
                    // the next FixedUpdate instead.
                    default: SetWait(Wait.Frame); return;
                }
            }
        }

        List<Coroutine> m_Waiters;

        // A routine waiting on this one resumes in the same frame it finishes.
        void Finish()
        {
            Stop();
            if (m_Waiters == null) return;
            foreach (var w in m_Waiters.ToArray())
                if (!w.m_Done && w.m_Wait == Wait.Routine && ReferenceEquals(w.m_WaitObj, this) && w.m_Owner != null && w.m_Owner.m_GameObject.m_ActiveInHierarchy)
                    w.Advance();
            m_Waiters = null;
        }

        void SetWait(Wait w) { m_Wait = w; m_WaitFrame = Time.frameCount + 1; m_WaitObj = null; }
    }
}
