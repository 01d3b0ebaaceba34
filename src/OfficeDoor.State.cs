using UnityEngine;

namespace LethalFazbear
{
    /// <summary>An office shutter. A side panel holds two buttons: a red one closes
    /// or opens it, a white one turns its hall light on or off.</summary>
    internal partial class OfficeDoor : MonoBehaviour
    {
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
                AudioClip want = FnafAudio.Get("buzz");
                // Switches to the buzz slot's sound (the player's file, else the game's hum) once
                // there is one.
                if (want != null && hum.clip != want) hum.clip = want;
                if (light) hum.Play(); else hum.Stop();
            }
            closed = close;
            lightOn = light;
            hallLight.enabled = light;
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
        /// Removes this door from the list so lookups stop seeing it, and destroys the lamps'
        /// material copies that Glow made.
        /// </summary>
        private void OnDestroy()
        {
            all.Remove(this);
            if (doorLamp != null) Destroy(doorLamp.sharedMaterial);
            if (lightLamp != null) Destroy(lightLamp.sharedMaterial);
        }
    }
}
