using System;
using System.Linq;
using Unity.Netcode;
using Object = UnityEngine.Object;
using UnityEngine;
using Xunit;
using V = UnityEngine.Vector3;

namespace LethalFazbear.Tests
{
    // The facility replaced by the Fazbear's Fright map (FrightInterior, FrightLift, FrightRuntime,
    // FrightCrawl, FrightLook through SourceMaterials).
    public class FrightTests
    {
        const string MapPath = "maps/fazbears_fright_v2.bsp";

        // A two-storey stand-in for the Fright map around the places the code measures at fixed map points: the
        // top floor (z -48) with the front door spot (-204, -224), the basement (z -448), the lift brushes, a
        // doorway with a door leaf, a low crawl space, lights, a spawn and a node.
        static SourceFiles.Bsp FrightMap(string wall = "fright/wall")
        {
            var m = new SourceFiles.Bsp("world_mins", "-300 -300 -470", "world_maxs", "300 300 120");
            m.Face("fright/carpet", new V(-300, -300, -48), new V(300, -300, -48), new V(300, 300, -48), new V(-300, 300, -48));
            m.Face("concrete/concretefloor001a", new V(-300, -300, -448), new V(300, -300, -448), new V(300, 300, -448), new V(-300, 300, -448));
            m.Box(new V(-100, 96, -48), new V(-20, 104, 72), wall);
            m.Box(new V(20, 96, -48), new V(100, 104, 72), wall);
            int leaf = m.Model(new V(0, -2, 0), new V(40, 2, 96));
            m.Entity("classname", "func_door_rotating", "model", "*" + leaf, "origin", "-20 100 -48");
            m.Box(new V(100, -200, -12), new V(200, -100, 0), "fright/wall");   // 36 units (1.28 m) over the floor
            int lift = m.Model(new V(-32, -48, 0), new V(32, 48, 112));
            m.Entity("classname", "func_brush", "targetname", "elev_brushes", "model", "*" + lift, "origin", "-230 -128 -48");
            m.Entity("classname", "light", "origin", "0 0 40", "_light", "255 230 200 300");
            m.Entity("classname", "light_spot", "origin", "0 -150 40", "_light", "255 255 255 400", "_cone", "30", "angles", "90 0 0");
            m.Entity("classname", "info_player_start", "origin", "0 0 -40");
            m.Entity("classname", "info_node", "origin", "0 0 -440");
            return m;
        }

