// Stand-in for Unity's audio file decoding (FMOD): WAV (PCM 8/16/24/32-bit, IEEE float 32/64, any channels)
// decoded here, OGG Vorbis through NVorbis, MP3 through NLayer; the result becomes an AudioClip.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace UnityEngine
{
    internal static class AudioDecode
    {
        internal static AudioClip Decode(byte[] bytes, AudioType type, string name, bool readable, out string error)
        {
            if (type == AudioType.UNKNOWN) type = Sniff(bytes);
            float[] data; int channels, rate;
            try
            {
                switch (type)
                {
                    case AudioType.WAV: error = Wav(bytes, out data, out channels, out rate); break;
                    case AudioType.OGGVORBIS: error = Ogg(bytes, out data, out channels, out rate); break;
                    case AudioType.MPEG: error = Mp3(bytes, out data, out channels, out rate); break;
                    // Only WAV, Ogg Vorbis and MP3 decode here; other types Unity can load, such
                    // as AIFF, give a null clip and this error string.
                    default: error = "Audio type " + type + " is not supported"; return null;
                }
            }
            catch (Exception e) { error = "Failed to decode audio data: " + e.Message; return null; }
            if (error != null) return null;
            if (channels <= 0 || rate <= 0 || data.Length < channels) { error = "Failed to decode audio data: no samples"; return null; }
            if (data.Length % channels != 0) Array.Resize(ref data, data.Length - data.Length % channels);
            return AudioClip.StubFromSamples(name, data, channels, rate, readable);
        }

        static AudioType Sniff(byte[] b)
        {
            string head = b.Length >= 4 ? Encoding.ASCII.GetString(b, 0, 4) : "";
            if (head == "RIFF") return AudioType.WAV;
            if (head == "OggS") return AudioType.OGGVORBIS;
            if (head.StartsWith("ID3") || (b.Length >= 2 && b[0] == 0xFF && (b[1] & 0xE0) == 0xE0)) return AudioType.MPEG;
            return AudioType.UNKNOWN;
        }

        static string Wav(byte[] b, out float[] data, out int channels, out int rate)
        {
            data = null; channels = rate = 0;
            if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
                return "Failed to decode audio data: not a RIFF/WAVE file";
            int format = -1, bits = 0, align = 0; long dataOff = -1, dataLen = 0;
            long p = 12;
            while (p + 8 <= b.Length)
            {
                string id = Encoding.ASCII.GetString(b, (int)p, 4);
                long size = BinaryPrimitives.ReadUInt32LittleEndian(new ReadOnlySpan<byte>(b, (int)p + 4, 4));
                long body = p + 8;
                if (id == "fmt " && body + 16 <= b.Length)
                {
                    var f = new ReadOnlySpan<byte>(b, (int)body, (int)Math.Min(size, b.Length - body));
                    format = BinaryPrimitives.ReadUInt16LittleEndian(f);
                    channels = BinaryPrimitives.ReadUInt16LittleEndian(f.Slice(2));
                    rate = BinaryPrimitives.ReadInt32LittleEndian(f.Slice(4));
                    align = BinaryPrimitives.ReadUInt16LittleEndian(f.Slice(12));
                    bits = BinaryPrimitives.ReadUInt16LittleEndian(f.Slice(14));
                    if (format == 0xFFFE && f.Length >= 26) format = BinaryPrimitives.ReadUInt16LittleEndian(f.Slice(24));
                }
                else if (id == "data" && dataOff < 0) { dataOff = body; dataLen = Math.Min(size, b.Length - body); }
                p = body + size + (size & 1);
            }
            if (format < 0 || dataOff < 0) return "Failed to decode audio data: WAV without fmt or data chunk";
            bool pcm = format == 1, flt = format == 3;
            if (!(pcm && (bits == 8 || bits == 16 || bits == 24 || bits == 32)) && !(flt && (bits == 32 || bits == 64)))
                return $"Failed to decode audio data: WAV format {format} with {bits} bits is not supported";
            if (channels <= 0 || rate <= 0) return "Failed to decode audio data: bad WAV header";
            int bps = bits / 8, frame = Math.Max(align, channels * bps);
            long frames = dataLen / frame;
            data = new float[frames * channels];
            long k = 0;
            for (long fr = 0; fr < frames; fr++)
                for (int c = 0; c < channels; c++)
                {
                    var s = new ReadOnlySpan<byte>(b, (int)(dataOff + fr * frame + c * bps), bps);
                    data[k++] = flt ? (bits == 32 ? BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(s))
                                                   : (float)BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(s)))
                        : bits == 8 ? (s[0] - 128) / 128f
                        : bits == 16 ? BinaryPrimitives.ReadInt16LittleEndian(s) / 32768f
                        : bits == 24 ? (s[0] | s[1] << 8 | (sbyte)s[2] << 16) / 8388608f
                        : BinaryPrimitives.ReadInt32LittleEndian(s) / 2147483648f;
                }
            return null;
        }

        static string Ogg(byte[] b, out float[] data, out int channels, out int rate)
        {
            using (var r = new NVorbis.VorbisReader(new MemoryStream(b), true))
            {
                channels = r.Channels; rate = r.SampleRate;
                data = ReadAll((buf, n) => r.ReadSamples(buf, 0, n), channels);
            }
            return null;
        }

        static string Mp3(byte[] b, out float[] data, out int channels, out int rate)
        {
            using (var m = new NLayer.MpegFile(new MemoryStream(b)))
            {
                channels = m.Channels; rate = m.SampleRate;
                data = ReadAll((buf, n) => m.ReadSamples(buf, 0, n), channels);
            }
            return null;
        }

        static float[] ReadAll(Func<float[], int, int> read, int channels)
        {
            var buf = new float[4096 * Math.Max(channels, 1)];
            var all = new float[buf.Length * 4];
            int len = 0, n;
            while ((n = read(buf, buf.Length)) > 0)
            {
                if (len + n > all.Length) Array.Resize(ref all, Math.Max(all.Length * 2, len + n));
                Array.Copy(buf, 0, all, len, n);
                len += n;
            }
            Array.Resize(ref all, len);
            return all;
        }
    }
}
