/*
 * Loads OBJ meshes from a models folder and places them in the world as GameObjects that share one
 * mesh per id. TrySpawn asks Load for a model definition. Load finds the file through ModelPath
 * and skips files over the size limit. It parses the OBJ into a mesh with one submesh per
 * material, takes the materials from SharedMats, and applies an optional model.cfg and the per-id
 * scale from RenmetoConfig. Successful loads are cached by id and failures go into a miss set, so
 * neither is read from disk again until ClearCache empties both. Has and TrySpawn return false
 * while RenmetoConfig.ExternalModels is off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using RENMETO.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace RENMETO.Generation
{
    public static class ExternalModels
    {
        private const string modelsFolder = "GameData/RENMETO/PluginData/Models";
        /// <summary>
        /// 24 &lt;&lt; 20 is 24 MiB (25,165,824 bytes); larger files are skipped without being
        /// parsed.
        /// </summary>
        private const long maxFileBytes = 24L << 20;

        /// <summary>
        /// Null when KSP reports no application root, which makes ModelPath and ResolvePath return
        /// null as well.
        /// </summary>
        public static string RootPath
        {
            get
            {
                string root = KSPUtil.ApplicationRootPath;
                if (string.IsNullOrEmpty(root)) return null;
                return Path.Combine(root, modelsFolder);
            }
        }

        /// <summary>
        /// Returns the first candidate that exists: an override from RenmetoConfig, then
        /// &lt;root&gt;/&lt;id&gt;/model.obj, then &lt;root&gt;/&lt;id&gt;.obj. It returns null
        /// when none exists or the id is empty, and checks only that a file exists.
        /// </summary>
        public static string ModelPath(string id)
        {
            string root = RootPath;
            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(id)) return null;
            string overridden = ResolvePath(RenmetoConfig.ModelOverride(id));
            if (!string.IsNullOrEmpty(overridden)) return overridden;
            string folder = Path.Combine(Path.Combine(root, id), "model.obj");
            if (File.Exists(folder)) return folder;
            string flat = Path.Combine(root, id + ".obj");
            if (File.Exists(flat)) return flat;
            return null;
        }

        // An override path is absolute, or relative to the GameData folder,
        // the Models root, or the KSP folder — whichever one it names.
        private static string ResolvePath(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            // Surrounding whitespace and double quotes are stripped, so a quoted config value
            // still resolves.
            string trimmed = path.Trim().Trim('"');
            if (trimmed.Length == 0) return null;
            // A path that already exists as given, whether absolute or relative to the working
            // directory, is returned unchanged without being made absolute.
            if (File.Exists(trimmed)) return trimmed;

            string root = RootPath;
            if (string.IsNullOrEmpty(root)) return null;
            // GameData is three folders above the Models root (Models, PluginData, RENMETO).
            // Candidates are tried in this order, then the Models root, then the KSP folder, and
            // the first existing file is returned as a full path.
            string gameData = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(root)));
            string ksp = KSPUtil.ApplicationRootPath;

            List<string> candidates = new List<string>();
            if (!string.IsNullOrEmpty(gameData)) candidates.Add(Path.Combine(gameData, trimmed));
            candidates.Add(Path.Combine(root, trimmed));
            if (!string.IsNullOrEmpty(ksp)) candidates.Add(Path.Combine(ksp, trimmed));

            foreach (string candidate in candidates)
            {
                try
                {
                    // GetFullPath resolves the combined path to an absolute one. A candidate whose
                    // check throws is skipped.
                    if (File.Exists(candidate)) return Path.GetFullPath(candidate);
                }
                catch { }
            }
            return null;
        }

        public static bool Has(string id)
        {
            // Checks only that a file exists without parsing it, so Has can be true for a model
            // that TrySpawn then rejects for its size or content.
            if (!RenmetoConfig.ExternalModels) return false;
            return !string.IsNullOrEmpty(ModelPath(id));
        }

        public static bool TrySpawn(string id, Transform parent, Vector3 worldPos,
            Quaternion worldRot, float uniformScale, out GameObject go)
        {
            go = null;
            if (!RenmetoConfig.ExternalModels) return false;

            // Null covers a missing, oversized, empty or unparsable file alike.
            ModelDef def = Load(id);
            if (def == null) return false;

            go = new GameObject("lm_" + id + "_ext");
            go.transform.SetParent(parent, true);
            // The cfg offset is scaled along with the model and applied along world up, not along
            // the parent's up axis.
            go.transform.position = worldPos + Vector3.up * (def.offsetY * uniformScale);
            // The cfg rotation is applied in the model's own frame, after worldRot.
            go.transform.rotation = worldRot * Quaternion.Euler(def.euler);
            float scale = def.scale * uniformScale;
            // autoHeight replaces the scale from the cfg and RenmetoConfig. For example,
            // autoHeight 20 with a mesh 5 units tall and uniformScale 1 gives a scale of 20 / 5 =
            // 4.
            if (def.autoHeight > 0.01f && def.mesh.bounds.size.y > 0.01f)
                scale = def.autoHeight * uniformScale / def.mesh.bounds.size.y;
            go.transform.localScale = new Vector3(scale, scale, scale);

            // Every spawn of an id shares the cached mesh and materials, so editing them through
            // one instance changes all of them.
            go.AddComponent<MeshFilter>().sharedMesh = def.mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = def.mats;
            renderer.shadowCastingMode = ShadowCastingMode.On;
            renderer.receiveShadows = true;

            // Colliders are on unless a cfg turns them off. The collider is non-convex and uses
            // the full render mesh; if adding it fails, the failure is logged and the object is
            // still returned.
            if (def.colliders)
            {
                try
                {
                    MeshCollider col = go.AddComponent<MeshCollider>();
                    col.sharedMesh = def.mesh;
                    col.convex = false;
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[RENMETO] 外部模型 collider 失败 " + id + ": " + ex.Message);
                }
            }
            return true;
        }

        private static readonly Dictionary<string, ModelDef> cache =
            new Dictionary<string, ModelDef>();
        /// <summary>
        /// Ids that failed to resolve or load; Load returns null for them without touching the disk
        /// until ClearCache.
        /// </summary>
        private static readonly HashSet<string> missing = new HashSet<string>();

        /// <summary>
        /// Load builds one of these per id: the parsed mesh and its submesh materials, plus
        /// placement settings from model.cfg. Scale and colliders default to 1 and true when no cfg
        /// sets them.
        /// </summary>
        private sealed class ModelDef
        {
            public Mesh mesh;
            public Material[] mats;
            public float scale = 1f;
            public float autoHeight;
            public float offsetY;
            public Vector3 euler;
            public bool flipNormals;
            public bool colliders = true;
        }

        private static ModelDef Load(string id)
        {
            ModelDef cached;
            if (cache.TryGetValue(id, out cached)) return cached;
            if (missing.Contains(id)) return null;

            try
            {
                string path = ModelPath(id);
                if (string.IsNullOrEmpty(path))
                {
                    missing.Add(id);
                    return null;
                }
                // The file's existence is checked again, together with its size.
                FileInfo file = new FileInfo(path);
                if (!file.Exists || file.Length > maxFileBytes)
                {
                    Debug.LogWarning("[RENMETO] 外部模型过大或不存在, 跳过: " + path);
                    missing.Add(id);
                    return null;
                }

                ModelDef def = ParseModel(path);
                // A mesh with no vertices counts as a failed load and is recorded as missing.
                if (def == null || def.mesh == null || def.mesh.vertexCount == 0)
                {
                    missing.Add(id);
                    return null;
                }

                // The cfg is read from the folder of the resolved OBJ. For <id>/model.obj that is
                // <id>/model.cfg, for a flat <id>.obj it is model.cfg in the Models root itself,
                // and for an override it sits beside the override file.
                ApplyConfig(def, Path.Combine(Path.GetDirectoryName(path), "model.cfg"));
                float idScale = RenmetoConfig.ModelScale(id);
                // The per-id scale multiplies the cfg scale, so cfg scale 2 and ModelScale 1.5
                // give 3. Values within 0.001 of 1 are ignored.
                if (Math.Abs(idScale - 1f) > 0.001f) def.scale *= idScale;
                // TrySpawn reads these bounds to work out autoHeight.
                def.mesh.RecalculateBounds();
                // Flipping changes only normals and winding, so the bounds computed above stay
                // valid.
                if (def.flipNormals) FlipNormals(def.mesh);
                Debug.Log("[RENMETO] 外部模型已加载 " + id +
                    " verts=" + def.mesh.vertexCount + " scale=" + def.scale.ToString("F2"));
                cache[id] = def;
                return def;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[RENMETO] 外部模型加载失败 " + id + ": " + ex.Message);
                missing.Add(id);
                return null;
            }
        }

        private static void ApplyConfig(ModelDef def, string cfgPath)
        {
            if (!File.Exists(cfgPath)) return;
            ConfigNode root = ConfigNode.Load(cfgPath);
            if (root == null) return;
            // Settings may sit inside a RENMETO_MODEL node or at the top level of the file.
            ConfigNode node = root.GetNode("RENMETO_MODEL") ?? root;
            // scale keeps its current value when the key is absent, while autoHeight, offsetY and
            // the three rotations default to 0.
            def.scale = ReadFloat(node, "scale", def.scale);
            def.autoHeight = ReadFloat(node, "autoHeight", 0f);
            def.offsetY = ReadFloat(node, "offsetY", 0f);
            def.euler = new Vector3(
                ReadFloat(node, "rotationX", 0f),
                ReadFloat(node, "rotationY", 0f),
                ReadFloat(node, "rotationZ", 0f));
            def.flipNormals = ReadBool(node, "flipNormals", def.flipNormals);
            def.colliders = ReadBool(node, "colliders", def.colliders);
        }

        private static float ReadFloat(ConfigNode node, string key, float fallback)
        {
            if (!node.HasValue(key)) return fallback;
            float value;
            // Invariant culture makes "1.5" parse the same under every locale. An unparsable value
            // keeps the fallback instead of throwing.
            if (!float.TryParse(node.GetValue(key), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out value))
                return fallback;
            return value;
        }

        private static bool ReadBool(ConfigNode node, string key, bool fallback)
        {
            if (!node.HasValue(key)) return fallback;
            bool value;
            // bool.TryParse accepts only true and false, in any letter case, so values such as 1
            // or yes keep the fallback.
            if (!bool.TryParse(node.GetValue(key), out value)) return fallback;
            return value;
        }

        private static ModelDef ParseModel(string path)
        {
            // Raw v, vn and vt pools. Each face corner copies one entry from each into vpos, vnrm
            // and vuv, so faces never share vertices.
            List<Vector3> pos = new List<Vector3>(4096);
            List<Vector3> nrm = new List<Vector3>(4096);
            List<Vector2> uv = new List<Vector2>(4096);
            List<Vector3> vpos = new List<Vector3>(8192);
            List<Vector3> vnrm = new List<Vector3>(8192);
            List<Vector2> vuv = new List<Vector2>(8192);
            Dictionary<string, List<int>> groups =
                new Dictionary<string, List<int>>();
            // Gives the submesh order, which is the order in which each material name first
            // appears.
            List<string> materialOrder = new List<string>();
            List<int> current = null;
            bool hasNormals = false;

            using (StreamReader reader = new StreamReader(path))
            {
                string raw;
                while ((raw = reader.ReadLine()) != null)
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#') continue;
                    string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0) continue;
                    switch (parts[0])
                    {
                        case "v":
                            if (parts.Length >= 4)
                                pos.Add(new Vector3(ParseF(parts[1]), ParseF(parts[2]), ParseF(parts[3])));
                            break;
                        case "vn":
                            if (parts.Length >= 4)
                            {
                                nrm.Add(new Vector3(ParseF(parts[1]), ParseF(parts[2]), ParseF(parts[3])));
                                hasNormals = true;
                            }
                            break;
                        case "vt":
                            if (parts.Length >= 3)
                                uv.Add(new Vector2(ParseF(parts[1]), ParseF(parts[2])));
                            break;
                        case "usemtl":
                            // A usemtl without a name falls back to "trim", and reusing a name
                            // adds to that name's existing group.
                            string name = parts.Length >= 2 ? parts[1] : "trim";
                            if (!groups.TryGetValue(name, out current))
                            {
                                current = new List<int>(1024);
                                groups[name] = current;
                                materialOrder.Add(name);
                            }
                            break;
                        case "f":
                            if (parts.Length < 4) break;
                            // Faces before any usemtl line go to a "trim" group created on demand.
                            if (current == null)
                            {
                                if (!groups.TryGetValue("trim", out current))
                                {
                                    current = new List<int>(1024);
                                    groups["trim"] = current;
                                    materialOrder.Add("trim");
                                }
                            }
                            int first = vpos.Count;
                            for (int i = 1; i < parts.Length; i++)
                            {
                                string[] corner = parts[i].Split('/');
                                // A corner with a bad or out-of-range position index is dropped,
                                // and the fan below is built over the corners that remain.
                                int pi = ResolveIndex(corner[0], pos.Count);
                                if (pi < 0 || pi >= pos.Count) continue;
                                vpos.Add(pos[pi]);
                                // A normal is looked up only when the corner has a third field and
                                // a vn line has already been read; otherwise it is zero.
                                vnrm.Add(corner.Length > 2 && hasNormals
                                    ? ResolveNormal(corner[2], nrm) : Vector3.zero);
                                // A "p//n" corner has an empty second field and gets a zero UV.
                                vuv.Add(corner.Length > 1 && corner[1].Length > 0
                                    ? ResolveUv(corner[1], uv) : Vector2.zero);
                            }
                            int added = vpos.Count - first;
                            // Fans around the first kept corner, so n corners give n - 2
                            // triangles. A quad a b c d yields (b, c, a) and (c, d, a), each in
                            // the same cyclic order as the source, so the winding is kept.
                            for (int i = 2; i < added; i++)
                            {
                                current.Add(first + i - 1);
                                current.Add(first + i);
                                current.Add(first);
                            }
                            break;
                    }
                }
            }

            // A file with no usable face corners gives null, which Load records as missing.
            if (vpos.Count == 0) return null;
            ModelDef def;
            // hasNormals becomes true once any vn line appears anywhere in the file.
            if (!hasNormals)
            {
                Vector3[] verticesNoNormal = vpos.ToArray();
                Mesh meshNoNormals = new Mesh();
                // 16-bit indices reach only 65535, so larger meshes switch to 32-bit indices.
                meshNoNormals.indexFormat = verticesNoNormal.Length > 65000
                    ? IndexFormat.UInt32
                    : IndexFormat.UInt16;
                meshNoNormals.vertices = verticesNoNormal;
                meshNoNormals.uv = vuv.ToArray();
                meshNoNormals.subMeshCount = materialOrder.Count;
                for (int i = 0; i < materialOrder.Count; i++)
                {
                    meshNoNormals.SetTriangles(groups[materialOrder[i]].ToArray(), i);
                }
                // Because no vertices are shared between faces, the recalculated normals are flat
                // per face.
                meshNoNormals.RecalculateNormals();
                def = new ModelDef();
                def.mesh = meshNoNormals;
                def.mats = BuildMaterials(materialOrder);
                return def;
            }

            Vector3[] vertices = vpos.ToArray();
            Mesh mesh = new Mesh();
            mesh.indexFormat = vertices.Length > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.vertices = vertices;
            // Corners that had no normal keep a zero vector.
            mesh.normals = vnrm.ToArray();
            mesh.uv = vuv.ToArray();
            mesh.subMeshCount = materialOrder.Count;
            for (int i = 0; i < materialOrder.Count; i++)
                mesh.SetTriangles(groups[materialOrder[i]].ToArray(), i);
            def = new ModelDef();
            def.mesh = mesh;
            def.mats = BuildMaterials(materialOrder);
            return def;
        }

        // Maps OBJ material names to the shared detail materials.
        private static Material[] BuildMaterials(List<string> names)
        {
            Material[] mats = new Material[names.Count];
            for (int i = 0; i < names.Count; i++)
            {
                string name = names[i] ?? "trim";
                // Blender's .001 / .002 suffixes map to the same slot names.
                if (name.EndsWith(".001", StringComparison.Ordinal)) name = name.Substring(0, name.Length - 4);
                if (name.EndsWith(".002", StringComparison.Ordinal)) name = name.Substring(0, name.Length - 4);
                mats[i] = SharedMats.DetailMat(name);
            }
            return mats;
        }

        private static float ParseF(string s)
        {
            float v;
            // An unparsable number becomes 0 instead of failing the whole load.
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0f;
        }

        private static int ResolveIndex(string s, int count)
        {
            int v;
            if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) return -1;
            // OBJ indices start at 1, and negative ones count back from the entries read so far:
            // with 10 entries, 3 maps to 2 and -1 maps to 9. An index of 0 maps to count, which
            // callers reject as out of range, and unparsable text returns -1.
            return v > 0 ? v - 1 : count + v;
        }

        private static Vector3 ResolveNormal(string s, List<Vector3> normals)
        {
            int i = ResolveIndex(s, normals.Count);
            return i >= 0 && i < normals.Count ? normals[i] : Vector3.zero;
        }

        private static Vector2 ResolveUv(string s, List<Vector2> uvs)
        {
            int i = ResolveIndex(s, uvs.Count);
            return i >= 0 && i < uvs.Count ? uvs[i] : Vector2.zero;
        }

        /// <summary>
        /// Negates every normal and swaps the first and third index of each triangle, which
        /// reverses the winding so the other side faces outward with matching lighting.
        /// </summary>
        private static void FlipNormals(Mesh mesh)
        {
            Vector3[] normals = mesh.normals;
            for (int i = 0; i < normals.Length; i++) normals[i] = -normals[i];
            mesh.normals = normals;
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                int[] tris = mesh.GetTriangles(s);
                for (int i = 0; i < tris.Length; i += 3)
                {
                    int t = tris[i];
                    tris[i] = tris[i + 2];
                    tris[i + 2] = t;
                }
                mesh.SetTriangles(tris, s);
            }
        }

        // Drops cached models so the next spawn reloads them from disk.
        public static void ClearCache()
        {
            cache.Clear();
            // Emptying the miss set means ids that failed before are tried again.
            missing.Clear();
        }
    }
}
