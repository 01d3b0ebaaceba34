using System.Linq;
using UnityEngine;
using Xunit;
using V = UnityEngine.Vector3;

namespace LethalFazbear.Tests
{
    // The Garry's Mod pizzeria map: SourceFS, SourceMap, SourceMaterials, SourceTextures, PropStandIns and
    // Doorways through PizzeriaBuilder.TryBuildMap and MoonRuntime.
    public class SourceMapTests
    {
        internal const string MapPath = "maps/gm_freddypizzanights.bsp";
        static readonly Color32 FloorColour = new Color32(10, 200, 30, 255), WallColour = new Color32(200, 20, 40, 255);

        static int maps;

        // A small stand-in for the pizzeria map: a floor, the exit wall, a poster wall with `posters` poster faces
        // 72 units apart, a doorway holding the office door, a lone swinging door, lights, props and nodes. Its
        // material names are new for every map (`k`): the plug-in keeps materials and textures per path for the
        // process, and the stand-in engine destroys every object between tests.
        internal static SourceFiles.Bsp PizzeriaMap(int posters, string k)
        {
            var m = new SourceFiles.Bsp("world_mins", "-1600 -1700 -64", "world_maxs", "900 2700 400");
            m.Face($"test/{k}floor", new V(-1600, -1700, 0), new V(900, -1700, 0), new V(900, 2700, 0), new V(-1600, 2700, 0));
            m.Box(new V(200, 1900, 0), new V(216, 2160, 160), $"test/{k}wall");
            m.Box(new V(300, 0, 0), new V(316, 1000, 200), $"test/{k}wall");
            for (int i = 0; i < posters; i++)
            {
                float y = 40 + i * 72;
                m.Face("fnaf2/freddyposter", new V(300, y, 40), new V(300, y, 104), new V(300, y + 48, 104), new V(300, y + 48, 40));
            }
            m.Box(new V(-644, 1496, 0), new V(-580, 1504, 120), $"test/{k}wall");
            m.Box(new V(-540, 1496, 0), new V(-476, 1504, 120), $"test/{k}wall");
            int leaf = m.Model(new V(0, -2, 0), new V(40, 2, 96));
            m.Entity("classname", "func_door_rotating", "targetname", "door06a", "model", "*" + leaf, "origin", "-580 1500 0");
            m.Entity("classname", "prop_door_rotating", "origin", "-1000 400 0", "angles", "0 0 0");
            m.Entity("classname", "light", "origin", "-500 600 150", "_light", "255 220 180 300");
            m.Entity("classname", "light_spot", "origin", "-300 600 150", "_light", "255 255 255 500", "_cone", "40", "angles", "90 0 0");
            m.Entity("classname", "light_environment", "origin", "0 0 300", "_light", "255 255 255 800");
            m.Entity("classname", "light", "origin", "-700 600 150", "_light", "255 0 0 200");
            foreach (var n in new[] { "-500 600 8", "-1200 1300 8", "400 2000 8" }) m.Entity("classname", "info_node", "origin", n);
            m.Prop("models/props_c17/oildrum001.mdl", new V(-700, 800, 0));
            m.Prop("models/nothere/crate.mdl", new V(-700, 900, 0));
            m.Pak[$"materials/test/{k}wall.vmt"] = System.Text.Encoding.ASCII.GetBytes($"\"LightmappedGeneric\"\n{{\n \"$basetexture\" \"test/{k}walltex\"\n}}\n");
            m.Pak[$"materials/test/{k}walltex.vtf"] = SourceFiles.Vtf(4, 4, WallColour);
            return m;
        }

        // The map and its floor material in the content folder (the wall's material is packed in the map).
        internal static SourceFiles.Content Install(int posters, out string k)
        {
            k = "pz" + ++maps;
            return new SourceFiles.Content()
                .Put(MapPath, PizzeriaMap(posters, k).Bytes())
                .Put($"materials/test/{k}floor.vmt", System.Text.Encoding.ASCII.GetBytes($"LightmappedGeneric {{ \"$basetexture\" \"test/{k}floortex\" }}"))
                .Put($"materials/test/{k}floortex.vtf", SourceFiles.Vtf(2, 2, FloorColour));
        }

