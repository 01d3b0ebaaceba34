using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.Networking;
using Random = UnityEngine.Random;

namespace LethalFazbear
{
    internal static class FnafAudio
    {
        /// <summary>
        /// Only slots that got at least one clip get an entry, and each entry's list is never
        /// empty.
        /// </summary>
        static readonly Dictionary<string, List<AudioClip>> clips = new();

        /// <summary>
        /// Every slot loaded, in this order. A slot with no paths can still be filled from custom
        /// files, sound packs or bundled files.
        /// </summary>
        static readonly Dictionary<string, string[]> wanted = new()
        {
            // The facility's own jumpscare screams: the voice of whoever grabbed you, long and theatrical
            { "scream",        new[] { "sound/ffp/xscream.wav", "sound/fnaf/xscreamcut.wav" } },
            { "scream_golden", new[] { "sound/ffp/xscream2.wav", "sound/fnaf/xscream2cut.wav" } },

            // Freddy's house
            { "musicbox",      new[] { "sound/ffp/music box.wav", "sound/legitfreddy/music box.wav", "sound/ffp/musicbox.wav" } },
            { "laugh",         new[] { "sound/cl3nr/fnaf1/laugh1.wav", "sound/cl3nr/fnaf1/laugh2.wav", "sound/cl3nr/fnaf1/laugh3.wav" } },
            { "pots",          new[] { "sound/legitfreddy/oven.wav", "sound/ffp/oven-dra_1_gen-hdf18119.wav", "sound/ffp/oven-dra_2_gen-hdf18120.wav", "sound/ffp/oven-drawe_gen-hdf18122.wav" } },
            { "static",        new[] { "sound/legitfreddy/static.wav", "sound/ffp/tv_noise.wav" } },
            { "garble",        new[] { "sound/legitfreddy/garble1.wav", "sound/legitfreddy/garble2.wav", "sound/legitfreddy/garble3.wav" } },
            { "robotvoice",    new[] { "sound/legitfreddy/robotvoice.wav" } },
            { "foxyrun",       new[] { "sound/ffp/run.wav", "sound/legitfreddy/run.wav" } },
            { "foxysong",      new[] { "sound/ffp/pirate song2.wav", "sound/legitfreddy/pirate song2.wav" } },
            { "knock",         new[] { "sound/ffp/knock2.wav", "sound/fnaf/knock.wav" } },
            { "step",          new[] { "sound/fnaf2/2footstep1.mp3", "sound/fnaf2/2footstep2.mp3", "sound/fnaf2/2footstep3.mp3", "sound/fnaf2/2footstep4.mp3",
                                       "sound/2footstep1.mp3", "sound/2footstep2.mp3", "sound/2footstep3.mp3", "sound/2footstep4.mp3" } },
            { "run",           new[] { "sound/fnaf2/2footstep1.mp3", "sound/fnaf2/2footstep2.mp3", "sound/fnaf2/2footstep3.mp3", "sound/fnaf2/2footstep4.mp3" } },
            { "servo",         new[] { "sound/fnaf/twitchf1.wav", "sound/fnaf/twitchf2.wav", "sound/fnaf/twitchf3.wav", "sound/fnaf/twitchf4.wav",
                                       "sound/fnaf/twitchf5.wav", "sound/fnaf/twitchf6.wav" } },
            { "deepsteps",     new[] { "sound/legitfreddy/deep steps.wav", "sound/fnaf/freddymove.wav" } },
            { "ambience",      new[] { "sound/ffp/ambience2.wav", "sound/legitfreddy/ambience.wav" } },
            { "buzz",          new[] { "sound/ffp/buzzlight.wav" } },
            { "whisper",       new[] { "sound/legitfreddy/whispering2.wav", "sound/ffp/whispering2.wav" } },
            { "poweroff",      new[] { "sound/ffp/poweroff.wav" } },
            { "circus",        new[] { "sound/ffp/circus.wav", "sound/legitfreddy/circus.wav" } },
            { "kids",          new[] { "sound/ffp/laugh_giggle_girl_1.wav", "sound/ffp/laugh_giggle_girl_1d.wav", "sound/ffp/laugh_giggle_girl_2d.wav", "sound/ffp/laugh_giggle_girl_8d.wav" } },
            { "phone",         new[] { "sound/ffp/telephoneguy.mp3" } },
            { "curtain",       new[] { "sound/fnaf/foxyslide.wav" } },
            { "chime",         new[] { "sound/five nights at freddy's sounds/five_nights_at_freddys_freddys_chime.wav",
                                       "sound/five nights at freddy's sounds/five_nights_at_freddys_survival_bell.wav" } },
            { "windowscare",   new[] { "sound/legitfreddy/windowscare.wav", "sound/legitfreddy/windowscare2.wav" } },
            { "clang",         new string[] { } },
            { "shutdown",      new string[] { } },
            { "boot",          new string[] { } },
            { "scream_extra",  new string[] { } }, // the extra character's jumpscare; falls back to "scream" when not given
            { "danger",        new[] { "sound/fnaf3/danger2b.wav" } },
            { "vent",          new[] { "sound/fnaf3/vent_louder2.wav" } },
            { "fright_ambience", new[] { "sound/fnaf3/desolate_underworld2.wav" } },
            { "fan",           new[] { "sound/legitfreddy/buzz_fan_florescent2.wav", "sound/LegitFreddy/Buzz_Fan_Florescent2.wav" } },
            { "fan_fright",    new[] { "sound/fnaf3/tablefan.wav" } },
            { "echo",          new[] { "sound/fnaf3/echo1.wav", "sound/fnaf3/echo4b.wav", "sound/ffp/echo1.wav", "sound/ffp/echo3b.wav", "sound/ffp/echo4b.wav" } },
            { "partyfavor",    new[] { "sound/fnaf3/partyfavorraspypart_ac01__3.wav" } },
            { "alarm",         new[] { "sound/fnaf3/alarm.wav" } },
            { "elevator_music",new string[] { } },
        };

