/*
 * Reads animation clips out of a Source model's binary data and plays them on a Unity rig.
 * SourceAnim.Read walks the bone default records and the animation descriptions, decoding each
 * bone's rotation and position tracks for every frame into Unity-space arrays held by SourceClip
 * objects. SourceAnimator is a component on the rig that initialises lazily on the first Has or
 * Play call. It either drives the skin's own bones directly, or builds an overlay skeleton from
 * the animation model and copies its rotations onto mapped target bones. Each LateUpdate samples
 * the current clip between neighbouring frames, blends in a cross-fade from the previous pose,
 * transfers the result to the target skeleton when not in direct mode, then turns the head toward
 * a gaze point.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace LethalFazbear;

/// <summary>
/// Reader for the animation descriptions of a Source model: per-frame bone positions and
/// rotations, converted to Unity space.
/// </summary>
internal static class SourceAnim
{
    /// <summary>
    /// Per-bone flag bits from each animation block header; they choose which rotation and position
    /// encodings follow the 4-byte block header. Only one rotation branch runs, tested in the order
    /// RAWROT2, RAWROT, ANIMROT.
    /// </summary>
    private const int STUDIO_ANIM_RAWPOS = 0x01;
    private const int STUDIO_ANIM_RAWROT = 0x02;
    private const int STUDIO_ANIM_ANIMPOS = 0x04;
    private const int STUDIO_ANIM_ANIMROT = 0x08;
    private const int STUDIO_ANIM_DELTA = 0x10;
    private const int STUDIO_ANIM_RAWROT2 = 0x20;
    /// <summary>
    /// Metres per inch, applied to converted positions when each frame is stored.
    /// </summary>
    private const float INCH = 0.0254f;

    /// <summary>
    /// Readers at arbitrary byte offsets in the machine's byte order; an out-of-range offset
    /// throws, which Read catches per animation.
    /// </summary>
    private static int I(byte[] b, int o) => BitConverter.ToInt32(b, o);
    private static float F(byte[] b, int o) => BitConverter.ToSingle(b, o);
    private static short S(byte[] b, int o) => BitConverter.ToInt16(b, o);

    private static string CStr(byte[] b, int o)
    {
        // Scans to the NUL terminator or the end of the buffer, so an unterminated name ends at
        // the buffer end instead of throwing.
        var e = o; while (e < b.Length && b[e] != 0) e++;
        return Encoding.ASCII.GetString(b, o, e - o);
    }

    /// <summary>Euler angle triple (radians) to a quaternion.</summary>
    private static void EulerQ(float x, float y, float z, out float qx, out float qy, out float qz, out float qw)
    {
        float sx = Mathf.Sin(x * 0.5f), cx = Mathf.Cos(x * 0.5f);
        float sy = Mathf.Sin(y * 0.5f), cy = Mathf.Cos(y * 0.5f);
        float sz = Mathf.Sin(z * 0.5f), cz = Mathf.Cos(z * 0.5f);
        float sxcy = sx * cy, cxcy = cx * cy, cxsy = sy * cx, sxsy = sy * sx;
        // Combines the three half-angle rotations into one quaternion; zero angles give (0,0,0,1).
        qx = sxcy * cz - cxsy * sz; qy = cxsy * cz + sxcy * sz; qz = cxcy * sz - sxsy * cz; qw = cxcy * cz + sxsy * sz;
    }

    /// <summary>Value of one channel at a frame: walk of a run-length encoded value array.</summary>
    private static float Value(byte[] b, int ptr, int frame, float scale)
    {
        // Each span starts with a run byte (count of stored 16-bit values) and a valid byte
        // (frames covered), followed by the stored values. Example: run=2, valid=5, frame 3
        // returns the second stored value (ptr+4), which repeats for frames 2 to 4; frame 6
        // subtracts 5 and moves on to the next span. A zero valid byte ends the track with 0.
        var f = frame;
        for (var guard = 0; guard < 4096; guard++)
        {
            var run = b[ptr]; var valid = b[ptr + 1];
            if (valid == 0) return 0f;
            if (valid > f) return (run > f ? S(b, ptr + (f + 1) * 2) : S(b, ptr + run * 2)) * scale;
            f -= valid;
            // Skips the 2-byte header plus run values of 2 bytes each.
            ptr += (run + 1) * 2;
        }
        return 0f;
    }

    /// <summary>
    /// Returns clips keyed case-insensitively by name without a leading '@'; a later description
    /// with the same name replaces an earlier one.
    /// </summary>
    public static Dictionary<string, SourceClip> Read(byte[] b, string path)
    {
        var clips = new Dictionary<string, SourceClip>(StringComparer.OrdinalIgnoreCase);
        // Bone count and offset, then animation count and offset, from fixed positions in the
        // header.
        var nb = I(b, 156); var boneIndex = I(b, 160);
        var na = I(b, 180); var aindex = I(b, 184);
        if (na <= 0 || nb <= 0) return clips;

        // bone defaults: position, quaternion, euler angles, position and rotation scales
        var defP = new Vector3[nb]; var defQ = new Vector4[nb]; var defE = new Vector3[nb];
        var rotScale = new Vector3[nb]; var posScale = new Vector3[nb];
        for (var i = 0; i < nb; i++)
        {
            // Bone records are 216 bytes apart; defaults and scales come from fixed offsets inside
            // each record.
            var o = boneIndex + i * 216;
            defP[i] = new Vector3(F(b, o + 32), F(b, o + 36), F(b, o + 40));
            defQ[i] = new Vector4(F(b, o + 44), F(b, o + 48), F(b, o + 52), F(b, o + 56));
            defE[i] = new Vector3(F(b, o + 60), F(b, o + 64), F(b, o + 68));
            rotScale[i] = new Vector3(F(b, o + 84), F(b, o + 88), F(b, o + 92));
            posScale[i] = new Vector3(F(b, o + 72), F(b, o + 76), F(b, o + 80));
        }

        for (var a = 0; a < na; a++)
        {
            var d = aindex + a * 100; // 100-byte animation description
            try
            {
                var name = CStr(b, d + I(b, d + 4)).TrimStart('@');
                var fps = F(b, d + 8); var frames = I(b, d + 16);
                var flags = I(b, d + 52); var directOff = I(b, d + 56);
                var sectIndex = I(b, d + 80); var sectFrames = I(b, d + 84);
                // Only descriptions with zero flags and 1 to 4000 frames are decoded; others are
                // skipped without logging.
                if (flags != 0 || frames <= 0 || frames > 4000) continue;

                var clip = new SourceClip { name = name, fps = fps > 0 ? fps : 30, frames = frames,
                    pos = new Vector3[frames][], rot = new Quaternion[frames][] };
                for (var f = 0; f < frames; f++)
                {
                    // Every frame starts from the bind defaults, so bones with no block in the
                    // chain keep their default pose.
                    var P = (Vector3[])defP.Clone(); var Q = (Vector4[])defQ.Clone();
                    // section holding this frame: its own block offset and local frame
                    var blockOff = directOff; var sf = f;
                    if (sectFrames > 0)
                    {
                        // Sectioned data: frame f lives in section f/sectFrames, and the section
                        // table holds 8-byte entries whose second int is the block offset.
                        // Example: sectFrames=30, frames=100, f=65 gives s=2, last=3 and local
                        // frame sf=5.
                        int s = f / sectFrames, last = (frames - 1) / sectFrames;
                        if (s > last) s = last;
                        blockOff = I(b, d + sectIndex + s * 8 + 4);
                        sf = f - s * sectFrames;
                    }
                    // Block offsets are relative to the start of the animation description.
                    int bbase = d + blockOff;
                    // Walks at most nb+4 blocks and stops once the position leaves the buffer.
                    for (var guard = 0; guard < nb + 4 && bbase > 0 && bbase + 4 <= b.Length; guard++)
                    {
                        // Each block header is the bone index, the bone flags and a 16-bit offset
                        // to the next block.
                        var bone = b[bbase]; var boneFlags = b[bbase + 1]; var next = S(b, bbase + 2);
                        if (bone >= nb) break;
                        var p = bbase + 4;
                        var delta = (boneFlags & STUDIO_ANIM_DELTA) != 0;
                        if ((boneFlags & STUDIO_ANIM_RAWROT2) != 0)
                        {
                            // 64-bit packed quaternion
                            var q = BitConverter.ToUInt64(b, p); p += 8;
                            // Three 21-bit fields centred on 1048576 give x, y and z in about
                            // [-1,1]; a field of 1048576 yields 0. w is rebuilt from unit length,
                            // and bit 63 gives its sign.
                            float rx = ((q & 0x1fffff) - 1048576f) / 1048576.5f;
                            float ry = (((q >> 21) & 0x1fffff) - 1048576f) / 1048576.5f;
                            float rz = (((q >> 42) & 0x1fffff) - 1048576f) / 1048576.5f;
                            float rw = Mathf.Sqrt(Mathf.Max(0f, 1f - rx * rx - ry * ry - rz * rz));
                            if (((q >> 63) & 1UL) != 0) rw = -rw;
                            Q[bone] = new Vector4(rx, ry, rz, rw);
                        }
                        else if ((boneFlags & STUDIO_ANIM_RAWROT) != 0)
                        {
                            // 48-bit packed quaternion
                            var ux = BitConverter.ToUInt16(b, p); var uy = BitConverter.ToUInt16(b, p + 2); var uz = BitConverter.ToUInt16(b, p + 4); p += 6;
                            // x and y are 16-bit values centred on 32768, while z uses 15 bits
                            // centred on 16384 and keeps its top bit as the sign of w. Example:
                            // ux=49152 gives rx=0.5.
                            float rx = (ux - 32768f) / 32768f;
                            float ry = (uy - 32768f) / 32768f;
                            float rz = ((uz & 0x7fff) - 16384f) / 16384f;
                            float rw = Mathf.Sqrt(Mathf.Max(0f, 1f - rx * rx - ry * ry - rz * rz));
                            if ((uz & 0x8000) != 0) rw = -rw;
                            Q[bone] = new Vector4(rx, ry, rz, rw);
                        }
                        else if ((boneFlags & STUDIO_ANIM_ANIMROT) != 0)
                        {
                            // per-axis offsets to run-length encoded Euler angle values
                            int ro = p; p += 6;
                            // Three 16-bit offsets relative to ro; a zero offset means that axis
                            // has no track and stays 0 before the default is added.
                            int s0 = S(b, ro), s1 = S(b, ro + 2), s2 = S(b, ro + 4);
                            Vector3 e = Vector3.zero;
                            if (s0 != 0) e.x = Value(b, ro + s0, sf, rotScale[bone].x);
                            if (s1 != 0) e.y = Value(b, ro + s1, sf, rotScale[bone].y);
                            if (s2 != 0) e.z = Value(b, ro + s2, sf, rotScale[bone].z);
                            if (!delta) e = e + defE[bone]; // not a delta: relative to the bone's default angles
                            EulerQ(e.x, e.y, e.z, out var qx, out var qy, out var qz, out var qw);
                            Q[bone] = new Vector4(qx, qy, qz, qw);
                        }
                        else if (delta)
                        {
                            // A delta bone without rotation data contributes the identity
                            // rotation.
                            Q[bone] = new Vector4(0, 0, 0, 1);
                        }
                        // Raw positions are three half-precision floats.
                        if ((boneFlags & STUDIO_ANIM_RAWPOS) != 0) { P[bone] = new Vector3(Mathf.HalfToFloat(BitConverter.ToUInt16(b, p)), Mathf.HalfToFloat(BitConverter.ToUInt16(b, p + 2)), Mathf.HalfToFloat(BitConverter.ToUInt16(b, p + 4))); p += 6; }
                        else if ((boneFlags & STUDIO_ANIM_ANIMPOS) != 0)
                        {
                            // Same layout as the animated rotation, scaled by the bone's position
                            // scales; non-delta values are added to the default position.
                            int ro = p; p += 6;
                            Vector3 pv = Vector3.zero;
                            for (var k = 0; k < 3; k++)
                            {
                                var o = S(b, ro + k * 2);
                                if (o != 0) pv[k] = Value(b, ro + o, sf, posScale[bone][k]);
                            }
                            P[bone] = delta ? pv : pv + defP[bone];
                        }
                        else if (delta) P[bone] = Vector3.zero;
                        // A next offset of 0 ends the chain; otherwise it is relative to the
                        // current block.
                        if (next == 0) break;
                        bbase += next;
                    }
                    // Each frame stores a full nb-length array, so frame arrays line up with the
                    // bone order used by the animator.
                    var bp = clip.pos[f] = new Vector3[nb];
                    var bq = clip.rot[f] = new Quaternion[nb];
                    for (var i = 0; i < nb; i++)
                    {
                        // Converted to Unity axes by SourceModels.Conv, then scaled from inches to
                        // metres.
                        bp[i] = SourceModels.Conv(P[i].x, P[i].y, P[i].z) * INCH;
                        bq[i] = SourceModels.ConvQ(Q[i].x, Q[i].y, Q[i].z, Q[i].w);
                    }
                }
                // Only animations that decode without throwing reach the dictionary; an exception
                // logs at debug level and skips just that animation.
                clips[name] = clip;
            }
            catch (Exception ex) { Plugin.Log.LogDebug($"{path}: animation {a} skipped ({ex.Message})"); }
        }
        return clips;
    }
}

/// <summary>
/// Runs LateUpdate after scripts with a lower execution order value, so its pose is written after
/// theirs.
/// </summary>
[DefaultExecutionOrder(110)]
internal class SourceAnimator : MonoBehaviour
{
    public Rig rig;
    /// <summary>
    /// Loaded in Init from SourceModels.AnimFor; the model passed to Retarget or Direct is only
    /// checked for having clips.
    /// </summary>
    private SourceModels.Model anim;    // own clips
    /// <summary>
    /// Indexed the same way as the clip's per-frame arrays; LateUpdate writes local transforms by
    /// index.
    /// </summary>
    private Transform[] src;            // driven bones, .mdl bone order
    private bool direct;                // drive the skin's own bones as-is
    private Transform sPelvis, tPelvis, tHead;
    private Vector3 sPelvisBind, tPelvisBind;
    /// <summary>
    /// s is the overlay bone and t the target bone; the binds are world rotations expressed
    /// relative to the rig's rotation at Init, and tChildDir is the direction to the target child
    /// in the target bone's bind frame.
    /// </summary>
    private struct Pair { public Transform s, t, sChild; public Quaternion sBind, tBind; public Vector3 tChildDir; }
    private Pair[] pairs = new Pair[0];

    // overlay bone, target bone, overlay child, target child (roll axis)
    private static readonly string[][] Map =
    {
        new[] { "bip_pelvis", "bip01_pelvis", null, null },
        new[] { "bip_spine_0", "bip01_spine", "bip_neck", "bip01_neck1|bip01_neck" },
        new[] { "bip_neck", "bip01_neck1|bip01_neck", "bip_head", "bip01_head1|bip01_head" },
        new[] { "bip_head", "bip01_head1|bip01_head", null, null },
        new[] { "bip_upperarm_L", "bip01_l_upperarm", "bip_lowerarm_L", "bip01_l_forearm" },
        new[] { "bip_lowerarm_L", "bip01_l_forearm", "bip_hand_L", "bip01_l_hand" },
        new[] { "bip_hand_L", "bip01_l_hand", null, null },
        new[] { "bip_upperarm_R", "bip01_r_upperarm", "bip_lowerarm_R", "bip01_r_forearm" },
        new[] { "bip_lowerarm_R", "bip01_r_forearm", "bip_hand_R", "bip01_r_hand" },
        new[] { "bip_hand_R", "bip01_r_hand", null, null },
        new[] { "bip_hip_L", "bip01_l_thigh", "bip_knee_L", "bip01_l_calf" },
        new[] { "bip_knee_L", "bip01_l_calf", "bip_foot_L", "bip01_l_foot" },
        new[] { "bip_foot_L", "bip01_l_foot", null, null },
        new[] { "bip_hip_R", "bip01_r_thigh", "bip_knee_R", "bip01_r_calf" },
        new[] { "bip_knee_R", "bip01_r_calf", "bip_foot_R", "bip01_r_foot" },
        new[] { "bip_foot_R", "bip01_r_foot", null, null },
        new[] { "bip_jaw", "controller_jaw|control_jaw", null, null },
        new[] { "bip_ear_L", "controller_l_ear01|control_l_ear1", null, null },
        new[] { "bip_ear_R", "controller_r_ear01|control_r_ear", null, null },
        new[] { "bip_eyepatch", "controller_eyepatch", null, null },
        new[] { "bip_thumb_0_L", "bip01_l_finger0", null, null },
        new[] { "bip_thumb_1_L", "bip01_l_finger01", null, null },
        new[] { "bip_thumb_2_L", "bip01_l_finger02", null, null },
        new[] { "bip_index_0_L", "bip01_l_finger1", null, null },
        new[] { "bip_index_1_L", "bip01_l_finger11", null, null },
        new[] { "bip_index_2_L", "bip01_l_finger12", null, null },
        new[] { "bip_middle_0_L", "bip01_l_finger2", null, null },
        new[] { "bip_middle_1_L", "bip01_l_finger21", null, null },
        new[] { "bip_middle_2_L", "bip01_l_finger22", null, null },
        new[] { "bip_pinky_0_L", "bip01_l_finger4|bip01_l_finger3", null, null },
        new[] { "bip_pinky_1_L", "bip01_l_finger41|bip01_l_finger31", null, null },
        new[] { "bip_pinky_2_L", "bip01_l_finger42|bip01_l_finger32", null, null },
        new[] { "bip_thumb_0_R", "bip01_r_finger0", null, null },
        new[] { "bip_thumb_1_R", "bip01_r_finger01", null, null },
        new[] { "bip_thumb_2_R", "bip01_r_finger02", null, null },
        new[] { "bip_index_0_R", "bip01_r_finger1", null, null },
        new[] { "bip_index_1_R", "bip01_r_finger11", null, null },
        new[] { "bip_index_2_R", "bip01_r_finger12", null, null },
        new[] { "bip_middle_0_R", "bip01_r_finger2", null, null },
        new[] { "bip_middle_1_R", "bip01_r_finger21", null, null },
        new[] { "bip_middle_2_R", "bip01_r_finger22", null, null },
        new[] { "bip_pinky_0_R", "bip01_r_finger4|bip01_r_finger3", null, null },
        new[] { "bip_pinky_1_R", "bip01_r_finger41|bip01_r_finger31", null, null },
        new[] { "bip_pinky_2_R", "bip01_r_finger42|bip01_r_finger32", null, null },
    };

    private SourceClip clip;
    private string clipName;
    /// <summary>
    /// Playback time in seconds, advanced by delta time times speed.
    /// </summary>
    private float time, speed = 1f;
    private bool loop = true;
    public bool frozen; // dev: hold pose
    [NonSerialized] public string devClip;
    [NonSerialized] public float devTime = -1f; // dev scrub: evaluate at exactly this time

    // cross-fade between clips (0.2s)
    private Vector3[] fromPos;
    private Quaternion[] fromRot;
    /// <summary>
    /// fade counts up from 0 to fadeLen; once it reaches fadeLen, no blending happens.
    /// </summary>
    private float fade, fadeLen = 0.2f;

    public SourceSkin skin;
    public bool directMode;
    private bool inited, failed;

    /// <summary>
    /// Triggers Init on first use, so it returns false whenever initialisation failed.
    /// </summary>
    public bool Has(string name) => name != null && Init() && anim.clips.ContainsKey(name);

    public string Current => clip == null ? null : clipName;
    /// <summary>
    /// Only a non-looping clip can finish.
    /// </summary>
    public bool Finished => clip != null && !loop && time >= clip.Length;

    private static string Norm(string n)
    {
        // Lowercases the name and keeps what follows the last dot, e.g. "Rig.Bip_Head" becomes
        // "bip_head".
        n = n.ToLowerInvariant();
        var i = n.LastIndexOf('.');
        return i < 0 ? n : n.Substring(i + 1);
    }

    private static Transform Find(Transform[] bones, string keys)
    {
        if (keys == null || bones == null) return null;
        // Keys are tried in order, so the first key that matches any bone wins over later
        // alternatives.
        foreach (var k in keys.Split('|'))
            foreach (var t in bones)
                if (t != null && Norm(t.name) == k.ToLowerInvariant()) return t;
        return null;
    }

    /// <summary>Build an overlay skeleton from the model's bones (parents before children).</summary>
    private static Transform[] BuildSkeleton(SourceModels.Model m, Transform parent, string name, out Transform root)
    {
        // Relies on each bone's parent index being lower than its own, so arr[parent] already
        // exists when the child is created.
        root = new GameObject(name).transform;
        root.SetParent(parent, false);
        // face the rig forward
        var orient = new GameObject("Orient").transform;
        orient.SetParent(root, false);
        // Yaw correction from SourceModels.FacingFix, applied once above all bones.
        orient.localRotation = Quaternion.Euler(0f, SourceModels.FacingFix(m), 0f);
        var arr = new Transform[m.bones.Length];
        for (var i = 0; i < m.bones.Length; i++)
        {
            var t = new GameObject(m.bones[i].name).transform;
            arr[i] = t;
            t.SetParent(m.bones[i].parent >= 0 ? arr[m.bones[i].parent] : orient, false);
            t.localPosition = m.bones[i].pos;
            t.localRotation = m.bones[i].rot;
        }
        return arr;
    }

    public static SourceAnimator Retarget(Rig rig, SourceSkin skin, SourceModels.Model anim)
        => Add(rig, skin, anim, false);

    public static SourceAnimator Direct(Rig rig, SourceSkin skin, SourceModels.Model anim)
        => Add(rig, skin, anim, true);

    private static SourceAnimator Add(Rig rig, SourceSkin skin, SourceModels.Model anim, bool direct)
    {
        // Returns null when there is nothing to play; the component is added to the rig's
        // GameObject, and its setup is deferred to Init.
        if (skin == null || skin.allBones == null || anim == null || anim.clips.Count == 0) return null;
        var sa = rig.gameObject.AddComponent<SourceAnimator>();
        sa.rig = rig; sa.skin = skin; sa.directMode = direct;
        return sa;
    }

    private bool Init()
    {
        if (inited) return !failed;
        // Runs once; failed is set before the checks, so any early return leaves the animator
        // permanently unusable.
        inited = true;
        anim = SourceModels.AnimFor(rig.id);
        failed = true;
        if (anim == null || skin == null || skin.allBones == null) return false;

        var tBones = skin.allBones;
        // .mdl-order bind pose so Transfer's source binds match regardless of the .smd's own bind
        if (SourceModels.TryGet(rig.id, out var model) && model.bones.Length == tBones.Length)
            for (var i = 0; i < tBones.Length; i++)
            {
                tBones[i].localPosition = model.bones[i].pos;
                tBones[i].localRotation = model.bones[i].rot;
            }
        if (directMode)
        {
            // In direct mode the clip writes straight into the skin's bones, so no overlay or bone
            // pairs are built.
            src = tBones;
            direct = true;
            tHead = Find(src, "bip_head");
            if (tHead != null) rig.faceAnchor = tHead;
            failed = false; return true;
        }
        // The overlay sits beside the skin's model root with the same scale, so both share a
        // parent space.
        src = BuildSkeleton(anim, skin.modelRoot.parent, "Pill Skeleton", out var overlayRoot);
        overlayRoot.localScale = skin.modelRoot.localScale;

        sPelvis = Find(src, "bip_pelvis");
        tPelvis = Find(tBones, "bip01_pelvis");
        tHead = Find(tBones, "bip01_head1|bip01_head");
        if (sPelvis == null || tPelvis == null)
        {
            // Without both pelvises there is nothing to anchor the transfer, so the overlay is
            // discarded and failed stays true.
            UnityEngine.Object.Destroy(overlayRoot.gameObject);
            return false;
        }

        // fit the overlay to the rig's bind height (both skeletons' feet at the rig origin)
        var self = rig.transform;
        var hOverlay = self.InverseTransformPoint(sPelvis.position).y;
        var hSkin = self.InverseTransformPoint(tPelvis.position).y;
        // Example: overlay pelvis at 1.0 m and skin pelvis at 0.8 m scale the overlay by 0.8; the
        // 0.05 thresholds avoid dividing by a near-zero height.
        if (hOverlay > 0.05f && hSkin > 0.05f) overlayRoot.localScale *= hSkin / hOverlay;

        var inv = Quaternion.Inverse(self.rotation);
        var list = new List<Pair>();
        // overlay .mdl bone -> target bone, plus the target child defining its roll axis
        foreach (var m in Map)
        {
            var s = Find(src, m[0]); var t = Find(tBones, m[1]);
            if (s == null || t == null) continue;
            var p = new Pair { s = s, t = t, sBind = inv * s.rotation, tBind = inv * t.rotation };
            var c = Find(src, m[2]); var tc = Find(tBones, m[3]);
            if (c != null && tc != null)
            {
                p.sChild = c;
                // Target child offset taken in rig space and then expressed in the target bone's
                // bind frame.
                p.tChildDir = Quaternion.Inverse(inv * t.rotation) * (inv * (tc.position - t.position));
            }
            list.Add(p);
        }
        pairs = list.ToArray();
        // Pelvis bind points are taken after scaling, so Transfer measures displacement in the
        // fitted overlay.
        sPelvisBind = self.InverseTransformPoint(sPelvis.position);
        tPelvisBind = self.InverseTransformPoint(tPelvis.position);

        failed = false;
        return true;
    }

    public void Play(string name, bool loopIt = true, float playSpeed = 1f)
    {
        if (!Init()) return;
        speed = playSpeed;
        // Replaying the current clip keeps its time running and only updates looping.
        if (name == clipName && clip != null) { loop = loopIt; return; }
        // An unknown or null name stops playback and leaves the bones in their last pose.
        if (name == null || !anim.clips.TryGetValue(name, out var c))
        {
            clip = null; clipName = null;
            return;
        }
        if (clip != null)
        {
            // Switching from a playing clip snapshots the current local pose for the cross-fade;
            // starting from no clip sets fade to fadeLen, so nothing blends.
            if (fromPos == null || fromPos.Length != src.Length)
            {
                fromPos = new Vector3[src.Length];
                fromRot = new Quaternion[src.Length];
            }
            for (var i = 0; i < src.Length; i++)
            {
                fromPos[i] = src[i].localPosition;
                fromRot[i] = src[i].localRotation;
            }
            fade = 0f;
        }
        else fade = fadeLen;
        clip = c; clipName = name; loop = loopIt; time = 0f;
    }

    public void Stop() { clip = null; clipName = null; }

    /// <summary>
    /// Plays the character's js_&lt;id&gt; clip once and holds it.
    /// Returns false if the character has no such clip.
    /// </summary>
    public bool PlayJumpscare(CharacterId id)
    {
        // The clip name is "js_" followed by the enum value's name.
        if (!Has("js_" + id)) return false;
        Play("js_" + id, false, 1f);
        return true;
    }

    /// <summary>Jump to the clip's last frame and hold it there.</summary>
    public void SeekEnd()
    {
        if (clip == null) return;
        // For a non-looping clip, time clamped at Length samples the last frame.
        time = clip.Length;
        fade = fadeLen; // jump, no cross-fade
    }

    private void LateUpdate()
    {
        if (clip == null || src == null) return;
        if (devTime >= 0f) time = devTime;
        else if (!frozen) time += Time.deltaTime * speed;

        var len = clip.Length;
        // Example: time 0.5 s at 30 fps gives ft=15, so f=15, n=16 and a=0; ft=15.4 gives a=0.4.
        var ft = (len <= 0 ? 0f : loop ? Mathf.Repeat(time, len) : Mathf.Min(time, len)) * clip.fps;
        var f = Mathf.Clamp(Mathf.FloorToInt(ft), 0, clip.frames - 1);
        // Looping wraps the last frame to the first; non-looping holds the last frame.
        var n = loop ? (f + 1) % clip.frames : Mathf.Min(f + 1, clip.frames - 1);
        var a = ft - Mathf.Floor(ft);

        fade = Mathf.Min(fadeLen, fade + Time.deltaTime);
        // fk falls from 1 to 0 over fadeLen; for example, 0.05 s after a switch it is 0.75. It
        // stays 0 before the first switch because fromPos is null.
        var fk = fromPos != null && fade < fadeLen ? 1f - fade / fadeLen : 0f;
        // Bounded by both lengths, so a clip with a different bone count drives only the shared
        // prefix.
        for (var i = 0; i < src.Length && i < clip.pos[f].Length; i++)
        {
            var p = Vector3.Lerp(clip.pos[f][i], clip.pos[n][i], a);
            var q = Quaternion.Slerp(clip.rot[f][i], clip.rot[n][i], a);
            if (fk > 0f)
            {
                p = Vector3.Lerp(p, fromPos[i], fk);
                q = Quaternion.Slerp(q, fromRot[i], fk);
            }
            src[i].localPosition = p;
            src[i].localRotation = q;
        }

        if (!direct) Transfer();
        Look();
    }

    private void Transfer()
    {
        var self = rig.transform;
        var inv = Quaternion.Inverse(self.rotation);

        // pelvis translation keeps the skeleton's own bind height; gait offset is horizontal
        tPelvis.position = self.TransformPoint(tPelvisBind + (self.InverseTransformPoint(sPelvis.position) - sPelvisBind));

        for (var i = 0; i < pairs.Length; i++)
        {
            var p = pairs[i];
            // Applies the overlay bone's rotation change from its bind to the target's bind
            // rotation, all relative to the rig.
            var rigRot = inv * p.s.rotation * Quaternion.Inverse(p.sBind) * p.tBind;
            if (p.sChild != null)
            {
                // roll around the bind axis (joint -> child) the way the animation rotated it
                var dirS = inv * (p.sChild.position - p.s.position);
                // Rotates the result so the target's bind child direction lines up with the
                // overlay's current joint-to-child direction; near-zero directions skip this step.
                var dirT = rigRot * p.tChildDir;
                if (dirS.sqrMagnitude > 1e-8f && dirT.sqrMagnitude > 1e-8f)
                    rigRot = Quaternion.FromToRotation(dirT, dirS) * rigRot;
            }
            // Converted back from rig space to world rotation.
            p.t.rotation = self.rotation * rigRot;
        }
    }

    /// <summary>Turn the animated head toward the gaze point, within clamps.</summary>
    private void Look()
    {
        if (tHead == null || rig.lookAt == null || frozen) return;
        // These clips carry their own head motion, so the gaze turn is skipped.
        if (clipName != null && (clipName.StartsWith("burnout") || clipName == "startingup" || clipName == "gsit" || clipName.StartsWith("js_"))) return; // looks are in the clip
        var to = rig.lookAt.Value - tHead.position;
        var fwd = rig.transform.forward;
        var flat = new Vector3(to.x, 0, to.z);
        if (flat.sqrMagnitude < 0.01f) return;
        // Yaw is clamped to ±55° and applied at 80%, and pitch is clamped to ±30° and applied at
        // 60%. For example, a target 90° to the side turns the head 44°.
        var yaw = Mathf.Clamp(Vector3.SignedAngle(new Vector3(fwd.x, 0, fwd.z), flat, Vector3.up), -55f, 55f);
        var pitch = Mathf.Clamp(-Mathf.Atan2(to.y, flat.magnitude) * Mathf.Rad2Deg, -30f, 30f);
        var add = Quaternion.AngleAxis(yaw * 0.8f, Vector3.up) * Quaternion.AngleAxis(pitch * 0.6f, rig.transform.right);
        // Applied on top of the pose written earlier in this LateUpdate.
        tHead.rotation = add * tHead.rotation;
    }
}
