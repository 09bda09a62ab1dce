// Stand-in for the Unity engine: Mesh (vertex, normal, uv and triangle data with bounds and CombineMeshes) and
// CombineInstance. The data is kept as set and handed back as copies.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct CombineInstance
    {
        public Mesh mesh { get; set; }

        public Matrix4x4 transform { get; set; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] verticesValue = new Vector3[0];
        private Vector3[] normalsValue = new Vector3[0];
        private Vector2[] uvValue = new Vector2[0];
        private readonly List<int[]> subMeshes = new List<int[]> { new int[0] };
        private Bounds boundsValue;

        public Mesh()
        {
        }

        public Rendering.IndexFormat indexFormat { get; set; } = Rendering.IndexFormat.UInt16;

        public Vector3[] vertices
        {
            get { return (Vector3[])verticesValue.Clone(); }
            set { verticesValue = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])normalsValue.Clone(); }
            set { normalsValue = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        }

        public Vector2[] uv
        {
            get { return (Vector2[])uvValue.Clone(); }
            set { uvValue = value == null ? new Vector2[0] : (Vector2[])value.Clone(); }
        }

        public int vertexCount { get { return verticesValue.Length; } }

        /// <summary>The number of triangle lists; setting it keeps the lists below the new count.</summary>
        public int subMeshCount
        {
            get { return subMeshes.Count; }
            set
            {
                int count = value < 1 ? 1 : value;
                while (subMeshes.Count > count) subMeshes.RemoveAt(subMeshes.Count - 1);
                while (subMeshes.Count < count) subMeshes.Add(new int[0]);
            }
        }

        /// <summary>All triangle lists one after another; setting it makes a single list.</summary>
        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (int[] list in subMeshes) all.AddRange(list);
                return all.ToArray();
            }
            set
            {
                subMeshes.Clear();
                subMeshes.Add(value == null ? new int[0] : (int[])value.Clone());
            }
        }

        /// <summary>The box last computed by RecalculateBounds (or CombineMeshes).</summary>
        public Bounds bounds { get { return boundsValue; } }

        public void SetVertices(List<Vector3> inVertices)
        {
            verticesValue = inVertices.ToArray();
        }

        public void SetNormals(List<Vector3> inNormals)
        {
            normalsValue = inNormals.ToArray();
        }

        /// <summary>Only channel 0 (uv) is kept.</summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0) uvValue = uvs.ToArray();
        }

        public void SetTriangles(List<int> triangles, int submesh)
        {
            SetTriangles(triangles.ToArray(), submesh);
        }

        /// <summary>Sets one triangle list; the list count grows to hold submesh if needed.</summary>
        public void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh >= subMeshes.Count) subMeshCount = submesh + 1;
            subMeshes[submesh] = (int[])triangles.Clone();
        }

        /// <summary>A copy of one triangle list.</summary>
        public int[] GetTriangles(int submesh)
        {
            return (int[])subMeshes[submesh].Clone();
        }

        public void GetVertices(List<Vector3> vertices)
        {
            vertices.Clear();
            vertices.AddRange(verticesValue);
        }

        /// <summary>The axis-aligned box around all vertices (an empty box at the origin when there are none).</summary>
        public void RecalculateBounds()
        {
            if (verticesValue.Length == 0)
            {
                boundsValue = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 min = verticesValue[0];
            Vector3 max = verticesValue[0];
            foreach (Vector3 v in verticesValue)
            {
                if (v.x < min.x) min.x = v.x;
                if (v.y < min.y) min.y = v.y;
                if (v.z < min.z) min.z = v.z;
                if (v.x > max.x) max.x = v.x;
                if (v.y > max.y) max.y = v.y;
                if (v.z > max.z) max.z = v.z;
            }
            boundsValue = Bounds.FromMinMax(min, max);
        }

        /// <summary>Each vertex normal is the normalized sum of the (area-weighted) normals of its triangles.</summary>
        public void RecalculateNormals()
        {
            Vector3[] sums = new Vector3[verticesValue.Length];
            foreach (int[] list in subMeshes)
            {
                for (int i = 0; i + 2 < list.Length; i += 3)
                {
                    int a = list[i], b = list[i + 1], c = list[i + 2];
                    if (a < 0 || b < 0 || c < 0 || a >= sums.Length || b >= sums.Length || c >= sums.Length) continue;
                    Vector3 n = Vector3.Cross(verticesValue[b] - verticesValue[a], verticesValue[c] - verticesValue[a]);
                    sums[a] += n;
                    sums[b] += n;
                    sums[c] += n;
                }
            }
            for (int i = 0; i < sums.Length; i++) sums[i] = sums[i].normalized;
            normalsValue = sums;
        }

        /// <summary>
        /// Replaces this mesh's data with the given meshes one after another, each moved by its CombineInstance
        /// transform when useMatrices is set (normals by the matrix's inverse transpose). mergeSubMeshes gives one
        /// triangle list, otherwise one list per instance. Normals and uvs are kept when any source has them (zero
        /// for a source without). Bounds are recalculated.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices, bool hasLightmapData)
        {
            List<Vector3> verts = new List<Vector3>();
            List<Vector3> norms = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int[]> lists = new List<int[]>();
            List<int> merged = new List<int>();
            bool anyNormals = false, anyUvs = false;
            foreach (CombineInstance ci in combine)
            {
                if ((object)ci.mesh == null) continue;
                if (ci.mesh.normalsValue.Length == ci.mesh.verticesValue.Length && ci.mesh.normalsValue.Length > 0) anyNormals = true;
                if (ci.mesh.uvValue.Length == ci.mesh.verticesValue.Length && ci.mesh.uvValue.Length > 0) anyUvs = true;
            }
            foreach (CombineInstance ci in combine)
            {
                Mesh m = ci.mesh;
                if ((object)m == null) continue;
                int offset = verts.Count;
                Matrix4x4 matrix = ci.transform;
                bool hasNormals = m.normalsValue.Length == m.verticesValue.Length;
                bool hasUvs = m.uvValue.Length == m.verticesValue.Length;
                for (int i = 0; i < m.verticesValue.Length; i++)
                {
                    verts.Add(useMatrices ? matrix.MultiplyPoint3x4(m.verticesValue[i]) : m.verticesValue[i]);
                    if (anyNormals)
                    {
                        Vector3 n = hasNormals ? m.normalsValue[i] : Vector3.zero;
                        norms.Add(useMatrices && hasNormals ? matrix.TransformNormal(n) : n);
                    }
                    if (anyUvs) uvs.Add(hasUvs ? m.uvValue[i] : Vector2.zero);
                }
                List<int> tris = mergeSubMeshes ? merged : new List<int>();
                foreach (int[] list in m.subMeshes)
                {
                    foreach (int index in list) tris.Add(index + offset);
                }
                if (!mergeSubMeshes) lists.Add(tris.ToArray());
            }
            if (mergeSubMeshes) lists.Add(merged.ToArray());
            if (lists.Count == 0) lists.Add(new int[0]);

            verticesValue = verts.ToArray();
            normalsValue = norms.ToArray();
            uvValue = uvs.ToArray();
            subMeshes.Clear();
            subMeshes.AddRange(lists);
            RecalculateBounds();
        }
    }
}
