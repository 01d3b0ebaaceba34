using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LethalFazbear
{
    [HarmonyPatch]
    internal static class Patches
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

        [HarmonyPatch(typeof(StartOfRound), "Awake")]
        [HarmonyPostfix]
        private static void StartOfRoundAwake(StartOfRound __instance)
        {
            FazbearMoon.Register(__instance);
            Registry.OnStartOfRound(__instance);
        }

        // Adds the moon to the terminal.
        [HarmonyPatch(typeof(Terminal), "Awake")]
        [HarmonyPostfix]
        private static void TerminalAwake(Terminal __instance) => FazbearMoon.AddToTerminal(__instance);

        // When a game starts, the server tells every client which map mode to use.
        [HarmonyPatch(typeof(StartOfRound), "StartGame")]
        [HarmonyPrefix]
        private static void StartGame(StartOfRound __instance)
        {
            // Only the server decides. Clients receive the mode it broadcasts.
            if (!__instance.IsServer) return;
            // Mode 1 requires both the setting and an available map. Otherwise 0.
            FazNet.BroadcastMapMode(Plugin.UseGmodMap.Value && PizzeriaBuilder.MapAvailable() ? 1 : 0);
        }

        [HarmonyPatch(typeof(RoundManager), "GenerateNewFloor")]
        [HarmonyPrefix]
        private static void GenerateNewFloor() => MoonRuntime.OnGenerateNewFloor();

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

        // Animatronics are spawned once the scrap has been placed.
        [HarmonyPatch(typeof(RoundManager), "SpawnScrapInLevel")]
        [HarmonyPostfix]
        private static void SpawnScrapInLevel() => MoonRuntime.SpawnAnimatronics();
    }
}
