using HarmonyLib;
using UnityEngine;

namespace LethalFazbear;

/// <summary>
/// The night clock: while we're on 87-Fazbear, the clock is shown in 12-hour form. We map the game's
/// day-night 0..1 onto eight fake hours, 10:00pm..6:00am. 12:00am arrives a little way in and brings a
/// tip; 6:00am is the end of the night, with the chime and a "Night complete" tip.
/// </summary>
[HarmonyPatch]
internal static class FazbearClock
{
    /// <summary>Where 12:00am falls on the day-night scale (0=10:00pm, 1=6:00am). 0.25 = 2 fake hours in.</summary>
    public const float NightStart = 0.25f;

    private static bool announced12;
    private static bool played6;

    public static float T
    {
        get { return TimeOfDay.Instance != null ? TimeOfDay.Instance.normalizedTimeOfDay : 0f; }
    }

    public static bool IsNight
    {
        get { return DevMode.ForceNight || T >= NightStart; }
    }

    [HarmonyPatch(typeof(HUDManager), "SetClock")]
    [HarmonyPostfix]
    private static void SetClock(HUDManager __instance, float timeNormalized, bool createNewLine)
    {
        if (!MoonRuntime.OnFazbear || __instance.clockNumber == null) return;
        // 1320 minutes is 22:00, and 480 minutes spans the eight fake hours; for example 0.5 gives
        // 1320 + 240 = 1560, which is 2:00 AM.
        int total = 1320 + (int)(Mathf.Clamp01(timeNormalized) * 480f);
        int h = (total / 60) % 24;
        int m = total % 60;

        string sep = createNewLine ? "\n" : " ";
        // 12-hour form: hour 0 and hour 12 both show as 12, and hours of 12 or more get PM.
        int h12 = h % 12;
        if (h12 == 0) h12 = 12;
        __instance.clockNumber.text = $"{h12}:{m:00}{sep}{(h >= 12 ? "PM" : "AM")}";
    }

    /// <summary>HUDManager.Update postfix: night-start tip, the 6 AM cues, and the reset on ship/new day.</summary>
    public static void Update()
    {
        if (TimeOfDay.Instance == null || StartOfRound.Instance == null) return;
        float t = T;
        // Time jumping back by more than half a day is treated as a new day, so both cues can fire
        // again.
        if (StartOfRound.Instance.inShipPhase || t < lastT - 0.5f) { announced12 = false; played6 = false; }
        lastT = t;
        // The flags are reset even off 87-Fazbear, so moving to another moon and back cannot leave
        // them stale.
        if (!MoonRuntime.OnFazbear || StartOfRound.Instance.inShipPhase) return;
        if (!announced12 && t >= NightStart)
        {
            announced12 = true;
            try { HUDManager.Instance.DisplayTip("12:00 AM", "The animatronics are in free-roaming mode. Survive until 6 AM.", true, false, "LC_Tip1"); } catch { }
            Play("garble", 0.5f);
        }

        // The check uses 0.995 rather than 1, so the cue still fires if the day ends before the
        // value reaches exactly 1.
        if (!played6 && t >= 0.995f)
        {
            played6 = true;
            Play("chime", 1f);
            try { HUDManager.Instance.DisplayTip("6:00 AM", "Night complete.", false, false, "LC_Tip1"); } catch { }
        }
    }

    private static void Play(string name, float vol)
    {
        AudioClip clip = FnafAudio.Get(name) ?? (name == "chime" ? Sfx.Chimes() : null);
        if (clip == null) return;
        // The runner's AudioSource is reused, or one is added on first use; spatialBlend 0 makes
        // it play as 2D.
        var src = Runner.Instance.GetComponent<AudioSource>() ?? Runner.Instance.gameObject.AddComponent<AudioSource>();
        src.spatialBlend = 0f;
        if (Registry.MixerGroup != null) src.outputAudioMixerGroup = Registry.MixerGroup;
        src.PlayOneShot(clip, vol * Plugin.Volume.Value);
    }

    private static float lastT = -1f;
}