        // FNAF packs installed as their own mods. For each sound slot: the files to try, in
        // order. Matched by basename (case-insensitive) against every file in the pack folder.
        private sealed class Pack
        {
            public string name;          // friendly name for the log
            public string folderPattern; // wildcard matching the pack's registry folder name
            public string dir;           // absolute path once found
            public bool searched;
            public Dictionary<string, string[]> files;
        }

        /// <summary>
        /// Array order is priority: PackFiles takes the first installed pack that has a file for
        /// the slot.
        /// </summary>
        static readonly Pack[] packs = new[]
        {
            new Pack
            {
                name = "FnafSoundsOverhaul",
                folderPattern = "*FnafSoundsOverhaul*",
                files = new()
                {
                    { "scream",        new[] { "Audio_Office03_JumpScare.wav" } },
                    { "scream_golden", new[] { "Roar.wav" } },
                    { "scream_extra",  new[] { "Shriek1.wav" } },
                    { "laugh",         new[] { "Laugh1.wav" } },
                    { "musicbox",      new[] { "JackInTheBoxTheme.wav" } },
                    { "step",          new[] { "Footstep1.wav", "Footstep2.wav", "Footstep3.wav", "Footstep4.wav" } },
                    { "run",           new[] { "JesterStomp1.wav", "JesterStomp2.wav", "JesterStomp3.wav" } },
                    { "deepsteps",     new[] { "JesterStomp1.wav", "JesterStomp2.wav", "JesterStomp3.wav" } },
                    { "phone",         new[] { "IntroCompanySpeech.wav" } },
                    { "static",        new[] { "KillPlayer_0.wav" } },
                    { "whisper",       new[] { "Breathing.wav" } },
                    { "ambience",      new[] { "Night.wav" } },
                    { "vent",          new[] { "VentCrawl1.wav" } },
                    { "chime",         new[] { "ReachedQuotaSFX.wav" } },
                    { "garble",        new[] { "monsterNoise.wav", "monsterNoise2.wav", "monsterNoiseB.wav" } },
                    { "robotvoice",    new[] { "StrangeNoise1.wav", "StrangeNoise2.wav", "StrangeNoise3.wav", "StrangeNoise4.wav" } },
                },
            },
            new Pack
            {
                name = "FNAF Sounds and Music",
                folderPattern = "*FNAF_Sounds_and_Music*",
                files = new()
                {
                    { "vent",              new[] { "VentCrawl1.mp3" } },
                    { "chime",             new[] { "ReachedQuotaSFX.wav" } },
                    { "fright_ambience",   new[] { "EclipseAmbience.ogg" } },
                    { "elevator_music",    new[] { "ElevatorJingle.mp3" } },
                },
            },
        };

