using System.Collections.Generic;
using UnityEngine;

namespace LethalFazbear
{
    internal static class PropStandIns
    {
        /// <summary>
        /// Lowercases the path so lookups ignore case against the all-lowercase keys; a null model
        /// throws instead of returning false.
        /// </summary>
        public static bool Has(string model) => bounds.ContainsKey(model.ToLowerInvariant());

        /// <summary>
        /// Steel, Wood and Grate try SourceMaterials.LethalFallback first and use the right-hand
        /// side of ?? only when it returns null; Grate falls back to Steel, which may in turn fall
        /// back to the flat steel colour.
        /// </summary>
        static Material Steel => SourceMaterials.LethalFallback("steel") ?? Mats.Color("standin steel", new Color(0.55f, 0.56f, 0.58f), 0.5f, 0.8f);
        static Material Wood => SourceMaterials.LethalFallback("wood") ?? Mats.Color("standin wood", new Color(0.45f, 0.3f, 0.18f), 0.25f, 0f);
        static Material Grate => SourceMaterials.LethalFallback("grate") ?? Steel;
        /// <summary>
        /// The remaining materials come straight from Mats.Color with no fallback lookup.
        /// </summary>
        static Material White => Mats.Color("standin white", new Color(0.82f, 0.82f, 0.78f), 0.45f, 0f);
        static Material Dark => Mats.Color("standin dark", new Color(0.08f, 0.08f, 0.09f), 0.35f, 0.3f);
        static Material Grey => Mats.Color("standin grey", new Color(0.32f, 0.34f, 0.36f), 0.4f, 0.6f);
        static Material Red => Mats.Color("standin red", new Color(0.55f, 0.08f, 0.07f), 0.4f, 0f);
        static Material Glass => Mats.Color("standin glass", new Color(0.1f, 0.13f, 0.15f), 0.9f, 0.2f);

        /// <summary>
        /// Returns false and adds nothing when the model is not in the table; otherwise it adds the
        /// parts as children of go on the given layer and returns true. The parts carry no
        /// colliders, so a collider exists only when solid is set and the bounds are large enough.
        /// </summary>
        public static bool Build(string model, GameObject go, int layer, bool solid)
        {
            // Shorthand so the recipes below read as coordinate triples in the table's units.
            Vector3 V(float x, float y, float z) => new Vector3(x, y, z);

            if (!bounds.TryGetValue(model.ToLowerInvariant(), out float[] b))
                return false;
            // Each table entry holds the minimum corner in its first three values and the maximum
            // corner in the last three, so every entry needs six values or this indexing throws.
            Vector3 min = new Vector3(b[0], b[1], b[2]);
            Vector3 max = new Vector3(b[3], b[4], b[5]);
            string key = model.ToLowerInvariant();
            Transform root = go.transform;

            // Works with corners given in either order, because the centre is a midpoint and each
            // scale is taken as an absolute value.
            GameObject Box(Vector3 from, Vector3 to, Material mat)
            {
                GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // Each part's own collider is removed at once (the doorways are measured in this
                // frame), so the only collision is the optional single box added at the end.
                Object.DestroyImmediate(part.GetComponent<Collider>());
                part.layer = layer;
                part.transform.SetParent(root, false);
                // The centre passes through Conv and the size through ConvDir with 0.0254 scaling
                // (inch to metre), as Conv does for positions. For example, a 40-unit
                // extent becomes 1.016 m.
                part.transform.localPosition = SourceMap.Conv((from + to) * 0.5f);
                Vector3 size = SourceMap.ConvDir(to - from) * SourceMap.Inch;
                // The 0.005 floor keeps a zero-thickness extent from producing a zero-scale,
                // invisible cube.
                part.transform.localScale = new Vector3(Mathf.Max(0.005f, Mathf.Abs(size.x)),
                                                        Mathf.Max(0.005f, Mathf.Abs(size.y)),
                                                        Mathf.Max(0.005f, Mathf.Abs(size.z)));
                part.GetComponent<Renderer>().sharedMaterial = mat;
                return part;
            }

            // Same placement as Box, but with a cylinder whose axis lies along whichever table
            // axis ConvDir maps onto Unity's Y.
            GameObject Can(Vector3 from, Vector3 to, Material mat)
            {
                GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                Object.DestroyImmediate(part.GetComponent<Collider>());
                part.layer = layer;
                part.transform.SetParent(root, false);
                part.transform.localPosition = SourceMap.Conv((from + to) * 0.5f);
                Vector3 size = SourceMap.ConvDir(to - from) * SourceMap.Inch;
                // Unity's cylinder primitive is two units tall and one unit wide, so only Y is
                // halved to make the height match the extent. Unlike Box there is no minimum
                // scale, so a zero extent gives a zero-scale axis.
                part.transform.localScale = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y) * 0.5f, Mathf.Abs(size.z));
                part.GetComponent<Renderer>().sharedMaterial = mat;
                return part;
            }

