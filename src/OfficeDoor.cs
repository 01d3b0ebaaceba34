/*
 * Builds a doorway shutter with its hall lamp, button panel, sounds and navmesh blocker, and keeps
 * every built door in a shared static list. Build lays out the pieces from the doorway fit and the
 * office's inside point, and records the positions that the rest of the code reads: the open and
 * closed slab positions, the hall-side point and the centre of the opening. Each panel button's
 * interact trigger calls Press, with false for the door and true for the light. The static queries
 * ClosedNear and ClosedInSight walk the shared list and only report doors that are closed.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.AI;

namespace LethalFazbear
{
    // Generated hall doorways dressed as emergency shutters, with a button
    // panel beside each one.
    internal partial class OfficeDoor : MonoBehaviour
    {
        /// <summary>
        /// Every door Build has made, shared by the static queries. Destroyed doors can stay in the
        /// list, so each query skips null entries.
        /// </summary>
        static readonly List<OfficeDoor> all = new List<OfficeDoor>();

        /// <summary>
        /// This does not empty the list. It only drops doors that Unity reports as destroyed, so
        /// live doors stay registered.
        /// </summary>
        public static void Clear()
        {
            all.RemoveAll(d => d == null);
        }
        public int index;

        /// <summary>
        /// Only a closed door counts for ClosedNear and ClosedInSight.
        /// </summary>
        bool closed;
        bool lightOn;
        Transform slab;
        Vector3 openPos, closedPos;
        /// <summary>
        /// Set 1.3 units from the doorway on the side away from the office. ClosedInSight uses it
        /// to tell which side of the doorway is the hall.
        /// </summary>
        Vector3 outside;   // where an enemy stands when approaching (hall side)
        /// <summary>
        /// Centre of the opening at half its height, used as the target point for the sight checks.
        /// </summary>
        Vector3 middle;
        Light hallLight;
        AudioSource sfx, hum;
        InteractTrigger doorButton, lightButton;
        Renderer doorLamp, lightLamp;
        NavMeshObstacle obstacle;
        /// <summary>
        /// Hover icon borrowed from an existing trigger and shared by every button trigger.
        /// </summary>
        static Sprite icon;

        public static OfficeDoor Build(Transform parent, Doorways.Fit fit,
            Vector3 inside, int layer, int index)
        {
            var root = new GameObject("Office Door " + index);
            root.transform.SetParent(parent, true);
            root.transform.position = fit.pos;

            var d = root.AddComponent<OfficeDoor>();
            d.index = index;
            all.Add(d);

            // the slab is built like a panel seen from the inside, then turned
            // to face the office
            var n = Vector3.Cross(Vector3.up, fit.along).normalized;
            // n is horizontal and at right angles to the opening, flipped to point into the
            // office. For example, with along = (1,0,0) the cross product gives (0,0,-1); if
            // inside lies at a larger z the dot product is negative, so n becomes (0,0,1).
            if (Vector3.Dot(n, inside - fit.pos) < 0) n = -n;
            var rot = Quaternion.LookRotation(n);

            var mat = Mats.Tex("officeDoor",
                Tex.Get("officeDoor", 256, 512, (px, w, h) =>
                {
                    // The pattern is a grey base with a dark bar every 64 rows. The lowest 70 rows
                    // get diagonal stripes 24 pixels wide, which alternate with the parity of
                    // (x+y)/24.
                    Tex.Fill(px, new Color32(70, 72, 76, 255));
                    // crossbars
                    for (int y = 0; y < h; y += 64)
                        Tex.Rect(px, w, h, 0, y, w, y + 4, new Color32(45, 46, 50, 255));
                    // warning band along the bottom edge, like real ones
                    for (int y = 0; y < 70; y++)
                        for (int x = 0; x < w; x++)
                            px[y * w + x] = ((x + y) / 24 % 2 == 0)
                                ? new Color32(230, 190, 30, 255)
                                : new Color32(25, 25, 25, 255);
                    Tex.Noise(px, w, h, 77, 0.12f);
                }), Color.white, 0.45f);

            // thin solid slab, a little larger than the opening it covers
            var leaf = GameObject.CreatePrimitive(PrimitiveType.Cube);
            leaf.name = "Shutter";
            leaf.layer = layer;
            leaf.transform.SetParent(root.transform, false);
            leaf.transform.rotation = rot;
            // The slab is 0.12 wider and 0.05 taller than the opening, so it overlaps the frame
            // when closed.
            leaf.transform.localScale = new Vector3(fit.width + 0.12f, fit.height + 0.05f, 0.12f);
            leaf.GetComponent<Renderer>().sharedMaterial = mat;
            d.slab = leaf.transform;

            // fit.pos sits at floor level, so half the height centres the slab in the opening. The
            // extra 0.02 along n sets it just on the office side.
            d.closedPos = fit.pos + Vector3.up * (fit.height * 0.5f) + n * 0.02f;
            // Raising the slab by its full height plus 0.1 lifts it entirely clear of the opening,
            // and the slab starts in this open position.
            d.openPos = d.closedPos + Vector3.up * (fit.height + 0.1f);
            d.slab.position = d.openPos;
            d.outside = fit.pos - n * 1.3f;          // hall side of the opening
            d.middle = fit.pos + Vector3.up * (fit.height * 0.5f);

            // a closed slab carves the navmesh so enemies cannot path through it
            d.obstacle = leaf.AddComponent<NavMeshObstacle>();
            d.obstacle.carving = true;
            // Size is in the slab's local space, and the cube primitive is one unit across, so the
            // obstacle scales to match the slab.
            d.obstacle.size = Vector3.one;
            // The door starts open, so the obstacle starts disabled and no navmesh is carved yet.
            d.obstacle.enabled = false;

            // lamp in the hall
            var lo = new GameObject("Hall Light");
            lo.transform.SetParent(root.transform, false);
            // The lamp hangs 1.6 units into the hall and 0.2 below the top of the opening. It
            // starts switched off.
            lo.transform.position = fit.pos - n * 1.6f + Vector3.up * (fit.height - 0.2f);
            d.hallLight = LightKit.Point(lo.transform, Vector3.zero, new Color(1f, 0.95f, 0.85f),
                160f, 8f, false);
            d.hallLight.enabled = false;

            // interface beside the doorway
            var across = Vector3.Cross(Vector3.up, n).normalized;
            // across runs along the opening and is flipped to point away from the inside point.
            // The panel then sits half the width plus 0.45 to the side, 0.08 toward the office and
            // 1.35 up.
            if (Vector3.Dot(across, fit.pos - inside) < 0) across = -across;
            var panel = fit.pos + n * 0.08f + across * (fit.width * 0.5f + 0.45f)
                + Vector3.up * 1.35f;
            // keep it on the office's own wall
            RaycastHit wall;
            // The ray starts 1.2 units further into the office and is cast back toward the hall,
            // on the given layer only. If it hits, the panel snaps to 0.03 in front of that wall;
            // if not, the computed spot is kept.
            if (Physics.Raycast(panel + n * 1.2f, -n, out wall, 1.5f, 1 << layer,
                QueryTriggerInteraction.Ignore))
                panel = wall.point + n * 0.03f;

            var body = ModelBuilder.Part(PrimitiveType.Cube, root.transform, Vector3.zero,
                new Vector3(0.38f, 0.75f, 0.06f),
                Mats.Color("btnPanel", new Color(0.18f, 0.18f, 0.2f), 0.5f, 0.6f), default(Vector3), layer);
            body.transform.SetPositionAndRotation(panel, rot);
            // The red door lamp sits 0.14 above the panel centre and the white light lamp 0.14
            // below it, both 0.04 in front of the panel.
            d.doorLamp = Button(root.transform, panel + Vector3.up * 0.14f + n * 0.04f, rot,
                new Color(0.85f, 0.08f, 0.08f), layer);
            d.lightLamp = Button(root.transform, panel - Vector3.up * 0.14f + n * 0.04f, rot,
                new Color(0.9f, 0.9f, 0.9f), layer);
            Glow(d.doorLamp, false, new Color(1f, 0.1f, 0.1f));
            Glow(d.lightLamp, false, Color.white);

            // Each trigger is placed on its lamp so that looking at the lamp shows its prompt.
            d.doorButton = Trigger(root.transform, d.doorLamp.transform.position, rot,
                "Close door : [E]", p => d.Press(false));
            d.lightButton = Trigger(root.transform, d.lightLamp.transform.position, rot,
                "Light : [E]", p => d.Press(true));

            // The hum sits on the hall light's object so the sound comes from the lamp. Its volume
            // is scaled by the configured Plugin.Volume.
            d.hum = lo.AddComponent<AudioSource>();
            d.hum.clip = Sfx.LightHum();
            d.hum.loop = true;
            d.hum.spatialBlend = 1;
            d.hum.minDistance = 1.5f;
            d.hum.maxDistance = 14f;
            d.hum.rolloffMode = AudioRolloffMode.Linear;
            d.hum.volume = 0.35f * Plugin.Volume.Value;
            if (Registry.MixerGroup != null) d.hum.outputAudioMixerGroup = Registry.MixerGroup;
            // The one-shot source sits on the root and carries further, fading out at 25 units.
            d.sfx = root.AddComponent<AudioSource>();
            d.sfx.spatialBlend = 1;
            d.sfx.minDistance = 2;
            d.sfx.maxDistance = 25f;
            d.sfx.rolloffMode = AudioRolloffMode.Linear;
            if (Registry.MixerGroup != null) d.sfx.outputAudioMixerGroup = Registry.MixerGroup;
            return d;
        }

        /// <summary>
        /// The material name is keyed on the colour's red channel, so buttons whose colours share a
        /// red value would use the same name.
        /// </summary>
        static Renderer Button(Transform parent, Vector3 pos, Quaternion rot, Color c, int layer)
        {
            var b = ModelBuilder.Part(PrimitiveType.Cylinder, parent, Vector3.zero,
                new Vector3(0.13f, 0.02f, 0.13f),
                Mats.Color("btn" + c.r, c * 0.6f, 0.6f), default(Vector3), layer);
            // A 90-degree turn about X points the cylinder's flat face along the panel's facing.
            b.transform.SetPositionAndRotation(pos, rot * Quaternion.Euler(90, 0, 0));
            return b;
        }

        internal static InteractTrigger Trigger(Transform parent, Vector3 pos, Quaternion rot,
            string tip, UnityAction<PlayerControllerB> act)
        {
            var o = new GameObject("Button Trigger");
            o.layer = 9;       // InteractableObject
            // Unity throws when assigning an undefined tag; the catch lets the trigger be built
            // without it.
            try { o.tag = "InteractTrigger"; } catch { }
            o.transform.SetParent(parent, false);
            o.transform.SetPositionAndRotation(pos, rot);
            var col = o.AddComponent<BoxCollider>();
            col.isTrigger = true;
            col.size = new Vector3(0.22f, 0.22f, 0.15f);

            // When no existing trigger has an icon, icon stays null and the search runs again on
            // the next call.
            if (icon == null)
                foreach (var t in UnityEngine.Object.FindObjectsOfType<InteractTrigger>())
                    if (t.hoverIcon != null) { icon = t.hoverIcon; break; }
            var tr = o.AddComponent<InteractTrigger>();
            tr.hoverIcon = icon;
            tr.hoverTip = tip;
            tr.interactable = true;
            tr.oneHandedItemAllowed = true;
            tr.twoHandedItemAllowed = true;
            tr.interactCooldown = true;
            tr.cooldownTime = 0.35f;
            // Only onInteract carries the action. The other events are given empty instances.
            tr.onInteract = new InteractEvent();
            tr.onInteract.AddListener(act);
            tr.onInteractEarly = new InteractEvent();
            tr.onInteractEarlyOtherClients = new InteractEvent();
            tr.onStopInteract = new InteractEvent();
            tr.onCancelAnimation = new InteractEvent();
            tr.holdingInteractEvent = new InteractEventFloat();
            return tr;
        }

        public bool Closed { get { return closed; } }

        /// <summary>
        /// Returns the first closed door in list order within range, measured on the horizontal
        /// only. For example, a point 3 units above and 2 across counts for a range of 2.5.
        /// </summary>
        public static OfficeDoor ClosedNear(Vector3 pos, float range)
        {
            foreach (var d in all)
            {
                if (d == null || !d.closed) continue;
                var flat = pos;
                flat.y = d.transform.position.y;
                if (Vector3.Distance(flat, d.transform.position) < range) return d;
            }
            return null;
        }

        public Vector3 Outside { get { return outside; } }

        // closed, seen from the hall side and actually in view
        public static OfficeDoor ClosedInSight(Vector3 eyes, Vector3 forward, float range, float fov,
            int mask)
        {
            OfficeDoor best = null;
            // The limit starts at range and shrinks to each accepted distance, so the nearest door
            // that passes every test wins.
            var bestDist = range;
            foreach (var d in all)
            {
                if (d == null || !d.closed) continue;
                var to = d.middle - eyes;
                var dist = to.magnitude;
                if (dist > bestDist || dist < 0.1f) continue;
                var flat = new Vector3(to.x, 0, to.z);
                // The angle test is horizontal and skipped when the target is almost straight
                // above or below. fov is the full cone, so fov 90 allows 45 degrees either side.
                if (flat.sqrMagnitude > 0.01f && Vector3.Angle(new Vector3(forward.x, 0, forward.z),
                    flat) > fov * 0.5f) continue;
                // only counts from the hall side of the doorway
                if (Vector3.Dot(eyes - d.middle, d.outside - new Vector3(d.middle.x, d.outside.y,
                    d.middle.z)) < 0) continue;
                RaycastHit hit;
                // The ray stops 0.2 short of the middle, and a hit on the door's own parts still
                // counts as seen.
                if (Physics.Raycast(eyes, to / dist, out hit, dist - 0.2f, mask,
                    QueryTriggerInteraction.Ignore) && !hit.transform.IsChildOf(d.transform))
                    continue;
                best = d;
                bestDist = dist;
            }
            return best;
        }

    }
}
