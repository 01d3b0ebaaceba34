using HarmonyLib;

namespace LethalFazbear
{
    // Hooks into the game's startup and round lifecycle.

    [HarmonyPatch]
    internal static partial class Patches
    {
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

        [HarmonyPatch(typeof(RoundManager), "SpawnScrapInLevel")]
        [HarmonyPostfix]
        private static void SpawnScrapInLevel() { MoonRuntime.SpawnAnimatronics(); }
    }
}
