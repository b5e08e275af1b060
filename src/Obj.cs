using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace TorraRel
{
    // Minimal Wavefront .obj loader for the festival items. Blender space -> Unity (x, z, y),
    // n-gons fan-triangulated, the winding matched to the supplied normals, and Unity's own
    // tangent solver.
    internal static class Obj
    {
        /// <summary>
        /// Triangles counts emitted triangles; Reordered counts those whose corner order was
        /// swapped.
        /// </summary>
        internal sealed class Result
        {
            internal Mesh Mesh;
            internal int Triangles;
            internal int Reordered;
        }

        /// <summary>
        /// Swaps y and z: file (1, 2, 3) becomes (1, 3, 2). The swap mirrors the mesh, which is why
        /// winding is checked per triangle.
        /// </summary>
        internal static Vector3 Pos(float x, float y, float z)
        {
            return new Vector3(x, z, y);
        }

        // v[/vt[/vn]] per corner; large meshes switch to 32-bit indices.
        internal static Result Load(string path, string meshName)
        {
            List<Vector3> pos = new List<Vector3>();
            List<Vector3> nor = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            // v, n and t hold the output: three own corners per triangle, never shared, so vertex
            // count is three times the triangle count.
            List<Vector3> v = new List<Vector3>();
            List<Vector3> n = new List<Vector3>();
            List<Vector2> t = new List<Vector2>();
            List<int> tri = new List<int>();
            int reordered = 0;
            int triangles = 0;
            char[] ws = new[] { ' ', '\t' };
            // corner buffers for one face; grown for larger faces.
            int[] posIndex = new int[4], uvIndex = new int[4], normalIndex = new int[4];
            // The three corner slots of the current fan triangle, in output order.
            int[] k = new int[3];
            foreach (string line in File.ReadLines(path))
            {
                string ln = line.Trim();
                // Lines under two characters cannot hold a record, and '#' starts a comment.
                // Unknown keywords and short records are ignored.
                if (ln.Length < 2 || ln[0] == '#')
                {
                    continue;
                }
                string[] f = ln.Split(ws, StringSplitOptions.RemoveEmptyEntries);
                if (f[0] == "v" && f.Length >= 4)
                {
                    pos.Add(Pos(F(f[1]), F(f[2]), F(f[3])));
                }
                else if (f[0] == "vn" && f.Length >= 4)
                {
                    nor.Add(Pos(F(f[1]), F(f[2]), F(f[3])).normalized);
                }
                else if (f[0] == "vt" && f.Length >= 3)
                {
                    uv.Add(new Vector2(F(f[1]), F(f[2])));
                }
                else if (f[0] == "f" && f.Length >= 4)
                {
                    // Corners on this face; at least three, since f.Length >= 4.
                    int corners = f.Length - 1;
                    if (posIndex.Length < corners)
                    {
                        posIndex = new int[corners];
                        uvIndex = new int[corners];
                        normalIndex = new int[corners];
                    }
                    for (int i = 0; i < corners; i++)
                    {
                        string tok = f[i + 1];
                        int start = 0;
                        // Indices resolve against what has been read so far, so a reference to a
                        // later vertex throws FormatException. uvIndex and normalIndex are -1 when
                        // the corner has no vt or vn.
                        posIndex[i] = ReadIndex(tok, ref start, pos.Count);
                        uvIndex[i] = ReadOptionalIndex(tok, ref start, uv.Count);
                        normalIndex[i] = ReadOptionalIndex(tok, ref start, nor.Count);
                    }
                    // Fan from corner 0: a quad 0 1 2 3 gives (0,1,2) and (0,2,3).
                    for (int fan = 1; fan + 1 < corners; fan++)
                    {
                        k[0] = 0;
                        k[1] = fan;
                        k[2] = fan + 1;
                        Vector3 a = pos[posIndex[k[0]]];
                        Vector3 b = pos[posIndex[k[1]]];
                        Vector3 c = pos[posIndex[k[2]]];
                        Vector3 geom = Vector3.Cross(b - a, c - a);
                        // Skips near-zero-area triangles (cross length under 1e-7), which have no
                        // usable direction.
                        if (geom.sqrMagnitude < 1e-14f)
                        {
                            continue;
                        }
                        Vector3 want = Vector3.zero;
                        for (int w = 0; w < k.Length; w++)
                        {
                            if (normalIndex[k[w]] >= 0)
                            {
                                want += nor[normalIndex[k[w]]];
                            }
                        }
                        // Reached when no corner has a normal or they cancel out. Because Pos
                        // mirrors the mesh, a triangle wound counterclockwise in the file has its
                        // cross product pointing away from its front. The front is taken as -geom
                        // and the triangle is reversed.
                        if (want.sqrMagnitude < 1e-10f)
                        {
                            want = -geom;
                        }
                        bool flip = Vector3.Dot(geom, want) < 0f;
                        if (flip)
                        {
                            k[1] = fan + 1;
                            k[2] = fan;
                            reordered++;
                        }
                        triangles++;
                        // Face normal for corners without vn; it matches the emitted winding.
                        Vector3 face = flip ? -geom.normalized : geom.normalized;
                        for (int w = 0; w < k.Length; w++)
                        {
                            tri.Add(v.Count);
                            v.Add(pos[posIndex[k[w]]]);
                            n.Add(normalIndex[k[w]] >= 0 ? nor[normalIndex[k[w]]] : face);
                            // Corners without vt get UV (0, 0).
                            t.Add(uvIndex[k[w]] >= 0 ? uv[uvIndex[k[w]]] : Vector2.zero);
                        }
                    }
                }
            }
            // With no triangles at all, callers receive null instead of an empty mesh.
            if (tri.Count == 0)
            {
                return null;
            }
            Mesh mesh = new Mesh();
            mesh.name = meshName;
            // 16-bit indices stop at 65535. Above 65000 vertices (over about 21666 triangles) the
            // mesh switches to 32-bit.
            if (v.Count > 65000)
            {
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            }
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            mesh.SetUVs(0, t);
            mesh.SetTriangles(tri, 0);
            mesh.RecalculateBounds();
            // Tangents need the normals and UVs set above.
            mesh.RecalculateTangents();
            return new Result { Mesh = mesh, Triangles = triangles, Reordered = reordered };
        }

        private static float F(string s)
        {
            // Invariant culture, so "0.5" parses the same under any locale; a bad number throws
            // FormatException.
            return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        // "a/b/c": optional groups are absolute or negative, empty means absent.
        private static int ReadOptionalIndex(string token, ref int start, int count)
        {
            // Token ended, so the group is absent: "3" gives no UV and no normal.
            if (start >= token.Length)
            {
                return -1;
            }
            // Empty group: "3//5" skips the UV, then reads normal 5.
            if (token[start] == '/')
            {
                start++;
                return -1;
            }
            return ReadIndex(token, ref start, count);
        }

        private static int ReadIndex(string token, ref int start, int count)
        {
            int end = token.IndexOf('/', start);
            if (end < 0)
            {
                end = token.Length;
            }
            int value = 0;
            // Fast path for plain digits. A sign, another character, or a value that would pass
            // int.MaxValue leaves the group to int.Parse. int.Parse reads negatives and throws on
            // overflow or an empty group.
            bool digits = end > start;
            for (int i = start; digits && i < end; i++)
            {
                int c = token[i] - '0';
                if (c < 0 || c > 9 || value > (int.MaxValue - c) / 10)
                {
                    digits = false;
                }
                else
                {
                    value = value * 10 + c;
                }
            }
            if (!digits)
            {
                value = int.Parse(token.Substring(start, end - start), CultureInfo.InvariantCulture);
            }
            // Past the '/', or past the end when this group was last.
            start = end + 1;
            // Converts 1-based to 0-based; negatives count back from the end (-1 with 10 vertices
            // is 9). Index 0 maps to count and is rejected.
            int absolute = value > 0 ? value - 1 : count + value;
            if (absolute < 0 || absolute >= count)
            {
                throw new FormatException("index " + value + " out of range");
            }
            return absolute;
        }
    }
}
