/*
 * Routes to the moon from the terminal with 1000 credits, then checks the $250 price (750 left),
 * the landing on FazbearMoon.Level, the built pizzeria and its animatronics.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace LethalFazbear.Tests
{
    public class MoonTests
    {
        [Fact]
        public void RoutingFromTheTerminalCostsTheSetPriceAndLandsAtThePizzeria()
        {
            TestHost.NewGame();
            GameBoot.Terminal.groupCredits = 1000;
            Assert.Contains("$250", GameBoot.TerminalInput("route fazbear"));
            Assert.Contains("87-Fazbear", GameBoot.TerminalInput("confirm"));
            Assert.Equal(750, GameBoot.Terminal.groupCredits);
            Assert.True(GameBoot.Land());
            Assert.Equal(FazbearMoon.Level, StartOfRound.Instance.currentLevel);
            Assert.NotNull(PizzeriaBuilder.Current);
            // Six animatronics are spawned on landing.
            Assert.Equal(6, Object.FindObjectsOfType<AnimatronicAI>().Length);
        }
    }
}