        [Fact]
        public void LandingWithTheFrightMapReplacesTheFacilityWithLiftDoorsLightsAndCrawlSpaces()
        {
            using var files = new SourceFiles.Content().Put(MapPath, FrightMap().Bytes());
            TestHost.NewGame();
            TestHost.LandOnFazbear();
            var f = FrightInterior.Current;
            Assert.NotNull(f);
            Assert.Single(BepInEx.Logging.ManualLogSource.StubLines, l => l.Contains("Fazbear's Fright ready"));   // built once
            var dungeon = GameBoot.Rounds.dungeonGenerator.Generator.CurrentDungeon;
            // The facility is retired: its colliders off, its tiles hidden; the map's source point (-181, -190, -48)
            // lands on the dungeon's origin at scale 1.4.
            Assert.All(dungeon.GetComponentsInChildren<Collider>(true), c => Assert.False(c.enabled));
            Assert.All(Enumerable.Range(0, dungeon.transform.childCount), i => Assert.False(dungeon.transform.GetChild(i).gameObject.activeSelf));
            Assert.True(Vector3.Distance(f.W(new V(-181, -190, -48)), dungeon.transform.position) < 0.001f);
            Assert.Equal(1.4f, f.MapRoot.localScale.x, 4);
            Assert.NotNull(f.MapRoot.Find("BSP Collision"));

            // Floor spots on both storeys, reached from the spawn and the node; the front door on the top floor.
            Assert.NotEmpty(f.Basement);
            Assert.True(f.Floor.Count > f.Basement.Count);
            Assert.All(f.Basement, p => Assert.Equal(f.W(new V(0, 0, -448)).y, p.y, 2));
            Assert.Equal(f.W(new V(0, 0, -48)).y, f.Main.pos.y, 2);
            // Springtrap waits in the basement, spawned there after the scrap.
            Assert.Contains(f.SpringtrapSpawn, f.Basement);
            Assert.True(TestHost.Logged("Fazbear: Springtrap is waiting underground"));

            // Lights: the two map lights first, then fill lights over dark floor.
            Assert.Equal("Spot", f.Lights[0].name);   // the brighter one
            Assert.Equal(f.MapRoot.Find("Fright Lights"), f.Lights[1].transform.parent);
            Assert.True(f.Lights.Count > 2);
            Assert.True(TestHost.Logged($"Fright: {f.Lights.Count - 2} fill lights"));

            // The lift: placed from the elev_brushes entity, built from the game's mineshaft elevator, with its
            // gates and call buttons.
            Assert.True(Vector3.Distance(f.TopArrive, f.W(new V(-230, -128, -44))) < 0.001f);
            Assert.True(f.CarTop.Contains(f.W(new V(-230, -128, -20))));
            Assert.NotNull(f.Lift);
            Assert.Same(f.Lift, FrightLift.Current);
            Assert.Equal(f.Root, f.Lift.transform.parent);
            Assert.Equal(4, f.Lift.GetComponentsInChildren<Transform>().Count(t => t.name == "Lift Gate"));
            var triggers = f.Lift.GetComponentsInChildren<InteractTrigger>().Select(t => t.hoverTip).ToList();
            Assert.Equal(2, triggers.Count(t => t == "Call elevator : [E]"));
            Assert.Contains("Go down : [E]", triggers);

            // The door leaf's doorway measured between its jambs (40 units), and a door spawned there.
            var door = Assert.Single(f.DoorSpots);
            Assert.True(Vector3.Distance(door.pos, f.W(new V(0, 100, -48))) < 0.05f);
            Assert.Equal(40 * 0.0254f * 1.4f, door.width, 2);
            Assert.True(TestHost.Logged("Fright: placed 1 doors."));

            // The main entrance inside the building stands at the front doorway.
            var inside = Object.FindObjectsOfType<EntranceTeleport>().First(e => !e.isEntranceToBuilding && e.entranceId == 0);
            Assert.True(Vector3.Distance(new Vector3(inside.transform.position.x, f.Main.pos.y, inside.transform.position.z), f.Main.pos) < 0.01f);

            // Crawling: crouched inside under the low ceiling, the player keeps crouching with the eye lowered.
            var me = GameBoot.Player;
            me.isInsideFactory = true;
            me.Crouch(true);
            me.transform.position = f.W(new V(150, -150, -48));
            StubEngine.Step();
            Assert.Equal(1f, me.thisController.height);
            Assert.Equal(me.transform.position.y + 0.72f, me.gameplayCamera.transform.position.y, 3);
            // Out from under it, standing up gives the camera back.
            me.transform.position = f.W(new V(0, -150, -48));
            me.Crouch(false);
            StubEngine.Step();
            Assert.Equal(me.transform.position.y + 1.6f, me.gameplayCamera.transform.position.y, 3);
        }

        // Lands on the moon with this map in the content folder (and the clients given connected first).
        static FrightInterior Land(byte[] bsp, SourceFiles.Content files, params ulong[] clients)
        {
            files.Put(MapPath, bsp);
            TestHost.NewGame();
            foreach (var c in clients) GameBoot.Network.StubAddClient(c);
            TestHost.LandOnFazbear();
            return FrightInterior.Current;
        }

        static DunGen.Dungeon Facility => GameBoot.Rounds.dungeonGenerator.Generator.CurrentDungeon;

