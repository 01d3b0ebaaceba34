using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

namespace LethalFazbear
{
    /// <summary>An office shutter. A side panel holds two buttons: a red one closes
    /// or opens it, a white one turns its hall light on or off.</summary>
    internal class OfficeDoor : MonoBehaviour
    {
        /// <summary>
        /// Doors are matched by this index when a state change arrives, so each door needs its own
        /// index.
        /// </summary>
        public int index;
        private bool closed, lightOn;
        private Transform slab;
        private Vector3 openPos, closedPos;
        private Light hall;
        private AudioSource sfx, hum;
        private InteractTrigger doorButton, lightButton;
        private Renderer doorLamp, lightLamp;
        private NavMeshObstacle obstacle;

        public bool Closed => closed;

        private static readonly List<OfficeDoor> all = new();

        /// <summary>
        /// Drops only entries whose objects were destroyed. Live doors stay listed.
        /// </summary>
        public static void Clear() => all.RemoveAll(d => d == null);

        public static OfficeDoor Build(Transform parent, Doorways.Fit fit, Vector3 inside,
                                       int layer, int index)
        {
            GameObject go = new GameObject("Office Door " + index);
            go.transform.SetParent(parent, true);
            go.transform.position = fit.pos;

            OfficeDoor d = go.AddComponent<OfficeDoor>();
            d.index = index;
            all.Add(d);

            // Horizontal normal of the doorway. Its sign is flipped so it points toward the inside
            // point.
            Vector3 inward = Vector3.Cross(Vector3.up, fit.along).normalized;
            if (Vector3.Dot(inward, inside - fit.pos) < 0) inward = -inward;
            Quaternion rot = Quaternion.LookRotation(inward);

            // Heavy shutter with a hazard bar -- sheet metal with a yellow/black stripe.
            Material m = Mats.Tex("officeDoor", Tex.Get("officeDoor", 256, 512, (px, w, h) =>
            {
                Tex.Fill(px, new Color32(70, 72, 76, 255));
                // Dark seams 4 px tall, repeating every 64 rows.
                for (int y = 0; y < h; y += 64) Tex.Rect(px, w, h, 0, y, w, y + 4, new Color32(45, 46, 50, 255));
                // Hazard stripe across the bottom 70 rows. (x + y) / 24 gives diagonal bands 24 px
                // wide that alternate yellow and black.
                for (int y = 0; y < 70; y++)
                {
                    for (int x = 0; x < w; x++)
                        px[y * w + x] = ((x + y) / 24) % 2 == 0
                            ? new Color32(230, 190, 30, 255) : new Color32(25, 25, 25, 255);
                }
                Tex.Noise(px, w, h, 77, 0.12f);
            }, false), Color.white, 0.45f, 0f);

            GameObject slabGo = GameObject.CreatePrimitive(PrimitiveType.Cube);
            slabGo.name = "Shutter";
            slabGo.layer = layer;
            slabGo.transform.SetParent(go.transform, false);
            slabGo.transform.rotation = rot;
            // Slightly larger than the opening so it covers the edges when shut.
            slabGo.transform.localScale = new Vector3(fit.width + 0.12f, fit.height + 0.05f, 0.12f);
            slabGo.GetComponent<Renderer>().sharedMaterial = m;
            d.slab = slabGo.transform;
            // closedPos centres the slab in the opening. openPos lifts it one full height plus 0.1
            // above, e.g. height 2.2 raises it 2.3.
            d.closedPos = fit.pos + Vector3.up * (fit.height * 0.5f) + inward * 0.02f;
            d.openPos = d.closedPos + Vector3.up * (fit.height + 0.1f);
            d.slab.position = d.openPos;

            // Carving cuts the shut doorway out of the navmesh. It is enabled only while closed,
            // in Set.
            d.obstacle = slabGo.AddComponent<NavMeshObstacle>();
            d.obstacle.carving = true;
            d.obstacle.size = Vector3.one;
            d.obstacle.enabled = false;

            // Hall light behind the shutter, off until someone turns it on.
            GameObject lg = new GameObject("Hall Light");
            lg.transform.SetParent(go.transform, false);
            lg.transform.position = fit.pos - inward * 1.6f + Vector3.up * (fit.height - 0.2f);
            d.hall = LightKit.Point(lg.transform, Vector3.zero, new Color(1f, 0.95f, 0.85f), 160f, 8f, false);
            d.hall.enabled = false;

            // One side panel holds BOTH buttons; the red one closes, the white one lights up.
            Vector3 side = Vector3.Cross(Vector3.up, inward).normalized;
            // The sign is set from the inside point so the panel always lands on the same side
            // relative to the office.
            if (Vector3.Dot(side, fit.pos - inside) < 0) side = -side;
            Vector3 panel = fit.pos + inward * 0.08f + side * (fit.width * 0.5f + 0.45f)
                          + Vector3.up * 1.35f;
            // Casts back from 1.2 out, on the door's layer only, to snap the panel flush against a
            // wall. With no hit the computed spot is kept.
            if (Physics.Raycast(panel + inward * 1.2f, -inward, out RaycastHit h, 1.5f, 1 << layer,
                                QueryTriggerInteraction.Ignore))
                panel = h.point + inward * 0.03f;
            ModelBuilder.Part(PrimitiveType.Cube, go.transform, Vector3.zero,
                              new Vector3(0.38f, 0.75f, 0.06f),
                              Mats.Color("btnPanel", new Color(0.18f, 0.18f, 0.2f), 0.5f, 0.6f), default, layer)
                .transform.SetPositionAndRotation(panel, rot);

            // Red lamp sits above the panel centre and white below, both pushed slightly out from
            // the panel face.
            d.doorLamp = Button(go.transform, panel + Vector3.up * 0.14f + inward * 0.04f, rot,
                                new Color(0.85f, 0.08f, 0.08f), layer);
            d.lightLamp = Button(go.transform, panel - Vector3.up * 0.14f + inward * 0.04f, rot,
                                 new Color(0.9f, 0.9f, 0.9f), layer);
            Glow(d.doorLamp, false, new Color(1f, 0.1f, 0.1f));
            Glow(d.lightLamp, false, Color.white);

            // Each trigger sits on its lamp, so the hover prompt matches the button under the
            // cursor.
            d.doorButton = Trigger(go.transform, d.doorLamp.transform.position, rot,
                                   "Close door : [E]", p => d.Press(false));
            d.lightButton = Trigger(go.transform, d.lightLamp.transform.position, rot,
                                    "Light : [E]", p => d.Press(true));

            d.hum = lg.AddComponent<AudioSource>();
            d.hum.clip = Sfx.LightHum();
            d.hum.loop = true;
            d.hum.spatialBlend = 1f;
            d.hum.minDistance = 1.5f;
            d.hum.maxDistance = 14f;
            d.hum.rolloffMode = AudioRolloffMode.Linear;
            // Scaled by the volume setting once at build time.
            d.hum.volume = 0.35f * Plugin.Volume.Value;
            if (Registry.MixerGroup != null) d.hum.outputAudioMixerGroup = Registry.MixerGroup;

            d.sfx = go.AddComponent<AudioSource>();
            d.sfx.spatialBlend = 1f;
            d.sfx.minDistance = 2f;
            d.sfx.maxDistance = 25f;
            d.sfx.rolloffMode = AudioRolloffMode.Linear;
            if (Registry.MixerGroup != null) d.sfx.outputAudioMixerGroup = Registry.MixerGroup;

            return d;
        }