            // front is the +X face of the bounds; recipes attach details such as handles, seams
            // and windows there and push them outward by a fraction of a unit up to a couple of
            // units.
            Vector3 center = (min + max) * 0.5f;
            Vector3 extent = max - min;
            float front = max.x;

            // The key is the full lowercased path, so keywords also match directory names, and the
            // first matching branch wins. For example, every path under props_pipes or props_vents
            // reaches the pipe/vent branch. desklamp01 contains "desk" but the lamp test excludes
            // it, so it falls through to the plain grey box.
            if (key.Contains("fridge"))
            {
                Box(min, max, White);
                // Worked with kitchen_fridge001a (z from 0 to 112): split is 69.44, so the dark
                // seam spans z 69.04 to 69.84, the upper handle z 75.44 to 106 and the lower
                // handle z 8 to 63.44. Each handle sticks 1.8 units out from the front face at x
                // 24.6.
                float split = min.z + extent.z * 0.62f;
                Box(V(front, min.y + 1f, split - 0.4f), V(front + 0.3f, max.y - 1f, split + 0.4f), Dark);
                Box(V(front, max.y - 4f, split + 6f), V(front + 1.8f, max.y - 2.5f, max.z - 6f), Grey);
                Box(V(front, max.y - 4f, min.z + 8f), V(front + 1.8f, max.y - 2.5f, split - 6f), Grey);
            }
            else if (key.Contains("stove"))
            {
                // The body stops 1.5 units below the top so the dark cooktop slab fills exactly
                // the rest of the height.
                Box(min, V(max.x, max.y, max.z - 1.5f), Steel);
                Box(V(min.x, min.y, max.z - 1.5f), max, Dark);
                // Four burners sit at plus and minus 22% of the footprint around the centre, each
                // 8 by 8 units and 0.8 tall, resting on the top at max.z. For kitchen_stove001a
                // the offsets come to about 7.99 along X and 14.26 along Y.
                float offsetX = extent.x * 0.22f;
                float offsetY = extent.y * 0.22f;
                foreach (float sx in new[] { -1f, 1f })
                {
                    foreach (float sy in new[] { -1f, 1f })
                    {
                        Can(V(center.x + sx * offsetX - 4f, center.y + sy * offsetY - 4f, max.z),
                            V(center.x + sx * offsetX + 4f, center.y + sy * offsetY + 4f, max.z + 0.8f), Grey);
                    }
                }
                // The glass oven window on the front runs from 4 units above the base to 60% of
                // the height.
                Box(V(front, min.y + 3f, min.z + 4f), V(front + 0.4f, max.y - 3f, min.z + extent.z * 0.6f), Glass);
            }
            else if (key.Contains("sink"))
            {
                // A steel body under a 2-unit grey top, split the same way as the counter recipe.
                Box(min, V(max.x, max.y, max.z - 2f), Steel);
                Box(V(min.x, min.y, max.z - 2f), max, Grey);
                // The dark basin covers the central 60% of the footprint and rises 0.05 above the
                // grey top so its upper face does not coincide with the top's.
                Box(V(center.x - extent.x * 0.3f, center.y - extent.y * 0.3f, max.z - 1.9f),
                    V(center.x + extent.x * 0.3f, center.y + extent.y * 0.3f, max.z + 0.05f), Dark);
            }
            else if (key.Contains("kitchen_counter"))
            {
                Box(min, V(max.x, max.y, max.z - 2f), Steel);
                // The grey top runs 1 unit past the front face, giving an overhang.
                Box(V(min.x, min.y, max.z - 2f), V(max.x + 1f, max.y, max.z), Grey);
            }
            else if (key.Contains("metalpot") || key.Contains("oildrum") || key.Contains("gascan") || key.Contains("canister"))
            {
                // One cylinder fills the whole bounds; oildrum paths get red and the others steel.
                Can(min, max, key.Contains("oildrum") ? Red : Steel);
            }
            else if (key.Contains("cashregister"))
            {
                // A dark lower half spans the full footprint; the grey upper block covers only the
                // min-X half and is inset 20% from each Y side.
                Box(min, V(max.x, max.y, center.z), Dark);
                Box(V(min.x, min.y + extent.y * 0.2f, center.z), V(center.x, max.y - extent.y * 0.2f, max.z), Grey);
            }
            else if (key.Contains("lockerdoor"))
            {
                Box(min, max, Grey);
                // A 2 by 6 unit dark handle centred on the front face.
                Box(V(front, center.y - 1f, center.z - 3f), V(front + 0.8f, center.y + 1f, center.z + 3f), Dark);
            }
            else if (key.Contains("lockers"))
            {
                Box(min, max, Grey);
            }
            else if (key.Contains("vendingmachine"))
            {
                Box(min, max, Red);
                // The glass panel on the front spans 10% to 65% of Y, and in Z from 35% of the
                // height up to 8% below the top.
                Box(V(front, min.y + extent.y * 0.1f, min.z + extent.z * 0.35f),
                    V(front + 0.3f, min.y + extent.y * 0.65f, max.z - extent.z * 0.08f), Glass);
            }
            else if (key.Contains("desk") && !key.Contains("lamp"))
            {
                // A 2-unit top slab, two vertical panels near the min-Y and max-Y ends, and a
                // third panel near min X that starts 4 units above the floor; all three reach up
                // to the slab's underside.
                Box(V(min.x, min.y, max.z - 2f), max, Wood);
                Box(V(min.x + 2f, min.y + 1f, min.z), V(max.x - 2f, min.y + 3f, max.z - 2f), Wood);
                Box(V(min.x + 2f, max.y - 3f, min.z), V(max.x - 2f, max.y - 1f, max.z - 2f), Wood);
                Box(V(min.x + 1f, min.y + 3f, min.z + 4f), V(min.x + 3f, max.y - 3f, max.z - 2f), Wood);
            }
            else if (key.Contains("chair"))
            {
                // For breenchair (z from 0 to 55) the seat top is at 23.1 and its 3-unit cushion
                // starts at 20.1. The back rises from the seat at min X, a thin grey column links
                // the base to the cushion, and a 2-unit grey disc covers 80% of the footprint.
                float seat = min.z + extent.z * 0.42f;
                Box(V(min.x + 2f, min.y + 2f, seat - 3f), V(max.x - 2f, max.y - 2f, seat), Dark);
                Box(V(min.x + 1f, min.y + 2f, seat), V(min.x + 4f, max.y - 2f, max.z), Dark);
                Can(V(center.x - 1.5f, center.y - 1.5f, min.z + 2f), V(center.x + 1.5f, center.y + 1.5f, seat - 3f), Grey);
                Can(V(center.x - extent.x * 0.4f, center.y - extent.y * 0.4f, min.z),
                    V(center.x + extent.x * 0.4f, center.y + extent.y * 0.4f, min.z + 2f), Grey);
            }
            else if (key.Contains("bench"))
            {
                // The seat sits at 45% of the height; for bench_indoor001a (z from -18.5 to 17.6)
                // that is about -2.26. Two grey 2-unit supports stand under the seat, 3 units in
                // from min Y and 5 units in from max Y.
                float seat = min.z + extent.z * 0.45f;
                Box(V(min.x, min.y, seat - 2f), V(max.x, max.y, seat), Wood);
                Box(V(min.x, min.y, seat), V(min.x + 2f, max.y, max.z), Wood);
                foreach (float y in new[] { min.y + 3f, max.y - 5f })
                    Box(V(min.x + 2f, y, min.z), V(max.x - 2f, y + 2f, seat - 2f), Grey);
            }
            else if (key.Contains("toilet"))
            {
                // The bowl block runs from 20% of the depth to the front and up to 45% of the
                // height; the tank block at min X overlaps it and rises from 40% of the height to
                // the top.
                Box(V(min.x + extent.x * 0.2f, min.y + 2f, min.z), V(max.x, max.y - 2f, min.z + extent.z * 0.45f), White);
                Box(V(min.x, min.y, min.z + extent.z * 0.4f), V(min.x + extent.x * 0.35f, max.y, max.z), White);
            }
            else if (key.Contains("crate") || key.Contains("door01"))
            {
                // Crates and the door01 door are single wood boxes filling the bounds.
                Box(min, max, Wood);
            }
            else if (key.Contains("pipe") || key.Contains("vent") || key.Contains("fence"))
            {
                // Fence paths use the grate material; pipe and vent paths use steel.
                Box(min, max, key.Contains("fence") ? Grate : Steel);
            }
            else
            {
                // Any listed model that no keyword claims, such as the lights, the clock or the
                // hard drives, becomes one grey box of its bounds.
                Box(min, max, Grey);
            }

