using HarmonyLib;
using UnityEngine;

namespace LethalFazbear;

/// <summary>
/// Nights: the quota deadline lasts as many days as Plugin.Nights says (up to 10; 0 leaves the game's
/// own length). Tracks which night of the quota it is, gives a difficulty factor that rises night by
/// night, and keeps saves consistent when the setting changes between sessions.
/// </summary>
[HarmonyPatch]
internal static class FiveNights
{
    private const string SaveKey = "LethalFazbear_QuotaDays";

    /// <summary>Deadline length the mod wants (0 = leave the game's own).</summary>
    public static int Count => Mathf.Clamp(Plugin.Nights.Value, 0, 10);

    /// <summary>Days left until the deadline, rounded up (with a small tolerance).</summary>
    private static int DaysLeft(TimeOfDay tod) => Mathf.CeilToInt(tod.timeUntilDeadline / Mathf.Max(1f, tod.totalTime) - 1e-3f);

    /// <summary>
    /// The current night, 1-based (1 = the first day of the quota, Count = the last one before
    /// the deadline). Without our setting, the game's deadlineDaysAmount is the total.
    /// </summary>
    public static int Current
    {
        get
        {
            TimeOfDay tod = TimeOfDay.Instance;
            if (tod == null || tod.quotaVariables == null) return 1;
            int total = Count > 0 ? Count : Mathf.Max(1, tod.quotaVariables.deadlineDaysAmount);
            // With 5 nights and 5 days left this is night 1; with 1 day left it is night 5.
            return Mathf.Clamp(total - DaysLeft(tod) + 1, 1, total);
        }
    }

    /// <summary>
    /// Difficulty steps across the quota: the first night uses the first value, the last night the
    /// last one, and the nights in between are interpolated.
    /// </summary>
    private static readonly float[] factor = { 0.55f, 0.8f, 1.05f, 1.3f, 1.55f };

    public static float Factor
    {
        get
        {
            if (Count <= 0) return 1f;          // setting off: no scaling
            int night = Current;
            // Checked before dividing, since Count - 1 would be zero.
            if (Count == 1) return 1f;
            // This maps nights 1..Count onto the table's indices 0..4; with Count 3, night 2 gives
            // f = 2, which is 1.05.
            float f = (night - 1f) / (Count - 1) * (factor.Length - 1);
            int i = Mathf.Clamp(Mathf.FloorToInt(f), 0, factor.Length - 2);
            return Mathf.Lerp(factor[i], factor[i + 1], f - i);
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "Start")]
    [HarmonyPostfix]
    private static void SetDeadline()
    {
        TimeOfDay tod = TimeOfDay.Instance ?? Object.FindObjectOfType<TimeOfDay>();
        if (tod == null || tod.quotaVariables == null || Count <= 0) return;
        tod.quotaVariables.deadlineDaysAmount = Count;
        Plugin.Log.LogInfo($"Five nights: the quota lasts {Count} days.");
    }

    /// <summary>
    /// Before the saved settings are applied: remember the game's deadline length (3 if unknown) and
    /// put ours in its place.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "SetTimeAndPlanetToSavedSettings")]
    [HarmonyPrefix]
    private static void BeforeLoad(out int __state)
    {
        TimeOfDay tod = TimeOfDay.Instance ?? Object.FindObjectOfType<TimeOfDay>();
        // __state carries the pre-load length into AfterLoad, as a fallback for saves made without
        // our key.
        __state = tod?.quotaVariables != null ? tod.quotaVariables.deadlineDaysAmount : 3;
        // The value is set before the saved settings are applied, so loading works from our
        // length.
        if (tod?.quotaVariables != null && Count > 0) tod.quotaVariables.deadlineDaysAmount = Count;
    }

    /// <summary>
    /// If the save was made with a different deadline length, rescale the time left so the nights
    /// already played still count. A save without our SaveKey is taken to have used the length
    /// remembered before loading.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "SetTimeAndPlanetToSavedSettings")]
    [HarmonyPostfix]
    private static void AfterLoad(int __state)
    {
        try
        {
            TimeOfDay tod = TimeOfDay.Instance ?? Object.FindObjectOfType<TimeOfDay>();
            string save = GameNetworkManager.Instance?.currentSaveFileName;
            if (tod == null || Count <= 0 || string.IsNullOrEmpty(save)) return;
            if (!ES3.KeyExists("DeadlineTime", save)) return; // a brand new save: day one, untouched
            int saved = ES3.Load(SaveKey, save, __state);    // the setting the save said
            // Read the deadline BEFORE we touch it: at this point it is what the save put there.
            int daysLeft = DaysLeft(tod);
            if (saved == Count || daysLeft <= 0) return;     // nothing changed, or broken data
            // Nights already played, counted under the saved length: a 3-day save with 2 days left
            // means 1 night played; with Count 5 that leaves 4 days.
            int nights = Mathf.Clamp(saved - daysLeft, 0, Count - 1);
            tod.timeUntilDeadline = (Count - nights) * tod.totalTime;
            tod.daysUntilDeadline = Count - nights;
            Plugin.Log.LogInfo($"Five nights: this quota was {saved} days long; now {Count} (night {nights + 1}).");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Five nights: couldn't adjust the quota: " + e.Message);
        }
    }

    /// <summary>
    /// Remember the deadline length with the save (host only), so a later load can tell whether
    /// the setting was changed.
    /// </summary>
    [HarmonyPatch(typeof(GameNetworkManager), "SaveGameValues")]
    [HarmonyPostfix]
    private static void Save(GameNetworkManager __instance)
    {
        try
        {
            TimeOfDay tod = TimeOfDay.Instance;
            if (tod?.quotaVariables == null || !__instance.isHostingGame) return;
            // The value stored is the deadline length in force, which is Count whenever the
            // setting is on.
            ES3.Save(SaveKey, tod.quotaVariables.deadlineDaysAmount, __instance.currentSaveFileName);
        }
        catch { }
    }

    /// <summary>Shows the current night as a tip (a warning on the last one).</summary>
    public static void AnnounceNight()
    {
        if (Count <= 0) return;
        HUDManager.Instance?.DisplayTip("87-Fazbear",
            $"Night {Current}" + (Current >= Count ? " - the last one." : ""), Current >= Count);
    }
}
