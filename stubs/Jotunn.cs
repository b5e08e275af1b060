// Stand-in for Jotunn, the mod loader's helper library (it can't be had here): the configs,
// entities and managers the gear calls. Custom items are deep copies of the vanilla prefabs the
// host adds; the host raises OnVanillaPrefabsAvailable once they are all there.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    public class PieceTableConfig
    {
        public bool UseCategories { get; set; } = true;
        public bool CanRemovePieces { get; set; } = true;
    }

    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover;
        }
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        internal void Apply(GameObject prefab)
        {
            ItemDrop.ItemData.SharedData s = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            if (Name != null) s.m_name = Name;
            if (Description != null) s.m_description = Description;
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomPieceTable
    {
        public PieceTable PieceTable { get; }

        public CustomPieceTable(string name, PieceTableConfig config)
        {
            PieceTable = new GameObject(name).AddComponent<PieceTable>();
            PieceTable.m_useCategories = config.UseCategories;
            PieceTable.m_canRemovePieces = config.CanRemovePieces;
        }
    }

    public class CustomItem
    {
        public GameObject ItemPrefab { get; }

        // A copy of the named vanilla prefab under the new name, with the config applied.
        public CustomItem(string name, string basePrefabName, ItemConfig config)
        {
            GameObject source = Managers.PrefabManager.Instance.GetPrefab(basePrefabName);
            if (source == null || source.GetComponent<ItemDrop>() == null)
                throw new ArgumentException("no vanilla item prefab '" + basePrefabName + "'");
            ItemPrefab = UnityEngine.Object.Instantiate(source);
            ItemPrefab.name = name;
            config.Apply(ItemPrefab);
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();

        public void AddPrefab(GameObject prefab) { m_prefabs[prefab.name] = prefab; }

        public GameObject GetPrefab(string name)
        {
            GameObject p;
            return m_prefabs.TryGetValue(name, out p) ? p : null;
        }

        // Host side: the game's prefabs are all loaded.
        public static void RaiseVanillaPrefabsAvailable()
        {
            Action handler = OnVanillaPrefabsAvailable;
            if (handler != null) handler();
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        private readonly List<CustomPieceTable> m_tables = new List<CustomPieceTable>();
        public bool AddPieceTable(CustomPieceTable table) { m_tables.Add(table); return true; }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        private readonly Dictionary<string, CustomItem> m_items = new Dictionary<string, CustomItem>();

        public bool AddItem(CustomItem item)
        {
            m_items[item.ItemPrefab.name] = item;
            return true;
        }

        public CustomItem GetItem(string name)
        {
            CustomItem item;
            return m_items.TryGetValue(name, out item) ? item : null;
        }
    }
}
