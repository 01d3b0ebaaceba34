/*
 * Tests FnafAudio's sound bank and the Sfx fallback generator. Sounds come from the player's
 * folder, sound pack folders, FNAF packs, Source files, bundled CC0 files and the game's own
 * clips. The helpers write WAV files to disk, wipe FnafAudio's private static state through
 * reflection, start a new game and wait for the "FNAF sounds: loaded" log line. After that the
 * tests read the clips each slot got. Every test that lays out folders runs inside try/finally
 * with Restore, which deletes those folders, puts back the settings saved by the first load and
 * wipes the bank again. The last test also checks the Harmony hooks that decide whether other mods
 * may swap the game's sounds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace LethalFazbear.Tests
{
    public class SoundTests
    {
        // ------------------------------------------------------------------ helpers

        static string CustomDir => Path.Combine(Paths.ConfigPath, "LethalFazbearSounds");
        /// <summary>
        /// Used as the model search path during these tests, which is where the Source tier looks
        /// for its sound folder.
        /// </summary>
        static string SourceDir => Path.Combine(TestHost.Root, "..", "sound-src");

        // A 16-bit mono WAV: a 440 Hz tone (or silence) of the given length.
        static void Wav(string path, float seconds = 0.1f, float amp = 0.5f, int rate = 22050)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Sample count: the default 0.1 s at 22050 Hz gives 2205 samples.
            int n = (int)(seconds * rate);
            using var w = new BinaryWriter(File.Create(path));
            // The RIFF size is 36 header bytes plus 2 bytes per sample; for 2205 samples that is
            // 36 + 4410 = 4446.
            w.Write("RIFF".ToCharArray()); w.Write(36 + n * 2); w.Write("WAVEfmt ".ToCharArray());
            // fmt chunk: 16 bytes long, PCM format 1, one channel, the rate, a byte rate of
            // rate*2, block align 2 and 16 bits per sample.
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data".ToCharArray()); w.Write(n * 2);
            // With amp 0 every sample is 0, which is how the tests make the silent files the bank
            // must pass over.
            for (int i = 0; i < n; i++) w.Write((short)(amp * 32767 * Math.Sin(2 * Math.PI * 440 * i / rate)));
        }

        // 0.15 s of a 440 Hz tone, 16 kHz mono, as a 16 kbit/s MP3 (lame -m m -b 16 -t).
        const string Mp3 = "//MoxAAKeALlH0MYAuAXJftsAAD4Pg+D7xBB8HwQBAEKROD4Pn4gDHB/wQg47v5Tz/Kef6Pf0GlKBf/+DQBPX3j9/TCi84Rm//MoxBEQsOqoAZuQAAYZHGKIFFDxxUB8g3hD4QHGLegA6h3MQIc4c4o/5FSKmReL3/oomKQNfiUJA038qdBq///6BylzR95D//MoxAkO0HJIAd4wAQCQDjAdBUMG8BAwbgsTE+NFOEoqQ9gTfDJhKEMZgTsxCh/QCGyYMQDYGARW0taXQCOBav///KMs6SJA//MoxAgNCG5IAOf2gYAQKDjAAhMFkQxMmTPviMMqTsjG2Qn4wGQCBMvDjtvE0FNM3Ag4JWs6sisU1QIQFLdtv/wB+gYEUTeg//MoxA4QQL7SX1MYAoFwB+A3w0PkAJpNNNNN0Tru9dE939xCDT8HDiawQ4kOcEL4kOawQ4kOcEOUOcMco7hjlFup502/8uwi//MoxAgNcLKsAZl4AEwFKv80RDQ/zs/4LYXg/1LEh/9LoxRx66zn/9kZ7xH6/BwHwT/EgXBNv6hcVFlMQU1FMy4xMDBVVVVV//MoxA0AAANIAcAAAFVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVVV";

        /// <summary>
        /// These look up private static fields by name; a field that does not exist makes them
        /// throw a NullReferenceException.
        /// </summary>
        static object Field(Type t, string name) => t.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        static void Field(Type t, string name, object v) => t.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, v);

        // FnafAudio (and the Source file system it reads) load once per process: put them back to "not started",
        // so the next GameNetworkManager.Start loads the sound bank again from what is on disk now.
        static void ForgetLoadedSounds()
        {
            Type fa = typeof(FnafAudio);
            // Clearing "started" lets the next GameNetworkManager.Start run the load again.
            Field(fa, "started", false);
            ((IDictionary)Field(fa, "clips")).Clear();
            ((HashSet<string>)Field(fa, "realSound")).Clear();
            Field(fa, "soundPackDirs", null);
            Field(fa, "lcClips", null);
            // Loaded has a setter that is not public, so it too is reset through reflection.
            fa.GetProperty("Loaded").SetValue(null, 0);
            // Each pack entry caches whether its folder was searched and where it is; resetting
            // both makes the next load look for the folder again.
            foreach (object p in (Array)Field(fa, "packs"))
            {
                p.GetType().GetField("searched").SetValue(p, false);
                p.GetType().GetField("dir").SetValue(p, null);
            }
            TestHost.ForgetSourceContent();
        }

        // Lays out the player's folders through `setup`, starts a new game (which loads the sounds at
        // GameNetworkManager.Start) and runs frames until the bank reports it is done.
        static void NewGameWithSounds(Action setup)
        {
            // Load comes first, so the Plugin settings exist before they are read and saved.
            TestHost.Load();
            // Saved only on the first call (??=), so later calls do not overwrite the real
            // settings with a test's values.
            saved ??= (Plugin.ModelSearchPaths.Value, Plugin.UseFnafSounds.Value);
            // Clears what an earlier test left, so only this layout is on disk.
            Cleanup();
            setup();
            // Points the Source tier at the folder the layout wrote into.
            Plugin.ModelSearchPaths.Value = SourceDir;
            ForgetLoadedSounds();
            UnityEngine.Random.InitState(7);
            TestHost.NewGame();
            // Waits up to 5 simulated seconds for the bank's log line; loading goes on across
            // frames after Start.
            Assert.True(StubEngine.RunUntil(() => TestHost.Logged("FNAF sounds: loaded"), 5f), "the sound bank never finished loading");
        }

        /// <summary>
        /// Null until the first NewGameWithSounds; Restore only writes the settings back when this
        /// holds a value.
        /// </summary>
        static (string search, bool fnaf)? saved;
        /// <summary>
        /// Every folder under the plugins path that these tests create; Cleanup deletes each one.
        /// </summary>
        static readonly string[] PluginDirs =
            { "A-LethalFazbearSounds", "Zed", "Author-FnafSoundsOverhaul", "ATRK-FNAF_Sounds_and_Music", "Someone-OtherPack", "Someone-Drops" };

        static void Cleanup()
        {
            // Also removes the Source folder and the bank's cache folder, so a cached result from
            // earlier cannot stand in for the files on disk.
            foreach (string d in PluginDirs.Select(d => Path.Combine(Paths.PluginPath, d))
                .Concat(new[] { SourceDir, Path.Combine(Paths.CachePath, "LethalFazbear", "sound") }))
                if (Directory.Exists(d)) Directory.Delete(d, true);
            // The player's folder itself stays, with its README.txt; only the sound files in it
            // go.
            if (Directory.Exists(CustomDir))
                foreach (string f in Directory.GetFiles(CustomDir)) if (!f.EndsWith("README.txt")) File.Delete(f);
        }

        static void Restore()
        {
            Cleanup();
            if (saved is var (search, fnaf)) { Plugin.ModelSearchPaths.Value = search; Plugin.UseFnafSounds.Value = fnaf; }
            ForgetLoadedSounds();
        }

        /// <summary>
        /// Ordinal order sorts by character code: "Custom Scream1.WAV" comes before "Custom scream
        /// 3.wav" (S before s), and "scream 3" before "scream.wav" before "scream_2" (space, then
        /// '.', then '_').
        /// </summary>
        static string[] Names(string slot) =>
            ((Dictionary<string, List<AudioClip>>)Field(typeof(FnafAudio), "clips")).TryGetValue(slot, out var l)
                ? l.Select(c => c.name).OrderBy(n => n, StringComparer.Ordinal).ToArray() : new string[0];

        // ------------------------------------------------------------------ job

        [Fact]
        public void AWavInTheSoundsFolderIsWhatFreddysMusicBoxPlays()
        {
            try
            {
                // Half a second of tone, saved as musicbox.wav in the player's folder.
                NewGameWithSounds(() => Wav(Path.Combine(CustomDir, "musicbox.wav"), 0.5f));
                TestHost.LandOnFazbear();
                StubEngine.Run(3f);
                var freddy = Object.FindObjectsOfType<AnimatronicAI>().First(a => a.character == CharacterId.Freddy);
                // StubPlayed records every play; clips from the player's folder are named "Custom
                // " plus the file name.
                Assert.Contains(AudioSource.StubPlayed, p => p.clip == "Custom musicbox.wav");
                Assert.Contains(freddy.GetComponentsInChildren<AudioSource>(), s => s.isPlaying && s.clip?.name == "Custom musicbox.wav");
                // The built-in music box must not have played as well.
                Assert.DoesNotContain(AudioSource.StubPlayed, p => p.clip == "Fazbear musicbox");
            }
            finally { Restore(); }
        }

        // A pack's vent clip keeps its own child source on the animatronic (the AI matches the file name at the end of
        // the clip's name, which FnafAudio prefixes with where it came from).
        [Fact]
        public void APacksVentClipPlaysFromTheAnimatronicsVentSource()
        {
            try
            {
                NewGameWithSounds(() => Wav(Path.Combine(Paths.PluginPath, "Author-FnafSoundsOverhaul", "CustomSounds", "VentCrawl1.wav")));
                TestHost.LandOnFazbear();
                var bonnie = Object.FindObjectsOfType<AnimatronicAI>().First(a => a.character == CharacterId.Bonnie);
                // Cleared, so only the plays caused by the event below are counted.
                AudioSource.StubPlayed.Clear();
                FazNet.Send(new NetEvent { kind = NetKind.Sound, enemy = bonnie.NetworkObjectId, sound = 9 });
                // Both the clip and the source it plays on carry the pack clip's name, which shows
                // it used its own child source.
                Assert.Contains(AudioSource.StubPlayed, p => p.clip == "FNAF pack VentCrawl1" && p.source == "FNAF pack VentCrawl1");
                Assert.Contains(bonnie.GetComponentsInChildren<AudioSource>(), s => s.gameObject.name == "FNAF pack VentCrawl1");
            }
            finally { Restore(); }
        }

        // With a clang file and no pots loop, Chica stopped in the kitchen at night bangs single clangs, each heard out.
        [Fact]
        public void ChicasClangsInTheKitchenAreNotCutOff()
        {
            TestHost.Load();
            float aggression = Plugin.Aggression.Value, delay = Plugin.ActivationDelay.Value;
            try
            {
                // High aggression and no delay get Chica moving soon after night falls.
                Plugin.Aggression.Value = 8f;
                Plugin.ActivationDelay.Value = 0f;
                NewGameWithSounds(() => Wav(Path.Combine(CustomDir, "clang.wav"), 0.5f));
                TestHost.LandOnFazbear();
                var chica = Object.FindObjectsOfType<AnimatronicAI>().First(a => a.character == CharacterId.Chica);
                // Only Chica is left, so every clang recorded comes from her.
                foreach (var ai in Object.FindObjectsOfType<AnimatronicAI>()) if (ai != chica) Object.Destroy(ai.gameObject);
                // 30% of the day's total time is night, as the other moons test also shows.
                GameBoot.Clock.currentDayTime = GameBoot.Clock.totalTime * 0.3f;
                // Waits up to 120 seconds for Chica to reach SSpecial1.
                Assert.True(StubEngine.RunUntil(() => chica.currentBehaviourStateIndex == AnimatronicAI.SSpecial1, 120f), "Chica never stopped in the kitchen");
                Assert.True(StubEngine.RunUntil(() => AudioSource.StubPlayed.Any(p => p.clip == "Custom clang.wav"), 2f), "no clang");
                // The name of the child source the latest clang played on.
                string source = AudioSource.StubPlayed.Last(p => p.clip == "Custom clang.wav").source;
                // If that source is still playing, no later sound replaced the clang on it.
                Assert.True(chica.GetComponentsInChildren<AudioSource>().First(a => a.gameObject.name == source).isPlaying, "the clang was cut off");
            }
            finally
            {
                Plugin.Aggression.Value = aggression;
                Plugin.ActivationDelay.Value = delay;
                Restore();
            }
        }

        // A buzz file of the player's is the office door's hall-light hum.
        [Fact]
        public void ABuzzFileIsTheHallLightsHum()
        {
            try
            {
                NewGameWithSounds(() => Wav(Path.Combine(CustomDir, "buzz.wav"), 0.5f));
                // Builds a bare office door under a new object, without a level around it.
                var door = OfficeDoor.Build(new GameObject("Office").transform,
                    new Doorways.Fit { pos = Vector3.zero, along = Vector3.right, width = 2f, height = 2.5f }, Vector3.forward * 3f, 8, 0);
                OfficeDoor.Apply(0, 2);
                // The door must hold a looping source that is playing the player's buzz file.
                Assert.Contains(door.GetComponentsInChildren<AudioSource>(), s => s.isPlaying && s.loop && s.clip.name == "Custom buzz.wav");
            }
            finally { Restore(); }
        }

        // ------------------------------------------------------------------ rules

        [Fact]
        public void EachSlotTakesItsSoundFromTheFirstTierThatHasOne()
        {
            TestHost.Load();
            string plugins = Paths.PluginPath, src = SourceDir;
            void Layout()
            {
                // The layout gives several tiers a file for the same slot, so each assert below
                // shows which tier wins.
                Wav(Path.Combine(CustomDir, "scream.wav"));
                Wav(Path.Combine(plugins, "A-LethalFazbearSounds", "scream.wav"));
                // The same slot in two packs with different lengths, 0.2 s and 0.1 s, so the
                // clip's length shows which pack it came from.
                Wav(Path.Combine(plugins, "A-LethalFazbearSounds", "scream_golden.wav"), 0.2f);
                Wav(Path.Combine(plugins, "Zed", "B-LethalFazbearSounds", "scream_golden.wav"), 0.1f);
                Wav(Path.Combine(plugins, "Zed", "B-LethalFazbearSounds", "knock.wav"));
                // The base64 constant written out as raw bytes, an MP3 file in the pack.
                File.WriteAllBytes(Path.Combine(plugins, "A-LethalFazbearSounds", "vent.mp3"), Convert.FromBase64String(Mp3));
                foreach (string f in new[] { "Audio_Office03_JumpScare.wav", "Roar.wav", "Laugh1.wav.old" })
                    Wav(Path.Combine(plugins, "Author-FnafSoundsOverhaul", "CustomSounds", f));
                // Source files sit under sound/ in the search path, in several subfolders.
                foreach (string f in new[] { "ffp/xscream.wav", "ffp/xscream2.wav", "cl3nr/fnaf1/laugh1.wav", "legitfreddy/static.wav",
                                             "ffp/tv_noise.wav", "fnaf/twitchf1.wav", "fnaf/twitchf3.wav", "lethalfazbear/scream.wav",
                                             "lethalfazbear/laugh.wav", "lethalfazbear/static.wav", "lethalfazbear/curtain.wav",
                                             "lethalfazbear/curtain2.wav", "lethalfazbear/step1.wav" })
                    Wav(Path.Combine(src, "sound", f));
            }
            try
            {
                NewGameWithSounds(Layout);
                // The player's folder wins over the pack's scream.
                Assert.Equal(new[] { "Custom scream.wav" }, Names("scream"));
                // the first sound pack folder in path order that has the slot supplies it alone; nested ones are found
                Assert.Equal(new[] { "Pack scream_golden.wav" }, Names("scream_golden"));
                // 4410 samples is 0.2 s at 22050 Hz, so the clip came from the A pack, not the
                // nested Zed pack's 0.1 s file (2205 samples).
                Assert.Equal(4410, FnafAudio.Get("scream_golden").samples);
                // knock exists only in the nested pack, so that pack is found and used.
                Assert.Equal(new[] { "Pack knock.wav" }, Names("knock"));
                // an MP3 is decoded as one (its own rate, not the WAVs' 22050 Hz)
                Assert.Equal(new[] { "Pack vent.mp3" }, Names("vent"));
                Assert.Equal(16000, FnafAudio.Get("vent").frequency);
                // The FNAF pack's Laugh1 fills laugh ahead of the Source and CC0 laugh files.
                Assert.Equal(new[] { "FNAF pack Laugh1" }, Names("laugh"));
                // Source files: the first one found, except in slots that pick among variants
                Assert.Equal(new[] { "FNAF static" }, Names("static"));
                // servo and curtain keep every variant found, not only the first.
                Assert.Equal(new[] { "FNAF twitchf1", "FNAF twitchf3" }, Names("servo"));
                Assert.Equal(new[] { "CC0 curtain.wav", "CC0 curtain2.wav" }, Names("curtain"));
                Assert.Empty(Names("shutdown"));
                // A slot no tier fills has no clip at all.
                Assert.Null(FnafAudio.Get("shutdown"));

                // The game's own clip beats a bundled file, but not a file the player or a pack gave.
                var jester = AudioClip.Create("JesterStomp1", 100, 1, 44100, false);
                // Creating clips under these names makes them present as the game's own clips.
                AudioClip.Create("LeapScreamV2", 100, 1, 44100, false);
                Assert.Equal(new[] { "CC0 step1.wav" }, Names("step"));
                // Get returns the game's clip even though the bank's list for step holds only the
                // CC0 file.
                Assert.Same(jester, FnafAudio.Get("step"));
                // The player's scream still wins over the game's clip.
                Assert.Equal("Custom scream.wav", FnafAudio.Get("scream").name);
                // curtain still comes from the CC0 files.
                Assert.StartsWith("CC0 curtain", FnafAudio.Get("curtain").name);

                // With "Use FNAF sounds" off, the FNAF pack and Source tiers are skipped.
                Plugin.UseFnafSounds.Value = false;
                // Loaded again from the same layout with the setting off.
                NewGameWithSounds(Layout);
                // laugh and static drop to the CC0 files, and servo, which only Source had, is
                // left empty.
                Assert.Equal(new[] { "CC0 laugh.wav" }, Names("laugh"));
                Assert.Equal(new[] { "CC0 static.wav" }, Names("static"));
                Assert.Empty(Names("servo"));
                Assert.Equal(new[] { "Custom scream.wav" }, Names("scream"));
            }
            finally { Restore(); }
        }

        [Fact]
        public void OnlyTopLevelFilesNamedAfterTheSlotWithAVariantNumberCount()
        {
            try
            {
                NewGameWithSounds(() =>
                {
                    foreach (string f in new[] { "Scream1.WAV", "scream_2.wav", "scream 3.wav", "scream.wav.old", "screamer.wav",
                                                 "scream.txt", "sub/scream4.wav", "step_music.wav" })
                        Wav(Path.Combine(CustomDir, f));
                    // Overwrites the .txt with plain text, so the file is not a WAV at all.
                    File.WriteAllText(Path.Combine(CustomDir, "scream.txt"), "not a sound");
                    // a silent recording is passed over, so the next tier fills the slot
                    Wav(Path.Combine(CustomDir, "scream_golden.wav"), 0.5f, 0f);
                    Wav(Path.Combine(SourceDir, "sound", "lethalfazbear", "scream_golden.wav"));
                    // so is a silent FNAF pack or Source file
                    Wav(Path.Combine(Paths.PluginPath, "Author-FnafSoundsOverhaul", "CustomSounds", "Laugh1.wav"), 0.5f, 0f);
                    Wav(Path.Combine(SourceDir, "sound", "lethalfazbear", "laugh.wav"));
                    Wav(Path.Combine(SourceDir, "sound", "legitfreddy", "static.wav"), 0.5f, 0f);
                    Wav(Path.Combine(SourceDir, "sound", "ffp", "tv_noise.wav"));
                });
                // Only top-level files named for the slot, bare or with a number joined by
                // nothing, an underscore or a space, count. Case does not matter; .old, screamer,
                // .txt, the subfolder file and step_music are all left out.
                Assert.Equal(new[] { "Custom Scream1.WAV", "Custom scream 3.wav", "Custom scream.wav", "Custom scream_2.wav" }, Names("scream"));
                Assert.Empty(Names("step"));
                // Each silent file is passed over, and the next tier that has a file fills the
                // slot.
                Assert.Equal(new[] { "CC0 scream_golden.wav" }, Names("scream_golden"));
                Assert.Equal(new[] { "CC0 laugh.wav" }, Names("laugh"));
                // The silent static.wav is skipped, so tv_noise fills the slot.
                Assert.Equal(new[] { "FNAF tv_noise" }, Names("static"));
                // the player's folder lists every slot for them
                string readme = File.ReadAllText(Path.Combine(CustomDir, "README.txt"));
                // The README lists each slot at the start of a line followed by a space.
                Assert.All(FnafAudio.Blueprint.Keys, k => Assert.Contains("\n" + k + " ", readme));
            }
            finally { Restore(); }
        }

        // Each at its full length; the music box's last note starts at 15.1 s and decays for 1.6 s.
        [Fact]
        public void EveryFallbackSoundIsAnAudibleMonoClipAt44kOfItsFullLength()
        {
            // Each generator paired with its expected length in seconds.
            var gens = new (Func<AudioClip> make, float seconds)[]
            {
                (() => Sfx.Scream(1, 330f), 1.6f), (() => Sfx.Step(0), 0.45f), (Sfx.Shutdown, 1.6f), (Sfx.Ding, 2.2f),
                (Sfx.Boot, 1.4f), (Sfx.Chimes, 9f), (Sfx.Servo, 0.32f), (Sfx.Laugh, 2.2f), (Sfx.MusicBox, 16.7f),
                (Sfx.PotsAndPans, 4f), (Sfx.Static, 1.4f), (Sfx.Drone, 6f), (() => Sfx.Moan(1, 70f), 1.8f), (Sfx.Hum, 4f),
                (Sfx.Curtain, 0.9f), (Sfx.DoorSlam, 1.1f), (Sfx.DoorOpen, 0.7f), (Sfx.Click, 0.12f), (Sfx.LightHum, 2f),
                (Sfx.RunBang, 0.6f),
            };
            foreach (var (make, seconds) in gens)
            {
                AudioClip c = make();
                // Mono at 44100 Hz, and the length matches: 1.6 s gives (int)(1.6 * 44100) = 70560
                // samples.
                Assert.True(c.channels == 1 && c.frequency == 44100 && c.samples == (int)(seconds * 44100), c.name);
                var d = new float[c.samples];
                Assert.True(c.GetData(d, 0));
                float peak = d.Max(Math.Abs);
                double rms = Math.Sqrt(d.Average(v => (double)v * v));
                // The peak must lie between 0.3 and 0.951 and the RMS must exceed 0.005, so no
                // clip is near silent or clipping.
                Assert.True(peak >= 0.3f && peak <= 0.951f && rms > 0.005, $"{c.name}: peak {peak}, rms {rms}");
                // A second call returns the same cached clip.
                Assert.Same(c, make());
            }
            // each character's scream is its own; a clip that was destroyed is made again
            AudioClip freddy = Sfx.Scream(1, 330f), bonnie = Sfx.Scream(2, 420f);
            // Different arguments give clips with different names.
            Assert.NotEqual(freddy.name, bonnie.name);
            Object.DestroyImmediate(freddy);
            AudioClip again = Sfx.Scream(1, 330f);
            // After the cached clip is destroyed, the next call builds a new one of the full 70560
            // samples.
            Assert.True(again != null && !ReferenceEquals(again, freddy) && again.samples == 70560);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TheFnafPacksReplaceTheGamesSoundsOnlyWhenAllowedAndLethalFazbearUsesThemEitherWay(bool allowed)
        {
            TestHost.Load();
            // Uses the plugin's own Harmony id, so Unpatch below removes only this plugin's
            // patches.
            var harmony = new Harmony(Plugin.Guid);
            bool setting = Plugin.SoundPacksReplaceGame.Value;
            // The three methods of the other two sound mods that SoundPackCompat patches.
            var hooked = new MethodBase[]
            {
                AccessTools.Method(typeof(loaforcsSoundAPI.SoundPacks.Data.SoundPack), "TryGetConfigValue"),
                AccessTools.Method(typeof(CustomSounds.Plugin), "ProcessDirectory"),
                AccessTools.Method(typeof(CustomSounds.Plugin), "ProcessSoundFiles"),
            };
            void Hook(bool letPacksReplace)
            {
                // Removes the earlier patches before Init applies them again, so the patches
                // follow the new setting.
                foreach (var m in hooked) harmony.Unpatch(m, HarmonyPatchType.All, Plugin.Guid);
                Plugin.SoundPacksReplaceGame.Value = letPacksReplace;
                SoundPackCompat.Init(harmony);
            }
            string plugins = Paths.PluginPath;
            var packs = new List<loaforcsSoundAPI.SoundPacks.Data.SoundPack>();
            try
            {
                Hook(allowed);
                NewGameWithSounds(() =>
                {
                    // Two FNAF sound packs and two other packs, each holding one clip the game
                    // also has.
                    Wav(Path.Combine(plugins, "ATRK-FNAF_Sounds_and_Music", "QuotaSting", "ReachedQuotaSFX.wav"));
                    Wav(Path.Combine(plugins, "Someone-OtherPack", "Horn", "ShipHorn.wav"));
                    Wav(Path.Combine(plugins, "Author-FnafSoundsOverhaul", "CustomSounds", "Laugh1.wav"));
                    Wav(Path.Combine(plugins, "Someone-Drops", "CustomSounds", "DropBell.wav"));
                });
                packs.Add(new loaforcsSoundAPI.SoundPacks.Data.SoundPack("ATRK_FNAFSOUNDS", Path.Combine(plugins, "ATRK-FNAF_Sounds_and_Music")));
                packs.Add(new loaforcsSoundAPI.SoundPacks.Data.SoundPack("OtherPack", Path.Combine(plugins, "Someone-OtherPack")));
                // Registered with SoundAPI, as that mod would register them itself.
                packs.ForEach(loaforcsSoundAPI.SoundAPI.RegisterSoundPack);
                var game = new Dictionary<string, AudioSource>();
                // Game sources whose clips carry the same names as the pack files, so each mod has
                // something to swap.
                foreach (string clip in new[] { "ReachedQuotaSFX", "ShipHorn", "Laugh1", "DropBell" })
                {
                    var s = new GameObject("game " + clip).AddComponent<AudioSource>();
                    s.clip = AudioClip.Create(clip, 100, 1, 44100, false);
                    game[clip] = s;
                }
                // The original clips, kept so a swap can be detected by reference.
                var originals = game.ToDictionary(kv => kv.Key, kv => kv.Value.clip);
                // the two mods as the game runs them: CustomSounds loads its folders at Start, both swap clips each frame
                new GameObject("CustomSounds").AddComponent<CustomSounds.Plugin>().RootPath = plugins;
                new GameObject("SoundAPI").AddComponent<loaforcsSoundAPI.SoundAPI>();
                // One frame runs CustomSounds' Start and both mods' per-frame swaps.
                StubEngine.Step();

                // The FNAF packs replace the game's clips only when the setting allows it.
                foreach (string clip in new[] { "ReachedQuotaSFX", "Laugh1" })
                    Assert.True(allowed == !ReferenceEquals(originals[clip], game[clip].clip), $"{clip} replaced: {!allowed}");
                // The other packs replace the game's clips either way.
                foreach (string clip in new[] { "ShipHorn", "DropBell" })
                    Assert.NotSame(originals[clip], game[clip].clip);
                // FnafAudio loads the FNAF pack clips into its own slots whether or not the game's
                // clips were replaced.
                Assert.Equal(new[] { "FNAF pack Laugh1" }, Names("laugh"));
                Assert.Equal(new[] { "FNAF pack ReachedQuotaSFX" }, Names("chime"));
            }
            finally
            {
                // Unregisters the packs and patches again with the saved setting, so later tests
                // start unchanged.
                packs.ForEach(p => loaforcsSoundAPI.SoundAPI.SoundPacks.Remove(p));
                Hook(setting);
                Restore();
            }
        }
    }
}
