// Stand-in for UnityEngine's Animator (parameters and the requested state held; nothing animates),
// RuntimeAnimatorController, AnimationClip, and ParticleSystem with its main/emission/shape modules and
// ParticleSystemRenderer (play state and a particle count; nothing is simulated or drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public class AnimationClip : Object
    {
        public float length { get; set; }
        public float frameRate { get; set; } = 60f;
        public bool legacy { get; set; }
        public WrapMode wrapMode { get; set; }
        public bool isLooping { get; set; }
        public bool empty => length <= 0f;
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        readonly Dictionary<int, int> ints = new Dictionary<int, int>();
        readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
        HashSet<int> triggers = new HashSet<int>();
        static readonly Dictionary<int, string> hashNames = new Dictionary<int, string>();

        internal override void InitClone() { base.InitClone(); triggers = new HashSet<int>(triggers); }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.AlwaysAnimate;
        public AnimatorUpdateMode updateMode { get; set; } = AnimatorUpdateMode.Normal;
        public bool keepAnimatorStateOnDisable { get; set; }
        public bool fireEvents { get; set; } = true;
        public bool isInitialized => runtimeAnimatorController != null;
        public bool hasBoundPlayables => runtimeAnimatorController != null;
        /// <summary>
        /// This stub always reports one layer, whatever the controller holds. Unity counts the
        /// controller's layers.
        /// </summary>
        public int layerCount => 1;

        // The last state asked for through Play/CrossFade (by name when known), with its layer and time.
        public string playedState { get; private set; }
        public int playedLayer { get; private set; }
        public float playedTime { get; private set; }

        // Deterministic 32-bit hash of the name (FNV-1a; the engine's own hash differs, callers only compare them).
        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name ?? "") { h ^= c; h *= 16777619; }
                int r = (int)h;
                lock (hashNames) hashNames[r] = name;
                return r;
            }
        }
        static string NameOf(int hash) { lock (hashNames) return hashNames.TryGetValue(hash, out var n) ? n : "#" + hash; }

        public void SetFloat(string name, float value) => floats[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => floats[id] = value;
        /// <summary>
        /// The damping arguments are ignored and the value is set at once. Unity instead moves the
        /// parameter toward the value over dampTime.
        /// </summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetInteger(string name, int value) => ints[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => ints[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => ints.TryGetValue(id, out var v) ? v : 0;
        public void SetBool(string name, bool value) => bools[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => bools.TryGetValue(id, out var v) && v;
        /// <summary>
        /// Here a trigger stays set until ResetTrigger or Rebind clears it. In Unity, a transition
        /// that uses the trigger consumes it.
        /// </summary>
        public void SetTrigger(string name) => triggers.Add(StringToHash(name));
        public void SetTrigger(int id) => triggers.Add(id);
        public void ResetTrigger(string name) => triggers.Remove(StringToHash(name));
        public void ResetTrigger(int id) => triggers.Remove(id);
        public bool IsTriggerSet(string name) => triggers.Contains(StringToHash(name));

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        { playedState = stateName; playedLayer = layer; playedTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime; }
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(NameOf(stateNameHash), layer, normalizedTime);
        /// <summary>
        /// Nothing is blended here: the target state is recorded at once, as by Play. Unity fades
        /// over the given duration.
        /// </summary>
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity)
            => Play(stateName, layer, normalizedTimeOffset);
        /// <summary>
        /// The offset is given in seconds but is stored in playedTime as it is, with nothing
        /// converting it to a normalized time.
        /// </summary>
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
            => Play(stateName, layer, fixedTimeOffset);

        // Back to the controller's defaults: parameters and the played state are cleared.
        public void Rebind()
        {
            floats.Clear(); ints.Clear(); bools.Clear(); triggers.Clear();
            playedState = null; playedLayer = 0; playedTime = 0f;
        }
        /// <summary>
        /// The body is empty, so no default values are written back, unlike Unity.
        /// </summary>
        public void WriteDefaultValues() { }
        public void StopPlayback() { }
        /// <summary>
        /// This stub always returns null. Unity returns the mapped bone of a humanoid rig.
        /// </summary>
        public Transform GetBoneTransform(int humanBoneId) => null;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12, Rectangle = 18 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }

    public class ParticleSystem : Component
    {
        [Serializable]
        internal sealed class Settings
        {
            public float duration = 5f, startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier, simulationSpeed = 1f, startDelay;
            public bool loop = true, playOnAwake = true, prewarm;
            public int maxParticles = 1000;
            public Color startColor = new Color(1f, 1f, 1f, 1f);
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
            public bool emissionEnabled = true;
            public float rateOverTime = 10f, rateOverDistance;
            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, angle = 25f, arc = 360f;
            public Vector3 scale = new Vector3(1f, 1f, 1f), position, rotation;
        }
        internal readonly Settings s = new Settings();
        int count;

        public bool isPlaying { get; private set; }
        public bool isPaused { get; private set; }
        public bool isEmitting { get; private set; }
        public bool isStopped => !isPlaying && !isPaused;
        public int particleCount => count;
        /// <summary>
        /// Time never advances on its own here; only the setter, Simulate or Stop with
        /// StopEmittingAndClear change it. In Unity it runs while the system plays.
        /// </summary>
        public float time { get; set; }
        public uint randomSeed { get; set; }
        public bool useAutoRandomSeed { get; set; } = true;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);

        void Awake() { if (s.playOnAwake) Play(false); }

        IEnumerable<ParticleSystem> Systems(bool withChildren) =>
            withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play(bool withChildren = true)
        {
            foreach (var p in Systems(withChildren)) { p.isPlaying = true; p.isPaused = false; p.isEmitting = true; }
        }
        public void Pause(bool withChildren = true)
        {
            foreach (var p in Systems(withChildren)) if (p.isPlaying) { p.isPlaying = false; p.isPaused = true; }
        }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var p in Systems(withChildren))
            {
                p.isEmitting = false; p.isPaused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { p.count = 0; p.time = 0f; }
                // With nothing simulated, the particles still alive after StopEmitting count as gone.
                p.isPlaying = false;
            }
        }
        public void Clear(bool withChildren = true) { foreach (var p in Systems(withChildren)) p.count = 0; }
        /// <summary>
        /// Particles counted here never age or die, so only Clear or Stop with StopEmittingAndClear
        /// lowers the count. In Unity, particles expire after their lifetime.
        /// </summary>
        public void Emit(int n) { count = Math.Min(s.maxParticles, count + Math.Max(0, n)); }
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true)
        {
            foreach (var p in Systems(withChildren)) { p.time = restart ? t : p.time + t; p.isPlaying = false; p.isPaused = true; }
        }
        public bool IsAlive(bool withChildren = true)
        {
            foreach (var p in Systems(withChildren)) if (p.isPlaying || p.count > 0) return true;
            return false;
        }

        public struct MinMaxCurve
        {
            public float constant, constantMin, constantMax;
            public MinMaxCurve(float constant) { this.constant = constant; constantMin = constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) { constant = max; constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float v) => new MinMaxCurve(v);
        }
        public struct MinMaxGradient
        {
            public Color color, colorMin, colorMax;
            public MinMaxGradient(Color c) { color = c; colorMin = c; colorMax = c; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
        }

        public struct MainModule
        {
            readonly Settings s;
            internal MainModule(ParticleSystem p) { s = p.s; }
            public float duration { get => s.duration; set => s.duration = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public bool prewarm { get => s.prewarm; set => s.prewarm = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            /// <summary>
            /// Only the curve's constant is kept, so a two-constant curve keeps just its max, as
            /// its constructor here sets it. Unity keeps the random range.
            /// </summary>
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value.constant; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value.constant; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value.constant; }
            public MinMaxCurve startDelay { get => s.startDelay; set => s.startDelay = value.constant; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value.constant; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value.color; }
            public float simulationSpeed { get => s.simulationSpeed; set => s.simulationSpeed = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
        }
        public struct EmissionModule
        {
            readonly Settings s;
            internal EmissionModule(ParticleSystem p) { s = p.s; }
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value.constant; }
            public float rateOverTimeMultiplier { get => s.rateOverTime; set => s.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => s.rateOverDistance; set => s.rateOverDistance = value.constant; }
        }
        public struct ShapeModule
        {
            readonly Settings s;
            internal ShapeModule(ParticleSystem p) { s = p.s; }
            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float radius { get => s.radius; set => s.radius = value; }
            public float angle { get => s.angle; set => s.angle = value; }
            public float arc { get => s.arc; set => s.arc = value; }
            public Vector3 scale { get => s.scale; set => s.scale = value; }
            public Vector3 position { get => s.position; set => s.position = value; }
            public Vector3 rotation { get => s.rotation; set => s.rotation = value; }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public Mesh mesh { get; set; }
        public Material trailMaterial { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }
}