        public static readonly Dictionary<string, string> Blueprint = new()
        {
            { "scream",        "Jumpscare scream (Freddy, Bonnie, Chica, Foxy) when they catch you" },
            { "scream_golden", "Yellow Bear's jumpscare scream" },
            { "musicbox",      "Freddy's music box (Toreador March), quiet on stage and loud before his rush. Loops" },
            { "laugh",         "Freddy's laugh when he starts moving again after being watched" },
            { "deepsteps",     "Heavy footsteps played together with Freddy's laugh" },
            { "poweroff",      "The power going out, right before Freddy's music box" },
            { "garble",        "Animatronic garble when one spots you and starts chasing" },
            { "robotvoice",    "Alternate 'spotted you' voice (picked 30% of the time)" },
            { "step",          "Animatronic footstep while walking (variants are picked at random)" },
            { "run",           "Animatronic footstep while running/sprinting" },
            { "servo",         "Servo whirr when an idle animatronic twitches its head" },
            { "pots",          "Chica rummaging in the kitchen, as one looping clip (optional)" },
            { "clang",         "Single pot/pan clangs Chica bangs in the kitchen when there's no 'pots' loop" },
            { "foxyrun",       "Foxy bolting out of Pirate Cove" },
            { "foxysong",      "Foxy humming in Pirate Cove while he's peeking out. Loops" },
            { "knock",         "Foxy banging on a door" },
            { "curtain",       "Pirate Cove curtain moving" },
            { "static",        "Static: Yellow Bear vanishing, and the game-over static after a jumpscare" },
            { "whisper",       "Yellow Bear sitting behind you (eerie loop while he's there)" },
            { "shutdown",      "An animatronic powering down after you hit it" },
            { "boot",          "An animatronic rebooting after being knocked offline" },
            { "ambience",      "Pizzeria background ambience. Loops" },
            { "buzz",          "Buzzing hallway lights. Loops" },
            { "kids",          "Children giggling somewhere in the building (random)" },
            { "circus",        "Circus tune from the stage (rare, random)" },
            { "phone",         "Phone call heard in the office 25 s after landing" },
            { "chime",         "6 AM chime when the night ends" },
            { "windowscare",   "Spare scare sting (currently unused)" },
            { "scream_extra",  "Jumpscare scream of the extra character in the facility (uses 'scream' if empty)" },
            { "danger",        "Sting when the extra character spots you and starts chasing" },
            { "vent",          "Something crawling through the vents (played where it goes in and where it comes out)" },
            { "fright_ambience", "Fazbear's Fright background ambience (the facility). Loops" },
            { "fan",           "Desk fan humming in the pizzeria office (FNAF 1). Loops" },
            { "fan_fright",    "Desk fan in the Fazbear's Fright office (FNAF 3). Loops" },
            { "echo",          "Distant echoes heard around Fazbear's Fright (random)" },
            { "partyfavor",    "Raspy party-favor horn somewhere in Fazbear's Fright (random)" },
            { "alarm",         "Alarm when the power goes out in Fazbear's Fright (breaker off)" },
            { "elevator_music","Music in Fazbear's Fright's elevator while it moves" },
        };

