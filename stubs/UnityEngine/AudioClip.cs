// Stand-in for UnityEngine.AudioClip (AudioModule): holds its float samples (interleaved) for real.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);

        float[] data = new float[0];
        int frames, channelCount, rate;
        bool readable = true;   // false for clips loaded streamed or compressed: GetData/SetData refuse them

        AudioClip() { }

        public int samples => frames;
        public int channels => channelCount;
        public int frequency => rate;
        public float length => rate > 0 ? (float)frames / rate : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => Create(name, lengthSamples, channels, frequency, stream, null, null);

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
            => Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);

        // With a reader callback the clip's samples are asked for at creation, in blocks of up to 4096 frames.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream,
            PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0.");
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0.");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0.");
            var c = new AudioClip { name = name, frames = lengthSamples, channelCount = channels, rate = frequency,
                                    data = new float[(long)lengthSamples * channels] };
            // The stream argument is ignored: a reader callback always fills the whole clip here
            // at creation, whereas Unity calls a streamed clip's callback for data while the clip
            // plays.
            if (pcmreadercallback != null)
            {
                pcmsetpositioncallback?.Invoke(0);
                for (int f = 0; f < lengthSamples; f += 4096)
                {
                    var block = new float[Math.Min(4096, lengthSamples - f) * channels];
                    pcmreadercallback(block);
                    Array.Copy(block, 0, c.data, (long)f * channels, block.Length);
                }
            }
            return c;
        }

        internal static AudioClip StubFromSamples(string name, float[] interleaved, int channels, int frequency, bool readable)
            => new AudioClip { name = name, data = interleaved, frames = interleaved.Length / channels,
                               channelCount = channels, rate = frequency, readable = readable };

        // Reads data.Length floats from frame offsetSamples on, wrapping round to the clip's start.
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (!Usable(offsetSamples, "GetData")) return false;
            long start = (long)offsetSamples * channelCount, n = this.data.Length;
            for (int i = 0; i < data.Length; i++) data[i] = this.data[(start + i) % n];
            return true;
        }

        // Writes data.Length floats from frame offsetSamples on, wrapping round to the clip's start.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (!Usable(offsetSamples, "SetData")) return false;
            long start = (long)offsetSamples * channelCount, n = this.data.Length;
            for (int i = 0; i < data.Length; i++) this.data[(start + i) % n] = data[i];
            return true;
        }

        bool Usable(int offsetSamples, string what)
        {
            if (!readable) { Debug.LogError($"AudioClip.{what} failed; AudioClip {name} contains no data (streamed or compressed)."); return false; }
            if (offsetSamples < 0 || offsetSamples >= Math.Max(frames, 1)) { Debug.LogError($"AudioClip.{what} failed; offsetSamples out of range."); return false; }
            return data.Length > 0;
        }
    }
}