        private static Renderer Button(Transform parent, Vector3 pos, Quaternion rot, Color c, int layer)
        {
            MeshRenderer r = ModelBuilder.Part(PrimitiveType.Cylinder, parent, Vector3.zero,
                new Vector3(0.13f, 0.02f, 0.13f),
                Mats.Color("btn" + c.r, c * 0.6f, 0.6f, 0f), default, layer);
            // Cylinders stand along Y, so a 90° X tilt makes the button face outward.
            r.transform.SetPositionAndRotation(pos, rot * Quaternion.Euler(90f, 0f, 0f));
            return r;
        }

        internal static InteractTrigger Trigger(Transform parent, Vector3 pos, Quaternion rot,
                                                string tip, UnityAction<PlayerControllerB> act)
        {
            GameObject go = new GameObject("Button Trigger");
            // Layer 9 is set explicitly so the game's interact raycast finds this object.
            go.layer = 9;
            // "InteractTrigger" is the game's interactable tag; built objects don't inherit it.
            try { go.tag = "InteractTrigger"; } catch { }
            go.transform.SetParent(parent, false);
            go.transform.SetPositionAndRotation(pos, rot);
            BoxCollider c = go.AddComponent<BoxCollider>();
            c.isTrigger = true;
            c.size = new Vector3(0.22f, 0.22f, 0.15f);

            // The hover icon is borrowed once from any existing trigger that has one and cached
            // for all later buttons. It stays null if no trigger has an icon yet.
            if (icon == null)
            {
                foreach (InteractTrigger t in UnityEngine.Object.FindObjectsOfType<InteractTrigger>())
                {
                    if (t.hoverIcon != null) { icon = t.hoverIcon; break; }
                }
            }

            InteractTrigger it = go.AddComponent<InteractTrigger>();
            it.hoverIcon = icon;
            it.hoverTip = tip;
            it.interactable = true;
            it.oneHandedItemAllowed = true;
            it.twoHandedItemAllowed = true;
            it.interactCooldown = true;
            it.cooldownTime = 0.35f;
            // Every event field gets its own empty instance so none is left null.
            it.onInteract = new InteractEvent();
            it.onInteract.AddListener(act);
            it.onInteractEarly = new InteractEvent();
            it.onInteractEarlyOtherClients = new InteractEvent();
            it.onStopInteract = new InteractEvent();
            it.onCancelAnimation = new InteractEvent();
            it.holdingInteractEvent = new InteractEventFloat();
            return it;
        }

