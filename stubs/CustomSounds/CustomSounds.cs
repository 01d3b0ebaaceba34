// Stand-in for the CustomSounds mod: it finds every "CustomSounds" folder under its root and swaps each live
// AudioSource's clip for the .wav file of the same name; only what SoundPackCompat reaches plus the host's way in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CustomSounds
{
    // The mod's plug-in object. The host adds it to a GameObject and sets RootPath (e.g. BepInEx/plugins);
    // sounds are loaded at Start (after every plug-in's Awake) and the replacement runs on every frame.
    public class Plugin : MonoBehaviour
    {
        public static Plugin Instance;
        public string RootPath;
        public readonly Dictionary<string, AudioClip> Replacements = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> LoadedPacks = new List<string>();

        private void Awake() => Instance = this;
        private void Start() => Reload();
        private void Update() => ReplaceAll();

        public void Reload()
        {
            Replacements.Clear();
            LoadedPacks.Clear();
            if (!string.IsNullOrEmpty(RootPath) && Directory.Exists(RootPath)) ProcessDirectory(RootPath);
        }

        // Walks the tree; a folder named CustomSounds is a pack's sound folder (the pack = its parent folder).
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ProcessDirectory(string directoryPath)
        {
            foreach (string dir in Directory.GetDirectories(directoryPath))
            {
                if (string.Equals(Path.GetFileName(dir), "CustomSounds", StringComparison.OrdinalIgnoreCase))
                    ProcessSoundFiles(dir, Path.GetFileName(directoryPath));
                else ProcessDirectory(dir);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ProcessSoundFiles(string directoryPath, string packName)
        {
            int n = 0;
            foreach (string file in Directory.GetFiles(directoryPath, "*.wav", SearchOption.AllDirectories))
            {
                AudioClip clip = Wav.Load(file);
                if (clip == null) continue;
                Replacements[clip.name] = clip;
                n++;
            }
            if (n > 0) LoadedPacks.Add(packName);
        }

        // One game-wide pass; returns how many sources got a new clip.
        public int ReplaceAll()
        {
            if (Replacements.Count == 0) return 0;
            int n = 0;
            foreach (var src in FindObjectsOfType<AudioSource>())
            {
                AudioClip c = src.clip;
                if (c != null && Replacements.TryGetValue(c.name, out AudioClip rep) && c != rep) { src.clip = rep; n++; }
            }
            return n;
        }
    }

    // Reads a PCM (8/16/24/32-bit) or 32-bit float WAV file into an AudioClip named after the file.
    internal static class Wav
    {
        internal static AudioClip Load(string path)
        {
            try
            {
                byte[] b = File.ReadAllBytes(path);
                if (b.Length < 12 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F') return null;
                int fmt = 0, channels = 0, rate = 0, bits = 0, pos = 12;
                while (pos + 8 <= b.Length)
                {
                    string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
                    int size = BitConverter.ToInt32(b, pos + 4);
                    int body = pos + 8;
                    if (id == "fmt ")
                    {
                        fmt = BitConverter.ToInt16(b, body); channels = BitConverter.ToInt16(b, body + 2);
                        rate = BitConverter.ToInt32(b, body + 4); bits = BitConverter.ToInt16(b, body + 14);
                        if (fmt == -2 && size >= 26) fmt = BitConverter.ToInt16(b, body + 24); // extensible
                    }
                    else if (id == "data" && channels > 0 && bits > 0)
                    {
                        int bytes = bits / 8, count = Math.Min(size, b.Length - body) / bytes;
                        var data = new float[count - count % channels];
                        for (int i = 0; i < data.Length; i++)
                        {
                            int o = body + i * bytes;
                            data[i] = fmt == 3 && bits == 32 ? BitConverter.ToSingle(b, o)
                                : bits == 8 ? (b[o] - 128) / 128f
                                : bits == 16 ? BitConverter.ToInt16(b, o) / 32768f
                                : bits == 24 ? ((b[o] | b[o + 1] << 8 | (sbyte)b[o + 2] << 16)) / 8388608f
                                : BitConverter.ToInt32(b, o) / 2147483648f;
                        }
                        var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), data.Length / channels, channels, rate, false);
                        clip.SetData(data, 0);
                        return clip;
                    }
                    pos = body + size + (size & 1);
                }
            }
            catch (Exception) { }
            return null;
        }
    }
}
