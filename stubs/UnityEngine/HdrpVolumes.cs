// Stand-in for UnityEngine.Rendering volumes (Core RP library): Volume, VolumeProfile, VolumeComponent and parameters.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public float blendDistance;
        public VolumeProfile sharedProfile;
        VolumeProfile m_Profile;

        // Unity hands out a per-volume copy here; the stand-in keeps one profile and copies nothing.
        public VolumeProfile profile
        {
            get => m_Profile ?? sharedProfile;
            set => m_Profile = value;
        }
        public bool HasInstantiatedProfile() => m_Profile != null;
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (Has<T>()) throw new InvalidOperationException("Component already exists in the volume");
            var c = ScriptableObject.CreateInstance<T>();
            c.SetAllOverridesTo(overrides);
            components.Add(c);
            return c;
        }

        public void Remove<T>() where T : VolumeComponent
        {
            // Removes every component whose exact type is T, whereas the Core RP version removes
            // only the first match. Add refuses duplicates, so the two differ only after direct
            // edits to the components list.
            components.RemoveAll(c => c is T && c.GetType() == typeof(T));
        }

        public bool Has<T>() where T : VolumeComponent
        {
            foreach (var c in components) if (c != null && c.GetType() == typeof(T)) return true;
            return false;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (var c in components)
                if (c != null && c.GetType() == typeof(T)) { component = (T)c; return true; }
            component = null;
            return false;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
        ReadOnlyCollection<VolumeParameter> m_Parameters;

        public ReadOnlyCollection<VolumeParameter> parameters
        {
            get
            {
                // Fields are read by reflection on first access and then cached. Parameters held
                // inside nested class fields are not searched here, unlike Core RP, which also
                // gathers parameters from those fields.
                if (m_Parameters == null)
                {
                    var list = new List<VolumeParameter>();
                    foreach (var f in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        if (typeof(VolumeParameter).IsAssignableFrom(f.FieldType) && f.GetValue(this) is VolumeParameter p)
                            list.Add(p);
                    m_Parameters = list.AsReadOnly();
                }
                return m_Parameters;
            }
        }

        public void SetAllOverridesTo(bool state)
        {
            foreach (var p in parameters) p.overrideState = state;
        }
    }

    public abstract class VolumeParameter
    {
        public bool overrideState;
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter() { }
        public VolumeParameter(T value, bool overrideState = false)
        {
            m_Value = value;
            this.overrideState = overrideState;
        }

        public virtual T value
        {
            get => m_Value;
            set => m_Value = value;
        }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }

        public override string ToString() => $"{value} ({(overrideState ? "override" : "default")})";
    }

    public class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class IntParameter : VolumeParameter<int>
    {
        public IntParameter(int value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class MinFloatParameter : FloatParameter
    {
        public float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override float value
        {
            get => m_Value;
            set => m_Value = Math.Max(value, min);
        }
    }

    public class ColorParameter : VolumeParameter<Color>
    {
        public bool hdr;
        public bool showAlpha = true;
        public bool showEyeDropper = true;
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
        public ColorParameter(Color value, bool hdr, bool showAlpha, bool showEyeDropper, bool overrideState = false)
            : base(value, overrideState) { this.hdr = hdr; this.showAlpha = showAlpha; this.showEyeDropper = showEyeDropper; }
    }
}