        private static Sprite icon;

        /// <summary>The wanted door and light state. Applied to everyone at once.</summary>
        private void Press(bool light)
        {
            // Sends the full target state, not a toggle. Red flips only the closed bit and white
            // flips only the light bit. Bit 1 is closed and bit 2 is light on.
            bool wantClose = light ? closed : !closed;
            bool wantLight = light ? !lightOn : lightOn;
            // The player field carries the door index and sound carries the state bits. Local
            // fields change only when Apply reaches Set.
            FazNet.Send(new NetEvent { kind = NetKind.OfficeDoor, player = index,
                                       sound = (byte)((wantClose ? 1 : 0) | (wantLight ? 2 : 0)) });
        }

        /// <summary>A door that is closed and near the position.</summary>
        public static OfficeDoor ClosedNear(Vector3 pos, float range)
        {
            foreach (OfficeDoor d in all)
            {
                // Height is ignored: pos is flattened to the door's y, so range is horizontal
                // distance only.
                if (d != null && d.closed
                    && Vector3.Distance(new Vector3(pos.x, d.transform.position.y, pos.z),
                                        d.transform.position) < range) return d;
            }
            return null;
        }

        /// <summary>Opens this shutter for everyone, keeping its light as it is.</summary>
        public void ForceOpen() =>
            FazNet.Send(new NetEvent { kind = NetKind.OfficeDoor, player = index,
                                       sound = (byte)(lightOn ? 2 : 0) });

        /// <summary>
        /// Updates every live door with this index, using the bit layout built in Press.
        /// </summary>
        public static void Apply(int index, byte state)
        {
            foreach (OfficeDoor d in all)
            {
                if (d != null && d.index == index) d.Set((state & 1) != 0, (state & 2) != 0);
            }
        }

        private void Set(bool close, bool light)
        {
            // Sounds play only when a state actually changes, so a repeated identical state is
            // silent. The game's clips are used when found, otherwise generated ones.
            if (close != closed)
                sfx.PlayOneShot(!close ? (FnafAudio.Lethal("HangarDoorOpening", "HangarDoorOpen1") ?? Sfx.DoorOpen())
                                       : (FnafAudio.Lethal("HangarDoorShut") ?? Sfx.DoorSlam()), Plugin.Volume.Value);
            if (light != lightOn)
                sfx.PlayOneShot((light ? FnafAudio.Lethal("LightOn")
                                       : FnafAudio.Lethal("LightOff")) ?? Sfx.Click(),
                                Plugin.Volume.Value * 0.8f);
            if (hum != null)
            {
                AudioClip want = FnafAudio.Lethal("UVLightHum");
                // Switches to the game's hum once it becomes available.
                if (want != null && hum.clip != want) hum.clip = want;
                if (light) hum.Play(); else hum.Stop();
            }
            closed = close;
            lightOn = light;
            hall.enabled = light;
            obstacle.enabled = closed;
            // The prompt follows the state, so the red button reads as open or close.
            doorButton.hoverTip = closed ? "Open door : [E]" : "Close door : [E]";
            Glow(doorLamp, closed, new Color(1f, 0.1f, 0.1f));
            Glow(lightLamp, light, Color.white);
        }

        private static void Glow(Renderer r, bool on, Color c)
        {
            // Renderer.material gives this renderer its own material copy, so one lamp glowing
            // leaves the others unchanged.
            Material m = r.material;
            m.SetColor("_BaseColor", on ? c : c * 0.4f);
            m.SetColor("_EmissiveColor", on ? c * 40f : c * 4f);
            m.EnableKeyword("_EMISSIVE_COLOR_MAP");
        }

        private void Update()
        {
            Vector3 dest = closed ? closedPos : openPos;
            // Slams shut at 14 units/s and rises at 5, always moving toward the current target.
            float speed = closed ? 14f : 5f;
            slab.position = Vector3.MoveTowards(slab.position, dest, speed * Time.deltaTime);
        }

        /// <summary>
        /// Removes this door from the list so lookups stop seeing it.
        /// </summary>
        private void OnDestroy() => all.Remove(this);
    }
}
