/*
 * Calls the mod's classes directly in this process, with KSPUtil.ApplicationRootPath pointed at a
 * fresh temporary folder for each test. The tests check the rules the game runs rely on: settings
 * saved and loaded through settings.cfg and pushed to the cache and client, text lookup and its
 * fallbacks, height parsing and building classing, footprint placement in a tile frame, OBJ
 * loading, and where Beagle 2 may appear. Many of these members are static, so tests set back what
 * they change before leaving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RENMETO.Core;
using RENMETO.Data;
using RENMETO.Generation;
using UnityEngine;
using Xunit;

namespace RENMETO.Tests
{
    /// <summary>
    /// Tests in this collection share static state such as RenmetoConfig and
    /// KSPUtil.ApplicationRootPath, so they must not run at the same time.
    /// </summary>
    [CollectionDefinition("InProcess", DisableParallelization = true)]
    public class InProcess { }

    /// <summary>The rules the jobs rest on, run in this process against the stand-ins.</summary>
    [Collection("InProcess")]
    public class RuleTests : IDisposable
    {
        /// <summary>
        /// xUnit builds one RuleTests object per test, so each test gets its own folder; Dispose
        /// deletes it.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "renmeto-rules-" + Guid.NewGuid().ToString("N"));

        public RuleTests()
        {
            Directory.CreateDirectory(root);
            // Paths under the root resolve into this folder, as the settings.cfg path built below
            // shows.
            KSPUtil.ApplicationRootPath = root + "/";
        }

        public void Dispose()
        {
            // Resets the engine and the language, which tests change, then removes the folder with
            // everything the test wrote.
            StandInEngine.Reset();
            RenmetoConfig.Language = "auto";
            Directory.Delete(root, true);
        }

        [Fact]
        public void WindowSettingsRoundTripThroughSettingsCfgAndReachTheCache()
        {
            RenmetoConfig.MemoryCacheTiles = 200;
            RenmetoConfig.StrictTls = false;
            RenmetoConfig.SetModelOverride("beagle2", "Models/b2.obj");
            RenmetoConfig.SetModelScale("beagle2", 2.5f);
            // Save writes the changed values; the next block overwrites them in memory, so only a
            // real reload can bring them back.
            RenmetoConfig.Save();

            RenmetoConfig.MemoryCacheTiles = 8;
            RenmetoConfig.StrictTls = true;
            RenmetoConfig.SetModelOverride("beagle2", "");
            RenmetoConfig.SetModelScale("beagle2", 1f);
            RenmetoConfig.Load();
            // Apply pushes the loaded values out: the memory-tile count goes to TileCache and the
            // TLS flag to OverpassClient, both checked below.
            RenmetoConfig.Apply();

            Assert.Equal(200, RenmetoConfig.MemoryCacheTiles);
            Assert.False(RenmetoConfig.StrictTls);
            Assert.Equal("Models/b2.obj", RenmetoConfig.ModelOverride("beagle2"));
            Assert.Equal(2.5f, RenmetoConfig.ModelScale("beagle2"));
            // A landmark with no scale set reads as 1.
            Assert.Equal(1f, RenmetoConfig.ModelScale("other"));
            Assert.Equal(200, TileCache.GetMemoryTiles());
            Assert.False(OverpassClient.StrictTls);

            // A key the file lacks keeps the value in use.
            string cfg = Path.Combine(root, "GameData/RENMETO/PluginData/settings.cfg");
            // The file holds only diskCacheMb, so Load changes that value and leaves
            // MemoryCacheTiles at 200.
            File.WriteAllText(cfg, "RENMETOSettings\n{\n\tdiskCacheMb = 64\n}\n");
            RenmetoConfig.Load();
            Assert.Equal(64, RenmetoConfig.DiskCacheMb);
            Assert.Equal(200, RenmetoConfig.MemoryCacheTiles);

            // Sets these statics to fixed values and applies them, so later tests in this process
            // do not inherit 200 tiles, a model override or strict TLS turned off.
            RenmetoConfig.MemoryCacheTiles = 96;
            RenmetoConfig.DiskCacheMb = 512;
            RenmetoConfig.StrictTls = true;
            RenmetoConfig.SetModelOverride("beagle2", null);
            RenmetoConfig.SetModelScale("beagle2", 1f);
            RenmetoConfig.Apply();
        }

        [Fact]
        public void TextsFallBackToEnglishThenTheKeyAndAutoFollowsTheGame()
        {
            RenmetoConfig.Language = "auto";
            // On auto, the game's language is followed only where a text table exists: zh-cn has
            // one, de-de has none, and en-us maps to en, so both of the last two read as en.
            KSP.Localization.Localizer.CurrentLanguage = "zh-cn";
            Assert.Equal("zh-cn", RenmetoLoc.CurrentLanguage);
            Assert.Equal("保存", RenmetoLoc.Get("RENMETO_Save"));
            KSP.Localization.Localizer.CurrentLanguage = "de-de";
            Assert.Equal("en", RenmetoLoc.CurrentLanguage);
            KSP.Localization.Localizer.CurrentLanguage = "en-us";
            Assert.Equal("en", RenmetoLoc.CurrentLanguage);

            RenmetoConfig.Language = "fr";
            // fr has no text for this key, so the English text is used; a key missing from every
            // table comes back as itself.
            Assert.Equal("Save", RenmetoLoc.Get("RENMETO_Save"));
            Assert.Equal("RENMETO_Nothing", RenmetoLoc.Get("RENMETO_Nothing"));
            // Format fills the template's placeholder, with 1.5f printing two decimals; with no
            // arguments the template comes back unchanged, placeholder included.
            Assert.Equal("Scale: 1.50", RenmetoLoc.Format("RENMETO_ModelScale", 1.5f));
            Assert.Equal("Memory tiles: {0}", RenmetoLoc.Format("RENMETO_MemoryTiles"));
        }

        [Fact]
        public void HeightTagsAreReadInMetresFeetAndLevelsInTurn()
        {
            // A foot mark converts at 0.3048, so 30 ft becomes 9.144 m.
            Assert.Equal(9.144f, OsmTags.ParseHeight(Tags("height", "30'"), "house"), 3);
            // A comma decimal and a trailing unit are accepted, so "10,5 m" reads as 10.5.
            Assert.Equal(10.5f, OsmTags.ParseHeight(Tags("height", "10,5 m"), "house"), 3);
            // With both tags present the result is 22 from building:height, not 1 from height.
            Assert.Equal(22f, OsmTags.ParseHeight(Tags("height", "1", "building:height", "22"), "house"), 3);
            // Four levels at 3 m each give 12 m.
            Assert.Equal(12f, OsmTags.ParseHeight(Tags("building:levels", "4"), "house"), 3);
            // 2000 m is not kept for a skyscraper; the result falls back into the range 60 to 140
            // m.
            float fallback = OsmTags.ParseHeight(Tags("height", "2000"), "skyscraper");
            Assert.InRange(fallback, 60f, 140f);
        }

        [Fact]
        public void BuildingsAreClassedByTagThenByHeightAndUntaggedHeightsAreCut()
        {
            // The tag is trimmed and matched without regard to case, so "Retail " is commercial; a
            // plain yes is classed by height, with 60 m a skyscraper and 6 m a house.
            Assert.Equal("commercial", OsmTags.ClassifyBuilding(Tags("building", "Retail "), 5f));
            Assert.Equal("skyscraper", OsmTags.ClassifyBuilding(Tags("building", "yes"), 60f));
            Assert.Equal("house", OsmTags.ClassifyBuilding(Tags("building", "yes"), 6f));

            var untagged = new BuildingData { id = 12345, height = 30, tags = Tags("building", "house") };
            // With no height tag, a house's stored 30 m is replaced: the expected value is 5 +
            // 0.45 × 4 = 6.8 m.
            Assert.Equal(5f + 0.45f * 4f, BuildingClassifier.HeightFor(untagged, BuildingKind.House), 3);
            var tagged = new BuildingData { id = 12345, height = 30, tags = Tags("building", "house", "height", "30") };
            // A height tag keeps the 30 m, and an apartments building keeps its stored 16 m even
            // without a tag.
            Assert.Equal(30f, BuildingClassifier.HeightFor(tagged, BuildingKind.House), 3);
            var apartments = new BuildingData { id = 12345, height = 16, tags = Tags("building", "apartments") };
            Assert.Equal(16f, BuildingClassifier.HeightFor(apartments, BuildingKind.Residential), 3);
        }

        [Fact]
        public void AFootprintIsBuiltWhereItsPointsLieNotMirrored()
        {
            var go = new GameObject("Earth");
            var body = go.AddComponent<CelestialBody>();
            // The body and its PQS share one radius, so surface positions and the
            // metres-per-degree steps below agree.
            body.Radius = 6371000;
            body.pqsController = go.AddComponent<PQS>();
            body.pqsController.radius = 6371000;

            // The tile frame as the streamer makes it: east along a longitude step, north = east x up.
            double lat = 28.61, lon = -80.81;
            Vector3d center = body.GetWorldSurfacePosition(lat, lon, 0);
            Vector3d up = (center - body.position).normalized;
            Vector3d step = body.GetWorldSurfacePosition(lat, lon + 0.001, 0) - center;
            Vector3d east = (step - up * Vector3d.Dot(step, up)).normalized;
            Vector3d north = Vector3d.Cross(east, up).normalized;
            var tile = new GameObject("tile");
            tile.transform.position = center;
            // The tile's up axis points away from the body's centre, so its local x and z lie in
            // the ground plane that Near measures in.
            tile.transform.rotation = Quaternion.FromToRotation(Vector3.up, up);

            // An L whose only far-north corner is on the west side; mirrored, it would stand east.
            double dLat = 60 / CoordinateConverter.LatitudeMetersPerDegree, dLon = 60 / CoordinateConverter.LongitudeMetersPerDegree(lat);
            // dLat and dLon turn 60 m into degrees here, so the L is 60 m on each side. Its bottom
            // bar spans the full width up to dLat/3, and only the western third rises to the full
            // dLat.
            var l = new List<double[]>
            {
                new[] { lat, lon }, new[] { lat, lon + dLon }, new[] { lat + dLat / 3, lon + dLon },
                new[] { lat + dLat / 3, lon + dLon / 3 }, new[] { lat + dLat, lon + dLon / 3 }, new[] { lat + dLat, lon },
            };
            var building = new BuildingData { id = 7, footprint = l, height = 10, buildingType = "commercial", tags = Tags("building", "commercial") };
            var material = new Material(Shader.Find("Standard"));
            var batches = new BakedTileBatches();
            // east and north are passed in so the builder lays points out in the same frame the
            // test checks against.
            Assert.True(BuildingMeshBuilder.BuildLocalBatched(building, tile.transform, body, material, material, false, false, batches, east, north));
            var emit = batches.EmitRoutine(tile.transform, false, false);
            // Draining the routine in one loop runs all its steps at once, so the meshes exist
            // before their vertices are read.
            while (emit.MoveNext()) { }

            var vertices = new List<Vector3>();
            foreach (var filter in tile.GetComponentsInChildren<MeshFilter>(true))
            {
                var part = new List<Vector3>();
                filter.sharedMesh.GetVertices(part);
                vertices.AddRange(part);
            }
            // NE is not a corner of the L: its nearest vertices, (dLat, dLon/3) and (dLat/3,
            // dLon), are each about 40 m away, well over the 20 m bound.
            Vector3 nw = tile.transform.InverseTransformPoint(body.GetWorldSurfacePosition(lat + dLat, lon, 0));
            Vector3 ne = tile.transform.InverseTransformPoint(body.GetWorldSurfacePosition(lat + dLat, lon + dLon, 0));
            // Distance is taken only in the local x–z plane, so wall-top vertices above a corner
            // count as lying on it.
            float Near(Vector3 p) { return vertices.Min(v => new Vector2(v.x - p.x, v.z - p.z).magnitude); }
            Assert.True(Near(nw) < 3f, "north-west corner off by " + Near(nw));
            Assert.True(Near(ne) > 20f, "a corner stands north-east");
        }

        [Fact]
        public void AnObjFromAGameDataPathGetsNormalsAndKeepsOneSubmeshPerMaterialWhenFlipped()
        {
            Directory.CreateDirectory(Path.Combine(root, "GameData/MyModels"));
            // There are two material groups with one triangle each, and both faces lie flat in y =
            // 0.
            File.WriteAllText(Path.Combine(root, "GameData/MyModels/b2.obj"),
                "v 0 0 0\nv 1 0 0\nv 1 0 1\nv 0 0 1\nusemtl trim\nf 1 2 3\nusemtl glass\nf 1 3 4\n");
            // The model.cfg beside the OBJ sets flipNormals; with it set, every normal must come
            // out pointing along +y.
            File.WriteAllText(Path.Combine(root, "GameData/MyModels/model.cfg"), "flipNormals = true\n");
            // The override path is relative to GameData, where the files were written.
            RenmetoConfig.SetModelOverride("beagle2", "MyModels/b2.obj");
            // Clearing the model cache makes TrySpawn read the files just written.
            ExternalModels.ClearCache();
            try
            {
                GameObject spawned;
                Assert.True(ExternalModels.TrySpawn("beagle2", new GameObject("parent").transform, Vector3.zero, Quaternion.identity, 1f, out spawned));
                Mesh mesh = spawned.GetComponent<MeshFilter>().sharedMesh;
                // Flipping keeps one submesh per usemtl group, and submesh 1 holds the three
                // indices of the glass triangle.
                Assert.Equal(2, mesh.subMeshCount);
                Assert.Equal(3, mesh.GetTriangles(1).Length);
                Assert.All(mesh.normals, n => Assert.Equal(1f, n.y, 3));
            }
            finally
            {
                // Runs even when an assertion fails, removing the override and the cached model so
                // later tests see the built-in Beagle 2.
                RenmetoConfig.SetModelOverride("beagle2", null);
                ExternalModels.ClearCache();
            }
        }

        [Fact]
        public void Beagle2StandsOnMarsNeverInAnEarthTile()
        {
            var found = new List<LandmarkBuilder.LandmarkDef>();
            // A tile lookup at Beagle 2's own coordinates finds no landmark, so it never comes
            // into an Earth tile.
            Assert.False(LandmarkBuilder.TryGetLandmarksForTile(11.5265, 90.4295, 2000, found));
            Assert.Empty(found);
            Assert.False(LandmarkBuilder.IsExcluded(11.5265, 90.4295));
            Assert.Contains(LandmarkBuilder.Beagle2, LandmarkBuilder.All);
        }

        /// <summary>
        /// Builds a tag map from key, value pairs read two at a time; a repeated key keeps its last
        /// value, and an odd count throws on the missing value.
        /// </summary>
        static Dictionary<string, string> Tags(params string[] pairs)
        {
            var tags = new Dictionary<string, string>();
            for (int i = 0; i < pairs.Length; i += 2) tags[pairs[i]] = pairs[i + 1];
            return tags;
        }
    }
}
