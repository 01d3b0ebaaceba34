/*
 * Checks where the plug-in puts its animatronics when a game lands on 87-Fazbear. Each test starts
 * a game and lands through TestHost, then reads PizzeriaBuilder.Current's spawn list and every
 * AnimatronicAI in the scene. The first test compares each listed spot with the live object and
 * with the log. The second reseeds Unity's random generator so the Yellow Bear roll falls on a
 * known side of 0.35, then calls MoonRuntime.SpawnAnimatronics directly. The third lends
 * Experimentation's indoor hazards to the Fazbear level and counts the landmines
 * RoundManager.SpawnMapObjects makes. Changed settings and level fields are put back in finally
 * blocks.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace LethalFazbear.Tests
{
    // Spawning on 87-Fazbear: the band on stage, Yellow Bear's roll, the extra one underground, no hazards.
    public class SpawnTests
    {
        /// <summary>
        /// The scene is searched again on every read, so a count taken after a spawn call sees the
        /// new objects.
        /// </summary>
        static AnimatronicAI[] All => UnityEngine.Object.FindObjectsOfType<AnimatronicAI>();

        [Fact]
        public void LandingPutsTheBandOnStageFoxyInHisCoveYellowBearInPlaceAndSpringtrapUnderground()
        {
            TestHost.NewGame();
            TestHost.LandOnFazbear();
            var pz = PizzeriaBuilder.Current;
            foreach (var spot in pz.Spawns)
            {
                // Single fails the test when a listed character has no AI or more than one.
                var ai = All.Single(a => a.character == spot.who);
                Assert.True((ai.transform.position - spot.pos).magnitude < 0.5f, spot.who + " is not at its spot");
                Assert.Equal(0, ai.currentBehaviourStateIndex);
                Assert.True(ai.isOutside);
                // Foxy and Yellow Bear are the two listed spots off the stage; the other three
                // must stand on it and, on the next line, be singing.
                Assert.Equal(spot.who != CharacterId.Foxy && spot.who != CharacterId.YellowBear, pz.IsStageSpot(ai.transform.position));
                Assert.Equal(spot.who != CharacterId.Foxy && spot.who != CharacterId.YellowBear, ai.rig.singing);
            }
            // Sorting by enum value makes list order irrelevant, but the list must still hold
            // exactly these five, once each, so Springtrap never has a stage spot.
            Assert.Equal(new[] { CharacterId.Freddy, CharacterId.Bonnie, CharacterId.Chica, CharacterId.Foxy, CharacterId.YellowBear },
                pz.Spawns.Select(s => s.who).OrderBy(c => c));
            Assert.True(TestHost.Logged("Fazbear: the band is on stage."));

            // The extra one waits below, in the facility, at one of its AI nodes, dormant and crouched.
            var st = All.Single(a => a.character == CharacterId.Springtrap);
            // Below -80 on y is taken as inside the facility, well away from the surface stage.
            Assert.True(st.transform.position.y < -80f);
            Assert.False(st.isOutside);
            // Springtrap must stand within 3 units of some inside AI node.
            Assert.Contains(RoundManager.Instance.insideAINodes, n => (n.transform.position - st.transform.position).magnitude < 3f);
            Assert.Equal(Pose.Crouch, st.rig.pose);
            Assert.True(TestHost.Logged("Fazbear: Springtrap is waiting underground"));
            Assert.True(TestHost.Logged("Fazbear: no hazards inside (VanillaThreats is off)."));
        }

        [Fact]
        public void YellowBearSpawnsOnARollOf35PercentOrLessUnlessHeAlwaysSpawns()
        {
            TestHost.NewGame();
            TestHost.LandOnFazbear();
            var spawns = PizzeriaBuilder.Current.Spawns;
            var bear = spawns.First(s => s.who == CharacterId.YellowBear);
            RoundManager.Instance.insideAINodes = new GameObject[0];   // no second Springtrap
            // With only the bear's spot left, one SpawnAnimatronics call can add at most one AI,
            // so Spawned returns 0 or 1.
            spawns.Clear();
            spawns.Add(bear);
            // Seeds whose first roll falls just under / just over the 0.35 line.
            int SeedFor(float lo, float hi) => Enumerable.Range(1, 10000).First(s => { UnityEngine.Random.InitState(s); float v = UnityEngine.Random.value; return v > lo && v <= hi; });
            int under = SeedFor(0.30f, 0.35f), over = SeedFor(0.35f, 0.40f);
            // Spawned reseeds just before the call so the spawn code draws from the chosen seed.
            // It returns how many Yellow Bears were added, and finally restores YellowBearAlways
            // even if spawning throws.
            int Spawned(int seed, bool always)
            {
                bool was = Plugin.YellowBearAlways.Value;
                Plugin.YellowBearAlways.Value = always;
                try
                {
                    int before = All.Count(a => a.character == CharacterId.YellowBear);
                    UnityEngine.Random.InitState(seed);
                    MoonRuntime.SpawnAnimatronics();
                    return All.Count(a => a.character == CharacterId.YellowBear) - before;
                }
                finally { Plugin.YellowBearAlways.Value = was; }
            }
            Assert.Equal(1, Spawned(under, false));
            Assert.Equal(0, Spawned(over, false));
            // A losing roll still spawns him when YellowBearAlways is on.
            Assert.Equal(1, Spawned(over, true));
            // With no inside nodes, no call may have put a Springtrap above ground.
            Assert.DoesNotContain(All, a => a.character == CharacterId.Springtrap && a.transform.position.y > -80f);
        }

        [Fact]
        public void HazardsAreSkippedOnFazbearUnlessVanillaThreatsButNotOnOtherMoons()
        {
            TestHost.NewGame();
            TestHost.LandOnFazbear();
            var rm = RoundManager.Instance;
            var level = FazbearMoon.Level;
            var hazards = level.indoorMapHazards;
            var experimentation = StartOfRound.Instance.levels.First(l => l.sceneName == "Level1Experimentation");
            // Skips destroyed or null entries and counts only objects whose name starts with
            // Landmine.
            int Mines() => rm.spawnedSyncedObjects.Count(g => g != null && g.name.StartsWith("Landmine"));
            level.indoorMapHazards = experimentation.indoorMapHazards;
            try
            {
                // VanillaThreats is off and Fazbear is current, so nothing spawns even though the
                // hazard list is filled.
                rm.SpawnMapObjects();
                Assert.Equal(0, Mines());
                Plugin.VanillaThreats.Value = true;
                rm.SpawnMapObjects();
                // The list keeps these mines, so the call on Experimentation must add more on top
                // of this count.
                int withThreats = Mines();
                Assert.True(withThreats > 0, "VanillaThreats did not let the hazards in");
                Plugin.VanillaThreats.Value = false;
                // The setting is off again, but the current level is now another moon, whose
                // hazards must not be skipped.
                rm.currentLevel = experimentation;
                rm.SpawnMapObjects();
                Assert.True(Mines() > withThreats, "hazards were skipped on another moon");
            }
            finally
            {
                Plugin.VanillaThreats.Value = false;
                level.indoorMapHazards = hazards;
                rm.currentLevel = level;
            }
        }
    }
}
