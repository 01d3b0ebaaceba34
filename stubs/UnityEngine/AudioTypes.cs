// Stand-in for the small UnityEngine audio types (AudioModule): AudioRolloffMode, AudioType, AudioListener,
// and UnityEngine.Audio's AudioMixer / AudioMixerGroup (plain holders; nothing is mixed).
namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public enum AudioType
    {
        UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21,
        XMA = 22, VAG = 23, AUDIOQUEUE = 24
    }

    public class AudioListener : Behaviour
    {
        public static float volume = 1f;
        public static bool pause;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object { }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer;
    }
}