        // Built-in game sounds used when nothing else claims a slot - lighter than the
        // FNAF files, so the game sounds like the game.
        static readonly Dictionary<string, string[]> lethal = new()
        {
            { "musicbox",    new[] { "JackInTheBoxTheme" } },
            { "step",        new[] { "JesterStomp1", "JesterStomp2", "JesterStomp3" } },
            { "run",         new[] { "JesterStomp1", "JesterStomp2", "JesterStomp3" } },
            { "deepsteps",   new[] { "RadMechStomp1", "RadMechStomp2", "RadMechStomp3", "RadMechStomp4" } },
            { "servo",       new[] { "NutcrackerTurn" } },
            { "knock",       new[] { "HitMetal", "ExtensionLadderMetalSlam" } },
            { "clang",       new[] { "DropMetalObject1", "DropMetalObject2", "DropMetalObject3", "DropMetalObject4",
                                     "DropThinMetal", "MetalClank1" } },
            { "vent",        new[] { "VentOpen1" } },
            { "whisper",     new[] { "Breathing" } },
            { "fright_ambience", new[] { "DangerousMoodAmbience" } },
            { "fan",         new[] { "ceilingFan" } },
            { "fan_fright",  new[] { "ceilingFan" } },
            { "buzz",        new[] { "UVLightHum" } },
            { "alarm",       new[] { "FireAlarm" } },
            { "echo",        new[] { "v50MetalCreak1", "v50MetalCreak2", "v50MetalCreak3",
                                     "LoudCreak1", "LoudCreak2", "LoudCreak3", "MineshaftSteelCreak1" } },
            { "static",      new[] { "WalkieTalkieCutOut" } },
            // character sounds: used when "Use FNAF sounds" is off. A creature's scream in
            // their place when one wasn't named (it is what the game itself plays on an
            // indoor jester's catch) so a faceless scream never plays
            { "scream",      new[] { "LeapScreamV2" } },
            { "scream_golden", new[] { "PumaScreamingB" } },
            { "scream_extra", new[] { "LongRoar1" } },
            { "laugh",       new[] { "Laugh1", "MaskLaugh1" } },
            { "kids",        new[] { "Laugh2", "SnowmanLaugh2", "laugh" } },
            { "garble",      new[] { "ShortRoar1", "PumaGrowl1" } },
            { "danger",      new[] { "PumaGrowl1" } },
        };

        public static AudioClip Lethal(params string[] names)
        {
            // The index is rebuilt on the first call, or when it is over 10 s old and none of the
            // requested names is in it. A clip the game loads later therefore shows up on the next
            // miss at least 10 s after the last rebuild. Hits never trigger a rebuild.
            if (lcClips == null || (Time.realtimeSinceStartup - lcIndexedAt > 10f && !System.Array.Exists(names, n => lcClips.ContainsKey(n))))
            {
                // This index holds live sound clips, so it is rebuilt rarely: a full
                // FindObjectsOfTypeAll on every request, on the game's one main thread, was a
                // frame spike
                lcIndexedAt = Time.realtimeSinceStartup;
                lcClips = new Dictionary<string, AudioClip>();
                foreach (AudioClip c in Resources.FindObjectsOfTypeAll<AudioClip>())
                    if (c != null && !lcClips.ContainsKey(c.name)) lcClips[c.name] = c;
            }
            var found = new List<AudioClip>();
            foreach (string n in names)
                if (lcClips.TryGetValue(n, out AudioClip c) && c != null) found.Add(c);
            // Random.Range with ints excludes the upper bound; null when none of the names is indexed.
            return found.Count > 0 ? found[Random.Range(0, found.Count)] : null;
        }

        static Dictionary<string, AudioClip> lcClips;
        /// <summary>
        /// Starts far in the past so the age test can never hold back a rebuild on the first
        /// requests.
        /// </summary>
        static float lcIndexedAt = -999f;

        /// <summary>
        /// Slots filled by a custom, pack or FNAF file. Get lets these beat the game's built-in
        /// clips.
        /// </summary>
        static readonly HashSet<string> realSound = new();

        /// <summary>
        /// Counts every clip added across all tiers and slots; it is used in the summary log.
        /// </summary>
        public static int Loaded { get; private set; }

        // A slot may only contain its own sound: "step" and "step_music" share a prefix but
        // are different files with different settings, and "ambience" catches any file whose
        // name merely contains the word. Anything left over is the file's variant number
        // (fnafreddy1, pirate song2, Footstep1), which may be separated by spaces. Both
        // .wav.old and .old names count - mods ship their unused originals like that, and
        // Unity can decode the real format from such a file regardless of its name.
        static IEnumerable<string> SafeFiles(string dir, string name)
        {
            // A missing or unreadable folder yields an empty list rather than an error.
            var result = new List<string>();
            try
            {
                foreach (string path in Directory.GetFiles(dir))
                {
                    // "scream.wav.old" loses its last four characters and becomes "scream.wav", so
                    // the name and extension checks below see the real format.
                    string bare = path.EndsWith(".old", System.StringComparison.OrdinalIgnoreCase) ? path[..^4] : path;
                    // Trailing digits, underscores and spaces are stripped, so "Footstep 2.wav"
                    // gives "footstep" and "step_12.ogg" gives "step". "step_music" stays
                    // "step_music" and never matches "step".
                    string onlyName = Path.GetFileNameWithoutExtension(bare).ToLowerInvariant().TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9', '_', ' ');
                    string ext = Path.GetExtension(bare).ToLowerInvariant();
                    if (onlyName == name && (ext == ".wav" || ext == ".mp3" || ext == ".ogg")) result.Add(path);
                }
            }
            catch { }
            return result;
        }

