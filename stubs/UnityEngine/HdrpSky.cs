// Stand-in for the HDRP volume components the plug-in adds (UnityEngine.Rendering.HighDefinition): VisualEnvironment, GradientSky, Fog.
using UnityEngine.Rendering;

namespace UnityEngine.Rendering.HighDefinition
{
    public enum SkyType { HDRI = 1, Procedural = 2, Gradient = 3, PhysicallyBased = 4 }
    public enum SkyAmbientMode { Static, Dynamic }

    public class SkyAmbientModeParameter : VolumeParameter<SkyAmbientMode>
    {
        public SkyAmbientModeParameter(SkyAmbientMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class VisualEnvironment : VolumeComponent
    {
        public IntParameter skyType = new IntParameter(0);
        public SkyAmbientModeParameter skyAmbientMode = new SkyAmbientModeParameter(SkyAmbientMode.Static);
    }

    public abstract class SkySettings : VolumeComponent { }

    public class GradientSky : SkySettings
    {
        public ColorParameter top = new ColorParameter(new Color(0f, 0f, 1f, 1f), true, false, true);
        public ColorParameter middle = new ColorParameter(new Color(0.3f, 0.7f, 1f, 1f), true, false, true);
        public ColorParameter bottom = new ColorParameter(new Color(1f, 1f, 1f, 1f), true, false, true);
        public FloatParameter gradientDiffusion = new FloatParameter(1f);
    }

    public class Fog : VolumeComponent
    {
        public BoolParameter enabled = new BoolParameter(false);
        public MinFloatParameter meanFreePath = new MinFloatParameter(400f, 1f);
        public ColorParameter albedo = new ColorParameter(new Color(1f, 1f, 1f, 1f));
    }
}
