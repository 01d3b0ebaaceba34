/*
 * Tests that Source models (.mdl files with skins and clips, read from the content folder, a
 * Garry's Mod addon or a game's VPK) replace the animatronics' built-in models, and that anything
 * missing falls back to the built-in ones. Each test writes model data through SourceFiles.Content
 * and changes Plugin settings inside WithSettings. It then calls ModelFiles.Relaunch(false) so the
 * loader sees both, and either boots a game to inspect the rig, skin and animator or calls
 * SourceModels and SourceAnim helpers directly. WithSettings puts the listed settings back, so a
 * setting changed by a test must be in Settings or it leaks into later tests. The Content is
 * disposed only after WithSettings returns, so its files outlive the final relaunch.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using NQ = System.Numerics.Quaternion;
using NV = System.Numerics.Vector3;

namespace LethalFazbear.Tests
{
    // Source models from the search folders, .gma and .vpk, skinned and animated, else the built-in models.
    public class ModelTests
    {
        /// <summary>
        /// Names of private static config fields on Plugin, read by reflection; a name not found
        /// there makes GetField return null and WithSettings throw.
        /// </summary>
        static readonly string[] Settings = { "ModelSearchPaths", "ScanInstalledGames", "UseSourceModels", "AnimStyle", "ModelFreddy", "AnimFreddy", "ModelSpringtrap", "AnimExtra" };

        // Runs body with the model settings as the test leaves them, then puts them back and starts the loader afresh.
        static void WithSettings(Action body)
        {
            // Load runs before the fields are read, since a field that still holds null would fail
            // at e.BoxedValue.
            TestHost.Load();
            // ToArray captures each value now; a lazy Select would read the values only after body
            // had changed them.
            var saved = Settings.Select(n => (ConfigEntryBase)typeof(Plugin).GetField(n, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null))
                .Select(e => (e, e.BoxedValue)).ToArray();
            try { body(); }
            finally
            {
                // Values are restored before Relaunch so the fresh loader starts from them, and in
                // finally so a failed assertion still restores them.
                foreach (var (e, v) in saved) e.BoxedValue = v;
                ModelFiles.Relaunch(true);
            }
        }

        /// <summary>
        /// Unity's Quaternion.Angle is in degrees, so every threshold compared with Angle below is
        /// in degrees.
        /// </summary>
        static float Angle(Quaternion a, Quaternion b) => Quaternion.Angle(a, b);

        [Fact]
        public void FreddyModelInASearchFolderIsSkinnedAndAnimatedOthersStayBuiltIn()
        {
            // The settings are left at their defaults here, so this path and Bonnie's path in the
            // log below must be the defaults Plugin uses.
            using var files = new SourceFiles.Content().Put(ModelFiles.Model("models/speps/pill/freddy"));
            WithSettings(() =>
            {
                // Relaunch comes after the file is written so the loader finds it.
                ModelFiles.Relaunch(false);
                TestHost.NewGame();
                // The model supplies its own single clip, so model and clips come from the same
                // path.
                Assert.True(TestHost.Logged("Freddy Fazbear: models/speps/pill/freddy.mdl, 1 clips from models/speps/pill/freddy.mdl"));
                Assert.True(TestHost.Logged("Bonnie: models/splinks/fnaf/bonnie/bonnie.mdl not found, built-in model"));
                TestHost.LandOnFazbear();

                var freddy = AnimatronicAI.Active.First(a => a.character == CharacterId.Freddy);
                var skin = Assert.Single(freddy.GetComponentsInChildren<SkinnedMeshRenderer>(true));
                Assert.Equal(new[] { "bip_pelvis", "bip_head" }, skin.bones.Select(b => b.name));
                Assert.Equal(8, skin.sharedMesh.vertexCount);
                Assert.Contains(freddy.rig.visuals, r => r == skin);
                // With a skin in place, every built-in MeshRenderer under the rig is disabled.
                Assert.DoesNotContain(freddy.rig.GetComponentsInChildren<MeshRenderer>(true), r => r.enabled);
                // Direct mode goes with a pill model, whose clips move the skin's own bones
                // (compare the Theory below).
                Assert.True(freddy.rig.animator.directMode);

                // On stage he loops "idle", whose head turns 0, 0.5, 1 rad at 10 fps: the head bone moves.
                var head = skin.bones[1];
                // Eight steps of 0.05 s cover 0.4 s, enough for the 0.1 s frames to reach the 1
                // rad value.
                var seen = new Quaternion[8];
                for (int i = 0; i < seen.Length; i++) { StubEngine.Step(0.05f); seen[i] = head.localRotation; }
                Assert.Equal("idle", freddy.rig.animator.Current);
                // The spread is measured from the first sample: 1 rad is about 57.3 degrees, which
                // falls inside 20..75; a head that never moves gives 0.
                float spread = seen.Max(q => Angle(q, seen[0]));
                Assert.InRange(spread, 20f, 75f);

                var bonnie = AnimatronicAI.Active.First(a => a.character == CharacterId.Bonnie);
                // Without a model, Bonnie has no skin or animator and keeps the built-in meshes
                // enabled.
                Assert.Null(bonnie.rig.skin);
                Assert.Null(bonnie.rig.animator);
                Assert.Empty(bonnie.GetComponentsInChildren<SkinnedMeshRenderer>(true));
                Assert.Contains(bonnie.rig.GetComponentsInChildren<MeshRenderer>(true), r => r.enabled);
            });
        }

        // Animations/Style picks the skin and the model whose clips move it; a missing skin falls back to the pill
        // model, and Springtrap (no pill model of his own) keeps his skin, retargeted. UseSourceModels off: built-in.
        [Theory]
        [InlineData("PillModels", "models/t6/skin.mdl", "pill", "retarget")]
        [InlineData("Retarget", "models/t6/skin.mdl", "retarget", "retarget")]
        [InlineData("Procedural", "models/t6/skin.mdl", "rig", "rig")]
        [InlineData("Retarget", "models/t6/missing.mdl", "pill", "built-in")]
        [InlineData("off", "models/t6/skin.mdl", "built-in", "built-in")]
        public void StyleChoosesSkinAndAnimation(string style, string skinPath, string freddy, string springtrap)
        {
            // The pill model keeps the default bip_ bone names and the skin uses ValveBiped names,
            // so the bone names show which one a rig is built from.
            using var files = new SourceFiles.Content().Put(ModelFiles.Model("models/t6/pill"))
                .Put(ModelFiles.Model("models/t6/skin", new[] { ModelFiles.B("ValveBiped.Bip01_Pelvis", -1, 0, 0, 40), ModelFiles.B("ValveBiped.Bip01_Head1", 0, 0, 0, 30) }));
            WithSettings(() =>
            {
                // "off" also goes into AnimStyle, but UseSourceModels false alone must make both
                // characters built-in.
                Plugin.UseSourceModels.Value = style != "off";
                Plugin.AnimStyle.Value = style;
                Plugin.ModelFreddy.Value = Plugin.ModelSpringtrap.Value = skinPath;
                Plugin.AnimFreddy.Value = Plugin.AnimExtra.Value = "models/t6/pill.mdl";
                ModelFiles.Relaunch(false);
                TestHost.NewGame();
                foreach (var (id, want) in new[] { (CharacterId.Freddy, freddy), (CharacterId.Springtrap, springtrap) })
                {
                    // The registered prefab's rig is inspected, so no landing is needed.
                    var rig = Registry.Type(id).enemyPrefab.GetComponent<AnimatronicAI>().rig;
                    // Classification: no source model means built-in, no animation model means
                    // procedural rig, otherwise pill or retarget. In the missing-skin row, Freddy
                    // falls back to the pill model and Springtrap, with nothing to fall back to,
                    // is built-in.
                    string got = !SourceModels.TryGet(id, out var m) ? "built-in"
                        : SourceModels.AnimFor(id) == null ? "rig" : SourceModels.UsesPillModel(id) ? "pill" : "retarget";
                    Assert.Equal(want, got);
                    Assert.Equal(want == "built-in", rig.skin == null);
                    Assert.Equal(want == "pill" || want == "retarget", rig.animator != null);
                    if (want == "built-in") continue;
                    // A pill rig has the pill's bone names; a retargeted one keeps the skin's
                    // ValveBiped names.
                    Assert.Equal(want == "pill" ? "bip_pelvis" : "ValveBiped.Bip01_Pelvis", m.bones[0].name);
                    Assert.Equal(m.bones.Select(b => b.name), rig.skin.allBones.Select(b => b.name));
                    if (rig.animator == null) continue;
                    // Only the pill style drives bones directly; retargeting adds a "Pill
                    // Skeleton" under the rig instead (checked below).
                    Assert.Equal(want == "pill", rig.animator.directMode);
                    Assert.True(rig.animator.Has("js_" + id));   // the jumpscare is baked onto the animation model
                    Assert.Equal(want == "retarget", rig.GetComponentsInChildren<Transform>(true).Any(t => t.name == "Pill Skeleton"));
                }
            });
        }

        // A hand or foot takes the correction of the limb bone before it; an ear, listed after the legs, keeps its own.
        [Fact]
        public void OnlyHandsAndFeetTakeTheCorrectionOfTheLimbBeforeThem()
        {
            var bones = new[]
            {
                ModelFiles.B("ValveBiped.Bip01_Pelvis", -1, 0, 0, 40), ModelFiles.B("ValveBiped.Bip01_R_Thigh", 0, 0, -4, 0),
                ModelFiles.B("ValveBiped.Bip01_R_Calf", 1, 0, 0, -18), ModelFiles.B("ValveBiped.Bip01_R_Foot", 2, 8, 0, -18),
                ModelFiles.B("ValveBiped.Bip01_Head1", 0, 0, 0, 30), ModelFiles.B("ValveBiped.controller_l_ear01", 4, 0, 2, 6),
            };
            // The Procedural style below means no animation model is needed, so corrections come
            // from the skin's bind pose alone.
            using var files = new SourceFiles.Content().Put(ModelFiles.Model("models/t6/eared", bones));
            WithSettings(() =>
            {
                Plugin.UseSourceModels.Value = true;
                Plugin.AnimStyle.Value = "Procedural";
                Plugin.ModelSpringtrap.Value = "models/t6/eared.mdl";
                ModelFiles.Relaunch(false);
                TestHost.NewGame();
                var skin = Registry.Type(CharacterId.Springtrap).enemyPrefab.GetComponent<AnimatronicAI>().rig.skin;
                // Of matches by name suffix; if no target matches, FindIndex returns -1 and the
                // array index throws.
                Quaternion Of(string bone) => skin.corrections[Array.FindIndex(skin.targets, t => t.name.EndsWith(bone))];
                // The calf gets a real correction (over 10 degrees), the foot copies it within 0.1
                // degrees, and the ear, listed after the legs, stays at identity.
                Assert.True(Angle(Of("R_Calf"), Quaternion.identity) > 10f);
                Assert.True(Angle(Of("R_Foot"), Of("R_Calf")) < 0.1f);
                Assert.True(Angle(Of("controller_l_ear01"), Quaternion.identity) < 0.1f);
            });
        }

        // A Garry's Mod addon under the Steam library's GarrysMod/garrysmod/addons is indexed; a game's VPK (a
        // folder with gameinfo.txt under steamapps/common) only when ScanInstalledGames is on.
        [Fact]
        public void GmaAndVpkContentIsReadInPlace()
        {
            // The fake Steam library sits beside TestHost.Root and is deleted in the finally
            // below.
            string steam = Path.Combine(TestHost.Root, "..", "steam"), common = Path.Combine(steam, "steamapps", "common");
            string addons = Path.Combine(common, "GarrysMod", "garrysmod", "addons"), hl2 = Path.Combine(common, "Half-Life 2", "hl2");
            Directory.CreateDirectory(addons); Directory.CreateDirectory(hl2);
            byte[] a = { 1, 2, 3 }, b = { 4, 5, 6, 7 };
            File.WriteAllBytes(Path.Combine(addons, "t6.gma"), SourceFiles.Gma(ModelFiles.Model("models/t6/gmabox").Append(("sound/t6/a.wav", a)).ToArray()));
            File.WriteAllText(Path.Combine(hl2, "gameinfo.txt"), "\"GameInfo\" {}");
            File.WriteAllBytes(Path.Combine(hl2, "t6_dir.vpk"), SourceFiles.Vpk(("materials/t6/b.vtf", b)));
            // This variable points the game scan at the fake library; it is cleared in finally so
            // later tests don't scan it.
            Environment.SetEnvironmentVariable("STEAM_COMPAT_CLIENT_INSTALL_PATH", steam);
            try
            {
                WithSettings(() =>
                {
                    // Both passes use the same files: the addon is counted either way, and the VPK
                    // only when scanning is on.
                    foreach (bool scan in new[] { true, false })
                    {
                        Plugin.ScanInstalledGames.Value = scan;
                        ModelFiles.Relaunch(true);
                        // The log is cleared after Relaunch so Logged sees only this pass's InitFS
                        // output.
                        BepInEx.Logging.ManualLogSource.StubLines.Clear();
                        SourceModels.InitFS();
                        Assert.True(TestHost.Logged($"1 workshop addons, {(scan ? 1 : 0)} vpks"));
                        // The lookup finds a.wav despite backslashes and different case, so paths
                        // are matched after normalising both.
                        Assert.Equal(a, SourceFS.Read("Sound\\T6\\a.wav"));
                        // With scanning off, the VPK's file is not found and Read gives null.
                        Assert.Equal(scan ? b : null, SourceFS.Read("materials/t6/b.vtf"));
                        Assert.StartsWith("pack:", SourceFS.Origin("sound/t6/a.wav"));
                    }
                    // The loop ends with scanning off, yet the model still loads because it comes
                    // from the addon.
                    var m = SourceModels.Prop("models/t6/gmabox.mdl");
                    Assert.Equal(new[] { "bip_pelvis", "bip_head" }, m.bones.Select(x => x.name));
                    Assert.Equal(8, m.parts.Single().mesh.vertexCount);
                });
            }
            finally { Environment.SetEnvironmentVariable("STEAM_COMPAT_CLIENT_INSTALL_PATH", null); Directory.Delete(steam, true); }
        }

        // Clip frames and bind poses are written to the same bones, so both must use the map's change of axes: Conv
        // is SourceMap.Conv without inches, and ConvQ turns Conv(v) as the Source rotation turns v. The idle clip's
        // run-length values give 0, Turn, 2 Turn, then hold the last stored value.
        [Fact]
        public void ClipsUseTheMapsAxes()
        {
            // Only Load is needed: these checks call conversion and clip readers directly, with no
            // game.
            TestHost.Load();
            var v = new NV(3, -4, 5);
            // Example v = (3, -4, 5): Conv gives inches, and scaling by 0.0254 must match
            // SourceMap.Conv's metres.
            Assert.True((SourceModels.Conv(v.X, v.Y, v.Z) * 0.0254f - SourceMap.Conv(new Vector3(v.X, v.Y, v.Z))).magnitude < 1e-5f);
            var q = NQ.Normalize(new NQ(0.3f, -0.5f, 0.2f, 0.8f));
            var t = NV.Transform(v, q);
            // Converting the rotation and then applying it must equal converting the
            // already-rotated vector, within 1e-4.
            Assert.True((SourceModels.ConvQ(q.X, q.Y, q.Z, q.W) * SourceModels.Conv(v.X, v.Y, v.Z) - SourceModels.Conv(t.X, t.Y, t.Z)).magnitude < 1e-4f);

            // The first entry of ModelFiles.Model holds the .mdl bytes that SourceAnim reads.
            var clips = SourceAnim.Read(ModelFiles.Model("x").First().data, "x.mdl");
            var idle = clips["IDLE"];
            Assert.Equal(4, idle.frames);
            // Four frames at 10 fps span three intervals: 3 x 0.1 = 0.3 s.
            Assert.Equal(0.3f, idle.Length, 4);
            for (int f = 0; f < 4; f++)
            {
                // Math.Min(f, 2) gives 0, 1, 2, 2 turns, so the fourth frame repeats the last
                // stored value.
                var z = NQ.CreateFromAxisAngle(NV.UnitZ, ModelFiles.Turn * Math.Min(f, 2));
                Assert.True(Angle(idle.rot[f][1], SourceModels.ConvQ(z.X, z.Y, z.Z, z.W)) < 0.1f, "frame " + f);
                // Bone 1's position is the same (0, 0, 30) inches in every frame, scaled to
                // metres.
                Assert.True((idle.pos[f][1] - SourceModels.Conv(0, 0, 30) * 0.0254f).magnitude < 1e-5f);
            }
        }

        // Of a body part {blank, box}, the blank first submodel is the one shown and the box stays hidden.
        [Fact]
        public void BlankFirstSubmodelIsTheShownOne()
        {
            using var files = new SourceFiles.Content().Put(ModelFiles.Model("models/t6/bowtie", blankFirst: true));
            WithSettings(() =>
            {
                ModelFiles.Relaunch(false);
                var parts = SourceModels.Prop("models/t6/bowtie.mdl").parts;
                // The first part is shown with no mesh, and the second has a mesh but is hidden.
                Assert.Equal(new[] { (true, false), (false, true) }, parts.Select(p => (p.shown, p.mesh != null)));
            });
        }

        // A .vtx in the newer layout (33/35-byte headers) whose strip group holds two strips: both strips' triangles.
        [Fact]
        public void NewerVtxLayoutReadsEveryStrip()
        {
            using var files = new SourceFiles.Content().Put(ModelFiles.Model("models/t6/strips", twoStrips: true));
            WithSettings(() =>
            {
                ModelFiles.Relaunch(false);
                // 36 indices are 12 triangles, and both strips' triangles must be counted to reach
                // that total.
                Assert.Equal(36, SourceModels.Prop("models/t6/strips.mdl").parts.Single().mesh.triangles.Length);
            });
        }

        // The bind pose's front (across the shoulders) is turned onto +Z in quarter turns; no shoulders: no turn.
        [Fact]
        public void FacingFixTurnsTheFrontOntoPlusZ()
        {
            using var files = new SourceFiles.Content().Put(ModelFiles.Model("models/t6/facing", new[]
            {
                ModelFiles.B("bip_pelvis", -1, 0, 0, 40), ModelFiles.B("bip_upperarm_L", 0, 8, 1, 20), ModelFiles.B("bip_upperarm_R", 0, -8, 1, 20),
            })).Put(ModelFiles.Model("models/t6/plain"));
            WithSettings(() =>
            {
                ModelFiles.Relaunch(false);
                SourceModels.InitFS();
                // The upper arms sit at y = 8 and y = -8, so the front lies along Source -y, and a
                // -90 degree yaw turns it onto +Z.
                float fix = SourceModels.FacingFix(SourceModels.Prop("models/t6/facing.mdl"));
                Assert.Equal(-90f, fix, 3);
                // This checks the yaw's effect as well as its value: Euler(0, -90, 0) applied to
                // converted -y must land on Vector3.forward.
                Assert.True((Quaternion.Euler(0, fix, 0) * SourceModels.Conv(0, -1, 0) - Vector3.forward).magnitude < 1e-4f);
                // A model with no upper-arm bones, or no model at all, gets no turn.
                Assert.Equal(0f, SourceModels.FacingFix(SourceModels.Prop("models/t6/plain.mdl")));
                Assert.Equal(0f, SourceModels.FacingFix(null));
            });
        }
    }
}
