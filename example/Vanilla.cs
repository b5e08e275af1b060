using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace Example
{
    // The game's prefabs the gear copies: Hammer, CapeLox, CapeLinen and the items.tsv bases.
    internal static class Vanilla
    {
        internal static void Add()
        {
            Material standard = new Material(Shader.Find("Standard"));
            PrefabManager.Instance.AddPrefab(Item("Hammer", "attach", Box(0.1f, 0.8f, 0.1f, 0.3f), standard, 2f));
            PrefabManager.Instance.AddPrefab(Item("Club", "attach", Box(0.1f, 0.9f, 0.1f, 0.35f), standard, 2f));
            GameObject lox = Item("CapeLox", null, null, standard, 4f);
            GameObject skin = new GameObject("attach_skin");
            skin.transform.SetParent(lox.transform, false);
            SkinnedMeshRenderer smr = skin.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = Grid(8);
            smr.sharedMaterial = standard;
            PrefabManager.Instance.AddPrefab(lox);
            GameObject linen = Item("CapeLinen", null, null, standard, 4f);
            ItemDrop.ItemData.SharedData s = linen.GetComponent<ItemDrop>().m_itemData.m_shared;
            s.m_armor = 1f;
            s.m_armorPerLevel = 1f;
            PrefabManager.Instance.AddPrefab(linen);
        }

        private static GameObject Item(string name, string attach, Mesh mesh, Material material, float weight)
        {
            GameObject go = new GameObject(name);
            go.AddComponent<ItemDrop>().m_itemData.m_shared.m_weight = weight;
            if (attach != null)
            {
                GameObject a = new GameObject(attach);
                a.transform.SetParent(go.transform, false);
                GameObject model = new GameObject("model");
                model.transform.SetParent(a.transform, false);
                model.AddComponent<MeshFilter>().sharedMesh = mesh;
                model.AddComponent<MeshRenderer>().sharedMaterial = material;
            }
            return go;
        }

        private static Mesh Box(float sx, float sy, float sz, float centerY)
        {
            List<Vector3> v = new List<Vector3>();
            for (int i = 0; i < 8; i++)
                v.Add(new Vector3((i & 1) == 0 ? -sx / 2 : sx / 2, centerY + ((i & 2) == 0 ? -sy / 2 : sy / 2), (i & 4) == 0 ? -sz / 2 : sz / 2));
            Mesh m = new Mesh();
            m.SetVertices(v);
            m.RecalculateBounds();
            return m;
        }

        private static Mesh Grid(int n)
        {
            List<Vector3> v = new List<Vector3>();
            for (int j = 0; j < n; j++) for (int i = 0; i < n; i++) v.Add(new Vector3(i * 0.1f, -j * 0.15f, 0f));
            Mesh m = new Mesh();
            m.SetVertices(v);
            m.RecalculateBounds();
            return m;
        }
    }
}
