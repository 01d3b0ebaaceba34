/*
 * Checks that Registry.OnStartOfRound adds the animatronics to the enemy lists of the game's other
 * moons, and what follows from that. The tests also check that the rarity and on/off settings
 * shape those entries, that a repeated call adds nothing twice, and that a vent spawn on such a
 * moon works. Each test starts from TestHost.NewGame. Settings are process-wide, so any test that
 * changes one saves it first and puts it back in a finally block.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace LethalFazbear.Tests
{
    // The animatronics on the other moons (Registry.OnStartOfRound at StartOfRound.Awake), and the hidden extra one.
    public class OtherMoonsTests
    {
        /// <summary>
        /// Keeps only the level's entries whose enemyType is one of Registry.AllTypes, so the
        /// game's own enemies on that moon are ignored.
        /// </summary>
        static SpawnableEnemyWithRarity[] Ours(SelectableLevel level) =>
            level.Enemies.Where(e => Registry.AllTypes.Contains(e.enemyType)).ToArray();

        [Fact]
        public void TheAnimatronicsJoinTheOtherMoonsAndOneComesOutOfAVentThere()
        {
            // A fixed seed makes the vent's choice of enemy, and when it spawns, repeat from run
            // to run.
            Random.InitState(5);
            // Saved here so the finally block can put it back for the tests that run after this
            // one.
            float delay = Plugin.ActivationDelay.Value;
            try
            {
                // Shortened for this test only, so the run does not wait out the usual delay.
                Plugin.ActivationDelay.Value = 0.05f;
                TestHost.NewGame();
                SelectableLevel vow = GameBoot.Round.levels.First(l => l.sceneName == "Level3Vow");
                var ours = Ours(vow);
                // With default settings, Vow gets five of ours at rarity 12 each and never
                // Springtrap; the company building and Fazbear's own moon get none.
                Assert.Equal(5, ours.Length);
                Assert.All(ours, e => Assert.Equal(12, e.rarity));
                Assert.DoesNotContain(ours, e => Registry.IsSpringtrap(e.enemyType));
                Assert.Empty(Ours(GameBoot.Round.levels.First(l => l.sceneName == "CompanyBuilding")));
                Assert.Empty(Ours(FazbearMoon.Level));

                // Routing through the terminal and then landing is what makes Vow the current
                // level, as the next asserts check.
                GameBoot.TerminalInput("route vow");
                GameBoot.TerminalInput("confirm");
                Assert.True(GameBoot.Land());
                Assert.Same(vow, RoundManager.Instance.currentLevel);
                // Nothing of ours exists right after landing, so any animatronic found later must
                // have come from a spawn.
                Assert.Empty(Object.FindObjectsOfType<AnimatronicAI>());
                // As the hours pass, the game puts enemies from the moon's list on the facility's vent: one of ours comes out.
                var vent = Object.FindObjectOfType<EnemyVent>();
                // Runs up to 300 seconds of simulated time; the message is what the test reports
                // if no animatronic ever appears.
                Assert.True(StubEngine.RunUntil(() => Object.FindObjectsOfType<AnimatronicAI>().Length > 0, 300f), "no animatronic came out of the vent");
                var ai = Assert.Single(Object.FindObjectsOfType<AnimatronicAI>());
                // The spawned character must be one of the five entries on Vow's list.
                Assert.Contains(ours, e => e.enemyType == Registry.Type(ai.character));
                // Being within 1 unit of the vent shows that it spawned at the vent.
                Assert.True(Vector3.Distance(ai.transform.position, vent.transform.position) < 1f);
                StubEngine.Run(2f);
                Assert.Equal(0, ai.currentBehaviourStateIndex);          // still, in the daytime
                // Moves the clock to 30% of the day's total time; the assert below shows that
                // counts as night for the AI.
                GameBoot.Clock.currentDayTime = 0.3f * GameBoot.Clock.totalTime;
                StubEngine.Run(3f);
                Assert.NotEqual(0, ai.currentBehaviourStateIndex);       // moving once the night has come
                // An exception thrown inside a simulated frame is logged rather than failing the
                // test, so the test checks the log here.
                Assert.Empty(StubEngine.LoggedExceptions);
            }
            finally { Plugin.ActivationDelay.Value = delay; }
        }

        [Fact]
        public void TheSettingsDecideWhoJoinsAtWhatWeightAndALaterRoundStartAddsNoDuplicates()
        {
            TestHost.NewGame();
            SelectableLevel[] levels = GameBoot.Round.levels;
            SelectableLevel vow = levels.First(l => l.sceneName == "Level3Vow");
            // Removes our entries from every level, so the next OnStartOfRound works on the game's
            // own lists as if it were the first time.
            void Strip() { foreach (var l in levels) l.Enemies.RemoveAll(e => Registry.AllTypes.Contains(e.enemyType)); }
            // All four settings are saved together and restored in the finally block below.
            bool secret = Plugin.SecretOtherMoons.Value, others = Plugin.SpawnOnOtherMoons.Value;
            int secretRarity = Plugin.SecretRarity.Value, rarity = Plugin.OtherMoonRarity.Value;
            try
            {
                Plugin.SecretOtherMoons.Value = true;
                // Both values are out of range: the asserts show 500 held to 200 and -3 raised to
                // 0.
                Plugin.SecretRarity.Value = 500;
                Plugin.OtherMoonRarity.Value = -3;
                Strip();
                // Called twice on purpose: the second call must add no duplicates, so Vow holds
                // six of ours (five plus the hidden one), not twelve.
                Registry.OnStartOfRound(GameBoot.Round);
                Registry.OnStartOfRound(GameBoot.Round);
                var ours = Ours(vow);
                Assert.Equal(6, ours.Length);
                Assert.Equal(200, ours.Single(e => Registry.IsSpringtrap(e.enemyType)).rarity);
                Assert.All(ours.Where(e => !Registry.IsSpringtrap(e.enemyType)), e => Assert.Equal(0, e.rarity));
                // Fazbear's own moon stays out even when the hidden one is switched on.
                Assert.Empty(Ours(FazbearMoon.Level));

                // Off: nobody is added to other moons, the hidden one included.
                Plugin.SpawnOnOtherMoons.Value = false;
                // Stripped again, so the empty result below comes from this call alone.
                Strip();
                Registry.OnStartOfRound(GameBoot.Round);
                Assert.All(levels, l => Assert.Empty(Ours(l)));
            }
            finally
            {
                Plugin.SecretOtherMoons.Value = secret; Plugin.SpawnOnOtherMoons.Value = others;
                Plugin.SecretRarity.Value = secretRarity; Plugin.OtherMoonRarity.Value = rarity;
            }
        }

        [Fact]
        public void TheGamesMixerGroupIsBorrowedFromAVanillaEnemysVoice()
        {
            TestHost.NewGame();
            // A fresh group object, so Assert.Same proves the registry took this exact instance.
            var group = new UnityEngine.Audio.AudioMixerGroup();
            var hoarder = GameBoot.VanillaEnemies.First(t => t.enemyName == "Hoarding bug");
            hoarder.enemyPrefab.GetComponent<EnemyAI>().creatureVoice.outputAudioMixerGroup = group;
            // Cleared first, so a group left over from NewGame cannot pass the check.
            Registry.MixerGroup = null;
            // OnStartOfRound reads the group from the Hoarding bug prefab's creatureVoice.
            Registry.OnStartOfRound(GameBoot.Round);
            Assert.Same(group, Registry.MixerGroup);
        }
    }
}
