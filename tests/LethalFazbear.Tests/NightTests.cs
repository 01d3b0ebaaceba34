/*
 * Tests the five-night mode. The quota deadline becomes a night count saved under the mod's own
 * key, with a difficulty factor that rises night by night, and saves made with another quota
 * length are converted. Only on the moon does the clock run 10 PM to 6 AM with its hour cues, and
 * the planets and sun are hidden there. Save contents are set through the stubbed ES3 before each
 * new game.
 */
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace LethalFazbear.Tests
{
    public class NightTests
    {
        const string Save = "LCSaveFile1";

        // A new game on an empty save file, with the given keys already saved in it.
        static void NewGameOnSave(params (string key, int value)[] saved)
        {
            // The file is deleted first so only the listed keys are in it, and keepSave makes
            // NewGame start from that file.
            TestHost.Load();
            ES3.DeleteFile(Save);
            foreach (var (key, value) in saved) ES3.Save(key, value, Save);
            TestHost.NewGame(keepSave: true);
        }

        static TimeOfDay Clock => GameBoot.Clock;

        static void ClockAt(float normalized)
        {
            // Sets the time as a share of the day's total, then runs two engine steps before the
            // checks.
            Clock.currentDayTime = Clock.totalTime * normalized;
            StubEngine.Step();
            StubEngine.Step();
        }

        [Fact]
        public void FiveNightsMakeTheQuotaWithANightClockThatGetsHarderEachNight()
        {
            NewGameOnSave();
            Assert.Equal(5, Clock.quotaVariables.deadlineDaysAmount);
            Assert.Equal(5, Clock.daysUntilDeadline);
            TestHost.LandOnFazbear();
            Assert.True(TestHost.Logged("Night 1 of 5, difficulty x0.55."));
            Clock.sunDirect.enabled = true;
            ClockAt(0.5f);
            // The night runs eight hours, from 10 PM to 6 AM, so halfway is 2:00 AM.
            Assert.Equal("2:00\nAM", GameBoot.Hud.clockNumber.text);
            Assert.False(Clock.sunDirect.enabled, "the sun came back over the pizzeria");

            GameBoot.EndDay();
            Assert.True(StartOfRound.Instance.inShipPhase);
            // Ending night 1 saves quota length 5 under the mod's key and four days' worth of
            // total time as DeadlineTime.
            Assert.Equal(5, ES3.Load("LethalFazbear_QuotaDays", Save, 0));
            Assert.Equal(4 * (int)Clock.totalTime, ES3.Load("DeadlineTime", Save, 0));
            Assert.Equal(2, FiveNights.Current);
            ManualLogSource.StubLines.Clear();
            TestHost.LandOnFazbear();
            Assert.True(TestHost.Logged("Night 2 of 5, difficulty x0.80."));
            Assert.Empty(StubEngine.LoggedExceptions);
        }

        [Fact]
        public void TheDifficultyRisesAcrossTheNightsOfTheSetting()
        {
            TestHost.NewGame();
            int nights = Plugin.Nights.Value;
            try
            {
                float At(int setting, int daysLeft)
                {
                    Plugin.Nights.Value = setting;
                    Clock.timeUntilDeadline = daysLeft * Clock.totalTime - 0.5f;
                    return FiveNights.Factor;
                }
                // With 5 nights the factor starts at 0.55 and rises 0.25 a night to 1.55.
                // timeUntilDeadline sits just under whole days, so d days left means night 6 - d.
                Assert.Equal(new[] { 0.55f, 0.8f, 1.05f, 1.3f, 1.55f }, new[] { 5, 4, 3, 2, 1 }.Select(d => At(5, d)).ToArray());
                Assert.Equal(5, FiveNights.Current);
                // With 3 nights the same range is split into steps of 0.5.
                Assert.Equal(new[] { 0.55f, 1.05f, 1.55f }, new[] { 3, 2, 1 }.Select(d => At(3, d)).ToArray());
                // A setting of 12 is held to 10 nights, and the last night is still 1.55.
                Assert.Equal(1.55f, At(12, 1));
                Assert.Equal(10, FiveNights.Count);
                // Settings of 1 and 0 give a flat factor of 1.
                Assert.Equal(1f, At(1, 1));
                Assert.Equal(1f, At(0, 1));
                // With a 3-day quota and exactly one day left, it is night 3.
                Clock.quotaVariables.deadlineDaysAmount = 3;
                Clock.timeUntilDeadline = Clock.totalTime;
                Assert.Equal(3, FiveNights.Current);
            }
            finally { Plugin.Nights.Value = nights; }
        }

        [Fact]
        public void ASaveFromAnotherQuotaLengthKeepsTheNightsAlreadyPlayed()
        {
            // Three-day quota (the mod's key) with one night played: night 2 of 5 now.
            NewGameOnSave(("DeadlineTime", 2 * 1080), ("LethalFazbear_QuotaDays", 3));
            // One night played leaves four of the five, so days until deadline is 4 and it is
            // night 2.
            Assert.Equal(4, Clock.daysUntilDeadline);
            Assert.True(TestHost.Logged("this quota was 3 days long; now 5 (night 2)"));
            Assert.Equal(2, FiveNights.Current);

            // A save from before the mod: the game's own three days, two played.
            NewGameOnSave(("DeadlineTime", 1 * 1080));
            // Without the mod's key the quota counts as three days; two played leave three of
            // five, night 3.
            Assert.Equal(3, Clock.daysUntilDeadline);
            Assert.Equal(3, FiveNights.Current);

            // Saved with the same length: left as it is.
            NewGameOnSave(("DeadlineTime", 2 * 1080), ("LethalFazbear_QuotaDays", 5));
            Assert.Equal(2, Clock.daysUntilDeadline);
            Assert.False(TestHost.Logged("this quota was"));
        }

        [Fact]
        public void TheClockShowsTheNightHoursOnlyOnTheMoonWithItsCuesOncePerNight()
        {
            NewGameOnSave();
            // Before landing the clock keeps the game's normal reading.
            Assert.Equal("12:00\nPM", GameBoot.Hud.SetClock(1f / 3f, 18f));
            TestHost.LandOnFazbear();
            var hud = GameBoot.Hud;
            string Text(float t, bool newLine = true) { hud.SetClock(t, 18f, newLine); return hud.clockNumber.text; }
            // On the moon 0 reads 10 PM, each eighth adds an hour and 1 reads 6 AM; without
            // newLine a space replaces the line break.
            Assert.Equal(new[] { "10:00\nPM", "11:00 PM", "12:00\nAM", "6:00\nAM" }, new[] { Text(0f), Text(0.125f, false), Text(0.25f), Text(1f) });

            ClockAt(0.24f);
            // The midnight tip appears only once the clock passes 0.25.
            Assert.NotEqual("12:00 AM", hud.lastTipHeader);
            ClockAt(0.26f);
            Assert.Equal("12:00 AM", hud.lastTipHeader);
            // Half a second more at the same time shows no second tip.
            int tips = hud.tipsShown;
            StubEngine.Run(0.5f);
            Assert.Equal(tips, hud.tipsShown);
            AudioSource.StubPlayed.Clear();
            // Near the end of the night the 6:00 AM tip shows with a single chime.
            ClockAt(0.996f);
            Assert.Equal("6:00 AM", hud.lastTipHeader);
            Assert.Single(AudioSource.StubPlayed, p => p.clip.Contains("chime"));

            // The next day on the moon the cues come again.
            GameBoot.EndDay();
            // The header is cleared so the next landing's midnight tip can be seen.
            hud.lastTipHeader = "";
            TestHost.LandOnFazbear();
            ClockAt(0.3f);
            Assert.Equal("12:00 AM", hud.lastTipHeader);
        }

        [Fact]
        public void TheNightKeeperHidesThePlanetsUntilThePizzeriaGoes()
        {
            NewGameOnSave();
            var planet = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // A sphere under the planet props must be hidden while on the moon and shown again
            // once the ship has left.
            planet.transform.SetParent(GameObject.Find("Environment/SpaceProps/Planets").transform, false);
            var look = planet.GetComponent<Renderer>();
            TestHost.LandOnFazbear();
            StubEngine.Run(1f);
            Assert.False(look.enabled);
            Assert.False(Clock.sunIndirect.enabled);
            GameBoot.Leave();
            StubEngine.Step();
            Assert.True(look.enabled, "the planet stayed hidden after the ship left");
        }
    }
}
