// Stand-in for UnityEngine's rendering components: Renderer (+MeshRenderer, SkinnedMeshRenderer with
// real linear-blend skinning for BakeMesh and bounds, LineRenderer), Light, Camera (a real perspective /
// orthographic projection from its transform; Render draws nothing), ReflectionProbe, RenderSettings, and
// the non-volume UnityEngine.Rendering enums. They hold their values; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum ReflectionProbeMode { Baked = 0, Realtime = 1, Custom = 2 }
    public enum ReflectionProbeRefreshMode { OnAwake = 0, EveryFrame = 1, ViaScripting = 2 }
    public enum ReflectionProbeClearFlags { Skybox = 1, SolidColor = 2 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum LightShadowResolution { FromQualitySettings = -1, Low = 0, Medium = 1, High = 2, VeryHigh = 3 }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }
    public enum LightmapBakeType { Realtime = 4, Baked = 2, Mixed = 1 }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        bool[] instanced = new bool[0];

        public bool enabled { get; set; } = true;
        internal override bool SelfEnabled => enabled;
        // A copied renderer does not own the copies the original made through .material.
        internal override void InitClone() { base.InitClone(); instanced = new bool[mats.Length]; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool staticShadowCaster { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
        public bool forceRenderingOff { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public Transform probeAnchor { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int rendererPriority { get; set; }
        public int lightmapIndex { get; set; } = -1;
        // Nothing is drawn here, so no renderer is ever seen by a camera.
        public bool isVisible => false;

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set
            {
                if (mats.Length == 0) { mats = new Material[1]; instanced = new bool[1]; }
                mats[0] = value; instanced[0] = false;
            }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])mats.Clone();
            set { mats = value == null ? new Material[0] : (Material[])value.Clone(); instanced = new bool[mats.Length]; }
        }
        // As in the engine, .material / .materials give this renderer its own copies the first time.
        public Material material
        {
            get { if (mats.Length == 0) return null; Instance(0); return mats[0]; }
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get { for (int i = 0; i < mats.Length; i++) Instance(i); return (Material[])mats.Clone(); }
            set => sharedMaterials = value;
        }
        void Instance(int i)
        {
            if (instanced[i] || mats[i] == null) return;
            mats[i] = new Material(mats[i]) { name = mats[i].name + " (Instance)" };
            instanced[i] = true;
        }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(mats); }
        public void GetMaterials(List<Material> m) { m.Clear(); m.AddRange(materials); }

        // Mesh-space bounds for the derived renderers; none for a bare renderer.
        internal virtual bool LocalBounds(out Bounds b) { b = default; return false; }

        public Bounds localBounds
        {
            get => LocalBounds(out var b) ? b : new Bounds(Vector3.zero, Vector3.zero);
            set { localOverride = value; hasLocalOverride = true; }
        }
        internal Bounds localOverride;
        internal bool hasLocalOverride;

        // World-space box around the eight corners of the local bounds put through the transform.
        public virtual Bounds bounds
        {
            get
            {
                Bounds lb;
                if (hasLocalOverride) lb = localOverride;
                else if (!LocalBounds(out lb)) return new Bounds(transform.position, Vector3.zero);
                return WorldBox(transform, lb);
            }
        }

        internal static Bounds WorldBox(Transform t, Bounds lb)
        {
            Vector3 c = lb.center, e = lb.extents;
            Vector3 mn = default, mx = default;
            for (int i = 0; i < 8; i++)
            {
                var p = t.TransformPoint(new Vector3(c.x + ((i & 1) != 0 ? e.x : -e.x), c.y + ((i & 2) != 0 ? e.y : -e.y), c.z + ((i & 4) != 0 ? e.z : -e.z)));
                if (i == 0) { mn = p; mx = p; }
                else
                {
                    mn = new Vector3(Math.Min(mn.x, p.x), Math.Min(mn.y, p.y), Math.Min(mn.z, p.z));
                    mx = new Vector3(Math.Max(mx.x, p.x), Math.Max(mx.y, p.y), Math.Max(mx.z, p.z));
                }
            }
            return new Bounds((mn + mx) * 0.5f, mx - mn);
        }
    }

    public class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }
        public int subMeshStartIndex { get; set; }
        internal override bool LocalBounds(out Bounds b)
        {
            var mf = GetComponent<MeshFilter>();
            var m = mf != null ? mf.sharedMesh : null;
            if (m == null) { b = default; return false; }
            b = m.bounds; return true;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] boneArr = new Transform[0];
        readonly Dictionary<int, float> shapeWeights = new Dictionary<int, float>();

        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get => (Transform[])boneArr.Clone(); set => boneArr = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; } = SkinQuality.Auto;
        public bool skinnedMotionVectors { get; set; } = true;
        public bool forceMatrixRecalculationPerRender { get; set; }

        public float GetBlendShapeWeight(int index) => shapeWeights.TryGetValue(index, out var w) ? w : 0f;
        public void SetBlendShapeWeight(int index, float value) => shapeWeights[index] = value;

        internal override bool LocalBounds(out Bounds b)
        {
            if (sharedMesh == null) { b = default; return false; }
            b = sharedMesh.bounds; return true;
        }

        bool CanSkin(Mesh m) =>
            m != null && boneArr.Length > 0 && m.Binds.Length > 0 && m.Weights.Length == m.vertexCount;

        // World positions (and normals) after blend shapes and linear-blend skinning; without bones,
        // the mesh through this renderer's transform.
        internal void Skin(out Vector3[] pos, out Vector3[] nrm)
        {
            var m = sharedMesh;
            var v = m.Verts; var n = m.Norms;
            bool hasN = n.Length == v.Length;
            if (m.shapes.Count > 0) { v = (Vector3[])v.Clone(); n = (Vector3[])n.Clone(); }
            for (int s = 0; s < m.shapes.Count; s++)
            {
                float wgt = GetBlendShapeWeight(s);
                var fr = m.shapes[s].frames;
                if (wgt == 0f || fr.Count == 0) continue;
                // Only the shape's last frame is applied, scaled linearly by the weight over that
                // frame's weight; a frame weight of 0 divides by 100 instead. Unity interpolates
                // between the frames of a multi-frame blend shape.
                var f = fr[fr.Count - 1];
                float k = f.weight != 0f ? wgt / f.weight : wgt / 100f;
                if (f.dv != null) for (int i = 0; i < v.Length && i < f.dv.Length; i++) v[i] += f.dv[i] * k;
                if (hasN && f.dn != null) for (int i = 0; i < n.Length && i < f.dn.Length; i++) n[i] += f.dn[i] * k;
            }
            pos = new Vector3[v.Length]; nrm = hasN ? new Vector3[v.Length] : null;
            if (!CanSkin(m))
            {
                for (int i = 0; i < v.Length; i++) { pos[i] = transform.TransformPoint(v[i]); if (hasN) nrm[i] = transform.TransformDirection(n[i]); }
                return;
            }
            var bp = m.Binds; var bw = m.Weights;
            var skin = new Matrix4x4[boneArr.Length];
            for (int i = 0; i < skin.Length; i++)
                skin[i] = boneArr[i] != null && i < bp.Length ? boneArr[i].localToWorldMatrix * bp[i] : transform.localToWorldMatrix;
            for (int i = 0; i < v.Length; i++)
            {
                var w = bw[i];
                Vector3 p = Vector3.zero, q = Vector3.zero;
                Add(skin, w.boneIndex0, w.weight0, v[i], hasN ? n[i] : Vector3.zero, ref p, ref q);
                Add(skin, w.boneIndex1, w.weight1, v[i], hasN ? n[i] : Vector3.zero, ref p, ref q);
                Add(skin, w.boneIndex2, w.weight2, v[i], hasN ? n[i] : Vector3.zero, ref p, ref q);
                Add(skin, w.boneIndex3, w.weight3, v[i], hasN ? n[i] : Vector3.zero, ref p, ref q);
                float sum = w.weight0 + w.weight1 + w.weight2 + w.weight3;
                if (sum > 1e-6f && Math.Abs(sum - 1f) > 1e-4f) { p /= sum; q /= sum; }
                pos[i] = p; if (hasN) nrm[i] = q.normalized;
            }
        }
        static void Add(Matrix4x4[] skin, int bi, float w, Vector3 v, Vector3 n, ref Vector3 p, ref Vector3 q)
        {
            if (w == 0f || bi < 0 || bi >= skin.Length) return;
            p += skin[bi].MultiplyPoint3x4(v) * w;
            q += skin[bi].MultiplyVector(n) * w;
        }

        // The skinned pose in this renderer's local space (without its scale unless useScale).
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null || sharedMesh == null) return;
            Skin(out var pos, out var nrm);
            var inv = Quaternion.Inverse(transform.rotation);
            var t = transform;
            for (int i = 0; i < pos.Length; i++)
            {
                pos[i] = useScale ? t.InverseTransformPoint(pos[i]) : inv * (pos[i] - t.position);
                if (nrm != null) nrm[i] = (inv * nrm[i]).normalized;
            }
            mesh.CopyFrom(sharedMesh);
            mesh.ClearBlendShapes();
            mesh.boneWeights = null; mesh.bindposes = null;
            mesh.vertices = pos;
            if (nrm != null) mesh.normals = nrm;
            mesh.RecalculateBounds();
        }

        // World box around the skinned vertices when bones drive the mesh.
        public override Bounds bounds
        {
            get
            {
                var m = sharedMesh;
                if (m == null || m.vertexCount == 0) return new Bounds(transform.position, Vector3.zero);
                // When bones drive the mesh, a localBounds set on this renderer is ignored. The
                // box is rebuilt from every skinned vertex on each read, whatever
                // updateWhenOffscreen says. Unity bases these bounds on localBounds unless
                // updateWhenOffscreen is set.
                if (!CanSkin(m))
                    return WorldBox(rootBone != null ? rootBone : transform, hasLocalOverride ? localOverride : m.bounds);
                Skin(out var pos, out _);
                Vector3 mn = pos[0], mx = pos[0];
                foreach (var p in pos)
                {
                    mn = new Vector3(Math.Min(mn.x, p.x), Math.Min(mn.y, p.y), Math.Min(mn.z, p.z));
                    mx = new Vector3(Math.Max(mx.x, p.x), Math.Max(mx.y, p.y), Math.Max(mx.z, p.z));
                }
                return new Bounds((mn + mx) * 0.5f, mx - mn);
            }
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.80208f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public float shadowNearPlane { get; set; } = 0.2f;
        public LightShadowResolution shadowResolution { get; set; } = LightShadowResolution.FromQualitySettings;
        public int cullingMask { get; set; } = -1;
        public int renderingLayerMask { get; set; } = 1;
        public float bounceIntensity { get; set; } = 1f;
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
        public LightmapBakeType lightmapBakeType { get; set; } = LightmapBakeType.Realtime;
        public Texture cookie { get; set; }
        public float cookieSize { get; set; } = 10f;
        public Vector2 areaSize { get; set; } = new Vector2(1f, 1f);
        public bool useBoundingSphereOverride { get; set; }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public int eventMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public float depth { get; set; }
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public int targetDisplay { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public float stereoSeparation { get; set; } = 0.022f;

        float? aspectSet;
        public float aspect { get => aspectSet ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); set => aspectSet = value; }
        public void ResetAspect() => aspectSet = null;

        public int pixelWidth => targetTexture != null ? targetTexture.width : Math.Max(1, (int)(ScreenCapture.ScreenW * rect.width));
        public int pixelHeight => targetTexture != null ? targetTexture.height : Math.Max(1, (int)(ScreenCapture.ScreenH * rect.height));
        public int scaledPixelWidth => pixelWidth;
        public int scaledPixelHeight => pixelHeight;
        public Rect pixelRect => new Rect(0f, 0f, pixelWidth, pixelHeight);

        // Nothing is drawn here; a render leaves its target as it was.
        public void Render() { }

        // The main camera: the first enabled camera (on an active object) tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsOfType<Camera>())
                    if (c != null && c.enabled && c.gameObject.activeInHierarchy && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }
        public static Camera current => null;
        public static Camera[] allCameras
        {
            get
            {
                var r = new List<Camera>();
                foreach (var c in FindObjectsOfType<Camera>())
                    if (c != null && c.enabled && c.gameObject.activeInHierarchy) r.Add(c);
                r.Sort((a, b) => a.depth.CompareTo(b.depth));
                return r.ToArray();
            }
        }
        public static int allCamerasCount => allCameras.Length;

        // ---- projection (camera looks along its transform's +Z; scale is ignored) ----
        Vector3 ToCam(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);
        Vector3 FromCam(Vector3 cam) => transform.position + transform.rotation * cam;
        float HalfH(float z) => orthographic ? orthographicSize : z * (float)Math.Tan(fieldOfView * Math.PI / 360.0);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var c = ToCam(position);
            float hh = HalfH(c.z), hw = hh * aspect;
            if (hh == 0f) return new Vector3(0.5f, 0.5f, c.z);
            return new Vector3(0.5f + c.x / (2f * hw), 0.5f + c.y / (2f * hh), c.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float z = position.z, hh = HalfH(z), hw = hh * aspect;
            return FromCam(new Vector3((position.x - 0.5f) * 2f * hw, (position.y - 0.5f) * 2f * hh, z));
        }
        public Vector3 ViewportToScreenPoint(Vector3 p) => new Vector3(p.x * pixelWidth, p.y * pixelHeight, p.z);
        public Vector3 ScreenToViewportPoint(Vector3 p) => new Vector3(p.x / pixelWidth, p.y / pixelHeight, p.z);
        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));
        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));
        public Ray ViewportPointToRay(Vector3 pos)
        {
            var a = ViewportToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
            var b = ViewportToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane + 1f));
            return new Ray(a, (b - a).normalized);
        }
        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(ScreenToViewportPoint(pos));
    }

    public class ReflectionProbe : Behaviour
    {
        public ReflectionProbeMode mode { get; set; } = ReflectionProbeMode.Baked;
        public ReflectionProbeRefreshMode refreshMode { get; set; } = ReflectionProbeRefreshMode.OnAwake;
        public ReflectionProbeClearFlags clearFlags { get; set; } = ReflectionProbeClearFlags.Skybox;
        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
        public Vector3 center { get; set; }
        public float intensity { get; set; } = 1f;
        public float blendDistance { get; set; } = 1f;
        public int importance { get; set; } = 1;
        public bool boxProjection { get; set; }
        public int resolution { get; set; } = 128;
        public bool hdr { get; set; } = true;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public Color backgroundColor { get; set; }
        public Texture customBakedTexture { get; set; }
        /// <summary>
        /// Only the custom baked texture is returned here. Unity also gives the probe's baked or
        /// realtime texture.
        /// </summary>
        public Texture texture => customBakedTexture;
        public Bounds bounds => new Bounds(transform.position + center, size);
        /// <summary>
        /// No probe is rendered: the id is always 0, and IsFinishedRendering always reports true.
        /// Unity renders the probe and returns an id for that render.
        /// </summary>
        public int RenderProbe() => 0;
        public bool IsFinishedRendering(int renderId) => true;
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static Color ambientSkyColor { get => ambientLight; set => ambientLight = value; }
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;
        public static int reflectionBounces { get; set; } = 1;
        public static Texture customReflection { get; set; }
        public static float haloStrength { get; set; } = 0.5f;
        public static float flareStrength { get; set; } = 1f;
        public static Color subtractiveShadowColor { get; set; } = new Color(0.42f, 0.478f, 0.627f, 1f);
    }
}