        // Bundled sounds named the way the host's slot expects (step1, musicbox, ...) or as
        // a single file named by the slot (step.ogg, musicbox.wav). Any format Unity reads.
        static IEnumerable<string> BundledFiles(string name)
        {
            // For each extension the single file comes before the numbered variants, and all .ogg
            // files come before any .wav.
            foreach (string ext in new[] { ".ogg", ".wav" })
            {
                string single = "sound/lethalfazbear/" + name + ext;
                if (SourceFS.Exists(single)) yield return single;
                // Numbered variants run from 1 through 12; higher numbers are never looked for.
                for (int n = 1; n <= 12; n++)
                {
                    string p = "sound/lethalfazbear/" + name + n + ext;
                    if (SourceFS.Exists(p)) yield return p;
                }
            }
        }

        // Sound packs for the whole game (variations, sting kinds ...): any installed mod whose
        // registry folder ends in "LethalFazbearSounds". Their files are matched by the
        // basename already offered to SafeFiles, so a pack folder holding a wav named "scream"
        // replaces that sound, and one named "scream_golden" adds a sting kind
        static List<string> soundPackDirs;

        static List<string> SoundPackDirs()
        {
            // The folder scan runs once per process; folders added later are seen only after a
            // restart.
            if (soundPackDirs != null) return soundPackDirs;
            soundPackDirs = new List<string>();
            var pending = new Stack<string>();
            pending.Push(Paths.PluginPath);
            while (pending.Count > 0)
            {
                string folder = pending.Pop();
                string[] subfolders;
                try { subfolders = Directory.GetDirectories(folder); }
                catch { continue; }
                foreach (string sub in subfolders)
                {
                    if (Path.GetFileName(sub).EndsWith("LethalFazbearSounds", System.StringComparison.OrdinalIgnoreCase))
                    {
                        soundPackDirs.Add(sub);
                        // Matching folders are searched further too, so a pack nested inside
                        // another pack is also found.
                        pending.Push(sub);
                    }
                    else pending.Push(sub);
                }
            }
            // Sorting gives a fixed order, and the first folder in that order that has files for a
            // slot wins in LoadAll.
            soundPackDirs.Sort(System.StringComparer.OrdinalIgnoreCase);
            foreach (string dir in soundPackDirs) Plugin.Log.LogInfo("LethalFazbear sound pack: " + dir);
            return soundPackDirs;
        }

        static IEnumerator LoadInto(string file, List<AudioClip> list, string label, string cache)
        {
            string bare = file.EndsWith(".old", System.StringComparison.OrdinalIgnoreCase) ? file[..^4] : file;
            string ext = Path.GetExtension(bare).ToLowerInvariant();
            AudioType type = ext == ".mp3" ? AudioType.MPEG
                : ext == ".ogg" ? AudioType.OGGVORBIS : AudioType.WAV;
            string path = file;
            if (file != bare)
            {
                // A ".wav.old" file is a real WAV under another name. Unity decodes it, but
                // mp3 and ogg loaders trust the name, so the file goes to the cache under its
                // actual name first (like the bundled clips have always been).
                path = Path.Combine(cache, "pack_" + System.Math.Abs(file.GetHashCode()) + "_" + Path.GetFileName(bare));
                try
                {
                    // An existing cached copy is reused while its size equals the source's, and
                    // the copy is redone only when the sizes differ.
                    if (!File.Exists(path) || new FileInfo(path).Length != new FileInfo(file).Length)
                        File.Copy(file, path, true);
                }
                catch { yield break; }
            }
            // streamAudio is off so the whole clip is decoded into memory, which GetData in Silent
            // reads.
            using (var req = UnityWebRequestMultimedia.GetAudioClip("file:///" + path.Replace('\\', '/'), type))
            {
                ((DownloadHandlerAudioClip)req.downloadHandler).streamAudio = false;
                // Yielding the request suspends the coroutine until the file has been read.
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success) yield break;
                AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                // Clips of 0.01 s or shorter, or silent ones, are dropped without being counted in
                // Loaded.
                if (clip == null || clip.length <= 0.01f || Silent(clip)) yield break;
                clip.name = label + Path.GetFileName(bare);
                list.Add(clip);
                Loaded++;
            }
        }