        // Decoded textures are uploaded as no longer readable, as in the engine: they are told apart by name and size.
        static string BaseTexture(Renderer r) { var t = r.sharedMaterial.GetTexture("_BaseColorMap"); return t == null ? null : t.name + " " + t.width; }

        [Fact]
        public void LandingWithTheMapImportsItWithMaterialsPropsLightsDoorsAndMovesEntrancesAndShip()
        {
            using var files = Install(0, out string k);
            TestHost.NewGame();
            TestHost.LandOnFazbear();
            var pz = PizzeriaBuilder.Current;
            Assert.True(pz.FromMap);
            Assert.True(TestHost.Logged($"Imported {MapPath}: 25 faces, 1 props (1 missing models)"));
            Assert.Equal(1.4f, pz.MapRoot.localScale.x, 4);
            // The map point under the ship lands on the lot position next to the ship.
            Assert.True(Vector3.Distance(pz.MapW(new V(-500, -1150, -8)), pz.Root.TransformPoint(new V(59.5f, 0, 5.7f))) < 0.001f);

            // One mesh per material, textured from the folder's VMT/VTF and from the map's own pak; one collider.
            var bsp = pz.MapRoot.GetComponentsInChildren<MeshRenderer>().Where(r => r.name.StartsWith("BSP ")).ToList();
            Assert.Equal(2, bsp.Count);
            Assert.Equal(new[] { k + "floortex 2", k + "walltex 4" }, bsp.Select(BaseTexture).OrderBy(n => n));
            var col = pz.MapRoot.Find("BSP Collision").GetComponent<MeshCollider>();
            Assert.Equal("Concrete", col.tag);
            Assert.True(Physics.Raycast(pz.MapW(new V(-500, 600, 100)), Vector3.down, out var hit, 10f, 1 << 8));
            Assert.Same(col, hit.collider);
            Assert.Equal(pz.MapW(new V(-500, 600, 0)).y, hit.point.y, 3);

            // Props: the known HL2 model as a stand-in block, the unknown one logged.
            Assert.NotNull(pz.MapRoot.Find("Props/oildrum001 (stand-in)"));
            Assert.True(TestHost.Logged("Map props not found (skipped): models/nothere/crate.mdl"));
            // Lights: environment and red ones skipped.
            Assert.True(TestHost.Logged("Map lights: 2 of 4"));
            Assert.Equal(2, pz.MapRoot.Find("Map Lights").childCount);
            // Doors: the office door fitted into its doorway; the lone leaf becomes a Lethal Company door, spawned.
            Assert.True(TestHost.Logged("Office security doors: 1"));
            Assert.Single(pz.DoorSpots);
            Assert.True(Vector3.Distance(pz.DoorSpots[0].pos, pz.MapW(new V(-1000, 400, 0))) < 0.01f);
            Assert.True(TestHost.Logged("Fazbear: placed 1 Lethal Company doors."));
            // AI points from info_node: all three roam, the kitchen one also a kitchen point.
            Assert.Equal(3, pz.RoamPoints.Count);
            Assert.Single(pz.KitchenPoints);
            Assert.True(Vector3.Distance(pz.KitchenPoints[0], pz.MapW(new V(-1200, 1300, 16))) < 0.01f);

            // The exit on the wall the ray from inside meets; the fire exits buried under it; the ship on the lot.
            Assert.Equal(pz.MapW(new V(200, 2032, 0)).z, pz.MainDoor.pos.z, 1);
            Assert.Equal(pz.MapW(new V(200, 2032, 0)).y, pz.MainDoor.pos.y, 3);
            Assert.Equal(-1f, pz.MainDoor.normal.z, 3);
            var main = Object.FindObjectsOfType<EntranceTeleport>().First(e => e.isEntranceToBuilding && e.entranceId == 0);
            Assert.True(Vector3.Distance(main.transform.position, pz.MainDoor.pos + pz.MainDoor.normal * 0.15f + Vector3.up * 1.2f) < 0.01f);
            Assert.Equal(pz.MainDoor.pos.y - 80f, pz.FireDoor.pos.y, 3);
            var landing = GameObject.Find("ItemShipLandingPosition").transform;
            Assert.True(Vector3.Distance(landing.position, pz.MapW(new V(-80, -1150, 0))) < 0.01f);
        }

