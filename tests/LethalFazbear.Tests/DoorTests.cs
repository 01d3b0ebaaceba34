/*
 * Integration tests for the office security doors. A hand-built map with one doorway and one
 * rotating door entity is loaded to check that the door is found, that its two buttons close it
 * and light the hall, and that every client is told. Other doors are built directly with
 * OfficeDoor.Build and driven by index through Apply. Those tests check per-door state, sound only
 * on change, shutter timing, the ClosedNear range search and Foxy forcing a closed door. Each test
 * starts from TestHost.NewGame and clears the stubbed message and audio records just before the
 * step it checks.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace LethalFazbear.Tests
{
    public class DoorTests
    {
        // The plug-in indexes its content folders once per process, on first use; the folder for the test map must
        // exist by then (it stays empty: the map file is only there while a door test runs).
        [ModuleInitializer]
        internal static void ContentFolder() => Directory.CreateDirectory(Path.Combine(TestHost.Root, "config", "LethalFazbearModels", "maps"));

        static string MapFile => Path.Combine(TestHost.Root, "config", "LethalFazbearModels", "maps", "gm_freddypizzanights.bsp");

        /// <summary>
        /// Every custom message the stubbed network has sent, as channel name, target client id and
        /// payload bytes.
        /// </summary>
        static List<(string name, ulong target, byte[] bytes)> Sent => CustomMessagingManager.StubSent;

        // The one-shot sounds played (the hall light's hum loop is left out).
        static string[] Shots => AudioSource.StubPlayed.Select(p => p.clip).Where(c => c != "Fazbear lighthum").ToArray();

        [Fact]
        public void TheMapOfficeHasAShutterThatItsButtonsCloseAndLightForEveryone()
        {
            // The map has to exist before the landing builds the pizzeria, which FromMap confirms
            // right after; the finally removes it again.
            File.WriteAllBytes(MapFile, OfficeMap());
            try
            {
                TestHost.NewGame();
                // Client 3 joins before the landing, so the door's message has a target other than
                // the host.
                GameBoot.Network.StubAddClient(3);
                TestHost.LandOnFazbear();
                Assert.True(PizzeriaBuilder.Current.FromMap);
                Assert.True(TestHost.Logged("Office security doors: 1"));
                var door = Assert.Single(Object.FindObjectsOfType<OfficeDoor>());
                var shutter = door.transform.Find("Shutter");
                var buttons = door.GetComponentsInChildren<InteractTrigger>();
                // The two buttons differ only by their hover tips, and the door button's tip flips
                // to "Open door" once the door is closed.
                var doorButton = buttons.Single(t => t.hoverTip == "Close door : [E]");
                var lightButton = buttons.Single(t => t.hoverTip == "Light : [E]");
                var hall = door.GetComponentsInChildren<Light>(true).Single();
                float openY = shutter.position.y;

                Sent.Clear();
                AudioSource.StubPlayed.Clear();
                // One press sends exactly one event to client 3. Byte 1 holds the kind, as in the
                // layout FazNetTests builds, and the last byte holds the door's state, 1 just
                // after closing.
                doorButton.Interact(GameBoot.Player.transform);
                Assert.True(door.Closed);
                Assert.Equal("Open door : [E]", doorButton.hoverTip);
                var msg = Assert.Single(Sent);
                Assert.Equal(("LethalFazbear.Event", 3ul), (msg.name, msg.target));
                Assert.Equal((byte)NetKind.OfficeDoor, msg.bytes[1]);
                Assert.Equal(1, msg.bytes[^1]);
                Assert.Equal(new[] { "Fazbear doorslam" }, Shots);
                // A point 1 unit to the side of the door is inside the 3.2 radius, so the closed
                // door is found.
                Assert.Same(door, OfficeDoor.ClosedNear(door.transform.position + new Vector3(1f, 0f, 0f), 3.2f));
                StubEngine.Run(0.5f);
                // Half a second is past the fast shutting travel, so the shutter must be more than
                // 2 units below where it started.
                Assert.True(shutter.position.y < openY - 2f, "the shutter did not come down");

                lightButton.Interact(GameBoot.Player.transform);
                Assert.True(hall.enabled);
                Assert.True(door.Closed);
                // Turning the light on keeps the door closed and sends state 3; only a click is
                // added to the sounds.
                Assert.Equal(3, Sent[^1].bytes[^1]);
                Assert.Equal(new[] { "Fazbear doorslam", "Fazbear click" }, Shots);
                Assert.Empty(StubEngine.LoggedExceptions);
            }
            finally { File.Delete(MapFile); }
        }

        /// <summary>
        /// Builds a door 2 wide and 2.5 high at the given spot, with a point 3 units forward as its
        /// second position; index is the number Apply uses to pick it.
        /// </summary>
        static OfficeDoor MakeDoor(Vector3 at, int index) =>
            OfficeDoor.Build(new GameObject("Office " + index).transform,
                new Doorways.Fit { pos = at, along = Vector3.right, width = 2f, height = 2.5f }, at + Vector3.forward * 3f, 8, index);

        [Fact]
        public void ADoorChangesOnlyByItsOwnStateAndSoundsOnlyWhenItChanges()
        {
            TestHost.NewGame();
            var a = MakeDoor(new Vector3(0f, 0f, 0f), 0);
            var b = MakeDoor(new Vector3(20f, 0f, 0f), 1);
            var shutter = a.transform.Find("Shutter");
            float top = shutter.position.y;

            AudioSource.StubPlayed.Clear();
            // State 3 on index 0 closes and lights door a while door b (index 1) is untouched;
            // applying the same state again must play nothing.
            OfficeDoor.Apply(0, 3);
            Assert.True(a.Closed);
            Assert.False(b.Closed);
            Assert.Equal(new[] { "Fazbear doorslam", "Fazbear click" }, Shots);
            Assert.True(a.GetComponentsInChildren<AudioSource>().Any(s => s.isPlaying && s.loop), "the light hum is not on");
            AudioSource.StubPlayed.Clear();
            OfficeDoor.Apply(0, 3);
            Assert.Empty(Shots);

            // Shuts fast (0.2 s for its travel), opens slowly.
            StubEngine.Run(0.25f);
            float bottom = shutter.position.y;
            // The full shutter travel is 2.6 units, already reached within the 0.25 s run.
            Assert.Equal(top - 2.6f, bottom, 2);
            // Forcing opens the door but leaves the light on, and plays only the opening sound.
            a.ForceOpen();
            Assert.False(a.Closed);
            Assert.True(a.GetComponentsInChildren<Light>(true).Single().enabled, "forcing the door switched the light off");
            Assert.Equal(new[] { "Fazbear dooropen" }, Shots);
            StubEngine.Run(0.25f);
            // A quarter second later the slow opening has raised the shutter at least 1 unit but
            // left it more than 1 unit short of the top.
            Assert.InRange(shutter.position.y, bottom + 1f, top - 1f);
        }

        [Fact]
        public void OnlyAClosedDoorWithinRangeOnTheFlatCountsAsNear()
        {
            TestHost.NewGame();
            var a = MakeDoor(new Vector3(0f, 0f, 0f), 0);
            MakeDoor(new Vector3(10f, 0f, 0f), 1);
            // Nothing is closed yet, so even a point at door a itself finds nothing.
            Assert.Null(OfficeDoor.ClosedNear(Vector3.zero, 3.2f));
            OfficeDoor.Apply(0, 1);
            OfficeDoor.Apply(1, 1);
            // (2, 30, 2) is about 2.83 from door a across the ground, inside 3.2; the 30 units of
            // height are ignored.
            Assert.Same(a, OfficeDoor.ClosedNear(new Vector3(2f, 30f, 2f), 3.2f));
            // (5, 0, 5) is about 7.07 from a at the origin and from b at (10, 0, 0), so it is
            // outside the radius of both.
            Assert.Null(OfficeDoor.ClosedNear(new Vector3(5f, 0f, 5f), 3.2f));
            Object.Destroy(a.gameObject);
            // One engine step after the destroy, door a no longer counts, and b is 10 units away.
            StubEngine.Step();
            Assert.Null(OfficeDoor.ClosedNear(Vector3.zero, 3.2f));
        }

        [Fact]
        public void FoxyStopsAtAClosedDoorAndBangsItOpen()
        {
            TestHost.NewGame();
            TestHost.LandOnFazbear();
            GameBoot.Clock.currentDayTime = GameBoot.Clock.totalTime * 0.5f;
            var foxy = AnimatronicAI.Active.Single(a => a.character == CharacterId.Foxy);
            // The door stands one unit ahead of Foxy along its facing and is closed as index 0
            // before the chase starts.
            var door = MakeDoor(foxy.transform.position + foxy.transform.forward, 0);
            OfficeDoor.Apply(0, 1);
            foxy.SwitchToBehaviourState(AnimatronicAI.SChase);
            var at = foxy.transform.position;
            AudioSource.StubPlayed.Clear();
            // For 2.5 s Foxy stays within 0.1 of where it was and the door holds; within up to 2
            // more seconds the door opens.
            StubEngine.Run(2.5f);
            Assert.True(door.Closed);
            Assert.True((foxy.transform.position - at).magnitude < 0.1f, "Foxy went on through a closed door");
            // The fifth bang forces it.
            Assert.True(StubEngine.RunUntil(() => !door.Closed, 2f), "Foxy never forced the door");
            // All bangs since the clear are counted, including those during the first 2.5 s.
            Assert.Equal(5, AudioSource.StubPlayed.Count(p => p.clip == "Fazbear runbang"));
            Assert.Contains(AudioSource.StubPlayed, p => p.clip == "Fazbear dooropen");
        }

        // ---- a small Source map: a floor, a wall with a doorway, the office door (func_door_rotating *1) by door06a.
        static byte[] OfficeMap()
        {
            // Each box is a low and a high corner. The wall is 16 thick (y 1752 to 1768), and its
            // three parts leave a doorway 60 wide (x -500 to -440) and 90 high, centred on x -470
            // where the door entity stands.
            var boxes = new[]
            {
                (new Vector3(-800, 1400, -16), new Vector3(-140, 2100, 0)),   // floor
                (new Vector3(-800, 1752, 0), new Vector3(-500, 1768, 120)),   // wall, left of the doorway
                (new Vector3(-440, 1752, 0), new Vector3(-140, 1768, 120)),   // wall, right of it
                (new Vector3(-500, 1752, 90), new Vector3(-440, 1768, 120)),  // over it
            };
            // The entity text holds the world, the rotating door bound to brush model *1 at the
            // doorway's centre, and door06a 10 units off it along y.
            string ents = "{\n\"classname\" \"worldspawn\"\n}\n" +
                          "{\n\"classname\" \"func_door_rotating\"\n\"model\" \"*1\"\n\"origin\" \"-470 1760 0\"\n}\n" +
                          "{\n\"classname\" \"info_target\"\n\"targetname\" \"door06a\"\n\"origin\" \"-470 1750 50\"\n}\n";
            var verts = new List<Vector3>();
            // Planes, faces, edges and surf-edge indices each go to their own stream, written in
            // step, and become lumps below.
            var planes = new MemoryStream(); var faces = new MemoryStream(); var edges = new MemoryStream(); var surf = new MemoryStream();
            var pw = new BinaryWriter(planes); var fw = new BinaryWriter(faces); var ew = new BinaryWriter(edges); var sw = new BinaryWriter(surf);
            // Edge 0 is a placeholder, so real edges start at index 1, where nEdge starts.
            ew.Write((ushort)0); ew.Write((ushort)0);
            int nEdge = 1, nSurf = 0, nFace = 0;
            // Every box gives six faces, one per axis and side, so the four boxes make 24 faces,
            // 96 vertices and 96 surf-edge entries.
            foreach (var (lo, hi) in boxes)
                for (int axis = 0; axis < 3; axis++)
                    for (int side = 0; side < 2; side++)
                    {
                        // u and v are the other two axes in turn; for axis 2 (z) they are 0 and 1.
                        int u = (axis + 1) % 3, v = (axis + 2) % 3;
                        var quad = new List<Vector3>();
                        foreach (var (cu, cv) in new[] { (0, 0), (1, 0), (1, 1), (0, 1) })
                        {
                            var p = new Vector3();
                            // The face's own axis is fixed at the low or high bound, while the
                            // other two walk the corners (0,0), (1,0), (1,1), (0,1).
                            p[axis] = side == 0 ? lo[axis] : hi[axis];
                            p[u] = cu == 0 ? lo[u] : hi[u];
                            p[v] = cv == 0 ? lo[v] : hi[v];
                            quad.Add(p);
                        }
                        // The normal points out of the box, -1 on the low side and +1 on the high
                        // side. The distance is the normal dotted with a corner: the floor's
                        // bottom face (z = -16, normal (0,0,-1)) gives 16.
                        var n = new Vector3(); n[axis] = side == 0 ? -1 : 1;
                        pw.Write(n.x); pw.Write(n.y); pw.Write(n.z); pw.Write(Vector3.Dot(n, quad[0])); pw.Write(axis);
                        // Each face points at the plane written in the same step, so the plane
                        // index equals nFace, and at four surf-edge entries from nSurf; the zero
                        // fill pads the 14 bytes written to a 56-byte record.
                        fw.Write((ushort)nFace); fw.Write((byte)0); fw.Write((byte)0); fw.Write(nSurf); fw.Write((short)4);
                        fw.Write((short)0); fw.Write((short)-1); fw.Write(new byte[56 - 14]);
                        for (int i = 0; i < 4; i++)
                        {
                            // Each corner adds one vertex, one edge written from it and one
                            // surf-edge entry naming that edge.
                            verts.Add(quad[i]);
                            ew.Write((ushort)(verts.Count - 1)); ew.Write((ushort)(verts.Count - 4 + (i + 1) % 4));
                            sw.Write(nEdge++); nSurf++;
                        }
                        nFace++;
                    }
            // Lumps by index: 0 is the entity text ending in a zero byte, 1 planes, 3 vertices as
            // three floats, 7 faces, 12 edges, 13 surf-edges, 14 models and 43 the texture name;
            // the others are fixed values.
            var lumps = new Dictionary<int, byte[]>
            {
                [0] = Encoding.ASCII.GetBytes(ents + "\0"),
                [1] = planes.ToArray(),
                [2] = Bytes(w => { w.Write(new byte[12]); w.Write(0); w.Write(64); w.Write(64); w.Write(64); w.Write(64); }),
                [3] = Bytes(w => { foreach (var p in verts) { w.Write(p.x); w.Write(p.y); w.Write(p.z); } }),
                [6] = Bytes(w => { w.Write(new byte[64]); w.Write(0x80); w.Write(0); }),
                [7] = faces.ToArray(),
                [12] = edges.ToArray(),
                [13] = surf.ToArray(),
                [14] = Bytes(w =>
                {
                    // Model 0 spans all the boxes and owns faces 0 to 23; model 1, the door's *1,
                    // is a 60 by 8 by 90 box around its origin with no faces.
                    foreach (var (lo, hi, first, count) in new[] { (new Vector3(-800, 1400, -16), new Vector3(-140, 2100, 120), 0, nFace),
                                                                   (new Vector3(-30, -4, 0), new Vector3(30, 4, 90), nFace, 0) })
                    {
                        w.Write(lo.x); w.Write(lo.y); w.Write(lo.z); w.Write(hi.x); w.Write(hi.y); w.Write(hi.z);
                        w.Write(new byte[12]); w.Write(0); w.Write(first); w.Write(count);
                    }
                }),
                [35] = new byte[4],
                [43] = Encoding.ASCII.GetBytes("concrete/wall01\0"),
                [44] = new byte[4],
            };
            return Bytes(w =>
            {
                // The header is the VBSP tag and version 20, then 64 directory entries of offset,
                // length and two zero ints.
                w.Write(Encoding.ASCII.GetBytes("VBSP")); w.Write(20);
                // Lump data starts after the 8-byte tag and version, the 1024-byte directory and
                // the 4-byte value written after it, giving 1036. Each offset then grows by the
                // previous lump's length, and an absent lump gets length 0 at the current offset.
                int off = 8 + 64 * 16 + 4;
                for (int i = 0; i < 64; i++)
                {
                    int len = lumps.TryGetValue(i, out var l) ? l.Length : 0;
                    w.Write(off); w.Write(len); w.Write(0); w.Write(0);
                    off += len;
                }
                w.Write(1);
                // Lumps are written in the same index order the offsets were summed in, so each
                // lands at its listed offset.
                for (int i = 0; i < 64; i++) if (lumps.TryGetValue(i, out var l)) w.Write(l);
            });
        }

        /// <summary>
        /// Runs the writer on a fresh memory stream and returns its bytes; disposing the writer
        /// flushes it, and ToArray still works on the closed stream.
        /// </summary>
        static byte[] Bytes(System.Action<BinaryWriter> write)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms)) write(w);
            return ms.ToArray();
        }
    }
}