        // Some copies of the FNAF sound sets carry recordings that are pure silence, which
        // looks exactly like "the mod doesn't play"
        static bool Silent(AudioClip clip)
        {
            try
            {
                // At most the first 4 seconds are scanned. A 10 s, 44100 Hz stereo clip gives
                // min(441000, 176400) * 2 = 352800 floats.
                int samples = Mathf.Min(clip.samples, clip.frequency * 4) * clip.channels;
                if (samples <= 0) return true;
                var buffer = new float[samples];
                // When the samples can't be read the clip is kept; only a readable, all-quiet
                // buffer counts as silent.
                if (!clip.GetData(buffer, 0)) return false;
                // Any sample beyond ±0.002 makes the clip audible. A clip whose every sample sits
                // inside that band is treated as silence.
                foreach (float v in buffer) if (v > 0.002f || v < -0.002f) return false;
                return true;
            }
            catch { return false; }
        }

        // A random variant of a sound slot, or null when nothing is loaded for it
        public static AudioClip Get(string name)
        {
            // The game's own sound wins for a slot that no custom, pack or FNAF file filled;
            // "scream_extra" counts as filled when "scream" is.
            if (!(realSound.Contains(name) || (name == "scream_extra" && realSound.Contains("scream")))
                && lethal.TryGetValue(name, out string[] fromGame))
            {
                // Lethal picks at random among all of the slot's game names that exist, and
                // returns null when none is loaded yet.
                AudioClip game = Lethal(fromGame);
                // Unity's bool conversion also treats a destroyed clip as missing, so the slot
                // then falls through to the loaded list.
                if (game) return game;
            }
            // null for a slot with no entry or an empty list; callers must handle it.
            if (!clips.TryGetValue(name, out var list) || list.Count == 0) return null;
            // Random.Range with ints excludes the upper bound, so the index stays within
            // 0..Count-1.
            return list[Random.Range(0, list.Count)];
        }

        static bool started;

        public static void StartLoading()
        {
            // Loading runs once per process, however often this is called.
            if (started) return;
            started = true;
            SourceModels.InitFS();
            // LoadAll is a coroutine because each file load yields to the main thread while it
            // decodes.
            Runner.Instance.StartCoroutine(LoadAll());
        }

