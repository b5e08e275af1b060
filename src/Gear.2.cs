using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace TorraRel
{
    // Festival gear: a Hammer with its own piece table, the capes, and the tournament items -
    // .obj meshes placed on the prefab's attach point in place of its own mesh.
    internal static class Gear
    {
        /// <summary>
        /// Name of the piece table the Festival Hammer builds from; Register sets it as the
        /// hammer's m_buildPieces.
        /// </summary>
        internal const string TableName = "vfest_piece_table";

        /// <summary>
        /// Shared by every cape. It is built once from the first cape's mesh with the UVs from
        /// cape.uv, then reused.
        /// </summary>
        private static Mesh s_capeMesh;
        /// <summary>
        /// Keyed by full file path, so a file used by several items is loaded once.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> s_textures = new Dictionary<string, Texture2D>();

        internal static PieceTable Table;
        internal static int Registered;

        private static string Assets
        {
            // The "assets" folder beside the plugin file.
            get { return Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), "assets"); }
        }

        internal static void Bind()
        {
            CustomPieceTable table = new CustomPieceTable(TableName,
                new PieceTableConfig { UseCategories = false, CanRemovePieces = true });
            PieceManager.Instance.AddPieceTable(table);
            Table = table.PieceTable;

            // Items are cloned from base prefabs ("Hammer", "CapeLox" and the items.tsv bases), so
            // registration waits until those exist.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        private static Texture2D Texture(string path)
        {
            Texture2D tex;
            if (s_textures.TryGetValue(path, out tex))
            {
                return tex;
            }
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the image.
            tex = new Texture2D(2, 2);
            // A missing file throws from ReadAllBytes and unreadable image data throws here.
            // Either way nothing is cached, and the caller's catch logs it.
            if (!tex.LoadImage(File.ReadAllBytes(path)))
            {
                throw new InvalidDataException(path);
            }
            tex.wrapMode = TextureWrapMode.Repeat;
            s_textures.Add(path, tex);
            return tex;
        }

        private static Sprite Icon(string key)
        {
            Texture2D tex = Texture(Path.Combine(Assets, key + "-icon.png"));
            // The sprite covers the whole texture with a centred pivot; the file is
            // "<key>-icon.png".
            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }

        private static void Register()
        {
            // Unsubscribe first so the items are added once even if the event is raised again.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            // The festival hammer: a Hammer clone that builds from our own piece table.
            try
            {
                CustomItem item = new CustomItem("vfest_hammer", "Hammer",
                    new ItemConfig
                    {
                        Name = "Festival Hammer",
                        Description = "Raise the tournament grounds.",
                        Requirements = new[]
                        {
                            new RequirementConfig("Wood", 3), new RequirementConfig("Stone", 2),
                        },
                    });
                ItemDrop.ItemData.SharedData shared = item.ItemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                shared.m_buildPieces = Table;
                shared.m_icons = new[] { Icon("hammer") };
                shared.m_value = 0;
                ItemManager.Instance.AddItem(item);
                Registered++;
            }
            catch (System.Exception ex)
            {
                // A hammer failure is logged and skipped; the capes and items below still
                // register.
                Plugin.Log.LogWarning("Festival Hammer: " + ex.Message);
            }
            // capes.tsv rows: id, texture key, display name.
            foreach (string line in Lines("capes.tsv"))
            {
                Try(line, RegisterCape);
            }
            // items.tsv rows: id, base prefab, display name, icon key.
            foreach (string line in Lines("items.tsv"))
            {
                Try(line, RegisterItem);
            }
            Plugin.Log.LogInfo("Festival gear: " + Registered + " items registered.");
        }

        private static IEnumerable<string> Lines(string file)
        {
            string path = Path.Combine(Assets, file);
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning("Festival gear: " + path + " missing.");
                // A missing table file means no rows rather than an error.
                return new string[0];
            }
            return File.ReadAllLines(path);
        }

        // The row actions are Jotunn calls; the row parsing around them is ours and would otherwise
        // throw inside OnVanillaPrefabsAvailable, aborting registration of every item after it.
        private static void Try(string line, System.Action<string[]> act)
        {
            // Blank or whitespace-only lines are skipped without counting; fields are not trimmed.
            if (string.IsNullOrEmpty(line.Trim()))
            {
                return;
            }
            string[] f = line.Split('\t');
            try
            {
                act(f);
                // Counted only when the row action returned without throwing. A short row fails
                // with an index error and is logged below.
                Registered++;
            }
            catch (System.Exception ex)
            {
                // With no tab in the line, f[0] is the whole line.
                Plugin.Log.LogWarning("Festival gear " + f[0] + ": " + ex.Message);
            }
        }

        // Lox cape with our UVs, texture, icon and name; stats copied from the Linen Cape.
        private static void RegisterCape(string[] row)
        {
            CustomItem item = new CustomItem(row[0], "CapeLox",
                new ItemConfig { Name = row[2], Description = "Woven for the Draravo games." });

            // A base without "attach_skin" throws here and the row is logged as failed.
            SkinnedMeshRenderer smr = item.ItemPrefab.transform.Find("attach_skin")
                .GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (!s_capeMesh)
            {
                string uvPath = Path.Combine(Assets, "cape.uv");
                byte[] raw = File.ReadAllBytes(uvPath);
                // 8 bytes per vertex: two 32-bit floats, u then v, read by BitConverter in the
                // machine's byte order. A 500-vertex mesh needs exactly 4000 bytes.
                if (raw.Length != 8 * smr.sharedMesh.vertexCount)
                {
                    throw new InvalidDataException("Lox cape UV count " + (raw.Length / 8)
                        + " vs mesh " + smr.sharedMesh.vertexCount);
                }
                Vector2[] uvs = new Vector2[raw.Length / 8];
                for (int i = 0; i < uvs.Length; i++)
                {
                    uvs[i] = new Vector2(System.BitConverter.ToSingle(raw, i * 8),
                        System.BitConverter.ToSingle(raw, i * 8 + 4));
                }
                // A copy, so the base cape's shared mesh keeps its own UVs. If this block throws,
                // s_capeMesh stays unset and the next cape row tries again.
                s_capeMesh = Object.Instantiate(smr.sharedMesh);
                s_capeMesh.uv = uvs;
            }
            smr.sharedMesh = s_capeMesh;
            // Each cape gets its own material so the base material is not changed. Scale and
            // offset are reset so the texture maps onto the UVs as given.
            Material mat = new Material(smr.sharedMaterial);
            mat.mainTexture = Texture(Path.Combine(Assets, row[1] + ".png"));
            mat.mainTextureScale = Vector2.one;
            mat.mainTextureOffset = Vector2.zero;
            smr.sharedMaterial = mat;

            ItemDrop.ItemData.SharedData shared = item.ItemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            // One variant, matching the single icon set below.
            shared.m_variants = 1;
            shared.m_icons = new[] { Icon(row[1]) };
            ItemDrop.ItemData.SharedData src = PrefabManager.Instance.GetPrefab("CapeLinen")
                .GetComponent<ItemDrop>().m_itemData.m_shared;
            // A new list, so later edits to this cape's modifiers do not reach the Linen Cape.
            shared.m_damageModifiers = new List<HitData.DamageModPair>(src.m_damageModifiers);
            shared.m_armor = src.m_armor;
            shared.m_armorPerLevel = src.m_armorPerLevel;
            shared.m_weight = src.m_weight;
            shared.m_equipStatusEffect = src.m_equipStatusEffect;
            shared.m_value = 0;
            ItemManager.Instance.AddItem(item);
        }

        // Tournament item: a clone of the base prefab with its own mesh hidden and our .obj meshes added.
        private static void RegisterItem(string[] row)
        {
            CustomItem item = new CustomItem(row[0], row[1],
                new ItemConfig { Name = row[2], Description = "Tournament equipment." });
            GameObject prefab = item.ItemPrefab;
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_icons = new[] { Icon(row[3]) };
            shared.m_value = 0;

            // Tier is the last character of the id: "vfest_lifting_stone_3" weighs 120. A
            // non-digit parses as 0 and clamps to 1 (40), and tiers above 4 weigh 160.
            if (row[0].StartsWith("vfest_lifting_stone_", System.StringComparison.Ordinal))
            {
                int tier;
                int.TryParse(row[0].Substring(row[0].Length - 1), out tier);
                shared.m_maxStackSize = 1;
                shared.m_weight = 40f * Mathf.Clamp(tier, 1, 4);
                shared.m_teleportable = false;
            }

            // The mesh folder assets/items/<id> is optional. Without it, or without an
            // "attach"/"model" child holding a MeshRenderer, the base look is kept.
            string dir = Path.Combine(Assets, Path.Combine("items", row[0]));
            if (Directory.Exists(dir))
            {
                Transform anchor = prefab.transform.Find("attach") ?? prefab.transform.Find("model");
                if (anchor != null)
                {
                    MeshRenderer[] mrs = anchor.GetComponentsInChildren<MeshRenderer>(true);
                    if (mrs.Length > 0)
                    {
                        // Taken before the base renderers are hidden; it is the template material
                        // for every added mesh.
                        Material look = mrs[0].sharedMaterial;
                        foreach (MeshRenderer mr in mrs)
                        {
                            mr.enabled = false;
                        }
                        foreach (string objPath in Directory.GetFiles(dir, "*.obj"))
                        {
                            string name = Path.GetFileNameWithoutExtension(objPath);
                            // The id prefix keeps same-named .obj files of different items apart.
                            // A file with no usable triangle gives null and is skipped; a bad
                            // index or number throws and fails the whole item.
                            Obj.Result res = Obj.Load(objPath, row[0] + name);
                            if (res == null)
                            {
                                continue;
                            }
                            GameObject go = new GameObject(name);
                            // worldPositionStays false puts the mesh at the anchor's origin, in
                            // the anchor's local space.
                            go.transform.SetParent(anchor, false);
                            go.layer = anchor.gameObject.layer;
                            go.AddComponent<MeshFilter>().sharedMesh = res.Mesh;
                            Material mat = new Material(look);
                            // Each .obj needs a same-named .png beside it. A missing one throws,
                            // and the item is then not added.
                            mat.mainTexture = Texture(Path.Combine(dir, name + ".png"));
                            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
                        }
                    }
                }
            }
            // Added last, so only fully set-up items reach ItemManager.
            ItemManager.Instance.AddItem(item);
        }
    }
}
