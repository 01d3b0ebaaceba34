using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using V = UnityEngine.Vector3;

namespace LethalFazbear.Tests
{
    // The map's poster faces replaced by the poster images, the PosterOverrides setting, Ctrl+F11 (the
    // poster in view) and Ctrl+F12 (the spot, in map coordinates).
    public class PosterTests
    {
        static SourceFiles.Content MapWithPosters(int posters, params string[] images)
        {
            var c = SourceMapTests.Install(posters, out _);
            foreach (var key in images) c.Put("materials/lethalfazbear/posters/" + key + ".png", SourceFiles.Png(8, 16, new Color32(250, 250, 250, 255)));
            return c;
        }

        static void LandWithOverrides(string overrides)
        {
            TestHost.Load();
            Plugin.PosterOverrides.Value = overrides;
            try
            {
                TestHost.NewGame();
                TestHost.LandOnFazbear();
            }
            finally { Plugin.PosterOverrides.Value = ""; }
        }

        [Fact]
        public void PostersTakeTheOverridesAndCtrlF11NamesThePosterInViewAndCtrlF12LogsTheSpot()
        {
            using var files = MapWithPosters(12, "freddyposter", "bonnieposter", "chicaposter", "foxyposter");
            LandWithOverrides("7=bonnieposter, 12=foxyposter");
            var pz = PizzeriaBuilder.Current;
            var hung = PizzeriaBuilder.HungPosters;
            // The map's own key, the built-in layout for some numbers (5-8, 11, 12), then the overrides (7, 12).
            Assert.Equal(new[] { "freddyposter", "freddyposter", "freddyposter", "freddyposter", "bonnieposter", "freddyposter",
                "bonnieposter", "foxyposter", "freddyposter", "freddyposter", "freddyposter", "foxyposter" }, hung.Select(h => h.key));
            Assert.Equal(Enumerable.Range(1, 12), hung.Select(h => h.id));
            // Poster 7 hangs on its face (centre y 496, z 72 on the wall x = 300), 0.6 units out, the 1:2 image
            // fitted into the 48 x 64 face at full height, facing into the wall.
            Transform p7 = hung[6].t;
            Assert.True(Vector3.Distance(p7.position, pz.MapW(new V(299.4f, 496, 72))) < 0.001f);
            Assert.True(Vector3.Distance(new Vector3(32 * 0.0254f, 64 * 0.0254f, 1f), p7.localScale) < 1e-5f);
            Assert.True(Vector3.Distance(p7.forward, pz.MapRoot.TransformDirection(SourceMap.ConvDir(new V(1, 0, 0)))) < 0.001f);
            Assert.Equal("poster bonnieposter", p7.GetComponent<MeshRenderer>().sharedMaterial.name);
            Assert.DoesNotContain(pz.MapRoot.GetComponentsInChildren<MeshRenderer>(), r => r.name.ToLowerInvariant().Contains("fnaf2"));

            // The player stands 3 m in front of poster 7, looking at it.
            var player = GameBoot.Player.transform;
            player.rotation = Quaternion.LookRotation(p7.forward);
            player.position = p7.position - p7.forward * 3f - Vector3.up * 1.6f;
            Keyboard.current.StubTap(Key.LeftCtrl, Key.F11);
            StubEngine.Step();
            Assert.True(TestHost.Logged("POSTER: #7 shows bonnieposter at"));
            Assert.Equal("Poster #7: bonnieposter", GameBoot.Hud.lastTipBody);
            // Turned away, nothing is named.
            player.rotation = Quaternion.LookRotation(-p7.forward);
            Keyboard.current.StubTap(Key.LeftCtrl, Key.F11);
            StubEngine.Step();
            Assert.Equal("No poster in view", GameBoot.Hud.lastTipBody);
            // F11 alone does nothing here.
            player.rotation = Quaternion.LookRotation(p7.forward);
            Keyboard.current.StubTap(Key.F11);
            StubEngine.Step();
            Assert.Equal("No poster in view", GameBoot.Hud.lastTipBody);

            // Ctrl+F12: where the player is and looks, also in the map's own units (the wall behind poster 7).
            Keyboard.current.StubTap(Key.RightCtrl, Key.F12);
            StubEngine.Step();
            string marker = ManualLogSource.StubLines.Last(l => l.Contains("MARKER:"));
            Assert.EndsWith("looking at (300, 496, 72)", marker);
            Assert.Contains("| map: me (215, 496, 27)", marker);
            Assert.Equal("Spot marked", GameBoot.Hud.lastTipBody);
        }

        [Fact]
        public void OverridesAcceptHashAndPngTheLastOneWinsAndMissingImagesKeepTheNumbering()
        {
            using var files = MapWithPosters(6, "freddyposter", "chicaposter", "foxyposter");
            LandWithOverrides("#2=chicaposter.png, 3=nosuchposter, junk, 4=chicaposter, 4=FoxyPoster");
            var hung = PizzeriaBuilder.HungPosters;
            // #3: the override's image is missing, the map's key stays; #5: the layout's bonnieposter has no image,
            // so it is skipped, and #6 keeps its number.
            Assert.Equal(new[] { (1, "freddyposter"), (2, "chicaposter"), (3, "freddyposter"), (4, "foxyposter"), (5, "freddyposter"), (6, "freddyposter") },
                hung.Select(h => (h.id, h.key)));
        }
    }
}