        static IEnumerator LoadAll()
        {
            // Decoded copies go here because the web request loads from a real file path.
            string cache = Path.Combine(Paths.CachePath, "LethalFazbear", "sound");
            Directory.CreateDirectory(cache);
            // "use my own sounds": any file the player drops into
            // BepInEx/config/LethalFazbearSounds, named after a slot below (extra numbered
            // variants too, e.g. step2.wav), replaces that sound. Loaded first, so it wins
            string custom = Path.Combine(Paths.ConfigPath, "LethalFazbearSounds");
            try
            {
                // Creating the folder up front gives players a place to drop files even before
                // they add any.
                Directory.CreateDirectory(custom);
                string readme = Path.Combine(custom, "README.txt");
                var guide = new System.Text.StringBuilder();
                guide.Append("LethalFazbear custom sounds\n===========================\n\n");
                guide.Append("Put your own sound files here (wav, mp3 or ogg) to replace any sound in the mod.\n");
                guide.Append("Name each file after its slot below. Add numbers for random variants: step1.wav, step2.wav, ...\n");
                guide.Append("Files here win over everything else. Restart the game after adding files.\n\n");
                // Padding to 18 columns lines up the descriptions; the longest key,
                // "fright_ambience", is 15 characters.
                foreach (var slot in Blueprint) guide.Append(slot.Key.PadRight(18)).Append("  ").Append(slot.Value).Append("\n");
                // The guide is rewritten on every start so it always matches Blueprint.
                File.WriteAllText(readme, guide.ToString());
            }
            catch { }
            // Each slot tries custom files, then sound packs, then installed FNAF packs, then FNAF
            // files, then bundled files. The first tier that yields a clip ends the search.
            foreach (var kv in wanted)
            {
                var list = new List<AudioClip>();
                // -clean loads no outside sounds at all: the slots fall back to the game's
                // own, which is what a fresh player should hear first
                foreach (string file in DevMode.Clean ? System.Array.Empty<string>() : SafeFiles(custom, kv.Key))
                    yield return LoadInto(file, list, "Custom ", cache);
                if (list.Count > 0)
                {
                    clips[kv.Key] = list;
                    realSound.Add(kv.Key);
                    continue;
                }
                // Only the first sound-pack folder that yields a clip for the slot is used, and
                // its clips are not mixed with later packs'.
                foreach (string packDir in DevMode.Clean ? new List<string>() : SoundPackDirs())
                {
                    foreach (string file in SafeFiles(packDir, kv.Key))
                        yield return LoadInto(file, list, "Pack ", cache);
                    if (list.Count > 0) break;
                }
                if (list.Count > 0)
                {
                    clips[kv.Key] = list;
                    realSound.Add(kv.Key);
                    continue;
                }
                // With "Use FNAF sounds" off, both FNAF tiers are skipped and the slot goes
                // straight to bundled files.
                foreach (string file in Plugin.UseFnafSounds.Value ? PackFiles(kv.Key) : System.Array.Empty<string>())
                {
                    string bare = file.EndsWith(".old", System.StringComparison.OrdinalIgnoreCase) ? file[..^4] : file;
                    string ext = Path.GetExtension(bare).ToLowerInvariant();
                    AudioType type = ext == ".mp3" ? AudioType.MPEG
                        : ext == ".ogg" ? AudioType.OGGVORBIS : AudioType.WAV;
                    string path = file;
                    if (file != bare)
                    {
                        // The cache name is the pack file's real name behind an "atrk_" prefix.
                        path = Path.Combine(cache, "atrk_" + Path.GetFileName(bare));
                        try
                        {
                            if (!File.Exists(path) || new FileInfo(path).Length != new FileInfo(file).Length)
                                File.Copy(file, path, true);
                        }
                        catch { continue; }
                    }
                    using var req = UnityWebRequestMultimedia.GetAudioClip("file:///" + path.Replace('\\', '/'), type);
                    ((DownloadHandlerAudioClip)req.downloadHandler).streamAudio = false;
                    yield return req.SendWebRequest();
                    if (req.result != UnityWebRequest.Result.Success) continue;
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                    if (clip == null || clip.length <= 0.01f || Silent(clip)) continue;
                    clip.name = "FNAF pack " + Path.GetFileNameWithoutExtension(bare);
                    list.Add(clip);
                    Loaded++;
                }
                if (list.Count > 0)
                {
                    clips[kv.Key] = list;
                    realSound.Add(kv.Key);
                    continue;
                }
                foreach (string file in Plugin.UseFnafSounds.Value ? kv.Value : System.Array.Empty<string>())
                {
                    string bare = file;
                    byte[] bytes = null;
                    try { bytes = SourceFS.Read(bare); } catch { }
                    if (bytes == null) continue;
                    // Slashes and spaces are flattened, so "sound/ffp/music box.wav" is cached as
                    // "sound_ffp_music_box.wav".
                    string path = Path.Combine(cache, bare.Replace('/', '_').Replace(' ', '_'));
                    try
                    {
                        // Only the length is compared, so the bytes are rewritten only when the
                        // size changed.
                        if (!File.Exists(path) || new FileInfo(path).Length != bytes.Length)
                            File.WriteAllBytes(path, bytes);
                    }
                    catch { continue; }
                    AudioType type = bare.EndsWith(".mp3", System.StringComparison.OrdinalIgnoreCase) ? AudioType.MPEG
                        : bare.EndsWith(".ogg", System.StringComparison.OrdinalIgnoreCase) ? AudioType.OGGVORBIS : AudioType.WAV;
                    using (var req = UnityWebRequestMultimedia.GetAudioClip("file:///" + path.Replace('\\', '/'), type))
                    {
                        ((DownloadHandlerAudioClip)req.downloadHandler).streamAudio = false;
                        yield return req.SendWebRequest();
                        if (req.result == UnityWebRequest.Result.Success)
                        {
                            AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                            if (clip != null && clip.length > 0.01f && !Silent(clip))
                            {
                                clip.name = "FNAF " + Path.GetFileNameWithoutExtension(bare);
                                list.Add(clip);
                                Loaded++;
                            }
                        }
                    }
                    // One file is enough, except for the slots that pick among variants
                    if (kv.Value.Length > 1 && kv.Key != "step" && kv.Key != "run" && kv.Key != "servo"
                        && kv.Key != "garble" && kv.Key != "laugh" && kv.Key != "pots" && kv.Key != "kids"
                        && kv.Key != "windowscare" && list.Count > 0) break;
                }
                // Only custom, pack and FNAF clips mark a slot in realSound. Bundled clips never
                // do, so Get still prefers the game's own clip over a bundled one.
                if (list.Count > 0) realSound.Add(kv.Key);
                if (list.Count == 0)
                {
                    // Bundled (CC0) files fill in where nothing else was found
                    foreach (string file in BundledFiles(kv.Key))
                    {
                        byte[] bytes = SourceFS.Read(file);
                        if (bytes == null) continue;
                        string path = Path.Combine(cache, file.Replace('/', '_'));
                        try
                        {
                            if (!File.Exists(path) || new FileInfo(path).Length != bytes.Length) File.WriteAllBytes(path, bytes);
                        }
                        catch { continue; }
                        // BundledFiles only offers .ogg and .wav, so these two types cover it.
                        AudioType type = file.EndsWith(".ogg") ? AudioType.OGGVORBIS : AudioType.WAV;
                        using var req = UnityWebRequestMultimedia.GetAudioClip("file:///" + path.Replace('\\', '/'), type);
                        yield return req.SendWebRequest();
                        if (req.result != UnityWebRequest.Result.Success) continue;
                        AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                        if (clip == null || clip.length <= 0.01f) continue;
                        clip.name = "CC0 " + Path.GetFileName(file);
                        list.Add(clip);
                        Loaded++;
                    }
                }
                // A slot with no clip from any tier gets no entry and Get falls back to the game's
                // clip or null.
                if (list.Count > 0) clips[kv.Key] = list;
            }
            // The second count counts slots that ended with at least one clip.
            Plugin.Log.LogInfo($"FNAF sounds: loaded {Loaded} clips for {clips.Count}/{wanted.Count} sound types.");
        }

