using HarmonyLib;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using System;
using System.IO.Compression;
using System.Xml.Serialization;
using GameNetcodeStuff;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace LethalFazbear
{
    // Hooks into the game's startup and round lifecycle.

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
            // An audio failure is logged and does not stop prefab registration below.
            try { FnafAudio.StartLoading(); }
            catch (Exception e) { Plugin.Log.LogError("FNAF sound loading failed: " + e); }
            // Prefabs are registered only when a NetworkManager exists at this point.
            if (NetworkManager.Singleton != null) Registry.RegisterNetworkPrefabs(NetworkManager.Singleton);
        }

        // registers the moon and the runtime content once the round object exists
        [HarmonyPatch(typeof(StartOfRound), "Awake")]
        [HarmonyPostfix]
        private static void StartOfRoundAwake(StartOfRound __instance)
        {
            FazbearMoon.Register(__instance);
            Registry.OnStartOfRound(__instance);
        }

        // adds the moon to the terminal
        [HarmonyPatch(typeof(Terminal), "Awake")]
        [HarmonyPostfix]
        private static void TerminalAwake(Terminal __instance) { FazbearMoon.AddToTerminal(__instance); }

        // one decision for the whole moon, taken at launch by the host
        // and broadcast to every client
        [HarmonyPatch(typeof(StartOfRound), "StartGame")]
        [HarmonyPrefix]
        private static void StartGame(StartOfRound __instance)
        {
            // Clients return here and take the mode from the host's broadcast.
            if (!__instance.IsServer) return;
            // Mode 1 needs both the setting and the map to be available on the host.
            FazNet.BroadcastMapMode(Plugin.UseGmodMap.Value && PizzeriaBuilder.MapAvailable() ? 1 : 0);
        }

        [HarmonyPatch(typeof(RoundManager), "GenerateNewFloor")]
        [HarmonyPrefix]
        private static void GenerateNewFloor() { MoonRuntime.OnGenerateNewFloor(); }

        // on this moon, inside hazards are skipped unless VanillaThreats is on;
        // the animatronics are spawned after the scrap
        [HarmonyPatch(typeof(RoundManager), "SpawnMapObjects")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool SpawnMapObjects(RoundManager __instance)
        {
            // Returning true lets the game spawn hazards as usual; false skips SpawnMapObjects
            // entirely. First priority lets this decide before other prefixes.
            if (FazbearMoon.Level == null || __instance.currentLevel != FazbearMoon.Level
                || Plugin.VanillaThreats.Value) return true;
            Plugin.Log.LogInfo("Fazbear: no hazards inside (VanillaThreats is off).");
            return false;
        }
        [HarmonyPatch(typeof(RoundManager), "SpawnScrapInLevel")]
        [HarmonyPostfix]
        private static void SpawnScrapInLevel() { MoonRuntime.SpawnAnimatronics(); }
    }
}
