using System.Linq;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace LethalFazbear.Tests
{
    // Built-in pizzeria: MeshKit, PZ, Mats, Tex through PizzeriaBuilder and MoonRuntime.
    public class PizzeriaTests
    {
        static EntranceTeleport Outside(int id) =>
            Object.FindObjectsOfType<EntranceTeleport>().First(e => e.isEntranceToBuilding && e.entranceId == id);

        [Fact]
        public void LandingWithoutTheMapBuildsTheBuiltInPizzeriaAndMovesEntrancesShipAndSky()
        {
            TestHost.NewGame();
            TestHost.LandOnFazbear();
            var pz = PizzeriaBuilder.Current;
            Assert.NotNull(pz);
            Assert.False(pz.FromMap);
            Transform root = pz.Root;

            // One merged mesh per material, parented at the root, on the room layer.
            var carpet = root.GetComponentsInChildren<MeshRenderer>().Where(r => r.sharedMaterial == PZ.Floor).ToList();
            Assert.Single(carpet);
            Assert.Equal(8, carpet[0].gameObject.layer);
            Assert.True(carpet[0].GetComponent<MeshFilter>().sharedMesh.vertexCount >= 24 * 7);   // the seven carpeted rooms' floors, merged
            // Colliders per footstep tag exist right after Build: the carpet floor is hit where the dining area is.
            var cols = root.GetComponentsInChildren<MeshCollider>();
            Assert.Contains(cols, c => c.name == "Pizzeria Collision Concrete" && c.gameObject.tag == "Concrete");
            Assert.Contains(cols, c => c.name == "Pizzeria Collision Wood" && c.gameObject.tag == "Wood");
            Assert.True(Physics.Raycast(root.TransformPoint(new Vector3(0, 1, 7)), Vector3.down, out var hit, 3f, 1 << 8, QueryTriggerInteraction.Ignore));
            Assert.Equal("Pizzeria Collision Concrete", hit.collider.name);
            Assert.Equal(root.position.y, hit.point.y, 3);
            // The navmesh was baked over it.
            Assert.NotEmpty(root.GetComponents<NavMeshSurface>());
            Assert.True(NavMesh.SamplePosition(root.TransformPoint(new Vector3(0, 0.5f, 7)), out var nh, 1f, NavMesh.AllAreas));
            Assert.Equal(root.position.y, nh.position.y, 3);

            // Entrances: the main one at the PARTS & SERVICE door, the fire exit at the closet's FIRE EXIT door.
            Vector3 main = root.TransformPoint(new Vector3(-19.875f, 0, 20f)), fire = root.TransformPoint(new Vector3(-9.875f, 0, -8f));
            Assert.True(Vector3.Distance(pz.MainDoor.pos, main) < 0.01f);
            Assert.True(Vector3.Distance(Outside(0).transform.position, main + Vector3.right * 0.15f + Vector3.up * 1.2f) < 0.01f);
            Assert.True(Vector3.Distance(Outside(1).transform.position, fire + Vector3.right * 0.15f + Vector3.up * 1.2f) < 0.01f);
            Assert.True(TestHost.Logged("moved entrance #0 into the pizzeria"));
            // The item ship lands on the lot.
            var landing = GameObject.Find("ItemShipLandingPosition").transform;
            Assert.True(Vector3.Distance(landing.position, root.TransformPoint(new Vector3(36, 0, 36))) < 0.01f);

            // The night sky: a global volume with the gradient sky and fog, and the star field.
            var vol = root.GetComponentsInChildren<Volume>().Single();
            Assert.True(vol.isGlobal);
            Assert.True(vol.sharedProfile.TryGet<GradientSky>(out var sky));
            Assert.True(sky.top.value.b < 0.1f);
            Assert.True(vol.sharedProfile.Has<Fog>());
            Assert.NotNull(root.GetComponent<NightKeeper>());
            Assert.Contains(root.GetComponentsInChildren<MeshRenderer>(), r => r.sharedMaterial == PZ.StarGlow);
        }

        [Fact]
        public void TexPaintsOncePerKeyWithRowZeroAtTheBottomAndTextYFromTheTop()
        {
            int calls = 0;
            void Paint(Color32[] px, int w, int h)
            {
                calls++;
                Tex.Fill(px, new Color32(0, 0, 0, 255));
                px[0] = new Color32(255, 0, 0, 255);   // row 0, column 0
                Tex.TextCentered(px, w, h, "I", 6, 1, new Color32(255, 255, 255, 255));
            }
            var t = Tex.Get("test-tex-rows", 40, 40, Paint);
            Assert.Same(t, Tex.Get("test-tex-rows", 40, 40, Paint));
            Assert.Equal(1, calls);
            Assert.Equal(TextureWrapMode.Repeat, t.wrapMode);
            Assert.Equal(TextureWrapMode.Clamp, Tex.Get("test-tex-clamp", 2, 2, (p, w, h) => calls++, clamp: true).wrapMode);
            Assert.Equal(2, calls);

            var px = t.GetPixels32();
            Assert.Equal(255, px[0].r);
            Assert.Equal(0, px[0].g);
            // "I" centred, its middle 6 rows down from the top: glyph rows 3..9 from the top, i.e. texture rows 36..30.
            bool White(int x, int y) => px[y * 40 + x].g == 255;
            var rows = Enumerable.Range(0, 40).Where(y => Enumerable.Range(0, 40).Any(x => White(x, y))).ToList();
            Assert.Equal(30, rows.Min());
            Assert.Equal(36, rows.Max());
            Assert.True(White(18, 36) && White(20, 36) && !White(17, 36) && !White(21, 36));   // top bar ".###."
            Assert.True(White(19, 33) && !White(18, 33));                                        // the stem
        }

        [Fact]
        public void MeshKitTilesInMetresMergesPerMaterialAndCollidesPerTag()
        {
            TestHost.NewGame();
            var shader = Shader.Find("HDRP/Lit");
            Material a = new Material(shader) { name = "A" }, b = new Material(shader) { name = "B" };
            var kit = new MeshKit();
            kit.SetUV(a, 2f, 4f);
            kit.SetTag(a, "Wood");
            kit.BoxMinMax(new Vector3(0, 0, 0), new Vector3(4, 8, 1), a);
            kit.Cylinder(new Vector3(10, 0, 0), 1f, 2f, a, false, 8);
            // A solid ramp, turned 30 degrees about x.
            kit.Box(new Vector3(20, 1, 0), new Vector3(2, 0.2f, 4), b, true, Quaternion.Euler(-30, 0, 0));
            var root = new GameObject("kit root").transform;
            root.position = new Vector3(100, 0, 0);
            kit.Build(root, 8, "T");

            var meshA = GameObject.Find("T A").GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(8, GameObject.Find("T A").layer);
            // Box: 6 faces x 4; cylinder: 8 sides x (4 + 3 + 3).
            Assert.Equal(24 + 80, meshA.vertexCount);
            var uv = meshA.uv; var v = meshA.vertices; var nrm = meshA.normals;
            // The box's -z face: u = x / 2 m, v = y / 4 m, from the local coordinates.
            for (int i = 0; i < 24; i++)
                if (Mathf.Approximately(v[i].z, 0f) && Mathf.Approximately(nrm[i].z, -1f))
                    Assert.Equal(new Vector2(v[i].x / 2f, v[i].y / 4f), uv[i]);
            Assert.Equal(2f, uv.Take(24).Max(u => u.y), 4);
            // Cylinder sides unroll: u runs to the circumference over 2 m.
            Assert.Equal(Mathf.PI * 2f / 2f, Enumerable.Range(0, 8).Max(i => uv[24 + i * 10 + 1].x), 3);

            // Only solid pieces collide, one collider object per tag: the box as Wood, the ramp untagged.
            var wood = GameObject.Find("T Collision Wood");
            Assert.Equal("Wood", wood.tag);
            Assert.Equal(12, wood.GetComponent<MeshCollider>().sharedMesh.triangles.Length / 3);
            Assert.NotNull(GameObject.Find("T Collision Untagged"));
            Physics.SyncTransforms();
            Assert.False(Physics.Raycast(new Vector3(110, 5, 0), Vector3.down, 6f));   // the cylinder is not solid
            // The ramp's collider is turned with it: the top at z = +1 is higher than at the centre.
            Assert.True(Physics.Raycast(new Vector3(120, 5, 1), Vector3.down, out var up, 6f));
            Assert.Equal(1f + 0.1f / Mathf.Cos(30 * Mathf.Deg2Rad) + Mathf.Tan(30 * Mathf.Deg2Rad), up.point.y, 3);
            // Build empties the queue: a second build adds nothing.
            int children = root.childCount;
            kit.Build(root, 8, "T");
            Assert.Equal(children, root.childCount);
        }
    }
}
