/*
 * Tests the plug-in's animatronic AI on 87-Fazbear by driving the stub engine step by step. Each
 * AI test goes through OnFazbear. It loads the plug-in, applies the aggression and delay settings
 * and starts a game, then lands and strips the roster to the requested characters. It steps once,
 * runs the test body, and restores the settings and the Invincible flag however the body ends.
 * Bodies place the player with Stand, set the clock with Night and advance simulated time with
 * StubEngine.Run or Until, then check state indexes, rig fields, recorded sounds, named objects
 * and the player's death. The last test skips the moon and builds two rigs directly.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace LethalFazbear.Tests
{
    // TestHost.NewGame as it is, except that the plug-in is loaded only once: TestHost.Load checks its plug-in with
    // Unity's null (a destroyed object is null), so after StubEngine.Reset it loads the plug-in again and every
    // Harmony patch runs once more per game (two bands on stage in the second game).
    // The animatronics' AI on 87-Fazbear (states, each character's behaviour, jumpscare and kill, "IT'S ME").
    public class AnimatronicTests
    {
        /// <summary>
        /// These are the values the assertions compare with currentBehaviourStateIndex; only index
        /// 2 has its name checked, against "Chase", in the first test.
        /// </summary>
        const int Dormant = 0, Roam = 1, Chase = 2, Peek = 3, Lean = 4, Offline = 5, Hidden = 6, Appear = 7, Return = 8;

        // Lands on 87-Fazbear with the given aggression / activation delay (night 1 scales aggression by 0.55, so 8
        // gives the clamped maximum of 4), keeps only the named characters, and restores the settings afterwards.
        static void OnFazbear(float aggression, float delay, CharacterId[] keep, Action body)
        {
            TestHost.Load();
            // The current values are saved before they change, so the finally block can restore
            // them even when an assertion inside body throws; that keeps one test's aggression,
            // delay or invincibility from reaching the next.
            float a = Plugin.Aggression.Value, d = Plugin.ActivationDelay.Value;
            bool inv = DevMode.Invincible;
            Plugin.Aggression.Value = aggression;
            Plugin.ActivationDelay.Value = delay;
            try
            {
                // The settings are already changed here, before the game starts and before the
                // animatronics are spawned on landing.
                TestHost.NewGame();
                TestHost.LandOnFazbear();
                // A null keep leaves every spawned character in place, as the first test needs.
                if (keep != null)
                    foreach (var ai in AnimatronicAI.Active.ToList())
                        if (!keep.Contains(ai.character)) UnityEngine.Object.Destroy(ai.gameObject);
                // Destroy in Unity takes effect at the end of the frame, so one step runs before
                // body looks at AnimatronicAI.Active.
                StubEngine.Step();
                body();
            }
            finally
            {
                Plugin.Aggression.Value = a;
                Plugin.ActivationDelay.Value = d;
                DevMode.Invincible = inv;
            }
        }

        /// <summary>
        /// First throws when no active animatronic has that character, for example one removed
        /// through keep.
        /// </summary>
        static AnimatronicAI Ai(CharacterId id) => AnimatronicAI.Active.First(a => a.character == id);
        static GameNetcodeStuff.PlayerControllerB Me => GameBoot.Player;
        /// <summary>
        /// Sets the clock to 30% of the day's total, for example 300 of 1000; the tests rely on
        /// this point counting as night for the band.
        /// </summary>
        static void Night() => GameBoot.Clock.currentDayTime = GameBoot.Clock.totalTime * 0.3f;

        // The player steps off the ship and stands at pos facing yaw (degrees, 0 = +z).
        static void Stand(Vector3 pos, float yaw) => Me.TeleportPlayer(pos, true, yaw);

        /// <summary>
        /// Atan2 of the x and z differences gives 0 for +z and 90 for +x, the same convention as
        /// Stand's yaw. So Stand(a, YawTo(a, b)) faces b from a, and swapping the arguments gives
        /// the opposite heading.
        /// </summary>
        static float YawTo(Vector3 from, Vector3 to) => Mathf.Atan2(to.x - from.x, to.z - from.z) * Mathf.Rad2Deg;
        static bool Until(Func<bool> cond, float seconds) => StubEngine.RunUntil(cond, seconds);
        /// <summary>
        /// The clip is matched by substring, so "Fazbear scream" also matches "Fazbear scream5";
        /// since drops plays recorded before that time, so an earlier sound can't satisfy a later
        /// check.
        /// </summary>
        static bool Played(string clip, float since = 0f) => AudioSource.StubPlayed.Any(p => p.clip.Contains(clip) && p.time >= since);
        static bool ItsMeShown => GameObject.Find("Fazbear ItsMe") != null;

        [Fact]
        public void AtNightBonnieLeavesTheStageChasesThePlayerAndKillsHimWithAJumpscare()
        {
            // Aggression 4 and no delay, so by day nothing but the time of day keeps the band
            // dormant.
            OnFazbear(4f, 0f, null, () =>
            {
                var bonnie = Ai(CharacterId.Bonnie);
                // By day the band stays on stage although its delay (0) is long over; Springtrap needs no night.
                StubEngine.Run(3f);
                foreach (var id in new[] { CharacterId.Freddy, CharacterId.Bonnie, CharacterId.Chica, CharacterId.Foxy })
                    Assert.Equal(Dormant, Ai(id).currentBehaviourStateIndex);
                Assert.NotEqual(Dormant, Ai(CharacterId.Springtrap).currentBehaviourStateIndex);
                Night();
                // In the dining hall, facing the stage; dev mode is off, so its Invincible flag changes nothing.
                DevMode.Invincible = true;
                Stand(new Vector3(-59.5f, 0.1f, 5f), 0f);
                Assert.True(Until(() => bonnie.currentBehaviourStateIndex == Chase, 10f), "Bonnie never chased");
                Assert.Equal("Chase", bonnie.currentBehaviourState.name);
                Assert.True(Until(() => Jumpscare.Active, 10f), "no jumpscare");
                // During the jumpscare the player's movement input is disabled; once the kill
                // lands it is enabled again, as checked below.
                Assert.True(Me.disableMoveInput);
                Assert.NotNull(GameObject.Find("Fazbear Jumpscare"));
                Assert.True(Played("Fazbear scream"), "no scream");
                // The jumpscare comes first and the kill follows within two seconds, so the player
                // is still alive at this point.
                Assert.False(Me.isPlayerDead);
                Assert.True(Until(() => Me.isPlayerDead, 2f), "the jumpscare did not kill");
                Assert.Equal(CauseOfDeath.Mauling, Me.causeOfDeath);
                Assert.False(Me.disableMoveInput);
                // Invincible is set but dev mode is off, so no blocked death may have been logged.
                Assert.False(TestHost.Logged("death blocked"));
                Assert.True(ItsMeShown, "no static burst after the kill");
                // After another 1.5 s the jumpscare must be over and its object gone.
                StubEngine.Run(1.5f);
                Assert.False(Jumpscare.Active);
                Assert.Null(GameObject.Find("Fazbear Jumpscare"));
            });
        }

        // Dormant on the stage, the band performs: Freddy holds the stage arm pose while he sings.
        [Fact]
        public void TheBandPerformsOnTheStage()
        {
            // Aggression 1 and no Night call: one step after landing, Freddy is still dormant on
            // stage, where his performance is checked.
            OnFazbear(1f, 0f, new[] { CharacterId.Freddy }, () =>
            {
                var rig = Ai(CharacterId.Freddy).rig;
                Assert.True(rig.singing);
                Assert.Equal(Pose.Perform, rig.pose);
                // The right shoulder must be within half a degree of Euler(-80, 0, -18).
                Assert.True(Quaternion.Angle(rig.shoulderR.localRotation, Quaternion.Euler(-80f, 0f, -18f)) < 0.5f, "no stage arm pose");
            });
        }

        [Fact]
        public void FreddyOnlyMovesUnwatchedThenPlaysTheMusicBoxAndLunges()
        {
            // Aggression 8 gives the clamped night-1 maximum, and only Freddy is kept.
            OnFazbear(8f, 0f, new[] { CharacterId.Freddy }, () =>
            {
                UnityEngine.Random.InitState(1);   // where he roams decides whether he spots the player in time
                var freddy = Ai(CharacterId.Freddy);
                Assert.True(freddy.rig.singing);
                Night();
                var spot = new Vector3(-59.5f, 0.1f, 1.3f);
                Stand(spot, 0f);   // watching the stage
                Assert.True(Until(() => freddy.currentBehaviourStateIndex != Dormant, 10f), "Freddy never woke");
                Assert.True(Played("Fazbear laugh"));
                var at = freddy.transform.position;
                // For two seconds while watched, he must move less than 5 cm and his rig must
                // report frozen.
                StubEngine.Run(2f);
                Assert.True((freddy.transform.position - at).magnitude < 0.05f, "Freddy moved while watched");
                Assert.True(freddy.rig.frozen);
                // Yaw 180 faces -z, away from the stage, which lets him move.
                Stand(spot, 180f);  // turn away
                Assert.True(Until(() => (freddy.transform.position - at).magnitude > 0.5f, 3f), "Freddy did not move unwatched");
                Assert.True(Until(() => freddy.currentBehaviourStateIndex == Peek, 5f), "no music box");
                Stand(spot, YawTo(spot, freddy.transform.position));  // face him: he stands still while it plays
                Assert.Equal("Fazbear musicbox", freddy.loopSource.clip.name);
                Assert.True(freddy.loopSource.isPlaying);
                StubEngine.Run(0.3f);
                // From here his position is the reference: the lunge must begin without him moving
                // 5 cm while faced.
                at = freddy.transform.position;
                Assert.True(Until(() => freddy.currentBehaviourStateIndex == Lean, 5f), "no lunge");
                Assert.True((freddy.transform.position - at).magnitude < 0.05f, "Freddy moved during the music box while watched");
                Assert.False(Me.isPlayerDead);
                // The kill may take up to four seconds after the lunge begins.
                Assert.True(Until(() => Me.isPlayerDead, 4f), "the lunge did not kill");
                StubEngine.Run(1.5f);
            });
        }

        [Fact]
        public void FoxyPeeksLeansAndRunsOnlyWhileTheCoveIsUnwatchedThenGoesHome()
        {
            OnFazbear(8f, 0f, new[] { CharacterId.Foxy }, () =>
            {
                var foxy = Ai(CharacterId.Foxy);
                // His position at the start is taken as home in Pirate Cove.
                var home = foxy.transform.position;
                Night();
                var spot = new Vector3(-59.5f, 0.1f, 1.3f);
                Stand(spot, YawTo(spot, home));   // watching Pirate Cove
                // Eight seconds of watching at the clamped maximum must leave him dormant.
                StubEngine.Run(8f);
                Assert.Equal(Dormant, foxy.currentBehaviourStateIndex);
                // YawTo(home, spot) points from the cove towards the player, so standing at spot
                // with it turns the player's back to the cove.
                Stand(spot, YawTo(home, spot));   // back turned
                // Sounds are checked from t0 on, so only those played after the player turned away
                // count.
                float t0 = Time.time;
                Assert.True(Until(() => foxy.currentBehaviourStateIndex == Peek, 8f), "no peek");
                Assert.True(Played("Fazbear curtain", t0));
                Assert.True(Until(() => foxy.currentBehaviourStateIndex == Lean, 8f), "no lean");
                Assert.True(Until(() => foxy.currentBehaviourStateIndex == Chase, 8f), "no run");
                Assert.True(Played("Fazbear scream", t0));
                // He leaves the cove; the player slips into the facility, out of his reach, and he goes home.
                Assert.True(Until(() => (foxy.transform.position - home).magnitude > 3f, 3f), "Foxy stayed in the cove");
                Assert.True(GameBoot.UseEntrance(0, true));
                Assert.True(Until(() => foxy.currentBehaviourStateIndex == Return, 20f), "Foxy never gave up");
                Assert.True(Until(() => foxy.currentBehaviourStateIndex == Dormant, 20f), "Foxy never got home");
                // Back home means within 1 m of where he started.
                Assert.True((foxy.transform.position - home).magnitude < 1f);
                Assert.False(Me.isPlayerDead);
            });
        }

        [Fact]
        public void YellowBearIsDismissedByAStareThenAppearsBehindThePlayerAndKillsIfStaredAtTooLong()
        {
            OnFazbear(8f, 0f, new[] { CharacterId.YellowBear }, () =>
            {
                var bear = Ai(CharacterId.YellowBear);
                Assert.Equal(Dormant, bear.currentBehaviourStateIndex);
                // Four metres along -x from him, slightly raised, then turned to look straight at
                // him.
                var spot = bear.transform.position + new Vector3(-4f, 0.1f, 0f);
                Stand(spot, YawTo(spot, bear.transform.position));
                Assert.True(Until(() => ItsMeShown, 1f), "no IT'S ME overlay");
                Assert.True(Until(() => bear.currentBehaviourStateIndex == Hidden, 2f), "the stare did not dismiss him");
                // One step after he hides, then the static, the overlay and his hidden body are
                // checked.
                StubEngine.Step();
                Assert.True(Played("Fazbear static"));
                Assert.False(ItsMeShown);
                // Hidden means his touch collider is off and every renderer in his rig is
                // disabled.
                Assert.False(bear.touchCollider.enabled);
                Assert.All(bear.rig.visuals, r => Assert.False(r.enabled));

                // Later he stands behind the player (who faces away from the spot, towards the open dining hall).
                var hall = new Vector3(-59.5f, 0.1f, 1.3f);
                // Yaw 0 faces +z, into the hall.
                Stand(hall, 0f);
                Assert.True(Until(() => bear.currentBehaviourStateIndex == Appear, 25f), "he never appeared");
                Assert.True(bear.touchCollider.enabled);
                var behind = bear.transform.position - hall;
                // A negative dot product of his offset with the camera's forward means he stands
                // behind the player's view.
                Assert.True(Vector3.Dot(behind, Me.gameplayCamera.transform.forward) < 0f, "he appeared in view");
                Stand(hall, YawTo(hall, bear.transform.position));
                Assert.True(Until(() => ItsMeShown, 1f), "no IT'S ME overlay behind the player");
                Assert.True(Until(() => Jumpscare.Active, 3f), "staring did not start a jumpscare");
                Assert.True(Until(() => Me.isPlayerDead, 2f));
                // The check names this exact clip; the plain "Fazbear scream" would also match it.
                Assert.True(Played("Fazbear scream5"));
                StubEngine.Run(1.5f);
                Assert.False(Jumpscare.Active);
            });
        }

        [Fact]
        public void ChicaStopsInTheKitchenBangingPotsThenRoamsOn()
        {
            OnFazbear(8f, 0f, new[] { CharacterId.Chica }, () =>
            {
                // A fixed seed makes her route repeatable; reaching the kitchen may take up to 120
                // s.
                UnityEngine.Random.InitState(3);
                var chica = Ai(CharacterId.Chica);
                Night();
                Assert.True(Until(() => chica.currentBehaviourStateIndex == Peek, 120f), "Chica never stopped in the kitchen");
                var b = PizzeriaBuilder.Current;
                // The stop must be within 1.6 m of one of the builder's kitchen points.
                Assert.Contains(b.KitchenPoints, k => (k - chica.transform.position).magnitude < 1.6f);
                // One step before the loop source's clip and playback are read.
                StubEngine.Step();
                Assert.Equal("Fazbear pots", chica.loopSource.clip.name);
                Assert.True(chica.loopSource.isPlaying);
                var at = chica.transform.position;
                // Five more seconds: she must still be in Peek and have moved less than 5 cm.
                StubEngine.Run(5f);
                Assert.Equal(Peek, chica.currentBehaviourStateIndex);
                Assert.True((chica.transform.position - at).magnitude < 0.05f, "Chica walked on while in the kitchen");
                Assert.True(Until(() => chica.currentBehaviourStateIndex == Roam, 12f), "Chica stayed in the kitchen");
                // One step after she roams again, then the pot loop must have stopped.
                StubEngine.Step();
                Assert.False(chica.loopSource.isPlaying);
            });
        }

        [Fact]
        public void SpringtrapWakesWhenApproachedAndFollowsThePlayerUpstairs()
        {
            // Aggression 1 and delay 1; the first checks expect him dormant right after the player
            // enters.
            OnFazbear(1f, 1f, new[] { CharacterId.Springtrap }, () =>
            {
                var st = Ai(CharacterId.Springtrap);
                Assert.True(GameBoot.UseEntrance(0, true));
                Assert.True(Me.isInsideFactory);
                Assert.Equal(Dormant, st.currentBehaviourStateIndex);
                // Three metres in front of him and 0.1 m up, with a yaw 180° from his, so the
                // player faces him.
                Stand(st.transform.position + st.transform.forward * 3f + Vector3.up * 0.1f, st.transform.eulerAngles.y + 180f);
                Assert.True(Until(() => st.currentBehaviourStateIndex == Chase, 1f), "he did not wake when approached");
                // UseEntrance with false takes the player back out, after which he must hide and
                // follow.
                Assert.True(GameBoot.UseEntrance(0, false));
                Assert.True(Until(() => st.currentBehaviourStateIndex == Hidden, 3f), "he did not hide");
                Assert.All(st.rig.visuals, r => Assert.False(r.enabled));
                Assert.True(Until(() => st.isOutside, 10f), "he did not follow upstairs");
                Assert.True(TestHost.Logged("Springtrap followed someone up into the pizzeria."));
                Assert.Equal(Roam, st.currentBehaviourStateIndex);
                // Besides isOutside, his height must now be above -80.
                Assert.True(st.transform.position.y > -80f);
            });
        }

        [Fact]
        public void SpringtrapSlipsIntoTheVentsWhenUnwatchedBelowAndComesOutElsewhere()
        {
            OnFazbear(8f, 0f, new[] { CharacterId.Springtrap }, () =>
            {
                var st = Ai(CharacterId.Springtrap);
                // Below, but far out of his sight and reach.
                Assert.True(GameBoot.UseEntrance(0, true));
                // 300 m away in both x and z.
                Stand(st.transform.position + new Vector3(300f, 0f, 300f), 0f);
                Assert.True(Until(() => st.currentBehaviourStateIndex == Roam, 10f), "he never woke");
                float t0 = Time.time;
                Assert.True(Until(() => st.currentBehaviourStateIndex == Hidden, 40f), "he never went into the vents");
                Assert.True(Played("Fazbear runbang", t0));
                StubEngine.Step();
                Assert.All(st.rig.visuals, r => Assert.False(r.enabled));
                // He comes out near someone, where they can't see: stand where he went in, facing away from his haunts.
                var at = st.transform.position;
                // The mean of his AI node positions. YawTo(mid, at) points from that centre
                // towards at, so the player faces away from it.
                var mid = st.allAINodes.Aggregate(Vector3.zero, (sum, n) => sum + n.transform.position) / st.allAINodes.Length;
                Stand(at, YawTo(mid, at));
                Assert.True(Until(() => st.currentBehaviourStateIndex == Roam, 10f), "he stayed in the vents");
                float d = (st.transform.position - at).magnitude;
                // He must come out between 8 and 20 m from the player.
                Assert.True(d >= 8f && d <= 20f, $"he came out {d} m from the player");
                Assert.False(st.isOutside);
            });
        }

        [Fact]
        public void BonnieWakesAfterHerNightDelayAndAHitTakesHerOfflineForAWhileButDismissesYellowBear()
        {
            OnFazbear(8f, 1f, new[] { CharacterId.Bonnie, CharacterId.YellowBear }, () =>
            {
                var bonnie = Ai(CharacterId.Bonnie);
                var bear = Ai(CharacterId.YellowBear);
                // Delay 1 at aggression 4: her night wait is 4-20 s / sqrt(4), at least 2 s.
                Night();
                // 1.8 s is under the 2 s minimum wait, so she must still be dormant and singing.
                StubEngine.Run(1.8f);
                Assert.Equal(Dormant, bonnie.currentBehaviourStateIndex);
                Assert.True(bonnie.rig.singing);
                Assert.True(Until(() => bonnie.currentBehaviourStateIndex == Roam, 10f), "Bonnie never woke");
                Assert.False(bonnie.rig.singing);
                // A single hit puts her offline at once.
                bonnie.HitEnemyOnLocalClient(1, Vector3.zero, Me);
                Assert.Equal(Offline, bonnie.currentBehaviourStateIndex);
                Assert.True(Played("Fazbear shutdown"));
                // Agg 4: offline for 6 s; a second hit early on does not extend it.
                StubEngine.Run(1f);
                // The second hit lands 1 s into the 6 s. After 5.5 s she must still be offline,
                // and Until allows up to 6.5 s. If this hit restarted the timer she would stay
                // offline until 7 s and the boot check would fail.
                bonnie.HitEnemyOnLocalClient(1, Vector3.zero, Me);
                var at = bonnie.transform.position;
                StubEngine.Run(4.5f);
                Assert.Equal(Offline, bonnie.currentBehaviourStateIndex);
                // Exact equality: she must not move at all while offline.
                Assert.Equal(at, bonnie.transform.position);
                Assert.True(Until(() => bonnie.currentBehaviourStateIndex == Roam, 1f), "Bonnie did not boot back up");
                Assert.True(Played("Fazbear boot"));

                // A hit sends Yellow Bear to Hidden after one step.
                bear.HitEnemyOnLocalClient(1, Vector3.zero, Me);
                StubEngine.Step();
                Assert.Equal(Hidden, bear.currentBehaviourStateIndex);
            });
        }

        [Fact]
        public void TheBuiltInRigWalksWithItsSpeedIgnoresWarpsAndHoldsStillWhenFrozen()
        {
            // Only a new game with no moon and no settings changed; the rigs are built directly.
            TestHost.NewGame();
            var holder = new GameObject("holder");
            var rig = ModelBuilder.Build(CharacterId.Bonnie, holder.transform, 0);
            StubEngine.Step();
            Quaternion Leg() => rig.hipL.localRotation;
            var rest = Leg();
            // 60 steps of 0.05 m move the holder 3 m in all, which must swing one hip by more than
            // 2°.
            for (int i = 0; i < 60; i++) { holder.transform.position += new Vector3(0f, 0f, 3f / 60f); StubEngine.Step(); }
            Assert.True(Quaternion.Angle(rest, Leg()) > 2f || Quaternion.Angle(rest, rig.hipR.localRotation) > 2f, "legs did not swing");

            var warped = ModelBuilder.Build(CharacterId.Chica, new GameObject("warp").transform, 0);
            StubEngine.Step();
            var wrest = warped.hipL.localRotation;
            // 50 m per step, 1.5 km over 30 steps, counts as a warp, so the hip must stay within
            // 0.5° of rest.
            for (int i = 0; i < 30; i++) { warped.transform.parent.position += new Vector3(0f, 0f, 50f); StubEngine.Step(); }
            Assert.True(Quaternion.Angle(wrest, warped.hipL.localRotation) < 0.5f, "a warp read as walking");

            // Frozen and singing together: the legs must keep their exact rotation while the jaw
            // still moves.
            rig.frozen = true;
            rig.singing = true;
            var held = Leg();
            var jaw = rig.jaw.localRotation;
            // The same walking motion as the first loop, now with frozen set.
            for (int i = 0; i < 30; i++) { holder.transform.position += new Vector3(0f, 0f, 3f / 60f); StubEngine.Step(); }
            Assert.Equal(held, Leg());
            Assert.NotEqual(jaw, rig.jaw.localRotation);
        }
    }
}
