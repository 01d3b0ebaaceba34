/*
 * Replaces a generated dungeon with an imported map during level generation. A Harmony prefix on
 * RoundManager.FinishGeneratingLevel loads the map file, disables the dungeon's enabled colliders,
 * and builds the map under a new root that is scaled and placed on the dungeon's origin. It then
 * runs a fixed chain of steps, each reading what earlier ones stored: lights, boundary boxes and a
 * navmesh; the lift; a grid of reachable floor spots; and from those spots the fill lights,
 * doorway and exit spots, doors, relocated dungeon props and AI nodes. A successful build is
 * published in the static Current. A build that throws re-enables the old colliders and destroys
 * what it made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using HarmonyLib;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine;
using UnityEngine.AI;
using Unity.AI.Navigation;
using Object = UnityEngine.Object;

namespace LethalFazbear
{
    /// <summary>
    /// Replaces the generated facility on the Fazbear moon with the imported Fazbear's Fright map:
    /// its geometry, lights, navmesh, lift, doors and AI nodes are built, and the facility's own
    /// synced props, scrap spawns, hazards and vents are moved into the map's rooms.
    ///
    /// Built when a level finishes generating, only when enabled (Plugin.UseFrightInterior).
    /// </summary>
    [HarmonyPatch]
    internal class FrightInterior
    {
        /// <summary>
        /// Set only after Build succeeds. DungeonDone clears it at the start of every level, so it
        /// is null whenever the imported map is not in use.
        /// </summary>
        public static FrightInterior Current;

        /// <summary>
        /// Clamped to 0.5–3 in Build and applied as MapRoot's uniform local scale. Lengths taken in
        /// MapRoot-local space, such as the navmesh size and ray budgets through the map, are
        /// multiplied by it to get world metres.
        /// </summary>
        public float Scale = 1f;
        public Transform Root;
        public Transform MapRoot;
        private SourceMap map;
        /// <summary>
        /// The dungeon colliders this build disabled, and only those that were enabled beforehand,
        /// so a failed build switches exactly these back on.
        /// </summary>
        private readonly List<Collider> retired = new List<Collider>();
        /// <summary>
        /// Every collider built here goes on this layer. Every probe ray, sphere check and navmesh
        /// collection masks with 1 &lt;&lt; 8, so they see geometry on this layer only.
        /// </summary>
        private const int Layer = 8;

        // Playable area below the ceilings, one row every 88 units, validated on the navmesh.
        public readonly List<Vector3> Floor = new List<Vector3>();
        // The floor spots in the basement.
        public readonly List<Vector3> Basement = new List<Vector3>();
        /// <summary>
        /// Fire-exit spots found by wall probes in PlaceSpots. The list is never empty after
        /// PlaceSpots, which adds a fallback in front of the main door.
        /// </summary>
        public readonly List<Spot> Exits = new List<Spot>();
        /// <summary>
        /// Doorways measured by MakeDoors. They are handed to DoorFitter at build time and read
        /// again by SpawnDoors for networked doors.
        /// </summary>
        public readonly List<PizzeriaBuilder.LcDoor> DoorSpots = new List<PizzeriaBuilder.LcDoor>();
        /// <summary>
        /// Holds both the map's own lights and the fill lights. FillLights reads it to find dark
        /// floor and to pick the parent for new lights.
        /// </summary>
        public readonly List<Light> Lights = new List<Light>();
        /// <summary>
        /// Height range of the reachable floor spots, set at the end of FindFloor. Both keep their
        /// extreme initial values when no floor spot survives.
        /// </summary>
        public float LowestFloor = float.MaxValue;
        public float HighestFloor = float.MinValue;

        /// <summary>
        /// The front doorway: a position on the floor, an inward normal, and the measured width and
        /// height.
        /// </summary>
        public Spot Main;
        public Vector3 SpringtrapSpawn;
        public float SpringtrapYaw;
        /// <summary>
        /// World boxes around the lift car at its top and bottom stops. FindFloor drops any floor
        /// spot whose point half a metre up lies inside either box.
        /// </summary>
        public Bounds CarTop, CarBottom;
        public FrightLift Lift;
        /// <summary>
        /// Drop is BottomArrive minus TopArrive: the world offset the lift covers from the top stop
        /// to the bottom stop.
        /// </summary>
        public Vector3 Drop, TopArrive, BottomArrive;
        /// <summary>
        /// Fire exits actually moved by Relocate, capped by AllowedFireExits. Build places this
        /// many decorative exit doors.
        /// </summary>
        public int FireCount;
        /// <summary>
        /// Set once PlaceSpots has centred Main on the measured hole. Build then places the front
        /// door model flush (push 0) instead of 0.06 m out.
        /// </summary>
        public bool MainInDoorway;

        // Whether p can be walked to from just inside the front door.
        public bool IsReachable(Vector3 p)
        {
            // The path begins 1.2 m into the building along the front door's normal, so the start
            // samples inside the doorway rather than on the wall. reachPath is reused between
            // calls, which rules out concurrent use.
            return NavMesh.CalculatePath(Main.pos + Main.normal * 1.2f, p, NavMesh.AllAreas, reachPath) &&
                   reachPath.status == NavMeshPathStatus.PathComplete;
        }

        // A point of the map, from source units to world space.
        public Vector3 W(Vector3 src)
        {
            // MapRoot carries Scale and the placement offset, so the result is in world metres. As
            // ToSrc shows by undoing it, Conv reorders the axes and applies SourceMap.Inch.
            return MapRoot.TransformPoint(SourceMap.Conv(src));
        }

        private Vector3 Dir(Vector3 src)
        {
            // ConvDir applies no inch factor; MakeBoundary multiplies by SourceMap.Inch itself.
            // Normalising drops that and MapRoot's scale, leaving a unit world direction.
            return MapRoot.TransformDirection(SourceMap.ConvDir(src)).normalized;
        }

        private readonly NavMeshPath reachPath = new NavMeshPath();

        /// <summary>
        /// A wall or door point with its horizontal facing. WallSpot leaves width and height at 0;
        /// only the front doorway in PlaceSpots measures them.
        /// </summary>
        public struct Spot { public Vector3 pos; public Vector3 normal; public float width, height; }

        // -------------------------------------------------------------- dungeon hook

        [HarmonyPatch(typeof(RoundManager), "FinishGeneratingLevel"), HarmonyPrefix]
        static void DungeonDone(RoundManager __instance)
        {
            // Cleared before any early return, so a level not built here never leaves an instance
            // from an earlier round.
            Current = null;
            if (!MoonRuntime.OnFazbear || !Plugin.UseFrightInterior.Value) return;
            var f = new FrightInterior();
            try
            {
                // Build returns false for a missing map file, a missing dungeon or a map that
                // fails to load. All of these return before any collider is disabled, so nothing
                // needs undoing.
                if (f.Build(__instance)) Current = f;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Building Fazbear's Fright failed, keeping the normal facility: " + e);
                // A build that throws part-way gives the facility its colliders back and drops what it made.
                foreach (var c in f.retired) c.enabled = true;
                // Destroying the root removes the map, lights, boundary, navmesh surfaces and
                // links, and anything that was reparented under it.
                if (f.Root != null) Object.Destroy(f.Root.gameObject);
            }
        }

        // -------------------------------------------------------------- build

        private bool Build(RoundManager rm)
        {
            string path = Plugin.FrightMapPath.Value;
            SourceModels.InitFS();
            if (!SourceFS.Exists(path))
            {
                Plugin.Log.LogWarning(path + " not found: the facility stays a normal interior.");
                return false;
            }
            // No generator and no current dungeon both lead to a warning and a false result, so
            // Current stays null.
            var dungeon = rm.dungeonGenerator != null ? rm.dungeonGenerator.Generator.CurrentDungeon : null;
            if (dungeon == null) { Plugin.Log.LogWarning("Fright: no dungeon to replace."); return false; }

            // Wall-clock start for the two timing figures in the logs below.
            float t0 = Time.realtimeSinceStartup;

            // Dev-only. Writes each loaded material that has a _BaseColorMap texture (material
            // name, shader name, texture name and size, one per line) to lc_materials.txt under
            // the BepInEx root.
            if (DevMode.On)
            {
                var sb = new StringBuilder();
                foreach (var mat in Resources.FindObjectsOfTypeAll<Material>())
                    if (mat != null && mat.shader != null && mat.HasProperty("_BaseColorMap"))
                    {
                        var tex = mat.GetTexture("_BaseColorMap");
                        if (tex != null)
                            sb.Append(mat.name).Append(" | ").Append(mat.shader.name).Append(" | ")
                              .Append(tex.name).Append(' ').Append(tex.width).Append('x').Append(tex.height).AppendLine();
                    }
                File.WriteAllText(Path.Combine(BepInEx.Paths.BepInExRootPath, "lc_materials.txt"), sb.ToString());
            }

            map = SourceMap.Load(path);
            if (map == null) return false;

            // Retire the generated facility first. Its colliders would otherwise sit on top of the
            // imported geometry at the same place.
            foreach (var c in dungeon.GetComponentsInChildren<Collider>(true)) if (c.enabled) { c.enabled = false; retired.Add(c); }
            Physics.SyncTransforms();

            Root = new GameObject("Fazbear's Fright").transform;
            // Kept in the dungeon's scene, so the map lives and unloads with that scene.
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(Root.gameObject, dungeon.gameObject.scene);

            // The map is scaled and placed so that a fixed point of it lands on the dungeon's origin.
            MapRoot = new GameObject("Fright Map").transform;
            MapRoot.SetParent(Root, false);
            Scale = Mathf.Clamp(Plugin.FrightScale.Value, 0.5f, 3f);
            MapRoot.localScale = Vector3.one * Scale;
            // The anchor offset is multiplied by Scale because Conv output is MapRoot-local. With
            // Scale 2 the offset doubles, and the same source point still lands exactly on
            // dungeon.transform.position. MapRoot is unrotated, so no rotation needs undoing.
            MapRoot.position = dungeon.transform.position - SourceMap.Conv(new Vector3(-181, -190, -48)) * Scale;

            // Must be assigned before map.Build runs.
            map.NodrawFloorMaterial = SourceMaterials.LethalFallback("checker");
            // map.Build receives the parent and the layer. Its result reports face, prop and
            // missing-model counts for the log line.
            var r = map.Build(MapRoot, Layer);
            Plugin.Log.LogInfo($"Imported {path}: {r.faces} faces, {r.props} props ({r.missingProps} missing models) in {Time.realtimeSinceStartup - t0:F1} s");

            // The order below matters. Lights come before FillLights, which tops them up. The
            // boundary comes before the bake, and the bake before any NavMesh query. Elevator runs
            // before FindFloor, which needs CarTop, CarBottom and the stops. Floor feeds every
            // later step. PlaceSpots comes before Relocate, which uses Main, Exits and
            // SpringtrapSpawn. Relocate sets FireCount before the exit doors are placed.
            MakeLights();
            MakeBoundary();
            // The map and boundary colliders were just created and positioned. This sync puts them
            // where the bake's collider gathering and the raycasts that follow look for them.
            Physics.SyncTransforms();
            BakeNavMesh();
            Elevator();
            FindFloor();
            FillLights();
            PlaceSpots();
            MakeDoors();
            Relocate(dungeon.gameObject, rm);
            MakeNodes();

            // Runs after Relocate has reparented every kept object to Root, so only the dungeon's
            // leftovers go inactive. Only the direct children are switched off; the dungeon object
            // itself stays active.
            for (int i = 0; i < dungeon.transform.childCount; i++)
                dungeon.transform.GetChild(i).gameObject.SetActive(false);

            // A door model at the front doorway and at each fire exit in use. Purely cosmetic;
            // EntranceTeleport is what actually moves the players, as it does in a normal dungeon.
            ExitDoor(Main, MainInDoorway ? 0f : 0.06f);
            // Exits.Count bounds the index. When Relocate moved no fire exit, FireCount is 0 and
            // only the front door gets a model.
            for (int i = 0; i < Mathf.Min(Exits.Count, FireCount); i++) ExitDoor(Exits[i], 0.06f);

            // Setup receives this instance once all its fields are filled.
            Root.gameObject.AddComponent<FrightRuntime>().Setup(this);
            Root.gameObject.AddComponent<FrightCrawl>();
            Plugin.Log.LogInfo($"Fazbear's Fright ready: {Floor.Count} floor spots ({Basement.Count} in the basement), {Exits.Count} exit spots, {DoorSpots.Count} doors, {Lights.Count} lights ({Time.realtimeSinceStartup - t0:F1} s)");
            return true;
        }

        // -------------------------------------------------------------- pieces

        private void MakeLights()
        {
            var root = new GameObject("Fright Lights").transform;
            root.SetParent(MapRoot, false);
            // A fixed 1.4 boost on the configured light scale: with MapLightScale 1, k is 1.4.
            float k = Plugin.MapLightScale.Value * 1.4f;
            int shadows = 0;
            // A fixed seed, so the same lights flicker on every build of the same map.
            var rng = new System.Random(31);

            var sorted = map.Lights();
            // Brightest first. This way the MapMaxLights cap keeps the strongest lights, and the
            // six shadowed spot lights are the brightest cones.
            sorted.Sort((a, b) => b.brightness.CompareTo(a.brightness));

            foreach (var ml in sorted)
            {
                // Environment lights are skipped. Once the cap is reached, the loop keeps running
                // but adds nothing more.
                if (ml.environment || Lights.Count >= Plugin.MapMaxLights.Value) continue;
                var p = SourceMap.Conv(ml.pos);
                // Brightness is floored at 40. With k 1.4, brightness 200 gives intensity 200 ×
                // 0.22 × 1.4 = 61.6 and range √200 × 0.8 ≈ 11.3 m. Brightness 10 is treated as 40,
                // giving a range of about 5.06 m, just above the 5 m minimum.
                float intensity = Mathf.Max(ml.brightness, 40f) * 0.22f * k;
                float range = Mathf.Clamp(Mathf.Sqrt(Mathf.Max(ml.brightness, 40f)) * 0.8f, 5f, 16f);
                Light light;
                // Only cones wider than 0.5 become spot lights. Everything else, a cone of 0
                // included, becomes a point light.
                if (ml.cone > 0.5f)
                {
                    var go = new GameObject("Spot");
                    go.transform.SetParent(root, false);
                    go.transform.localPosition = p;
                    go.transform.localRotation = Quaternion.LookRotation(SourceMap.ConvDir(ml.dir));
                    var data = go.AddHDLight(HDLightTypeAndShape.ConeSpot);
                    data.SetColor(ml.color, -1f);
                    data.SetIntensity(intensity * 1.6f, LightUnit.Candela);
                    data.SetRange(range * 1.3f);
                    // The angle is twice the cone, clamped to 10–170 degrees: a cone of 30 gives
                    // 60.
                    data.SetSpotAngle(Mathf.Clamp(ml.cone * 2f, 10f, 170f), 50f);
                    // Only the first six spot lights, in brightness order, get shadows enabled.
                    data.EnableShadows(shadows < 6);
                    if (shadows < 6) shadows++;
                    light = go.GetComponent<Light>();
                }
                else
                {
                    light = LightKit.Point(root, p, ml.color, intensity, range, false);
                }
                Lights.Add(light);
                // Roughly three lights in ten get a Flicker, decided by the seeded generator.
                if (rng.NextDouble() < 0.3)
                {
                    var f = light.gameObject.AddComponent<Flicker>();
                    f.strength = 0.6f;
                    f.deadChance = 0.05f;
                }
            }
        }

        // The rooms end at the model's own edges. This makes that a physical fact as well, so a
        // player running into the outside void meets a wall, and the monsters cannot path off
        // into that space either. The navmesh bake needs this in place before it.
        private void MakeBoundary()
        {
            // Places one box collider on Layer, with both its centre and its size given in source
            // units.
            void Box(Vector3 srcCenter, Vector3 srcSize)
            {
                var o = new GameObject("Fright Boundary") { layer = Layer };
                o.transform.SetParent(MapRoot, false);
                o.transform.localPosition = SourceMap.Conv(srcCenter);
                // Converted from source units: the three axes swap, so the size must as well.
                var size = SourceMap.ConvDir(srcSize) * SourceMap.Inch;
                var box = o.AddComponent<BoxCollider>();
                box.size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
            }
            // In source units, each box is 32 thick (t × 2) and centred 24 beyond the bounds, so
            // its inner face lies 8 units outside the map. Its other two sides span the map plus
            // 96, so neighbouring boxes overlap at the edges.
            Vector3 min = map.WorldMins, max = map.WorldMaxs;
            Vector3 c = (min + max) * 0.5f, s = max - min;
            const float t = 16f;
            const float pad = 24f;
            // Five boxes in all: below the lowest z, on both x sides and on both y sides. Nothing
            // is placed beyond the highest z.
            Box(new Vector3(c.x, c.y, min.z - pad), new Vector3(s.x + pad * 4, s.y + pad * 4, t * 2));
            Box(new Vector3(min.x - pad, c.y, c.z), new Vector3(t * 2, s.y + pad * 4, s.z + pad * 4));
            Box(new Vector3(max.x + pad, c.y, c.z), new Vector3(t * 2, s.y + pad * 4, s.z + pad * 4));
            Box(new Vector3(c.x, min.y - pad, c.z), new Vector3(s.x + pad * 4, t * 2, s.z + pad * 4));
            Box(new Vector3(c.x, max.y + pad, c.z), new Vector3(s.x + pad * 4, t * 2, s.z + pad * 4));
        }

        private void BakeNavMesh()
        {
            // The map bounds padded by 64 source units on every side, converted into MapRoot-local
            // space before Scale is applied.
            Vector3 lo = SourceMap.Conv(map.WorldMins - Vector3.one * 64), hi = SourceMap.Conv(map.WorldMaxs + Vector3.one * 64);
            // NavMeshSurface centre and size are in Root's local space. Root is unrotated and
            // unscaled, so a world offset from Root.position serves as the centre. The size was
            // taken before MapRoot's scale, so it is multiplied by Scale.
            Vector3 center = MapRoot.TransformPoint((lo + hi) * 0.5f) - Root.position;
            Vector3 size = new Vector3(Mathf.Abs(lo.x - hi.x), Mathf.Abs(lo.y - hi.y), Mathf.Abs(lo.z - hi.z));
            // One surface per agent type in the project, so every monster gets a mesh sized for it.
            for (int i = 0; i < NavMesh.GetSettingsCount(); i++)
            {
                var set = NavMesh.GetSettingsByIndex(i);
                var surface = Root.gameObject.AddComponent<NavMeshSurface>();
                surface.agentTypeID = set.agentTypeID;
                // Volume collection of physics colliders, masked to Layer, means only colliders on
                // that layer inside this box feed the bake.
                surface.collectObjects = CollectObjects.Volume;
                surface.center = center;
                surface.size = size * Scale;
                surface.useGeometry = NavMeshCollectGeometry.PhysicsColliders;
                surface.layerMask = 1 << Layer;
                // A failed bake for one agent type is logged and the loop moves on to the next.
                // Surfaces that did build stay.
                try { surface.BuildNavMesh(); }
                catch (Exception e) { Plugin.Log.LogError("Fright navmesh bake failed: " + e.Message); }
            }
        }

        // The lift between the top floor and the basement, measured from the map's lift brushes.
        private void Elevator()
        {
            // Fallback when the map has no lift brushes
            Vector3 car = new Vector3(-348, -128, 16);          // entity origin (Source units)
            // Brush bounds relative to the car origin, in source units.
            Vector3 bmin = new Vector3(-48, -48, -64);
            Vector3 bmax = new Vector3(48, 48, 64);

            // Null when no entity has that targetname. The fallback car and bounds above are then
            // used.
            var brushes = map.Entities.Find(x => SourceMap.Get(x, "targetname") == "elev_brushes");

            float FloorY(Vector3 src, float fallback)
            {
                // Probes from 1.5 m above the point, 4 m down, so floors from 1.5 m above to 2.5 m
                // below are found. A miss returns the fallback height.
                if (!Physics.Raycast(W(src) + Vector3.up * 1.5f, Vector3.down, out var hit, 4f, 1 << Layer, QueryTriggerInteraction.Ignore)) return fallback;
                return hit.point.y;
            }

            if (brushes != null)
            {
                car = SourceMap.ParseVec(SourceMap.Get(brushes, "origin"));
                string model = SourceMap.Get(brushes, "model");
                // A brush entity's model is '*' followed by a number. The origin is taken whenever
                // the entity exists. The bounds are replaced only when the number parses and the
                // map knows that model's bounds.
                if (model != null && model.StartsWith("*") && int.TryParse(model.Substring(1), out int n) &&
                    map.ModelBounds(n, out var mins, out var maxs))
                {
                    bmin = mins;
                    bmax = maxs;
                }
            }

            const float TopFloorZ = -48;     // top floor height, Source units
            // Inset 6 units from the brush sides on x and y, and spanning from 8 below to 80 above
            // the top floor height.
            Vector3 a = W(new Vector3(car.x + bmin.x + 6, car.y + bmin.y + 6, TopFloorZ - 8));
            Vector3 b = W(new Vector3(car.x + bmax.x - 6, car.y + bmax.y - 6, TopFloorZ + 80));
            CarTop = new Bounds((a + b) * 0.5f, new Vector3(Mathf.Abs(a.x - b.x), Mathf.Abs(a.y - b.y), Mathf.Abs(a.z - b.z)));

            Vector3 ba = W(new Vector3(-256, -176, -456)), bb = W(new Vector3(-196, -80, -360));
            CarBottom = new Bounds((ba + bb) * 0.5f, new Vector3(Mathf.Abs(ba.x - bb.x), Mathf.Abs(ba.y - bb.y), Mathf.Abs(ba.z - bb.z)));

            TopArrive = W(new Vector3(car.x, car.y, TopFloorZ + 4));
            BottomArrive = W(new Vector3(-226, -128, -444));
            Drop = BottomArrive - TopArrive;

            // A floor at the bottom of the shaft, kept only when no lift could be built
            var shaftFloor = new GameObject("Shaft Floor");
            shaftFloor.layer = Layer;
            shaftFloor.transform.SetParent(MapRoot, false);
            shaftFloor.transform.localPosition = SourceMap.Conv(new Vector3(car.x, car.y, -456));
            // 32 source units wider than the car brush on x and y, and 16 thick.
            var sz = SourceMap.ConvDir(new Vector3(bmax.x - bmin.x + 32, bmax.y - bmin.y + 32, 16)) * SourceMap.Inch;
            var sc = shaftFloor.AddComponent<BoxCollider>();
            sc.size = new Vector3(Mathf.Abs(sz.x), Mathf.Abs(sz.y), Mathf.Abs(sz.z));

            // The lift platform, run by script between the two stops
            Vector3 run = MapRoot.TransformDirection(SourceMap.ConvDir(new Vector3(1, 0, 0))).normalized;
            // Measured floor heights at the two stops, each falling back to the height of its
            // arrival point.
            float topY = FloorY(new Vector3(-240, -128, TopFloorZ + 8), TopArrive.y);
            float bottomY = FloorY(new Vector3(-240, -128, -440), BottomArrive.y);

            // The opening size is a world distance between fixed map points, so Scale is already
            // included.
            float openingWidth = Vector3.Distance(W(new Vector3(-262, -176, 0)), W(new Vector3(-262, -80, 0)));
            float openingHeight = Vector3.Distance(W(new Vector3(-262, 0, -48)), W(new Vector3(-262, 0, 64)));

            // Each stop keeps its map x and z but takes the measured floor height.
            Vector3 topStop = W(new Vector3(-264, -128, TopFloorZ)); topStop.y = topY;
            Vector3 botStop = W(new Vector3(-264, -128, -440)); botStop.y = bottomY;
            Lift = FrightLift.Build(this, run, topStop, botStop, topY, bottomY,
                openingWidth, openingHeight,
                W(new Vector3(-252, -192, 6)), W(new Vector3(-200, -174, -400)));

            if (Lift != null)
            {
                // The lift replaces the shaft floor: the box is destroyed and no navmesh link is
                // made.
                Object.Destroy(shaftFloor);
                Plugin.Log.LogInfo($"Fright elevator: floors {topY:F1} / {bottomY:F1}, opening {openingWidth:F1} x {openingHeight:F1} m");
                return;
            }

            // Without a lift the shaft floor stays, and a navmesh link joins the two stops.
            Vector3 a0 = TopArrive, b0 = BottomArrive;
            // Each end snaps to the navmesh within 2 m. An end that fails to sample keeps its raw
            // position.
            if (NavMesh.SamplePosition(a0, out var ha, 2f, NavMesh.AllAreas)) a0 = ha.position;
            if (NavMesh.SamplePosition(b0, out var hb, 2f, NavMesh.AllAreas)) b0 = hb.position;
            for (int i = 0; i < NavMesh.GetSettingsCount(); i++)
            {
                // One link per agent type, matching the per-agent surfaces. Link points are
                // Root-local.
                var link = Root.gameObject.AddComponent<NavMeshLink>();
                link.agentTypeID = NavMesh.GetSettingsByIndex(i).agentTypeID;
                link.startPoint = Root.InverseTransformPoint(a0);
                link.endPoint = Root.InverseTransformPoint(b0);
                link.width = 1.2f;
                link.bidirectional = true;
                link.area = 0;
                link.UpdateLink();
            }
            // Dev-only check that a path now runs from the top stop to the bottom. The sample and
            // path results are only logged.
            if (DevMode.On)
            {
                var chk = new NavMeshPath();
                bool topOk = NavMesh.SamplePosition(TopArrive, out var topHit, 2f, NavMesh.AllAreas);
                bool bottomOk = NavMesh.SamplePosition(BottomArrive, out var bottomHit, 2f, NavMesh.AllAreas);
                NavMesh.CalculatePath(topHit.position, bottomHit.position, NavMesh.AllAreas, chk);
                Plugin.Log.LogInfo($"[dev] lift link: top {TopArrive} sampled={topOk} {topHit.position}, bottom {BottomArrive} sampled={bottomOk} {bottomHit.position}, top->bottom {chk.status} ({chk.corners.Length} corners)");
            }
            Plugin.Log.LogInfo($"Fright elevator: car {CarTop.center} size {CarTop.size}, drop {Drop.y:F1} m");
        }

        // Floor spots on a grid across the map, kept only where they can be walked to from the
        // map's own spawn points.
        private void FindFloor()
        {
            Vector3 lo = map.WorldMins, hi = map.WorldMaxs;
            int mask = 1 << Layer;
            // Floor spots lower than the world height of source z −250 count as basement.
            float basementTop = W(new Vector3(0, 0, -250)).y;

            // Where someone legitimately stands: the map's spawns and nodes, snapped onto the navmesh.
            var seeds = new List<Vector3>();
            foreach (var ent in map.Entities)
            {
                string cls = SourceMap.Get(ent, "classname");
                if (cls != "info_player_start" && cls != "info_node") continue;
                var w = W(SourceMap.ParseVec(SourceMap.Get(ent, "origin")));
                // Spawn and node entities more than 1.5 m from the navmesh are not used as seeds.
                if (NavMesh.SamplePosition(w, out var h, 1.5f, NavMesh.AllAreas)) seeds.Add(h.position);
            }

            var path = new NavMeshPath();
            List<Vector3> cands;
            // Returns the index of the candidate closest to p within maxD, or −1 if none. It
            // compares squared distances, so no square roots are taken.
            int Nearest(Vector3 p, float maxD)
            {
                int best = -1; float bd = maxD * maxD;
                for (int i = 0; i < cands.Count; i++)
                {
                    float d = (cands[i] - p).sqrMagnitude;
                    if (d < bd) { bd = d; best = i; }
                }
                return best;
            }

            // Dev-only diagnostics: paths from the first seed, from the bottom stop and from an
            // anchor seed, plus dumps of the navmesh triangles and seed positions to text files.
            // Nothing here changes what is kept.
            if (DevMode.On)
            {
                var tri = NavMesh.CalculateTriangulation();
                int ok = 0, partial = 0, failed = 0;
                for (int i = 1; i < seeds.Count; i++)
                {
                    if (!NavMesh.CalculatePath(seeds[0], seeds[i], NavMesh.AllAreas, path)) { failed++; continue; }
                    if (path.status == NavMeshPathStatus.PathComplete) ok++; else partial++;
                }
                Plugin.Log.LogInfo($"[dev] Fright navmesh: {tri.vertices.Length} verts, {tri.indices.Length / 3} tris; seed0 {(seeds.Count > 0 ? seeds[0].ToString() : "-")} -> others: {ok} ok, {partial} partial, {failed} failed");
                if (NavMesh.SamplePosition(BottomArrive, out var bs, 2f, NavMesh.AllAreas))
                    foreach (var probe in new[] { new Vector3(960, -556, -448), new Vector3(300, -100, -448), new Vector3(60, -128, -448), new Vector3(-100, -128, -448) })
                    {
                        bool sok = NavMesh.SamplePosition(W(probe), out var sd, 2f, NavMesh.AllAreas);
                        NavMesh.CalculatePath(bs.position, sd.position, NavMesh.AllAreas, path);
                        var last = path.corners.Length > 0 ? path.corners[path.corners.Length - 1] : bs.position;
                        Plugin.Log.LogInfo($"[dev] basement path {ToSrc(bs.position):F0} -> {probe:F0} (sampled {sok} {ToSrc(sd.position):F0}): {path.status}, stops at {ToSrc(last):F0}");
                    }

                // The anchor is the third seed when there are more than two, otherwise the first.
                int anchor = seeds.Count > 2 ? 2 : 0;
                for (int i = 0; i < seeds.Count; i++)
                {
                    NavMesh.CalculatePath(seeds[anchor], seeds[i], NavMesh.AllAreas, path);
                    var last = path.corners.Length > 0 ? path.corners[path.corners.Length - 1] : seeds[anchor];
                    Plugin.Log.LogInfo($"[dev] path {ToSrc(seeds[anchor]):F0} -> {ToSrc(seeds[i]):F0}: {path.status}, {path.corners.Length} corners, stops at {ToSrc(last):F0}");
                }

                // The navmesh triangles within the map's bounds, and the seeds, dumped for inspection.
                try
                {
                    var sb = new StringBuilder();
                    Vector3 rLo = MapRoot.TransformPoint(SourceMap.Conv(map.WorldMins));
                    Vector3 rHi = MapRoot.TransformPoint(SourceMap.Conv(map.WorldMaxs));
                    var inRoom = new Bounds((rLo + rHi) * 0.5f, Vector3.zero);
                    inRoom.Encapsulate(rLo); inRoom.Encapsulate(rHi); inRoom.Expand(2f);
                    for (int i = 0; i < tri.indices.Length; i += 3)
                    {
                        var t0 = tri.vertices[tri.indices[i]];
                        var t1 = tri.vertices[tri.indices[i + 1]];
                        var t2 = tri.vertices[tri.indices[i + 2]];
                        if (!inRoom.Contains(t0)) continue;
                        sb.Append($"{t0.x:F2} {t0.y:F2} {t0.z:F2} {t1.x:F2} {t1.y:F2} {t1.z:F2} {t2.x:F2} {t2.y:F2} {t2.z:F2}").AppendLine();
                    }
                    File.WriteAllText(Path.Combine(BepInEx.Paths.BepInExRootPath, "fright_nav.txt"), sb.ToString());
                    var sd = new StringBuilder();
                    foreach (var s in seeds) sd.Append($"{s.x:F2} {s.y:F2} {s.z:F2}").AppendLine();
                    File.WriteAllText(Path.Combine(BepInEx.Paths.BepInExRootPath, "fright_seeds.txt"), sd.ToString());
                }
                catch (Exception e) { Plugin.Log.LogInfo("[dev] nav dump failed " + e.Message); }
            }

            int unreachable = 0;
            cands = new List<Vector3>();
            // Grid columns fall on multiples of 88 source units. Example: lo.x −200 gives
            // Ceil(−2.27) = −2, so the first column is at −176, then −88, 0 and so on up to hi.x.
            for (float x = Mathf.Ceil(lo.x / 88) * 88; x <= hi.x; x += 88)
                for (float y = Mathf.Ceil(lo.y / 88) * 88; y <= hi.y; y += 88)
                {
                    // Each column starts 16 units above the map's top.
                    var top = W(new Vector3(x, y, hi.z + 16));

                    var hits = new List<RaycastHit>();
                    // The ray budget is the map's height plus 64 units, converted to world metres.
                    Vector3 from = top; float left = (hi.z - lo.z + 64) * SourceMap.Inch * Scale;
                    // Down through every stacked storey.
                    while (left > 0 && hits.Count < 24 && Physics.Raycast(from, Vector3.down, out var h, left, mask, QueryTriggerInteraction.Ignore))
                    {
                        // Each hit restarts the ray 2 cm below itself and subtracts the distance
                        // covered. A column therefore yields the surfaces of every storey in turn,
                        // up to 24 hits.
                        hits.Add(h);
                        left -= (from.y - h.point.y) + 0.02f;
                        from = h.point + Vector3.down * 0.02f;
                    }
                    foreach (var h in hits)
                    {
                        // Keeps only near-level upward faces (normal.y ≥ 0.8, slopes up to about
                        // 37°).
                        if (h.normal.y < 0.8f) continue;
                        // The point must lie within 0.6 m of the navmesh.
                        if (!NavMesh.SamplePosition(h.point, out var hit, 0.6f, NavMesh.AllAreas)) continue;
                        // Needs 1.9 m of clear space above a point 0.2 m up, about 2.1 m of
                        // headroom in all.
                        if (Physics.Raycast(hit.position + Vector3.up * 0.2f, Vector3.up, 1.9f, mask, QueryTriggerInteraction.Ignore)) continue;
                        if (CarTop.Contains(hit.position + Vector3.up * 0.5f) || CarBottom.Contains(hit.position + Vector3.up * 0.5f)) continue;
                        // A hit closer than 0.5 m to an existing candidate is merged into it.
                        var near = cands.Exists(q => (q - hit.position).sqrMagnitude < 0.25f);
                        if (!near) cands.Add(hit.position);
                    }
                }

            // Keep the candidates walking actually reaches, flooding out from the seeds. The lift
            // is walked as an edge between its two stops.
            float reach = 2.2352f * Scale * 1.6f;
            var reached = new bool[cands.Count];
            var queue = new Queue<int>();
            // Marks and queues an index only once. A −1 from Nearest is ignored.
            void Visit(int i) { if (i >= 0 && !reached[i]) { reached[i] = true; queue.Enqueue(i); } }

            // Each seed starts the flood from its nearest candidate within reach.
            foreach (var s in seeds) Visit(Nearest(s, reach));

            // The lift stops get a wider search radius (1.5 × reach), because the stop points sit in
            // the car where no candidates were kept.
            int up = Nearest(TopArrive, reach * 1.5f), down = Nearest(BottomArrive, reach * 1.5f);
            while (queue.Count > 0)
            {
                int i = queue.Dequeue();
                // Reaching either lift stop reaches the other, because the lift joins them with no
                // walkable path.
                if (i == up) Visit(down);
                if (i == down) Visit(up);
                for (int j = 0; j < cands.Count; j++)
                {
                    if (reached[j]) continue;
                    var h = cands[j] - cands[i];
                    // Neighbours must be within 1.5 m in height and within reach on the horizontal
                    // plane, and be joined by a complete navmesh path.
                    if (Mathf.Abs(h.y) > 1.5f) continue;
                    if (new Vector2(h.x, h.z).magnitude > reach) continue;
                    if (!NavMesh.CalculatePath(cands[i], cands[j], NavMesh.AllAreas, path)) continue;
                    if (path.status != NavMeshPathStatus.PathComplete) continue;
                    // A real route stays close to a straight line.
                    float walk = 0;
                    for (int pi = 1; pi < path.corners.Length; pi++) walk += Vector3.Distance(path.corners[pi - 1], path.corners[pi]);
                    // Example: neighbours 3 m apart allow at most 3 × 2.5 + 1 = 8.5 m of walking.
                    // A longer detour, such as one around a wall, does not link them.
                    if (walk > h.magnitude * 2.5f + 1) continue;
                    Visit(j);
                }
            }

            for (int i = 0; i < cands.Count; i++)
            {
                if (!reached[i]) { unreachable++; continue; }
                Floor.Add(cands[i]);
                // Only reached spots go into Floor, and those below basementTop also go into
                // Basement.
                if (cands[i].y < basementTop) Basement.Add(cands[i]);
            }
            // A fixed order, so seeded picks from these lists are repeatable
            Floor.Sort((p, q) => p.x != q.x ? p.x.CompareTo(q.x) : (p.z != q.z ? p.z.CompareTo(q.z) : p.y.CompareTo(q.y)));
            Basement.Sort((p, q) => p.x != q.x ? p.x.CompareTo(q.x) : (p.z != q.z ? p.z.CompareTo(q.z) : p.y.CompareTo(q.y)));

            // Where a world position lands in the model's own frame, for the dev log.
            Vector3 ToSrc(Vector3 wp)
            {
                // Undoes MapRoot and the inch factor, then reorders the axes so that source z is
                // height.
                var s = MapRoot.InverseTransformPoint(wp) / SourceMap.Inch;
                return new Vector3(s.z, -s.x, s.y);
            }

            foreach (var p in Floor)
            {
                LowestFloor = Mathf.Min(LowestFloor, p.y); HighestFloor = Mathf.Max(HighestFloor, p.y);
            }
            Plugin.Log.LogInfo($"Fright: {Floor.Count} reachable floor spots from {seeds.Count} seeds ({unreachable} unreachable spots skipped)");
        }

        // Fill lights down the halls, wherever the entity lights leave a stretch of floor dark.
        private void FillLights()
        {
            // Fill lights join the map lights' parent when there are any, otherwise MapRoot.
            var parent = Lights.Count > 0 ? Lights[0].transform.parent : MapRoot;
            int n = 0;
            var taken = new List<Vector3>();
            foreach (var l in Lights) if (l != null) taken.Add(l.transform.position);
            foreach (var f in Floor)
            {
                var p = f + Vector3.up * 2.3f;
                bool lit = false;
                // A spot counts as lit when any light, including fill lights placed so far, is
                // within 7 m of the point 2.3 m above it (squared distance under 49). As a result,
                // fill lights end up at least 7 m apart.
                foreach (var t in taken) if ((t - p).sqrMagnitude < 7 * 7) { lit = true; break; }
                if (lit) continue;
                // never light the hall into the ceiling above
                if (Physics.Raycast(f + Vector3.up * 0.3f, Vector3.up, out var hit, 4, 1 << Layer, QueryTriggerInteraction.Ignore))
                    p.y = Mathf.Min(p.y, hit.point.y - 0.25f);
                // A warm colour, intensity 110 × MapLightScale and a 9 m range. The position is
                // converted into the parent's local space.
                var l = LightKit.Point(parent, parent.InverseTransformPoint(p), new Color(1f, 0.86f, 0.62f), 110f * Plugin.MapLightScale.Value, 9, false);
                // n counts the lights already placed, so the 1st, 4th, 7th and so on flicker.
                if (n % 3 == 0)
                {
                    var fl = l.gameObject.AddComponent<Flicker>();
                    fl.strength = 0.7f; fl.deadChance = 0.08f;
                }
                Lights.Add(l);
                taken.Add(p);
                // Stops after 40 fill lights. Floor is sorted by x first, so the cap fills the
                // low-x end of the map first.
                if (++n >= 40) break;
            }
            Plugin.Log.LogInfo($"Fright: {n} fill lights");
        }

        /// <summary>
        /// Casts from a source point along a source direction for up to 25 m. Returns null when
        /// nothing on Layer is hit.
        /// </summary>
        private Spot? WallSpot(Vector3 srcFrom, Vector3 srcDir)
        {
            Vector3 from = W(srcFrom), dir = Dir(srcDir);
            if (!Physics.Raycast(from, dir, out var h, 25f, 1 << Layer, QueryTriggerInteraction.Ignore)) return null;
            // The spot stands on the floor below the probe, not at the height the wall was hit.
            Vector3 floor = from;
            if (Physics.Raycast(from, Vector3.down, out var f, 4f, 1 << Layer, QueryTriggerInteraction.Ignore)) floor = f.point;
            // The wall normal is flattened to horizontal. A floor or ceiling hit leaves almost
            // nothing, so the reversed probe direction stands in. The spot sits 2 cm off the wall.
            var n = h.normal; n.y = 0;
            if (n.sqrMagnitude < 0.01f) n = -dir;
            n.Normalize();
            return new Spot { pos = new Vector3(h.point.x, floor.y, h.point.z) + n * 0.02f, normal = n };
        }

        private void PlaceSpots()
        {
            {
                // Found from a fixed map point and dropped to a floor within 3 m below. With no
                // floor, the point keeps its own height.
                var c = W(new Vector3(-204, -224, -20));
                if (Physics.Raycast(c, Vector3.down, out var h, 3f, 1 << Layer, QueryTriggerInteraction.Ignore)) c.y = h.point.y;
                Main = new Spot { pos = c, normal = Dir(new Vector3(0, 1, 0)) };

                // b runs across the doorway, horizontal and perpendicular to its normal. The side
                // probes start 1.2 m up and go 3 m each way, falling back to 0.93 m on a miss.
                var b = Vector3.Cross(Vector3.up, Main.normal).normalized;
                Vector3 o = c + Vector3.up * 1.2f;
                float left = Physics.Raycast(o, b, out var l, 3, 1 << Layer, QueryTriggerInteraction.Ignore) ? l.distance : 0.93f;
                float right = Physics.Raycast(o, -b, out var ri, 3, 1 << Layer, QueryTriggerInteraction.Ignore) ? ri.distance : 0.93f;
                // Measured from 0.2 m above the floor, so 0.2 is added back. The height is 3.4 m
                // when nothing is above within 6 m.
                float height = Physics.Raycast(c + Vector3.up * 0.2f, Vector3.up, out var u, 6, 1 << Layer, QueryTriggerInteraction.Ignore) ? u.distance + 0.2f : 3.4f;
                {   // centre the doorway on the hole, which is brushwork and not centred on the tile
                    // Example: left 1.2 m and right 0.8 m give a width of 2.0 m and shift the
                    // centre 0.2 m toward the left side along b.
                    Main.pos = c + b * ((left - right) * 0.5f);
                    Main.width = left + right;
                    Main.height = height;
                }
                Plugin.Log.LogInfo($"Fright: front doorway {left + right:F2} x {height:F2} m");
                MainInDoorway = true;
            }

            // The fire exits: walls found from fixed points of the map.
            foreach (var d in new[] {
                new {p = new Vector3(-200, -170, -20), n = new Vector3(1f, 0f, 0f) },
                new {p = new Vector3(1040, -110, -20), n = new Vector3(1f, 0f, 0f) },
                new {p = new Vector3(361, 540, -20), n = new Vector3(0f, 1f, 0f) },
                new {p = new Vector3(960, -520, -420), n = new Vector3(0f, -1f, 0f) },
            })
            {
                // Probes that hit no wall within 25 m are skipped, so Exits may hold fewer than
                // four spots.
                var s = WallSpot(d.p, d.n);
                if (s.HasValue) Exits.Add(s.Value);
            }
            if (Exits.Count == 0) Exits.Add(new Spot { pos = Main.pos + Main.normal * 4f, normal = Main.normal });

            // Furthest floor position from the entrance, somewhere he can stand.
            var deep = Basement.Count > 6 ? Basement : Floor;
            float best = -1;
            foreach (var p in deep)
            {
                float d = Vector3.Distance(p, Main.pos);
                if (d > best) { best = d; SpringtrapSpawn = p; }
            }
            // best stays −1 only when the chosen list is empty. Springtrap then stands 6 m inside
            // the front door.
            if (best < 0) SpringtrapSpawn = Main.pos + Main.normal * 6f;
            // Turns him to face the front doorway on the horizontal plane.
            SpringtrapYaw = Quaternion.LookRotation(Flat(Main.pos - SpringtrapSpawn)).eulerAngles.y;
        }

        /// <summary>
        /// Near-zero horizontal vectors become forward, which keeps LookRotation away from a zero
        /// vector.
        /// </summary>
        private static Vector3 Flat(Vector3 v) { v.y = 0; return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward; }

        // A door at every door the map has, fitted to the doorway measured around it.
        private void MakeDoors()
        {
            foreach (var dr in map.Doors())
            {
                // two doorways at fixed spots of the map get no door
                if (Vector3.Distance(new Vector3(dr.center.x, dr.center.y, 0), new Vector3(-181, -230, 0)) < 40) continue;
                if (Vector3.Distance(new Vector3(dr.center.x, dr.center.y, 0), new Vector3(361, 570, 0)) < 40) continue;

                // In source units, a door must be at least 80 tall and 36 to 140 wide.
                if (dr.height < 80 || dr.width < 36 || dr.width > 140) continue;
                var spot = FitDoorway(W(dr.center));
                if (spot == null) { Plugin.Log.LogInfo($"Fright: couldn't fit a door at {dr.center}"); continue; }
                var s = spot.Value;
                // The door faces across the gap: its forward is perpendicular to the measured
                // width axis.
                float yaw = Quaternion.LookRotation(Vector3.Cross(s.along, Vector3.up)).eulerAngles.y;
                DoorSpots.Add(new PizzeriaBuilder.LcDoor { pos = s.pos, yaw = yaw, width = s.width, height = s.height });
            }
            // DoorFitter is added only when at least one doorway was fitted.
            if (DoorSpots.Count > 0) Root.gameObject.AddComponent<DoorFitter>().Setup(DoorSpots);
        }

        // The clear doorway around a point on the floor, measured rather than guessed.
        private Doorway? FitDoorway(Vector3 guess)
        {
            int m = 1 << Layer;
            // The floor must lie between 0.5 m above and 4.5 m below the guess. Width is measured
            // 1.2 m above that floor.
            if (!Physics.Raycast(guess + Vector3.up * 0.5f, Vector3.down, out var f, 5, m, QueryTriggerInteraction.Ignore)) return null;
            float y = f.point.y;
            Vector3 knee = f.point + Vector3.up * 1.2f;
            Doorway? best = null;
            // probe along both axes of the map
            foreach (var fwd in new[] { MapRoot.forward, MapRoot.right })
                foreach (float ox in new[] { 0f, 0.35f, -0.35f, 0.7f, -0.7f })
                {
                    // Probes sit at offsets 0, ±0.35 and ±0.7 m along the axis. A probe inside a
                    // collider is skipped, and both sides must find a wall within 2.6 m.
                    var o = knee + fwd * ox;
                    if (Physics.CheckSphere(o, 0.05f, m, QueryTriggerInteraction.Ignore)) continue;
                    if (!Physics.Raycast(o, fwd, out var l, 2.6f, m, QueryTriggerInteraction.Ignore)) continue;
                    if (!Physics.Raycast(o, -fwd, out var r, 2.6f, m, QueryTriggerInteraction.Ignore)) continue;
                    float width = l.distance + r.distance;
                    if (width < 0.9f || width > 2.6f) continue; // not a doorway
                    var flat = Vector3.Cross(Vector3.up, fwd);
                    // the gap's centre, which is not the probe's
                    var at = o + fwd * ((l.distance - r.distance) * 0.5f);
                    // the way through the gap must be clear on both sides
                    if (Physics.Raycast(at, flat, 0.8f, m, QueryTriggerInteraction.Ignore) ||
                        Physics.Raycast(at, -flat, 0.8f, m, QueryTriggerInteraction.Ignore)) continue;
                    // Measured up from 0.2 m above the floor, so 0.2 is added back. Nothing within
                    // 6 m gives 3.3 m, and the stored height is capped at 4.5 m.
                    float top = Physics.Raycast(at + new Vector3(0, y + 0.2f - at.y, 0), Vector3.up, out var u, 6, m, QueryTriggerInteraction.Ignore)
                        ? u.distance + 0.2f : 3.3f;
                    // The first good offset on each axis ends that axis. The second axis replaces
                    // the first result only when it is narrower: forward 1.4 m and right 2.2 m
                    // keeps the forward fit.
                    if (best != null && width >= best.Value.width) break;
                    best = new Doorway { pos = new Vector3(at.x, y, at.z), along = fwd, width = width, height = Mathf.Min(top, 4.5f) };
                    break;
                }
            return best;
        }
        private struct Doorway { public Vector3 pos, along; public float width, height; }

        // -------------------------------------------------------------- furniture

        // No fire exits on the Fazbear moon; elsewhere at least one.
        private static int AllowedFireExits(int outside) =>
            MoonRuntime.OnFazbear ? 0 : Mathf.Max(1, outside);

        /// <summary>
        /// Builds a mesh-only copy of a door prefab at a spot. It faces along the spot's normal and
        /// is pushed out along it by push metres.
        /// </summary>
        private void ExitDoor(Spot spot, float push)
        {
            GameObject proto = null;
            // The first registered network prefab with that name is used. Otherwise
            // MoonRuntime.DoorPrefab(false) is tried, and with neither, nothing is built.
            foreach (var p in Unity.Netcode.NetworkManager.Singleton.NetworkConfig.Prefabs.Prefabs)
                if (p.Prefab != null && p.Prefab.name == "SteelDoorMapModel") { proto = p.Prefab; break; }
            if (proto == null) proto = MoonRuntime.DoorPrefab(false);
            if (proto == null) return;

            // A visual copy of the prefab's meshes; the prefab itself is not instantiated.
            var t = new GameObject("Exit Door").transform;
            t.SetParent(Root, true);
            t.SetPositionAndRotation(spot.pos + spot.normal * push, Quaternion.LookRotation(spot.normal));
            // inv × localToWorld gives each part's pose relative to the prefab root, so the copy
            // reproduces the prefab's layout under t wherever the prefab itself sits.
            var inv = proto.transform.worldToLocalMatrix;
            var made = new List<MeshRenderer>();
            foreach (var mf in proto.GetComponentsInChildren<MeshFilter>(true))
            {
                var mr = mf.GetComponent<MeshRenderer>();
                if (mr == null || mf.sharedMesh == null || !mr.enabled) continue;
                // Skip parts that are inactive anywhere up the chain, and those on non-visual layers.
                bool active = true;
                // Walks up to, but not including, the prefab root. Any inactive ancestor excludes
                // the part.
                for (var x = mf.transform; x != null && x != proto.transform; x = x.parent)
                    if (!x.gameObject.activeSelf) active = false;
                if (!active || mf.gameObject.layer == 2 || mf.gameObject.layer == 13 ||
                    mf.gameObject.layer == 14 || mf.gameObject.layer == 22) continue;
                var m = inv * mf.transform.localToWorldMatrix;
                var o = new GameObject(mf.name);
                // The copies get a mesh filter and renderer but no colliders.
                o.layer = Layer;
                o.transform.SetParent(t, false);
                o.transform.localPosition = m.GetColumn(3);
                o.transform.localRotation = m.rotation;
                o.transform.localScale = m.lossyScale;
                o.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                o.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
                made.Add(o.GetComponent<MeshRenderer>());
                if (DevMode.On)
                    Plugin.Log.LogInfo($"[dev] exit door part {mf.name} layer {mf.gameObject.layer} mats {string.Join(",", Array.ConvertAll(mr.sharedMaterials, x => x != null ? x.name + "/" + x.shader.name : "null"))}");
            }
            // Fit the door to a measured doorway.
            if (spot.width > 0.5f && spot.height > 1f && made.Count > 0)
            {
                Physics.SyncTransforms(); // the model was moved above
                // The union of the eight corners of every renderer's world bounds, expressed in
                // t's local frame.
                Bounds b = new Bounds(t.InverseTransformPoint(made[0].bounds.center), Vector3.zero);
                foreach (var r in made)
                {
                    var wb = r.bounds;
                    for (int i = 0; i < 8; i++)
                        b.Encapsulate(t.InverseTransformPoint(new Vector3(
                            (i & 1) == 0 ? wb.min.x : wb.max.x,
                            (i & 2) == 0 ? wb.min.y : wb.max.y,
                            (i & 4) == 0 ? wb.min.z : wb.max.z)));
                }
                // width and height scaled to the doorway, and the door centred in it
                t.localScale = new Vector3(spot.width / Mathf.Max(0.1f, b.size.x),
                    spot.height / Mathf.Max(0.1f, b.size.y), 1f);
                // Scaling moves the model's off-centre x to b.center.x × scale.x. Shifting back
                // along t.right by that amount centres the model on the spot.
                t.position -= t.right * (b.center.x * t.localScale.x);
            }
        }

        // Move the facility's synced props, scrap spawns, hazards and vents into the model's rooms.
        private void Relocate(GameObject dungeon, RoundManager rm)
        {
            // Seeded from the round's map seed, so every client taking the same draws in the same
            // order gets the same layout. Every draw below, including the shuffles in Spots,
            // shares this generator, so reordering the calls changes placements.
            var rng = new System.Random(StartOfRound.Instance.randomMapSeed + 87);
            int outside = 0;
            // outside counts the building entrances other than the main one, which has entranceId
            // 0.
            foreach (var entrance in Object.FindObjectsOfType<EntranceTeleport>())
                if (entrance.isEntranceToBuilding && entrance.entranceId > 0) outside++;
            int prop = 0, fire = 0, dropped = 0;
            bool mainDone = false, breakerDone = false, springDone = false;
            // The spot lists keep growing distances from the doors: 3 m for scrap, 6 m for the
            // breaker fallback, 9 m for hazards and 12 m for vents.
            var floor = Spots(p => FurnitureSafe(p, 6));
            var exits = Spots(p => FurnitureSafe(p, 12));
            int fi = 0, vi = 0;
            // Only active spawners are taken. The branches are tried in order. The main entrance,
            // breaker and LungProp are each placed once; fire exits and vents can repeat.
            foreach (var s in dungeon.GetComponentsInChildren<SpawnSyncedObject>(false))
            {
                var prefab = s.spawnPrefab;
                if (prefab == null) continue;
                var tele = prefab.GetComponentInChildren<EntranceTeleport>(true);

                Vector3 at; Quaternion rot; // rot is a world rotation
                if (tele != null && tele.entranceId == 0 && !mainDone)
                {   // the main entrance goes to the front doorway
                    mainDone = true;
                    at = Main.pos; rot = Quaternion.LookRotation(Main.normal);
                }
                else if (tele != null && tele.entranceId != 0 && fire < AllowedFireExits(outside))
                {
                    // Exits are handed out round robin: with two spots, a third fire exit would
                    // reuse the first.
                    var e = Exits[fire++ % Exits.Count];
                    at = e.pos; rot = Quaternion.LookRotation(e.normal);
                }
                else if (tele == null && !breakerDone && prefab.GetComponentInChildren<BreakerBox>(true) != null)
                {   // the breaker on a wall at chest height, or on a floor spot when no wall is found
                    breakerDone = true;
                    var wall = WallSpot(new Vector3(60, -100, -20), new Vector3(1, 0, 0));
                    // With no wall hit, the breaker goes on a shuffled floor spot facing world
                    // forward, lifted 1.2 m as in the wall case.
                    var spot = wall ?? new Spot { pos = floor[fi++ % floor.Count], normal = Vector3.forward };
                    at = spot.pos + Vector3.up * 1.2f;
                    rot = Quaternion.LookRotation(spot.normal);
                }
                else if (tele == null && !springDone && prefab.GetComponentInChildren<LungProp>(true) != null)
                {
                    // A few metres from Springtrap, on his own floor.
                    springDone = true;
                    at = SpringtrapSpawn + Vector3.up * 0.4f;
                    rot = Quaternion.identity;
                    // Uses the first Floor spot 3–6 m from Springtrap and within 1 m of his
                    // height. If none qualifies, it stays at his spot, 0.4 m up.
                    foreach (var o in Floor) if (Vector3.Distance(o, SpringtrapSpawn) > 3 && Vector3.Distance(o, SpringtrapSpawn) < 6 && Mathf.Abs(o.y - SpringtrapSpawn.y) < 1) { at = o + Vector3.up * 0.4f; break; }
                }
                else if (tele == null && prefab.GetComponentInChildren<EnemyVent>(true) != null)
                {
                    // Vents share the vi counter with the EnemyVent loop below, and each turns by
                    // a random multiple of 90°.
                    at = exits[vi++ % exits.Count]; rot = Quaternion.Euler(0, rng.Next(4) * 90, 0);
                }
                else
                {   // Everything else the facility spawned has no place in this map.
                    if (DevMode.On) Plugin.Log.LogInfo($"[dev] Fright: dropped synced prop {prefab.name}");
                    ++dropped;
                    // A dropped spawner stays under the dungeon and goes inactive with it once
                    // Relocate returns.
                    continue;
                }
                // Reparenting under Root, keeping the world pose, is what keeps a kept object out
                // of that deactivation.
                s.transform.SetParent(Root, true);
                s.transform.SetPositionAndRotation(at, rot);
                ++prop;
                if (DevMode.On) Plugin.Log.LogInfo($"[dev] Fright: kept synced prop {prefab.name} at {at}");
            }

            // Scrap spawns on floor spots away from the doors, slightly scattered.
            var scrapAt = Spots(p => FurnitureSafe(p, 3));
            int scrap = 0;
            foreach (var s in dungeon.GetComponentsInChildren<RandomScrapSpawn>(false))
            {
                s.transform.SetParent(Root, true);
                // The modulo reuses spots when there are more scrap spawns than spots. Jitter
                // scatters each spawn by up to 0.4 m on x and z, and it is raised 0.3 m above the
                // floor.
                s.transform.position = Jitter(scrapAt[scrap++ % scrapAt.Count]) + Vector3.up * 0.3f;
            }

            // Hazards further from the doors still.
            var hazardAt = Spots(p => FurnitureSafe(p, 9));
            int hazard = 0;
            foreach (var r in dungeon.GetComponentsInChildren<RandomMapObject>(false))
            {
                r.transform.SetParent(Root, true);
                // Hazards sit exactly on their spots, with no jitter or lift.
                r.transform.position = hazardAt[hazard++ % hazardAt.Count];
            }

            foreach (var v in dungeon.GetComponentsInChildren<EnemyVent>(false))
            {
                v.transform.SetParent(Root, true);
                v.transform.SetPositionAndRotation(exits[vi++ % exits.Count], Quaternion.Euler(0, rng.Next(4) * 90, 0));
            }
            FireCount = Mathf.Min(fire, AllowedFireExits(outside));
            Plugin.Log.LogInfo($"Fright: moved {prop} synced props (dropped {dropped}, {fire} fire exits for {outside} outside), {scrap} scrap spots, {hazard} hazard spots, {vi} vents");

            // Shuffled floor spots that pass the test, falling back to any floor spot.
            List<Vector3> Spots(Func<Vector3, bool> ok)
            {
                // Filters Floor, then shuffles it with Fisher–Yates. An empty result falls back to
                // the whole Floor unshuffled, and an empty Floor to a single point 3 m inside the
                // front door. The modulo lookups above therefore never divide by zero.
                var l = Floor.FindAll(p => ok(p));
                for (int i = l.Count - 1; i > 0; i--)
                { int j = rng.Next(i + 1); var t = l[i]; l[i] = l[j]; l[j] = t; }
                if (l.Count == 0) l.AddRange(Floor);
                if (l.Count == 0) l.Add(Main.pos + Main.normal * 3f);
                return l;
            }

            bool FurnitureSafe(Vector3 p, float r)
            {
                // Example r 12: the spot must be at least 12 m from the front door and 7.2 m from
                // every fire-exit spot.
                if (Vector3.Distance(p, Main.pos) < r) return false;
                foreach (var e in Exits) if (Vector3.Distance(p, e.pos) < r * 0.6f) return false;
                return true;
            }

            Vector3 Jitter(Vector3 p)
            {
                return p + new Vector3((float)rng.NextDouble() - 0.5f, 0, (float)rng.NextDouble() - 0.5f) * 0.8f;
            }
        }

        /// <summary>
        /// Makes one node per reachable floor spot, 0.2 m up and tagged AINode, under a shared
        /// parent. The nodes follow the same sorted grid as Floor.
        /// </summary>
        private void MakeNodes()
        {
            var nodes = new GameObject("AINodes").transform;
            nodes.SetParent(Root, false);
            foreach (var p in Floor)
            {
                var o = new GameObject("FrightNode");
                o.transform.SetParent(nodes, false);
                o.transform.position = p + Vector3.up * 0.2f;
                o.tag = "AINode";
            }
        }

        // A networked door at every fitted doorway.
        public void SpawnDoors(RoundManager rm)
        {
            int n = 0;
            foreach (var d in DoorSpots)
            {
                // The prefab is looked up for each door. If it is missing, the method returns at
                // once and skips the count log.
                var proto = MoonRuntime.DoorPrefab(false);
                if (proto == null) return;
                try
                {
                    // Parented to the round's map props container when it exists, otherwise placed
                    // at the scene root.
                    var parent = rm.mapPropsContainer != null ? rm.mapPropsContainer.transform : null;
                    var o = Object.Instantiate(proto, d.pos, Quaternion.Euler(0, d.yaw, 0), parent);
                    o.transform.localScale = MoonRuntime.DoorScale(d);
                    // Spawn(true) ties the network object's lifetime to its scene. The object is
                    // also recorded in spawnedSyncedObjects with the round's other synced props.
                    o.GetComponent<Unity.Netcode.NetworkObject>().Spawn(true);
                    rm.spawnedSyncedObjects.Add(o);
                    ++n;
                }
                catch (Exception e) { Plugin.Log.LogWarning("Fright door spawn failed: " + e.Message); }
            }
            Plugin.Log.LogInfo($"Fright: placed {n} doors.");
        }
    }
}
