using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace LethalFazbear;

// Hand-built light fixtures for map rebuilds: each is an HDRP point, spot
// or directional light on its own object under the given parent.
internal static class LightKit
{
    public static Light Point(Transform parent, Vector3 localPos, Color color,
                              float candela, float range, bool shadows = false)
    {
        var go = new GameObject("Light");
        // false keeps localPos relative to the parent rather than the world.
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        // AddHDLight creates both the Light and its HDAdditionalLightData.
        var hd = go.AddHDLight(HDLightTypeAndShape.Point);
        hd.SetColor(color);
        hd.SetIntensity(candela, LightUnit.Candela);
        hd.SetRange(range);
        hd.EnableShadows(shadows);
        hd.affectsVolumetric = true;
        return go.GetComponent<Light>();
    }

    public static Light Spot(Transform parent, Vector3 localPos, Vector3 localEuler,
                             Color color, float candela, float range, float angle,
                             bool shadows = false)
    {
        var go = new GameObject("Spot");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        go.transform.localEulerAngles = localEuler;
        var hd = go.AddHDLight(HDLightTypeAndShape.ConeSpot);
        hd.SetColor(color);
        hd.SetIntensity(candela, LightUnit.Candela);
        hd.SetRange(range);
        // 40 sets the inner cone to 40% of the outer angle.
        hd.SetSpotAngle(angle, 40f);
        hd.EnableShadows(shadows);
        return go.GetComponent<Light>();
    }

    public static Light Directional(Transform parent, Vector3 euler, Color color, float lux)
    {
        var go = new GameObject("Moonlight");
        go.transform.SetParent(parent, false);
        // A world rotation, so the moon's direction ignores how the parent is turned.
        go.transform.eulerAngles = euler;
        var hd = go.AddHDLight(HDLightTypeAndShape.Directional);
        hd.SetColor(color);
        hd.SetIntensity(lux, LightUnit.Lux);
        hd.EnableShadows(true);
        return go.GetComponent<Light>();
    }
}

// A working light-fail: flickering + occasional outage. Drives the HDRP
// intensity and, optionally, the emissive bulb mesh underneath.
internal class Flicker : MonoBehaviour
{
    public float strength = 0.5f;
    public float deadChance = 0.02f;

    HDAdditionalLightData hd;
    float baseIntensity, timer, deadUntil;
    Renderer bulb;
    Material onMat, offMat;

    public void Setup(Renderer bulbRenderer, Material on, Material off)
    {
        bulb = bulbRenderer; onMat = on; offMat = off;
    }

    void Start()
    {
        hd = GetComponent<HDAdditionalLightData>();
        // Captured once, so the light's intensity must be set before Start runs. Later outside
        // changes are overwritten.
        baseIntensity = hd != null ? hd.intensity : 0f;
    }

    void Update()
    {
        if (hd == null) return;
        timer -= Time.deltaTime;
        if (timer > 0) return;
        // Rolls happen every 0.03–0.12 s, not every frame.
        timer = Random.Range(0.03f, 0.12f);

        // A dip is strength × 1 on 30% of rolls and strength × 0.2 otherwise. At 0.5 that is up to
        // 50% or 10% darker.
        float f;
        if (Time.time < deadUntil) f = 0f;
        else if (Random.value < deadChance)
        {
            deadUntil = Time.time + Random.Range(0.08f, 1.2f);
            f = 0f;
        }
        else f = 1f - Random.value * strength * (Random.value < 0.3f ? 1f : 0.2f);

        hd.intensity = baseIntensity * f;
        // The bulb shows offMat only when f ≤ 0.3. With strength at or below 0.7 that happens
        // during outages only.
        if (bulb != null && onMat != null) bulb.sharedMaterial = f > 0.3f ? onMat : offMat;
    }
}
