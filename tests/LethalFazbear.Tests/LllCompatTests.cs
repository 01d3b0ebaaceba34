/*
 * Tests FazbearMoon's registration with LethalLevelLoader through LllCompat against a stubbed
 * PatchedContent. On a new game the moon must appear once as custom content, with its scene, mod
 * entry and the terminal's own nodes. An entry that already exists must be kept and only given the
 * nodes and ship clips. Every test runs inside WithLll, which resets LllCompat's private search
 * state by reflection before and after.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using LethalLevelLoader;
using UnityEngine;
using Xunit;

namespace LethalFazbear.Tests
{
    // Registration with LethalLevelLoader when that mod is installed (LllCompat, reached from AddToTerminal).
    public class LllCompatTests
    {
        // The mod's assembly is loaded into the process (as when it is installed) and LllCompat's one-time search
        // for it is run afresh; afterwards its lists are cleared and the search left as it was.
        static void WithLll(Action body)
        {
            // The fields are found by name; if a name differs from LllCompat's, GetField returns
            // null and the later SetValue throws.
            const BindingFlags S = BindingFlags.Static | BindingFlags.NonPublic;
            FieldInfo searched = typeof(LllCompat).GetField("searched", S), lll = typeof(LllCompat).GetField("lll", S),
                      ext = typeof(LllCompat).GetField("extendedLevel", S);
            // Only searched and lll are saved, since extendedLevel is cleared on both sides of the
            // body.
            object wasSearched = searched.GetValue(null), wasLll = lll.GetValue(null);
            // Touching a type from LethalLevelLoader loads its assembly before the search runs.
            Assert.NotNull(typeof(PatchedContent).Assembly);
            // With searched false the next registration looks for the mod again, and the stub's
            // lists start empty.
            searched.SetValue(null, false);
            ext.SetValue(null, null);
            PatchedContent.StubReset();
            try { body(); }
            finally
            {
                searched.SetValue(null, wasSearched); lll.SetValue(null, wasLll); ext.SetValue(null, null);
                PatchedContent.StubReset();
            }
        }

        [Fact]
        public void WithTheModInstalledTheMoonIsListedAsCustomContentWithTheTerminalsNodes() => WithLll(() =>
        {
            TestHost.NewGame();
            SelectableLevel level = FazbearMoon.Level;
            // NewGame alone registered the moon, so its level is already a key here.
            ExtendedLevel ext = PatchedContent.ExtendedLevelDictionary[level];
            Assert.True(TestHost.Logged("Registered 87-Fazbear with LethalLevelLoader."));
            Assert.Same(level, ext.SelectableLevel);
            Assert.Equal(ContentType.Custom, ext.ContentType);
            Assert.Equal("LethalFazbear", ext.contentSourceName);
            Assert.NotNull(ext.ContentTags);
            Assert.NotNull(ext.ContentTagStrings);
            Assert.NotNull(ext.levelTags);
            var scene = Assert.Single(ext.SceneSelections);
            // The only scene selection is the Experimentation scene at rarity 300.
            Assert.Equal(("Level1Experimentation", 300), (scene.Name, scene.Rarity));
            ExtendedMod mod = Assert.Single(PatchedContent.ExtendedMods);
            Assert.Equal(("LethalFazbear", "Valnoren"), (mod.ModName, mod.AuthorName));
            Assert.Same(mod, ext.ExtendedMod);
            Assert.Same(ext, Assert.Single(mod.ExtendedLevels));
            Assert.Same(ext, Assert.Single(PatchedContent.ExtendedLevels));
            Assert.Contains(level, PatchedContent.SelectableLevels);

            // The nodes are the ones the terminal shows for the moon.
            Assert.Equal(ext.InfoNode.displayText, GameBoot.TerminalInput("info fazbear"));
            // The route command lands on the route node, and the confirm node buys the route to
            // the moon's own level id.
            GameBoot.TerminalInput("route fazbear");
            Assert.Same(ext.RouteNode, GameBoot.Terminal.currentNode);
            Assert.Equal(level.levelID, ext.RouteConfirmNode.buyRerouteToMoon);

            // Added to the terminal again: nothing listed twice.
            FazbearMoon.AddToTerminal(GameBoot.Terminal);
            // A second AddToTerminal still leaves one mod and one level.
            Assert.Single(PatchedContent.ExtendedMods);
            Assert.Single(PatchedContent.ExtendedLevels);
        });

        [Fact]
        public void AnEntryTheModAlreadyHasIsKeptAndGetsTheShipClipsAndNodes() => WithLll(() =>
        {
            TestHost.NewGame();
            // NewGame already registered the moon, so the stub is emptied before the entries are
            // built by hand.
            PatchedContent.StubReset();
            SelectableLevel[] levels = GameBoot.Round.levels;
            AudioClip Clip(string name) => AudioClip.Create(name, 100, 1, 44100, false);
            AudioClip inClip = Clip("in"), outClip = Clip("out"), single = Clip("single"), other = Clip("other");
            ExtendedLevel exp = ExtendedLevel.StubCreate(levels[0]), assurance = ExtendedLevel.StubCreate(levels[1]);
            exp.ShipFlyToMoonClips.Add(inClip);
            exp.ShipFlyToMoonClip = single;
            assurance.ShipFlyFromMoonClips.Add(outClip);
            assurance.ShipFlyFromMoonClip = other;
            // The moon has its own custom entry before Register runs.
            ExtendedLevel mine = ExtendedLevel.StubCreate(FazbearMoon.Level, ContentType.Custom);
            foreach (var e in new[] { exp, assurance, mine }) PatchedContent.StubAdd(e);
            TerminalNode route = ScriptableObject.CreateInstance<TerminalNode>(), confirm = ScriptableObject.CreateInstance<TerminalNode>(),
                         info = ScriptableObject.CreateInstance<TerminalNode>();

            LllCompat.Register(FazbearMoon.Level, route, confirm, info);
            Assert.Same(mine, PatchedContent.ExtendedLevelDictionary[FazbearMoon.Level]);
            Assert.Equal(3, PatchedContent.ExtendedLevels.Count);
            // That entry is reused, so there are still three levels and no mod entry is made.
            Assert.Empty(PatchedContent.ExtendedMods);
            Assert.Equal((route, confirm, info), (mine.RouteNode, mine.RouteConfirmNode, mine.InfoNode));
            // Lists from Experimentation (a copy), else from any level that has them; the single clips only from
            // Experimentation.
            Assert.Equal(new[] { inClip }, mine.ShipFlyToMoonClips);
            Assert.NotSame(exp.ShipFlyToMoonClips, mine.ShipFlyToMoonClips);
            Assert.Equal(new[] { outClip }, mine.ShipFlyFromMoonClips);
            Assert.Same(single, mine.ShipFlyToMoonClip);
            Assert.Null(mine.ShipFlyFromMoonClip);
            Assert.True(TestHost.Logged("87-Fazbear ship clips 1 in / 1 out"));

            // Clips it already has are kept.
            var own = new List<AudioClip> { Clip("own") };
            // A list the entry already holds is neither replaced nor added to.
            mine.ShipFlyToMoonClips = own;
            LllCompat.Register(FazbearMoon.Level, route, confirm, info);
            Assert.Same(own, mine.ShipFlyToMoonClips);
            Assert.Single(own);
        });
    }
}
