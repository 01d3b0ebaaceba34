/*
 * Each jumpscare clip is baked from a few poses of the model, laid over a
 * frame of one of its own clips: a turn toward the camera, the jaw opening
 * to a scream, then a shake.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LethalFazbear
{
    /// <summary>
    /// Builds a jumpscare clip for each listed character and, for Springtrap, a hunched walk clip,
    /// and stores them in the model's clip dictionary. Add picks a starting clip and a list of
    /// timed keys, each key being a delegate that bends a Poser. Bake poses every key from the same
    /// starting pose and blends neighbouring keys into a 30 fps SourceClip. Poser edits a private
    /// copy of the local bone transforms and recomputes world transforms after every change. Its
    /// turns and aims use a frame measured from the rig's shoulders and eyes. A failure while
    /// baking is logged and leaves the model without that clip.
    /// </summary>
    internal static class JumpscareClips
    {
        /* The starting pose: a frame of the named clip, or the bind pose when
         * the model has no such clip. */
        private static void BasePose(SourceModels.Model m, string clip, float at, out Vector3[] pos, out Quaternion[] rot)
        {
            SourceClip c;
            if (clip != null && m.clips.TryGetValue(clip, out c))
            {
                // Maps the 0..1 fraction to the nearest frame and clamps it. At 0.5 on a 21-frame
                // clip this gives frame 10, and any fraction outside 0..1 lands on the first or
                // last frame.
                int f = Mathf.Clamp(Mathf.RoundToInt(at * (c.frames - 1)), 0, c.frames - 1);
                // Copies are returned so that posing the result never alters the clip's own frame
                // arrays.
                pos = (Vector3[])c.pos[f].Clone();
                rot = (Quaternion[])c.rot[f].Clone();
                return;
            }
            // Without the named clip, or with a null name, each bone's stored rest position and
            // rotation are used instead.
            pos = new Vector3[m.bones.Length];
            rot = new Quaternion[m.bones.Length];
            for (int i = 0; i < m.bones.Length; i++)
            {
                pos[i] = m.bones[i].pos;
                rot[i] = m.bones[i].rot;
            }
        }

        /* Every key is posed from the same base pose, then the keys are eased
         * into one another at 30 frames a second. */
        private static SourceClip Bake(string name, SourceModels.Model m, string baseClip, float baseAt, List<Key> keys, float length)
        {
            Vector3[] basePos;
            Quaternion[] baseRot;
            BasePose(m, baseClip, baseAt, out basePos, out baseRot);
            // Each entry keeps a key's time together with the full local pose it produced. Keys
            // are expected in ascending time, which is the order Add builds them in.
            var posed = new List<(float t, Vector3[] pos, Quaternion[] rot)>();
            foreach (Key k in keys)
            {
                // A fresh Poser for each key means gestures never carry over from one key to the
                // next. A key with a null pose simply yields the base pose.
                Poser p = new Poser(m, basePos, baseRot);
                k.pose?.Invoke(p);
                posed.Add((k.t, p.lp, p.lr));
            }
            // There is one frame per 1/30 s plus the end frame, and never fewer than two. A length
            // of 1.35 gives ceil(40.5) + 1 = 42 frames, and 1.5 gives 46.
            int frames = Mathf.Max(2, Mathf.CeilToInt(length * 30f) + 1);
            SourceClip clip = new SourceClip { name = name, fps = 30f, frames = frames, pos = new Vector3[frames][], rot = new Quaternion[frames][] };
            for (int f = 0; f < frames; f++)
            {
                float time = f / 30f;
                // Finds the last key whose time has been reached. Frames earlier than the first
                // key's time stay on key 0.
                int a = 0;
                while (a < posed.Count - 1 && posed[a + 1].t <= time) a++;
                // Past the last key, a and b are the same key, so span is zero and the final pose
                // is held for the remaining frames.
                int b = Mathf.Min(a + 1, posed.Count - 1);
                float span = posed[b].t - posed[a].t;
                // SmoothStep eases in and out between keys. With keys at 0 and 0.14, frame 3 at
                // 0.1 s has a raw fraction of about 0.71, which is eased to about 0.80.
                float s = span > 0.0001f ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((time - posed[a].t) / span)) : 0f;
                // Frame arrays use the base pose's bone count, which every key's pose shares
                // because each Poser starts from a copy of it.
                Vector3[] pos = clip.pos[f] = new Vector3[basePos.Length];
                Quaternion[] rot = clip.rot[f] = new Quaternion[basePos.Length];
                for (int i = 0; i < basePos.Length; i++)
                {
                    // Positions blend linearly and rotations along the shortest arc, bone by bone
                    // in local space.
                    pos[i] = Vector3.Lerp(posed[a].pos[i], posed[b].pos[i], s);
                    rot[i] = Quaternion.Slerp(posed[a].rot[i], posed[b].rot[i], s);
                }
            }
            return clip;
        }

        /* One key every `step` seconds from `from` to `to`, each told its
         * own index so it can alternate. */
        private static void Twitch(List<Key> keys, float from, float to, float step, Action<Poser, int> pose)
        {
            // n counts keys as t steps. Copying it into k gives each closure its own index, since
            // a closure over n would only see its final value. For 0.24 to 1.3 in steps of 0.1
            // this makes keys at 0.24, 0.34 … 1.24, with k running from 0 to 10.
            int n = 0;
            for (float t = from; t <= to; t += step, n++)
            {
                int k = n;
                keys.Add(new Key { t = t, pose = p => pose(p, k) });
            }
        }

        /// <summary>
        /// Opening body pose shared by several characters: the spine is pitched forward 5 degrees
        /// and yawed 35 degrees toward the animal's left, following Turn's sign rule.
        /// </summary>
        private static void ChicaIn(Poser p)
        {
            p.Turn("bip_spine_0", 5f, -35f, 0f);
        }

        /// <summary>
        /// Pose reached at the scream: the spine is pitched forward 15 degrees and both arms are
        /// aimed mostly forward, mirrored through Arms.
        /// </summary>
        private static void ChicaBody(Poser p)
        {
            p.Turn("bip_spine_0", 15f, -8f, 0f);
            p.Arms(new Vector3(0.25f, 0.1f, 1f), new Vector3(0.05f, 0.3f, 1f));
        }

        private static void Hang(Poser p)
        {
            p.Arms(new Vector3(-0.25f, -0.95f, 0.1f), new Vector3(-0.15f, -0.93f, 0.28f));
        }

        private static void Wide(Poser p, int k)
        {
            // k*29 % 5 runs over 0..4 for non-negative k, so jitter lies in -0.08..0.08. For k =
            // 1, 29 % 5 = 4 gives a jitter of 0.08, and k = 2 gives 3, a jitter of 0.04.
            float jitter = (k * 29 % 5 - 2) * 0.04f;
            p.Arms(new Vector3(-0.95f, 0.12f + jitter, 0.25f), new Vector3(-0.55f, -0.55f - jitter, 0.6f));
        }

        private static void Stance(Poser p)
        {
            p.Arms(new Vector3(-0.82f, -0.42f, 0.2f), new Vector3(-0.25f, -0.88f, 0.35f));
        }

        private static void Grab(Poser p, int k)
        {
            // Even keys raise the upper arm's direction and lower the forearm's by 0.05, and odd
            // keys do the reverse.
            float jitter = (k % 2 == 0 ? 1f : -1f) * 0.05f;
            p.Arms(new Vector3(-0.6f, 0.1f + jitter, 0.8f), new Vector3(-0.32f, 0.12f - jitter, 0.95f));
        }

        /* A hunched copy of the walk cycle. */
        private static void AddStalk(SourceModels.Model m)
        {
            SourceClip walk;
            // Skips models without a walk clip and never overwrites an existing stalk clip, so
            // repeated calls leave the first one in place.
            if (!m.clips.TryGetValue("walk", out walk) || m.clips.ContainsKey("stalk")) return;
            SourceClip stalk = new SourceClip { name = "stalk", fps = walk.fps, frames = walk.frames, pos = new Vector3[walk.frames][], rot = new Quaternion[walk.frames][] };
            for (int f = 0; f < walk.frames; f++)
            {
                // The Poser copies the walk frame, so the walk clip is left untouched. The same
                // bend is laid on every frame, keeping the walk's timing and frame count.
                Poser p = new Poser(m, walk.pos[f], walk.rot[f]);
                p.Turn("bip_spine_0", 14f);
                p.Turn("bip_spine_1", 6f);
                p.Turn("bip_neck", 8f);
                // A negative angle pitches the head opposite to the forward bends applied to the
                // spine and neck above.
                p.Turn("bip_head", -16f);
                // The upper arms roll in opposite directions so the two sides stay mirrored.
                p.Turn("bip_upperarm_L", 0f, 0f, 10f);
                p.Turn("bip_upperarm_R", 0f, 0f, -10f);
                p.Turn("bip_lowerarm_L", -8f);
                p.Turn("bip_lowerarm_R", -8f);
                stalk.pos[f] = p.lp;
                stalk.rot[f] = p.lr;
            }
            m.clips[stalk.name] = stalk;
        }

        public static void Add(CharacterId id, SourceModels.Model m)
        {
            // A model without a clip dictionary gets nothing. Springtrap's stalk clip is attempted
            // in its own try, so a failure there still lets its jumpscare bake.
            if (m == null || m.clips == null) return;
            if (id == CharacterId.Springtrap)
            {
                try { AddStalk(m); }
                catch (Exception e) { Plugin.Log.LogWarning("Springtrap stalk animation failed: " + e.Message); }
            }

            List<Key> keys = new List<Key>();
            // Most characters start from the first frame of idle; Foxy switches to the middle of
            // runf1 below.
            string baseClip = "idle";
            float baseAt = 0f;
            switch (id)
            {
                // Freddy turns in at 0 s and reaches the scream pose by 0.14 s. After that, every
                // 0.1 s, the head shakes and the jaw alternates between 14 and 62 degrees.
                case CharacterId.Freddy:
                    keys.Add(new Key { t = 0f, pose = p => { ChicaIn(p); p.Turn("bip_head", -4f, 30f, 8f); p.Jaw(12f); } });
                    keys.Add(new Key { t = 0.14f, pose = p => { ChicaBody(p); p.Turn("bip_head", -8f, 9f, 10f); p.Jaw(60f); } });
                    Twitch(keys, 0.24f, 1.3f, 0.1f, (p, k) =>
                    {
                        float s = k % 2 == 0 ? 1f : -1f;
                        ChicaBody(p);
                        p.Turn("bip_head", -8f, 9f + 3f * s, 12f + 4f * s);
                        p.Jaw(k % 2 == 0 ? 14f : 62f);
                    });
                    break;
                case CharacterId.Bonnie:
                    keys.Add(new Key { t = 0f, pose = p => { ChicaIn(p); p.Turn("bip_head", 0f, 0f, -10f); p.Jaw(12f); } });
                    keys.Add(new Key { t = 0.14f, pose = p => { ChicaBody(p); p.Turn("bip_head", -14f, 4f, -24f); p.Jaw(62f); } });
                    Twitch(keys, 0.24f, 1.3f, 0.1f, (p, k) =>
                    {
                        // k % 4 < 2 holds for k = 0, 1, 4, 5, and so on. The head tilt therefore
                        // changes every second key, while the jaw alternates on every key.
                        bool tilted = k % 4 < 2;
                        ChicaBody(p);
                        p.Turn("bip_head", tilted ? -14f : -2f, tilted ? 4f : -3f, tilted ? -26f : -6f);
                        p.Jaw(k % 2 == 0 ? 14f : 64f);
                    });
                    break;
                // Chica writes out the ChicaIn and ChicaBody turns inline with her own head and
                // jaw angles. She also twitches faster, every 0.065 s, with a jaw that only
                // flickers between 38 and 48 degrees.
                case CharacterId.Chica:
                    keys.Add(new Key
                    {
                        t = 0f,
                        pose = p =>
                        {
                            p.Turn("bip_spine_0", 5f, -35f, 0f);
                            p.Turn("bip_head", 0f, 0f, -28f);
                            p.Jaw(12f);
                        }
                    });
                    keys.Add(new Key
                    {
                        t = 0.14f,
                        pose = p =>
                        {
                            p.Turn("bip_spine_0", 15f, -8f, 0f);
                            p.Turn("bip_head", -4f, 10f, -20f);
                            p.Jaw(46f);
                            p.Arms(new Vector3(0.25f, 0.1f, 1f), new Vector3(0.05f, 0.3f, 1f));
                        }
                    });
                    Twitch(keys, 0.21f, 1.25f, 0.065f, (p, k) =>
                    {
                        float s = k % 2 == 0 ? 1f : -1f;
                        p.Turn("bip_spine_0", 15f, -8f, 0f);
                        p.Turn("bip_head", -4f, 10f + 4f * s, -20f + 7f * s);
                        p.Jaw(k % 2 == 0 ? 48f : 38f);
                        p.Arms(new Vector3(0.25f, 0.1f, 1f), new Vector3(0.05f, 0.3f, 1f));
                    });
                    break;
                case CharacterId.Foxy:
                    // baseAt 0.5 picks the middle frame of runf1, so the lunge starts from
                    // mid-stride. The arms are aimed one side at a time rather than mirrored
                    // through Arms.
                    baseClip = "runf1";
                    baseAt = 0.5f;
                    keys.Add(new Key
                    {
                        t = 0f,
                        pose = p =>
                        {
                            p.Turn("bip_spine_0", 30f, 0f, 0f);
                            p.Turn("bip_head", -18f, 0f, 0f);
                            p.Jaw(20f);
                        }
                    });
                    keys.Add(new Key
                    {
                        t = 0.16f,
                        pose = p =>
                        {
                            p.Turn("bip_spine_0", 14f, 0f, 0f);
                            p.Turn("bip_head", -8f, 0f, 6f);
                            p.Jaw(62f);
                            p.Aim("bip_upperarm_R", "bip_lowerarm_R", new Vector3(0.3f, 0.7f, 0.65f));
                            p.Aim("bip_lowerarm_R", "bip_hand_R", new Vector3(0.1f, 0.9f, 0.4f));
                            p.Aim("bip_upperarm_L", "bip_lowerarm_L", new Vector3(-0.3f, 0.2f, 1f));
                            p.Aim("bip_lowerarm_L", "bip_hand_L", new Vector3(-0.05f, 0.35f, 1f));
                        }
                    });
                    Twitch(keys, 0.24f, 1.25f, 0.06f, (p, k) =>
                    {
                        float s = k % 2 == 0 ? 1f : -1f;
                        p.Turn("bip_spine_0", 14f, 0f, 0f);
                        p.Turn("bip_head", -8f + 4f * s, 5f * s, 6f + 5f * s);
                        p.Jaw(k % 2 == 0 ? 64f : 54f);
                        p.Aim("bip_upperarm_R", "bip_lowerarm_R", new Vector3(0.3f, 0.7f, 0.65f));
                        p.Aim("bip_lowerarm_R", "bip_hand_R", new Vector3(0.1f, 0.9f, 0.4f));
                        p.Aim("bip_upperarm_L", "bip_lowerarm_L", new Vector3(-0.3f, 0.2f, 1f));
                        p.Aim("bip_lowerarm_L", "bip_hand_L", new Vector3(-0.05f, 0.35f, 1f));
                    });
                    break;
                case CharacterId.YellowBear:
                    keys.Add(new Key { t = 0f, pose = p => { ChicaIn(p); p.Turn("bip_head", 4f, 0f, 0f); p.Jaw(12f); } });
                    keys.Add(new Key { t = 0.14f, pose = p => { ChicaBody(p); p.Turn("bip_head", -6f, 18f, -12f); p.Jaw(60f); } });
                    Twitch(keys, 0.2f, 1.3f, 0.065f, (p, k) =>
                    {
                        float s = k % 2 == 0 ? 1f : -1f;
                        // k*37 % 7 runs over 0..6, giving nods from -6 to 6 degrees. For k = 1, 37
                        // % 7 = 2 gives a nod of -2.
                        float nod = (k * 37 % 7 - 3) * 2f;
                        ChicaBody(p);
                        p.Turn("bip_head", -6f + nod, 20f * s, -14f * s);
                        p.Jaw(k % 2 == 0 ? 62f : 14f);
                    });
                    break;
                // Springtrap holds a stance from 0 to 0.28 s and grabs at 0.48 s. Its twitch keys
                // come every 0.12 s from 0.6 to 1.32 s, seven keys with k from 0 to 6.
                case CharacterId.Springtrap:
                    keys.Add(new Key { t = 0f, pose = p => { Stance(p); p.Turn("bip_head", 6f, 0f, 8f); p.Jaw(8f); } });
                    keys.Add(new Key
                    {
                        t = 0.28f,
                        pose = p =>
                        {
                            Stance(p);
                            p.Turn("bip_spine_0", 4f, 0f, 0f);
                            p.Turn("bip_head", 2f, 0f, 12f);
                            p.Jaw(14f);
                        }
                    });
                    keys.Add(new Key
                    {
                        t = 0.48f,
                        pose = p =>
                        {
                            // Grab(p, 0) matches the arm directions of the first twitch key, so
                            // the arms do not jump at 0.6 s.
                            Grab(p, 0);
                            p.Turn("bip_spine_0", 22f, 0f, 0f);
                            p.Turn("bip_head", -14f, 0f, 6f);
                            p.Jaw(50f);
                        }
                    });
                    Twitch(keys, 0.6f, 1.4f, 0.12f, (p, k) =>
                    {
                        float s = k % 2 == 0 ? 1f : -1f;
                        Grab(p, k);
                        p.Turn("bip_spine_0", 22f + 2f * s, 0f, 0f);
                        p.Turn("bip_head", -14f + 3f * s, 3f * s, 6f - 4f * s);
                        p.Jaw(k % 2 == 0 ? 62f : 10f);
                    });
                    break;
                // Characters not listed here get no jumpscare clip.
                default:
                    return;
            }

            try
            {
                // Springtrap's clip runs 1.5 s (46 frames) and the others 1.35 s (42 frames). The
                // clip is stored under js_ plus the character id's name, replacing any earlier
                // one.
                SourceClip clip = Bake("js_" + id, m, baseClip, baseAt, keys, id == CharacterId.Springtrap ? 1.5f : 1.35f);
                m.clips[clip.name] = clip;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Jumpscare animation for {id} failed: {e.Message}");
            }
        }

        /* A copy of the model's pose that gestures are applied to in world
         * space, with directions given in the animal's own frame. */
        private sealed class Poser
        {
            private readonly SourceModels.Model m;
            /// <summary>
            /// The local pose being edited; Bake takes these arrays as the key's result.
            /// </summary>
            public Vector3[] lp;
            public Quaternion[] lr;
            /// <summary>
            /// World transforms derived from lp and lr. They are kept current after every edit
            /// because Aim and Turn read them.
            /// </summary>
            private Vector3[] wp;
            private Quaternion[] wr;
            /// <summary>
            /// Bone names are matched regardless of case; a repeated name maps to its last index.
            /// </summary>
            private readonly Dictionary<string, int> idx = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// The default frame, used when the rig lacks shoulders or eyes.
            /// </summary>
            public Vector3 fwd = Vector3.forward, right = Vector3.right, up = Vector3.up;

            public Poser(SourceModels.Model model, Vector3[] basePos, Quaternion[] baseRot)
            {
                m = model;
                for (int i = 0; i < m.bones.Length; i++) idx[m.bones[i].name] = i;
                lp = (Vector3[])basePos.Clone();
                lr = (Quaternion[])baseRot.Clone();
                wp = new Vector3[lp.Length];
                wr = new Quaternion[lp.Length];
                FK();
                /* The animal's own frame is measured off the rig: right
                 * across the shoulders, forward toward the eyes, with y
                 * kept as world up. */
                int head = BoneIndex("bip_head"), eyeL = BoneIndex("bip_eye_L"), eyeR = BoneIndex("bip_eye_R"),
                    armL = BoneIndex("bip_upperarm_L"), armR = BoneIndex("bip_upperarm_R");
                // right comes from the left-to-right shoulder vector, flattened onto the ground
                // plane. A near-zero length keeps Vector3.right.
                if (armL >= 0 && armR >= 0)
                {
                    Vector3 a = wp[armR] - wp[armL];
                    a.y = 0f;
                    if (a.sqrMagnitude > 1e-6f) right = a.normalized;
                }
                // With Unity's cross product, right (1,0,0) and up (0,1,0) give forward (0,0,1).
                fwd = Vector3.Cross(right, up).normalized;
                if (head >= 0 && eyeL >= 0 && eyeR >= 0)
                {
                    Vector3 toEyes = (wp[eyeL] + wp[eyeR]) * 0.5f - wp[head];
                    toEyes.y = 0f;
                    // If the point between the eyes lies behind the head along fwd, fwd is
                    // reversed.
                    if (toEyes.sqrMagnitude > 1e-6f && Vector3.Dot(toEyes, fwd) < 0f) fwd = -fwd;
                }
                // right is rebuilt from up and the final fwd so the three axes are orthonormal. It
                // is then made to point from the left shoulder toward the right one.
                right = Vector3.Cross(up, fwd).normalized;
                if (armL >= 0 && armR >= 0 && Vector3.Dot(wp[armR] - wp[armL], right) < 0f) right = -right;
            }

            public int BoneIndex(string n) { int i; return idx.TryGetValue(n, out i) ? i : -1; }

            /// <summary>
            /// World transforms are built in bone order, so each parent's index must come before
            /// its children's. A bone with a negative parent takes its local transform as its world
            /// transform.
            /// </summary>
            private void FK()
            {
                for (int i = 0; i < lp.Length; i++)
                {
                    int p = m.bones[i].parent;
                    if (p < 0) { wp[i] = lp[i]; wr[i] = lr[i]; continue; }
                    wr[i] = wr[p] * lr[i];
                    wp[i] = wp[p] + wr[p] * lp[i];
                }
            }

            private void SetWorld(int i, Quaternion w)
            {
                int p = m.bones[i].parent;
                // Converts the wanted world rotation into the parent's space, then reruns FK for
                // the whole rig. This lets children follow the change before the next gesture
                // reads world data.
                lr[i] = p < 0 ? w : Quaternion.Inverse(wr[p]) * w;
                FK();
            }

            /* A direction in the animal's own frame, in world space. */
            private Vector3 ToWorld(Vector3 v) { return right * v.x + up * v.y + fwd * v.z; }

            /* Points a bone so that its child lies along `dir`. */
            public void Aim(string bone, string child, Vector3 dir)
            {
                int i = BoneIndex(bone), c = BoneIndex(child);
                if (i < 0 || c < 0) return;
                // axis is the bone's current world direction toward its child. A zero-length axis
                // gives no direction, and the call does nothing.
                Vector3 axis = wp[c] - wp[i];
                if (axis.sqrMagnitude < 1e-8f) return;
                // The rotation carrying that axis onto dir is applied on the world side of the
                // bone's rotation, so the bone swings as a whole.
                SetWorld(i, Quaternion.FromToRotation(axis, ToWorld(dir).normalized) * wr[i]);
            }

            /* Each turn's sign is chosen so that a positive angle tips its
             * probe toward the given side of the animal. */
            public void Turn(string bone, float pitch, float yaw = 0f, float roll = 0f)
            {
                int i = BoneIndex(bone);
                if (i < 0) return;
                Quaternion d = Quaternion.identity;
                // Rotations are composed in world space: pitch about right, then yaw about up,
                // then roll about fwd. Positive pitch tips fwd downward, positive yaw turns fwd
                // toward right, and positive roll tips up toward right.
                if (pitch != 0f) d = Signed(right, fwd, -up, pitch) * d;
                if (yaw != 0f) d = Signed(up, fwd, right, yaw) * d;
                if (roll != 0f) d = Signed(fwd, up, right, roll) * d;
                SetWorld(i, d * wr[i]);
            }

            private static Quaternion Signed(Vector3 axis, Vector3 probe, Vector3 toward, float deg)
            {
                // The sign is found by trying the rotation: probe is rotated by |deg| about axis,
                // and the direction is kept if that moves probe toward `toward`. Otherwise it is
                // flipped, and a probe moving exactly sideways also counts as a flip.
                float sign = Vector3.Dot(Quaternion.AngleAxis(Mathf.Abs(deg), axis) * probe - probe, toward) > 0f ? 1f : -1f;
                return Quaternion.AngleAxis(sign * Mathf.Sign(deg) * Mathf.Abs(deg), axis);
            }

            public void Move(Vector3 offset)
            {
                // Shifts bone 0's local position by an offset given in the animal's frame; for a
                // parentless bone this is a world-space shift.
                lp[0] += ToWorld(offset);
                FK();
            }

            public void Jaw(float deg)
            {
                // Both jaw bones get the same pitch; Turn skips any that the rig lacks.
                Turn("bip_jaw", deg);
                Turn("bip_endojaw", deg);
            }

            public void Arms(Vector3 upperL, Vector3 lowerL)
            {
                Aim("bip_upperarm_L", "bip_lowerarm_L", upperL);
                Aim("bip_lowerarm_L", "bip_hand_L", lowerL);
                // The right arm mirrors the left by negating the sideways component.
                Aim("bip_upperarm_R", "bip_lowerarm_R", new Vector3(-upperL.x, upperL.y, upperL.z));
                Aim("bip_lowerarm_R", "bip_hand_R", new Vector3(-lowerL.x, lowerL.y, lowerL.z));
            }
        }

        /// <summary>
        /// t is in seconds from the clip start. pose may be null, which leaves the base pose.
        /// </summary>
        private struct Key
        {
            public float t;
            public Action<Poser> pose;
        }
    }
}
