/*
 * Builds a pizzeria level under a root transform and records where characters, scrap, AI nodes and
 * doors go. Build first tries TryBuildMap when the map setting is on. That path loads the map
 * under MapRoot at a clamped scale, hangs posters, fits doors, adds lights and boundary walls,
 * places spawns and nodes, and bakes a NavMesh over the map volume. If it returns false or throws,
 * Build assembles the box layout instead: R and the DoorZ/DoorX/WindowX helpers fill the room and
 * opening lists, BuildShell turns them into walls, and per-room methods queue props into the
 * shared MeshKit before kit.Build, ScrapSpawns and BakeNavMesh finish the level.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering.HighDefinition;

namespace LethalFazbear
{
    /// <summary>
    /// Builds Freddy Fazbear's Pizza under a root transform. When enabled and
    /// available, the Garry's Mod pizzeria map is imported; otherwise a built-in
    /// pizzeria is assembled from boxes: rooms, props, lights, the lot outside, a
    /// fence with invisible walls, character spawns, scrap spawns, AI nodes and the
    /// NavMesh.
    ///
    /// Built-in layout (local units), walls H high:
    ///     Dining Area          (-10,-2 .. 10,16)
    ///     Show Stage           (-7, 16 .. 7, 24)
    ///     Backstage            (-20,16 .. -7, 24)
    ///     Pirate Cove          (-15,5 .. -10,12)
    ///     West Hall            (-6,-18 .. -3,-2)
    ///     East Hall            (3,-18 .. 6,-2)
    ///     Office               (-3,-18 .. 3,-11)
    ///     Supply Closet        (-10,-10 .. -6,-6)
    ///     Restrooms            (10,12 .. 13,22), Men's (13,17 .. 20,22), Women's (13,12 .. 20,17)
    ///     Lobby                (10,4 .. 20,12)
    ///     Kitchen              (10,-8 .. 20,4)
    /// </summary>
    class PizzeriaBuilder
    {
        /// <summary>
        /// Assigned at the start of every Build, so it refers to the builder whose Build began most
        /// recently, including one that fell back from the map to the box layout.
        /// </summary>
        public static PizzeriaBuilder Current;

        /// <summary>
        /// Axis-aligned rectangle in Root-local XZ. Every call passes x0 &lt; x1 and z0 &lt; z1,
        /// which BuildShell's side signs and RoomScrap's lerps depend on.
        /// </summary>
        private class Room
        {
            public string name;
            public float x0, z0, x1, z1;
            public Material floor, wall;
            public Room(string n, float a, float b, float c, float d, Material f, Material w)
            {
                name = n; x0 = a; z0 = b; x1 = c; z1 = d; floor = f; wall = w;
            }
            /// <summary>
            /// Midpoint at floor height. It feeds RoamPoints and the AI nodes, so a room's centre
            /// must lie on walkable floor for those points to be useful.
            /// </summary>
            public Vector3 Center => new Vector3((x0 + x1) * 0.5f, 0, (z0 + z1) * 0.5f);
        }

        /// <summary>
        /// One side of a room on a wall line. For axis 'z' the line is z = c and a..b spans x; for
        /// axis 'x' the line is x = c and a..b spans z. side is +1 on a room's min edge, where the
        /// room lies on the positive side of the line, and -1 on its max edge. BuildShell uses the
        /// sign to place each room's facing on its own side of the wall.
        /// </summary>
        private struct Edge
        {
            public char axis;
            public float c, a, b;
            public int side;
            public Room room;
        }

        /// <summary>
        /// Gap in a wall line, using the same axis/c/a..b convention as Edge. bottom and top are
        /// heights above the floor. BuildShell matches it to a wall line when axis is equal and c
        /// is within 0.01.
        /// </summary>
        private struct Opening
        {
            public char axis;
            public float c, a, b;
            public float bottom, top;
        }

        public Transform Root;

        /// <summary>
        /// pos is the world floor point on the wall face, and normal is the world direction the
        /// door faces, out of the wall.
        /// </summary>
        public struct DoorAnchor { public Vector3 pos, normal; }
        public DoorAnchor MainDoor, FireDoor, ExtraDoor;
        public Transform CurtainA, CurtainB;
        public Vector3 CoveCenter;

        /// <summary>
        /// World positions appended during Build. The box path adds every room centre plus a fixed
        /// list of points. The map path adds every info_node inside the building's rectangle and
        /// falls back to one fixed point if that rectangle holds none.
        /// </summary>
        public readonly List<Vector3> RoamPoints = new List<Vector3>();
        /// <summary>
        /// World positions inside the kitchen area, from a fixed list in the box layout or from
        /// info_nodes in the kitchen rectangle on the map. Both paths leave at least one entry.
        /// </summary>
        public readonly List<Vector3> KitchenPoints = new List<Vector3>();

        public struct SpawnSpot { public CharacterId who; public Vector3 pos; public float yaw; }
        public readonly List<SpawnSpot> Spawns = new List<SpawnSpot>();
        /// <summary>
        /// World positions of the spawns flagged as on stage. It is filled by AddSpawn and
        /// AddMapSpawn and read only by IsStageSpot.
        /// </summary>
        readonly List<Vector3> stageSpots = new List<Vector3>();

        /// <summary>
        /// Squared-distance test against each stage spawn. 2.5 corresponds to about 1.58 units: a
        /// point 1.5 away gives 2.25 and matches, while one 1.6 away gives 2.56 and does not.
        /// </summary>
        public bool IsStageSpot(Vector3 world)
        {
            foreach (var s in stageSpots) if ((s - world).sqrMagnitude < 2.5f) return true;
            return false;
        }

        /// <summary>
        /// H is the wall height and the underside of every ceiling slab. Ceiling lamps are placed
        /// at y = H, and wall bands and opening tops are measured against it.
        /// </summary>
        const float H = 3.6f, T = 0.25f;
        /// <summary>
        /// Layer of the generated geometry, boundary colliders and posters. Floor raycasts use the
        /// mask 1 &lt;&lt; RoomLayer (256), and both NavMesh bakes include this layer.
        /// </summary>
        const int RoomLayer = 8;

        /// <summary>
        /// Rooms in the order R registered them. BuildShell reads this order, and the first edge's
        /// room decides a shared wall's core material.
        /// </summary>
        readonly List<Room> rooms = new List<Room>();
        /// <summary>
        /// Read only by BuildShell, so every opening must be added before BuildShell runs.
        /// </summary>
        readonly List<Opening> openings = new List<Opening>();
        /// <summary>
        /// Root-local positions, already lifted 0.3 by ScrapAt or taken from map nodes, each with
        /// the spawn range handed to RandomScrapSpawn.
        /// </summary>
        readonly List<(Vector3 local, float range)> scrap = new List<(Vector3, float)>();

        /// <summary>
        /// The box layout keeps 1. The map path clamps the setting to 0.5..3, scales MapRoot by it,
        /// and multiplies door sizes and light ranges by it.
        /// </summary>
        public float Scale = 1f;
        /// <summary>
        /// Filled only by TryBuildMap and handed to DoorFitter once every map door has been
        /// processed.
        /// </summary>
        public readonly List<LcDoor> DoorSpots = new List<LcDoor>();

        /// <summary>
        /// pos is in world space, yaw is in world degrees, and width and height are in world units,
        /// already multiplied by Scale where they come from map inches.
        /// </summary>
        public struct LcDoor { public Vector3 pos; public float yaw, width, height; public bool glass; }

        // ------------------------------------------------------------------ helpers

        Vector3 W(Vector3 local) => Root.TransformPoint(local);
        /// <summary>
        /// Root-local to world, including Root's scale and rotation. Build assigns Root first, so
        /// every helper can call this.
        /// </summary>
        Vector3 W(float x, float y, float z) => Root.TransformPoint(new Vector3(x, y, z));

        /// <summary>Floor-level opening in the wall at z = c, spanning x from a to b.</summary>
        void DoorZ(float c, float a, float b, float top = 2.3f)
        {
            // Floor-level gap with a default top of 2.3. Under H = 3.6 this leaves BuildShell a
            // 2.3..3.6 lintel band above the door.
            openings.Add(new Opening { axis = 'z', c = c, a = a, b = b, bottom = 0, top = top });
        }
        /// <summary>
        /// Same as DoorZ, but on the wall line x = c, spanning z from a to b.
        /// </summary>
        void DoorX(float c, float a, float b, float top = 2.3f)
        {
            openings.Add(new Opening { axis = 'x', c = c, a = a, b = b, bottom = 0, top = top });
        }
        /// <summary>
        /// Gap from 1.0 to 2.2, so BuildShell builds two bands at that spot: a 0..1.0 sill below
        /// and a 2.2..3.6 strip above.
        /// </summary>
        void WindowX(float c, float a, float b)
        {
            openings.Add(new Opening { axis = 'x', c = c, a = a, b = b, bottom = 1.0f, top = 2.2f });
        }

        // ------------------------------------------------------------------ build

        MeshKit kit;

        /// <summary>
        /// Order matters here: Root, Current and a fresh MeshKit are set before any helper runs. On
        /// the box path, rooms and openings must exist before BuildShell, every prop method must
        /// run before kit.Build, and ScrapSpawns and BakeNavMesh come last.
        /// </summary>
        public void Build(Transform root)
        {
            Root = root;
            Current = this;
            // One kit per build collects boxes and cylinders from every helper. Nothing appears
            // until kit.Build, which each path calls once near its end.
            kit = new MeshKit();

            // Use the imported Garry's Mod map when enabled, the built-in pizzeria otherwise.
            if (Plugin.UseGmodMap.Value)
            {
                try
                {
                    // Every false return in TryBuildMap happens before MapRoot or FromMap is set,
                    // so falling through to the box layout needs no cleanup on that path.
                    if (TryBuildMap(root)) return;
                }
                catch (Exception e)
                {
                    // Unity's Destroy takes effect at the end of the frame, so the old children
                    // still exist while the box layout is added. They are gone before the next
                    // frame.
                    Plugin.Log.LogError("GMod map import failed, using the built-in pizzeria: " + e);
                    // An exception can leave a half-built map under root. Its children and any
                    // NavMesh surfaces are removed so the built-in pizzeria does not overlap them,
                    // and the layout, with the spots, nodes and scale it recorded, no longer counts
                    // as the map's.
                    ClearRoot(root);
                    FromMap = false;
                    // Scale returns to 1 so the box layout's door and light sizing is not
                    // multiplied by the map's scale.
                    Scale = 1f; DoorSpots.Clear(); Spawns.Clear(); stageSpots.Clear(); RoamPoints.Clear(); KitchenPoints.Clear(); scrap.Clear();
                }
            }

            // Materials for the box layout. Each room's floor and wall material comes from this
            // set, and BuildShell uses the wall material for facings and shared walls.
            var carpet = PZ.Floor;
            var wall = PZ.Wall;
            var white = PZ.Tile("white", new Color32(210, 210, 200, 255), new Color32(90, 90, 85, 255));
            var blue = PZ.Tile("blue", new Color32(120, 160, 190, 255), new Color32(60, 70, 80, 255));
            var pink = PZ.Tile("pink", new Color32(200, 140, 160, 255), new Color32(80, 60, 66, 255));
            var back = PZ.Concrete;
            var staffWall = Mats.Color("backstageWall", new Color(0.32f, 0.31f, 0.30f), 0.1f);
            var coveWall = Mats.Color("coveWall", new Color(0.18f, 0.08f, 0.25f), 0.1f);

            // Per-material settings registered on the kit before any geometry that uses these
            // materials is queued.
            kit.SetUV(carpet, 1f, 1f);
            kit.SetUV(wall, 2.4f, H);
            kit.SetUV(white, 1.6f, 1.6f);
            kit.SetUV(blue, 1.6f, 1.6f);
            kit.SetUV(pink, 1.6f, 1.6f);
            kit.SetUV(back, 3f, 3f);
            kit.SetUV(PZ.Brick, 2.5f, 2.5f);
            kit.SetUV(PZ.Ceiling, 1.2f, 1.2f);
            kit.SetUV(PZ.Wood, 1.6f, 1.6f);
            kit.SetUV(PZ.Asphalt, 6f, 6f);
            kit.SetUV(PZ.CurtainRed, 1.4f, H);
            kit.SetUV(PZ.Grass, 4f, 4f);
            kit.SetTag(carpet, "Concrete");
            kit.SetTag(PZ.Asphalt, "Concrete");
            kit.SetTag(PZ.Wood, "Wood");

            // ------------------------------------------------- rooms
            var din = R("Dining Area", -10, -2, 10, 16, carpet, wall);
            // Rooms share exact edge coordinates so BuildShell can merge them. The dining room's
            // z1 = 16 meets the stage's z0 = 16, giving one wall line, z = 16, that both rooms
            // cover from -7 to 7.
            R("Show Stage", -7, 16, 7, 24, carpet, wall);
            R("Backstage", -20, 16, -7, 24, back, staffWall);
            R("Pirate Cove", -15, 5, -10, 12, carpet, coveWall);
            R("West Hall", -6, -18, -3, -2, carpet, wall);
            R("East Hall", 3, -18, 6, -2, carpet, wall);
            R("Office", -3, -18, 3, -11, carpet, wall);
            R("Supply Closet", -10, -10, -6, -6, back, staffWall);
            R("Restrooms", 10, 12, 13, 22, white, wall);
            R("Men's Room", 13, 17, 20, 22, blue, blue);
            R("Women's Room", 13, 12, 20, 17, pink, pink);
            R("Lobby", 10, 4, 20, 12, carpet, wall);
            R("Kitchen", 10, -8, 20, 4, white, white);

            // ------------------------------------------------- openings
            // Dining area north: wide opening to the show stage and a door to backstage.
            openings.Add(new Opening { axis = 'z', c = 16f, a = -7f, b = 7f, bottom = 0, top = 3.05f });
            // The dining edge on z = 16 runs -10..10 and the backstage edge runs -20..-7, so x
            // -9.4..-8.0 lies on a wall both rooms share, and the door cuts it.
            DoorZ(16f, -9.4f, -8.0f);
            // Backstage's x1 and the stage's x0 both lie on x = -7 across z 16..24, so this door
            // cuts a shared wall between them.
            DoorX(-7f, 22f, 23.4f);                         // backstage -> show stage
            // Dining area west wall -> pirate cove.
            openings.Add(new Opening { axis = 'x', c = -10f, a = 6.5f, b = 10.5f, bottom = 0, top = 2.9f });
            // Dining area south wall -> west and east halls.
            DoorZ(-2f, -6f, -3f, 2.7f);
            // The east hall door matches the west one: 3 wide with a 2.7 top, leaving a 0.9 band
            // above it on the dining room's south wall.
            DoorZ(-2f, 3f, 6f, 2.7f);
            DoorX(-3f, -17.2f, -15.4f);                     // west hall -> office
            DoorX(3f, -17.2f, -15.4f);
            WindowX(-3f, -14.4f, -11.8f);                   // office windows to the halls
            WindowX(3f, -14.4f, -11.8f);
            DoorX(-6f, -8.6f, -7.2f);                       // supply closet
            DoorX(10f, 13.2f, 14.8f);                       // dining area -> restrooms
            DoorX(13f, 19f, 20.4f);                         // restrooms -> men's / women's
            DoorX(13f, 14f, 15.4f);
            // Line x = 10 carries the dining edge (-2..16), the lobby edge (4..12), the restroom
            // edge (12..22) and the kitchen edge (-8..4). This opening spans 5.5..10.5, where the
            // dining and lobby walls overlap.
            openings.Add(new Opening { axis = 'x', c = 10f, a = 5.5f, b = 10.5f, bottom = 0, top = 2.9f }); // lobby
            // No room lies east of x = 20 here, so this door cuts an outer brick wall. Its 2.5 top
            // leaves a 1.1 band beneath the roof.
            DoorX(20f, 6.9f, 9.1f, 2.5f);                   // exit to the car park
            // Dining area east wall -> kitchen.
            DoorX(10f, 0f, 1.6f, 2.3f);

            // ------------------------------------------------- walls
            BuildShell();

            // ------------------------------------------------- dining area
            Dining(din);

            // ------------------------------------------------- show stage
            Stage();

            // ------------------------------------------------- backstage
            Backstage();

            // ------------------------------------------------- pirate cove
            Cove();

            // ------------------------------------------------- halls and office
            Halls();
            Office();
            Closet();
            Restrooms();
            Lobby();
            Kitchen();

            // ------------------------------------------------- exterior
            Exterior();

            // Emits everything the helpers queued. It must come after Exterior so the lot, fence
            // and trees are included, and before BakeNavMesh, which collects physics colliders.
            kit.Build(root, RoomLayer, "Pizzeria");

            // ------------------------------------------------- AI navigation points
            foreach (var r in rooms) RoamPoints.Add(W(r.Center));
            // Extra roam points in Root-local space. For example, (-4.5, -16.5) lies in the west
            // hall by the office door, (15, 20) is in the men's room, (16, 14) in the women's room
            // and (18, 8) in the lobby.
            foreach (var p in new[] { new Vector3(-7, 0, 1), new Vector3(7, 0, 1), new Vector3(-7, 0, 14),
                new Vector3(7, 0, 14), new Vector3(0, 0, 7), new Vector3(-4.5f, 0, -16.5f),
                new Vector3(4.5f, 0, -16.5f), new Vector3(-4.5f, 0, -8), new Vector3(4.5f, 0, -8),
                new Vector3(-17, 0, 18), new Vector3(15, 0, 20), new Vector3(16, 0, 14), new Vector3(18, 0, 8) })
                RoamPoints.Add(W(p));
            // All four points lie inside the kitchen rectangle, x 10..20 and z -8..4.
            foreach (var p in new[] { new Vector3(15, 0, -2), new Vector3(12, 0, -6), new Vector3(18, 0, 1), new Vector3(12, 0, 2) })
                KitchenPoints.Add(W(p));

            // AI nodes at the room centres and around the lot outside.
            var ai = new GameObject("AINodes").transform;
            // SetParent with false keeps local coordinates, so the node positions below are
            // Root-local.
            ai.SetParent(root, false);
            var outside = new List<Vector3>();
            // Room centres are lifted 0.2 so each node sits just above the floor slab, whose top
            // is at y = 0.
            foreach (var r in rooms) outside.Add(r.Center + Vector3.up * 0.2f);
            // Points on the lot around the building, for example (26, 0) east of the x = 20 front
            // wall and (-26, 0) west of the backstage wall at x = -20.
            foreach (var p in new[] { new Vector3(26, 0, 0), new Vector3(26, 0, 16), new Vector3(36, 0, -12),
                new Vector3(36, 0, 28), new Vector3(10, 0, -28), new Vector3(-26, 0, 0),
                new Vector3(0, 0, 32), new Vector3(30, 0, 40), new Vector3(30, 0, -30) })
                outside.Add(p + Vector3.up * 0.2f);
            // Every node, indoor or outdoor, gets the same name and tag.
            foreach (var p in outside)
            {
                var go = new GameObject("FazbearNode");
                go.transform.SetParent(ai, false);
                go.transform.localPosition = p;
                // Assigning a tag that is not defined in the project's tag list throws in Unity.
                // The empty catch keeps the node untagged instead of aborting the build.
                try { go.tag = "OutsideAINode"; } catch { }
            }

            // Runs after every ScrapAt and RoomScrap call, because it turns the finished scrap
            // list into spawn objects.
            ScrapSpawns();
            // Bakes one NavMesh surface per agent type over the fixed lot volume.
            BakeNavMesh();
        }

        /// <summary>
        /// Registers the room before returning it, so the order of R calls is the order BuildShell
        /// and the AI point loops see.
        /// </summary>
        Room R(string n, float x0, float z0, float x1, float z1, Material f, Material w)
        {
            var r = new Room(n, x0, z0, x1, z1, f, w);
            rooms.Add(r);
            return r;
        }

        /// <summary>
        /// Walls come only from room sides, so a side no room claims gets no wall. Each room also
        /// gets a floor slab, a ceiling slab and a roof slab.
        /// </summary>
        void BuildShell()
        {
            // One edge per room side; collinear edges are merged per wall line and
            // cut at the openings. Segments shared by two rooms use the room's wall
            // material, outer segments are brick.
            var edges = new List<Edge>();
            // Each room contributes four edges and three horizontal slabs.
            foreach (var rm in rooms)
            {
                // The z0 edge has the room on its +z side, so side = +1. The z1 edge has it on the
                // -z side, so side = -1. The x edges follow the same rule.
                edges.Add(new Edge { axis = 'z', c = rm.z0, a = rm.x0, b = rm.x1, side = +1, room = rm });
                edges.Add(new Edge { axis = 'z', c = rm.z1, a = rm.x0, b = rm.x1, side = -1, room = rm });
                edges.Add(new Edge { axis = 'x', c = rm.x0, a = rm.z0, b = rm.z1, side = +1, room = rm });
                edges.Add(new Edge { axis = 'x', c = rm.x1, a = rm.z0, b = rm.z1, side = -1, room = rm });

                // Floor / ceiling / roof slab
                kit.BoxMinMax(new Vector3(rm.x0, -0.3f, rm.z0), new Vector3(rm.x1, 0, rm.z1), rm.floor);
                // The ceiling runs from H to H + 0.25. The floor slab below spans -0.3..0, so
                // floor tops sit at y = 0.
                kit.BoxMinMax(new Vector3(rm.x0, H, rm.z0), new Vector3(rm.x1, H + 0.25f, rm.z1), PZ.Ceiling);
                // The roof overhangs each room by 0.15 on every side at H + 0.25..H + 0.35, which
                // covers the 0.125 half-thickness of the walls around it.
                kit.BoxMinMax(new Vector3(rm.x0 - 0.15f, H + 0.25f, rm.z0 - 0.15f),
                              new Vector3(rm.x1 + 0.15f, H + 0.35f, rm.z1 + 0.15f), PZ.DarkMetal);
            }

            // Combine collinear, overlapping edges per wall line and cut openings.
            var byLine = new Dictionary<string, List<Edge>>();
            // Edges are grouped by axis and c. Two edges on the same line but at different spans
            // land in one group.
            foreach (var e in edges)
            {
                // Rounding to two decimals makes, for example, c = -2 give "z:-2.00", so edges
                // whose c values format the same share a group. The format follows the current
                // culture, but it stays consistent within one run.
                string key = e.axis + ":" + e.c.ToString("F2");
                if (!byLine.TryGetValue(key, out var list)) byLine[key] = list = new List<Edge>();
                list.Add(e);
            }
            // Each wall line is processed on its own. Openings are matched to a line by tolerance,
            // not by this key.
            foreach (var kv in byLine)
            {
                var group = kv.Value;
                // All edges in a group share axis and c up to rounding, so the first edge stands
                // for the line.
                char axis = group[0].axis;
                float c = group[0].c;

                // Collect breakpoints from merged edges and openings on this line.
                var pts = new List<float>();
                // Edge ends and opening ends together give every point where coverage can change.
                foreach (var e in group) { pts.Add(e.a); pts.Add(e.b); }
                // Openings on a different axis, or more than 0.01 off this line, are ignored here.
                var ops = openings.FindAll(o => o.axis == axis && Mathf.Abs(o.c - c) < 0.01f);
                foreach (var o in ops) { pts.Add(o.a); pts.Add(o.b); }
                // Sorting is required by the dedupe below, which compares each point only with the
                // last kept cut.
                pts.Sort();
                var cuts = new List<float>();
                // Points within 0.005 of the previous kept cut are merged. For example, two rooms
                // both ending at x = 10 yield a single cut.
                foreach (var p in pts)
                    if (cuts.Count == 0 || p - cuts[cuts.Count - 1] > 0.005f) cuts.Add(p);

                // The cut list is sorted and deduplicated within 0.005, so each
                // interval between two cuts is either fully inside or fully outside
                // every edge and opening on the line. That makes the midpoint test
                // below enough. Example: a dining wall at z = -2 from -10 to 10 with
                // doors at -6..-3 and 3..6 gives cuts -10, -6, -3, 3, 6, 10, which is
                // five segments.
                // With N distinct cuts there are N - 1 segments. Each segment records which room
                // edges fully cover it: none means a gap between rooms, one means an outer wall,
                // two means a shared wall.
                int count = cuts.Count - 1;
                // Example for line z = 16: cuts -20, -10, -9.4, -8, -7, 7, 10. The segment
                // -20..-10 is backstage only, giving brick. The segments -10..-9.4, -9.4..-8 (a
                // door) and -8..-7 are shared by dining and backstage. The segment -7..7 is shared
                // by dining and stage and is open. The segment 7..10 is dining only, giving brick.
                var edgesAt = new List<Edge>[count];
                // An edge counts for a segment only if it spans the whole segment within 0.005.
                // Partial overlap cannot happen, because every edge end is itself a cut.
                for (int i = 0; i < count; i++)
                {
                    edgesAt[i] = new List<Edge>();
                    foreach (var e in group)
                        if (e.a <= cuts[i] + 0.005f && e.b >= cuts[i + 1] - 0.005f)
                            edgesAt[i].Add(e);
                }

                // Segments are visited left to right, so the neighbour lookups below see the
                // segments just before and after.
                for (int seg = 0; seg < count; seg++)
                {
                    // A line can hold separate runs. On x = -10 the closet edge (-10..-6) and the
                    // dining edge (-2..16) share a key, so -6..-2 has no edge and gets no wall.
                    if (edgesAt[seg].Count == 0) continue;
                    float s0 = cuts[seg], s1 = cuts[seg + 1];
                    // The midpoint decides opening membership, because a segment is either
                    // entirely inside an opening or entirely outside it.
                    float st = (s0 + s1) * 0.5f;

                    // Is this segment an opening?
                    bool open = false;
                    // If two openings overlapped a segment, the last one in the list would set op.
                    Opening op = default;
                    foreach (var o in ops)
                    {
                        // The comparisons are strict, so a segment whose midpoint sits exactly on
                        // an opening's end stays solid. Midpoints of real segments lie strictly
                        // inside or outside.
                        if (st > o.a && st < o.b) { open = true; op = o; }
                    }
                    // An end counts as free at either extreme of the line or next to an uncovered
                    // gap. These are the ends that meet a perpendicular wall or nothing at all.
                    bool freeBefore = seg == 0 || edgesAt[seg - 1].Count == 0;
                    bool freeAfter = seg == count - 1 || edgesAt[seg + 1].Count == 0;
                    // 0.125 is half the wall thickness, so a free end reaches the far face of the
                    // perpendicular wall's core. For example, the backstage segment on z = 16
                    // starts at -20.125, which is the outer face of the x = -20 wall.
                    float cs0 = s0 - (freeBefore ? 0.125f : 0f);  // extend free ends to
                    float cs1 = s1 + (freeAfter ? 0.125f : 0f);   // close the corners
                    // One covering edge means an outer wall, which is brick. Two or more means a
                    // shared wall, and the core takes the wall material of whichever room was
                    // registered first.
                    var mat = edgesAt[seg].Count == 1 ? PZ.Brick : edgesAt[seg][0].room.wall;

                    // Wall bands: full height, or below and above the opening.
                    var bands = new List<Vector2>();
                    // A solid segment is one band from 0 to H.
                    if (!open) bands.Add(new Vector2(0, H));
                    else
                    {
                        // Only windows, whose bottom is above the floor, get a sill band.
                        if (op.bottom > 0.01f) bands.Add(new Vector2(0, op.bottom));
                        // An opening reaching within 0.01 of H gets no band above. The stage
                        // opening's 3.05 top leaves a 0.55 band.
                        if (op.top < H - 0.01f) bands.Add(new Vector2(op.top, H));
                    }
                    // Each band gets the shared core plus one facing per covering room.
                    foreach (var band in bands)
                    {
                        // Solid wall core, then a thin facing in each room's own material.
                        WallBox(axis, c, cs0, cs1, band.x, band.y, -0.125f, +0.125f, mat);
                        // Facings use the unextended s0..s1, so corners are closed by the core
                        // alone.
                        foreach (var e in edgesAt[seg])
                        {
                            // The facing sits 0.126..0.139 from the line on the room's side, just
                            // outside the ±0.125 core so their faces do not coincide. For side =
                            // -1, d0 = -0.126 and d1 = -0.139, hence the Min and Max below.
                            float d0 = e.side * 0.126f, d1 = e.side * 0.139f;
                            // Facings are passed solid = false, so the core is the only part built
                            // as solid.
                            WallBox(axis, c, s0, s1, band.x, band.y,
                                    Mathf.Min(d0, d1), Mathf.Max(d0, d1), e.room.wall, false);
                        }
                    }

                    // A doorway with its bottom at the floor gets a thin threshold strip.
                    if (open && op.bottom < 0.01f)
                    {
                        // The strip spans -0.01..0.012, just above the floor top at 0, across the
                        // full core thickness, and is passed solid = false.
                        WallBox(axis, c, s0, s1, -0.01f, 0.012f, -0.125f, +0.125f, PZ.DarkMetal, false);
                    }
                }
            }
        }

        /// <summary>A wall box along a given axis; `solid` is passed on to the mesh kit.</summary>
        void WallBox(char axis, float c, float s, float t, float y0, float y1, float d0, float d1, Material m, bool solid = true)
        {
            // For axis 'z' the wall runs along x at z = c, with d0..d1 as its z thickness. For
            // axis 'x' it runs along z at x = c, with d0..d1 as its x thickness.
            if (axis == 'z') kit.BoxMinMax(new Vector3(s, y0, c + d0), new Vector3(t, y1, c + d1), m, solid);
            else kit.BoxMinMax(new Vector3(c + d0, y0, s), new Vector3(c + d1, y1, t), m, solid);
        }

        // ------------------------------------------------------------------ props

        MeshRenderer Prim(PrimitiveType type, Vector3 pos, Vector3 scale, Material m, Vector3 euler = default)
            => ModelBuilder.Part(type, Root, pos, scale, m, euler, 0);

        /// <summary>
        /// pos is on the wall surface. Callers pass the wall line minus 0.125, which is the core
        /// face, and the 0.02 offset here then clears the 0.139 facing by about 0.006.
        /// </summary>
        void Poster(Vector3 pos, Vector3 normal, float w, float h, Material m)
        {
            // A quad just off the wall, facing along the wall normal.
            var q = ModelBuilder.Part(PrimitiveType.Quad, Root, pos + normal * 0.02f, new Vector3(w, h, 1f), m, default, 0);
            // Unity's built-in Quad shows its front toward -Z, so aiming its forward at -normal
            // turns the visible side along normal, into the room.
            q.transform.localRotation = Quaternion.LookRotation(-normal);
            q.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>
        /// pos is the ceiling point at y = H. The stem, canopy and bulb hang below it, and the
        /// light sits 0.3 under pos. The dining lamps pass 26 and 11, which become 91 and 14.3
        /// after the 3.5 and 1.3 multipliers.
        /// </summary>
        void CeilingLamp(Vector3 pos, Color color, float cd, float range, float flicker, float dead)
        {
            Prim(PrimitiveType.Cylinder, pos + Vector3.up * 0.12f, new Vector3(0.05f, 0.12f, 0.05f), PZ.Black);
            Prim(PrimitiveType.Cylinder, pos + Vector3.up * 0.02f, new Vector3(0.5f, 0.04f, 0.5f), PZ.DarkMetal);
            var bulb = Prim(PrimitiveType.Sphere, pos - Vector3.up * 0.08f, Vector3.one * 0.18f, PZ.BulbOn);
            // The point light is parented to Root, so it follows the level when Root moves.
            var l = LightKit.Point(Root, pos - Vector3.up * 0.3f, color, cd * 3.5f, range * 1.3f);
            // A Flicker is added if either value is above zero. A lamp with flicker 0.15 and dead
            // 0 still gets one.
            if (flicker > 0 || dead > 0)
            {
                var fl = l.gameObject.AddComponent<Flicker>();
                fl.strength = flicker; fl.deadChance = dead;
                fl.Setup(bulb, PZ.BulbOn, PZ.BulbOff);
            }
        }

        /// <summary>
        /// Table centred at (cx, cz), 1.3 wide in x and lenZ long in z. Chairs sit at ±0.95 from
        /// the centre line, with their backs at ±1.15.
        /// </summary>
        void Table(float cx, float cz, float lenZ)
        {
            kit.BoxMinMax(new Vector3(cx - 0.65f, 0, cz - lenZ / 2), new Vector3(cx + 0.65f, 0.78f, cz + lenZ / 2), PZ.Cloth);
            // The seed comes from the table's position, so each table gets the same hats on every
            // build. For example, Table(-6.5, 4) seeds with (int)(-650 + 28) = -622.
            var rnd = new System.Random((int)(cx * 100 + cz * 7));
            Material[] hats = { Mats.Color("hatR", new Color(0.80f, 0.10f, 0.10f), 0.3f), Mats.Color("hatB", new Color(0.10f, 0.30f, 0.90f), 0.3f), Mats.Color("hatY", new Color(0.95f, 0.80f, 0.10f), 0.3f), Mats.Color("hatG", new Color(0.10f, 0.70f, 0.30f), 0.3f) };
            // With lenZ = 5 the seats fall at cz - 1.9, -0.8, 0.3 and 1.4. The next step, 2.5,
            // fails the < 2.2 test, so there are four seats per side and eight per table.
            for (float z = cz - lenZ / 2 + 0.6f; z < cz + lenZ / 2 - 0.3f; z += 1.1f)
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    // chair seat and back
                    kit.BoxMinMax(new Vector3(cx + side * 0.95f - 0.22f, 0, z - 0.22f), new Vector3(cx + side * 0.95f + 0.22f, 0.46f, z + 0.22f), PZ.Red, false);
                    kit.BoxMinMax(new Vector3(cx + side * 1.15f - 0.03f, 0.46f, z - 0.22f), new Vector3(cx + side * 1.15f + 0.03f, 0.95f, z + 0.22f), PZ.Red, false);
                    // plate, and most of the time a party hat beside it
                    kit.Cylinder(new Vector3(cx + side * 0.38f, 0.78f, z), 0.13f, 0.015f, PZ.White, false, 10);
                    // Next(3) returns 0..2, so a hat is placed for two of the three outcomes.
                    if (rnd.Next(3) > 0)
                        kit.Cylinder(new Vector3(cx + side * 0.38f + 0.12f, 0.78f, z + 0.15f), 0.05f, 0.18f, hats[rnd.Next(hats.Length)], false, 8);
                }
            }
        }

        /// <summary>
        /// Dining furniture, lamps, decorations and four scrap spots inside the room d.
        /// </summary>
        void Dining(Room d)
        {
            // Two rows of four long tables
            foreach (float tx in new float[] { -6.5f, -2.2f, 2.2f, 6.5f })
            {
                // Tables centred at z 4 and 11, five long, cover z 1.5..6.5 and 8.5..13.5 in each
                // of the four columns.
                Table(tx, 4f, 5f); Table(tx, 11f, 5f);
            }
            // Warm ceiling lamps
            CeilingLamp(new Vector3(-5, H, 3), new Color(1f, 0.85f, 0.65f), 26, 11, 0.25f, 0.01f);
            // All four lamps share colour and output, and their flicker values differ. The lamps
            // with dead 0 still flicker because flicker is above zero.
            CeilingLamp(new Vector3(5, H, 3), new Color(1f, 0.85f, 0.65f), 26, 11, 0.10f, 0f);
            CeilingLamp(new Vector3(-5, H, 12), new Color(1f, 0.85f, 0.65f), 26, 11, 0.50f, 0.03f);
            CeilingLamp(new Vector3(5, H, 12), new Color(1f, 0.85f, 0.65f), 26, 11, 0.15f, 0);

            // Crepe paper streamers hanging between the walls
            var strM = new[] { Mats.Color("strR", new Color(0.8f, 0.1f, 0.2f), 0.3f), Mats.Color("strB", new Color(0.2f, 0.3f, 0.9f), 0.3f), Mats.Color("strY", new Color(0.95f, 0.85f, 0.20f), 0.3f) };
            // A fixed seed gives the same star heights, depths and spins on every build.
            var rnd = new System.Random(42);
            for (int i = 0; i < 14; i++)
            {
                // Fourteen streamers from x = -9 to -9 + 13 × 1.35 = 8.55, each 17 long around z =
                // 7, so they span z -1.5..15.5.
                float x = -9f + i * 1.35f;
                // The tilt alternates +6 and -6 degrees about z between even and odd streamers,
                // and the colour cycles through three materials.
                kit.Box(new Vector3(x, H - 0.35f, 7f), new Vector3(0.08f, 0.02f, 17f), strM[i % 3], false, Quaternion.Euler(0, 0, i % 2 == 0 ? 6 : -6));
                // Star heights fall between H - 1.1 and H - 0.7, and depths between z 2 and 14.
                Prim(PrimitiveType.Cube, new Vector3(x + 0.5f, H - 0.7f - (float)rnd.NextDouble() * 0.4f, 2f + (float)rnd.NextDouble() * 12f), new Vector3(0.25f, 0.25f, 0.01f), Mats.Color("silverStar", new Color(0.75f, 0.75f, 0.8f), 0.8f, 0.9f), new Vector3(0, rnd.Next(360), 45));
            }

            // Posters
            Poster(new Vector3(-9.875f, 1.9f, 1.5f), Vector3.right, .9f, 1.35f, PZ.Celebrate);
            // x = 9.875 is the dining east wall (10) minus the 0.125 half-thickness. Vector3.left
            // points the poster back into the room.
            Poster(new Vector3(9.875f, 1.9f, 3f), Vector3.left, .9f, 1.35f, PZ.Celebrate);

            // Children's drawings along the south wall, clear of the two hall doorways.
            for (int i = 0; i < 9; i++)
            {
                float x = -9.4f + i * 0.55f + (i > 4 ? 9.5f : 0f);
                if (x > -6.2f && x < -2.8f) continue;  // west hall door
                if (x > 2.8f && x < 6.2f) continue;    // east hall door
                // Heights cycle 1.5, 1.82 and 2.14 with i % 3. z = -1.875 is the inner face of the
                // z = -2 wall.
                Poster(new Vector3(x, 1.5f + (i % 3) * .32f, -1.875f), Vector3.forward, .42f, .42f, PZ.Drawing(i));
            }

            // Direction signs.
            Poster(new Vector3(-8.7f, 2.65f, 15.875f), Vector3.back, 1.4f, .5f, PZ.Sign("backstage", "BACKSTAGE", "", new Color32(20, 20, 20, 255), new Color32(220, 220, 220, 255), false));
            // Each sign uses the same Poster placement rule: the wall line minus 0.125, facing
            // into the room.
            Poster(new Vector3(9.875f, 2.65f, .8f), Vector3.left, 1.4f, .5f, PZ.Sign("kitchen", "KITCHEN", "", new Color32(20, 20, 20, 255), new Color32(220, 220, 220, 255), false));
            Poster(new Vector3(9.875f, 2.65f, 14f), Vector3.left, 1.6f, .5f, PZ.Sign("restrooms", "RESTROOMS", "", new Color32(20, 20, 20, 255), new Color32(220, 220, 220, 255), false));
            Poster(new Vector3(-9.875f, 3.20f, 8.5f), Vector3.right, 2.4f, .55f, PZ.Sign("piratecove", "PIRATE COVE", "", new Color32(50, 15, 70, 255), new Color32(240, 200, 60, 255), false));

            // An out-of-order sign on a pole by the cove.
            kit.Cylinder(new Vector3(-9, 0, 11.3f), 0.03f, 1.2f, PZ.DarkMetal, false, 8);
            // A flat disc at the pole's foot, drawn with the same kit.Cylinder call as the pole
            // but with a wider second argument and a thin third.
            kit.Cylinder(new Vector3(-9, 0, 11.3f), 0.2f, 0.03f, PZ.DarkMetal, false, 10);
            // Two quads facing opposite ways on either side of the pole, so the sign reads from
            // the dining room and from the cove.
            Poster(new Vector3(-9.02f, 1.35f, 11.3f), Vector3.right, .9f, .45f, PZ.Sign("outoforder", "SORRY!", "OUT OF ORDER", new Color32(230, 225, 210, 255), new Color32(170, 20, 20, 255), false));
            Poster(new Vector3(-9.04f, 1.35f, 11.3f), Vector3.left, .9f, .45f, PZ.Sign("outoforder", "SORRY!", "OUT OF ORDER", new Color32(230, 225, 210, 255), new Color32(170, 20, 20, 255), false));

            // Four spots spread by RoomScrap across the dining room. See RoomScrap for the
            // positions.
            RoomScrap(d, 4);
        }

        /// <summary>
        /// Stage platform, ramp, drapes, lights and the three stage spawns, which are flagged for
        /// IsStageSpot.
        /// </summary>
        void Stage()
        {
            var wood = PZ.Wood;
            // The platform top at 0.9 is the height the stage spawns below use.
            kit.BoxMinMax(new Vector3(-6.5f, 0, 18f), new Vector3(6.5f, 0.9f, 23.85f), wood, true);
            // Ramp from the dining floor up to the stage.
            float rampLen = Mathf.Sqrt(4.42f);
            // atan2(0.9, 1.9) ≈ 25.3 degrees. Rotating by its negative about x raises the +z end
            // toward the stage.
            float rampAngle = Mathf.Atan2(0.9f, 1.9f) * Mathf.Rad2Deg;
            // The centre z = 17.05 is midway along the 16.1..18 run, and the centre y sits a
            // little under half of the 0.9 rise.
            kit.Box(new Vector3(0, 0.4f, 17.05f), new Vector3(2.6f, 0.1f, rampLen), wood, true, Quaternion.Euler(-rampAngle, 0, 0));
            // A dark strip on the floor under the ramp's footprint, passed solid = false.
            kit.BoxMinMax(new Vector3(-1.3f, 0, 16.1f), new Vector3(1.3f, 0.02f, 18f), PZ.Black, false);
            // Curtain skirt, back drape and side drapes.
            kit.BoxMinMax(new Vector3(-6.5f, 0.05f, 17.97f), new Vector3(-1.3f, 0.85f, 18f), PZ.CurtainRed, false);
            // Skirt panels on either side of the ramp, leaving -1.3..1.3 clear for it.
            kit.BoxMinMax(new Vector3(1.3f, 0.05f, 17.97f), new Vector3(6.5f, 0.85f, 18f), PZ.CurtainRed, false);
            // The back drape runs from the stage top at 0.9 up to H, just in front of the z = 24
            // wall.
            kit.BoxMinMax(new Vector3(-6.9f, 0.9f, 23.78f), new Vector3(6.9f, H, 23.86f), PZ.CurtainRed, false);
            kit.BoxMinMax(new Vector3(-6.9f, 0, 16.15f), new Vector3(-5.9f, H, 16.35f), PZ.CurtainRed, false);
            kit.BoxMinMax(new Vector3(5.9f, 0, 16.15f), new Vector3(6.9f, H, 16.35f), PZ.CurtainRed, false);
            // Centred at x 0 and y 3.1, high on the back drape, facing the dining room.
            Poster(new Vector3(0, 3.1f, 23.76f), Vector3.back, 6f, .8f, PZ.Sign("stagebanner", "FREDDY FAZBEAR'S PIZZA", "", new Color32(90, 10, 15, 255), new Color32(250, 210, 60, 255), false));

            // Glowing stars on the back drape.
            var star = Mats.Glow("stageStar", new Color(1f, 0.85f, 0.3f), 18f, null);
            // Nine diamonds from x -6 to 6, alternating between heights 2.4 and 2.75.
            for (int i = 0; i < 9; i++)
                Prim(PrimitiveType.Cube, new Vector3(-6f + i * 1.5f, 2.4f + (i % 2) * 0.35f, 23.72f), new Vector3(0.22f, 0.22f, 0.02f), star, new Vector3(0, 0, 45));

            // Speakers
            kit.BoxMinMax(new Vector3(-6.4f, 0.9f, 22.6f), new Vector3(-5.6f, 2.4f, 23.4f), PZ.Black, true);
            kit.BoxMinMax(new Vector3(5.6f, 0.9f, 22.6f), new Vector3(6.4f, 2.4f, 23.4f), PZ.Black, true);

            // Stage spotlights on a truss.
            LightKit.Spot(Root, new Vector3(-3.5f, 3.4f, 16.6f), new Vector3(42, 10, 0), new Color(1f, 0.4f, 0.8f), 420f, 14f, 50f, false);
            // The centre spotlight is the only one of the three given true as its last argument.
            LightKit.Spot(Root, new Vector3(0, 3.45f, 16.6f), new Vector3(42, 0, 0), new Color(1f, 0.8f, 0.5f), 480f, 14f, 50f, true);
            LightKit.Spot(Root, new Vector3(3.5f, 3.4f, 16.6f), new Vector3(42, -10, 0), new Color(0.5f, 0.7f, 1f), 420f, 14f, 50f, false);
            Prim(PrimitiveType.Cube, new Vector3(0, 3.48f, 16.6f), new Vector3(9f, 0.08f, 0.12f), PZ.DarkMetal);

            // Spawns stand on the stage top at y 0.9. A local yaw of 180 faces -z, toward the
            // dining room, and AddSpawn adds Root's yaw.
            AddSpawn(CharacterId.Freddy, new Vector3(0, 0.9f, 20.9f), 180, true);
            AddSpawn(CharacterId.Bonnie, new Vector3(-3.2f, 0.9f, 20.6f), 175, true);
            AddSpawn(CharacterId.Chica, new Vector3(3.2f, 0.9f, 20.6f), 185, true);
            ScrapAt(new Vector3(-5.5f, 0.9f, 19f), 1f);
        }

        /// <summary>
        /// Backstage shelves, spare heads, a work table, one lamp, MainDoor and two scrap spots.
        /// </summary>
        void Backstage()
        {
            // Shelves along the north wall
            for (int i = 0; i < 3; i++)
                kit.BoxMinMax(new Vector3(-19.5f, 0.9f + i * 0.75f, 23.2f), new Vector3(-12f, 0.95f + i * 0.75f, 23.85f), PZ.Metal, false);
            // Back panel behind the shelves against the north wall.
            kit.BoxMinMax(new Vector3(-19.5f, 0, 23.75f), new Vector3(-12f, 3f, 23.85f), PZ.DarkMetal, false);

            // Spare heads on the shelves
            var headColors = new[] { CharacterDef.Get(CharacterId.Freddy).body, CharacterDef.Get(CharacterId.Bonnie).body, CharacterDef.Get(CharacterId.Chica).body, new Color(0.3f, 0.3f, 0.32f) };
            // Seven heads cycling through four colours. Index 3 is the grey one with glowing eyes.
            for (int i = 0; i < 7; i++)
            {
                // k = i % 4 picks the colour, and i % 3 picks the shelf, so colour and shelf
                // repeat on different cycles.
                int k = i % headColors.Length;
                var head = Mats.Color("sparehead" + k, headColors[k], 0.35f);
                // The y of 0.95 + shelf × 0.75 + 0.25 rests each head on top of a shelf board. The
                // x positions step 1.05 from -19.
                var hp = new Vector3(-19f + i * 1.05f, 0.95f + (i % 3) * 0.75f + 0.25f, 23.5f);
                Prim(PrimitiveType.Sphere, hp, new Vector3(0.48f, 0.44f, 0.46f), head);
                // The eyes at -0.2 in z face into the room, since the shelves stand against the
                // north wall.
                var eye = k == 3 ? Mats.Glow("endoEye", new Color(1f, 0.1f, 0.1f), 80f, null) : PZ.White;
                Prim(PrimitiveType.Sphere, hp + new Vector3(-0.1f, 0.06f, -0.2f), Vector3.one * 0.1f, eye);
                Prim(PrimitiveType.Sphere, hp + new Vector3(0.1f, 0.06f, -0.2f), Vector3.one * 0.1f, eye);
            }

            // Work table with an endoskeleton on it
            kit.BoxMinMax(new Vector3(-15.5f, 0, 18.8f), new Vector3(-12.5f, 0.85f, 20.2f), PZ.Metal, true);
            // Endoskeleton on the work table: a capsule body laid on its side, a head and two
            // glowing eyes.
            var endo = Mats.Color("endo", new Color(0.32f, 0.32f, 0.34f), 0.7f, 0.8f);
            Prim(PrimitiveType.Capsule, new Vector3(-14f, 1f, 19.5f), new Vector3(0.35f, 0.5f, 0.25f), endo, new Vector3(0, 0, 90));
            Prim(PrimitiveType.Sphere, new Vector3(-12.9f, 1.05f, 19.5f), new Vector3(0.3f, 0.28f, 0.3f), endo);
            Prim(PrimitiveType.Sphere, new Vector3(-12.85f, 1.12f, 19.38f), Vector3.one * 0.06f, Mats.Glow("endoEye", new Color(1f, 0.1f, 0.1f), 80f, null));
            Prim(PrimitiveType.Sphere, new Vector3(-12.85f, 1.12f, 19.62f), Vector3.one * 0.06f, Mats.Glow("endoEye", new Color(1f, 0.1f, 0.1f), 80f, null));

            // One backstage lamp with strong flicker and a small dead chance.
            CeilingLamp(new Vector3(-13.5f, H, 20f), new Color(1f, 0.9f, 0.75f), 14, 9, 0.6f, 0.05f);
            // On the inner face of the x = -20 wall, facing +x into backstage. With fancy false,
            // this is the plain steel door branch.
            MainDoor = Door(new Vector3(-19.875f, 0, 20f), Vector3.right, "partsservice", "PARTS & SERVICE", "EMPLOYEES ONLY", false);
            // Two scrap spots on the backstage floor.
            ScrapAt(new Vector3(-17f, 0, 18f), 2f);
            ScrapAt(new Vector3(-10f, 0, 21f), 2f);
        }

        /// <summary>A door on a wall at local pos facing along normal; returns its world anchor.</summary>
        DoorAnchor Door(Vector3 pos, Vector3 normal, string key, string l1, string l2, bool fancy = false)
        {
            // pos is the floor point on the wall face, and center is the door's middle, 1.15 up
            // and 0.03 out. The branches are EXIT (a sign and light only), the fancy model when
            // DoorModel returns non-null, and the plain steel door. Each returns the world anchor
            // from pos and the world normal.
            var center = pos + normal * 0.03f + Vector3.up * 1.15f;
            // The EXIT test comes before the fancy check, so an "EXIT" call builds no door panel
            // even when fancy is true.
            if (l1 == "EXIT")
            {
                // Lit exit sign high above the door.
                Prim(PrimitiveType.Cube, pos + normal * 0.06f + Vector3.up * 4.25f, new Vector3(0.95f, 0.38f, 0.1f), PZ.DarkMetal).transform.localRotation = Quaternion.LookRotation(normal);
                // The sign sits 0.1 off the wall at 4.25, just in front of its backing box at
                // 0.06. The point light goes 0.5 out, below the sign.
                Poster(pos + normal * 0.1f + Vector3.up * 4.25f, normal, 0.85f, 0.3f, PZ.Sign("exit", "EXIT", "", new Color32(12, 12, 12, 255), new Color32(255, 35, 25, 255), true));
                LightKit.Point(Root, pos + normal * 0.5f + Vector3.up * 4.2f, new Color(1f, 0.2f, 0.15f), 5f, 3f, false);
                // TransformDirection ignores Root's scale, so the normal keeps its length.
                return new DoorAnchor { pos = W(pos), normal = Root.TransformDirection(normal) };
            }
            // The model is placed in world space, 0.05 out along the world normal, on RoomLayer.
            if (fancy && MoonRuntime.DoorModel("FancyDoorMapModel", Root, W(pos) + Root.TransformDirection(normal) * 0.05f, Root.TransformDirection(normal), RoomLayer) != null)
            {
                // The sign and its light are added only when a first label is given.
                if (l1 != null)
                {
                    Poster(pos + Vector3.up * 3.55f, normal, 1.6f, 0.55f, PZ.Sign(key, l1, l2, new Color32(30, 30, 120, 255), new Color32(250, 230, 120, 255), true));
                    LightKit.Point(Root, pos + normal * 0.9f + Vector3.up * 3.3f, new Color(1f, 0.85f, 0.6f), 60f, 6f, false);
                }
                return new DoorAnchor { pos = W(pos), normal = Root.TransformDirection(normal) };
            }
            // Plain steel door with frame and push bar.
            var steel = Mats.Color("steelDoor", new Color(0.4f, 0.42f, 0.44f), 0.5f, 0.8f);
            // The 1.4 × 2.3 panel is centred 1.15 up, so its bottom meets the floor. The frame is
            // 1.6 × 2.45, set 0.01 behind.
            Prim(PrimitiveType.Cube, center, new Vector3(1.4f, 2.3f, 0.06f), steel).transform.localRotation = Quaternion.LookRotation(normal);
            // The frame is larger than the panel and sits slightly behind it.
            Prim(PrimitiveType.Cube, center - normal * 0.01f, new Vector3(1.6f, 2.45f, 0.06f), PZ.DarkMetal).transform.localRotation = Quaternion.LookRotation(normal);
            Prim(PrimitiveType.Cube, center + normal * 0.06f + Vector3.down * 0.1f, new Vector3(1.1f, 0.06f, 0.06f), PZ.Metal).transform.localRotation = Quaternion.LookRotation(normal);
            // The sign's top edge sits above the 2.45 frame, centred at 2.65.
            Poster(pos + Vector3.up * 2.65f, normal, 1.6f, 0.55f, PZ.Sign(key, l1, l2, new Color32(170, 20, 20, 255), new Color32(240, 240, 240, 255), true));
            return new DoorAnchor { pos = W(pos), normal = Root.TransformDirection(normal) };
        }

        /// <summary>
        /// Pirate cove: a platform, a starry back curtain, the two sliding curtains, a light,
        /// props, the Foxy spawn and one scrap spot.
        /// </summary>
        void Cove()
        {
            // The platform top is at 0.2, which is the height used for CoveCenter and the spawn.
            kit.BoxMinMax(new Vector3(-14.8f, 0, 5.3f), new Vector3(-10.5f, 0.2f, 11.7f), PZ.Wood, true);
            var stars = PZ.CurtainStars;
            kit.BoxMinMax(new Vector3(-14.95f, 0.2f, 5.2f), new Vector3(-14.85f, H, 11.8f), stars, false);
            // Curtain rod
            kit.Cylinder(new Vector3(-10.3f, 2.85f, 6.4f), 0.03f, 0.04f, PZ.DarkMetal, false, 14);
            // Unity's cylinder primitive is 2 tall, so a y-scale of 2.1 gives 4.2. Rotated 90
            // degrees about x it lies along z from 6.4 to 10.6, spanning the 6.5..10.5 opening.
            Prim(PrimitiveType.Cylinder, new Vector3(-10.3f, 2.9f, 8.5f), new Vector3(0.05f, 2.1f, 0.05f), PZ.DarkMetal, new Vector3(90, 0, 0));
            // The curtains are centred at 7.55 and 9.45 and are 2.05 wide, covering 6.525..8.575
            // and 8.425..10.475. They overlap by 0.15 in the middle of the opening.
            CurtainA = MakeCurtain(new Vector3(-10.3f, 1.5f, 7.55f));
            // Root-local positions. MakeCurtain records their z values for PirateCurtain.
            CurtainB = MakeCurtain(new Vector3(-10.3f, 1.5f, 9.45f));
            // World position of the platform centre, converted once here.
            CoveCenter = W(new Vector3(-12.6f, 0.2f, 8.5f));
            LightKit.Point(Root, new Vector3(-12.5f, 3f, 8.5f), new Color(0.7f, 0.3f, 1f), 35f, 7f, false);
            // Chest and barrel
            kit.BoxMinMax(new Vector3(-14.6f, 0.2f, 10.4f), new Vector3(-13.9f, 0.7f, 11.4f), PZ.Wood, false);
            kit.Cylinder(new Vector3(-14.2f, 0.2f, 6f), 0.35f, 0.9f, PZ.Wood, false, 14);
            // A local yaw of 90 faces +x, out of the cove toward the dining room.
            AddSpawn(CharacterId.Foxy, new Vector3(-12.6f, 0.2f, 8.5f), 90, false);
            ScrapAt(new Vector3(-13.5f, 0.2f, 7f), 1f);
        }

        /// <summary>
        /// A curtain panel is a thin cube with a PirateCurtain component given a closed and an open
        /// z in Root-local units.
        /// </summary>
        Transform MakeCurtain(Vector3 pos)
        {
            var t = Prim(PrimitiveType.Cube, pos, new Vector3(0.06f, 2.75f, 2.05f), PZ.CurtainStars).transform;
            var curtain = t.gameObject.AddComponent<PirateCurtain>();
            curtain.closedZ = pos.z;
            // Curtains left of the centre z 8.5 open to 6.75, and the others to 10.25. For the two
            // curtains built here that is 0.8 outward from 7.55 and 9.45.
            curtain.openZ = pos.z < 8.5f ? 6.75f : 10.25f;
            return t;
        }

        /// <summary>
        /// Hall lamps, posters, drawings and one scrap spot in each hall.
        /// </summary>
        void Halls()
        {
            // Each hall lamp has its own flicker and dead values.
            CeilingLamp(new Vector3(-4.5f, H, -5f), new Color(1f, 0.9f, 0.7f), 13, 8, 0.5f, 0.04f);
            CeilingLamp(new Vector3(-4.5f, H, -14f), new Color(1f, 0.9f, 0.7f), 13, 8, 0.4f, 0.03f);
            CeilingLamp(new Vector3(4.5f, H, -5f), new Color(1f, 0.9f, 0.7f), 13, 8, 0.3f, 0.02f);
            CeilingLamp(new Vector3(4.5f, H, -14f), new Color(1f, 0.9f, 0.7f), 13, 8, 0.7f, 0.06f);
            Poster(new Vector3(-5.875f, 1.9f, -12f), Vector3.right, .9f, 1.35f, PZ.Celebrate);
            Poster(new Vector3(5.875f, 1.9f, -5f), Vector3.left, .9f, 1.35f, PZ.Celebrate);
            // Six drawings per hall, alternating between heights 1.4 and 1.85.
            for (int i = 0; i < 6; i++)
            {
                // On the west hall's west wall (x = -6 + 0.125), running from z -3.5 down to -6.5
                // in 0.6 steps. Indices 10..15 keep these apart from the other drawing sets.
                Poster(new Vector3(-5.875f, 1.4f + (i % 2) * 0.45f, -3.5f - i * 0.6f), Vector3.right, .42f, .42f, PZ.Drawing(10 + i));
                // On the east hall's east wall, z -8.5 down to -11.5, using drawing indices
                // 20..25.
                Poster(new Vector3(5.875f, 1.4f + (i % 2) * 0.45f, -8.5f - i * 0.6f), Vector3.left, .42f, .42f, PZ.Drawing(20 + i));
            }
            // Mid-hall spots with range 1.2.
            ScrapAt(new Vector3(-4.5f, 0, -9f), 1.2f);
            ScrapAt(new Vector3(4.5f, 0, -12f), 1.2f);
        }

        /// <summary>
        /// Office desk, monitors, fan, cupcake, wall buttons, posters, lamp and one scrap spot.
        /// </summary>
        void Office()
        {
            // Desk with three monitors
            kit.BoxMinMax(new Vector3(-2.3f, 0, -17.9f), new Vector3(2.3f, 0.8f, -16.8f), PZ.Wood, true);
            // Three monitors at x -0.9, 0 and 0.9.
            for (int i = -1; i <= 1; i++)
            {
                // Each monitor is a dark box whose front face is at z -17.2.
                kit.BoxMinMax(new Vector3(i * 0.9f - 0.3f, 0.8f, -17.7f), new Vector3(i * 0.9f + 0.3f, 1.3f, -17.2f), PZ.Black, false);
                // The screen quads sit on the monitors' front faces at z -17.2, facing +z into the
                // office.
                Poster(new Vector3(i * 0.9f, 1.05f, -17.2f), Vector3.forward, .48f, .38f, PZ.ScreenGlow);
            }
            // Desk fan
            kit.Cylinder(new Vector3(1.9f, 0.8f, -17.3f), 0.1f, 0.3f, PZ.DarkMetal, false, 14);
            Prim(PrimitiveType.Sphere, new Vector3(1.9f, 1.18f, -17.25f), new Vector3(0.3f, 0.3f, 0.1f), PZ.DarkMetal);
            // Cupcake
            Prim(PrimitiveType.Cylinder, new Vector3(-1.9f, 0.86f, -17.2f), new Vector3(0.14f, 0.05f, 0.14f), Mats.Color("cupcakeCup", new Color(0.4f, 0.75f, 0.9f), 0.3f));
            Prim(PrimitiveType.Sphere, new Vector3(-1.9f, 0.95f, -17.2f), new Vector3(0.16f, 0.12f, 0.16f), Mats.Color("frosting", new Color(0.95f, 0.45f, 0.65f), 0.3f));
            // Door and light buttons beside each side door
            foreach (int side in new[] { -1, 1 })
            {
                // ±2.845 is just inside the office's side walls at x = ±3. z = -14.95 falls
                // between each side door (-17.2..-15.4) and window (-14.4..-11.8).
                float x = side * 2.845f;
                // Backing plate for the two buttons.
                Prim(PrimitiveType.Cube, new Vector3(x, 1.4f, -14.95f), new Vector3(0.04f, 0.5f, 0.22f), PZ.DarkMetal);
                Prim(PrimitiveType.Cube, new Vector3(x - side * 0.02f, 1.52f, -14.95f), new Vector3(0.04f, 0.12f, 0.12f), Mats.Glow("doorBtn", new Color(1f, 0.1f, 0.1f), 120f, null));
                Prim(PrimitiveType.Cube, new Vector3(x - side * 0.02f, 1.28f, -14.95f), new Vector3(0.04f, 0.12f, 0.12f), Mats.Glow("lightBtn", new Color(0.9f, 0.9f, 0.9f), 80f, null));
            }
            // On the office's north wall at z = -11 (inner face -11.125), facing -z into the room.
            Poster(new Vector3(0, 2.1f, -11.125f), Vector3.back, .9f, 1.35f, PZ.Celebrate);
            // Four drawings above the desk on the south wall, indices 30..33.
            for (int i = 0; i < 4; i++)
                Poster(new Vector3(-1.2f + i * 0.6f, 2.5f, -17.875f), Vector3.forward, .42f, .42f, PZ.Drawing(30 + i));
            CeilingLamp(new Vector3(0, H, -14.5f), new Color(1f, 0.92f, 0.8f), 18, 8, 0.2f, 0.01f);
            ScrapAt(new Vector3(0, 0, -15f), 1.5f);
        }

        /// <summary>
        /// Supply closet shelves, bucket and mop, lamp, FireDoor and one scrap spot.
        /// </summary>
        void Closet()
        {
            // Three shelves at heights 0.6, 1.3 and 2.0 against the south wall.
            for (int i = 0; i < 3; i++)
                kit.BoxMinMax(new Vector3(-7.5f, 0.6f + i * 0.7f, -9.85f), new Vector3(-6.3f, 0.64f + i * 0.7f, -9.2f), PZ.Metal, false);
            // Bucket and mop
            kit.Cylinder(new Vector3(-9.2f, 0, -6.6f), 0.25f, 0.4f, Mats.Color("bucket", new Color(0.9f, 0.75f, 0.1f), 0.3f), false, 14);
            Prim(PrimitiveType.Cylinder, new Vector3(-9.1f, 0.9f, -6.6f), new Vector3(0.03f, 0.75f, 0.03f), PZ.Wood, new Vector3(0, 0, 12));
            // A dim lamp with the highest dead chance of any lamp in the layout.
            CeilingLamp(new Vector3(-8f, H, -8f), new Color(1f, 0.95f, 0.8f), 8, 6, 0.6f, 0.1f);
            // On the closet's x = -10 wall, facing +x into the closet.
            FireDoor = Door(new Vector3(-9.875f, 0, -8f), Vector3.right, "fireexit", "FIRE EXIT", "", false);
            ScrapAt(new Vector3(-8f, 0, -8.5f), 1f);
        }

        /// <summary>
        /// Stalls, sinks and mirrors in both restrooms, door signs in the corridor, three lamps and
        /// two scrap spots.
        /// </summary>
        void Restrooms()
        {
            var porcelain = PZ.White;
            // z0 = 17 is the men's room (z 17..22) and z0 = 12 the women's room (12..17). Both
            // rooms get the same fittings.
            foreach (float z0 in new float[] { 17f, 12f })
            {
                for (int i = 0; i < 3; i++)
                {
                    // Stalls at z0 + 0.9, + 2.3 and + 3.7; for the men's room that is 17.9, 19.3
                    // and 20.7.
                    float z = z0 + 0.9f + i * 1.4f;
                    // stall divider, toilet bowl and tank
                    kit.BoxMinMax(new Vector3(17.6f, 0.15f, z + 0.65f), new Vector3(20f, 2.1f, z + 0.7f), PZ.Metal, false);
                    // Bowl and tank at the east end of each stall, near the x = 20 wall.
                    kit.Cylinder(new Vector3(19.4f, 0, z), 0.22f, 0.42f, porcelain, false, 14);
                    kit.BoxMinMax(new Vector3(19.65f, 0.4f, z - 0.25f), new Vector3(19.85f, 0.9f, z + 0.25f), porcelain, false);
                }
                // Sink counter and mirror
                kit.BoxMinMax(new Vector3(13.6f, 0.8f, z0 + 0.15f), new Vector3(16.4f, 0.9f, z0 + 0.65f), porcelain, true);
                // The mirror is a quad on the room's south wall at z0 + 0.125, facing +z.
                Poster(new Vector3(15f, 1.65f, z0 + 0.125f), Vector3.forward, 2.4f, .8f, Mats.Color("mirror", new Color(0.6f, 0.65f, 0.7f), 0.95f, 1f));
            }
            // x = 12.875 is the corridor face of the x = 13 wall. The sign's z of 19.7 sits over
            // the men's door (19..20.4).
            Poster(new Vector3(12.875f, 2.5f, 19.7f), Vector3.left, .7f, .3f, PZ.Sign("men", "MEN", "", new Color32(30, 60, 140, 255), new Color32(240, 240, 240, 255), false));
            // z = 14.7 sits over the women's door (14..15.4).
            Poster(new Vector3(12.875f, 2.5f, 14.7f), Vector3.left, .7f, .3f, PZ.Sign("women", "WOMEN", "", new Color32(150, 40, 90, 255), new Color32(240, 240, 240, 255), false));
            CeilingLamp(new Vector3(11.5f, H, 17f), new Color(0.85f, 0.95f, 1f), 12, 7, 0.4f, 0.05f);
            CeilingLamp(new Vector3(16.5f, H, 19.5f), new Color(0.85f, 0.95f, 1f), 14, 7, 0.2f, 0.02f);
            CeilingLamp(new Vector3(16.5f, H, 14.5f), new Color(0.85f, 0.95f, 1f), 14, 7, 0.6f, 0.06f);
            ScrapAt(new Vector3(15f, 0, 20f), 1f);
            ScrapAt(new Vector3(15f, 0, 15f), 1f);
        }

        /// <summary>
        /// Lobby prize counter, arcade cabinets, balloons, posters, lamp and two scrap spots.
        /// </summary>
        void Lobby()
        {
            // Prize counter
            kit.BoxMinMax(new Vector3(12f, 0, 10.7f), new Vector3(17.5f, 1.05f, 11.5f), PZ.Wood, true);
            kit.BoxMinMax(new Vector3(11.9f, 1.05f, 10.6f), new Vector3(17.6f, 1.1f, 11.6f), PZ.Red, true);
            Poster(new Vector3(15f, 2.6f, 11.875f), Vector3.back, 4.2f, .9f, PZ.Sign("prizecorner", "PRIZE CORNER", "", new Color32(30, 15, 60, 255), new Color32(250, 210, 60, 255), true));

            // Arcade cabinets
            for (int i = 0; i < 3; i++)
            {
                // Cabinets at x 12.6, 14.0 and 15.4.
                float x = 12.6f + i * 1.4f;
                // Each cabinet stands against the lobby's south wall, z 4.2..5.
                kit.BoxMinMax(new Vector3(x - 0.4f, 0, 4.2f), new Vector3(x + 0.4f, 1.85f, 5f), PZ.Black, true);
                Poster(new Vector3(x, 1.35f, 5f), Vector3.forward, .55f, .42f, PZ.ScreenGlow);
                var marquee = i == 0 ? new Color(1f, 0.3f, 0.3f) : i == 1 ? new Color(0.3f, 0.5f, 1f) : new Color(1f, 0.8f, 0.2f);
                Poster(new Vector3(x, 1.72f, 5f), Vector3.forward, .7f, .18f, Mats.Glow("marquee" + i, marquee, 140f, null));
            }

            // Balloons
            var bal = new[] { Mats.Color("balR", new Color(0.85f, 0.1f, 0.15f), 0.8f), Mats.Color("balB", new Color(0.15f, 0.3f, 0.9f), 0.8f), Mats.Color("balY", new Color(0.95f, 0.85f, 0.2f), 0.8f) };
            // Five balloons, each with a string.
            for (int i = 0; i < 5; i++)
            {
                // The balloons hang near the east end of the counter. Heights cycle through 2.2,
                // 2.45 and 2.7, and x alternates between 17.9 and 18.2.
                var bp = new Vector3(17.9f + (i % 2) * 0.3f, 2.2f + (i % 3) * 0.25f, 10.9f + i * 0.12f);
                Prim(PrimitiveType.Sphere, bp, new Vector3(0.32f, 0.38f, 0.32f), bal[i % 3]);
                Prim(PrimitiveType.Cylinder, bp - Vector3.up * 0.7f, new Vector3(0.005f, 0.55f, 0.005f), PZ.White);
            }

            // The two posters on the lobby's east wall sit at z 5 and 11.
            Poster(new Vector3(19.875f, 1.9f, 5f), Vector3.left, .9f, 1.35f, PZ.Celebrate);
            Poster(new Vector3(19.875f, 1.9f, 11f), Vector3.left, .9f, 1.35f, PZ.Celebrate);
            CeilingLamp(new Vector3(15f, H, 8f), new Color(1f, 0.85f, 0.65f), 24, 10, 0.15f, 0.01f);
            ScrapAt(new Vector3(14f, 0, 8f), 2f);
            ScrapAt(new Vector3(18f, 0, 6f), 1f);
        }

        /// <summary>
        /// Kitchen counters, stove, fridge, island with hanging pots, pizza boxes, lamp, the
        /// YellowBear spawn and three scrap spots.
        /// </summary>
        void Kitchen()
        {
            var steel = PZ.Metal;
            // Counters and stove
            kit.BoxMinMax(new Vector3(11f, 0, 3.1f), new Vector3(19.8f, 0.95f, 3.85f), steel, true);
            // The south counter ends at x 17, where the stove begins at 17.2.
            kit.BoxMinMax(new Vector3(11f, 0, -7.85f), new Vector3(17f, 0.95f, -7.1f), steel, true);
            // The stove top is at 0.95, level with the counters.
            kit.BoxMinMax(new Vector3(17.2f, 0, -7.85f), new Vector3(19f, 0.95f, -7f), PZ.Black, true);
            // Glowing burner material for the stove top.
            var burner = Mats.Glow("burner", new Color(1f, 0.25f, 0.05f), 60f, null);
            // Four burners at x 17.6 and 18.5, z -7.65 and -7.25.
            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 2; j++)
                    kit.Cylinder(new Vector3(17.6f + i * 0.9f, 0.95f, -7.65f + j * 0.4f), 0.13f, 0.01f, burner, false, 10);
            // Fridge
            kit.BoxMinMax(new Vector3(10.3f, 0, -7.85f), new Vector3(11f, 2.1f, -6.9f), PZ.White, true);
            // Island with hanging pots
            kit.BoxMinMax(new Vector3(13.6f, 0, -2.6f), new Vector3(16.4f, 0.95f, -1f), steel, true);
            // Five pots spaced 0.6 apart, from x 13.9 to 16.3, above the island.
            for (int i = 0; i < 5; i++)
            {
                // Each pot hangs at 2.4.
                kit.Cylinder(new Vector3(13.9f + i * 0.6f, 2.4f, -1.8f), 0.16f, 0.18f, PZ.DarkMetal, false, 10);
                // The hanger runs from 2.58 up 1.02 to 3.6 = H, so each pot hangs from the
                // ceiling.
                kit.Cylinder(new Vector3(13.9f + i * 0.6f, 2.58f, -1.8f), 0.01f, 1.02f, PZ.DarkMetal, false, 4);
            }
            // Stack of pizza boxes
            for (int i = 0; i < 4; i++)
                kit.BoxMinMax(new Vector3(11.4f, 0.95f + i * 0.06f, 3.2f), new Vector3(11.9f, 1f + i * 0.06f, 3.7f), Mats.Color("pizzabox", new Color(0.75f, 0.6f, 0.4f), 0.3f), false);
            // The kitchen lamp hangs over the island.
            CeilingLamp(new Vector3(15f, H, -2f), new Color(1f, 0.9f, 0.75f), 9, 7, 0.6f, 0.03f);
            // Near the east wall at x 19.25. A local yaw of 270 faces -x, into the kitchen.
            AddSpawn(CharacterId.YellowBear, new Vector3(19.25f, 0, -3.5f), 270, false);
            ScrapAt(new Vector3(12f, 0, -3f), 1.5f);
            ScrapAt(new Vector3(17f, 0, 1.5f), 1.5f);
            ScrapAt(new Vector3(12f, 0, 1f), 1f);
        }

        /// <summary>
        /// Lot, sidewalk, signage, street lamps, cars, fence with boundary colliders, trees, grass,
        /// stars and moon.
        /// </summary>
        void Exterior()
        {
            // Parking lot and sidewalk
            var asphalt = PZ.Asphalt;
            // The asphalt top at -0.02 sits just below the building floors. It spans x -60..115
            // and z -75..85, past the fence on every side.
            kit.BoxMinMax(new Vector3(-60f, -1.5f, -75f), new Vector3(115f, -0.02f, 85f), asphalt, true);
            // Sidewalk along the front wall at x 20.1..23, with its top at 0.06.
            kit.BoxMinMax(new Vector3(20.1f, -0.02f, -9f), new Vector3(23f, 0.06f, 25f), PZ.Concrete, true);
            var paint = Mats.Color("paintYellow", new Color(0.85f, 0.7f, 0.1f), 0.3f);
            // Parking stripes from z -6 to 24 in steps of 3, giving eleven per row, in two rows.
            for (float z = -6f; z <= 24f; z += 3f)
            {
                kit.BoxMinMax(new Vector3(26f, -0.02f, z), new Vector3(31f, 0, z + 0.12f), paint, false);
                kit.BoxMinMax(new Vector3(35f, -0.02f, z), new Vector3(40f, 0, z + 0.12f), paint, false);
            }

            // Sign board with the neon over the entrance
            kit.BoxMinMax(new Vector3(19.9f, H, 3f), new Vector3(20.3f, 5.8f, 13f), PZ.Brick, true);
            // Faces +x, toward the lot.
            Poster(new Vector3(20.3f, 4.7f, 8f), Vector3.right, 9.4f, 2.2f, PZ.Neon);
            // The neon light's output scales with the NightBrightness setting.
            LightKit.Point(Root, new Vector3(23f, 4.5f, 8f), new Color(1f, 0.35f, 0.75f), 45f * Plugin.NightBrightness.Value, 14f, false);

            // Striped awning
            var awning = Mats.Tex("awning", Tex.Get("awning", 64, 64, (px, w, h) =>
            {
                // Stripes 16 pixels wide alternate red and off-white across the 64-pixel width,
                // four stripes in all.
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        px[y * w + x] = (x / 16) % 2 == 0 ? new Color32(180, 20, 20, 255) : new Color32(230, 225, 215, 255);
            }, false), Color.white, 0.3f, 0f);
            // The awning material's tiling is registered on the kit before the awning box is
            // queued.
            kit.SetUV(awning, 1.2f, 1.2f);
            // Tilted -12 degrees about z over the entrance.
            kit.Box(new Vector3(20.9f, 2.75f, 8f), new Vector3(1.8f, 0.08f, 4.6f), awning, false, Quaternion.Euler(0, 0, -12));
            CeilingLamp(new Vector3(21.2f, 2.6f, 8f), new Color(1f, 0.8f, 0.6f), 12f * Plugin.NightBrightness.Value, 8, 0.3f, 0.02f);

            // Dark front windows
            var glass = Mats.Color("glassDark", new Color(0.05f, 0.07f, 0.09f), 0.95f, 0.2f);
            // Glass panes 0.005 outside the wall's core face at 20.125, flanking the 6.9..9.1
            // door.
            kit.BoxMinMax(new Vector3(20.13f, 0.4f, 4.5f), new Vector3(20.16f, 2.3f, 6.6f), glass, false);
            // The second pane mirrors the first on the other side of the door.
            kit.BoxMinMax(new Vector3(20.13f, 0.4f, 9.4f), new Vector3(20.16f, 2.3f, 11.5f), glass, false);

            // Sodium street lamps
            var lamps = new[] { new Vector2(27, -4), new Vector2(27, 15), new Vector2(40, -15), new Vector2(40, 30), new Vector2(24, 30), new Vector2(8, -24), new Vector2(-24, 6) };
            // Seven lamps. Each gets a pole, an arm, a glowing head and a downward spot light.
            for (int i = 0; i < lamps.Length; i++)
            {
                var lp = new Vector3(lamps[i].x, 0, lamps[i].y);
                kit.Cylinder(lp, 0.11f, 6.2f, PZ.DarkMetal, true, 8);
                kit.BoxMinMax(lp + new Vector3(-0.08f, 6f, -0.08f), lp + new Vector3(1.2f, 6.12f, 0.08f), PZ.DarkMetal, false);
                var head = Prim(PrimitiveType.Cube, lp + new Vector3(1.2f, 5.98f, 0), new Vector3(0.6f, 0.15f, 0.35f), Mats.Glow("sodium", new Color(1f, 0.6f, 0.25f), 700f, null));
                // The spot aims straight down (90 degrees about x) from 5.85 up. The last argument
                // is true only for the first two lamps.
                var l = LightKit.Spot(Root, lp + new Vector3(1.2f, 5.85f, 0), new Vector3(90, 0, 0), new Color(1f, 0.65f, 0.35f), 900f * Plugin.NightBrightness.Value, 20f, 110f, i < 2);
                // Lamps 2 and 5, at (40, -15) and (8, -24), get a flicker.
                if (i == 2 || i == 5)
                {
                    var fl = l.gameObject.AddComponent<Flicker>();
                    fl.strength = 0.6f; fl.deadChance = 0.04f;
                    // The head switches between a sodium glow material and PZ.BulbOff.
                    fl.Setup(head, Mats.Glow("sodium", new Color(1f, 0.6f, 0.25f), 700f, null), PZ.BulbOff);
                }
            }

            // Parked cars and a dumpster
            Car(new Vector3(28.5f, 0, 1.5f), Mats.Color("car1", new Color(0.45f, 0.08f, 0.06f), 0.6f, 0.4f));
            // Three parked cars in the lot.
            Car(new Vector3(37.5f, 0, -9.5f), Mats.Color("car2", new Color(0.12f, 0.2f, 0.35f), 0.6f, 0.4f));
            Car(new Vector3(28.5f, 0, 22.5f), Mats.Color("car3", new Color(0.55f, 0.5f, 0.38f), 0.6f, 0.4f));
            // Dumpster on the lot beside the building.
            kit.BoxMinMax(new Vector3(20.4f, 0, -6.4f), new Vector3(22.2f, 1.4f, -3.6f), Mats.Color("dumpster", new Color(0.1f, 0.3f, 0.15f), 0.3f, 0.5f), true);

            // Fence around the lot, with invisible walls just outside it
            float fx0 = -45f, fx1 = 105f, fz0 = -58f, fz1 = 68f;
            // Four fence runs walk the rectangle's corners in order.
            Fence(fx0, fz0, fx1, fz0);
            Fence(fx1, fz0, fx1, fz1);
            Fence(fx1, fz1, fx0, fz1);
            Fence(fx0, fz1, fx0, fz0);
            // Each collider sits 0.3 outside its fence line. It is 10 tall, centred at y 4, and 2
            // longer than the side, so the corners overlap. The south wall is 152 × 10 × 0.4,
            // centred at x 30.
            InvisibleWall(new Vector3((fx0 + fx1) / 2, 4f, fz0 - 0.3f), new Vector3(fx1 - fx0 + 2f, 10f, 0.4f));
            InvisibleWall(new Vector3((fx0 + fx1) / 2, 4f, fz1 + 0.3f), new Vector3(fx1 - fx0 + 2f, 10f, 0.4f));
            InvisibleWall(new Vector3(fx0 - 0.3f, 4f, (fz0 + fz1) / 2), new Vector3(0.4f, 10f, fz1 - fz0 + 2f));
            InvisibleWall(new Vector3(fx1 + 0.3f, 4f, (fz0 + fz1) / 2), new Vector3(0.4f, 10f, fz1 - fz0 + 2f));

            // Ring of pine trees beyond the fence
            var trunk = Mats.Color("trunk", new Color(0.12f, 0.08f, 0.05f), 0.3f);
            var pine = Mats.Color("pine", new Color(0.04f, 0.09f, 0.05f), 0.05f);
            var rnd = new System.Random(77);
            // Seventy trees on a noisy ellipse around (30, 5), with x radii 95..120 and z radii
            // 75..95.
            for (int i = 0; i < 70; i++)
            {
                // The angle steps evenly, 1/70 of a turn per tree.
                float ang = i / 70f * Mathf.PI * 2f;
                // The x and z radii are drawn separately, which gives the ellipse its noise.
                float rx = 95f + (float)rnd.NextDouble() * 25f;
                float rz = 75f + (float)rnd.NextDouble() * 20f;
                var tp = new Vector3(30f + Mathf.Cos(ang) * rx, 0, 5f + Mathf.Sin(ang) * rz);
                // Heights run 9..16. The trunk is 0.4 of the height, and four tiers start at 0.3
                // of the height, stepping 0.17 each, with second arguments 3.6, 2.7, 1.8 and 0.9.
                float th = 9f + (float)rnd.NextDouble() * 7f;
                kit.Cylinder(tp, 0.35f, th * 0.4f, trunk, false, 6);
                for (int j = 0; j < 4; j++)
                    kit.Cylinder(tp + Vector3.up * (th * 0.3f + j * th * 0.17f), (4 - j) * 0.9f, th * 0.17f, pine, false, 7);
            }
            // The grass sits below the asphalt (top -0.05 against -0.02), so it shows only beyond
            // the lot.
            kit.BoxMinMax(new Vector3(-160f, -1.6f, -150f), new Vector3(220f, -0.05f, 160f), PZ.Grass, false);

            // Stars and moon
            var star = PZ.StarGlow;
            // Star positions come from UnityEngine.Random and differ between builds. Sizes come
            // from the seeded rnd, after the tree draws.
            for (int i = 0; i < 220; i++)
            {
                // A random direction on the unit sphere.
                var dir = UnityEngine.Random.onUnitSphere;
                // Folding y to |y| × 0.9 + 0.1 keeps each star above the horizon before
                // normalising.
                dir.y = Mathf.Abs(dir.y) * 0.9f + 0.1f;
                dir.Normalize();
                // Stars sit 280 from (20, 0, 5).
                var sp = new Vector3(20, 0, 5) + dir * 280f;
                // Sizes range from 0.4 to 1.0.
                float size = 0.4f + (float)rnd.NextDouble() * 0.6f;
                kit.Box(sp, Vector3.one * size, star, false, UnityEngine.Random.rotation);
            }
            // The moon is a 16-unit sphere with its shadow turned off.
            Prim(PrimitiveType.Sphere, new Vector3(-150, 150, 170), Vector3.one * 16f, PZ.Moon).shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>
        /// Car at a floor point: a solid body, non-solid glass and four wheel blocks.
        /// </summary>
        void Car(Vector3 at, Material body)
        {
            // The body spans 1.8 × 0.8 × 4.2, raised 0.3 off the ground.
            kit.BoxMinMax(at + new Vector3(-0.9f, 0.3f, -2.1f), at + new Vector3(0.9f, 1.1f, 2.1f), body, true);
            kit.BoxMinMax(at + new Vector3(-0.8f, 1.1f, -1f), at + new Vector3(0.8f, 1.65f, 1.1f), Mats.Color("carGlass", new Color(0.05f, 0.06f, 0.08f), 0.9f, 0.3f), false);
            // Wheels sit at the four corners of the body.
            foreach (var wheel in new[] { new Vector3(-0.85f, 0, -1.4f), new Vector3(0.85f, 0, -1.4f), new Vector3(-0.85f, 0, 1.4f), new Vector3(0.85f, 0, 1.4f) })
                kit.BoxMinMax(at + wheel + new Vector3(-0.15f, 0, -0.35f), at + wheel + new Vector3(0.15f, 0.7f, 0.35f), PZ.Black, false);
        }

        /// <summary>
        /// Fence run from (x0, z0) to (x1, z1): posts, three rails and a chain-link panel.
        /// </summary>
        void Fence(float x0, float z0, float x1, float z1)
        {
            // Fence material requested on each call.
            var metal = Mats.Color("fence", new Color(0.25f, 0.26f, 0.27f), 0.4f, 0.8f);
            var a = new Vector3(x0, 0, z0);
            var b = new Vector3(x1, 0, z1);
            float len = Vector3.Distance(a, b);
            // Posts are spaced at most 4 apart. The 150-long south side gets ceil(37.5) = 38 gaps,
            // which means 39 posts about 3.95 apart.
            int posts = Mathf.CeilToInt(len / 4f);
            // The loop runs to i = posts inclusive, so there is a post at each end.
            for (int i = 0; i <= posts; i++)
                kit.Cylinder(Vector3.Lerp(a, b, (float)i / posts), 0.05f, 2.6f, metal, false, 6);
            // LookRotation aligns local z with the run, so the Box's z size of len spans it.
            var rot = Quaternion.LookRotation((b - a).normalized);
            var mid = (a + b) * 0.5f;
            foreach (float y in new[] { 0.2f, 1.3f, 2.5f })
                kit.Box(mid + Vector3.up * y, new Vector3(0.04f, 0.04f, len), metal, false, rot);
            // A pixel is light where (x + y) % 16 < 2 or (x - y) % 16 < 2: two-pixel diagonal
            // lines every 16 pixels in both directions.
            var mesh = Mats.Tex("chainlink", Tex.Get("chainlink", 64, 64, (px, w, h) =>
            {
                // Each pixel is tested against both diagonal patterns.
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        px[y * w + x] = (x + y) % 16 < 2 || (x - y + 64) % 16 < 2 ? new Color32(90, 92, 95, 255) : new Color32(14, 16, 14, 255);
            }, false), Color.white, 0.3f, 0.6f);
            // The chain-link material's tiling is registered before the panel box is queued.
            kit.SetUV(mesh, 1f, 1f);
            // The panel is 2.3 tall, centred at 1.35, covering about 0.2..2.5 between the lowest
            // and highest rails.
            kit.Box(mid + Vector3.up * 1.35f, new Vector3(0.02f, 2.3f, len), mesh, false, rot);
        }

        /// <summary>
        /// Collider-only object at a Root-local centre, with no renderer.
        /// </summary>
        void InvisibleWall(Vector3 center, Vector3 size)
        {
            // On RoomLayer, so floor raycasts and both NavMesh bakes see it.
            var go = new GameObject("Boundary") { layer = RoomLayer };
            go.transform.SetParent(Root, false);
            go.transform.localPosition = center;
            // An axis-aligned box, since the rotation is left at identity.
            go.AddComponent<BoxCollider>().size = size;
        }

        /// <summary>
        /// Records a spawn in world space. yawLocal is relative to Root, so for example 180 with
        /// Root turned 90 gives a world yaw of 270.
        /// </summary>
        void AddSpawn(CharacterId who, Vector3 local, float yawLocal, bool stage)
        {
            var w = W(local);
            // Root's world yaw is added, so the stored yaw is in world degrees.
            Spawns.Add(new SpawnSpot { who = who, pos = w, yaw = yawLocal + Root.eulerAngles.y });
            // Only stage spawns are added to stageSpots.
            if (stage) stageSpots.Add(w);
        }

        /// <summary>
        /// Queues a scrap spot for ScrapSpawns.
        /// </summary>
        void ScrapAt(Vector3 local, float range)
        {
            // Stored Root-local, 0.3 above the given point.
            scrap.Add((local + Vector3.up * 0.3f, range));
        }

        /// <summary>
        /// Places count spots across a room, alternating between near the south and near the north
        /// edge.
        /// </summary>
        void RoomScrap(Room r, int count)
        {
            // For the dining room with count 4, x lerps over -8.5..8.5 at 0.125, 0.375, 0.625 and
            // 0.875, giving -6.375, -2.125, 2.125 and 6.375. z alternates between t 0.1 and 0.9
            // over -1..15, giving 0.6 and 13.4.
            for (int i = 0; i < count; i++)
                ScrapAt(new Vector3(Mathf.Lerp(r.x0 + 1.5f, r.x1 - 1.5f, (i + 0.5f) / count), 0,
                                    Mathf.Lerp(r.z0 + 1f, r.z1 - 1f, (i % 2) * 0.8f + 0.1f)), 1.5f);
        }

        /// <summary>One scrap spawn per item group at every scrap spot, so any item can appear.</summary>
        void ScrapSpawns()
        {
            // ItemGroup instances are collected from every item, each kept once by reference.
            var groups = new List<ItemGroup>();
            // If the item list cannot be read, the catch leaves groups empty and each spot gets a
            // single spawn with no item group.
            try
            {
                foreach (var item in StartOfRound.Instance.allItemsList.itemsList)
                {
                    // Null items and items without position types are skipped.
                    if (item == null || item.spawnPositionTypes == null) continue;
                    foreach (var g in item.spawnPositionTypes)
                        if (g != null && !groups.Contains(g)) groups.Add(g);
                }
            }
            catch { }

            // The parent is added with local coordinates, so the Root-local scrap positions carry
            // over.
            var parent = new GameObject("ScrapSpawns").transform;
            parent.SetParent(Root, false);
            int n = 0;
            foreach (var s in scrap)
            {
                // Each spot gets one spawn per group, all at the same position, or one spawn when
                // there are no groups.
                int k = Mathf.Max(1, groups.Count);
                for (int j = 0; j < k; j++)
                {
                    var go = new GameObject("FazbearScrap");
                    go.transform.SetParent(parent, false);
                    go.transform.localPosition = s.local;
                    var spawn = go.AddComponent<RandomScrapSpawn>();
                    spawn.itemSpawnRange = s.range;
                    // The group index is (n + j) % count. With three groups, spot 0 takes groups
                    // 0, 1, 2 and spot 1 takes 1, 2, 0, so every group appears once at every spot.
                    spawn.spawnableItems = groups.Count > 0 ? groups[(n + j) % groups.Count] : null;
                }
                n++;
            }
        }

        /// <summary>
        /// Parent of the map geometry. Created only by TryBuildMap and used by MapW for its scale
        /// and offset.
        /// </summary>
        public Transform MapRoot;
        /// <summary>
        /// True once the map has loaded. Build resets it if the map import then throws.
        /// </summary>
        public bool FromMap { get; private set; }
        SourceMap map;

        /// <summary>Poster key per poster index on the map.</summary>
        static readonly Dictionary<int, string> posterLayout = new Dictionary<int, string> {
            [5] = "bonnieposter", [6] = "freddyposter", [7] = "chicaposter", [8] = "foxyposter",
            [11] = "freddyposter", [12] = "chicaposter", [14] = "chicaposter2", [15] = "chicaposter2",
            [16] = "bonnieposter", [17] = "freddyposter", [18] = "chicaposter", [20] = "chicaposter2",
            [21] = "chicaposter2", [23] = "bonnieposter", [24] = "freddyposter", [25] = "chicaposter"
        };
        /// <summary>
        /// Static, so it persists across builders. HangPosters clears it and then fills it with the
        /// 1-based index, quad transform and art key of every poster it hangs.
        /// </summary>
        public static readonly List<(int id, Transform t, string key)> HungPosters = new List<(int, Transform, string)>();

        /// <summary>Map poster material → image under materials/lethalfazbear/posters (no extension).</summary>
        static readonly Dictionary<string, string> posterArt = new Dictionary<string, string> {
            ["FNAF2/BONNIE2POSTER"] = "bonnieposter",
            ["FNAF2/CELEBRATEPOSTER2"]="celebrateposter2",
            ["FNAF2/CHICAPOSTER3"]="chicaposter",
            ["FNAF2/CHICAPOSTER2"]="chicaposter2",
            ["FNAF2/MANGLEPOSTER"]="foxyposter",
            ["FNAF2/FREDDYPOSTER"]="freddyposter",
            ["FNAF2/FREDDYPOSTER2"]="freddyposter2",
            ["FNAF2/RULES1"]="rules1",
            ["FNAF2/POSTER1"]="freddyposter2",
            ["FNAF2/CHARACTERPOSTER"]="chicaposter2",
        };
        /// <summary>
        /// Caches each loaded poster image by key, including null for failed loads, so each file is
        /// read once per builder.
        /// </summary>
        readonly Dictionary<string, Texture2D> posterTex = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Returns the part of posterArt whose image loads. It is handed to the map as PosterSwap
        /// before map.Build runs.
        /// </summary>
        Dictionary<string, string> PosterArt()
        {
            var sub = new Dictionary<string, string>();
            foreach (var kv in posterArt)
            {
                // Shares the posterTex cache with PosterTexture.
                if (!posterTex.TryGetValue(kv.Value, out var t)) {
                    var png = SourceFS.Read("materials/lethalfazbear/posters/" + kv.Value + ".png");
                    t = null;
                    if (png != null) {
                        // The 2 × 2 texture is a placeholder. LoadImage resizes it to the PNG's
                        // size and fills its mipmaps.
                        t = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "poster " + kv.Value, wrapMode = TextureWrapMode.Clamp, anisoLevel = 4 };
                        if (!t.LoadImage(png)) t = null;
                    }
                    // Null results are cached too, so a missing file is not read again.
                    posterTex[kv.Value] = t;
                }
                // Only loaded entries are returned, so the map keeps its own material wherever no
                // image exists.
                if (t != null) sub[kv.Key] = kv.Value;
            }
            return sub;
        }

        /// <summary>
        /// Loads and caches the poster image for a key. Returns null if the file is missing or
        /// fails to decode.
        /// </summary>
        Texture2D PosterTexture(string key)
        {
            // A cached null also returns here, without reading the file again.
            if (posterTex.TryGetValue(key, out var cached)) return cached;
            var png = SourceFS.Read("materials/lethalfazbear/posters/" + key + ".png");
            Texture2D t = null;
            // A failed decode is treated the same as a missing file.
            if (png != null) { t = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "poster " + key, wrapMode = TextureWrapMode.Clamp, anisoLevel = 4 }; if (!t.LoadImage(png)) t = null; }
            // Stores the result, null or not, under the key.
            posterTex[key] = t;
            return t;
        }

        /// <summary>Poster index → key: the layout plus overrides from the PosterOverrides setting (id=key, comma separated).</summary>
        static Dictionary<int, string> PosterOverrides()
        {
            // The result starts as a copy of the built-in layout, so later overrides only replace
            // individual indices.
            var d = new Dictionary<int, string>(posterLayout);
            // A null setting is treated as empty, and splitting on commas then gives one empty
            // token, which is ignored.
            foreach (var tok in (Plugin.PosterOverrides.Value ?? "").Split(','))
            {
                var kv = tok.Split('=');
                // "#12 = Rules1.png" becomes index 12 and key "rules1". Tokens without exactly one
                // '=' or with a non-numeric index are skipped.
                if (kv.Length == 2 && int.TryParse(kv[0].Trim().TrimStart('#'), out var id))
                    d[id] = kv[1].Trim().ToLowerInvariant().Replace(".png", "");
            }
            return d;
        }

        /// <summary>
        /// Places one textured quad per map poster under MapRoot. It runs after map.Build.
        /// </summary>
        void HangPosters()
        {
            var root = new GameObject("Posters").transform;
            root.SetParent(MapRoot, false);
            // Cleared per call, so the list reflects only this map.
            HungPosters.Clear();
            var overrides = PosterOverrides();
            // n is 1-based and follows map.Posters order, which is the numbering the layout and
            // overrides use.
            int n = 0;
            foreach (var p in map.Posters)
            {
                // Incremented before any skip, so a poster without an image still uses up its
                // number.
                n++;
                var ps = p;
                // An override applies only if its image loads. Otherwise the map's own key stays.
                if (overrides.TryGetValue(n, out var ov) && PosterTexture(ov) != null) ps.key = ov;
                var t = PosterTexture(ps.key);
                // Posters with no loadable image are skipped and are not added to HungPosters.
                if (t == null) continue;  // no image for this poster
                float aspect = (float)t.width / t.height;
                // Fit the image's aspect into the map's poster area.
                float fit = Mathf.Min(1f, ps.width / Mathf.Max(1, ps.height * aspect));
                // fit shrinks the image until its width fits. For a 40 × 60 area and a square
                // image, fit = min(1, 40 / 60) gives 40 × 40; for an image with aspect 0.5, fit =
                // 1 gives 30 × 60. Max(1, …) keeps the divisor from reaching zero.
                float h = ps.height * fit;
                float width = h * aspect;
                var q = GameObject.CreatePrimitive(PrimitiveType.Quad);
                // The quad's collider is removed, leaving it visual only.
                UnityEngine.Object.Destroy(q.GetComponent<Collider>());
                q.name = $"Poster #{n} {ps.key}";
                // Recorded before placement, with the key actually used.
                HungPosters.Add((n, q.transform, ps.key));
                q.layer = RoomLayer;
                q.transform.SetParent(root, false);
                // Map directions are converted to Unity axes before use.
                var nr = SourceMap.ConvDir(ps.normal).normalized;
                // The quad sits 0.6 map units out from the wall, along the poster's normal.
                q.transform.localPosition = SourceMap.Conv(ps.center + ps.normal * 0.6f);
                // Unity's Quad faces -Z, so aiming forward at -normal shows the image outward,
                // with the map's up vector as the quad's up.
                q.transform.localRotation = Quaternion.LookRotation(-nr, SourceMap.ConvDir(ps.up).normalized);
                // The size is in inches times SourceMap.Inch, in MapRoot's local units. MapRoot's
                // Scale then applies on top.
                q.transform.localScale = new Vector3(width * SourceMap.Inch, h * SourceMap.Inch, 1f);
                var r = q.GetComponent<MeshRenderer>();
                r.sharedMaterial = Mats.Tex("poster " + ps.key, t, Color.white, smoothness: 0.25f);
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            Plugin.Log.LogInfo($"Fazbear: hung {map.Posters.Count} posters");
        }

        /// <summary>BSP position to world, at whatever scale the map builds at.</summary>
        internal Vector3 MapW(Vector3 src) => MapRoot.TransformPoint(SourceMap.Conv(src));

        /// <summary>A map point dropped onto whatever a downward ray meets there.</summary>
        public Vector3 LotSpot(Vector3 src)
        {
            // Converts the map point to world space, including MapRoot's scale and offset.
            var w = MapW(src);
            // Casts from 30 above, 60 down, on every layer and ignoring triggers, so the spot
            // lands on the first collider within 30 of the map point. With no hit it keeps the
            // map's height.
            if (Physics.Raycast(w + Vector3.up * 30f, Vector3.down, out var hit, 60f,
                    -1, QueryTriggerInteraction.Ignore))
                w.y = hit.point.y;
            return w;
        }

        /// <summary>
        /// Converts a map point to Root-local, for code that places objects under Root.
        /// </summary>
        Vector3 MapLocal(Vector3 src) => Root.InverseTransformPoint(MapW(src));

        /// <summary>
        /// Removes everything a failed import may have left under root.
        /// </summary>
        static void ClearRoot(Transform root)
        {
            // Iterates backwards over the children. Destroy only marks them, and they are removed
            // at the end of the frame.
            for (int i = root.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(root.GetChild(i).gameObject);
            // Also removes any NavMesh surfaces added to root itself.
            foreach (var s in root.GetComponents<Unity.AI.Navigation.NavMeshSurface>()) UnityEngine.Object.Destroy(s);
        }

        /// <summary>
        /// Static check that the configured map file exists in the mounted file system.
        /// </summary>
        public static bool MapAvailable() { SourceModels.InitFS(); return SourceFS.Exists(Plugin.GmodMapPath.Value); }

        /// <summary>
        /// Returns false before creating anything when the map is not used or not found. Otherwise
        /// it builds the whole map level and returns true. Exceptions are left to Build to handle.
        /// </summary>
        bool TryBuildMap(Transform root)
        {
            SourceModels.InitFS();
            // A client follows the host's map mode: mode 0 means the built-in pizzeria,
            // mode 1 without the map installed warns and falls back.
            var net = Unity.Netcode.NetworkManager.Singleton;
            // With no NetworkManager, the game counts as the host.
            bool host = net == null || net.IsServer;
            // A client follows host mode 0 and uses the box layout.
            if (!host && FazNet.HostMapMode == 0) return false;
            // A client in host mode 1 without the file shows a tip and falls back. Other
            // combinations go on to load the map.
            if (!host && FazNet.HostMapMode == 1 && !SourceFS.Exists(Plugin.GmodMapPath.Value))
            {
                try { HUDManager.Instance.DisplayTip("87-Fazbear", "The host is using the Garry's Mod pizzeria map but you don't have it (subscribe to \"Freddy Fazbear's Pizza Nights\" in Garry's Mod). Walls won't line up for you.", true); } catch { }
                return false;
            }
            // Start time for the import duration logged below.
            float t0 = Time.realtimeSinceStartup;
            // A null result covers a file that is missing or unloadable.
            map = SourceMap.Load(Plugin.GmodMapPath.Value);
            if (map == null) { Plugin.Log.LogInfo($"{Plugin.GmodMapPath.Value} not found in your Garry's Mod content; using the built-in pizzeria."); return false; }
            // Set before any map building, so a later exception leaves it true until Build resets
            // it.
            FromMap = true;

            MapRoot = new GameObject("GMod Map").transform;
            MapRoot.SetParent(root, false);
            // A setting of 5 becomes 3, and 0.2 becomes 0.5.
            Scale = Mathf.Clamp(Plugin.PizzeriaScale.Value, 0.5f, 3f);
            // SetParent with false leaves MapRoot unrotated, so the offset below places the map
            // point LotUnderShip at Root-local (59.5, 0, 5.7) at any scale.
            MapRoot.localScale = Vector3.one * Scale;
            // Place the map so LotUnderShip lands at the lot position.
            MapRoot.localPosition = new Vector3(59.5f, 0f, 5.7f) - SourceMap.Conv(LotUnderShip) * Scale;
            // Must be set before map.Build, which builds the geometry.
            map.PosterSwap = PosterArt();
            // Builds the map's faces and props under MapRoot on RoomLayer. The returned counts are
            // used only in the log line.
            var built = map.Build(MapRoot, RoomLayer);
            // Runs after map.Build and before anything that depends on map.Posters order being
            // numbered.
            HangPosters();
            Plugin.Log.LogInfo($"Imported {Plugin.GmodMapPath.Value}: {built.faces} faces, {built.props} props ({built.missingProps} missing models) in {Time.realtimeSinceStartup - t0:F1} s");

            // Logging only. The scan measures every network prefab that contains a DoorLock.
            if (DevMode.On)
            {
                // Log the BSP material counts and the bounds of door prefabs.
                var sb = new StringBuilder("[dev] BSP face stats:");
                foreach (var kv in map.Stats) sb.Append($"\n   {kv.Value} x {kv.Key}");
                Plugin.Log.LogInfo(sb.ToString());
                try
                {
                    // Bounds are combined in prefab-local positions. The sizes are world-aligned
                    // renderer bounds.
                    foreach (var pf in Unity.Netcode.NetworkManager.Singleton.NetworkConfig.Prefabs.Prefabs)
                    {
                        var go = pf.Prefab;
                        if (go == null || go.GetComponentInChildren<DoorLock>(true) == null) continue;
                        Bounds b = default; bool any = false;
                        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                        {
                            // The renderer's centre is taken into the prefab's local space before
                            // combining.
                            var localCenter = go.transform.InverseTransformPoint(r.bounds.center);
                            if (!any) { b = new Bounds(localCenter, r.bounds.size); any = true; }
                            else b.Encapsulate(new Bounds(localCenter, r.bounds.size));
                        }
                        Plugin.Log.LogInfo($"[dev] door prefab: {go.name} bounds {b.center} size {b.size} children {go.transform.childCount}");
                    }
                }
                catch (Exception ex) { Plugin.Log.LogInfo($"[dev] door scan failed: {ex.Message}"); }
            }

            // Let the new colliders register before raycasts.
            Physics.SyncTransforms();

            // Door spots from the map: the office doors (door06a/b) get security
            // doors, the unwired handle spot gets none, glass doors are dropped onto
            // the floor, the rest use measured or map sizes.
            var officeDoors = new List<Vector3>();
            // The office door entities are found by targetname, and their origins are kept in map
            // coordinates.
            foreach (var e in map.Entities)
            {
                var tn = SourceMap.Get(e, "targetname");
                // A matching entity's origin is parsed from its origin key.
                if (tn == "door06a" || tn == "door06b") officeDoors.Add(SourceMap.ParseVec(SourceMap.Get(e, "origin")));
            }
            // Clears any office doors left from a previous build.
            OfficeDoor.Clear();
            int oi = 0;
            // Each map door takes the first matching case in order. It becomes an office security
            // door if it lies within 80 map units (XY only) of an office entity and was measured.
            // It gets nothing within 90 of (-965, 1143.5). Otherwise it becomes a glass door
            // dropped to the floor, a measured door (skipping duplicates closer than 1.2), or a
            // door sized from the map.
            foreach (var door in map.Doors())
            {
                var pos = MapW(door.center);
                // Measures the real opening around the door's world centre. The result may be
                // null.
                var fit = Doorways.Measure(pos, MapRoot, RoomLayer);
                // Without a measurement an office door falls through to the later cases. oi
                // numbers the security doors in order.
                if (officeDoors.Exists(o => Vector3.Distance(new Vector3(o.x, o.y, 0), new Vector3(door.center.x, door.center.y, 0)) < 80f && fit != null))
                    OfficeDoor.Build(Root, fit.Value, MapW(new Vector3(-470, 1840, 40)), RoomLayer, oi++);
                else if (Vector3.Distance(new Vector3(door.center.x, door.center.y, 0), new Vector3(-965, 1143.5f, 0)) < 90f)
                {
                    // Unwired handle spot: no door placed.
                }
                else if (door.glass) { var gp = pos; if (Physics.Raycast(pos + Vector3.up * 1.5f, Vector3.down, out var gh, 5f, 1 << RoomLayer, QueryTriggerInteraction.Ignore)) gp.y = gh.point.y; DoorSpots.Add(new LcDoor { pos = gp, yaw = Quaternion.LookRotation(Vector3.Cross(MapRoot.TransformDirection(door.alongX ? Vector3.forward : Vector3.left), Vector3.up)).eulerAngles.y, width = door.width * SourceMap.Inch * Scale, height = door.height * SourceMap.Inch * Scale, glass = true }); }
                else if (fit != null) { var f = fit.Value; if (!DoorSpots.Exists(o => (o.pos - f.pos).sqrMagnitude < 1.44f)) DoorSpots.Add(new LcDoor { pos = f.pos, yaw = Quaternion.LookRotation(Vector3.Cross(f.along, Vector3.up)).eulerAngles.y, width = f.width, height = f.height, glass = door.glass }); }
                else DoorSpots.Add(new LcDoor { pos = pos, yaw = Quaternion.LookRotation(Vector3.Cross(MapRoot.TransformDirection(door.alongX ? Vector3.forward : Vector3.left), Vector3.up)).eulerAngles.y, width = door.width * SourceMap.Inch * Scale, height = door.height * SourceMap.Inch * Scale, glass = door.glass });
            }
            // oi is the number of office security doors built.
            Plugin.Log.LogInfo($"Office security doors: {oi}");
            // DoorSpots counts the glass, measured and map-sized doors.
            Plugin.Log.LogInfo($"Map doors: {DoorSpots.Count}");
            // Added only after the loop, so DoorFitter gets the complete list.
            MapRoot.gameObject.AddComponent<DoorFitter>().Setup(DoorSpots);

            // Lights come first, then sky geometry for kit.Build, then boundary colliders.
            MapLights();
            // The sky geometry is queued into the kit, which is built later in this method.
            SkyDecor();
            // Boundary colliders on all four sides of the map's extents.
            MapBoundary();

            // Characters, at map coordinates
            Physics.SyncTransforms();
            // The stage characters face Root's yaw plus 270. Bonnie and Chica are turned 8 degrees
            // either way.
            var stageYaw = Root.eulerAngles.y + 270;
            // Each position is in map units. AddMapSpawn drops it onto the floor below.
            AddMapSpawn(CharacterId.Freddy, new Vector3(-500, 70, 20), stageYaw, true);
            AddMapSpawn(CharacterId.Bonnie, new Vector3(-310, 70, 20), stageYaw - 8, true);
            AddMapSpawn(CharacterId.Chica, new Vector3(-690, 70, 20), stageYaw + 8, true);
            // The cove spawn faces Root's yaw plus 180.
            AddMapSpawn(CharacterId.Foxy, new Vector3(110, 890, 20), Root.eulerAngles.y + 180, false);
            // This position uses a height of 4 map units, lower than the other spawns.
            AddMapSpawn(CharacterId.YellowBear, new Vector3(-1484, 1245, 4), Root.eulerAngles.y, false);
            // Uses the same map point as the Foxy spawn, without the floor drop.
            CoveCenter = MapW(new Vector3(110, 890, 20));

            // Exit door on the wall a ray from inside the map hits, or at a fixed spot.
            MainDoor = RayDoor(new Vector3(40, 2032, 48), new Vector3(1, 0, 0), "exit", "EXIT", null, true)
                ?? Door(Root.InverseTransformPoint(MapW(new Vector3(100, 2032, 0))),
                        Root.InverseTransformDirection(MapRoot.TransformDirection(SourceMap.ConvDir(new Vector3(-1, 0, 0)))).normalized,
                        "exit", "EXIT", null, true);
            // Hides props that block the main door's front.
            ClearDoorway(MainDoor);   // players come out of this door
            FireDoor = new DoorAnchor { pos = MainDoor.pos + Vector3.down * 80f, normal = MainDoor.normal };

            // The "Props" child may be absent, in which case both passes are skipped.
            var propsT = MapRoot.Find("Props");
            // Both passes visit only the direct children of Props.
            if (propsT != null)
            {
                // Hide the door handle props.
                for (int i = 0; i < propsT.childCount; i++)
                {
                    // Prefix match, case-insensitive.
                    if (propsT.GetChild(i).name.ToLowerInvariant().StartsWith("door_handle"))
                        propsT.GetChild(i).gameObject.SetActive(false);
                }
                // Turn pizza props a quarter around.
                for (int i = 0; i < propsT.childCount; i++)
                {
                    // Only names starting with "pizza_" are affected, and that match is
                    // case-sensitive.
                    var p = propsT.GetChild(i);
                    // The quarter turn about local y is applied on top of the prop's existing
                    // rotation.
                    if (p.name.StartsWith("pizza_")) { p.localRotation *= Quaternion.Euler(0, 90, 0); }
                }
            }
            // Emits the kit geometry queued on this path: the sky stars from SkyDecor.
            kit.Build(root, RoomLayer, "Pizzeria");

            // AI navigation points from the map's info_node entities: inside the
            // building they become roam (and kitchen) points, every third one and all
            // outside ones become AI nodes, and every ninth inside one a scrap spot.
            var nodes = map.Nodes("info_node");
            // Parented under root, separate from MapRoot.
            var ai = new GameObject("AINodes").transform;
            ai.SetParent(root, false);
            // nn counts every node, inside or out, and drives both the every-third and every-ninth
            // choices.
            int nn = 0;
            // Each info_node is classified by its position in map XY.
            foreach (var node in nodes)
            {
                // The building's rectangle in map XY. Nodes outside it count as lot nodes.
                bool inBuilt = node.x > -1520f && node.x < 700f && node.y > 0f && node.y < 2560f;
                // Lifted 8 map units before conversion.
                var w = MapW(node + new Vector3(0, 0, 8));
                // Only nodes inside the building become roam points.
                if (inBuilt) RoamPoints.Add(w);
                // The kitchen is a smaller rectangle inside the building.
                if (inBuilt && node.x > -1515 && node.x < -830 && node.y > 1175 && node.y < 1550) KitchenPoints.Add(w);
                // nn is tested before it increments, so the 1st, 4th, 7th and later nodes of each
                // three become AI nodes, along with every outside node.
                if (nn++ % 3 == 0 || !inBuilt)
                {
                    var go = new GameObject("FazbearNode");
                    go.transform.SetParent(ai, false);
                    go.transform.position = w;
                    try { go.tag = "OutsideAINode"; } catch { }
                }
                // nn is tested after it increments, so the 9th, 18th and later nodes become scrap
                // spots when inside, stored Root-local with range 1.6.
                if (inBuilt && nn % 9 == 0) scrap.Add((Root.InverseTransformPoint(w), 1.6f));
            }
            // Fixed fallbacks so neither list is left empty.
            if (KitchenPoints.Count == 0) KitchenPoints.Add(MapW(new Vector3(-1150, 1350, 8)));
            // The roam fallback point lies inside the building's rectangle.
            if (RoamPoints.Count == 0) RoamPoints.Add(MapW(new Vector3(-500, 600, 8)));
            // Runs after the node loop has added its scrap spots.
            ScrapSpawns();
            // The ambience gets fixed map points converted to world space, plus the final roam
            // list.
            Root.gameObject.AddComponent<PizzeriaAmbience>().Setup(
                MapW(new Vector3(-550, 600, 120)), MapW(new Vector3(-470, 1960, 60)),
                MapW(new Vector3(-500, 90, 100)),
                new[] { MapW(new Vector3(-715, 1500, 100)), MapW(new Vector3(-235, 1500, 100)) }, RoamPoints);
            // The bake comes after all colliders, including the boundary walls, exist.
            BakeMapNavMesh();
            return true;
        }

        /// <summary>
        /// Deactivates props in a box in front of a door anchor, and then props touching any of
        /// those.
        /// </summary>
        void ClearDoorway(DoorAnchor a)
        {
            // Without Props there is nothing to clear.
            var props = MapRoot.Find("Props");
            if (props == null) return;
            // A box just in front of the opening.
            var center = a.pos + a.normal * 1.3f + Vector3.up * 1.2f;
            // Rotates world offsets into the door's frame, with z along the normal and x along the
            // wall.
            var localA = Quaternion.Inverse(Quaternion.LookRotation(a.normal));
            // Counts props deactivated by both passes, for the log line.
            int moved = 0;
            var hidden = new List<GameObject>();
            // First pass over every direct child of Props.
            for (int i = 0; i < props.childCount; i++)
            {
                var go = props.GetChild(i).gameObject;
                bool hit = false;
                foreach (var r in go.GetComponentsInChildren<Renderer>())
                {
                    // Offset from the box centre to the nearest point of the renderer's bounds, in
                    // the door frame.
                    var lr = localA * (r.bounds.ClosestPoint(center) - center);
                    // The half-sizes are 1.2 sideways, 1.2 vertical and 1.35 along the normal. A
                    // prop is hit if any renderer's bounds reach into that box.
                    if (Mathf.Abs(lr.x) < 1.2f && Mathf.Abs(lr.z) < 1.35f && Mathf.Abs(lr.y) < 1.2f) { hit = true; break; }
                }
                // Only first-pass props go into hidden. The second pass compares against them
                // alone.
                if (hit) { go.SetActive(false); moved++; hidden.Add(go); }
            }
            // Also take out props that touch anything removed above.
            for (int i = 0; i < props.childCount; i++)
            {
                // Second pass, over the props still active.
                var go = props.GetChild(i).gameObject;
                // Props already hidden in the first pass are skipped.
                if (!go.activeSelf) continue;
                bool touching = false;
                foreach (var r in go.GetComponentsInChildren<Renderer>())
                {
                    foreach (var h in hidden)
                    {
                        foreach (var hr in h.GetComponentsInChildren<Renderer>(true))
                            if (hr.bounds.SqrDistance(r.bounds.center) < 0.36f || r.bounds.Intersects(hr.bounds))
                            {
                                touching = true;
                                break;
                            }
                        if (touching) break;
                    }
                    if (touching) break;
                }
                // A prop counts as touching if one of its renderers' centres is within 0.6 of a
                // hidden renderer's bounds (0.36 squared), or if their bounds intersect.
                if (touching) { go.SetActive(false); moved++; }
            }
            // Logged only when something was hidden.
            if (moved > 0) Plugin.Log.LogInfo($"Fazbear: moved {moved} props out of a doorway.");
        }

        /// <summary>
        /// Adds a spawn at a map point dropped onto the floor below it, with a world yaw.
        /// </summary>
        void AddMapSpawn(CharacterId who, Vector3 src, float yawWorld, bool stage)
        {
            // Converts the map point to world space.
            var w = MapW(src);
            // Casts from 1.5 above, 4 down, on RoomLayer only. Without a hit the unmodified map
            // point is kept.
            if (Physics.Raycast(w + Vector3.up * 1.5f, Vector3.down, out var hit, 4f,
                                1 << RoomLayer, QueryTriggerInteraction.Ignore))
                w = hit.point;
            // The yaw is already in world degrees, so unlike AddSpawn nothing is added.
            Spawns.Add(new SpawnSpot { who = who, pos = w, yaw = yawWorld });
            // Only stage spawns are added to stageSpots.
            if (stage) stageSpots.Add(w);
        }

        /// <summary>A door anchor on the map wall that a ray from a source point hits.</summary>
        DoorAnchor? RayDoor(Vector3 srcFrom, Vector3 srcDir, string key, string l1, string l2, bool fancy = false)
        {
            // Places a door where a ray from a map point meets a wall. The ray starts at the map
            // point in world space.
            var from = MapW(srcFrom);
            // The map direction is converted and taken through MapRoot's rotation.
            var dir = MapRoot.TransformDirection(SourceMap.ConvDir(srcDir)).normalized;
            // Returns null when nothing on RoomLayer lies within 20 units.
            if (!Physics.Raycast(from, dir, out var hit, 20f, 1 << RoomLayer, QueryTriggerInteraction.Ignore)) return null;
            // Starts from the ray origin in case no floor is found.
            var floorP = from;
            // The floor height comes from straight below the origin, not below the wall hit.
            if (Physics.Raycast(from, Vector3.down, out var fh, 4f, 1 << RoomLayer, QueryTriggerInteraction.Ignore)) floorP = fh.point;
            // The normal is flattened, so the door stands upright even on a sloped hit.
            var n = hit.normal; n.y = 0; n.Normalize();
            // The hit's XZ is combined with the floor's Y.
            var p = new Vector3(hit.point.x, floorP.y, hit.point.z);
            // Door expects Root-local position and direction, so both are converted.
            var local = Root.InverseTransformPoint(p);
            var normalLocal = Root.InverseTransformDirection(n);
            // Moves 0.02 back into the wall before Door offsets its parts outward.
            return Door(local - normalLocal * 0.02f, normalLocal, key, l1, l2, fancy);
        }

        // ------------------------------------------------------------------ Map props

        /// <summary>Turns the map's light entities into scene lights, brightest first,
        /// capped at Plugin.MapMaxLights. Environment lights and pure red ones are
        /// skipped; a few lights flicker.</summary>
        void MapLights()
        {
            // Parented under MapRoot, so the light positions scale with the map.
            var root = new GameObject("Map Lights").transform;
            root.SetParent(MapRoot, false);
            // The map's light entities.
            var lights = map.Lights();
            // Multiplier applied to every light's brightness.
            float ls = Plugin.MapLightScale.Value;
            int shadows = 0, made = 0;
            // A fixed seed makes the same lights flicker every build, for the same light list.
            var rnd = new System.Random(7);
            // Brightest first so the cap keeps the strongest lights.
            lights.Sort((a, b) => b.brightness.CompareTo(a.brightness));
            // Skipped lights are tested before the cap, so they do not use up any of it.
            int cap = Plugin.MapMaxLights.Value;
            // Visits lights in brightness order.
            foreach (var ml in lights)
            {
                // Environment lights are skipped.
                if (ml.environment) continue;
                // Strongly red lights are skipped: r above 0.6 with g and b below 0.1.
                if (ml.color.r > 0.6f && ml.color.g < 0.1f && ml.color.b < 0.1f) continue;
                // Once the cap is reached, no further lights are made.
                if (made >= cap) break;
                // Local to the lights' parent under MapRoot.
                var pos = SourceMap.Conv(ml.pos);
                // A brightness of 400 at a setting of 1 gives 88.
                float brightness = ml.brightness * 0.22f * ls;
                // Range is √brightness × 0.75, clamped to 4..20 and multiplied by Scale. 400 gives
                // 15, and 10000 would give 75, clamped to 20.
                float range = Mathf.Clamp(Mathf.Sqrt(ml.brightness) * 0.75f, 4f, 20f) * Scale;
                Light l;
                // Lights whose cone is above 0.5 become spots. All others become point lights.
                if (ml.cone > 0.5f)
                {
                    var go = new GameObject("Spot");
                    go.transform.SetParent(root, false);
                    go.transform.localPosition = pos;
                    go.transform.localRotation = Quaternion.LookRotation(SourceMap.ConvDir(ml.dir));
                    // The spot is created through the HDRP light helpers.
                    var hl = go.AddHDLight(HDLightTypeAndShape.ConeSpot);
                    hl.SetColor(ml.color, -1f);
                    hl.SetIntensity(brightness * 1.6f, LightUnit.Candela);
                    hl.SetRange(range * 1.3f);
                    // The spot angle is twice the map's cone, clamped to 10..170.
                    hl.SetSpotAngle(Mathf.Clamp(ml.cone * 2f, 10f, 170f), 50f);
                    // Shadows are enabled only for the first six spots made. Lights are sorted, so
                    // these are the six brightest spots.
                    hl.EnableShadows(shadows < 6);
                    if (shadows < 6) shadows++;
                    l = go.GetComponent<Light>();
                }
                else l = LightKit.Point(root, pos, ml.color, brightness, range, false);
                made++;
                // About 18% of the lights made get a Flicker.
                if (rnd.NextDouble() < 0.18)
                {
                    var fl = l.gameObject.AddComponent<Flicker>();
                    fl.strength = 0.5f; fl.deadChance = 0.03f;
                }
            }
            // Logs how many lights were made out of the total.
            Plugin.Log.LogInfo($"Map lights: {made} of {lights.Count}");
        }

        /// <summary>Star speckle and a moon overhead.</summary>
        void SkyDecor()
        {
            // Star speckle and a moon overhead, the same as in the box layout.
            var star = PZ.StarGlow;
            var rnd = new System.Random(77);
            // 220 stars queued into the kit, positioned relative to Root and not MapRoot.
            for (int i = 0; i < 220; i++)
            {
                // The direction is random on every build, and y is folded to at least 0.1 so each
                // star stays above the horizon.
                var dir = UnityEngine.Random.onUnitSphere;
                dir.y = Mathf.Abs(dir.y) * 0.9f + 0.1f;
                var pos = new Vector3(20, 0, 5) + dir.normalized * 280;
                kit.Box(pos, Vector3.one * (0.4f + (float)rnd.NextDouble() * 0.6f), star, false, UnityEngine.Random.rotation);
            }
            // Parented to Root, with the same size and place as the box layout's moon.
            var moon = Prim(PrimitiveType.Sphere, new Vector3(-150, 150, 170), Vector3.one * 16f, PZ.Moon);
            moon.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>
        /// Four collider walls along the rectangle spanned by the map's world mins and maxs in map
        /// XY.
        /// </summary>
        void MapBoundary()
        {
            // Root-local point for a map x/y.
            Vector3 L(float x, float y) => MapLocal(new Vector3(x, y, 0));
            // Each wall is a collider box centred at the segment's midpoint and turned to run
            // along it.
            void Wall(Vector3 a, Vector3 b)
            {
                // The box is 14 tall and centred at y 5, covering -2..12 in Root-local height.
                var ctr = (a + b) * 0.5f; ctr.y = 5f;
                var along = b - a; along.y = 0;
                var go = new GameObject("Boundary") { layer = RoomLayer };
                go.transform.SetParent(Root, false);
                go.transform.localPosition = ctr;
                go.transform.localRotation = Quaternion.LookRotation(along.normalized);
                // It is 0.5 thick and 1 longer than its side, so the corners overlap.
                go.AddComponent<BoxCollider>().size = new Vector3(0.5f, 14f, along.magnitude + 1f);
            }
            // The map's world extents in map coordinates.
            var mn = map.WorldMins; var mx = map.WorldMaxs;
            // The corners are taken at map z = 0 and converted to Root-local.
            var p00 = L(mn.x, mn.y); var p10 = L(mx.x, mn.y); var p11 = L(mx.x, mx.y); var p01 = L(mn.x, mx.y);
            // The walls run around the rectangle, corner to corner.
            Wall(p00, p10); Wall(p10, p11); Wall(p11, p01); Wall(p01, p00);
        }

        /// <summary>
        /// Bakes one NavMesh surface per agent type over a fixed map-space box converted to
        /// Root-local.
        /// </summary>
        void BakeMapNavMesh()
        {
            // The two corners are fixed map-space points.
            var a = MapLocal(new Vector3(-1700, -1700, -40));
            var b = MapLocal(new Vector3(900, 2700, 320));
            var center = (a + b) * 0.5f;
            // The extents are taken from the converted corners, with 4 added to the height.
            var size = new Vector3(Mathf.Abs(a.x - b.x), Mathf.Abs(a.y - b.y) + 4f, Mathf.Abs(a.z - b.z));
            // One surface per registered agent type.
            int n = NavMesh.GetSettingsCount();
            for (int i = 0; i < n; i++)
            {
                var s = NavMesh.GetSettingsByIndex(i);
                // Each surface is added to Root itself.
                var surf = Root.gameObject.AddComponent<Unity.AI.Navigation.NavMeshSurface>();
                surf.agentTypeID = s.agentTypeID;
                surf.collectObjects = Unity.AI.Navigation.CollectObjects.Volume;
                surf.center = center;
                surf.size = size;
                surf.useGeometry = NavMeshCollectGeometry.PhysicsColliders;
                // The mask includes layers 0, 8 (RoomLayer) and 11, which is 1 + 256 + 2048 =
                // 2305.
                surf.layerMask = 1 | (1 << RoomLayer) | (1 << 11);
                // A failure is logged and the loop goes on to the next agent type.
                try { surf.BuildNavMesh(); }
                catch (Exception e) { Plugin.Log.LogError("Map navmesh bake failed: " + e.Message); }
            }
        }

        // ------------------------------------------------------------------ compat

        /// <summary>Map point placed at the lot position.</summary>
        static readonly Vector3 LotUnderShip = new Vector3(-500, -1150, -8);

        /// <summary>
        /// Bakes one surface per registered agent type over the box layout's lot.
        /// </summary>
        void BakeNavMesh()
        {
            int n = NavMesh.GetSettingsCount();
            for (int i = 0; i < n; i++)
            {
                var s = NavMesh.GetSettingsByIndex(i);
                var surf = Root.gameObject.AddComponent<Unity.AI.Navigation.NavMeshSurface>();
                surf.agentTypeID = s.agentTypeID;
                surf.collectObjects = Unity.AI.Navigation.CollectObjects.Volume;
                // The volume spans x -48..108, y -6..10 and z -61..71. That encloses the fence at
                // -45..105 and -58..68 with a 3-unit margin.
                surf.center = new Vector3(30, 2.0f, 5);
                // The size is 156 × 16 × 132.
                surf.size = new Vector3(156, 16f, 132);
                surf.useGeometry = NavMeshCollectGeometry.PhysicsColliders;
                // The mask is the same as for the map bake.
                surf.layerMask = 1 | (1 << RoomLayer) | (1 << 11); // default, room and collider layers
                try { surf.BuildNavMesh(); }
                catch (Exception e) { Plugin.Log.LogError("Pizzeria navmesh bake failed: " + e.Message); }
            }
        }
    }
}
