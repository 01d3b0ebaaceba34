using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace LethalFazbear
{
    /// Some other mods replace the game's audio with their own packs. The mod reads
    /// its own sounds from two of those packs, so their game-wide replacements are
    /// turned off here, unless SoundPacksReplaceGame asks to keep them:
    ///
    ///   * the Sound API pack "ATRK_FNAFSOUNDS" - its config values are forced off.
    ///   * the CustomSounds folder "FnafSoundsOverhaul" - its loading is skipped.
    internal static class SoundPackCompat
    {
        private const string AtrkPack = "ATRK_FNAFSOUNDS";
        private const string OverhaulFolder = "FnafSoundsOverhaul";

        public static void Init(Harmony harmony)
        {
            // SoundPacksReplaceGame leaves both packs as they are.
            if (Plugin.SoundPacksReplaceGame.Value)
            {
                return;
            }

            // Sound API: every config value the pack reads through TryGetConfigValue
            // that is a bool comes back as false.
            try
            {
                // Looked up by reflection so the mod neither needs nor references Sound API when
                // it is not installed.
                Type pack = FindAssembly("me.loaforc.soundapi")
                    ?.GetType("loaforcsSoundAPI.SoundPacks.Data.SoundPack");
                MethodInfo read = pack?.GetMethod("TryGetConfigValue",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (read != null)
                {
                    // The patch applies to every pack; the postfix itself limits the change to the
                    // named pack.
                    harmony.Patch(read, postfix: new HarmonyMethod(typeof(SoundPackCompat),
                        nameof(PackConfigPostfix)));
                    Plugin.Log.LogInfo("FNAF Sounds and Music: its game-wide sound replacements are off (LethalFazbear still uses its files).");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Couldn't hook loaforcsSoundAPI: " + ex.Message);
            }

            // CustomSounds: its loaders that take a path first skip the pack's folder.
            try
            {
                Type plugin = FindAssembly("CustomSounds")?.GetType("CustomSounds.Plugin");
                int skipped = 0;
                foreach (string name in new[] { "ProcessDirectory", "ProcessSoundFiles" })
                {
                    MethodInfo load = plugin?.GetMethod(name,
                        BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (load == null)
                    {
                        continue;
                    }
                    var p = load.GetParameters();
                    // Only loaders whose first argument is a path string can be patched, because
                    // the prefix reads argument 0.
                    if (p.Length > 0 && p[0].ParameterType == typeof(string))
                    {
                        harmony.Patch(load, prefix: new HarmonyMethod(typeof(SoundPackCompat),
                            nameof(SkipOverhaulFolder)));
                        skipped++;
                    }
                }
                if (skipped > 0)
                {
                    Plugin.Log.LogInfo("FnafSoundsOverhaul: its game-wide sound replacements are off (LethalFazbear still uses its files).");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Couldn't hook CustomSounds: " + ex.Message);
            }
        }

        private static void PackConfigPostfix(object __instance, [HarmonyArgument(1)] ref object value,
            ref bool __result)
        {
            // Leaves failed reads and non-bool values untouched.
            if (!__result || !(value is bool))
            {
                return;
            }
            try
            {
                // The pack's name is read by reflection on every call; if the name is missing,
                // nothing matches and the value stays as read.
                string name = AccessTools.Property(__instance.GetType(), "Name")?.GetValue(__instance) as string;
                if (name == AtrkPack)
                {
                    value = false;
                }
            }
            catch
            {
                // Left on default if the pack's shape ever changes.
            }
        }

        /// <summary>
        /// Returning false makes Harmony skip the original loader for any path that contains the
        /// folder name, in any case.
        /// </summary>
        private static bool SkipOverhaulFolder([HarmonyArgument(0)] string path)
        {
            return path == null || path.IndexOf(OverhaulFolder, StringComparison.OrdinalIgnoreCase) < 0;
        }

        internal static Assembly FindAssembly(string name)
        {
            // Returns null when the assembly is not loaded, and the null-conditional calls in Init
            // then do nothing.
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
        }
    }
}
