/*
 * Picks, for each building, one of three meshes by camera distance: a box, a simplified shape or a
 * fully enriched shape. UpdateLodForTile collects every LodProxy under a tile root, including
 * inactive ones. It ranks them by height so that only the tallest heroCount may get the hero tier,
 * then gets each tier from PickTier and hands it to ApplyLod. ApplyLod falls back to a coarser
 * mesh when the finer one is null. Each proxy destroys its own distinct meshes when it is
 * destroyed.
 */
using System.Collections.Generic;
using RENMETO.Data;
using UnityEngine;

namespace RENMETO.Generation
{
    /// <summary>
    /// LOD proxy: three meshes (far=box, mid=whatever the original shape was and simplified,
    /// hero=original with full enrichment). MeshFilter.sharedMesh is swapped per LOD tier.
    /// </summary>
    public class LodProxy : MonoBehaviour
    {
        public BuildingKind kind;
        public float height;
        public Vector3 centroid;

        public Mesh farMesh;    // box
        public Mesh midMesh;    // original shape + simplified (may be null)
        public Mesh heroMesh;   // original shape + full enrichment (may be null)

        public Color col;
        public bool isLocal;

        private MeshFilter mf;
        private MeshRenderer mr;

        private void Awake()
        {
            mf = GetComponent<MeshFilter>();
            mr = GetComponent<MeshRenderer>();
        }

        /// <summary>
        /// tier: 0=far (box), 1=mid (simplified), 2=hero (full enrichment)
        /// </summary>
        public void ApplyLod(int tier)
        {
            // Components are fetched again here because Awake does not run on inactive objects,
            // and UpdateLodForTile also reaches inactive children.
            if (mf == null) mf = GetComponent<MeshFilter>();
            if (mr == null) mr = GetComponent<MeshRenderer>();
            if (mf == null) return;

            Mesh target = null;
            // With a null farMesh the target stays null, and the current mesh is left in place.
            if (tier == 0) target = farMesh;
            else if (tier == 1) target = midMesh != null ? midMesh : farMesh;
            else target = heroMesh != null ? heroMesh : (midMesh != null ? midMesh : farMesh);

            // Assigning only on change avoids needless sharedMesh writes on every update.
            if (target != null && mf.sharedMesh != target)
            {
                mf.sharedMesh = target;
            }
        }

        private void OnDestroy()
        {
            // Destroy per-building meshes
            if (farMesh != null)
            {
                try { Destroy(farMesh); }
                catch { }
            }
            // Tiers may share one Mesh, and each instance is destroyed only once.
            if (midMesh != null && midMesh != farMesh)
            {
                try { Destroy(midMesh); }
                catch { }
            }
            if (heroMesh != null && heroMesh != midMesh && heroMesh != farMesh)
            {
                try { Destroy(heroMesh); }
                catch { }
            }
            // Cleared only after all three checks, which compare against the originals.
            farMesh = null;
            midMesh = null;
            heroMesh = null;
        }
    }

    public static class LodManager
    {
        public static int PickTier(float dist, float detailMult, float lodSlider, float height, BuildingKind kind)
        {
            float farT = 3000f * detailMult;
            float midT = 1200f * detailMult;
            float heroT = 400f * detailMult;

            // A slider below 0.15 forces the box tier at every distance.
            if (lodSlider < 0.15f)
                return 0;

            // For sliders from 0.15 to below 0.4, the far cutoff shrinks to 2000 times detailMult.
            // A negative heroT switches off the check below it.
            if (lodSlider < 0.4f)
            {
                farT = 2000f * detailMult;
                heroT = -1f;
            }

            // With detailMult 1 and slider 0.8, a distance of 3500 gives tier 0, 800 or 500 gives
            // 1, and 300 gives 2. Tier 2 needs a slider of at least 0.6 and a distance of at most
            // 400 times detailMult.
            if (dist > farT) return 0;
            if (dist > midT) return 1;
            if (dist > heroT && heroT > 0f) return 1;
            if (lodSlider < 0.6f) return 1;
            return 2;
        }

        /// <summary>
        /// Picks a mesh tier for every proxy in the tile; only the heroCount tallest
        /// buildings may use the hero tier.
        /// </summary>
        public static void UpdateLodForTile(GameObject tileRoot, Vector3 camPos,
            float detailMult, float lodSlider, int heroCount)
        {
            if (tileRoot == null) return;

            var proxies = tileRoot.GetComponentsInChildren<LodProxy>(true);
            if (proxies == null || proxies.Length == 0) return;

            var ranked = new List<LodProxy>(proxies);
            // Sorts tallest first, so the first heroCount entries are the hero candidates.
            ranked.Sort((a, b) => b.height.CompareTo(a.height));

            var heroes = new HashSet<LodProxy>();
            // A heroCount of zero or less leaves the set empty, so no proxy keeps tier 2.
            for (int i = 0; i < Mathf.Min(heroCount, ranked.Count); i++)
                heroes.Add(ranked[i]);

            for (int i = 0; i < proxies.Length; i++)
            {
                var p = proxies[i];
                // centroid is overwritten with the proxy's current world position on each update.
                p.centroid = p.transform.position;
                float dist = Vector3.Distance(camPos, p.centroid);

                int tier = PickTier(dist, detailMult, lodSlider, p.height, p.kind);

                if (tier == 2 && !heroes.Contains(p))
                    tier = 1;

                p.ApplyLod(tier);
            }
        }

        public static bool InFrustum(Camera cam, Vector3 centroid, float radius)
        {
            // A null camera counts as visible.
            if (cam == null) return true;
            var planes = GeometryUtility.CalculateFrustumPlanes(cam);
            // The box spans radius on each side horizontally, with a fixed height of 200 centred
            // on the centroid.
            var bounds = new Bounds(centroid, new Vector3(radius * 2f, 200f, radius * 2f));
            return GeometryUtility.TestPlanesAABB(planes, bounds);
        }
    }
}
