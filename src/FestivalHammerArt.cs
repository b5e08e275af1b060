/*
 * Replaces the visible meshes of the festival hammer prefab with a mesh read from a bundled OBJ
 * file and a 512x512 PNG atlas. The native renderers stay on the prefab but are disabled, and
 * colliders are left alone. Apply gathers the enabled mesh renderers into one plan for the attach
 * branch and an optional plan for the rest of the prefab, measuring each plan's bounds in its
 * root's local space. ReadMesh builds the new mesh, and Prepare fits one hidden child per plan to
 * that plan's bounds. Renderers switch over only after every plan is prepared, and any exception
 * undoes the new objects and assets and re-enables the old renderers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Logging;
using UnityEngine;

namespace TorraRel
{
    // Adds the low-poly hammer mesh while keeping every native mesh as a hidden fallback.
    internal static class FestivalHammerArt
    {
        /// <summary>
        /// Name of the child added per plan and of the cloned material; if a child with this name
        /// already exists, Apply returns early, so a second call leaves the prefab as it is.
        /// </summary>
        private const string VisualName = "VFest_HammerArt";

        internal static void Apply(GameObject prefab, string assets)
        {
            if (prefab == null || prefab.name != "vfest_hammer") return;
            // Skipped when Unity runs without a graphics device, since there is nothing to render
            // the atlas or material with.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            // Declared outside the try so the catch can destroy whatever was created before a
            // failure.
            Mesh mesh = null; Texture2D atlas = null; Material material = null;
            var plans = new List<Plan>();
            try
            {
                // A child already named VisualName means the art was applied; this return happens
                // before anything is created, so there is nothing to undo.
                foreach (Transform existing in prefab.GetComponentsInChildren<Transform>(true))
                    if (existing.name == VisualName) return;
                // Only plain MeshRenderer branches are handled; a LOD group or skinned renderer
                // aborts to the catch, which keeps the native look.
                if (prefab.GetComponentsInChildren<LODGroup>(true).Length != 0
                    || prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length != 0)
                    throw new InvalidDataException("Unexpected Hammer LOD/skinned hierarchy");
                Transform attach = prefab.transform.Find("attach");
                if (attach == null) throw new InvalidDataException("Hammer attach missing");
                // The attach plan is required and always comes first, so plans[0].Old[0] below
                // exists; the second pass skips the attach subtree, so no renderer lands in both
                // plans.
                plans.Add(Collect(attach, null, true));
                Plan rest = Collect(prefab.transform, attach, false);
                if (rest != null) plans.Add(rest);

                string itemPath = Path.Combine(Path.Combine(assets, "items"), "vfest_hammer");
                mesh = ReadMesh(Path.Combine(itemPath, "festival_hammer.obj"));
                atlas = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                // LoadImage resizes the 2x2 placeholder to the PNG's real size; Apply(true, true)
                // then rebuilds the mip chain and drops the CPU-readable copy.
                if (!atlas.LoadImage(File.ReadAllBytes(Path.Combine(itemPath, "festival_hammer.png"))))
                    throw new InvalidDataException("Cannot decode festival_hammer.png");
                if (atlas.width != 512 || atlas.height != 512)
                    throw new InvalidDataException("Festival hammer atlas must be 512x512");
                atlas.name = "VFest_HammerAtlas"; atlas.wrapMode = TextureWrapMode.Clamp;
                atlas.filterMode = FilterMode.Bilinear; atlas.Apply(true, true);
                // The native material is cloned rather than edited, so its shader and settings
                // carry over while the original stays unchanged; a white tint and no normal map
                // let the atlas colours show as painted.
                Material source = plans[0].Old[0].sharedMaterial;
                if (source == null || !source.HasProperty("_MainTex")) throw new InvalidDataException("Hammer material lacks _MainTex");
                material = new Material(source); material.name = VisualName;
                material.mainTexture = atlas; material.mainTextureScale = Vector2.one; material.mainTextureOffset = Vector2.zero;
                if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
                if (material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap", null);
                material.DisableKeyword("_NORMALMAP");
                // Prepare runs for every plan before any renderer is disabled, so a throw in a
                // later plan leaves the native look fully drawn; held is true only for the attach
                // plan.
                foreach (Plan plan in plans) Prepare(plan, mesh, material, plan.Root == attach);
                foreach (Plan plan in plans) foreach (MeshRenderer old in plan.Old) old.enabled = false;
                foreach (Plan plan in plans) plan.New.SetActive(true);
                Plugin.Log.LogInfo("Festival hammer art: " + plans.Count + " distinct visual branch(es) replaced; native colliders retained.");
            }
            catch (Exception e)
            {
                // Rollback destroys the new children, re-enables every collected native renderer
                // and frees the assets made so far, so the prefab looks as it did before Apply.
                foreach (Plan plan in plans)
                {
                    if (plan.New != null) UnityEngine.Object.DestroyImmediate(plan.New);
                    foreach (MeshRenderer old in plan.Old) if (old != null) old.enabled = true;
                }
                if (material != null) UnityEngine.Object.DestroyImmediate(material);
                if (atlas != null) UnityEngine.Object.DestroyImmediate(atlas);
                if (mesh != null) UnityEngine.Object.DestroyImmediate(mesh);
                Plugin.Log.LogWarning("Festival hammer art: native look kept: " + e.Message);
            }
        }

        /// <summary>
        /// Gathers the enabled MeshRenderers under root, minus those inside skip, and measures the
        /// union of their vertex positions in root's local space. A renderer in an inactive branch
        /// below root throws, because it cannot be matched to a replacement. Returns null when
        /// nothing is found and required is false, and throws when required is true.
        /// </summary>
        private static Plan Collect(Transform root, Transform skip, bool required)
        {
            Plan plan = new Plan { Root = root };
            bool first = true;
            foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (skip != null && mr.transform.IsChildOf(skip)) continue;
                if (!mr.enabled) continue;
                Transform n = mr.transform;
                while (n != root && n.gameObject.activeSelf) n = n.parent;
                if (n != root) throw new InvalidDataException("Hidden alternate Hammer visual requires explicit mapping");
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null || mf.sharedMesh.vertexCount == 0) throw new InvalidDataException("Hammer renderer has no readable mesh");
                // Exactly one material per renderer is required because the first renderer's
                // material becomes the base of the new look.
                if (mr.sharedMaterials.Length != 1 || mr.sharedMaterial == null) throw new InvalidDataException("Unexpected multi-material Hammer visual");
                foreach (Vector3 source in mf.sharedMesh.vertices)
                {
                    // Each vertex goes from mesh space to world space to root space, so renderers
                    // at different depths share one frame.
                    Vector3 p = root.InverseTransformPoint(mf.transform.TransformPoint(source));
                    if (!Finite(p)) throw new InvalidDataException("Invalid native Hammer bounds");
                    // The first vertex seeds a zero-size box and Encapsulate grows it, so the box
                    // does not start at the default origin and wrongly include zero.
                    if (first) { plan.Bounds = new Bounds(p, Vector3.zero); first = false; }
                    else plan.Bounds.Encapsulate(p);
                }
                plan.Old.Add(mr);
            }
            if (first)
            {
                if (required) throw new InvalidDataException("No Hammer attach mesh");
                return null;
            }
            return plan;
        }

        /// <summary>
        /// Orients and scales the new mesh so its Y axis runs along the longest axis of the plan's
        /// bounds, its X axis along the longer remaining axis, and its height matches the bounds.
        /// Example: bounds size (0.1, 0.8, 0.2) gives up = 1 (y) and width = 2 (z), and a 0.5 m
        /// tall mesh then gets scale 1.6.
        /// </summary>
        private static void Prepare(Plan p, Mesh mesh, Material mat, bool held)
        {
            Vector3 min = p.Bounds.min, max = p.Bounds.max, size = p.Bounds.size;
            // On a tie for the longest axis, x wins, then y; the strict comparison for width keeps
            // the lower index on a tie.
            int up = (size.x >= size.y && size.x >= size.z) ? 0 : (size.y >= size.z ? 1 : 2), width = -1;
            for (int i = 0; i < 3; i++) if (i != up && (width < 0 || size[i] > size[width])) width = i;
            if (size[up] <= .01f) throw new InvalidDataException("Degenerate native Hammer bounds");
            // Up points toward the side of the origin that the bounds reach farther; for min -0.2
            // and max 0.6 along up, forward is +1.
            Vector3 forward = Vector3.zero; forward[up] = max[up] >= -min[up] ? 1 : -1;
            Vector3 side = Vector3.zero; side[width] = 1;
            // With forward as up and side cross forward as the look direction, the rotation's X
            // axis equals side, so mesh X lies along the width axis.
            Quaternion rotation = Quaternion.LookRotation(Vector3.Cross(side, forward), forward);
            float scale = size[up] / mesh.bounds.size.y;
            // For the held branch, when the bounds straddle the origin along up, the mesh origin
            // sits at the root origin; otherwise the scaled, rotated mesh centre is moved onto the
            // bounds centre.
            Vector3 pivot = held && min[up] < 0f && max[up] > 0f ? Vector3.zero
                : p.Bounds.center - rotation * (mesh.bounds.center * scale);
            // Created inactive and activated by Apply only after every plan is prepared.
            GameObject go = new GameObject(VisualName); p.New = go; go.SetActive(false);
            go.layer = p.Root.gameObject.layer; go.transform.SetParent(p.Root, false);
            go.transform.localPosition = pivot; go.transform.localRotation = rotation; go.transform.localScale = Vector3.one * scale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterial = mat;
            // Shadow settings are copied from the branch's first native renderer.
            mr.shadowCastingMode = p.Old[0].shadowCastingMode; mr.receiveShadows = p.Old[0].receiveShadows;
        }

        private static bool Finite(Vector3 p)
        {
            return !float.IsNaN(p.x) && !float.IsInfinity(p.x) && !float.IsNaN(p.y)
                && !float.IsInfinity(p.y) && !float.IsNaN(p.z) && !float.IsInfinity(p.z);
        }

        /// <summary>
        /// Parses a triangulated OBJ from its v, vt, vn and f lines and ignores other keywords.
        /// Each distinct v/vt/vn triple becomes one Unity vertex, deduplicated through map. Indices
        /// refer only to elements already read, so a face must come after the data it uses.
        /// </summary>
        private static Mesh ReadMesh(string path)
        {
            var pos = new List<Vector3>(); var nrm = new List<Vector3>(); var uvs = new List<Vector2>();
            var vp = new List<Vector3>(); var vn = new List<Vector3>(); var vu = new List<Vector2>();
            var tri = new List<int>(); var map = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (string raw in File.ReadLines(path))
            {
                string line = raw.Trim(); if (line.Length == 0 || line[0] == '#') continue;
                string[] t = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (t[0] == "v" || t[0] == "vn")
                {
                    if (t.Length != 4) throw new InvalidDataException("Expected three OBJ coordinates");
                    // X is negated to mirror the OBJ into Unity's left-handed space, and the
                    // triangle order is reversed below so faces still point outward after the
                    // mirror.
                    Vector3 read = new Vector3(-F(t[1]), F(t[2]), F(t[3]));
                    if (!Finite(read)) throw new InvalidDataException("Non-finite OBJ coordinate");
                    if (t[0] == "v") vp.Add(read); else { if (read.sqrMagnitude < 1e-12f) throw new InvalidDataException("Zero normal"); vn.Add(read.normalized); }
                }
                else if (t[0] == "vt")
                {
                    if (t.Length != 3) throw new InvalidDataException("Expected two UV coordinates");
                    float u = F(t[1]), v = F(t[2]);
                    if (float.IsNaN(u) || float.IsInfinity(u) || float.IsNaN(v) || float.IsInfinity(v)) throw new InvalidDataException("Non-finite UV");
                    vu.Add(new Vector2(u, v));
                }
                else if (t[0] == "f")
                {
                    if (t.Length != 4) throw new InvalidDataException("Hammer OBJ must be triangulated");
                    int[] face = new int[3];
                    for (int c = 0; c < 3; c++)
                    {
                        string[] slots = t[c + 1].Split('/');
                        if (slots.Length != 3 || slots[1].Length == 0 || slots[2].Length == 0)
                            throw new InvalidDataException("Every face requires v/vt/vn");
                        int i = Ix(slots[0], vp.Count), j = Ix(slots[1], vu.Count), k = Ix(slots[2], vn.Count);
                        string key = i + "/" + j + "/" + k; int index;
                        if (!map.TryGetValue(key, out index))
                        {
                            index = pos.Count; map.Add(key, index); pos.Add(vp[i]); nrm.Add(vn[k]); uvs.Add(vu[j]);
                        }
                        face[c] = index;
                    }
                    // The cross product follows the reversed winding that is stored below, so a
                    // positive dot with the summed shading normals means the stored triangle faces
                    // the way its normals point; zero-area faces and mismatches are rejected.
                    Vector3 geometric = Vector3.Cross(pos[face[2]] - pos[face[0]], pos[face[1]] - pos[face[0]]);
                    Vector3 shadingSum = nrm[face[0]] + nrm[face[1]] + nrm[face[2]];
                    if (geometric.sqrMagnitude < 1e-14f || Vector3.Dot(geometric, shadingSum) <= 0f)
                        throw new InvalidDataException("Degenerate face or winding/normal mismatch");
                    tri.Add(face[0]); tri.Add(face[2]); tri.Add(face[1]);
                }
            }
            // 30000 indices means 10000 triangles, and 65000 vertices stays under the 65535 limit
            // of the mesh's default 16-bit index format.
            if (tri.Count == 0 || tri.Count > 30000 || pos.Count > 65000) throw new InvalidDataException("Empty or oversized Hammer mesh");
            Mesh mesh = new Mesh(); mesh.name = "VFest_Hammer";
            try
            {
                mesh.SetVertices(pos); mesh.SetNormals(nrm); mesh.SetUVs(0, uvs);
                mesh.SetTriangles(tri, 0); mesh.RecalculateBounds(); mesh.RecalculateTangents();
                // Height in the mesh's own units must lie between 0.01 and 2, because Prepare
                // divides by it to get the scale.
                if (mesh.bounds.size.y <= .01f || mesh.bounds.size.y > 2f)
                    throw new InvalidDataException("Unexpected Hammer metre-scale bounds");
                return mesh;
            }
            catch { UnityEngine.Object.DestroyImmediate(mesh); throw; }
        }
        private static float F(string text) { return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture); }
        private static int Ix(string text, int count)
        {
            // OBJ indices are one-based, and negative ones count back from the end: with count 10,
            // "3" gives 2 and "-1" gives 9, while 0 or anything out of range throws.
            int i = int.Parse(text, CultureInfo.InvariantCulture), x = i > 0 ? i - 1 : count + i;
            if (i == 0 || x < 0 || x >= count) throw new InvalidDataException("OBJ index out of range");
            return x;
        }
        /// <summary>
        /// One visual branch: its root, the native renderers it hides, their bounds in root space,
        /// and the replacement child once Prepare has made it.
        /// </summary>
        private sealed class Plan
        {
            internal Transform Root; internal Bounds Bounds; internal GameObject New;
            internal List<MeshRenderer> Old = new List<MeshRenderer>();
        }
    }
}
