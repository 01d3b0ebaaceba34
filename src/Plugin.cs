/*
 * Sets up a BepInEx plugin for 87 Fazbear. When the plugin loads, it binds every user setting into
 * static config fields and deletes leftover [Map] keys that no setting uses any more. It then
 * applies all Harmony patches in this assembly and hands the same Harmony instance to
 * SoundPackCompat. Last, it creates a hidden, persistent Runner object whose Update calls FazNet,
 * DevMode and FazbearClock every frame. The static Log and Instance are set first, so anything run
 * later in Awake can already write to the log.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LethalFazbear
{
    /// <summary>
    /// The attribute reads the three constants below. Guid is also the Harmony id in Awake, so
    /// changing it changes both the plugin identity and the patch owner.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lethalfazbear";
        public const string Name = "LethalFazbear";
        public const string Version = "1.0.4";

        /// <summary>
        /// Both fields are assigned at the start of Awake and stay null until that runs.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;

        /// <summary>
        /// These entries are null until Awake binds them, so reading .Value before the plugin loads
        /// throws a NullReferenceException.
        /// </summary>
        internal static ConfigEntry<float> Aggression, ActivationDelay, Volume, JumpscareVolume, NightBrightness;
        internal static ConfigEntry<int> MoonPrice, MoonMinScrap, MoonMaxScrap, Nights, ModelTextureSize;
        internal static ConfigEntry<bool> YellowBearAlways, VanillaThreats, UseSourceModels, ScanInstalledGames, ModelNormalMaps;
        internal static ConfigEntry<string> ModelSearchPaths;
        internal static ConfigEntry<string> ModelFreddy, ModelBonnie, ModelChica, ModelFoxy, ModelYellowBear, ModelSpringtrap;
        internal static ConfigEntry<string> AnimStyle, AnimFreddy, AnimBonnie, AnimChica, AnimFoxy, AnimYellowBear, AnimExtra;
        internal static ConfigEntry<bool> SecretOtherMoons, SpawnOnOtherMoons;
        internal static ConfigEntry<int> SecretRarity, OtherMoonRarity, MapMaxLights;
        internal static ConfigEntry<string> PosterOverrides;
        internal static ConfigEntry<float> MapLightScale;
        internal static ConfigEntry<bool> UseFnafSounds, SoundPacksReplaceGame;

        /// <summary>
        /// Fixed values are not bound to the config file, so users cannot change them and they
        /// never show up as config entries.
        /// </summary>
        internal static readonly Fixed<bool>   UseFrightInterior = new Fixed<bool>(true);
        internal static readonly Fixed<string> FrightMapPath     = new Fixed<string>("maps/fazbears_fright_v2.bsp");
        internal static readonly Fixed<float>  FrightScale       = new Fixed<float>(1.4f);
        internal static readonly Fixed<float>  PizzeriaScale     = new Fixed<float>(1.4f);

        internal static readonly Fixed<bool>   UseGmodMap        = new Fixed<bool>(true);
        internal static readonly Fixed<string> GmodMapPath       = new Fixed<string>("maps/gm_freddypizzanights.bsp");

        /// <summary>
        /// The order is: set the statics, bind the settings, clean up the config, patch, then start
        /// the Runner.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // If the config file already holds this key, Bind returns the stored value. The
            // default here is used only when the key is missing.
            Aggression = Config.Bind("Animatronics", "Aggression", 1f,
                "Overall difficulty (like the FNAF night number). 0.5 = Night 1, 1 = Night 3, 2 = Night 5+. Scales speeds, how long they keep chasing and how fast Foxy leaves Pirate Cove.");
            ActivationDelay = Config.Bind("Animatronics", "ActivationDelay", 1f,
                "Multiplier for how long the animatronics stay on stage after you land on Fazbear before they start roaming.");
            SpawnOnOtherMoons = Config.Bind("Animatronics", "SpawnOnOtherMoons", true,
                "The animatronics can also crawl out of vents inside the facility on every other moon.");
            OtherMoonRarity = Config.Bind("Animatronics", "OtherMoonRarity", 12,
                "Spawn weight per animatronic on other moons (vanilla enemies use roughly 1-100).");
            SecretOtherMoons = Config.Bind("Extras", "SomethingElseOnOtherMoons", false,
                "Something else that lives under 87-Fazbear can also turn up inside the facilities of other moons. No spoilers.");
            SecretRarity = Config.Bind("Extras", "SomethingElseRarity", 8,
                "How often it turns up there (spawn weight, vanilla enemies use roughly 1-100).");
            // The comma-separated text is kept raw here. Parsing it into poster numbers and
            // pictures happens wherever PosterOverrides is read.
            PosterOverrides = Config.Bind("Map", "PosterOverrides", "",
                "Change individual posters in the pizzeria: number=picture, comma separated (e.g. \"7=bonnieposter, 12=foxyposter\"). Look at a poster and press Ctrl+F11 to see its number. Pictures: bonnieposter, chicaposter, chicaposter2, foxyposter, freddyposter, freddyposter2, celebrateposter2, rules1.");
            Volume = Config.Bind("Audio", "Volume", 0.8f, "Volume of the animatronics' footsteps, music and voices (0-1).");
            JumpscareVolume = Config.Bind("Audio", "JumpscareVolume", 0.9f, "Volume of the jumpscare scream (0-1).");
            MoonPrice = Config.Bind("Moon", "RoutePrice", 250, "Credits it costs to route to 87 Fazbear.");
            NightBrightness = Config.Bind("Moon", "NightBrightness", 1f,
                "Brightness of the moonlight and street lamps outside the pizzeria. Lower = scarier.");
            // With the defaults, the scrap range is 14 to 22 items. The two values are stored
            // separately, and nothing here checks that MinScrap does not exceed MaxScrap.
            MoonMinScrap = Config.Bind("Moon", "MinScrap", 14, "Minimum scrap on 87 Fazbear (pizzeria + facility below).");
            MoonMaxScrap = Config.Bind("Moon", "MaxScrap", 22, "Maximum scrap on 87 Fazbear.");
            Nights = Config.Bind("Moon", "Nights", 5,
                "Five Nights at Freddy's: the quota lasts this many days, and each day is a night on 87-Fazbear with the animatronics more dangerous than the last (night 1 easy, the last night hardest). Applies from the next new quota. 0 = vanilla deadline, no nights.");
            VanillaThreats = Config.Bind("Moon", "VanillaThreats", false,
                "Allow the usual Lethal Company threats on 87-Fazbear too: weather, outside/daytime monsters, indoor monsters and turrets/mines. Off = only the animatronics.");
            YellowBearAlways = Config.Bind("Moon", "YellowBearAlwaysSpawns", true,
                "Yellow Bear is always slumped in the kitchen. Turn off to give him a 35% chance instead.");

            // UseSourceModels, ScanInstalledGames and ModelSearchPaths are only declared here. Any
            // file searching is done by whatever reads these values.
            UseSourceModels = Config.Bind("Models", "UseSourceModels", true,
                "Use real FNAF models from your own Source Filmmaker / Garry's Mod install (e.g. Splinks' FNAF 1 pack from the Workshop) instead of the built-in ones. Nothing is shipped with the mod; it reads your local files.");
            ScanInstalledGames = Config.Bind("Models", "ScanInstalledGames", true,
                "Also look for extra content in your own Source Filmmaker / Garry's Mod / CS:S installs (e.g. original FNAF sounds, HL2/CS:S props for the map). The models and map ship with the mod either way.");
            ModelSearchPaths = Config.Bind("Models", "ExtraSearchFolders", "",
                "Extra folders (separated by ;) that contain models/ and materials/ subfolders. SFM's workshop/usermod and Garry's Mod are found automatically, and so is BepInEx/config/LethalFazbearModels.");
            // Each model path is relative to a search folder. An empty string means the built-in
            // model is used for that character.
            ModelFreddy = Config.Bind("Models", "Freddy", "models/splinks/fnaf/freddy/freddy.mdl", "Model path (relative to a search folder). Empty = built-in model.");
            ModelBonnie = Config.Bind("Models", "Bonnie", "models/splinks/fnaf/bonnie/bonnie.mdl", "Model path. Empty = built-in model.");
            ModelChica = Config.Bind("Models", "Chica", "models/splinks/fnaf/chica/chica.mdl", "Model path. Empty = built-in model.");
            ModelFoxy = Config.Bind("Models", "Foxy", "models/splinks/fnaf/foxy/foxy.mdl", "Model path. Empty = built-in model.");
            ModelYellowBear = Config.Bind("Models", "YellowBear", "models/splinks/fnaf/golden_freddy/golden_freddy.mdl", "Model path. Empty = built-in model.");
            ModelSpringtrap = Config.Bind("Models", "Extra", "models/mistberg/springtrap.mdl", "Model path for the extra character. Empty = built-in model.");

            // Style is a free-form string, so a typo is accepted silently. How an unknown value is
            // handled depends on the code that reads AnimStyle.
            AnimStyle = Config.Bind("Animations", "Style", "PillModels",
                "Which animatronic models and motion to use. PillModels = the models and animations of Fazbear's Ultimate Pill Pack Remaster (Penkeh.mdl, models by RynFox). Retarget = the I6NIS/Splinks FNAF 1 models moved by the pill pack animations. Procedural = Splinks models with the mod's built-in motion.");
            AnimFreddy = Config.Bind("Animations", "Freddy", "models/speps/pill/freddy.mdl", "Model the animations are taken from.");
            AnimBonnie = Config.Bind("Animations", "Bonnie", "models/speps/pill/bonnie.mdl", "Model the animations are taken from.");
            AnimChica = Config.Bind("Animations", "Chica", "models/speps/pill/chica.mdl", "Model the animations are taken from.");
            AnimFoxy = Config.Bind("Animations", "Foxy", "models/speps/pill/foxy.mdl", "Model the animations are taken from.");
            AnimYellowBear = Config.Bind("Animations", "YellowBear", "models/speps/pill/freddy.mdl", "Model the animations are taken from (its golden set).");
            AnimExtra = Config.Bind("Animations", "Extra", "models/speps/pill/bonnie.mdl", "Model the extra character's animations are taken from.");
            ModelTextureSize = Config.Bind("Models", "MaxTextureSize", 2048, "Largest texture size loaded from the models (lower = less memory).");
            ModelNormalMaps = Config.Bind("Models", "NormalMaps", true,
                "Load the models' normal maps (surface detail).");
            // LightBrightness, MaxLights and PosterOverrides sit in the [Map] section too. They
            // are bound before DropOldMapSettings runs, so they count as live keys and are not
            // removed.
            MapLightScale = Config.Bind("Map", "LightBrightness", 1f, "Brightness of the imported map's lights.");
            MapMaxLights = Config.Bind("Map", "MaxLights", 140,
                "Most realtime lights created from the map (lower = faster).");

            UseFnafSounds = Config.Bind("Audio", "UseFnafSounds", true,
                "On: FNAF sounds (screams, laugh, music box, footsteps, Phone Guy...) from the FNAF sound packs (FnafSoundsOverhaul, FNAF Sounds and Music) and your Garry's Mod content if you have it. Off: Lethal Company's own sounds instead. Your own files in LethalFazbearSounds play either way.");
            SoundPacksReplaceGame = Config.Bind("Audio", "LetSoundPacksReplaceGameSounds", false,
                "The FNAF sound packs LethalFazbear uses (FnafSoundsOverhaul, FNAF Sounds and Music) normally also replace Lethal Company's own sounds everywhere. Off (default): they don't, and LethalFazbear just uses their files for the animatronics. On: the packs work as usual.");

            // This call must come after every Bind. A key leaves the orphaned set only once it is
            // bound, so running the cleanup earlier would delete the live [Map] settings above.
            DropOldMapSettings();

            // The plugin Guid serves as the Harmony id.
            var harmony = new Harmony(Guid);
            // PatchAll applies every Harmony patch class declared in this plugin's assembly.
            harmony.PatchAll(typeof(Plugin).Assembly);
            // SoundPackCompat gets the same Harmony instance, so any patches it adds share the
            // plugin's id.
            SoundPackCompat.Init(harmony);
            // The Runner is created last, so its per-frame work starts only after the config and
            // patches are in place.
            Runner.Create();
            Log.LogInfo("LethalFazbear " + Version + " loaded. Route to 87 Fazbear from the terminal.");
        }

        // Removes [Map] entries left in the config file that are no longer bound to any setting,
        // then saves the file if anything was removed.
        private void DropOldMapSettings()
        {
            // Any error in the reflection or the save is caught and logged at debug level. A
            // cleanup failure therefore never stops Awake from patching and creating the Runner.
            try
            {
                // OrphanedEntries is reached by name through reflection. If the property is not
                // found, ?. gives null; if it has another type, the as cast gives null. Either way
                // the method returns without doing anything.
                var orphaned = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(Config)
                    as Dictionary<ConfigDefinition, string>;
                if (orphaned == null) return;
                int removed = 0;
                // The keys are copied into a new list first, because removing entries from the
                // dictionary while looping over it directly would throw an
                // InvalidOperationException.
                foreach (var d in new List<ConfigDefinition>(orphaned.Keys))
                    if (d.Section == "Map") { orphaned.Remove(d); removed++; }
                // The file is saved only when something was removed, so an unchanged config is not
                // rewritten on every launch.
                if (removed > 0)
                {
                    Config.Save();
                    Log.LogInfo("Removed " + removed + " old [Map] settings from the config.");
                }
            }
            catch (Exception e) { Log.LogDebug("config cleanup: " + e.Message); }
        }
    }

    // Read-only holder for a fixed value.
    internal sealed class Fixed<T>
    {
        /// <summary>
        /// The property is get-only and set once in the constructor, so the value cannot change
        /// after construction.
        /// </summary>
        public T Value { get; }
        public Fixed(T v) { Value = v; }
    }

    // Small always-present object for per-frame tasks.
    internal class Runner : MonoBehaviour
    {
        /// <summary>
        /// This holds the single Runner made by Create. It stays null until Plugin.Awake calls
        /// Create.
        /// </summary>
        internal static Runner Instance;
        internal static void Create()
        {
            // DontDestroyOnLoad keeps the object alive across scene loads. HideAndDontSave hides
            // it from the hierarchy and keeps it out of saved scenes.
            var go = new GameObject("LethalFazbear.Runner");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            Instance = go.AddComponent<Runner>();
        }
        /// <summary>
        /// Unity calls this once per frame on the persistent object. The three calls run in a fixed
        /// order: network registration first, then DevMode, then the clock.
        /// </summary>
        private void Update()
        {
            // This runs every frame, which lets FazNet retry registration until it succeeds and
            // repeat it after later changes, rather than attempting it only once at startup.
            FazNet.EnsureRegistered();
            DevMode.Update();
            FazbearClock.Update();
        }
    }
}
