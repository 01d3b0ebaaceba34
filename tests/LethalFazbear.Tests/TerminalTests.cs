/*
 * Drives the terminal through GameBoot.TerminalInput and checks 87-Fazbear's level as FazbearMoon
 * builds it. The tests cover the info, moons and route screens and the credits they take. They
 * check that registering again duplicates neither the level nor its keywords. They check the copy
 * of Experimentation stripped of threats, and the inside enemies kept at reduced rarity when
 * VanillaThreats is on. Settings are changed before TestHost.NewGame where the level depends on
 * them, and restored in finally blocks.
 */
using System.Linq;
using Xunit;

namespace LethalFazbear.Tests
{
    // 87-Fazbear's level and its terminal entries (FazbearMoon.Register / AddToTerminal).
    public class TerminalTests
    {
        [Fact]
        public void InfoMoonsAndRouteScreensNameFazbearAndTheVanillaRouteStaysAsItWas()
        {
            TestHost.NewGame();
            // A known balance lets the route costs be checked exactly.
            GameBoot.Terminal.groupCredits = 1000;
            SelectableLevel before = StartOfRound.Instance.currentLevel;
            string info = GameBoot.TerminalInput("info fazbear");
            Assert.StartsWith("87-FAZBEAR\n------", info);
            Assert.Contains("Closed since 1993", info);
            // Fazbear must be listed right after Titan.
            Assert.Contains("* Titan\n* Fazbear\n", GameBoot.TerminalInput("moons"));

            // The noun alone takes 'route'; the screen is Experimentation's, renamed, at the moon's weather.
            string route = GameBoot.TerminalInput("fazbear");
            // The moon has no weather set, and the screen shows that as mild weather.
            Assert.Contains("The cost to route to 87-Fazbear is $250. It is currently mild weather", route);
            Assert.DoesNotContain("Experimentation", route);
            // Denying leaves both the credits and the current level untouched.
            Assert.Contains("cancelled", GameBoot.TerminalInput("deny"));
            Assert.Equal(1000, GameBoot.Terminal.groupCredits);
            Assert.Same(before, StartOfRound.Instance.currentLevel);

            GameBoot.TerminalInput("route fazbear");
            Assert.Contains("Routing autopilot to 87-Fazbear.", GameBoot.TerminalInput("confirm"));
            Assert.Same(FazbearMoon.Level, StartOfRound.Instance.currentLevel);
            Assert.Contains("route to 41-Experimentation is $0", GameBoot.TerminalInput("route experimentation"));
            Assert.Contains("Routing autopilot to 41-Experimentation.", GameBoot.TerminalInput("confirm"));
            Assert.Equal("Level1Experimentation", StartOfRound.Instance.currentLevel.sceneName);
            // Only the Fazbear route cost anything: 1000 − 250 = 750.
            Assert.Equal(750, GameBoot.Terminal.groupCredits);
        }

        [Fact]
        public void RegisteringAgainAddsNothingTwiceAndTakesTheCurrentPrice()
        {
            TestHost.NewGame();
            var sor = GameBoot.Round;
            var terminal = GameBoot.Terminal;
            // The length is recorded so a second registration can be shown not to append the level
            // again.
            int count = sor.levels.Length;
            int price = Plugin.MoonPrice.Value;
            try
            {
                Plugin.MoonPrice.Value = -5;
                FazbearMoon.Register(sor);
                FazbearMoon.AddToTerminal(terminal);
                Assert.Equal(count, sor.levels.Length);
                // levelID must equal the level's index in the levels array.
                Assert.Equal(System.Array.IndexOf(sor.levels, FazbearMoon.Level), FazbearMoon.Level.levelID);
                var words = terminal.terminalNodes.allKeywords;
                // The keyword appears once, and route and info each hold one noun entry for it.
                // The catalogue lists the level once, and the moons screen names it once.
                var kw = Assert.Single(words, k => k.word == FazbearMoon.Word);
                Assert.Single(words.First(k => k.word == "route").compatibleNouns, n => n.noun == kw);
                Assert.Single(words.First(k => k.word == "info").compatibleNouns, n => n.noun == kw);
                Assert.Single(terminal.moonsCatalogueList, l => l == FazbearMoon.Level);
                string moons = GameBoot.TerminalInput("moons");
                Assert.Equal(moons.IndexOf("Fazbear"), moons.LastIndexOf("Fazbear"));

                // A negative price counts as free, on the screen and when paying.
                Assert.Contains("87-Fazbear is $0.", GameBoot.TerminalInput("route fazbear"));
                GameBoot.TerminalInput("confirm");
                Assert.Same(FazbearMoon.Level, StartOfRound.Instance.currentLevel);
                // A free route leaves the new game's starting balance, 60, unchanged.
                Assert.Equal(60, terminal.groupCredits);
            }
            finally { Plugin.MoonPrice.Value = price; }
        }

