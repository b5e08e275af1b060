/*
 * Registers the festival items with Jotunn once vanilla prefabs are available: a hammer cloned
 * from the vanilla Hammer that opens its own piece table, one cape per row of capes.tsv and one
 * item per row of items.tsv. Bind must run first, because it creates the piece table and
 * subscribes Register. Textures come from the plugin's assets folder and are cached by path.
 * Registered counts each registration that finished without throwing, and a failing row is logged
 * and skipped without stopping the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace TorraRel
{
    // Festival gear: the hammer with its own piece table, capes and tournament items.
    internal static class Gear
    {
        internal const string TableName = "vfest_piece_table";
        /// <summary>
        /// Cape mesh carrying the replaced UVs, built by the first cape that gets past the UV check
        /// and then shared by every later cape.
        /// </summary>
        private static Mesh s_capeMesh;

        internal static PieceTable Table;
        /// <summary>
        /// Incremented once for the hammer and once per successful table row; it is read only for
        /// the summary log.
        /// </summary>
        internal static int Registered;

        private static string Assets
        {
            // The assets folder sits next to the plugin assembly.
            get { return Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), "assets"); }
        }

        // A custom piece table: the hammer carries it in the shared `m_buildPieces` slot.
        internal static void Bind()
        {
            CustomPieceTable cpt = new CustomPieceTable(TableName, new PieceTableConfig
            {
                UseCategories = false,
                CanRemovePieces = true,
            });
            PieceManager.Instance.AddPieceTable(cpt);
            // Kept so Register can assign it to the hammer's m_buildPieces.
            Table = cpt.PieceTable;
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        /// <summary>
        /// Cache keyed by full path, so rows naming the same file share one Texture2D; a file that
        /// fails to decode is not cached, so a later call tries it again.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> s_textures = new Dictionary<string, Texture2D>();

        private static Texture2D Texture(string path)
        {
            Texture2D tex;
            if (s_textures.TryGetValue(path, out tex)) return tex;
            tex = new Texture2D(2, 2);
            if (!tex.LoadImage(File.ReadAllBytes(path))) throw new InvalidDataException(path);
            tex.wrapMode = TextureWrapMode.Clamp;
            s_textures.Add(path, tex);
            return tex;
        }

        private static Sprite Icon(string key)
        {
            Texture2D tex = Texture(Path.Combine(Assets, key + "-icon.png"));
            // The sprite covers the whole texture with a centred pivot.
            return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height),
                new Vector2(0.5f, 0.5f));
        }

        private static void Register()
        {
            // Unsubscribe first so registration runs only once.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            try
            {
                ItemConfig hammer = new ItemConfig
                {
                    Name = "Festival Hammer",
                    Description = "Raise the tournament grounds.",
                    CraftingStation = "piece_workbench",
                    Requirements = new[]
                    {
                        new RequirementConfig("Wood", 3, 0, true),
                        new RequirementConfig("Stone", 2, 0, true),
                    },
                };
                // The second argument names the vanilla prefab to clone, here the Hammer.
                CustomItem item = new CustomItem("vfest_hammer", "Hammer", hammer);
                ItemDrop.ItemData.SharedData s = item.ItemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                s.m_buildPieces = Table;
                s.m_value = 0;
                // A missing or broken icon only keeps the cloned prefab's icon; the hammer is
                // still registered.
                try { s.m_icons = new[] { Icon("hammer") }; }
                catch (Exception e) { Plugin.Log.LogWarning("Festival Hammer icon: vanilla icon kept: " + e.Message); }
                // Applied before AddItem so the registered prefab already carries the new look;
                // Apply catches its own failures.
                FestivalHammerArt.Apply(item.ItemPrefab, Assets);
                ItemManager.Instance.AddItem(item);
                // A throw anywhere above skips the hammer but still lets the capes and items below
                // register.
                Registered++;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Festival Hammer: " + e.Message); }

            foreach (string line in Lines("capes.tsv")) Try(line, RegisterCape);
            foreach (string line in Lines("items.tsv")) Try(line, RegisterItem);
            Plugin.Log.LogInfo("Festival gear: " + Registered + " items registered.");
        }

        private static IEnumerable<string> Lines(string file)
        {
            string path = Path.Combine(Assets, file);
            // A missing file gives no rows and a warning.
            if (!File.Exists(path)) { Plugin.Log.LogWarning("Festival gear: " + path + " missing."); return new string[0]; }
            return File.ReadAllLines(path);
        }

        private static void Try(string line, Action<string[]> act)
        {
            // Blank or whitespace-only lines are skipped and not counted.
            if (String.IsNullOrEmpty(line.Trim())) return;
            string[] f = line.Split('\t');
            // Registered grows only when act returns; an exception logs the row's first field, its
            // id.
            try { act(f); Registered++; }
            catch (Exception e) { Plugin.Log.LogWarning("Festival gear " + f[0] + ": " + e.Message); }
        }

        /// <summary>
        /// Row fields are id, texture key and display name; the key names both key.png and
        /// key-icon.png.
        /// </summary>
        private static void RegisterCape(string[] row)
        {
            // Clone the lox cape, swap its UVs and texture; stats come from the linen cape.
            CustomItem item = new CustomItem(row[0], "CapeLox", new ItemConfig
            {
                Name = row[2],
                Description = "Woven for the Draravo games.",
            });
            SkinnedMeshRenderer smr = item.ItemPrefab.transform.Find("attach_skin")
                .GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (s_capeMesh == null)
            {
                // cape.uv holds two 4-byte floats per vertex, so its length must be 8 times the
                // lox cape's vertex count; on a mismatch s_capeMesh stays null and the next cape
                // row tries again.
                byte[] raw = File.ReadAllBytes(Path.Combine(Assets, "cape.uv"));
                if (raw.Length != 8 * smr.sharedMesh.vertexCount)
                    throw new InvalidDataException("Lox cape UV count " + raw.Length / 8
                        + " vs mesh " + smr.sharedMesh.vertexCount);
                Vector2[] uv = new Vector2[raw.Length / 8];
                for (int i = 0; i < uv.Length; i++)
                    uv[i] = new Vector2(BitConverter.ToSingle(raw, i * 8),
                        BitConverter.ToSingle(raw, i * 8 + 4));
                // The UVs go onto a copy, so the lox cape's own mesh keeps its UVs.
                s_capeMesh = UnityEngine.Object.Instantiate(smr.sharedMesh);
                s_capeMesh.uv = uv;
            }
            smr.sharedMesh = s_capeMesh;
            // A new material per cape keeps each texture separate while all capes share one mesh.
            Material m = new Material(smr.sharedMaterial);
            m.mainTexture = Texture(Path.Combine(Assets, row[1] + ".png"));
            m.mainTextureScale = Vector2.one;
            m.mainTextureOffset = Vector2.zero;
            smr.sharedMaterial = m;
            ItemDrop.ItemData.SharedData s = item.ItemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            // A single variant, matching the one texture and icon set here.
            s.m_variants = 1;
            s.m_icons = new[] { Icon(row[1]) };
            ItemDrop linenCape = PrefabManager.Instance.GetPrefab("CapeLinen").GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData linen = linenCape.m_itemData.m_shared;
            // The list itself is new, so adding or removing entries on this cape does not touch
            // the linen cape's list.
            s.m_damageModifiers = new List<HitData.DamageModPair>(linen.m_damageModifiers);
            s.m_armor = linen.m_armor; s.m_armorPerLevel = linen.m_armorPerLevel;
            s.m_weight = linen.m_weight; s.m_equipStatusEffect = linen.m_equipStatusEffect;
            s.m_value = 0;
            ItemManager.Instance.AddItem(item);
        }
        private static void RegisterItem(string[] row)
        {
            // id, prefab, display, icon. Lifting stones wear their weight.
            CustomItem item = new CustomItem(row[0], row[1], new ItemConfig
            {
                Name = row[2],
                Description = "Tournament equipment.",
            });
            GameObject g = item.ItemPrefab;
            ItemDrop.ItemData.SharedData s = g.GetComponent<ItemDrop>().m_itemData.m_shared;
            s.m_icons = new[] { Icon(row[3]) };
            s.m_value = 0;
            if (row[0].StartsWith("vfest_lifting_stone_", StringComparison.Ordinal))
            {
                // The id's last character is parsed as the stone number, and a non-digit leaves 0,
                // which the clamp lifts to 1. Example: vfest_lifting_stone_3 weighs 40 × 3 = 120,
                // and a stone numbered 7 is capped at 160.
                int stone; Int32.TryParse(row[0].Substring(row[0].Length - 1), out stone);
                s.m_maxStackSize = 1;
                s.m_weight = 40f * Mathf.Clamp(stone, 1, 4);
                s.m_teleportable = false;
            }
            // Authored models, when shipped, replace the hidden native meshes;
            // shared materials are never mutated.
            string dir = Path.Combine(Assets, Path.Combine("items", row[0]));
            if (Directory.Exists(dir))
            {
                // Looks for attach first, then model; a prefab with neither keeps its native look.
                Transform attach = g.transform.Find("attach") ?? g.transform.Find("model");
                if (attach != null)
                {
                    MeshRenderer[] renderers = attach.GetComponentsInChildren<MeshRenderer>(true);
                    if (renderers.Length > 0)
                    {
                        Material native = renderers[0].sharedMaterial;
                        // Every native renderer under that transform is disabled before the OBJ
                        // files are read.
                        foreach (MeshRenderer r in renderers) r.enabled = false;
                        foreach (string file in Directory.GetFiles(dir, "*.obj"))
                        {
                            string name = Path.GetFileNameWithoutExtension(file);
                            // Each OBJ gets its own child and material, and a null result skips
                            // that file; the mesh name joins the item id and the file name.
                            Obj.Result result = Obj.Load(file, row[0] + name);
                            if (result == null) continue;
                            GameObject shape = new GameObject(name);
                            shape.transform.SetParent(attach, false);
                            shape.layer = attach.gameObject.layer;
                            shape.AddComponent<MeshFilter>().sharedMesh = result.Mesh;
                            // Cloning the first native material keeps its shader; each model's
                            // texture is the PNG with the same base name as its OBJ.
                            Material m = new Material(native);
                            m.mainTexture = Texture(Path.Combine(dir, name + ".png"));
                            shape.AddComponent<MeshRenderer>().sharedMaterial = m;
                        }
                    }
                }
            }
            ItemManager.Instance.AddItem(item);
        }
    }
}
