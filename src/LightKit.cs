/*
 * Builds HDRP lights for map rebuilds, one new GameObject per call under the given parent. Each
 * method sets colour, intensity in physical units (candela for point and spot, lux for
 * directional), range and shadows, then returns the Light component that AddHDLight put on that
 * object.
 */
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
        // Passing false keeps the local transform, so localPos is measured from the parent rather
        // than in world space.
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        var hd = go.AddHDLight(HDLightTypeAndShape.Point);
        hd.SetColor(color);
        hd.SetIntensity(candela, LightUnit.Candela);
        hd.SetRange(range);
        hd.EnableShadows(shadows);
        // Only point lights are set to affect volumetric fog; spots and moonlight keep the
        // component's default.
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
        // The second argument is the inner cone as a percentage of angle, so the outer 60% of the
        // cone fades out.
        hd.SetSpotAngle(angle, 40f);
        hd.EnableShadows(shadows);
        return go.GetComponent<Light>();
    }

    public static Light Directional(Transform parent, Vector3 euler, Color color, float lux)
    {
        var go = new GameObject("Moonlight");
        go.transform.SetParent(parent, false);
        // World rotation is used, so the moonlight's direction ignores the parent's rotation.
        go.transform.eulerAngles = euler;
        var hd = go.AddHDLight(HDLightTypeAndShape.Directional);
        hd.SetColor(color);
        hd.SetIntensity(lux, LightUnit.Lux);
        hd.EnableShadows(true);
        return go.GetComponent<Light>();
    }
}