        // Stand-in props keep no collider of their own while the doorways are measured: a non-solid door leaf in
        // door06b's opening leaves it a security door. A crate in front of the exit, where players come out, is moved.
        [Fact]
        public void PropsLeaveTheDoorwaysMeasurableAndTheExitClear()
        {
            string k = "doorways" + ++maps;
            var m = PizzeriaMap(0, k);
            m.Box(new V(-644, 1196, 0), new V(-580, 1204, 120), $"test/{k}wall");
            m.Box(new V(-540, 1196, 0), new V(-476, 1204, 120), $"test/{k}wall");
            m.Entity("classname", "func_door_rotating", "targetname", "door06b", "model", "*" + m.Model(new V(0, -2, 0), new V(40, 2, 96)), "origin", "-580 1200 0");
            m.Entity("classname", "prop_dynamic", "model", "models/props_c17/door01_left.mdl", "origin", "-580 1200 54", "solid", "0");
            m.Prop("models/props_junk/wood_crate001a.mdl", new V(170, 2032, 20));
            using var files = new SourceFiles.Content().Put(MapPath, m.Bytes());
            TestHost.NewGame();
            TestHost.LandOnFazbear();
            Assert.True(TestHost.Logged("Office security doors: 2"));
            Assert.True(TestHost.Logged("Map doors: 1"));
            Assert.False(PizzeriaBuilder.Current.MapRoot.Find("Props/wood_crate001a (stand-in)").gameObject.activeSelf);
            Assert.True(TestHost.Logged("Fazbear: moved 1 props out of a doorway."));
        }

        // A map that throws part-way (its static-prop lump, the last bytes of the file, cut short: the BSP meshes are
        // built, then reading the props fails) gives the same built-in pizzeria as no map at all, and nothing of the map.
        [Fact]
        public void AMapThatThrowsPartWayFallsBackToTheWholeBuiltInPizzeria()
        {
            static (Vector3[] roam, Vector3[] kitchen, Vector3[] spawns, string[] meshes, Vector3 ship) Landed()
            {
                Random.InitState(7);
                TestHost.LandOnFazbear();
                StubEngine.Step();
                var pz = PizzeriaBuilder.Current;
                Assert.False(pz.FromMap);
                Assert.Null(GameObject.Find("GMod Map"));
                return (pz.RoamPoints.ToArray(), pz.KitchenPoints.ToArray(), pz.Spawns.Select(s => s.pos).ToArray(),
                    pz.Root.GetComponentsInChildren<MeshFilter>().Select(f => f.name + " " + f.sharedMesh.vertexCount).OrderBy(n => n).ToArray(),
                    GameObject.Find("ItemShipLandingPosition").transform.position);
            }
            TestHost.NewGame();
            var builtIn = Landed();

            var bytes = PizzeriaMap(0, "broken" + ++maps).Bytes();
            using var files = new SourceFiles.Content().Put(MapPath, bytes.Take(bytes.Length - 200).ToArray());
            TestHost.NewGame();
            var fallback = Landed();
            Assert.True(TestHost.Logged("GMod map import failed, using the built-in pizzeria"));
            Assert.Equal(builtIn.roam, fallback.roam);
            Assert.Equal(builtIn.kitchen, fallback.kitchen);
            Assert.Equal(builtIn.spawns, fallback.spawns);
            Assert.Equal(builtIn.meshes, fallback.meshes);
            Assert.Equal(builtIn.ship, fallback.ship);
        }
    }
}
