/*
 * Copies a Rig's pose onto a Source-style bone hierarchy every frame. Setup finds model bones by
 * name suffix and pairs each with a rig joint. For each pair it records the bone's bind rotation
 * relative to the model root and, for limbs, a correction rotation. LateUpdate rebuilds each
 * paired bone's world rotation from its joint's rotation relative to the rig, then moves the
 * pelvis by the hips' offset from rest height, scaled into model units. Setup must run first,
 * because the arrays stay null until it does; SetEyes switches eye renderers by name.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LethalFazbear
{
    /// <summary>
    /// Drives the imported Source model's bones from the rig. Each model bone keeps its bind
    /// orientation relative to the model root; limbs get a correction that turns the bone's
    /// bind direction toward its child onto the rig's rest direction. Eye variants are switched
    /// by mode.
    /// </summary>
    [DefaultExecutionOrder(100)]
    internal class SourceSkin : MonoBehaviour
    {
        public Rig rig;
        public Transform modelRoot;
        public Transform[] targets;
        public Transform[] joints;
        /// <summary>
        /// Parallel to targets and joints; identity unless Setup computed a limb correction or
        /// copied the previous entry's.
        /// </summary>
        public Quaternion[] corrections;
        /// <summary>
        /// Each target's bind rotation in model-root space, captured once in Setup.
        /// </summary>
        public Quaternion[] bindModel;
        public Transform pelvis;
        public Vector3 pelvisBind;
        /// <summary>
        /// Model pelvis units per rig unit of hip height; stays 1 when no pelvis bone is found.
        /// </summary>
        public float pelvisRatio = 1f;
        public SkinnedMeshRenderer[] eyeOptions;
        public string[] eyeNames;
        public Transform[] allBones;
        public SourceModels.Model model;

        public void Setup(Rig r, Transform root, Transform[] bones, SourceModels.Model m,
            SkinnedMeshRenderer[] eyes, string[] names)
        {
            rig = r;
            modelRoot = root;
            eyeOptions = eyes;
            eyeNames = names;
            allBones = bones;
            model = m;

            // A key lists alternative bone names separated by '|'; a bone matches when its name ends with one.
            Transform FindBone(string key)
            {
                // Alternatives are tried in key order, each against every bone, so the first
                // alternative matching any bone wins; matching uses the lowercased bone name, so
                // keys are written lowercase.
                foreach (var k in key.Split('|'))
                    foreach (var b in bones)
                        if (b.name.ToLowerInvariant().EndsWith(k))
                            return b;
                return null;
            }
            // Model bone, rig joint, the model bone's child and the rest direction toward that child.
            var pairs = new List<(Transform, Transform, Transform, Vector3)>();
            void M(string key, Transform joint, string childKey = null, Vector3 rest = default)
            {
                var t = FindBone(key);
                // Pairs with a missing bone or rig joint are dropped, so n below can be smaller
                // than the number of calls and later indices shift down.
                if (t == null || joint == null) return;
                pairs.Add((t, joint, childKey != null ? FindBone(childKey) : null, rest));
            }
            M("bip01_pelvis", r.hips);
            M("bip01_spine", r.torso);
            M("bip01_head1|bip01_head", r.head);
            M("controller_jaw|control_jaw", r.jaw);
            M("bip01_l_upperarm", r.shoulderL, "bip01_l_forearm", new Vector3(-0.2f, -1f, 0.05f));
            M("bip01_l_forearm", r.elbowL, "bip01_l_hand", new Vector3(-0.1f, -1f, 0.15f));
            // Hand and foot entries give no rest direction, so they skip the direct correction
            // below and can only inherit one through IsSame.
            M("bip01_l_hand", r.handL, "#same");
            M("bip01_r_upperarm", r.shoulderR, "bip01_r_forearm", new Vector3(0.2f, -1f, 0.05f));
            M("bip01_r_forearm", r.elbowR, "bip01_r_hand", new Vector3(0.1f, -1f, 0.15f));
            M("bip01_r_hand", r.handR, "#same");
            M("bip01_l_thigh", r.hipL, "bip01_l_calf", new Vector3(0f, -1f, 0f));
            M("bip01_l_calf", r.kneeL, "bip01_l_foot", new Vector3(0f, -1f, 0f));
            M("bip01_l_foot", r.ankleL, "#same");
            M("bip01_r_thigh", r.hipR, "bip01_r_calf", new Vector3(0f, -1f, 0f));
            M("bip01_r_calf", r.kneeR, "bip01_r_foot", new Vector3(0f, -1f, 0f));
            M("bip01_r_foot", r.ankleR, "#same");
            if (r.earL != null) M("controller_l_ear01|control_l_ear1", r.earL);
            if (r.earR != null) M("controller_r_ear01|control_r_ear", r.earR);
            if (r.eyepatch != null) M("controller_eyepatch", r.eyepatch);

            int n = pairs.Count;
            targets = new Transform[n];
            joints = new Transform[n];
            corrections = new Quaternion[n];
            bindModel = new Quaternion[n];
            var rootInv = Quaternion.Inverse(root.rotation);
            for (int i = 0; i < n; i++)
            {
                targets[i] = pairs[i].Item1;
                joints[i] = pairs[i].Item2;
                bindModel[i] = rootInv * pairs[i].Item1.rotation;
                corrections[i] = Quaternion.identity;
                // FromToRotation turns the bind bone-to-child direction, measured in root space,
                // onto the rig's rest direction, so the limb's bind pose is aligned with the rig's
                // rest pose before any joint rotation is applied.
                if (pairs[i].Item3 != null && pairs[i].Item4 != Vector3.zero)
                {
                    var dirLocal = root.InverseTransformDirection(pairs[i].Item3.position - pairs[i].Item1.position);
                    corrections[i] = Quaternion.FromToRotation(dirLocal.normalized, pairs[i].Item4.normalized);
                }
                else if (pairs[i].Item4 == Vector3.zero && i > 0 && IsSame(pairs, i))
                    corrections[i] = corrections[i - 1];  // hands and feet reuse the correction of the limb bone that ends at them
            }

            pelvis = FindBone("bip01_pelvis");
            if (pelvis != null)
            {
                pelvisBind = pelvis.localPosition;
                // Falls back to 0.98 when the rig reports no usable hip rest height; for example,
                // a pelvis bind y of 40 with rest 0.98 gives a ratio of about 40.8.
                float restY = r.hipRestY > 0.01f ? r.hipRestY : 0.98f;
                pelvisRatio = pelvisBind.y / restY;
            }
            // The face anchors to the model's head bone.
            if (r.head != null)
            {
                var hb = FindBone("bip01_head1|bip01_head");
                if (hb != null) r.faceAnchor = hb;
            }
        }

        /// <summary>
        /// True when this entry has no child and the entry just before it named this bone as its
        /// child, as with forearm then hand; it depends on the pair order built in Setup.
        /// </summary>
        static bool IsSame(List<(Transform, Transform, Transform, Vector3)> pairs, int i)
            => pairs[i].Item3 == null && pairs[i - 1].Item3 == pairs[i].Item1;

        public void SetEyes(EyeMode mode)
        {
            if (eyeOptions == null) return;
            // Normal and Bloody give an empty filter, which hides every variant renderer.
            string keep = mode == EyeMode.Glow ? "glow" : (mode == EyeMode.Hollow || mode == EyeMode.Off) ? "black" : "";
            for (int i = 0; i < eyeOptions.Length; i++)
            {
                if (eyeOptions[i] == null) continue;
                // eyeNames is indexed in step with eyeOptions.
                bool want = keep != "" && eyeNames[i].Contains(keep);
                eyeOptions[i].gameObject.SetActive(want);
            }
        }

        void LateUpdate()
        {
            if (rig == null || modelRoot == null || targets == null) return;
            // The execution order attribute makes this run after default-order scripts, so the rig
            // joints are already posed this frame.
            var rigInv = Quaternion.Inverse(rig.transform.rotation);
            var rootRot = modelRoot.rotation;
            for (int i = 0; i < targets.Length; i++)
            {
                if (targets[i] == null || joints[i] == null) continue;
                var rel = rigInv * joints[i].rotation;
                // The bind rotation is first corrected onto the rest direction, then turned by the
                // joint's rotation relative to the rig root, and finally placed under the model
                // root's current world rotation.
                targets[i].rotation = rootRot * (rel * corrections[i] * bindModel[i]);
            }
            if (pelvis != null)
            {
                // With a ratio of 40.8, hips lowered 0.1 below rest move the pelvis 4.08 units
                // down from its bind position.
                var off = rig.hips.localPosition - new Vector3(0, rig.hipRestY, 0);
                pelvis.localPosition = pelvisBind + off * pelvisRatio;
            }
        }
    }
}
