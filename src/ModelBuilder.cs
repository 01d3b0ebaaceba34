/*
 * Builds an articulated character figure at runtime entirely from primitive meshes. Build creates
 * a scaled root carrying a Rig component, chains empty joint transforms from the hips outward, and
 * hangs primitive parts on those joints through Part and Limb; both use one cached mesh per
 * primitive type from MeshOf. Flags derived from the CharacterId choose shapes, materials and
 * props. The joints, eye renderers and materials are stored on the Rig before rig.Init runs. If
 * SourceModels has a model for the character, every primitive renderer is hidden and that model is
 * attached to the same rig; otherwise the primitives become the rig's visuals.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LethalFazbear
{
    // Procedural character construction: boxes, spheres, cylinders and capsules
    // assembled into articulated figures with PS1-style emissive eyes.
    internal static class ModelBuilder
    {
        /// <summary>
        /// One mesh per primitive type, filled lazily by MeshOf and shared by every part built
        /// afterwards.
        /// </summary>
        static readonly Dictionary<PrimitiveType, Mesh> meshes = new();

        // Shared primitive meshes (borrowed from disposable source objects so
        // self-contained bundles need no mesh assets at all).
        internal static Mesh MeshOf(PrimitiveType t)
        {
            // The null test also covers a cached mesh that Unity has since destroyed, because
            // destroyed objects compare equal to null; such a mesh is fetched again instead of
            // being handed out.
            if (meshes.TryGetValue(t, out var m) && m != null) return m;
            // A throwaway primitive is created only to read its shared mesh. It is destroyed
            // immediately so that neither it nor the collider CreatePrimitive adds to it lingers
            // in the scene, while the shared mesh reference remains usable.
            var src = GameObject.CreatePrimitive(t);
            m = src.GetComponent<MeshFilter>().sharedMesh;
            Object.DestroyImmediate(src);
            meshes[t] = m;
            return m;
        }

        /// <summary>
        /// Creates an empty transform to rotate. Passing false to SetParent keeps pos as a
        /// parent-relative offset, so each joint sits relative to the joint it hangs from.
        /// </summary>
        static Transform Joint(string name, Transform parent, Vector3 pos)
        {
            var g = new GameObject(name).transform;
            g.SetParent(parent, false);
            g.localPosition = pos;
            return g;
        }

        // Convention: Y is the joint's own axis, so rotating that axis swings
        // the limb about the joint itself. Child joints sit at the limb's end.

        internal static MeshRenderer Part(PrimitiveType type, Transform parent, Vector3 pos,
            Vector3 scale, Material mat, Vector3 euler = default, int layer = 19)
        {
            // Unlike CreatePrimitive, Part adds only a MeshFilter and a MeshRenderer, so the
            // figure's pieces have no colliders. The name is just the primitive type, so parts are
            // told apart by the joint they hang under.
            var go = new GameObject(type.ToString()) { layer = layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            go.transform.localEulerAngles = euler;
            // Uses the shared mesh, so no per-part mesh copy is made.
            go.AddComponent<MeshFilter>().sharedMesh = MeshOf(type);
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            return mr;
        }

        /// <summary>
        /// Hangs a capsule downward from the joint. Unity's capsule is 2 units tall at scale 1, so
        /// the height is length + 0.6 * radius and the piece overlaps slightly past both ends.
        /// Example: length 0.46 and radius 0.14 give y-scale 0.272, height 0.544, centered at
        /// -0.23, spanning +0.042 to -0.502.
        /// </summary>
        static MeshRenderer Limb(Transform joint, float length, float radius, Material mat, int layer)
        {
            return Part(PrimitiveType.Capsule, joint, new Vector3(0, -length * 0.5f, 0),
                new Vector3(radius * 2, length * 0.5f + radius * 0.3f, radius * 2), mat, default, layer);
        }

        /// <summary>
        /// Every offset below is in the root's local space and is multiplied by d.height. The legs,
        /// arms and all other parts are therefore written for a figure about two units tall before
        /// scaling.
        /// </summary>
        public static Rig Build(CharacterId id, Transform parent, int layer = 19)
        {
            var d = CharacterDef.Get(id);
            string k = id.ToString();
            // Materials are keyed by character name plus role, so two characters never share a key
            // for their body, accent, dark or bow colors. The eye, teeth and endo materials use
            // fixed keys.
            var body = Mats.Color(k + "_body", d.body, 0.35f);
            var accent = Mats.Color(k + "_accent", d.accent, 0.3f);
            var dark = Mats.Color(k + "_dark", d.dark, 0.4f);
            var bow = Mats.Color(k + "_bow", d.bowtie, 0.45f);
            var white = Mats.Color("eyewhite", new Color(0.92f, 0.92f, 0.9f), 0.8f);
            var black = Mats.Color("eyeblack", new Color(0.01f, 0.01f, 0.01f), 0.2f);
            var teeth = Mats.Color("teeth", new Color(0.85f, 0.82f, 0.72f), 0.5f);
            var endo = Mats.Color("endo", new Color(0.32f, 0.32f, 0.34f), 0.7f, 0.8f);
            var irisMat = Mats.Glow(k + "_iris", d.iris, 40f);
            var pinMat = Mats.Glow("pinprick", Color.white, 600f);
            var glowMat = Mats.Glow(k + "_irisHunt", d.iris, 900f);

            // These flags choose the branches below. springStyle groups Bonnie and Springtrap for
            // head size, muzzle width and ear style, while freddyBrothers selects the round ears
            // and top hat.
            bool freddyBrothers = id == CharacterId.Freddy || id == CharacterId.YellowBear;
            bool foxy = id == CharacterId.Foxy;
            bool chica = id == CharacterId.Chica;
            bool bonnie = id == CharacterId.Bonnie;
            bool springStyle = bonnie || id == CharacterId.Springtrap;

            var root = new GameObject(d.name + " Model") { layer = layer };
            var t = root.transform;
            t.SetParent(parent, false);
            // Uniform scale by the character's height, so the whole joint hierarchy grows or
            // shrinks together.
            t.localScale = Vector3.one * d.height;
            var rig = root.AddComponent<Rig>();
            rig.id = id;

            // Hip height. With the offsets hip -0.02, knee -0.46 and ankle -0.44, the ankle ends
            // up 0.06 above the root, close to ground level.
            const float legY = 0.98f;
            rig.hips = Joint("Hips", t, new Vector3(0, legY, 0));
            Part(PrimitiveType.Sphere, rig.hips, new Vector3(0, 0.04f, 0),
                new Vector3(foxy ? 0.52f : 0.62f, 0.38f, 0.5f), foxy ? accent : body, default, layer);

            // side takes only the values -1 and +1. It mirrors x offsets and picks the L or R
            // joint names and rig fields.
            for (int side = -1; side <= 1; side += 2)
            {
                var hip = Joint(side < 0 ? "HipL" : "HipR", rig.hips, new Vector3(0.17f * side, -0.02f, 0));
                Limb(hip, 0.46f, foxy ? 0.12f : 0.14f, foxy ? accent : body, layer);
                var knee = Joint("Knee", hip, new Vector3(0, -0.46f, 0));
                // Foxy's shin is a thin cylinder plus a knee ball in the endo material instead of
                // a capsule limb.
                if (foxy)
                {
                    // Freddle endo leg, clean and rigid, no pipeleg.
                    Part(PrimitiveType.Cylinder, knee, new Vector3(0, -0.22f, 0), new Vector3(0.05f, 0.21f, 0.05f), endo, default, layer);
                    Part(PrimitiveType.Sphere, knee, Vector3.zero, Vector3.one * 0.1f, endo, default, layer);
                }
                else Limb(knee, 0.42f, 0.12f, body, layer);
                // The ankle sits at -0.44, just below the -0.42 shin length, so the foot hangs
                // just under the shin.
                var ankle = Joint("Ankle", knee, new Vector3(0, -0.44f, 0));
                // A flattened sphere pushed forward by 0.08 to form a foot. Only Chica gets a
                // separate orange foot material.
                Part(PrimitiveType.Sphere, ankle, new Vector3(0, -0.03f, 0.08f), new Vector3(0.24f, 0.12f, 0.38f),
                    foxy ? body : (chica ? Mats.Color("chica_feet", new Color(0.95f, 0.5f, 0.08f), 0.3f) : body), default, layer);
                // Each rig joint field is filled exactly once, by the matching side's pass through
                // the loop.
                if (side < 0) { rig.hipL = hip; rig.kneeL = knee; rig.ankleL = ankle; }
                else { rig.hipR = hip; rig.kneeR = knee; rig.ankleR = ankle; }
            }

            // The torso joint shares the hips' origin, so rotating it bends the upper body at the
            // hips; its parts are raised by their own offsets instead.
            rig.torso = Joint("Torso", rig.hips, Vector3.zero);
            Part(PrimitiveType.Sphere, rig.torso, new Vector3(0, 0.48f, 0),
                foxy ? new Vector3(0.66f, 0.92f, 0.56f) : new Vector3(0.78f, 0.95f, 0.66f), body, default, layer);
            // The accent belly patch sits forward of the torso sphere so it shows on the front.
            Part(PrimitiveType.Sphere, rig.torso, new Vector3(0, 0.42f, foxy ? 0.12f : 0.15f),
                foxy ? new Vector3(0.42f, 0.6f, 0.36f) : new Vector3(0.56f, 0.7f, 0.4f), accent, default, layer);

            if (foxy)
            {
                // Pipeleg.
                Part(PrimitiveType.Cylinder, rig.torso, new Vector3(0.05f, 0.3f, 0.26f), new Vector3(0.05f, 0.1f, 0.05f), endo, default, layer);
                Part(PrimitiveType.Cube, rig.torso, new Vector3(0.04f, 0.28f, 0.28f), new Vector3(0.14f, 0.12f, 0.04f), dark, default, layer);
            }

            if (chica)
            {
                // LET'S EAT!!! bib hanging off the chest.
                var bibTex = Tex.Get("bib", 256, 256, (px, w, h) =>
                {
                    // Off-white background, 10-pixel bands along the top and bottom edges, then
                    // two text lines in purple and pink, with noise over the result.
                    Tex.Fill(px, new Color32(240, 238, 230, 255));
                    Tex.Rect(px, w, h, 0, 0, w, 10, new Color32(220, 90, 140, 255));
                    Tex.Rect(px, w, h, 0, h - 10, w, h, new Color32(220, 90, 140, 255));
                    var pink = new Color32(225, 70, 150, 255);
                    var purple = new Color32(120, 40, 180, 255);
                    Tex.TextCentered(px, w, h, "LET'S", 80, 7, purple);
                    Tex.TextCentered(px, w, h, "EAT!!!", 160, 7, pink);
                    Tex.Noise(px, w, h, 31, 0.08f);
                });
                var bibM = Mats.Tex("bib", bibTex);
                // The quad is turned 180 degrees about Y so its visible face points forward, and
                // it is tilted back 12 degrees to lie against the chest.
                Part(PrimitiveType.Quad, rig.torso,
                    new Vector3(0, 0.6f, 0.345f), new Vector3(0.46f, 0.42f, 1f), bibM,
                    new Vector3(-12, 180, 0), layer);

                // Bib tie at the nape.
                Part(PrimitiveType.Cube, rig.torso, new Vector3(0, 0.84f, 0.22f),
                    new Vector3(0.5f, 0.04f, 0.08f), Mats.Color("bibtie", new Color(0.9f, 0.9f, 0.88f), 0.3f), default, layer);
            }

            // A bow tie is added for every character except Chica: two cubes tilted 15 degrees in
            // opposite directions on either side of a small center sphere.
            if (!chica)
            {
                // Bow tie.
                Part(PrimitiveType.Cube, rig.torso, new Vector3(-0.07f, 0.87f, 0.27f), new Vector3(0.12f, 0.08f, 0.05f), bow, new Vector3(0, 0, 15), layer);
                Part(PrimitiveType.Cube, rig.torso, new Vector3(0.07f, 0.87f, 0.27f), new Vector3(0.12f, 0.08f, 0.05f), bow, new Vector3(0, 0, -15), layer);
                Part(PrimitiveType.Sphere, rig.torso, new Vector3(0, 0.87f, 0.29f), Vector3.one * 0.05f, bow, default, layer);
            }

            // Shoulders sit at y 0.78 on the torso, 0.42 out to each side, or 0.36 for Foxy's
            // narrower body.
            for (int side = -1; side <= 1; side += 2)
            {
                var shoulder = Joint(side < 0 ? "ShoulderL" : "ShoulderR", rig.torso,
                    new Vector3((foxy ? 0.36f : 0.42f) * side, 0.78f, 0));
                Part(PrimitiveType.Sphere, shoulder, Vector3.zero, Vector3.one * 0.2f, body, default, layer);
                Limb(shoulder, 0.42f, 0.11f, body, layer);
                var elbow = Joint("Elbow", shoulder, new Vector3(0, -0.42f, 0));
                if (foxy)
                {
                    Part(PrimitiveType.Cylinder, elbow, new Vector3(0, -0.19f, 0), new Vector3(0.045f, 0.19f, 0.045f), endo, default, layer);
                    Part(PrimitiveType.Sphere, elbow, Vector3.zero, Vector3.one * 0.09f, endo, default, layer);
                }
                else Limb(elbow, 0.38f, 0.10f, body, layer);
                // The hand joint at -0.4 falls just past the 0.38 forearm, so props parented here
                // sit at the fist.
                var hand = Joint("Hand", elbow, new Vector3(0, -0.4f, 0));
                // Only Foxy's right hand becomes a hook. His left hand gets the same
                // sphere-and-fingers hand as everyone else.
                if (foxy && side > 0)
                {
                    // Iron hook: a stubby base tapering to a rounded tip.
                    Part(PrimitiveType.Cylinder, hand, new Vector3(0, -0.06f, 0), new Vector3(0.04f, 0.08f, 0.04f), endo, default, layer);
                    // Each later segment is rotated further about X (15, 80, 150 degrees) and
                    // moved forward, so the chain curves forward and back up into a hook.
                    Part(PrimitiveType.Capsule, hand, new Vector3(0, -0.2f, 0.03f), new Vector3(0.035f, 0.08f, 0.035f), endo, new Vector3(15, 0, 0), layer);
                    Part(PrimitiveType.Capsule, hand, new Vector3(0, -0.3f, 0.1f), new Vector3(0.035f, 0.06f, 0.035f), endo, new Vector3(80, 0, 0), layer);
                    Part(PrimitiveType.Capsule, hand, new Vector3(0, -0.25f, 0.17f), new Vector3(0.03f, 0.05f, 0.03f), endo, new Vector3(150, 0, 0), layer);
                }
                else
                {
                    Part(PrimitiveType.Sphere, hand, new Vector3(0, -0.07f, 0.01f), new Vector3(0.17f, 0.2f, 0.12f), chica ? body : accent, default, layer);
                    // Three finger capsules at x -0.045, 0 and 0.045.
                    for (int f = -1; f <= 1; f++)
                        Part(PrimitiveType.Capsule, hand, new Vector3(0.045f * f, -0.19f, 0.02f),
                            new Vector3(0.045f, 0.06f, 0.045f), chica ? body : accent, default, layer);
                }
                // Stored per side so the right-hand and left-hand props below can be parented to
                // handR and handL.
                if (side < 0) { rig.shoulderL = shoulder; rig.elbowL = elbow; rig.handL = hand; }
                else { rig.shoulderR = shoulder; rig.elbowR = elbow; rig.handR = hand; }
            }

            // The neck rises 0.92 above the torso origin, and the head joint sits 0.07 above the
            // neck, so turning the neck carries the head along.
            rig.neck = Joint("Neck", rig.torso, new Vector3(0, 0.92f, 0));
            Part(PrimitiveType.Cylinder, rig.neck, new Vector3(0, 0.02f, 0), new Vector3(0.12f, 0.06f, 0.12f), endo, default, layer);
            rig.head = Joint("Head", rig.neck, new Vector3(0, 0.07f, 0));
            var h = rig.head;
            // Head proportions per character: Foxy narrowest, spring-style taller than wide, and
            // the default wider than tall.
            var headSize = foxy ? new Vector3(0.5f, 0.5f, 0.52f) :
                chica ? new Vector3(0.58f, 0.58f, 0.56f) :
                springStyle ? new Vector3(0.56f, 0.6f, 0.56f) : new Vector3(0.62f, 0.55f, 0.58f);
            Part(PrimitiveType.Sphere, h, new Vector3(0, 0.27f, 0), headSize, body, default, layer);

            if (chica)
            {
                var beak = Mats.Color("beak", new Color(0.98f, 0.5f, 0.06f), 0.4f);
                Part(PrimitiveType.Sphere, h, new Vector3(0, 0.2f, 0.27f), new Vector3(0.34f, 0.1f, 0.3f), beak, default, layer);
                // Three head feathers at x -0.05, 0 and 0.05, each fanned by -20, 0, 20 degrees
                // about X and -25, 0, 25 degrees about Z.
                for (int f = 0; f < 3; f++)
                    Part(PrimitiveType.Capsule, h, new Vector3(-0.05f + 0.05f * f, 0.6f, 0.02f),
                        new Vector3(0.05f, 0.08f, 0.05f), body, new Vector3(-20 + 20 * f, 0, (f - 1) * 25), layer);
            }
            else if (foxy)
            {
                // Long angular muzzle.
                Part(PrimitiveType.Sphere, h, new Vector3(0, 0.2f, 0.3f), new Vector3(0.3f, 0.18f, 0.42f), accent, default, layer);
                Part(PrimitiveType.Sphere, h, new Vector3(0, 0.26f, 0.5f), new Vector3(0.09f, 0.07f, 0.07f), dark, default, layer);
            }
            else
            {
                // Snout, wider for spring-style heads. Its nose uses a dedicated red material for
                // Bonnie and the dark material for the others.
                Part(PrimitiveType.Sphere, h, new Vector3(0, 0.18f, 0.23f), new Vector3(springStyle ? 0.4f : 0.36f, 0.2f, 0.26f), accent, default, layer);
                Part(PrimitiveType.Sphere, h, new Vector3(0, 0.25f, 0.36f), new Vector3(bonnie ? 0.08f : 0.11f, 0.07f, 0.07f),
                    bonnie ? Mats.Color("bonnie_nose", new Color(0.8f, 0.1f, 0.2f), 0.3f) : dark, default, layer);
            }

            // Teeth.
            float mouthZ = foxy ? 0.42f : (chica ? 0.32f : 0.30f);
            // Foxy's longer muzzle gets eight teeth; all others get six.
            int toothCount = foxy ? 8 : 6;
            for (int f = 0; f < toothCount; f++)
            {
                // Centers the row on x = 0 with 0.04 spacing. Six teeth give -0.10, -0.06, -0.02,
                // 0.02, 0.06, 0.10; eight reach ±0.14.
                float x = (f - (toothCount - 1) * 0.5f) * 0.04f;
                // Moving outer teeth back by 0.7 * |x| curves the row around the muzzle. With six
                // teeth the outermost sit at 0.30 - 0.07 = 0.23.
                Part(PrimitiveType.Cube, h, new Vector3(x, 0.11f, mouthZ - Mathf.Abs(x) * 0.7f),
                    new Vector3(0.03f, 0.05f, 0.025f), teeth, default, layer);
            }

            // Jaw: the whole lower jaw swings as a group, bottom teeth with it.
            rig.jaw = Joint("Jaw", h, new Vector3(0, 0.12f, 0.04f));
            // Chica's jaw uses her orange beak color so the lower half of the beak opens; everyone
            // else uses the accent color.
            var jawMat = chica ? Mats.Color("beak", new Color(0.98f, 0.5f, 0.06f), 0.4f) : accent;
            Part(PrimitiveType.Sphere, rig.jaw, new Vector3(0, -0.03f, foxy ? 0.22f : 0.14f), foxy ? new Vector3(0.24f, 0.08f, 0.42f) : new Vector3(0.34f, 0.11f, 0.3f), jawMat, default, layer);
            for (int f = 0; f < toothCount; f++)
            {
                float x = (f - (toothCount - 1) * 0.5f) * 0.04f;
                // Bottom teeth reuse the same x spacing and curve as the top row, so the two rows
                // line up when the jaw is closed.
                Part(PrimitiveType.Cube, rig.jaw, new Vector3(x, 0.025f, (foxy ? 0.38f : 0.26f) - Mathf.Abs(x) * 0.7f),
                    new Vector3(0.03f, 0.05f, 0.025f), teeth, default, layer);
            }

            // Eyes are the main writing surface: big white sphere, big iris, pinprick.
            float eyeY = chica ? 0.36f : 0.34f;
            float eyeZ = foxy ? 0.21f : 0.23f;
            float eyeX = foxy ? 0.1f : 0.12f;
            // A socket of diameter 0.13 (radius 0.065) gets an iris of diameter 0.06 centered
            // 0.058 in front of its center, so the iris bulges just past the white's front
            // surface.
            for (int side = -1; side <= 1; side += 2)
            {
                var socket = Part(PrimitiveType.Sphere, h, new Vector3(eyeX * side, eyeY, eyeZ),
                    Vector3.one * 0.13f, white, default, layer);
                // The iris renderers are stored in rig.pupils and the sockets in rig.eyeWhites, in
                // left-then-right order.
                var iris = Part(PrimitiveType.Sphere, h, new Vector3(eyeX * side, eyeY, eyeZ + 0.058f),
                    Vector3.one * 0.06f, irisMat, default, layer);
                rig.eyeWhites.Add(socket);
                rig.pupils.Add(iris);

                if (!chica && !foxy)
                {
                    // Brow, tilted inward.
                    Part(PrimitiveType.Cube, h, new Vector3(eyeX * side, eyeY + 0.09f, eyeZ + 0.02f),
                        new Vector3(0.12f, 0.025f, 0.03f), dark, new Vector3(0, 0, -12 * side), layer);
                }
            }

            // Black, pinprick and hunt-glow materials are handed to the rig here rather than
            // placed on any part in this method.
            rig.matWhite = white; rig.matBlack = black; rig.matIris = irisMat;
            rig.matPin = pinMat; rig.matGlow = glowMat;

            // Round ears with an accent inner disc, plus a top hat in the bow color. The hat is a
            // 0.22-tall crown cylinder over a 0.02-thick brim, since Unity's cylinder is 2 units
            // tall at scale 1.
            if (freddyBrothers)
            {
                // Ears.
                for (int side = -1; side <= 1; side += 2)
                {
                    Part(PrimitiveType.Sphere, h, new Vector3(0.25f * side, 0.52f, 0),
                        new Vector3(0.17f, 0.17f, 0.07f), body, default, layer);
                    Part(PrimitiveType.Sphere, h, new Vector3(0.25f * side, 0.52f, 0.025f),
                        new Vector3(0.1f, 0.1f, 0.04f), accent, default, layer);
                }
                Part(PrimitiveType.Cylinder, h, new Vector3(0, 0.6f, 0), new Vector3(0.22f, 0.11f, 0.22f), bow, default, layer);
                Part(PrimitiveType.Cylinder, h, new Vector3(0, 0.53f, 0), new Vector3(0.34f, 0.01f, 0.34f), bow, default, layer);
            }
            else if (springStyle)
            {
                // Ears get their own joints so the rig can move them. The -10 * side roll splays
                // each ear outward, and the -8 degree pitch leans both ears back.
                for (int side = -1; side <= 1; side += 2)
                {
                    var ear = Joint(side < 0 ? "EarL" : "EarR", h, new Vector3(0.11f * side, 0.52f, -0.02f));
                    ear.localEulerAngles = new Vector3(-8, 0, -10 * side);
                    Part(PrimitiveType.Capsule, ear, new Vector3(0, 0.26f, 0), new Vector3(0.12f, 0.27f, 0.06f), body, default, layer);
                    Part(PrimitiveType.Capsule, ear, new Vector3(0, 0.25f, 0.02f), new Vector3(0.07f, 0.22f, 0.03f), accent, default, layer);
                    if (side < 0) rig.earL = ear; else rig.earR = ear;
                }
            }
            else if (foxy)
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    var ear = Joint(side < 0 ? "EarL" : "EarR", h, new Vector3(0.15f * side, 0.48f, -0.03f));
                    ear.localEulerAngles = new Vector3(0, 0, -18 * side);
                    Part(PrimitiveType.Cube, ear, new Vector3(0, 0.1f, 0), new Vector3(0.13f, 0.2f, 0.05f), body, new Vector3(0, 0, 45), layer);
                    if (side < 0) rig.earL = ear; else rig.earR = ear;
                }
                // Eyepatch, snaps off on hit.
                rig.eyepatch = Joint("Eyepatch", h, new Vector3(-0.1f, 0.42f, 0.24f));
                // The patch disc is parented to the eyepatch joint so it can move independently of
                // the head; the strap cube is parented straight to the head.
                Part(PrimitiveType.Cylinder, rig.eyepatch, new Vector3(0, -0.08f, 0.04f), new Vector3(0.12f, 0.01f, 0.12f), dark, new Vector3(90, 0, 0), layer);
                Part(PrimitiveType.Cube, h, new Vector3(0, 0.44f, 0.06f), new Vector3(0.5f, 0.02f, 0.4f), dark, new Vector3(-20, 0, 0), layer);
            }

            // Per-character prop attached to a hand joint.
            if (id == CharacterId.Freddy)
            {
                // Freddy's microphone hangs from the right hand, with its body turned 90 degrees
                // about X so the head sphere sits 0.12 forward.
                rig.propPerform = Joint("Mic", rig.handR, new Vector3(0, -0.12f, 0.06f));
                Part(PrimitiveType.Cylinder, rig.propPerform, Vector3.zero, new Vector3(0.04f, 0.1f, 0.04f),
                    Mats.Color("mic", new Color(0.1f, 0.1f, 0.1f), 0.6f, 0.5f), new Vector3(90, 0, 0), layer);
                Part(PrimitiveType.Sphere, rig.propPerform, new Vector3(0, 0, 0.12f), Vector3.one * 0.07f,
                    Mats.Color("micHead", new Color(0.5f, 0.5f, 0.52f), 0.6f, 0.9f), default, layer);
            }
            else if (bonnie)
            {
                // Bonnie's guitar hangs from the torso rather than a hand, angled 35 degrees about
                // Z. Its parts are a body, a neck 0.55 long and a head at y 0.72.
                rig.propPerform = Joint("Guitar", rig.torso, new Vector3(0.02f, 0.38f, 0.38f));
                rig.propPerform.localEulerAngles = new Vector3(0, 0, 35);
                var red = Mats.Color("guitar", new Color(0.75f, 0.06f, 0.06f), 0.7f);
                Part(PrimitiveType.Cube, rig.propPerform, new Vector3(0, -0.05f, 0), new Vector3(0.36f, 0.42f, 0.08f), red, new Vector3(0, 0, 20), layer);
                Part(PrimitiveType.Cube, rig.propPerform, new Vector3(-0.05f, 0.42f, 0.01f), new Vector3(0.06f, 0.55f, 0.04f),
                    Mats.Color("guitarNeck", new Color(0.2f, 0.12f, 0.06f), 0.3f), default, layer);
                Part(PrimitiveType.Cube, rig.propPerform, new Vector3(-0.05f, 0.72f, 0.01f), new Vector3(0.1f, 0.12f, 0.04f), red, default, layer);
            }
            else if (chica)
            {
                // Cupcake with a lit candle, carried on a plate.
                rig.propPerform = Joint("Cupcake", rig.handL, new Vector3(0, -0.1f, 0.14f));
                // Plate, cup, frosting, candle and a glowing flame are stacked upward from the
                // left-hand prop joint.
                Part(PrimitiveType.Cylinder, rig.propPerform, Vector3.zero, new Vector3(0.26f, 0.008f, 0.26f),
                    Mats.Color("plate", new Color(0.85f, 0.85f, 0.85f), 0.8f), default, layer);
                Part(PrimitiveType.Cylinder, rig.propPerform, new Vector3(0, 0.05f, 0), new Vector3(0.13f, 0.045f, 0.13f),
                    Mats.Color("cupcakeCup", new Color(0.4f, 0.75f, 0.9f), 0.3f), default, layer);
                Part(PrimitiveType.Sphere, rig.propPerform, new Vector3(0, 0.12f, 0), new Vector3(0.15f, 0.11f, 0.15f),
                    Mats.Color("frosting", new Color(0.95f, 0.45f, 0.65f), 0.3f), default, layer);
                Part(PrimitiveType.Cylinder, rig.propPerform, new Vector3(0, 0.2f, 0), new Vector3(0.015f, 0.04f, 0.015f),
                    Mats.Color("candle", new Color(0.95f, 0.95f, 0.8f), 0.3f), default, layer);
                Part(PrimitiveType.Sphere, rig.propPerform, new Vector3(0, 0.255f, 0), Vector3.one * 0.022f,
                    Mats.Glow("flame", new Color(1f, 0.6f, 0.1f), 500f), default, layer);
                // Two small spheres in the eye-white material are set on the front of the frosting
                // at x ±0.03.
                for (int f = -1; f <= 1; f += 2)
                    Part(PrimitiveType.Sphere, rig.propPerform, new Vector3(0.03f * f, 0.14f, 0.065f), Vector3.one * 0.025f, white, default, layer);
            }

            // Called only after every joint, eye list and material field above has been assigned.
            rig.Init();

            // ---- Swap in Source model skins when available ----
            if (SourceModels.TryGet(id, out var src))
            {
                // Passing true includes inactive children. Disabling rather than destroying the
                // primitives keeps the joint hierarchy intact for the attached model and animator.
                foreach (var mr in t.GetComponentsInChildren<MeshRenderer>(true)) mr.enabled = false;
                // Compensates for the root already being scaled by d.height, so the attached mesh
                // ends up at ModelHeight(id). Example: ModelHeight 2.0 over height 1.6 gives 1.25.
                float scale = CharacterDef.ModelHeight(id) / d.height; // mesh local-convention scale
                SourceModels.Attach(src, rig, t, layer, scale);
                rig.skin.SetEyes(EyeMode.Normal);
                var anim = SourceModels.AnimFor(id);
                // No animator is created when AnimFor returns null. Otherwise pill models are
                // driven directly and all others are retargeted onto the rig.
                if (anim != null) rig.animator = SourceModels.UsesPillModel(id) ? SourceAnimator.Direct(rig, rig.skin, anim) : SourceAnimator.Retarget(rig, rig.skin, anim);
                // In this branch only the skinned renderers count as visuals; the hidden
                // primitives are left out. Without a source model, every primitive renderer is
                // used instead.
                rig.visuals.AddRange(t.GetComponentsInChildren<SkinnedMeshRenderer>(true));
            }
            else rig.visuals.AddRange(t.GetComponentsInChildren<MeshRenderer>(true));
            // The returned rig is the Rig component on the new root under parent.
            return rig;
        }
    }
}