            // The threshold applies to the bounds diagonal in table units. The clipboard (7.6 by
            // 12.4 by 0.9, about 14.6) gets a collider; the huladoll (4.7 by 3.4 by 6.4, about
            // 8.6) does not.
            if (solid && extent.magnitude > 10f)
            {
                // The collider is added on go itself, so its centre and size share the local space
                // of the parts' positions and scales.
                BoxCollider col = go.AddComponent<BoxCollider>();
                col.center = SourceMap.Conv(center);
                Vector3 size = SourceMap.ConvDir(extent) * SourceMap.Inch;
                col.size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
            }
            return true;
        }

        /// <summary>
        /// Keys must stay lowercase because lookups lowercase the input. Values are the six-float
        /// min/max boxes that Build reads, in the same units as the recipes' offsets.
        /// </summary>
        static readonly Dictionary<string, float[]> bounds = new Dictionary<string, float[]>
        {
            ["models/props_c17/cashregister01a.mdl"] = new[] { -13.3f, -8.8f, -12.2f, 13.3f, 8.8f, 12.2f },
            ["models/props_c17/consolebox01a.mdl"] = new[] { -16.4f, -15.7f, -0.1f, 16.8f, 16.2f, 11f },
            ["models/props_c17/consolebox03a.mdl"] = new[] { -11f, -11.2f, 0.1f, 10.8f, 11.3f, 8.2f },
            ["models/props_c17/consolebox05a.mdl"] = new[] { -18.1f, -11.4f, 0.1f, 18.1f, 11.6f, 6.1f },
            ["models/props_c17/door01_left.mdl"] = new[] { 0f, -6.8f, -54f, 48f, 4.9f, 54f },
            ["models/props_c17/furnituretoilet001a.mdl"] = new[] { -12.4f, -11.3f, -46.8f, 12.4f, 11.3f, 46.8f },
            ["models/props_c17/light_cagelight01_on.mdl"] = new[] { -0f, -2.9f, -10.5f, 7.2f, 2.9f, 1.2f },
            ["models/props_c17/light_cagelight02_on.mdl"] = new[] { -0f, -2.9f, -10.5f, 7.2f, 2.9f, 1.2f },
            ["models/props_c17/metalpot001a.mdl"] = new[] { -9.6f, -7.5f, -6.8f, 10f, 7.5f, 6.8f },
            ["models/props_c17/oildrum001.mdl"] = new[] { -14.5f, -14.5f, -0f, 14.5f, 14.5f, 45f },
            ["models/props_citizen_tech/firetrap_propanecanister01a.mdl"] = new[] { -15.3f, -36.9f, 0f, 15.5f, 14.6f, 65.4f },
            ["models/props_combine/breenchair.mdl"] = new[] { -16.6f, -14.8f, 0f, 16.6f, 15f, 55f },
            ["models/props_combine/breendesk.mdl"] = new[] { -24.6f, -46.3f, 0f, 23f, 46.4f, 31f },
            ["models/props_interiors/lightbulb01a.mdl"] = new[] { -6.7f, -32f, 35.9f, 6.7f, 32f, 49.2f },
            ["models/props_interiors/sinkkitchen01a.mdl"] = new[] { -11.6f, -13.7f, -17.8f, 11.6f, 13.7f, 17.8f },
            ["models/props_interiors/vendingmachinesoda01a.mdl"] = new[] { -21.4f, -26.1f, -48f, 21.4f, 26.1f, 48f },
            ["models/props_junk/metalgascan.mdl"] = new[] { -4f, -9.8f, -14.9f, 4f, 9.8f, 14.9f },
            ["models/props_junk/wood_crate001a.mdl"] = new[] { -20f, -20.1f, -20f, 20.2f, 20.1f, 20f },
            ["models/props_lab/bindergraylabel01a.mdl"] = new[] { -5.5f, -1.7f, 0f, 5.5f, 1.4f, 11.8f },
            ["models/props_lab/box01b.mdl"] = new[] { -8.9f, -4.2f, -3.3f, 3.3f, 3.6f, 3.1f },
            ["models/props_lab/citizenradio.mdl"] = new[] { -14f, -9.4f, -0f, 14f, 8f, 17.1f },
            ["models/props_lab/clipboard.mdl"] = new[] { -3.8f, -5.8f, -0f, 3.8f, 6.6f, 0.9f },
            ["models/props_lab/desklamp01.mdl"] = new[] { -8.3f, -4.5f, -9f, 8.3f, 4.5f, 9f },
            ["models/props_lab/harddrive01.mdl"] = new[] { -9.8f, -3.7f, -10.1f, 9.8f, 3.7f, 10.1f },
            ["models/props_lab/harddrive02.mdl"] = new[] { -9.8f, -3.8f, -10f, 9.8f, 3.8f, 9.9f },
            ["models/props_lab/huladoll.mdl"] = new[] { -2.5f, -1.7f, 0f, 2.2f, 1.7f, 6.4f },
            ["models/props_lab/lab_flourescentlight002b.mdl"] = new[] { -2.8f, -31.1f, -3.9f, 2.8f, 31.1f, 3.9f },
            ["models/props_lab/lockerdoorleft.mdl"] = new[] { -0f, -8f, -31f, 1.6f, 7f, 31f },
            ["models/props_lab/lockerdoorright.mdl"] = new[] { -0.3f, -8f, -31f, 1.5f, 7f, 31f },
            ["models/props_lab/lockerdoorsingle.mdl"] = new[] { -0f, -7f, -31f, 1.5f, 7f, 31f },
            ["models/props_lab/lockers.mdl"] = new[] { -11f, -24f, 0f, 11f, 24f, 70f },
            ["models/props_lab/pipesystem02a.mdl"] = new[] { -1f, -1.2f, -27.4f, 1f, 1.2f, 42.7f },
            ["models/props_lab/powerbox02a.mdl"] = new[] { -5.5f, -5.8f, -11.4f, 5.5f, 5.8f, 11.4f },
            ["models/props_lab/powerbox02b.mdl"] = new[] { -6.6f, -6.5f, -12.9f, 5.7f, 6.3f, 12.9f },
            ["models/props_lab/reciever_cart.mdl"] = new[] { -15.5f, -21.1f, -34.9f, 15.5f, 21.1f, 34.9f },
            ["models/props_pipes/pipe02_90degree01.mdl"] = new[] { -6.5f, -8.6f, -5.9f, 8f, 5.8f, 5.8f },
            ["models/props_pipes/pipe03_90degree01.mdl"] = new[] { -12.9f, -17.2f, -11.7f, 15.9f, 11.6f, 11.7f },
            ["models/props_pipes/pipeset02d_128_001a.mdl"] = new[] { -64f, -2f, -9f, 64f, 2f, 9f },
            ["models/props_pipes/pipeset08d_128_001a.mdl"] = new[] { -64f, -6f, -14f, 64f, 6f, 14f },
            ["models/props_pipes/pipeset08d_corner128u_001a.mdl"] = new[] { -64f, -6f, -64f, 64f, 6f, 64f },
            ["models/props_pipes/pipeset32d_128_001a.mdl"] = new[] { -64f, -19f, -25f, 64f, 19f, 25f },
            ["models/props_trainstation/bench_indoor001a.mdl"] = new[] { -16f, -43f, -18.5f, 15f, 43f, 17.6f },
            ["models/props_trainstation/clock01.mdl"] = new[] { -5.7f, -13.6f, -67.6f, 5.7f, 13.6f, 67.6f },
            ["models/props_trainstation/payphone001a.mdl"] = new[] { -9.6f, -7.8f, -36.2f, 11.4f, 7.7f, 36.2f },
            ["models/props_vents/vent_large_blower002.mdl"] = new[] { -24.1f, -29.5f, -118.1f, 24.1f, 29.5f, 10.7f },
            ["models/props_vents/vent_large_corner001.mdl"] = new[] { -17.5f, -32f, -9.5f, 46.5f, 32f, 9.5f },
            ["models/props_vents/vent_large_corner002.mdl"] = new[] { -17.5f, -17f, -24.5f, 17.5f, 17f, 9.5f },
            ["models/props_vents/vent_large_grill001.mdl"] = new[] { -13.5f, -17f, -0.6f, 13.5f, 17f, 0f },
            ["models/props_vents/vent_large_straight001.mdl"] = new[] { -18.3f, -64f, -10.5f, 18.3f, 64f, 40.5f },
            ["models/props_vents/vent_large_straight002.mdl"] = new[] { -18.1f, -32f, -10.1f, 18.1f, 32f, 10.1f },
            ["models/props_vents/vent_medium_grill001.mdl"] = new[] { -10.3f, -8.2f, -11.6f, 10.3f, 8.2f, 5.5f },
            ["models/props_wasteland/interior_fence002c.mdl"] = new[] { -2.7f, -64.6f, -64.1f, 2.5f, 64.7f, 64.4f },
            ["models/props_wasteland/kitchen_counter001d.mdl"] = new[] { -31.9f, -64.1f, -20f, 31.9f, 64.1f, 20f },
            ["models/props_wasteland/kitchen_fridge001a.mdl"] = new[] { -24f, -33.2f, 0f, 24.6f, 33.1f, 112f },
            ["models/props_wasteland/kitchen_stove001a.mdl"] = new[] { -18.6f, -31.3f, 0f, 17.7f, 33.5f, 46.9f },
            ["models/props_wasteland/kitchen_stove002a.mdl"] = new[] { -18.2f, -16.9f, 0.1f, 18.2f, 16.9f, 88.1f },
            ["models/props_wasteland/light_spotlight01_base.mdl"] = new[] { -1.7f, -12.8f, -9f, 2.3f, 12.8f, 7.3f },
            ["models/props_wasteland/light_spotlight01_lamp.mdl"] = new[] { -12.3f, -9.7f, -5.6f, 9.3f, 9.7f, 13.5f },
            ["models/props_wasteland/light_spotlight02_lamp.mdl"] = new[] { -4.9f, -5f, -5.3f, 5.8f, 5f, 5.3f },
            ["models/props_wasteland/lights_industrialcluster01a.mdl"] = new[] { -34f, -42.9f, -384f, 34f, 42.9f, 384f },
        };
    }
}
