using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace LethalFazbear
{
    /// Small factory for HDRP lights parented under a transform.
    internal static class LightKit
    {
        /// <summary>
        /// Names the object "Light". Jumpscare cleanup finds the light it adds under the camera by
        /// this exact name, so renaming it would leave that light behind.
        /// </summary>
        public static Light Point(Transform parent, Vector3 localPos, Color color, float candela, float range, bool shadows = false)
        {
            var go = new GameObject("Light");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            HDAdditionalLightData hd = go.AddHDLight(HDLightTypeAndShape.Point);
            hd.SetColor(color, -1f);
            hd.SetIntensity(candela, LightUnit.Candela);
            hd.SetRange(range);
            hd.EnableShadows(shadows);
            // Only point lights are set to affect volumetrics here. Spot and directional lights
            // keep their default.
            hd.affectsVolumetric = true;
            return go.GetComponent<Light>();
        }

        public static Light Spot(Transform parent, Vector3 localPos, Vector3 localEuler, Color color, float candela, float range, float angle, bool shadows = false)
        {
            var go = new GameObject("Spot");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localEulerAngles = localEuler;
            HDAdditionalLightData hd = go.AddHDLight(HDLightTypeAndShape.ConeSpot);
            hd.SetColor(color, -1f);
            hd.SetIntensity(candela, LightUnit.Candela);
            hd.SetRange(range);
            // The second argument is the inner cone as a percentage of the outer angle. An angle
            // of 60 gives a fully bright core of about 24 degrees.
            hd.SetSpotAngle(angle, 40f);
            hd.EnableShadows(shadows);
            return go.GetComponent<Light>();
        }

        public static Light Directional(Transform parent, Vector3 euler, Color color, float lux)
        {
            var go = new GameObject("Moonlight");
            go.transform.SetParent(parent, false);
            // Uses world rotation rather than local rotation, so the light's direction does not
            // depend on how the parent is turned.
            go.transform.eulerAngles = euler;
            HDAdditionalLightData hd = go.AddHDLight(HDLightTypeAndShape.Directional);
            hd.SetColor(color, -1f);
            hd.SetIntensity(lux, LightUnit.Lux);
            hd.EnableShadows(true);
            return go.GetComponent<Light>();
        }
    }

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
            // Captured once. Without an HDAdditionalLightData the component does nothing.
            baseIntensity = hd != null ? hd.intensity : 0f;
        }

        void Update()
        {
            if (hd == null) return;
            timer -= Time.deltaTime;
            if (timer > 0f) return;
            // A new level is picked only every 0.03 to 0.12 seconds, so the flicker rate does not
            // depend on frame rate.
            timer = Random.Range(0.03f, 0.12f);

            float level;
            if (Time.time < deadUntil)
            {
                level = 0f;
            }
            else if (Random.value < deadChance)
            {
                // A dead spell lasts 0.08 to 1.2 seconds. Ticks during it are forced to zero and
                // cannot start a new spell.
                deadUntil = Time.time + Random.Range(0.08f, 1.2f);
                level = 0f;
            }
            else
            {
                // 30% of ticks are deep dips and the rest are shallow. With strength 0.5, deep
                // dips reach as low as 0.5 and shallow ones stay at or above 0.9.
                level = 1f - Random.value * strength * (Random.value < 0.3f ? 1f : 0.2f);
            }

            // The bulb swaps material below 30% intensity. This needs onMat to be set, and offMat
            // may still be null.
            hd.intensity = baseIntensity * level;
            if (bulb != null && onMat != null)
                bulb.sharedMaterial = level > 0.3f ? onMat : offMat;
        }
    }
}
