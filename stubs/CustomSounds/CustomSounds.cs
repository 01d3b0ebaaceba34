// Stand-in for the CustomSounds mod: it finds every "CustomSounds" folder under its root and swaps each live
// AudioSource's clip for the .wav file of the same name; only what SoundPackCompat reaches plus the host's way in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace CustomSounds
{
    // The mod's plug-in object, started by BepInEx from the plugins folder; RootPath is BepInEx/plugins (a host may
    // set another after Awake). Sounds are loaded at Start (after every plug-in's Awake) and the replacement runs on
    // every frame.
    [BepInPlugin("CustomSounds", "Custom Sounds", "2.3.2")]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance;
        public string RootPath;
        public readonly Dictionary<string, AudioClip> Replacements = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> LoadedPacks = new List<string>();
        private readonly HashSet<string> reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private void Awake() { Instance = this; RootPath = Paths.PluginPath; }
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
            if (n > 0) { LoadedPacks.Add(packName); Logger.LogInfo($"Loaded {n} sound(s) from {packName}"); }
        }

        // One game-wide pass; returns how many sources got a new clip.
        public int ReplaceAll()
        {
            if (Replacements.Count == 0) return 0;
            int n = 0;
            foreach (var src in FindObjectsOfType<AudioSource>())
            {
                AudioClip c = src.clip;
                if (c != null && Replacements.TryGetValue(c.name, out AudioClip rep) && c != rep)
                {
                    src.clip = rep;
                    n++;
                    if (reported.Add(c.name)) Logger.LogInfo("Replaced " + c.name + " on " + src.name);
                }
            }
            return n;
        }
    }

    // The engine loads the file (a local URL), as a mod does; the clip is named after the file.
    internal static class Wav
    {
        internal static AudioClip Load(string path)
        {
            var req = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.WAV);
            req.SendWebRequest();
            return req.result == UnityEngine.Networking.UnityWebRequest.Result.Success ? UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(req) : null;
        }
    }
}
