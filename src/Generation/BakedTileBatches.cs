/*
 * Gathers triangles into per-material geometry lists, each capped in vertex count, and turns each
 * list into one mesh object under a tile root. Callers add geometry through Tri or TriOutward,
 * then run EmitRoutine as a coroutine, which builds the meshes, optionally adds colliders, yields
 * between objects and clears all collected state.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RENMETO.Generation
{
/// <summary>
/// Accumulates a tile's baked triangles into per-material batches and emits them as a few
/// combined meshes instead of one renderer per prop.
/// </summary>
public sealed class BakedTileBatches
{
    /// <summary>
    /// Holds one mesh's worth of geometry, where v, n and uv stay the same length and t holds three
    /// indices into them per triangle.
    /// </summary>
    sealed class Batch
    {
        public Material mat;
        public List<Vector3> v = new List<Vector3>(4096);
        public List<Vector3> n = new List<Vector3>(4096);
        public List<Vector2> uv = new List<Vector2>(4096);
        public List<int> t = new List<int>(8192);
    }
    readonly List<Batch> batches = new List<Batch>();
    /// <summary>
    /// Maps each material to its newest batch, the only one that still receives triangles; earlier
    /// batches for that material remain in batches.
    /// </summary>
    Dictionary<Material, Batch> tails = new Dictionary<Material, Batch>();
    /// <summary>
    /// Keeps each batch below the 65,535-vertex limit of Unity's default 16-bit mesh index format.
    /// </summary>
    const int MaxVertsPerBatch = 60000;

    int bakedCount = 0;

    Batch Get(Material m, int need)
    {
        if (m == null)
        {
            return null;
        }

        Batch b;
        // A tail that cannot take need more vertices, e.g. 59,999 plus 3, is left as is, and a new
        // batch replaces it as the tail.
        if (tails.TryGetValue(m, out b) && b != null && b.v.Count + need <= MaxVertsPerBatch)
        {
            return b;
        }

        b = new Batch();
        b.mat = m;
        batches.Add(b);
        tails[m] = b;
        return b;
    }

    static Vector3 FaceNormal(Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 ab = b - a;
        Vector3 ac = c - a;
        Vector3 n = new Vector3(
            ab.y * ac.z - ab.z * ac.y,
            ab.z * ac.x - ab.x * ac.z,
            ab.x * ac.y - ab.y * ac.x);
        float len2 = n.x * n.x + n.y * n.y + n.z * n.z;
        // The negated test also sends NaN lengths from non-finite points to the fallback, not only
        // near-zero areas.
        if (!(len2 > 1e-12f))
        {
            return Vector3.up;
        }

        return n / Mathf.Sqrt(len2);
    }

    public void Tri(Material m, Vector3 a, Vector3 b, Vector3 c, Vector2 uva, Vector2 uvb, Vector2 uvc)
    {
        Batch batch = Get(m, 3);
        if (batch == null)
        {
            return;
        }

        // Vertices are not shared between triangles, so each triangle keeps its own flat normal
        // and UVs.
        int i0 = batch.v.Count;
        batch.v.Add(a);
        batch.v.Add(b);
        batch.v.Add(c);
        Vector3 n = FaceNormal(a, b, c);
        batch.n.Add(n);
        batch.n.Add(n);
        batch.n.Add(n);
        batch.uv.Add(uva);
        batch.uv.Add(uvb);
        batch.uv.Add(uvc);
        batch.t.Add(i0);
        batch.t.Add(i0 + 1);
        batch.t.Add(i0 + 2);
    }

    /// <summary>
    /// Emits ABC if its geometric normal points along the outward hint, otherwise emits it reversed.
    /// </summary>
    public void TriOutward(Material m, Vector3 a, Vector3 b, Vector3 c, Vector2 uva, Vector2 uvb, Vector2 uvc, Vector3 outwardHint)
    {
        Vector3 ab = b - a;
        Vector3 ac = c - a;
        Vector3 n = new Vector3(
            ab.y * ac.z - ab.z * ac.y,
            ab.z * ac.x - ab.x * ac.z,
            ab.x * ac.y - ab.y * ac.x);
        // Swapping b and c, with their UVs, reverses the winding and flips the normal; a zero dot
        // product keeps the given order.
        if (n.x * outwardHint.x + n.y * outwardHint.y + n.z * outwardHint.z < 0)
        {
            Tri(m, a, c, b, uva, uvc, uvb);
        }
        else
        {
            Tri(m, a, b, c, uva, uvb, uvc);
        }
    }

    public HashSet<string> usedTexTypes = new HashSet<string>();

    public IEnumerator EmitRoutine(Transform tileRoot, bool addColliders, bool castShadows)
    {
        if (tileRoot == null)
        {
            batches.Clear();
            tails.Clear();
            yield break;
        }

        foreach (var b in batches)
        {
            if (b == null || b.t.Count == 0 || b.mat == null)
            {
                continue;
            }

            var me = new Mesh();
            me.name = "baked";
            me.SetVertices(b.v);
            me.SetNormals(b.n);
            me.SetUVs(0, b.uv);
            me.SetTriangles(b.t, 0);
            try { me.RecalculateBounds(); } catch { }
            var go = MeshObject.Add(tileRoot.gameObject, "baked_" + (bakedCount++), Vector3.zero, me, b.mat, true, null, null, castShadows);
            // Yields after each mesh so emitting is spread over frames.
            yield return null;
            if (go != null && addColliders)
            {
                try
                {
                    var mc = go.AddComponent<MeshCollider>();
                    mc.sharedMesh = me;
                    mc.convex = false;
                }
                catch { }
                yield return null;
            }
        }

        // Clearing lets the same instance collect the next tile.
        batches.Clear();
        tails.Clear();
    }
}
}
