using HarmonyLib;

namespace LethalFazbear
{
    [HarmonyPatch]
    internal static partial class Patches
    {
        // Network prefabs must be registered before the network manager finishes starting,
        // which is why this hooks GameNetworkManager rather than a later point.
        [HarmonyPatch(typeof(GameNetworkManager), "Start")]
        [HarmonyPostfix]
        private static void GameNetworkManagerStart()
        {
            // Content is registered before network prefabs, which registration relies on.
            Registry.Init();
            // A failure in sound loading is logged so prefab registration below still runs.
            try { FnafAudio.StartLoading(); }
            catch (System.Exception e) { Plugin.Log.LogError("FNAF sound loading failed: " + e); }
            // Prefabs are registered only if a network manager already exists at this point.
            if (Unity.Netcode.NetworkManager.Singleton != null)
                Registry.RegisterNetworkPrefabs(Unity.Netcode.NetworkManager.Singleton);
        }

        // On the Fazbear moon, the game's inside hazards are skipped unless VanillaThreats is on.
        [HarmonyPatch(typeof(RoundManager), "SpawnMapObjects")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool SpawnMapObjects(RoundManager __instance)
        {
            // Returning true lets the original run. That happens on other moons, before the moon
            // is registered, or when VanillaThreats is on.
            if (FazbearMoon.Level == null || __instance.currentLevel != FazbearMoon.Level
                || Plugin.VanillaThreats.Value)
                return true;
            Plugin.Log.LogInfo("Fazbear: no hazards inside (VanillaThreats is off).");
            // Returning false skips the game's method entirely. Priority.First makes this run
            // before other mods' prefixes.
            return false;
        }
    }
}
