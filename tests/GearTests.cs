using System;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace TorraRel.Tests
{
    public class GearTests
    {
        private static ItemDrop.ItemData.SharedData Shared(string id)
        {
            return ItemManager.Instance.GetItem(id).ItemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        }

        [Fact]
        public void ShippedAssetsRegisterHammerCapesAndItems()
        {
            int before = Gear.Registered;
            using (Game g = new Game())
            {
                Assert.Equal(before + 3, Gear.Registered);
                Assert.Same(Gear.Table, Shared("vfest_hammer").m_buildPieces);
                Assert.Equal(64, Shared("vfest_hammer").m_icons[0].texture.width);
                GameObject hammer = ItemManager.Instance.GetItem("vfest_hammer").ItemPrefab;
                Assert.Contains(hammer.GetComponentsInChildren<Transform>(true), t => t.name == "VFest_HammerArt");
                Assert.All(hammer.transform.Find("attach/model").GetComponentsInChildren<MeshRenderer>(true), r => Assert.False(r.enabled));
                SkinnedMeshRenderer cape = ItemManager.Instance.GetItem("vfest_cape_draravo").ItemPrefab.transform.GetComponentInChildren<SkinnedMeshRenderer>(true);
                Assert.Equal(new Vector2(1f, 1f).ToString(), cape.sharedMesh.uv[63].ToString());
                Assert.Equal(1f, Shared("vfest_cape_draravo").m_armor);
                Assert.Equal(40f, Shared("vfest_lifting_stone_1").m_weight);
                Assert.NotNull(ItemManager.Instance.GetItem("vfest_lifting_stone_1").ItemPrefab.transform.Find("attach/stone"));
            }
        }

        [Fact]
        public void ABadItemsRowIsSkippedWithAWarning()
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "assets", "items.tsv");
            string shipped = File.ReadAllText(path);
            int before = Gear.Registered;
            try
            {
                File.WriteAllText(path, "vfest_broken\tNoSuchPrefab\tBroken\tnone\n" + shipped);
                using (Game g = new Game())
                {
                    Assert.Contains("Festival gear vfest_broken:", g.Output);
                    Assert.Equal(before + 3, Gear.Registered);
                }
            }
            finally { File.WriteAllText(path, shipped); }
        }

        [Fact]
        public void ObjLoadFansAQuadAndSwapsYAndZ()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "v 0 0 0\nv 1 0 0\nv 1 2 0\nv 0 2 0\nvn 0 0 1\nf 1//1 2//1 3//1 4//1\n");
            Obj.Result r = Obj.Load(file, "quad");
            Assert.Equal(2, r.Triangles);
            Assert.Equal(6, r.Mesh.vertexCount);
            Assert.Contains(r.Mesh.vertices, v => v.x == 1f && v.y == 0f && v.z == 2f);
            Assert.All(r.Mesh.normals, n => Assert.Equal(1f, n.y));
            Assert.Null(Obj.Load(Path.GetTempFileName(), "empty"));
        }
    }
}
