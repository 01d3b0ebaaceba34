/*
 * Flickers an HDRP light by scaling the intensity read in Start, picking a new level every
 * 0.03–0.12 s. Each step either continues or starts a dead spell (chance deadChance, 0.08–1.2 s at
 * zero) or dips slightly. Setup optionally swaps a bulb renderer between on and off materials.
 */
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace LethalFazbear
{
    /// Random dips and dead moments on a light, swapping the bulb material along.
    internal class Flicker : MonoBehaviour
    {
        HDAdditionalLightData hd;
        float baseIntensity;
        float timer;
        float deadUntil;
        Renderer bulb;
        Material onMat;
        Material offMat;

        public float strength = 0.5f;
        public float deadChance = 0.02f;

        public void Setup(Renderer bulbRenderer, Material on, Material off)
        {
            bulb = bulbRenderer;
            onMat = on;
            offMat = off;
        }

        void Start()
        {
            hd = GetComponent<HDAdditionalLightData>();
            // Read once, so later outside changes to the intensity are overwritten.
            baseIntensity = hd != null ? hd.intensity : 0f;
        }

        void Update()
        {
            if (hd == null) return;
            timer -= Time.deltaTime;
            if (timer > 0f) return;
            timer = Random.Range(0.03f, 0.12f);

            float level;
            if (Time.time < deadUntil)
            {
                level = 0f;
            }
            else if (Random.value < deadChance)
            {
                deadUntil = Time.time + Random.Range(0.08f, 1.2f);
                level = 0f;
            }
            else
            {
                // 30% of steps dip by up to strength (0.5 gives as low as 0.5); the rest dip by at
                // most a fifth of that (0.9).
                level = 1f - Random.value * strength * (Random.value < 0.3f ? 1f : 0.2f);
            }

            hd.intensity = baseIntensity * level;
            if (bulb != null && onMat != null)
                bulb.sharedMaterial = level > 0.3f ? onMat : offMat;
        }
    }
}
