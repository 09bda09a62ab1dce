using System.Collections.Generic;
using RENMETO.Core;
using RENMETO.Streaming;
using UnityEngine;

namespace RENMETO.Generation
{
    /// <summary>
    /// Structures that get a model of their own instead of an extruded footprint: the player's OBJ
    /// model where ExternalModels resolves one, else a plain built-in mesh.
    /// </summary>
    public static class LandmarkBuilder
    {
        public sealed class LandmarkDef
        {
            /// <summary>Keys the model override and scale, and Models/&lt;id&gt;/model.obj.</summary>
            public string id;
            public string name;
            public double lat, lon;
            /// <summary>The body the landmark stands on; null means the home body.</summary>
            public string body;
            /// <summary>Footprints within this many metres (before the world scale) are left out.</summary>
            public double siteRadius;
        }

        public static readonly LandmarkDef Beagle2 = new LandmarkDef
        {
            id = "beagle2", name = "Beagle 2", lat = 11.5265, lon = 90.4295, body = "Mars", siteRadius = 5.0
        };

        /// <summary>Every landmark the mod defines, in the window's order.</summary>
        public static readonly LandmarkDef[] All = { Beagle2 };

        /// <summary>
        /// Adds the home-body landmarks whose site this tile owns, on the same half-open square as
        /// the tile's own footprints, and returns true when it added any.
        /// </summary>
        public static bool TryGetLandmarksForTile(double tileLat, double tileLon, double halfSize, List<LandmarkDef> result)
        {
            bool added = false;
            foreach (LandmarkDef def in All)
            {
                if (def.body != null) continue;
                var site = new List<double[]> { new[] { def.lat, def.lon } };
                if (TileStreamer.IsOwnedByTile(site, tileLat, tileLon, halfSize))
                {
                    result.Add(def);
                    added = true;
                }
            }
            return added;
        }

        /// <summary>True inside a home-body landmark's site.</summary>
        public static bool IsExcluded(double lat, double lon)
        {
            foreach (LandmarkDef def in All)
            {
                if (def.body != null) continue;
                if (CoordinateConverter.HaversineDist(lat, lon, def.lat, def.lon) < CoordinateConverter.ScaleMeters((float)def.siteRadius))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Places the landmark's model on its site on the given body, radial up, under parent.
        /// Null on failure.
        /// </summary>
        public static GameObject Spawn(LandmarkDef def, Transform parent, CelestialBody body)
        {
            if (def == null || parent == null || body == null) return null;
            Vector3d site = CoordinateConverter.GetTerrainSurfacePositionPrecise(body, def.lat, def.lon);
            Vector3d up = (site - body.position).normalized;
            Vector3 worldPos = site.ToVector3();
            Quaternion worldRot = Quaternion.FromToRotation(Vector3.up, up.ToVector3());
            float scale = CoordinateConverter.ScaleMeters(1f);

            GameObject go;
            if (ExternalModels.Has(def.id) && ExternalModels.TrySpawn(def.id, parent, worldPos, worldRot, scale, out go))
                return go;

            go = new GameObject("lm_" + def.id);
            go.transform.SetParent(parent, false);
            go.transform.position = worldPos;
            go.transform.rotation = worldRot;
            // The built-in model (Beagle 2: a low disc with four flat solar panels around it), in
            // the landmark's local frame, y up.
            var acc = new BakedTileBatches();
            BuildingMeshBuilder.AppendCylinder(acc, SharedMats.DetailMat("trim"), Vector3.zero, 0.33f * scale, 0.12f * scale, 16);
            for (int i = 0; i < 4; i++)
            {
                float a = i * Mathf.PI * 0.5f;
                Vector3 center = new Vector3(Mathf.Cos(a) * 0.62f * scale, 0.03f * scale, Mathf.Sin(a) * 0.62f * scale);
                BuildingMeshBuilder.AppendBox(acc, SharedMats.DetailMat("glass"), center, new Vector3(0.5f * scale, 0.02f * scale, 0.5f * scale));
            }
            var emit = acc.EmitRoutine(go.transform, false, true);
            while (emit.MoveNext()) { }
            return go;
        }
    }
}