        // The FNAF packs installed as their own mods: find their folders under BepInEx/plugins
        // by registry name, once. Returns the folder, or null when not installed.
        static string FindPackDir(Pack p)
        {
            // The search runs once per pack; a missing pack stays missing until restart.
            if (p.searched) return p.dir;
            p.searched = true;
            try
            {
                // All of the plugin folder is searched, and the first folder in GetDirectories
                // order that matches the pattern is taken.
                foreach (string dir in Directory.GetDirectories(Paths.PluginPath, p.folderPattern, SearchOption.AllDirectories))
                {
                    p.dir = dir;
                    break;
                }
            }
            catch { }
            Plugin.Log.LogInfo(p.dir != null ? $"{p.name} found: {p.dir}" : $"{p.name} isn't installed.");
            return p.dir;
        }

        // Whether a pack by that name is installed (drives the Use FNAF sounds toggle)
        public static bool PackInstalled(string name)
        {
            // An unknown name counts as not installed.
            foreach (Pack p in packs) if (p.name == name) return FindPackDir(p) != null;
            return false;
        }

        // The installed pack's files for a sound slot, as full paths. Sounds are matched by
        // BASENAME because pack folders hide files in subfolders (e.g. FNAF_Sounds_and_Music
        // keeps its files in "Main_options/"). The first pack that has any file for the slot
        // wins.
        static IEnumerable<string> PackFiles(string slot)
        {
            foreach (Pack p in packs)
            {
                if (!p.files.TryGetValue(slot, out string[] wantedNames)) continue;
                string dir = FindPackDir(p);
                if (dir == null) continue;
                var found = new List<string>();
                foreach (string name in wantedNames)
                {
                    try
                    {
                        // Only the first file whose name ends with the wanted name (or that
                        // name plus ".old") counts
                        foreach (string candidate in Directory.GetFiles(dir, name + "*", SearchOption.AllDirectories))
                            if (candidate.EndsWith(name, System.StringComparison.OrdinalIgnoreCase)
                                || candidate.EndsWith(name + ".old", System.StringComparison.OrdinalIgnoreCase))
                            { found.Add(candidate); break; }
                    }
                    catch { }
                }
                // The first pack with any file for the slot supplies all of its files, and later
                // packs are not consulted.
                if (found.Count > 0) { foreach (string f in found) yield return f; break; }
            }
        }
    }
}
