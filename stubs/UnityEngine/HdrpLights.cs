// Stand-in for HDRP lights (UnityEngine.Rendering.HighDefinition): HDAdditionalLightData, GameObjectExtension.AddHDLight, light enums.
namespace UnityEngine.Rendering.HighDefinition
{
    public enum HDLightTypeAndShape { Point, ConeSpot, Directional }
    public enum LightUnit { Lumen, Candela, Lux, Nits, Ev100 }

    // Sits next to a Light; the values that the Light also has are kept on the Light.
    [RequireComponent(typeof(Light))]
    public class HDAdditionalLightData : MonoBehaviour
    {
        Light m_Light;
        public LightUnit lightUnit = LightUnit.Lumen;
        public float innerSpotPercent;
        public bool affectsVolumetric = true;

        Light legacyLight
        {
            get
            {
                if (m_Light == null) m_Light = GetComponent<Light>();
                return m_Light;
            }
        }

        public float intensity
        {
            get => legacyLight != null ? legacyLight.intensity : 0f;
            set { if (legacyLight != null) legacyLight.intensity = value; }
        }

        public float range
        {
            get => legacyLight != null ? legacyLight.range : 0f;
            set { if (legacyLight != null) legacyLight.range = value; }
        }

        public Color color => legacyLight != null ? legacyLight.color : new Color(1f, 1f, 1f, 1f);

        public bool shadowsEnabled => legacyLight != null && legacyLight.shadows != LightShadows.None;

        public void SetColor(Color color, float colorTemperature = -1f)
        {
            if (legacyLight == null) return;
            if (colorTemperature != -1f) legacyLight.colorTemperature = colorTemperature;
            legacyLight.color = color;
        }

        public void SetIntensity(float intensity, LightUnit unit)
        {
            lightUnit = unit;
            this.intensity = intensity;
        }

        public void SetRange(float range) => this.range = range;

        public void SetSpotAngle(float angle, float innerSpotPercent = 0f)
        {
            this.innerSpotPercent = innerSpotPercent;
            if (legacyLight == null) return;
            legacyLight.spotAngle = angle;
            legacyLight.innerSpotAngle = angle * innerSpotPercent / 100f;
        }

        public void EnableShadows(bool enabled)
        {
            if (legacyLight != null) legacyLight.shadows = enabled ? LightShadows.Soft : LightShadows.None;
        }
    }

    public static class GameObjectExtension
    {
        /// <summary>
        /// Reuses any Light or HDAdditionalLightData already on the object and only maps the shape
        /// to a Light type. HDRP's own AddHDLight also applies its default HD light settings, which
        /// this stub never does.
        /// </summary>
        public static HDAdditionalLightData AddHDLight(this GameObject gameObject, HDLightTypeAndShape lightTypeAndShape)
        {
            var light = gameObject.GetComponent<Light>();
            if (light == null) light = gameObject.AddComponent<Light>();
            light.type = lightTypeAndShape == HDLightTypeAndShape.Directional ? LightType.Directional
                       : lightTypeAndShape == HDLightTypeAndShape.ConeSpot ? LightType.Spot
                       : LightType.Point;
            var hd = gameObject.GetComponent<HDAdditionalLightData>();
            if (hd == null) hd = gameObject.AddComponent<HDAdditionalLightData>();
            return hd;
        }
    }
}