        [Fact]
        public void WithoutVanillaThreatsTheMoonHasOnlyTheAnimatronicsAndAValidScrapRange()
        {
            int min = Plugin.MoonMinScrap.Value, max = Plugin.MoonMaxScrap.Value;
            try
            {
                // Minimum above maximum: the builder keeps the minimum and raises the maximum to
                // min + 1, giving (20, 21).
                Plugin.MoonMinScrap.Value = 20;
                Plugin.MoonMaxScrap.Value = 10;
                TestHost.NewGame();
                // levels[0] is Experimentation, whose scene the Fazbear level reuses.
                SelectableLevel level = FazbearMoon.Level, exp = GameBoot.Round.levels[0];
                Assert.Equal("87 Fazbear", level.PlanetName);
                Assert.Equal("A", level.riskLevel);
                Assert.Equal(exp.sceneName, level.sceneName);
                Assert.Equal((20, 21), (level.minScrap, level.maxScrap));
                Assert.Empty(level.randomWeathers);
                Assert.Equal(LevelWeatherType.None, level.currentWeather);
                Assert.Empty(level.OutsideEnemies);
                Assert.Empty(level.DaytimeEnemies);
                Assert.Empty(level.Enemies);
                // All three enemy power caps are zero, so nothing of the game's own can spawn.
                Assert.Equal((0, 0, 0), (level.maxEnemyPowerCount, level.maxOutsideEnemyPowerCount, level.maxDaytimeEnemyPowerCount));
                Assert.Empty(level.indoorMapHazards);
                Assert.Empty(level.spawnableOutsideObjects);
                Assert.False(level.canSpawnMold);
                // Experimentation itself keeps its threats.
                Assert.Equal(2, exp.randomWeathers.Length);
                Assert.Single(exp.indoorMapHazards);
            }
            finally { Plugin.MoonMinScrap.Value = min; Plugin.MoonMaxScrap.Value = max; }
        }

        [Fact]
        public void WithVanillaThreatsTheInsideEnemiesStayAtAThirdOfTheirRarityButAtLeastOne()
        {
            try
            {
                Plugin.VanillaThreats.Value = true;
                TestHost.NewGame();
                SelectableLevel level = FazbearMoon.Level, exp = GameBoot.Round.levels[0];
                Assert.Equal(2, level.randomWeathers.Length);
                Assert.Single(level.indoorMapHazards);
                // Rarities are divided by 3 with integer division: Experimentation's 10 and 50
                // become 3 and 16.
                Assert.Equal(new[] { ("Bracken", 3), ("Hoarding bug", 16) }, level.Enemies.Select(e => (e.enemyType.enemyName, e.rarity)));
                // Registry.AllTypes filters out the plug-in's own types that Experimentation also
                // lists.
                Assert.Equal(new[] { 10, 50 }, exp.Enemies.Where(e => !Registry.AllTypes.Contains(e.enemyType)).Select(e => e.rarity));

                // Built again from Experimentation as a later round start finds it (listing the animatronics too),
                // with a rare vanilla enemy: that one keeps a weight of 1, and our own types are left out.
                exp.Enemies.First(e => e.enemyType.enemyName == "Bracken").rarity = 2;
                // Clearing Level makes Register build the level again from Experimentation as it
                // stands now.
                FazbearMoon.Level = null;
                FazbearMoon.Register(GameBoot.Round);
                Assert.Equal(new[] { ("Bracken", 1), ("Hoarding bug", 16) }, FazbearMoon.Level.Enemies.Select(e => (e.enemyType.enemyName, e.rarity)));
            }
            finally { Plugin.VanillaThreats.Value = false; }
        }
    }
}
