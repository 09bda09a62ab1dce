using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RENMETO.Generation
{
    /// <summary>
    /// Accumulates tile geometry into per-material batches so a whole tile
    /// emits a handful of meshes instead of one GameObject per triangle.
    /// </summary>
    public sealed class BakedTileBatches
    {
        /// <summary>
        /// Index lists use direct vertex positions, so a batch's vertex count bounds every index in
        /// it.
        /// </summary>
        const int MaxVertsPerBatch = 60000;   // stays under 16-bit index limit

        // one vertex/normal/uv/index list per attribute per batch
        class Batch
        {
            public Material mat;
            public List<Vector3> v = new List<Vector3>(4096);
            public List<Vector3> n = new List<Vector3>(4096);
            public List<Vector2> uv = new List<Vector2>(4096);
            public List<int> t = new List<int>(8192);
        }

        int bakedCount;
        List<Batch> batches = new List<Batch>();
        Dictionary<Material, Batch> tails = new Dictionary<Material, Batch>();

        // open batch per material is tails[m]; finished batches stay in
        // batches until EmitRoutine realizes them.
        Batch Get(Material m, int need)
        {
            if (m == null) return null;
            Batch last;
            // A batch is reused only while it has room for the new vertices, so every batch stays
            // at or below the cap; with need 3, a batch holding 59998 vertices starts a new one.
            if (tails.TryGetValue(m, out last) && last != null &&
                last.v.Count + need <= MaxVertsPerBatch) return last;
            last = new Batch { mat = m };
            batches.Add(last);
            tails[m] = last;
            return last;
        }

        static Vector3 FaceNormal(Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a;
            var cross = new Vector3(ab.y * ac.z - ab.z * ac.y,
                                    ab.z * ac.x - ab.x * ac.z,
                                    ab.x * ac.y - ab.y * ac.x);
            float m2 = cross.x * cross.x + cross.y * cross.y + cross.z * cross.z;
            // Degenerate or near-zero-area triangles get an up-facing normal instead of a division
            // by a tiny length.
            return m2 > 1e-12f ? cross / Mathf.Sqrt(m2) : Vector3.up;
        }

        public void Tri(Material m,
                        Vector3 a, Vector3 b, Vector3 c,
                        Vector2 uva, Vector2 uvb, Vector2 uvc)
        {
            var bt = Get(m, 3); if (bt == null) return;
            int vi = bt.v.Count;
            bt.v.Add(a); bt.v.Add(b); bt.v.Add(c);
            var n = FaceNormal(a, b, c);
            // Each triangle gets its own three vertices carrying one flat normal, so faces are not
            // smoothed across shared edges.
            bt.n.Add(n); bt.n.Add(n); bt.n.Add(n);
            bt.uv.Add(uva); bt.uv.Add(uvb); bt.uv.Add(uvc);
            bt.t.Add(vi); bt.t.Add(vi + 1); bt.t.Add(vi + 2);
        }

        // fix winding so the face normal points along outwardHint
        public void TriOutward(Material m,
                               Vector3 a, Vector3 b, Vector3 c,
                               Vector2 uva, Vector2 uvb, Vector2 uvc,
                               Vector3 outwardHint)
        {
            Vector3 ab = b - a, ac = c - a;
            var cross = new Vector3(ab.y * ac.z - ab.z * ac.y,
                                    ab.z * ac.x - ab.x * ac.z,
                                    ab.x * ac.y - ab.y * ac.x);
            // Swapping b and c reverses the cross product, so the face normal then points along
            // the hint.
            if (Vector3.Dot(cross, outwardHint) < 0f)
                Tri(m, a, c, b, uva, uvc, uvb);
            else Tri(m, a, b, c, uva, uvb, uvc);
        }

        // Realize all batches as meshes under tileRoot, yielding a frame
        // after each mesh and after each collider.
        public IEnumerator EmitRoutine(Transform tileRoot, bool addColliders,
                                       bool castShadows)
        {
            // With no parent to attach meshes to, all pending geometry is discarded rather than
            // kept for a later call.
            if (tileRoot == null) { batches.Clear(); tails.Clear(); yield break; }
            foreach (var bt in batches)
            {
                // Batches with no triangles or no material produce no mesh; a null material is
                // already refused in Get, so such batches come only from outside Tri.
                if (bt == null || bt.t.Count == 0 || bt.mat == null) continue;
                // Batch.t already holds direct indices (written by Tri as
                // vi..vi+2), so the index list is bt.t as-is.
                var mesh = new Mesh();
                mesh.name = "baked";
                mesh.SetVertices(bt.v);
                mesh.SetNormals(bt.n);
                mesh.SetUVs(0, bt.uv);
                mesh.SetTriangles(bt.t, 0);
                try { mesh.RecalculateBounds(); } catch { }
                var go = MeshObject.Add(tileRoot.gameObject, "baked_" + bakedCount++,
                    Vector3.zero, mesh, bt.mat, true, null, null, castShadows);

                // Control returns to the caller for a frame here, so the batch list must not be
                // changed between steps of the routine.
                yield return null;   // spread mesh creation across frames

                if (go != null && addColliders)
                {
                    try
                    {
                        var mc = go.AddComponent<MeshCollider>();
                        mc.sharedMesh = mesh;
                        mc.convex = false;
                    }
                    catch { }
                    yield return null;   // spread MeshCollider baking across frames
                }
            }
            // Clearing both lists together keeps tails from pointing at batches that are no longer
            // pending.
            batches.Clear();
            tails.Clear();
        }

        public HashSet<string> usedTexTypes = new HashSet<string>();
    }
}
