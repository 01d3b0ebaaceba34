// Stand-in for loaforcsSoundAPI (assembly me.loaforc.soundapi): sound packs whose bool config options switch
// their game-wide clip replacements on or off; only what SoundPackCompat reaches plus the host's way in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BepInEx;
using loaforcsSoundAPI.SoundPacks.Data;
using UnityEngine;

namespace loaforcsSoundAPI.SoundPacks.Data
{
    // One replacement: a game clip (by name) swapped for the pack's clip while the pack's bool option is on.
    public class SoundReplacement
    {
        public string Match;
        public AudioClip Clip;
        public string Condition;
    }

    // A pack folder: each subfolder is a bool config option (on by default), and each .wav file in it replaces
    // the game clip of the same name (without extension) while that option is on.
    public class SoundPack
    {
        public string Name { get; private set; }
        public string PackFolder { get; private set; }
        public List<SoundReplacement> Replacements { get; } = new List<SoundReplacement>();
        private readonly Dictionary<string, object> config = new Dictionary<string, object>();

        public SoundPack(string name, string packFolder)
        {
            Name = name;
            PackFolder = packFolder;
            if (packFolder == null || !Directory.Exists(packFolder)) return;
            foreach (string dir in Directory.GetDirectories(packFolder))
            {
                string option = Path.GetFileName(dir);
                config[option] = true;
                foreach (string file in Directory.GetFiles(dir, "*.wav"))
                {
                    AudioClip clip = Wav.Load(file);
                    if (clip != null) Replacements.Add(new SoundReplacement { Match = clip.name, Clip = clip, Condition = option });
                }
            }
        }

        public void SetConfigValue(string id, object value) => config[id] = value;

        // How the pack reads its options (SoundPackCompat postfixes this).
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool TryGetConfigValue(string id, out object returnValue) => config.TryGetValue(id, out returnValue);

        internal bool IsActive(SoundReplacement r)
        {
            if (string.IsNullOrEmpty(r.Condition)) return true;
            return TryGetConfigValue(r.Condition, out object v) && v is bool on && on;
        }
    }
}

namespace loaforcsSoundAPI
{
    // The mod's running part, started by BepInEx from the plugins folder: at Awake it registers every pack under
    // BepInEx/plugins (a folder holding a sound_pack.json, named by its "name"), and on every frame it swaps the
    // clips of all live AudioSources for the active replacements of the registered packs.
    [BepInPlugin("me.loaforc.soundapi", "loaforcsSoundAPI", "2.0.0")]
    public class SoundAPI : BaseUnityPlugin
    {
        public static readonly List<SoundPack> SoundPacks = new List<SoundPack>();

        public static void RegisterSoundPack(SoundPack pack)
        {
            if (pack != null && !SoundPacks.Contains(pack)) SoundPacks.Add(pack);
        }

        // One game-wide pass; returns how many sources got a new clip.
        public static int ReplaceAll()
        {
            var active = new Dictionary<string, AudioClip>();
            foreach (var pack in SoundPacks)
                foreach (var r in pack.Replacements)
                    if (r.Clip != null && !active.ContainsKey(r.Match) && pack.IsActive(r)) active[r.Match] = r.Clip;
            if (active.Count == 0) return 0;
            int n = 0;
            foreach (var src in FindObjectsOfType<AudioSource>())
            {
                AudioClip c = src.clip;
                if (c != null && active.TryGetValue(c.name, out AudioClip rep) && c != rep)
                {
                    src.clip = rep;
                    n++;
                    if (reported.Add(c.name)) log?.LogInfo("Replaced " + c.name + " on " + src.name);
                }
            }
            return n;
        }

        private static readonly HashSet<string> reported = new HashSet<string>();
        private static BepInEx.Logging.ManualLogSource log;

        private void Awake()
        {
            log = Logger;
            if (!Directory.Exists(Paths.PluginPath)) return;
            foreach (string json in Directory.GetFiles(Paths.PluginPath, "sound_pack.json", SearchOption.AllDirectories))
            {
                Match m = Regex.Match(File.ReadAllText(json), "\"name\"\\s*:\\s*\"([^\"]*)\"");
                if (!m.Success) continue;
                var pack = new SoundPack(m.Groups[1].Value, Path.GetDirectoryName(json));
                RegisterSoundPack(pack);
                Logger.LogInfo($"Registered sound pack {pack.Name} ({pack.Replacements.Count} replacement(s))");
            }
        }

        private void Update() => ReplaceAll();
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