        [Fact]
        public void ThePressedLiftButtonGoesToEveryClientAndTheCarCarriesThePlayerDown()
        {
            using var files = new SourceFiles.Content();
            // The car stands back from the shaft's opening, past the map's edge: the shaft's bottom is under it.
            var map = FrightMap().Face("concrete/concretefloor001a", new V(-400, -300, -448), new V(-300, -300, -448), new V(-300, 300, -448), new V(-400, 300, -448));
            var f = Land(map.Bytes(), files, 5);
            var me = GameBoot.Player;
            me.isInsideFactory = true;
            me.transform.position = f.Lift.CarCenter;
            CustomMessagingManager.StubSent.Clear();
            f.Lift.GetComponentsInChildren<InteractTrigger>().Single(t => t.hoverTip == "Go down : [E]").Interact(me.transform);
            var sent = Assert.Single(CustomMessagingManager.StubSent);
            Assert.Equal(("LethalFazbear.Event", 5ul, (byte)NetKind.Lift, (byte)1), (sent.name, sent.target, sent.bytes[1], sent.bytes[^1]));
            StubEngine.Run(10.5f);
            Assert.True(f.Lift.InCar(me.transform.position));
            Assert.Equal(f.W(new V(0, 0, -448)).y, me.transform.position.y, 1);
            Assert.Equal("Go up : [E]", f.Lift.GetComponentsInChildren<InteractTrigger>().Single(t => t.hoverTip.StartsWith("Go")).hoverTip);
            // At a low frame rate the car moves a long way each frame and still takes the rider back up.
            f.Lift.GetComponentsInChildren<InteractTrigger>().Single(t => t.hoverTip == "Go up : [E]").Interact(me.transform);
            StubEngine.Run(10.5f, 1f / 3f);
            Assert.True(f.Lift.InCar(me.transform.position));
            Assert.Equal(f.W(new V(0, 0, -48)).y, me.transform.position.y, 1);
        }

        [Fact]
        public void AKnownTextureWithoutImageDataIsPaintedWithItsLookAlike()
        {
            using var files = new SourceFiles.Content().Put("materials/fright/rustwall.vmt",
                System.Text.Encoding.ASCII.GetBytes("LightmappedGeneric\n{\n\"$basetexture\" \"metal\\metalwall030a\"\n}\n"));
            var f = Land(FrightMap("fright/rustwall").Bytes(), files);
            var look = f.MapRoot.GetComponentsInChildren<MeshRenderer>().Select(r => r.sharedMaterial).First(m => m != null && m.name == "Map Look metalwall030a");
            var tex = look.GetTexture("_BaseColorMap");
            Assert.Equal(("FrightLook metalwall030a", 256), (tex.name, tex.width));
        }

        [Fact]
        public void TheLightsAndAlarmFollowTheBreakerAndAPlayerOutsideTheMapIsReturnedToTheEntrance()
        {
            using var files = new SourceFiles.Content().Put(MapPath, FrightMap().Bytes());
            TestHost.NewGame();
            // The game's fire alarm clip is looked up afresh (the clip index is kept across worlds).
            typeof(FnafAudio).GetField("lcClips", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            TestHost.LandOnFazbear();
            var f = FrightInterior.Current;
            var me = GameBoot.Player;
            me.isInsideFactory = true;
            me.transform.position = f.Main.pos + f.Main.normal * 2f;
            var breaker = Object.FindObjectOfType<BreakerBox>();
            breaker.SwitchBreaker(false);
            StubEngine.Run(21f);
            Assert.All(f.Lights, l => Assert.False(l.gameObject.activeSelf));
            var alarm = f.Root.GetComponentsInChildren<AudioSource>().Single(a => a.clip != null && a.clip == FnafAudio.Get("alarm"));
            Assert.True(alarm.isPlaying);
            Assert.Equal(me.transform.position + Vector3.up * 2f, alarm.transform.position);
            breaker.SwitchBreaker(true);
            StubEngine.Run(1.1f);
            Assert.All(f.Lights, l => Assert.True(l.gameObject.activeSelf));
            Assert.False(alarm.isPlaying);

            me.transform.position = f.W(new V(2000, 0, -48));
            StubEngine.Run(3f);
            Assert.True(TestHost.Logged("Fright: player was outside the map"));
            var back = f.Main.pos + f.Main.normal * 1.2f;
            Assert.True(new Vector2(me.transform.position.x - back.x, me.transform.position.z - back.z).magnitude < 0.01f);
        }

        [Fact]
        public void TheFacilitysBreakerApparatusVentsScrapAndHazardsMoveIntoTheMap()
        {
            using var files = new SourceFiles.Content();
            var f = Land(FrightMap().Bytes(), files);
            Transform Moved<T>(Func<GameObject, bool> of) where T : Component
            {
                var t = Object.FindObjectsOfType<T>().Single(c => of(c.gameObject)).transform;
                Assert.Equal(f.Root, t.parent);
                return t;
            }
            var top = f.W(new V(0, 0, -48)).y;
            Assert.Equal(top + 1.2f, Moved<SpawnSyncedObject>(g => g.GetComponent<SpawnSyncedObject>().spawnPrefab.GetComponent<BreakerBox>() != null).position.y, 2);
            var lung = Moved<SpawnSyncedObject>(g => g.GetComponent<SpawnSyncedObject>().spawnPrefab.GetComponent<LungProp>() != null).position;
            Assert.Equal(f.SpringtrapSpawn.y + 0.4f, lung.y, 2);
            Assert.Contains(Moved<EnemyVent>(g => true).position, f.Floor);
            Assert.Contains(Moved<RandomMapObject>(g => true).position, f.Floor);
            Assert.Empty(Facility.GetComponentsInChildren<RandomScrapSpawn>(true));
            var scrap = f.Root.GetComponentsInChildren<RandomScrapSpawn>();
            Assert.Equal(4, scrap.Length);
            Assert.All(scrap, s => Assert.Contains(f.Floor, p => Mathf.Abs(s.transform.position.x - p.x) <= 0.4f && Mathf.Abs(s.transform.position.z - p.z) <= 0.4f && Mathf.Abs(s.transform.position.y - 0.3f - p.y) < 0.01f));
        }

        [Fact]
        public void WithoutTheMapTheFacilityStaysAsGenerated()
        {
            TestHost.NewGame();
            TestHost.LandOnFazbear();
            Assert.Null(FrightInterior.Current);
            Assert.True(TestHost.Logged(MapPath + " not found: the facility stays a normal interior."));
            AssertFacilityAsGenerated();
        }

        [Fact]
        public void AMapThatFailsPartWayLeavesTheFacilityAsGenerated()
        {
            // A face edge points past the edge list: the map loads, then its build throws once the facility is retired.
            var bsp = FrightMap().Bytes();
            int surfEdges = BitConverter.ToInt32(bsp, 8 + 13 * 16);
            BitConverter.GetBytes(60000).CopyTo(bsp, surfEdges);
            using var files = new SourceFiles.Content();
            Assert.Null(Land(bsp, files));
            Assert.True(TestHost.Logged("Building Fazbear's Fright failed, keeping the normal facility"));
            StubEngine.Step();
            AssertFacilityAsGenerated();
        }

        static void AssertFacilityAsGenerated()
        {
            Assert.All(Facility.GetComponentsInChildren<Collider>(true), c => Assert.True(c.enabled));
            Assert.All(Enumerable.Range(0, Facility.transform.childCount), i => Assert.True(Facility.transform.GetChild(i).gameObject.activeSelf));
            Assert.DoesNotContain(Object.FindObjectsOfType<Transform>(), t => t.name == "Fazbear's Fright" || t.name == "Fright Lift");
            Assert.Contains(Object.FindObjectsOfType<SpawnSyncedObject>(), s => s.transform.IsChildOf(Facility.transform) && s.spawnPrefab.GetComponent<BreakerBox>() != null);
        }
    }
}
