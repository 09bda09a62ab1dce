/*
 * Bakes procedural facade, night-emission and roof textures for each building type into one shared
 * pixel buffer, then hands out cached Unity materials that pair those textures with per-building
 * tints. Init bakes every type once. WallMatFor, RoofMatFor and DetailMat build a material on its
 * first request and key it by type, tint variant and, for textured walls, emissive variant, so
 * every building with the same key shares one material. SetNightWash walks all cached materials to
 * fade wall emission with the night, and a newly made textured wall is brought up to the current
 * fade at creation. Optional texture-pack files are located on disk, loaded through
 * TextureLoadQueue, and swapped into the matching cached materials when they arrive. Cleanup
 * destroys every owned material and texture and resets the caches so Init can bake again.
 */
using System.Collections.Generic;
using UnityEngine;
using RENMETO.Core;
using RENMETO.Streaming;

namespace RENMETO.Generation
{
    /// <summary>
    /// Shared material pool + procedural facade textures.
    ///
    /// Walls: tiling masonry / panel / window grid with per-material jitter and edge grime.
    /// Roofs: tiling tile courses / slab-grid texture.
    /// Emission: emissive-only window texture for the night lights; SetNightWash fades
    /// _EmissionColor smoothly with the night (no pops).
    /// </summary>
    public static class SharedMats
    {
        /// <summary>
        /// Wall materials keyed by type, tint variant and texture mode, for example
        /// "commercial_2_tex_commercial_e1" or "commercial_2_flat". The external-facade callback
        /// finds its materials by the type prefix and skips keys ending in "_flat", so the key
        /// format must keep both.
        /// </summary>
        static Dictionary<string, Material> wallMats = new Dictionary<string, Material>();
        /// <summary>
        /// Roof materials keyed "type_variant_tex" or "type_variant_flat"; the roof-texture
        /// callback relies on the same prefix and suffix rule as the walls.
        /// </summary>
        static Dictionary<string, Material> roofMats = new Dictionary<string, Material>();
        /// <summary>
        /// Detail materials keyed by detail kind; a null or empty kind is stored under "trim".
        /// </summary>
        static Dictionary<string, Material> detailMats = new Dictionary<string, Material>();

        /// <summary>
        /// Daytime albedo facade per building type, filled by Init and read when a textured wall
        /// material is first built.
        /// </summary>
        static Dictionary<string, Texture2D> facadeTexes = new Dictionary<string, Texture2D>();
        // Multiple emissive facade variants per facade TYPE (black background + per-pixel
        // emission). Instead of one shared texture (which made every building of a type
        // light the same windows in sync), each building picks a variant from its id.
        const int EmissiveVariantsPerType = 3;
        /// <summary>
        /// Three emissive textures per type, filled by Init; EmissiveFor picks one from the
        /// building id.
        /// </summary>
        static Dictionary<string, Texture2D[]> facadeEmissiveVariants = new Dictionary<string, Texture2D[]>();
        /// <summary>
        /// Roof texture per type, baked by Init and replaced by a texture-pack roof once
        /// QueueExternalRoof's load completes.
        /// </summary>
        static Dictionary<string, Texture2D> roofTexes = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Guards Init so the textures are baked only once; Cleanup sets it back to false so the
        /// next Init bakes again.
        /// </summary>
        static bool texInit = false;
        // Per-type texture-path cache so the file check runs once, not per building.
        static Dictionary<string, string> texPathCache = new Dictionary<string, string>();

        // Shared pixel buffer for all bakes (512x512 max).
        static readonly Color[] pxBuf = new Color[512 * 512];

        /// <summary>
        /// Bakes one facade, three emissive variants and one roof texture for each of the ten
        /// listed types, fifty textures in all. The first bake of a type also builds and caches its
        /// layout. Every later call returns at once until Cleanup resets texInit. Materials
        /// requested before Init find none of these textures.
        /// </summary>
        public static void Init(Material farMat, Material midMat)
        {
            if (texInit) return;
            texInit = true;
            // Only these ten type strings get baked textures. Any other type falls back to the
            // residential textures in the material getters and to the default tint arrays.
            foreach (string t in new string[] { "house",
                                               "residential", "commercial", "skyscraper", "industrial",
                                               "civic", "religious", "agricultural", "transport", "stadium" })
            {
                facadeTexes[t] = MakeFacadeTex(t);
                Texture2D[] emissiveVars = new Texture2D[EmissiveVariantsPerType];
                for (int v = 0; v < EmissiveVariantsPerType; v++)
                    emissiveVars[v] = MakeEmissiveTex(t, v);
                facadeEmissiveVariants[t] = emissiveVars;
                roofTexes[t] = MakeRoofTex(t);
            }
        }

        // ─── Per-building lit-texture selection ────────────────────────────
        // Pick which emissive variant the building will use for its night lights.
        // Uses the same id hash as WallMatFor so the selection is consistent with
        // the material assignment. Falls back to variant 0 if unavailable.
        static Texture2D EmissiveFor(string baseKey, long id)
        {
            Texture2D[] vars;
            if (facadeEmissiveVariants.TryGetValue(baseKey, out vars) && vars != null && vars.Length > 0)
            {
                // The variant index is |id| mod the array length. For example, id -10 gives 10 % 3
                // = 1. WallMatFor builds the "_e" part of its key with the same expression, so a
                // cached material and its emission map always agree.
                int vi = (int)(System.Math.Abs(id) % vars.Length);
                if (vars[vi] != null) return vars[vi];
                // A null slot falls back to the first variant.
                return vars[0];
            }
            // Fallback to residential variants
            if (facadeEmissiveVariants.TryGetValue("residential", out vars) && vars != null && vars.Length > 0)
            {
                int vi = (int)(System.Math.Abs(id) % vars.Length);
                if (vars[vi] != null) return vars[vi];
                return vars[0];
            }
            // Before Init has run, both lookups find nothing and this is reached.
            return null;  // caller checks for null
        }

        // ─── Deterministic hashing + shared facade grid ────────────────────
        // A texture bake is a pure function of its type. The bay/floor grid is computed
        // once per type and shared by the wall and emissive bakes; pixels are written into
        // one shared buffer and uploaded once via SetPixels at the end.
        static uint HashU32(int x, int y, int seed)
        {
            // The multiplications wrap around on overflow; unchecked keeps a build that checks
            // overflow from throwing. The seed product is formed as a long and truncated to int
            // before the XOR.
            unchecked
            {
                uint h = (uint)((x * 374761393 + y * 668265263) ^ (int)(seed * 2654435761L));
                // Two xor-shift and multiply rounds spread the input bits, so neighbouring x, y or
                // seed values give unrelated outputs.
                h = (h ^ (h >> 13)) * 1274126177u;
                return h ^ (h >> 16);
            }
        }

        /// <summary>
        /// Keeps the low 24 bits and divides by 2^24, giving a value in [0, 1). A 24-bit integer
        /// fits a float mantissa exactly, so the largest result is just under 1 and never rounds up
        /// to it.
        /// </summary>
        static float Hash01(int x, int y, int seed) { return (HashU32(x, y, seed) & 0xFFFFFFu) / 16777216f; }

        /// <summary>
        /// Masking with int.MaxValue clears the sign bit, so the seed is never negative; a null
        /// type gives 0.
        /// </summary>
        static int FacadeSeed(string type) { return (type == null ? 0 : type.GetHashCode()) & int.MaxValue; }

        /// <summary>
        /// Bay (column) and floor (row) segments of a facade type. Lengths always sum
        /// to exactly 512; bayOfX/flOfY map a pixel to its bay/floor.
        /// </summary>
        public class FacadeLayout
        {
            /// <summary>
            /// Inclusive start x of each bay. bayX1 holds the exclusive end, so a bay's width is
            /// bayX1 - bayX0.
            /// </summary>
            public int[] bayX0;
            public int[] bayX1;
            /// <summary>
            /// Bays drawn without a window on punched-window facades, and left dark in their
            /// emissive bakes; about 11% of bays.
            /// </summary>
            public bool[] baySolid;
            /// <summary>
            /// Inclusive start y of each floor. flY1 holds the exclusive end.
            /// </summary>
            public int[] flY0;
            public int[] flY1;
            /// <summary>
            /// Set for every floor whose index is 5 mod 6: floors 5, 11, 17 and so on.
            /// </summary>
            public bool[] flMech;
            /// <summary>
            /// Maps each of the 512 columns to its bay index, and flOfY maps each row to its floor,
            /// so the bake loops need no search.
            /// </summary>
            public int[] bayOfX = new int[512];
            public int[] flOfY = new int[512];
        }

        /// <summary>
        /// Per-type bay/floor grid cache. Bays and floors cycle through nominal sizes with
        /// a small per-index jitter; their lengths always sum to exactly 512.
        /// </summary>
        static System.Collections.Generic.Dictionary<string, FacadeLayout> layoutCache
            = new System.Collections.Generic.Dictionary<string, FacadeLayout>();

        /// <summary>Per-type bay/floor layout. Pure function of the type — read only.</summary>
        public static FacadeLayout GetFacadeLayout(string type)
        {
            // A null type is stored under the "residential" key.
            string k = type ?? "residential";
            FacadeLayout lay;
            if (layoutCache.TryGetValue(k, out lay) && lay != null) return lay;
            // Built on first request and then shared by the facade bake and all emissive bakes of
            // the type, so the day and night textures place their windows on the same grid.
            lay = BuildFacadeLayout(FacadeSeed(type));
            layoutCache[k] = lay;
            return lay;
        }

        static FacadeLayout BuildFacadeLayout(int seed)
        {
            FacadeLayout lay = new FacadeLayout();

            // ── Bays (columns): nominal widths cycle; each bay jitters by up to ±3px
            //    from a per-column hash and is occasionally solid (no window).
            //    Sum is exactly 512 by construction: the last bay is clipped. ──
            var bx0 = new List<int>();
            var bx1 = new List<int>();
            var solid = new List<bool>();
            // Nominal bay widths, cycled by bay index.
            int[] nominal = { 16, 20, 14, 22, 16, 12, 18, 16 };
            int bayX = 0, bi = 0;
            while (bayX < 512)
            {
                // Jitter is (hash - 0.5) * 6 truncated toward zero, which is -3..+2 px. For
                // example, nominal 16 with hash 0.9 gives 16 + (int)2.4 = 18.
                int w = nominal[bi % nominal.Length] + (int)((Hash01(bi, 3, seed + 501) - 0.5f) * 6f);
                // The table plus jitter spans 9..24, so this 9..26 clamp only bounds the result.
                // The end clip below can still make the final bay narrower than 9.
                if (w < 9) w = 9;
                if (w > 26) w = 26;
                // Example: bayX 500 with w 18 clips to 12, ending the last bay exactly at 512.
                if (bayX + w > 512) w = 512 - bayX;                // exact close on the last column
                // The solid flag uses its own hash channel (row 9, seed + 503), so it does not
                // follow the width jitter.
                bool isSolid = Hash01(bi, 9, seed + 503) < 0.11f;
                bx0.Add(bayX); bx1.Add(bayX + w); solid.Add(isSolid);
                // After clipping, w is at least 1, so bayX strictly grows and the loop stops at
                // exactly 512.
                bayX += w; bi++;
            }
            lay.bayX0 = bx0.ToArray(); lay.bayX1 = bx1.ToArray(); lay.baySolid = solid.ToArray();

            // ── Floors (rows): nominal 28-40px, up to ±4px per-floor jitter, clipped to
            //    exactly 512; every sixth floor is a mechanical floor. ──
            var fy0b = new List<int>();
            var fy1b = new List<int>();
            var mechb = new List<bool>();
            // Nominal floor heights, cycled by floor index.
            int[] nfl = { 32, 36, 30, 40, 28, 34 };
            int fcur = 0, fidx = 0;
            while (fcur < 512)
            {
                // Jitter is (hash - 0.5) * 8 truncated, which is -4..+3 px. For example, nominal
                // 32 with hash 0.1 gives 32 + (int)(-3.2) = 29. The table spans 24..43, so the
                // 22..44 clamp below only bounds it.
                int h = nfl[fidx % nfl.Length] + (int)((Hash01(fidx, 5, seed + 505) - 0.5f) * 8f);
                if (h < 22) h = 22;
                if (h > 44) h = 44;
                // Example: fcur 490 with h 34 clips to 22.
                if (fcur + h > 512) h = 512 - fcur;                 // exact close on the attic floor
                // This depends only on the index, not on a hash, so the mechanical floors sit at
                // the same indices for every type.
                bool isMech = (fidx % 6) == 5;
                fy0b.Add(fcur); fy1b.Add(fcur + h); mechb.Add(isMech);
                fcur += h; fidx++;
            }
            lay.flY0 = fy0b.ToArray(); lay.flY1 = fy1b.ToArray(); lay.flMech = mechb.ToArray();

            // ── Per-pixel lookup tables (O(1) in both bake loops) ──
            for (int i = 0; i < lay.bayX0.Length; i++)
                for (int x = lay.bayX0[i]; x < lay.bayX1[i]; x++) lay.bayOfX[x] = i;
            // Every row from flY0 up to flY1 of each floor gets that floor's index, matching the
            // column table above.
            for (int i = 0; i < lay.flY0.Length; i++)
                for (int y = lay.flY0[i]; y < lay.flY1[i]; y++) lay.flOfY[y] = i;
            return lay;
        }

        // ── Curtain-wall cell classification ──
        // Each floor starts with a slab band, each bay with a 2px mullion; everything
        // else is glass.
        static void BandCell(int bw, int fh, int lx, int ly, out bool isSlab, out bool isMullion, out bool inGlass, out bool isFrame)
        {
            // Floor slab: 4px on floors taller than 36px, 3px otherwise.
            int slabH = fh > 36 ? 4 : 3;
            // Example: a 40 px floor gets slab rows ly 0..3; a 30 px floor gets rows 0..2.
            isSlab = ly < slabH;
            isMullion = lx < 2;           // first two columns of each bay are the mullion
            inGlass = false;
            isFrame = false;
            // Every pixel that is neither slab nor mullion is glass.
            if (!isSlab && !isMullion) inGlass = true;
        }

        // ── Punched window: a centred opening in the bay/floor cell. Returns false when
        //    the cell is too small for a window. ──
        static bool PunchedRect(string type, int bw, int fh, out int gx0, out int gy0, out int gw, out int gh)
        {
            // The opening is 55% of the bay width and 60% of the floor height in integer math,
            // capped below. For example, bw 16 and fh 32 give gw 8 and gh 19, centred at gx0 4 and
            // gy0 6.
            gw = bw * 55 / 100;
            // Leaves at least 3 px of wall on each side. For example, bw 9 gives 4, then 3, which
            // fails the 4 px minimum and yields no window.
            if (gw > bw - 6) gw = bw - 6;
            if (gw > bw - 2) gw = bw - 2;
            gh = fh * 60 / 100;
            // Leaves at least 6 px of wall above and below. For example, fh 22 gives 13, capped to
            // 10.
            if (gh > fh - 12) gh = fh - 12;
            if (gh > fh - 2) gh = fh - 2;
            // A too-small opening returns an all-zero rectangle and false; every caller then draws
            // plain wall or leaves the pixel unlit.
            if (gw < 4 || gh < 6)
            {
                gx0 = 0; gy0 = 0; gw = 0; gh = 0;
                return false;
            }
            // Integer halving rounds down, so an odd leftover puts the extra pixel on the high-x
            // or high-y side.
            gx0 = (bw - gw) / 2;
            gy0 = (fh - gh) / 2;
            return true;
        }

        // Residential, agricultural and religious windows have a plain frame; other types
        // add a centre mullion and transom on larger openings.
        static void PunchedCell(string type, int bw, int fh, int lx, int ly, out bool inGlass, out bool isFrame)
        {
            // Outside the opening, or when the cell has no opening, both outputs stay false.
            inGlass = false;
            isFrame = false;
            int gx0, gy0, gw, gh;
            if (PunchedRect(type, bw, fh, out gx0, out gy0, out gw, out gh)
                && lx >= gx0 && lx <= gx0 + gw - 1 && ly >= gy0 && ly <= gy0 + gh - 1)
            {
                // The one-pixel outline of the opening.
                bool edge = lx == gx0 || lx == gx0 + gw - 1 || ly == gy0 || ly == gy0 + gh - 1;
                if (type == "residential" || type == "agricultural" || type == "religious")
                {
                    isFrame = edge;
                }
                else
                {
                    // The centre mullion is two pixels wide and appears only on openings wider
                    // than 8 px. For example, gw 11 puts it on columns gx0 + 5 and gx0 + 6; gw 8
                    // has none. The transom below follows the same rule on gh > 10.
                    bool vMull = gw > 8 && (lx == gx0 + gw / 2 || lx == gx0 + gw / 2 + 1);
                    bool hMull = gh > 10 && (ly == gy0 + gh / 2 || ly == gy0 + gh / 2 + 1);
                    isFrame = edge || vMull || hMull;
                }
                if (!isFrame) inGlass = true;
            }
        }

        // Industrial ribbon windows: only on window rows, inset from the cell edges and
        // split by a centre mullion and transom.
        static void IndustrialCell(int bw, int fh, int lx, int ly, bool winRow, out bool inGlass, out bool isFrame)
        {
            inGlass = false;
            isFrame = false;
            // Non-window floors, bays under 10 px and floors under 14 px produce neither glass nor
            // frame, so they render as cladding.
            if (!winRow || bw < 10 || fh < 14) return;
            // The ribbon is inset 3 px on the left, 3 px on the right, and 6 px top and bottom.
            // For example, bw 16 and fh 32 give x 3..12 and y 6..26, with mullion columns 8..9 and
            // transom rows 16..17.
            int x0 = 3, x1 = bw - 4;
            int y0 = 6, y1 = fh - 6;
            if (lx >= x0 && lx <= x1 && ly >= y0 && ly <= y1)
            {
                bool edge = lx == x0 || lx == x1 || ly == y0 || ly == y1;
                bool vMull = bw > 12 && (lx == bw / 2 || lx == bw / 2 + 1);
                bool hMull = fh > 16 && (ly == fh / 2 || ly == fh / 2 + 1);
                isFrame = edge || vMull || hMull;
                if (!isFrame) inGlass = true;
            }
        }

        /// <summary>Copy the shared pixel buffer into the texture and upload it with mipmaps.</summary>
        static void FinishTex(Texture2D tex)
        {
            // Reads from the shared buffer, which the caller must have filled for this texture's
            // size. Because all bakes share pxBuf, they have to run one at a time. A failed upload
            // only logs a warning, and Apply still runs.
            try { tex.SetPixels(0, 0, tex.width, tex.height, pxBuf); }
            catch (System.Exception ex) { Debug.LogWarning("[RENMETO] texture upload failed: " + ex.Message); }
            // Apply(true) rebuilds the mip chain from the new pixels and uploads the texture.
            tex.Apply(true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            // Raises anisotropy to at least 4 without lowering a higher value the caller set.
            tex.anisoLevel = Mathf.Max(tex.anisoLevel, 4);
        }

        // ═══════════════════════════════════════════════════════════════════
        // Procedural facade: tiling masonry/panel/window grid + jitter + grime
        // ═══════════════════════════════════════════════════════════════════

        static Texture2D MakeFacadeTex(string type)
        {
            const int W = 512, H = 512;
            // RGB24 with mipmaps, with no alpha channel.
            Texture2D tex = new Texture2D(W, H, TextureFormat.RGB24, true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            tex.anisoLevel = 8;

            // These defaults apply to any type not matched below. curtainWall selects the
            // band-glass branch of the per-pixel loop.
            bool curtainWall = false;
            Color baseCol = new Color(0.62f, 0.60f, 0.57f);
            Color window = new Color(0.22f, 0.22f, 0.22f);
            Color stoneA = new Color(0.28f, 0.30f, 0.33f);
            Color stoneB = new Color(0.34f, 0.36f, 0.39f);
            // Per-type palette: baseCol is the wall, window is the dark frame and trim colour, and
            // stoneA and stoneB are the ends of the glass gradient. Commercial, skyscraper, civic,
            // transport and stadium are curtain-wall types, the same set MakeEmissiveTex treats as
            // curtain.
            if (type == "house")                                          { baseCol = new Color(0.76f, 0.70f, 0.60f); window = new Color(0.32f, 0.24f, 0.18f); stoneA = new Color(0.30f, 0.26f, 0.22f); stoneB = new Color(0.40f, 0.34f, 0.28f); }
            else if (type == "residential")                               { baseCol = new Color(0.64f, 0.62f, 0.58f); window = new Color(0.26f, 0.26f, 0.25f); stoneA = new Color(0.29f, 0.30f, 0.32f); stoneB = new Color(0.36f, 0.37f, 0.38f); curtainWall = false; }
            else if (type == "commercial")                                { baseCol = new Color(0.56f, 0.57f, 0.58f); window = new Color(0.18f, 0.19f, 0.20f); stoneA = new Color(0.22f, 0.26f, 0.31f); stoneB = new Color(0.30f, 0.35f, 0.40f); curtainWall = true; }
            else if (type == "skyscraper")                                { baseCol = new Color(0.44f, 0.49f, 0.54f); window = new Color(0.12f, 0.15f, 0.18f); stoneA = new Color(0.15f, 0.18f, 0.22f); stoneB = new Color(0.21f, 0.26f, 0.31f); curtainWall = true; }
            else if (type == "industrial")                                { baseCol = new Color(0.50f, 0.52f, 0.53f); window = new Color(0.22f, 0.23f, 0.24f); stoneA = new Color(0.30f, 0.32f, 0.34f); stoneB = new Color(0.36f, 0.38f, 0.40f); curtainWall = false; }
            else if (type == "civic")                                     { baseCol = new Color(0.62f, 0.59f, 0.53f); window = new Color(0.20f, 0.20f, 0.20f); stoneA = new Color(0.24f, 0.26f, 0.29f); stoneB = new Color(0.32f, 0.34f, 0.37f); curtainWall = true; }
            else if (type == "religious")                                 { baseCol = new Color(0.70f, 0.66f, 0.58f); window = new Color(0.27f, 0.24f, 0.20f); stoneA = new Color(0.30f, 0.29f, 0.28f); stoneB = new Color(0.38f, 0.36f, 0.34f); curtainWall = false; }
            else if (type == "agricultural")                              { baseCol = new Color(0.58f, 0.50f, 0.38f); window = new Color(0.24f, 0.19f, 0.14f); stoneA = new Color(0.28f, 0.26f, 0.24f); stoneB = new Color(0.34f, 0.31f, 0.28f); curtainWall = false; }
            else if (type == "transport")                                 { baseCol = new Color(0.55f, 0.57f, 0.58f); window = new Color(0.20f, 0.22f, 0.23f); stoneA = new Color(0.26f, 0.28f, 0.31f); stoneB = new Color(0.33f, 0.35f, 0.38f); curtainWall = true; }
            else if (type == "stadium")                                   { baseCol = new Color(0.46f, 0.52f, 0.58f); window = new Color(0.16f, 0.20f, 0.24f); stoneA = new Color(0.18f, 0.30f, 0.38f); stoneB = new Color(0.28f, 0.44f, 0.50f); curtainWall = true; }

            // The day bake uses the plain type seed. The emissive bakes XOR a per-variant constant
            // into it, but all of them read the one cached layout.
            int seed = FacadeSeed(type);
            FacadeLayout lay = GetFacadeLayout(type);

            for (int y = 0; y < H; y++)
            {
                int fi = lay.flOfY[y];                 // floor holding this row
                int fY0 = lay.flY0[fi], fH = lay.flY1[fi] - fY0;
                int ly = y - fY0;                      // position inside the floor
                bool mechanical = lay.flMech[fi];
                for (int x = 0; x < W; x++)
                {
                    int bi = lay.bayOfX[x];            // bay holding this column
                    int bX0 = lay.bayX0[bi], bW = lay.bayX1[bi] - bX0;
                    bool solid = lay.baySolid[bi];
                    int bx = x - bX0;
                    int hx = x & 15, hy = y & 31;      // position inside the 16x32 house tile
                    int tileX = x >> 4, tileY = y >> 5;

                    // Per-pixel grain of ±0.015.
                    float jit = (Hash01(x, y, seed + 11) - 0.5f) * 0.03f;
                    // Panel-to-panel albedo jitter keyed on pairs of bays and floors, so it
                    // reads as variation between panels rather than per-pixel grit.
                    float jit2 = ((Hash01(bi >> 1, fi >> 1, seed + 91)
                                  + Hash01((bi >> 1) + 1, fi >> 1, seed + 91)
                                  + Hash01(bi >> 1, (fi >> 1) + 1, seed + 91)) / 3f - 0.5f) * 0.055f;
                    // Dirt is hashed per bay only, so whole columns darken. Only hashes above 0.72
                    // darken, by at most (1 - 0.72) * 0.10 = 0.028.
                    float dirt = Hash01(bi, 7, seed + 141);
                    float dirtV = dirt > 0.72f ? (dirt - 0.72f) * 0.10f : 0f;
                    // Clamp01 keeps each channel in range after adding the jitter and subtracting
                    // the dirt.
                    Color cell = new Color(Mathf.Clamp01(baseCol.r + jit + jit2 - dirtV),
                                           Mathf.Clamp01(baseCol.g + jit + jit2 - dirtV),
                                           Mathf.Clamp01(baseCol.b + jit + jit2 - dirtV));

                    // Bay/floor seams: a shadow line on the leading and trailing edge of
                    // each bay and a mortar line on the last row of each floor.
                    float seamShade = 0f;
                    if (bx == 0) seamShade = 0.06f;             // leading edge of the bay
                    else if (bx == bW - 1) seamShade = 0.03f;   // trailing edge of the bay
                    if (ly == fH - 1) seamShade += 0.04f;       // mortar line on the last row of each floor

                    Color result;

                    // Curtain-wall types: per-floor glass bands with clouding on the shared grid.
                    if (curtainWall)
                    {
                        // cloud is one hash per bay and floor cell. It shifts the glass toward
                        // grey by up to ±0.04, and cells below 0.03 are darkened to 62%.
                        float cloud = Hash01(bi, fi, seed + 7);
                        // ft runs from 0 on the floor's first row toward 1 on its last; Max(1, fH)
                        // guards against division by zero.
                        float ft = ly / (float)Mathf.Max(1, fH);
                        // Blends from stoneB on the first row to full stoneA once ft reaches about
                        // 0.91.
                        Color floorGlass = Color.Lerp(stoneB, stoneA, Mathf.Clamp01(ft * 1.1f));
                        float top = Hash01(bi >> 1, fi, seed + 13);
                        // On the first nine rows of about 45% of bay-pair and floor cells, a faint
                        // sky tint is added, strongest where ft is low.
                        if (ly <= 8 && top > 0.55f)
                            floorGlass = Color.Lerp(floorGlass, new Color(0.58f, 0.65f, 0.71f), 0.08f * (1f - ft) * (0.5f + 0.5f * top));
                        floorGlass = Color.Lerp(floorGlass, Color.grey, (cloud - 0.5f) * 0.08f);
                        // Even floors are lightened by 2.5%, so alternate floors differ slightly.
                        if ((fi & 1) == 0) floorGlass = Color.Lerp(floorGlass, Color.white, 0.025f);
                        // About 22% of cells get a dark line on every fourth row, where ly & 3 ==
                        // 1.
                        if (Hash01(bi * 2 + 1, fi * 3 + 2, seed + 17) < 0.22f && (ly & 3) == 1)
                            floorGlass = Color.Lerp(floorGlass, window, 0.25f);
                        if (cloud < 0.03f) floorGlass *= 0.62f;
                        result = floorGlass;
                    }
                    else
                    {
                        bool industrial = type == "industrial";
                        // The house branch ignores the bay and floor layout and repeats a fixed
                        // 16x32 tile. Its emissive bake uses the same hx and hy box tests so the
                        // lights land on these windows.
                        if (type == "house")
                        {
                            // Two framed windows per 16x32 tile, flanked by shutters, with a
                            // door on the bottom tile row.
                            bool inFrame = (hx >= 3 && hx <= 6 && hy >= 8 && hy <= 16);
                            // The window boxes span hx 3..6 and 9..12 and hy 8..16 inclusive. The
                            // frame is the box outline; the glass is the 2x7 interior at hx 4..5
                            // or 10..11 and hy 9..15.
                            bool inFrame2 = (hx >= 9 && hx <= 12 && hy >= 8 && hy <= 16);
                            bool isFrame = (inFrame && (hx == 3 || hx == 6 || hy == 8 || hy == 16))
                                        || (inFrame2 && (hx == 9 || hx == 12 || hy == 8 || hy == 16));
                            bool inGlass = (inFrame && hx > 3 && hx < 6 && hy > 8 && hy < 16)
                                        || (inFrame2 && hx > 9 && hx < 12 && hy > 8 && hy < 16);
                            // Frame row hy 8 is darkened 35%, row 16 is lightened 14%, and the
                            // side columns are darkened 12%.
                            if (isFrame)
                            {
                                result = window;
                                if (hy == 8) result = Color.Lerp(result, Color.black, 0.35f);
                                else if (hy == 16) result = Color.Lerp(result, Color.white, 0.14f);
                                else result = Color.Lerp(result, Color.black, 0.12f);
                            }
                            else if (inGlass)
                            {
                                // Glass variation is hashed per tile, so both windows of one tile
                                // share their darkness, tint and streaks.
                                float dark = Hash01(tileX, tileY, seed + 19);
                                float ft = hy / 31f;
                                Color glass = Color.Lerp(stoneB, stoneA, Mathf.Clamp01(ft * 1.2f));
                                glass = Color.Lerp(glass, Color.grey, (dark - 0.5f) * 0.12f);
                                if (hy <= 11 && Hash01(tileX, tileY, seed + 29) > 0.45f)
                                    glass = Color.Lerp(glass, new Color(0.6f, 0.68f, 0.74f), 0.18f);
                                if (Hash01(tileX + 3, tileY * 2 + 1, seed + 37) < 0.2f && (hy & 1) == 0)
                                    glass = Color.Lerp(glass, window, 0.38f);
                                if (Hash01(tileX * 3, tileY * 5, seed + 41) < 0.15f)
                                    if (hx == 5 || hx == 6) glass = Color.Lerp(glass, window, 0.3f);
                                // Tiles whose dark hash is below 0.05 dim the glass to 60%; those
                                // from 0.05 to 0.11 blend it 30% toward the frame colour.
                                if (dark < 0.05f) glass *= 0.6f; else if (dark < 0.11f) glass = Color.Lerp(glass, window, 0.3f);
                                result = glass;
                            }
                            else
                            {
                                result = cell;
                                // Horizontal bands every six rows: the first row of each six is
                                // blended 42% toward the window colour and the second 12%.
                                if (hy % 6 == 0) result = Color.Lerp(result, window, 0.42f);
                                else if (hy % 6 == 1) result = Color.Lerp(result, window, 0.12f);
                                // Columns 2, 7, 8 and 13, next to each box, take a shutter colour
                                // across the window height.
                                if (hy >= 8 && hy <= 16 && (hx == 2 || hx == 7 || hx == 8 || hx == 13))
                                    result = Color.Lerp(window, new Color(0.2f, 0.16f, 0.12f), 0.45f);
                                // Only tile row 0 (y 0..31) draws the door at hx 7..8, hy 0..6, so
                                // it appears once per texture height.
                                if (tileY == 0 && hx >= 7 && hx <= 8 && hy >= 0 && hy <= 6)
                                    result = Color.Lerp(window, new Color(0.28f, 0.18f, 0.12f), 0.6f);
                                // Seam shading is applied at a quarter of its strength on house
                                // walls.
                                result = Color.Lerp(result, Color.black, seamShade * 0.25f);
                            }
                        }
                        else if (industrial)
                        {
                            // Window floors are 1, 4, 7 and so on. The emissive bake uses the same
                            // rule, so the lights match.
                            bool winRow = (fi % 3 == 1);
                            bool inWinCell, isWinMull;
                            // The first output is glass and the second is frame.
                            IndustrialCell(bW, fH, bx, ly, winRow, out inWinCell, out isWinMull);
                            if (isWinMull) result = window;
                            else if (inWinCell)
                            {
                                float rnd = Hash01(bi, fi, seed + 19);
                                float ft = ly / Mathf.Max(1, (float)fH);
                                Color glass = Color.Lerp(stoneB, stoneA, Mathf.Clamp01(ft * 1.2f));
                                glass = Color.Lerp(glass, Color.grey, (rnd - 0.5f) * 0.12f);
                                if (rnd < 0.08f) glass *= 0.65f;
                                result = glass;
                            }
                            else
                            {
                                // Plain cladding, darkened across the first two rows of each floor
                                // and on the first column of each bay.
                                result = cell;
                                if (ly < 2) result = Color.Lerp(result, window, 0.5f);
                                if (bx == 0) result = Color.Lerp(result, Color.black, 0.08f);
                            }
                        }
                        else
                        {
                            // ─── punched windows (residential, religious, agricultural, other types) ───
                            if (mechanical)
                            {
                                // Mechanical floors have no windows. They take a 30% tint toward
                                // the window colour with a dark line where (y - fY0) & 3 == 1.
                                // Subtraction binds before &, so this tests ly. The pixel is
                                // written here and the shared write at the end of the loop is
                                // skipped.
                                result = Color.Lerp(cell, window, 0.30f);
                                if ((y - fY0 & 3) == 1) result = Color.Lerp(result, Color.black, 0.25f);
                                pxBuf[x + y * W] = result;
                                continue;
                            }
                            // Solid bays get a faint 8% tint and no opening.
                            if (solid) { result = Color.Lerp(cell, window, 0.08f); pxBuf[x + y * W] = result; continue; }

                            bool inGlass, isFrame;
                            PunchedCell(type, bW, fH, bx, ly, out inGlass, out isFrame);
                            // PunchedRect is called again to find the first and last rows of the
                            // opening for the frame shading: the first row is darkened 35%, the
                            // last lightened 14%, and the sides darkened 12%.
                            if (isFrame)
                            {
                                result = window;
                                int gx0, gy0, gw, gh;
                                PunchedRect(type, bW, fH, out gx0, out gy0, out gw, out gh);
                                if (ly == gy0)           result = Color.Lerp(result, Color.black, 0.35f);
                                else if (ly == gy0 + gh - 1) result = Color.Lerp(result, Color.white, 0.14f);
                                else                      result = Color.Lerp(result, Color.black, 0.12f);
                            }
                            else if (inGlass)
                            {
                                // rnd is one hash per bay and floor cell, so each window is
                                // uniform. This mirrors the house glass, but is keyed by bay and
                                // floor instead of by tile.
                                float rnd = Hash01(bi, fi, seed + 19);
                                float ft = ly / Mathf.Max(1, (float)fH);
                                Color glass = Color.Lerp(stoneB, stoneA, Mathf.Clamp01(ft * 1.2f));
                                glass = Color.Lerp(glass, Color.grey, (rnd - 0.5f) * 0.12f);
                                int gx0, gy0, gw, gh;
                                PunchedRect(type, bW, fH, out gx0, out gy0, out gw, out gh);
                                // A sky tint covers the first three rows of the glass in about 55%
                                // of cells.
                                if (ly <= gy0 + 2 && Hash01(bi, fi, seed + 29) > 0.45f)
                                    glass = Color.Lerp(glass, new Color(0.6f, 0.68f, 0.74f), 0.18f);
                                if (Hash01(bi + 3, fi * 2 + 1, seed + 37) < 0.2f && (ly & 1) == 0)
                                    glass = Color.Lerp(glass, window, 0.38f);
                                // About 15% of cells get a darker streak on the two columns just
                                // inside the left frame.
                                if (Hash01(bi * 3, fi * 5, seed + 41) < 0.15f)
                                    if (bx == gx0 + 1 || bx == gx0 + 2) glass = Color.Lerp(glass, window, 0.3f);
                                if (rnd < 0.05f) glass *= 0.6f; else if (rnd < 0.11f) glass = Color.Lerp(glass, window, 0.3f);
                                result = glass;
                            }
                            else
                            {
                                // Wall around an opening: a one-pixel ring just outside it is
                                // tinted 14%. The row right after the opening is lightened and the
                                // next two rows are darkened. About 45% of cells also get a faint
                                // 7% shade over five rows past the opening, spanning its inner
                                // width.
                                result = cell;
                                int gx0, gy0, gw, gh;
                                if (PunchedRect(type, bW, fH, out gx0, out gy0, out gw, out gh))
                                {
                                    if (bx == gx0 - 1 || bx == gx0 + gw || ly == gy0 - 1 || ly == gy0 + gh)
                                        result = Color.Lerp(result, window, 0.14f);
                                    if (ly == gy0 + gh) result = Color.Lerp(result, Color.white, 0.08f);
                                    else if (ly == gy0 + gh + 1 || ly == gy0 + gh + 2)
                                        result = Color.Lerp(result, Color.black, 0.1f);
                                    if (bx >= gx0 + 1 && bx <= gx0 + gw - 2 && ly > gy0 + gh
                                        && ly <= gy0 + gh + 5 && Hash01(bi, fi, seed + 149) > 0.55f)
                                        result = Color.Lerp(result, Color.black, 0.07f);
                                }
                                if (ly < 2) result = Color.Lerp(result, window, 0.5f);
                                if (bx == 0) result = Color.Lerp(result, Color.black, 0.08f);
                                // Punched walls take seam shading at 35% strength, against 25% on
                                // houses.
                                result = Color.Lerp(result, Color.black, seamShade * 0.35f);
                            }
                        }
                    }
                    pxBuf[x + y * W] = result;
                }
            }

            // After FinishTex, the wrap and filter modes are set again, and anisotropy goes back
            // to 8, above the minimum of 4 set there.
            FinishTex(tex);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            tex.anisoLevel = 8;
            return tex;
        }

        // ═══════════════════════════════════════════════════════════════════
        // Procedural emissive facade (night window lights) — per-type variation
        // ═══════════════════════════════════════════════════════════════════
        static Texture2D MakeEmissiveTex(string type, int variant)
        {
            const int W = 512, H = 512;
            // Same size, format and mip setup as the day facade, so the emission map lines up with
            // the albedo at any UV.
            Texture2D tex = new Texture2D(W, H, TextureFormat.RGB24, true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            tex.anisoLevel = 4;

            // Emission colour palette
            Color warmHi    = new Color(1.00f, 0.60f, 0.24f);
            Color warmMid   = new Color(1.00f, 0.72f, 0.34f);
            Color warmLow   = new Color(1.00f, 0.84f, 0.58f);
            Color coolWhite = new Color(0.72f, 0.82f, 1.00f);

            // Base lit fraction, set per type below.
            float baseFrac = 0.34f;

            // Curtain-wall types and per-type lit fraction
            bool curtain;
            // curtain selects band cells. Any type not listed is treated as a non-curtain punched
            // facade at 0.34.
            switch (type)
            {
                case "skyscraper": curtain = true; baseFrac = 0.38f; break;
                case "commercial": curtain = true; baseFrac = 0.34f; break;
                case "civic":      curtain = true; baseFrac = 0.30f; break;
                case "transport":  curtain = true; baseFrac = 0.26f; break;
                case "stadium":    curtain = true; baseFrac = 0.30f; break;
                case "house":      curtain = false; baseFrac = 0.20f; break;
                case "residential": curtain = false; baseFrac = 0.28f; break;
                case "religious":  curtain = false; baseFrac = 0.18f; break;
                case "industrial": curtain = false; baseFrac = 0.16f; break;
                case "agricultural": curtain = false; baseFrac = 0.14f; break;
                default:           curtain = false; baseFrac = 0.34f; break;
            }

            bool industrial = type == "industrial";
            // Each variant XORs a distinct constant into the type seed, so the three variants
            // light different windows on one shared layout; even variant 0 differs from the day
            // seed.
            int seed = FacadeSeed(type) ^ (5921370 + variant * 127925);
            FacadeLayout lay = GetFacadeLayout(type);

            for (int y = 0; y < H; y++)
            {
                int fi = lay.flOfY[y];
                int fY0 = lay.flY0[fi], fH = lay.flY1[fi] - fY0;
                int ly = y - fY0;
                bool mechanical = lay.flMech[fi];
                for (int x = 0; x < W; x++)
                {
                    int bi = lay.bayOfX[x];
                    int bX0 = lay.bayX0[bi], bW = lay.bayX1[bi] - bX0;
                    bool solid = lay.baySolid[bi];
                    int bx = x - bX0;
                    int hx = x & 15, hy = y & 31;      // position inside the 16x32 house tile

                    // Black unless the pixel is a lit window cell.
                    Color outVal = Color.black;
                var isInLit = false;
                var isInMul = false;
                // House, industrial and curtain types ignore the solid and mechanical flags, just
                // as their day bakes do.
                if (!curtain && type != "house" && !industrial && (solid || mechanical))
                {
                    // Solid bays and mechanical floors of punched-window types carry no
                    // window cells.
                    pxBuf[x + y * W] = Color.black;
                    continue;
                }

                // Classify the pixel as window glass or frame for this type.
                if (curtain)
                {
                    bool isSlab, isMullion, inGlass, isFrame;
                    // Slab and mullion pixels are marked neither lit nor mullion, so they keep the
                    // black default.
                    BandCell(bW, fH, bx, ly, out isSlab, out isMullion, out inGlass, out isFrame);
                    if (inGlass && !isFrame) isInLit = true;
                    else if (isFrame) isInMul = true;
                }
                else if (industrial)
                {
                    // The same window-floor rule as the day bake.
                    bool winRow = fi % 3 == 1;
                    bool inGlass, isFrame;
                    IndustrialCell(bW, fH, bx, ly, winRow, out inGlass, out isFrame);
                    if (inGlass && !isFrame) isInLit = true;
                    else if (isFrame) isInMul = true;
                }
                else if (type == "house")
                {
                    // The same window boxes as the day house tile; frame pixels are not marked, so
                    // they stay at the black default.
                    bool inSet1 = hx >= 3 && hx <= 6 && hy >= 8 && hy <= 16;
                    bool inSet2 = hx >= 9 && hx <= 12 && hy >= 8 && hy <= 16;
                    if (inSet1 || inSet2)
                    {
                        bool onFrame1 = inSet1 && (hx == 3 || hx == 6 || hy == 8 || hy == 16);
                        bool isFrame = onFrame1 || (inSet2 && (hx == 9 || hx == 12 || hy == 8 || hy == 16));
                        if (!isFrame) isInLit = true;
                    }
                }
                else if (!industrial)
                {
                    // punched windows
                    bool inGlass, isFrame;
                    // Punched openings and mullions match the day bake exactly, because both call
                    // PunchedCell with the same layout values.
                    PunchedCell(type, bW, fH, bx, ly, out inGlass, out isFrame);
                    if (inGlass && !isFrame) isInLit = true;
                    else if (isFrame) isInMul = true;
                }
                // Each window cell is lit with a probability chosen per floor and scaled by
                // the type's base fraction, hashed on bay and floor.
                if (isInLit)
                {
                    // The tier is hashed per floor and variant. Within a variant, each floor is
                    // mostly lit (hash below 0.40, p 0.82), partly lit (0.40 to 0.54, p 0.32) or
                    // nearly dark (p 0.035).
                    float tierHash = Hash01(fi, variant*131+7, seed+101);
                    float p;
                    if      (tierHash < 0.40f) p = 0.82f;
                    else if (tierHash < 0.54f) p = 0.32f;
                    else                  p = 0.035f;
                    // In curtain types, about 4% of bay and floor cells are forced dark.
                    if (Hash01(bi, fi, seed+202) < 0.04f && curtain) p = 0f;

                    // cull is one hash per bay and floor cell, so every pixel of a window switches
                    // on or off together.
                    float cull = Hash01(bi*3+fi*7, bi+fi*13, seed+31);
                    // Example: a mostly-lit skyscraper floor gives 0.82 * 0.38 / 0.34 ≈ 0.917,
                    // capped at 0.9. A residential one gives about 0.675, and on floor 0 the extra
                    // 0.7 factor lowers that to about 0.47.
                    float pClamp = p * (baseFrac / 0.34f);
                    if (pClamp > 0.9f) pClamp = 0.9f;
                    if (fi == 0) pClamp *= 0.7f;
                    if (cull < pClamp)
                    {
                        // Colour buckets: 68% warmHi, 18% warmMid, 9% warmLow and 5% coolWhite,
                        // chosen per cell.
                        float colorHash = Hash01(bi*5+fi*11, fi*17+bi*23, seed+53);
                        Color lightCol;
                        if      (colorHash < 0.68f) lightCol = warmHi;
                        else if (colorHash < 0.86f) lightCol = warmMid;
                        else if (colorHash < 0.95f) lightCol = warmLow;
                        else                        lightCol = coolWhite;

                        float bright = Hash01(bi, fi, seed+71);
                        // fill spans 0.85..1.10. Cells whose deadFill is below 0.08 drop to 45%
                        // and those from 0.08 to 0.16 to 65%. For example, bright 0.4 gives 0.95,
                        // which falls to about 0.43 when deadFill is 0.05.
                        float fill = 0.85f + bright * 0.25f;
                        float deadFill = Hash01(bi*19, fi*29, seed+83);
                        if (deadFill < 0.08f) fill *= 0.45f;
                        else if (deadFill < 0.16f) fill *= 0.65f;

                        // For punched types, cells with deadFill below 0.12 dim the three rows
                        // around the opening's vertical middle to 45% of fill. With bw 16 and fh
                        // 32 (gy0 6, gh 19), those rows are ly 14..16. The inline out variables
                        // are read only inside this condition.
                        if ((!curtain && !industrial && type != "house")
                            && PunchedRect(type, bW, fH, out int gx0, out int gy0, out int gw, out int gh)
                            && ly >= gy0 + gh / 2 - 1 && ly <= gy0 + gh / 2 + 1 && deadFill < 0.12f)
                        {
                            outVal = lightCol * (fill * 0.45f);
                        }
                        else
                        {
                            float edgeFactor = 1f;
                            // The outer two pixels of the bay and floor cell are dimmed to 88%.
                            if (bx <= 1 || bx >= bW - 2 || ly <= 1 || ly >= fH - 2) edgeFactor = 0.88f;
                            outVal = lightCol * (fill * edgeFactor);
                        }
                        // Industrial lights are scaled to 96%.
                        if (industrial) outVal *= 0.96f;
                    }
                }

                // Frames and mullions stay dark.
                if (isInMul)
                    outVal = Color.black;
                // Each pixel is written, whether lit, black or mullion, so no value from an
                // earlier bake survives in this region of the buffer.
                pxBuf[x + y * W] = outVal;
                }
            }

            // Wrap, filter and anisotropy are reset after FinishTex, as in the day facade.
            FinishTex(tex);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            tex.anisoLevel = 4;
            return tex;
        }

        // ═══════════════════════════════════════════════════════════════════
        // Procedural tiling roof: tile courses / slab grid
        // ═══════════════════════════════════════════════════════════════════
        static Texture2D MakeRoofTex(string type)
        {
            // Roofs are 256x256, so they use only the first 65536 entries of pxBuf, indexed x + y
            // * 256.
            const int W = 256, H = 256;
            Texture2D tex = new Texture2D(W, H, TextureFormat.RGB24, true);

            // House, religious and agricultural get staggered tile courses; every other type gets
            // a flat slab grid.
            bool peak = (type == "house" || type == "religious" || type == "agricultural");
            Color baseCol;
            if (peak)
                baseCol = (type == "agricultural") ? new Color(0.42f, 0.32f, 0.22f) : (type == "religious") ? new Color(0.38f, 0.26f, 0.18f) : new Color(0.44f, 0.27f, 0.19f);
            else if (type == "skyscraper")  baseCol = new Color(0.26f, 0.28f, 0.30f);
            else if (type == "industrial")  baseCol = new Color(0.28f, 0.29f, 0.30f);
            else                            baseCol = new Color(0.24f, 0.25f, 0.26f);

            // Needs a non-null type; Init passes only its fixed list. XOR with a constant keeps
            // the roof hashes apart from the facade hashes of the same type.
            int seed = (type.GetHashCode() & int.MaxValue) ^ 0x123456;
            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    // Per-pixel grain of ±0.03.
                    float jit = (Hash01(x, y, seed + 7) - 0.5f) * 0.06f;
                    Color cell = new Color(Mathf.Clamp01(baseCol.r + jit),
                                           Mathf.Clamp01(baseCol.g + jit),
                                           Mathf.Clamp01(baseCol.b + jit));
                    if (peak)
                    {
                        // Courses are 10 px high and tiles 16 px wide. Odd courses shift by 8 px
                        // for a running bond, so x 0 in course 1 has lx 8. Because 256 is a
                        // multiple of 16, tile columns repeat without a break across the left and
                        // right edges.
                        int course = y / 10;
                        int ly = y % 10;
                        int bondOffset = (course & 1) * 8;
                        int lx = (x + bondOffset) % 16;
                        // The first row of a course is darkened to 72% and each tile's first
                        // column to 78%. Row 1 is slightly darker and row 2 slightly lighter.
                        if (ly == 0) cell *= 0.72f;
                        if (lx == 0) cell *= 0.78f;
                        if (ly == 1) cell *= 0.96f;
                        if (ly == 2) cell = Color.Lerp(cell, Color.white, 0.04f);
                        // A per-tile hash gives about 12% of tiles a reddish tint and about 8% a
                        // darker one.
                        float v = Hash01((x + bondOffset) >> 4, course, seed + 31);
                        if (v > 0.88f) cell = Color.Lerp(cell, new Color(0.55f, 0.32f, 0.22f), 0.18f);
                        else if (v < 0.08f) cell = Color.Lerp(cell, Color.black, 0.10f);
                    }
                    else
                    {
                        // 32 px slabs with 2 px seams at 72% brightness and a third line at 88%.
                        // Since 256 / 32 = 8, the grid tiles across the texture edges.
                        bool seam = (x % 32) < 2 || (y % 32) < 2;
                        if (seam) cell *= 0.72f;
                        else if ((x % 32) == 2 || (y % 32) == 2) cell *= 0.88f;
                        // About 8% of slabs are stained. A per-pixel hash then picks dark or grey
                        // for each pixel, so a stained slab is speckled.
                        if (Hash01(x >> 5, y >> 5, seed + 43) > 0.92f)
                            cell = (Hash01(x, y, seed + 53) > 0.5f)
                                ? Color.Lerp(cell, Color.black, 0.12f)
                                : Color.Lerp(cell, new Color(0.35f, 0.36f, 0.38f), 0.10f);
                        // Fine grit of ±0.01 toward white.
                        float grit = Hash01(x * 2, y * 2, seed + 13);
                        cell = Color.Lerp(cell, Color.white, (grit - 0.5f) * 0.02f);
                    }
                    pxBuf[x + y * W] = cell;
                }
            }

            FinishTex(tex);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            tex.anisoLevel = 4;
            return tex;
        }

        // ═══════════════════════════════════════════════════════════════════
        // Material getters (semantic tint + texture mapping)
        // ═══════════════════════════════════════════════════════════════════
        public static Material WallMatFor(string type, Material templateMid) { return WallMatFor(type, 0L, templateMid, true); }
        /// <summary>
        /// These overloads always use the textured path; the id-less one passes 0, which selects
        /// tint variant 0 and emissive variant 0.
        /// </summary>
        public static Material WallMatFor(string type, long id, Material templateMid) { return WallMatFor(type, id, templateMid, true); }

        /// <summary>
        /// Per-building walls. `textured` (default) uses the procedural facade and an
        /// emissive window map for the night lights. `textured=false` gives a flat-colour
        /// material without texture or emission. Both pick a per-building tint VARIANT
        /// from the id hash so rows of buildings don't look uniform.
        /// </summary>
        public static Material WallMatFor(string type, long id, Material templateMid, bool textured)
        {
            // A null or empty type becomes "residential" for keys, textures and tints alike.
            string t = string.IsNullOrEmpty(type) ? "residential" : type;
            int variant = Variant(id, 6);
            // Example: type "house" with id 13 gives variant 13 % 6 = 1 and emissive index 13 % 3
            // = 1, so the key is "house_1_tex_house_e1", or "house_1_flat" when untextured. Ids
            // that share both remainders share one material.
            string key = t + "_" + variant + (textured ? ("_tex_" + t + "_e" + (System.Math.Abs(id) % EmissiveVariantsPerType)) : "_flat");
            Material cached;
            if (wallMats.TryGetValue(key, out cached) && cached != null) return cached;

            // new Material(templateMid) copies the template's shader and properties. Without a
            // template, the Standard shader is used.
            Material mat = templateMid != null ? new Material(templateMid) : new Material(Shader.Find("Standard"));
            if (textured)
            {
                // albedo tint + stone/curtain texture + emissive window texture
                mat.color = WallTint(t, variant);

                Texture2D facTex;
                // Types that were not baked fall back to the residential facade. Before Init,
                // neither lookup finds anything and the material keeps whatever texture it copied
                // from the template.
                if (facadeTexes.TryGetValue(t, out facTex) && facTex != null) mat.mainTexture = facTex;
                else if (facadeTexes.TryGetValue("residential", out facTex) && facTex != null) mat.mainTexture = facTex;

                string eKey = t + "_e" + (System.Math.Abs(id) % EmissiveVariantsPerType);
                key = t + "_" + variant + "_tex_" + eKey;
                Material cachedTex;
                if (wallMats.TryGetValue(key, out cachedTex) && cachedTex != null) return cachedTex;

                // EmissiveFor receives the same id, so the emission map matches the "_e" index in
                // the key.
                Texture2D emiTex = EmissiveFor(t, id);
                try { if (emiTex != null) mat.SetTexture("_EmissionMap", emiTex); } catch { }
                // Properties and keywords are set inside try blocks, so a shader without them
                // still produces a material.
                try { mat.EnableKeyword("_EMISSION"); } catch { }
                // Near-matte cladding.
                if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.08f);
                if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
            }
            else
            {
                // flat panel: no texture, raw tint visible, no emission.
                mat.color = FlatWallTint(t, variant);
                mat.mainTexture = null;
                try { mat.SetTexture("_EmissionMap", null); } catch { }
                try { mat.SetColor("_EmissionColor", Color.black); } catch { }
                try { mat.DisableKeyword("_EMISSION"); } catch { }
                if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.05f);
                if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
            }
            // The material is stored for reuse. A cached entry that Unity reports as destroyed
            // fails the != null test on lookup and is rebuilt under the same key.
            wallMats[key] = mat;
            // A new textured wall takes the current night wash at once; SetNightWash only runs
            // again when the fade moves.
            if (textured && washFade >= 0f) { float fade = washFade; washFade = -1f; SetNightWash(fade); }
            return mat;
        }

        public static Material RoofMatFor(string type) { return RoofMatFor(type, 0L); }
        public static Material RoofMatFor(string type, long id) { return RoofMatFor(type, id, true); }
        // textured=false gives a flat per-building roof colour; textured uses the roof
        // tile texture. Each variant has its own flat and textured material.
        public static Material RoofMatFor(string type, long id, bool textured)
        {
            string t = string.IsNullOrEmpty(type) ? "residential" : type;
            // Roof keys have no emissive part, so they vary only by type, tint variant and mode.
            string key = t + "_" + Variant(id, 6) + (textured ? "_tex" : "_flat");
            Material cached;
            if (roofMats.TryGetValue(key, out cached) && cached != null) return cached;

            // Roofs always use the Standard shader; no template is involved.
            Material mat = new Material(Shader.Find("Standard"));
            if (textured)
            {
                // Queues a texture-pack roof for this type on its first textured request; later
                // calls stop at the queued-set check.
                QueueExternalRoof(t);
                // roof tile texture
                mat.color = RoofTint(t, Variant(id, 6));
                Texture2D roofTex;
                if (roofTexes.TryGetValue(t, out roofTex) && roofTex != null) mat.mainTexture = roofTex;
                else if (roofTexes.TryGetValue("residential", out roofTex) && roofTex != null) mat.mainTexture = roofTex;
            }
            else
            {
                // flat: untextured roof colour.
                mat.color = FlatRoofTint(t, Variant(id, 6));
                mat.mainTexture = null;
            }
            // Roofs carry no emission.
            try { mat.SetTexture("_EmissionMap", null); } catch { }
            try { mat.SetColor("_EmissionColor", Color.black); } catch { }
            try { mat.DisableKeyword("_EMISSION"); } catch { }
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.03f);
            roofMats[key] = mat;
            return mat;
        }

        public static Material DetailMat(string type)
        {
            // Any key without its own case, including "trim", gets the default dark grey.
            string key = string.IsNullOrEmpty(type) ? "trim" : type;
            Material cached;
            if (detailMats.TryGetValue(key, out cached) && cached != null) return cached;
            Material mat = new Material(Shader.Find("Standard"));
            switch (key)
            {
                case "water":      mat.color = new Color(0.30f, 0.42f, 0.46f); break;
                case "billboard":  mat.color = new Color(0.09f, 0.22f, 0.36f); break;
                case "sign":       mat.color = new Color(0.94f, 0.66f, 0.16f); break;
                case "stadium":    mat.color = new Color(0.14f, 0.24f, 0.30f); break;
                case "glass":      mat.color = new Color(0.10f, 0.28f, 0.36f); break;
                default:           mat.color = new Color(0.18f, 0.18f, 0.19f); break;
            }
            // Glass is glossier than other details; water alone gets noticeable metallic.
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", key == "glass" ? 0.42f : 0.10f);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", key == "water" ? 0.30f : 0.02f);
            detailMats[key] = mat;
            return mat;
        }

        // ═══════════════════════════════════════════════════════════════════
        // Night-fade: smooth continuous animation (no snaps)
        // ═══════════════════════════════════════════════════════════════════
        static float washFade = -1f;
        /// <summary>
        /// Applies a night fade, expected in 0..1, to the emission of every cached material. Only
        /// wall materials with an emission map glow; roofs and details are set to black, though
        /// their emission keyword is enabled.
        /// </summary>
        public static void SetNightWash(float fade)
        {
            // Changes under 0.008 are skipped so repeated calls do not touch every material. Fades
            // at or below 0.01 are always applied, so the lights reach exactly off.
            if (Mathf.Abs(fade - washFade) < 0.008f && fade > 0.01f) return;
            // washFade below 0 means no fade has been applied since start-up or the last Cleanup.
            washFade = fade;

            Color zero = new Color(0f, 0f, 0f);
            float t = 0f;
            // Fades up to 0.05 give t 0; above that, t ramps linearly to 1 at fade 1. For example,
            // fade 0.5 gives t ≈ 0.474, so the wall colour is (1, 0.92, 0.80) × 0.545.
            if (fade > 0.05f) t = (fade - 0.05f) / 0.95f;
            Color washWall = new Color(1.0f, 0.92f, 0.80f) * (1.15f * t);
            // Very small t is forced to exact black.
            if (t <= 0.001f) washWall = zero;
            Color washRoof = zero;
            Color washDetail = zero;

            foreach (KeyValuePair<string, Material> kv in wallMats)
            {
                if (kv.Value == null) continue;
                try
                {
                    bool hasEmiTex = false;
                    // Walls without an emission map, such as flat walls, get black emission;
                    // otherwise the emission colour would light the whole surface evenly.
                    try { hasEmiTex = kv.Value.GetTexture("_EmissionMap") != null; } catch { }
                    // The keyword is enabled on every wall, including flat ones whose creation
                    // disabled it; their colour is black in that case.
                    kv.Value.EnableKeyword("_EMISSION");
                    kv.Value.SetColor("_EmissionColor", hasEmiTex ? washWall : zero);
                }
                catch { }
            }
            foreach (KeyValuePair<string, Material> kv in roofMats)
            {
                if (kv.Value == null) continue;
                try { kv.Value.EnableKeyword("_EMISSION"); kv.Value.SetColor("_EmissionColor", washRoof); }
                catch { }
            }
            foreach (KeyValuePair<string, Material> kv in detailMats)
            {
                if (kv.Value == null) continue;
                try { kv.Value.EnableKeyword("_EMISSION"); kv.Value.SetColor("_EmissionColor", washDetail); }
                catch { }
            }
        }

        // ═══════════════════════════════════════════════════════════════════
        // Tints + path helpers
        // ═══════════════════════════════════════════════════════════════════
        static int Variant(long id, int count)
        {
            // C# remainder keeps the sign of the dividend, so -7 % 6 is -1, which is flipped to 1.
            // The result is always 0..count-1.
            long r = id % count;
            if (r < 0) r = -r;
            return (int)r;
        }

        /// <summary>
        /// Six daytime tints per type, selected by variant. Commercial and civic share one set, and
        /// any unlisted type, residential included, uses the final set.
        /// </summary>
        static Color WallTint(string type, int variant)
        {
            if (type == "skyscraper")
            {
                Color[] arr = new Color[] {
                    new Color(0.52f,0.57f,0.62f), new Color(0.46f,0.52f,0.58f), new Color(0.56f,0.58f,0.60f),
                    new Color(0.42f,0.48f,0.54f), new Color(0.52f,0.50f,0.47f), new Color(0.37f,0.43f,0.49f) };
                return arr[variant % arr.Length];
            }
            if (type == "house")
            {
                Color[] arr = new Color[] {
                    new Color(0.92f,0.84f,0.74f), new Color(0.88f,0.88f,0.90f), new Color(0.90f,0.76f,0.66f),
                    new Color(0.80f,0.86f,0.78f), new Color(0.90f,0.88f,0.78f), new Color(0.78f,0.80f,0.82f) };
                return arr[variant % arr.Length];
            }
            if (type == "commercial" || type == "civic")
            {
                Color[] arr = new Color[] {
                    new Color(0.78f,0.76f,0.72f), new Color(0.74f,0.80f,0.86f), new Color(0.84f,0.74f,0.64f),
                    new Color(0.72f,0.76f,0.74f), new Color(0.82f,0.82f,0.80f), new Color(0.68f,0.72f,0.78f) };
                return arr[variant % arr.Length];
            }
            if (type == "industrial")
            {
                Color[] arr = new Color[] {
                    new Color(0.6f,0.62f,0.64f), new Color(0.52f,0.56f,0.60f), new Color(0.64f,0.60f,0.52f),
                    new Color(0.54f,0.6f,0.56f), new Color(0.66f,0.66f,0.64f), new Color(0.48f,0.50f,0.52f) };
                return arr[variant % arr.Length];
            }
            if (type == "religious")
            {
                Color[] arr = new Color[] {
                    new Color(0.88f,0.82f,0.70f), new Color(0.80f,0.78f,0.76f), new Color(0.84f,0.74f,0.64f),
                    new Color(0.74f,0.80f,0.84f), new Color(0.90f,0.86f,0.78f), new Color(0.70f,0.68f,0.64f) };
                return arr[variant % arr.Length];
            }
            if (type == "agricultural")
            {
                Color[] arr = new Color[] {
                    new Color(0.64f,0.50f,0.36f), new Color(0.70f,0.60f,0.42f), new Color(0.55f,0.58f,0.44f),
                    new Color(0.66f,0.54f,0.42f), new Color(0.52f,0.48f,0.40f), new Color(0.72f,0.64f,0.48f) };
                return arr[variant % arr.Length];
            }
            if (type == "transport")
            {
                Color[] arr = new Color[] {
                    new Color(0.64f,0.66f,0.68f), new Color(0.56f,0.62f,0.68f), new Color(0.70f,0.68f,0.60f),
                    new Color(0.52f,0.54f,0.56f), new Color(0.70f,0.72f,0.72f), new Color(0.58f,0.58f,0.60f) };
                return arr[variant % arr.Length];
            }
            if (type == "stadium")
            {
                Color[] arr = new Color[] {
                    new Color(0.42f,0.54f,0.60f), new Color(0.52f,0.52f,0.48f), new Color(0.32f,0.44f,0.52f),
                    new Color(0.64f,0.44f,0.32f), new Color(0.46f,0.60f,0.50f), new Color(0.70f,0.70f,0.66f) };
                return arr[variant % arr.Length];
            }
            {
                Color[] arr = new Color[] {
                    new Color(0.8f,0.78f,0.72f), new Color(0.76f,0.82f,0.86f), new Color(0.84f,0.74f,0.66f),
                    new Color(0.74f,0.8f,0.74f), new Color(0.84f,0.82f,0.76f), new Color(0.7f,0.74f,0.78f) };
                return arr[variant % arr.Length];
            }
        }

        /// <summary>
        /// House and religious share one set. Types not named here, such as commercial, use the
        /// final set.
        /// </summary>
        static Color RoofTint(string type, int variant)
        {
            if (type == "house" || type == "religious")
            {
                Color[] arr = new Color[] {
                    new Color(0.88f,0.58f,0.44f), new Color(0.52f,0.56f,0.62f), new Color(0.66f,0.38f,0.26f),
                    new Color(0.36f,0.36f,0.38f), new Color(0.62f,0.48f,0.36f), new Color(0.42f,0.26f,0.20f) };
                return arr[variant % arr.Length];
            }
            if (type == "residential")
            {
                Color[] arr = new Color[] {
                    new Color(0.38f,0.38f,0.40f), new Color(0.44f,0.40f,0.36f), new Color(0.30f,0.33f,0.36f),
                    new Color(0.50f,0.46f,0.40f), new Color(0.40f,0.44f,0.42f), new Color(0.28f,0.30f,0.32f) };
                return arr[variant % arr.Length];
            }
            if (type == "agricultural")
            {
                Color[] arr = new Color[] {
                    new Color(0.68f,0.56f,0.38f), new Color(0.44f,0.36f,0.26f), new Color(0.54f,0.44f,0.30f),
                    new Color(0.38f,0.40f,0.34f), new Color(0.64f,0.52f,0.34f), new Color(0.40f,0.32f,0.22f) };
                return arr[variant % arr.Length];
            }
            if (type == "skyscraper")
            {
                Color[] arr = new Color[] {
                    new Color(0.36f,0.42f,0.48f), new Color(0.28f,0.34f,0.40f), new Color(0.44f,0.46f,0.48f),
                    new Color(0.24f,0.28f,0.32f), new Color(0.48f,0.42f,0.32f), new Color(0.38f,0.40f,0.44f) };
                return arr[variant % arr.Length];
            }
            {
                Color[] arr = new Color[] {
                    new Color(0.36f,0.38f,0.40f), new Color(0.42f,0.40f,0.36f), new Color(0.30f,0.32f,0.34f),
                    new Color(0.46f,0.44f,0.36f), new Color(0.38f,0.42f,0.40f), new Color(0.26f,0.28f,0.30f) };
                return arr[variant % arr.Length];
            }
        }

        /// <summary>
        /// A darker counterpart of WallTint, grouped the same way, used when the wall has no
        /// texture.
        /// </summary>
        static Color FlatWallTint(string type, int variant)
        {
            if (type == "skyscraper")
            {
                Color[] arr = new Color[] {
                    new Color(0.30f,0.34f,0.38f), new Color(0.27f,0.31f,0.35f), new Color(0.32f,0.34f,0.36f),
                    new Color(0.25f,0.29f,0.33f), new Color(0.30f,0.29f,0.27f), new Color(0.24f,0.28f,0.32f) };
                return arr[variant % arr.Length];
            }
            if (type == "house")
            {
                Color[] arr = new Color[] {
                    new Color(0.46f,0.40f,0.33f), new Color(0.44f,0.43f,0.42f), new Color(0.45f,0.37f,0.30f),
                    new Color(0.40f,0.43f,0.38f), new Color(0.45f,0.43f,0.37f), new Color(0.39f,0.40f,0.41f) };
                return arr[variant % arr.Length];
            }
            if (type == "commercial" || type == "civic")
            {
                Color[] arr = new Color[] {
                    new Color(0.35f,0.34f,0.32f), new Color(0.33f,0.36f,0.39f), new Color(0.37f,0.33f,0.28f),
                    new Color(0.32f,0.34f,0.33f), new Color(0.36f,0.36f,0.34f), new Color(0.30f,0.32f,0.35f) };
                return arr[variant % arr.Length];
            }
            if (type == "industrial")
            {
                Color[] arr = new Color[] {
                    new Color(0.30f,0.31f,0.32f), new Color(0.27f,0.29f,0.31f), new Color(0.32f,0.30f,0.26f),
                    new Color(0.28f,0.31f,0.29f), new Color(0.33f,0.33f,0.31f), new Color(0.25f,0.26f,0.27f) };
                return arr[variant % arr.Length];
            }
            if (type == "religious")
            {
                Color[] arr = new Color[] {
                    new Color(0.42f,0.39f,0.33f), new Color(0.38f,0.37f,0.36f), new Color(0.40f,0.35f,0.30f),
                    new Color(0.36f,0.39f,0.41f), new Color(0.43f,0.41f,0.37f), new Color(0.34f,0.33f,0.31f) };
                return arr[variant % arr.Length];
            }
            if (type == "agricultural")
            {
                Color[] arr = new Color[] {
                    new Color(0.33f,0.26f,0.19f), new Color(0.36f,0.31f,0.22f), new Color(0.29f,0.30f,0.23f),
                    new Color(0.34f,0.28f,0.22f), new Color(0.27f,0.25f,0.21f), new Color(0.37f,0.33f,0.25f) };
                return arr[variant % arr.Length];
            }
            if (type == "transport")
            {
                Color[] arr = new Color[] {
                    new Color(0.32f,0.33f,0.34f), new Color(0.29f,0.32f,0.35f), new Color(0.35f,0.34f,0.30f),
                    new Color(0.27f,0.28f,0.29f), new Color(0.35f,0.36f,0.36f), new Color(0.30f,0.30f,0.31f) };
                return arr[variant % arr.Length];
            }
            if (type == "stadium")
            {
                Color[] arr = new Color[] {
                    new Color(0.22f,0.28f,0.32f), new Color(0.27f,0.27f,0.25f), new Color(0.18f,0.24f,0.28f),
                    new Color(0.33f,0.23f,0.17f), new Color(0.24f,0.31f,0.26f), new Color(0.36f,0.36f,0.34f) };
                return arr[variant % arr.Length];
            }
            {
                Color[] arr = new Color[] {
                    new Color(0.4f,0.38f,0.35f), new Color(0.38f,0.41f,0.43f), new Color(0.42f,0.37f,0.32f),
                    new Color(0.37f,0.4f,0.37f), new Color(0.42f,0.41f,0.38f), new Color(0.35f,0.37f,0.39f) };
                return arr[variant % arr.Length];
            }
        }

        /// <summary>
        /// Only house and religious get their own flat roof colours; every other type uses the
        /// final set.
        /// </summary>
        static Color FlatRoofTint(string type, int variant)
        {
            if (type == "house" || type == "religious")
            {
                Color[] arr = new Color[] {
                    new Color(0.44f,0.29f,0.22f), new Color(0.27f,0.29f,0.32f), new Color(0.34f,0.20f,0.14f),
                    new Color(0.20f,0.20f,0.21f), new Color(0.32f,0.25f,0.19f), new Color(0.22f,0.14f,0.11f) };
                return arr[variant % arr.Length];
            }
            {
                Color[] arr = new Color[] {
                    new Color(0.20f,0.21f,0.22f), new Color(0.23f,0.22f,0.20f), new Color(0.17f,0.18f,0.19f),
                    new Color(0.25f,0.24f,0.20f), new Color(0.21f,0.23f,0.22f), new Color(0.15f,0.16f,0.17f) };
                return arr[variant % arr.Length];
            }
        }

        /// <summary>Cached per-type facade path, so the file probe runs once per type
        /// instead of once per building.</summary>
        public static string CachedFacadePath(string type)
        {
            // Null results are cached too, so a type with no file is not probed again until
            // Cleanup clears the cache.
            string p;
            if (texPathCache.TryGetValue(type, out p)) return p;
            p = FindFacadeTex(type);
            texPathCache[type] = p;
            return p;
        }

        /// <summary>Find a texture file in GameData/RENMETO/PluginData/Textures/.</summary>
        public static string FindTextureFile(string name)
        {
            // Returns null when the name is empty, the texture pack is off, the root or folder is
            // missing, or no file matches.
            if (string.IsNullOrEmpty(name) || !RenmetoConfig.TexturePack) return null;
            try
            {
                string root = KSPUtil.ApplicationRootPath;
                if (string.IsNullOrEmpty(root)) return null;
                string dir = System.IO.Path.Combine(root, "GameData/RENMETO/PluginData/Textures");
                if (!System.IO.Directory.Exists(dir)) return null;
                // Extensions are tried in this order, and the first existing file wins.
                string[] exts = { ".png", ".jpg", ".dds", ".tga" };
                foreach (string ext in exts)
                {
                    string p = System.IO.Path.Combine(dir, name + ext);
                    if (System.IO.File.Exists(p)) return p;
                }
                // A folder named after the texture may hold the image instead of a flat file.
                string sub = System.IO.Path.Combine(dir, name);
                if (System.IO.Directory.Exists(sub))
                {
                    // For each extension, diffuse is checked before albedo. For example, "road"
                    // checks road.png through road.tga, then road/diffuse.png, road/albedo.png,
                    // road/diffuse.jpg, and so on.
                    foreach (string ext in exts)
                    {
                        string p = System.IO.Path.Combine(sub, "diffuse" + ext);
                        if (System.IO.File.Exists(p)) return p;
                        p = System.IO.Path.Combine(sub, "albedo" + ext);
                        if (System.IO.File.Exists(p)) return p;
                    }
                }
            }
            catch { }
            // Any IO exception is swallowed and treated as not found.
            return null;
        }

        static string FindFacadeTex(string type)
        {
            // Tried in order, and the first hit wins. For "commercial": facade_commercial, then
            // the generic facade, then building_commercial, commercial_facade and commercial.
            string[] names = { "facade_" + type, "facade", "building_" + type, type + "_facade", type };
            foreach (string n in names) { string p = FindTextureFile(n); if (!string.IsNullOrEmpty(p)) return p; }
            return null;
        }

        /// <summary>
        /// Release every material and texture this cache owns and reset the caches, so a
        /// rebuild starts clean and nothing leaks.
        /// </summary>
        public static void Cleanup()
        {
            // -1 makes the next SetNightWash apply in full.
            washFade = -1f;
            // Clearing the queued sets lets each type be queued again after a rebuild.
            queuedExternalFacades.Clear();
            queuedExternalRoofs.Clear();
            foreach (KeyValuePair<string, Material> kv in wallMats)
            {
                try { if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value); } catch { }
            }
            foreach (KeyValuePair<string, Material> kv in roofMats)
            {
                try { if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value); } catch { }
            }
            foreach (KeyValuePair<string, Material> kv in detailMats)
            {
                try { if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value); } catch { }
            }
            // The dictionaries are cleared only after their contents are destroyed, so no
            // destroyed material can be returned from a cache hit.
            wallMats.Clear();
            roofMats.Clear();
            detailMats.Clear();
            foreach (KeyValuePair<string, Texture2D> kv in facadeTexes)
            {
                try { if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value); } catch { }
            }
            foreach (KeyValuePair<string, Texture2D[]> kv in facadeEmissiveVariants)
            {
                try
                {
                    if (kv.Value == null) continue;
                    // Each emissive array is walked, so all three variants of every type are
                    // destroyed.
                    foreach (Texture2D t in kv.Value) if (t != null) UnityEngine.Object.Destroy(t);
                }
                catch { }
            }
            foreach (KeyValuePair<string, Texture2D> kv in roofTexes)
            {
                try { if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value); } catch { }
            }
            facadeTexes.Clear();
            facadeEmissiveVariants.Clear();
            roofTexes.Clear();
            // Init will bake again on its next call. The layout cache is kept; it holds only
            // arrays derived from the type.
            texInit = false;
            texPathCache.Clear();
        }

        /// <summary>
        /// User textures from the texture pack are loaded asynchronously through the
        /// texture load queue and swapped into the cached materials once they arrive;
        /// until then the procedural textures are used. Each type is queued once.
        /// </summary>
        static HashSet<string> queuedExternalFacades = new HashSet<string>();
        /// <summary>
        /// Types whose roof texture has been queued. A type stays here even when no file was found,
        /// so it is not probed again until Cleanup.
        /// </summary>
        static HashSet<string> queuedExternalRoofs = new HashSet<string>();
        // Roof textures use the same queue as the facades.
        public static void QueueExternalRoof(string type)
        {
            try
            {
                // HashSet.Add returns false for a type already present, so each type is enqueued
                // at most once between Cleanups.
                if (!RenmetoConfig.TexturePack || string.IsNullOrEmpty(type) || !queuedExternalRoofs.Add(type)) return;
                // Prefer a dedicated roof_<type> texture; fall back to a shared 'roof'
                // tile. Neither present → keep the procedural roof texture above.
                string path = FindTextureFile("roof_" + type);
                // A shared "roof" file is tried only when no roof_<type> file exists.
                if (string.IsNullOrEmpty(path)) path = FindTextureFile("roof");
                if (string.IsNullOrEmpty(path)) return;
                TextureLoadQueue queue = TextureLoadQueue.Instance;
                if (queue == null) return;
                // The callback runs when the queue delivers the loaded texture; a null result
                // leaves the procedural roof in place.
                queue.EnqueueTextureLoad(path, delegate(Texture2D ext)
                {
                    if (ext == null) return;
                    // Storing the loaded texture in roofTexes means roof materials built later
                    // pick it up too.
                    roofTexes[type] = ext;
                    // Swap the texture into every textured roof material of this type.
                    foreach (KeyValuePair<string, Material> kv in roofMats)
                    {
                        // Matches only textured roof keys of this type, those starting with type +
                        // "_" and not ending in "_flat".
                        if (kv.Key == null || !kv.Key.StartsWith(type + "_") || kv.Key.EndsWith("_flat")
                            || kv.Value == null) continue;
                        try { TextureLoadQueue.ApplyTextureToMaterial(kv.Value, ext); } catch { }
                    }
                });
            }
            catch { }
        }

        // Road deck art: a user-supplied road texture is loaded through the same queue
        // and applied to the given road material.
        public static void QueueExternalRoad(Material roadMat)
        {
            try
            {
                // Unlike the facade queue, this has no once-only set, so every call with a valid
                // material probes and enqueues again.
                if (roadMat == null || !RenmetoConfig.TexturePack) return;
                string path = FindTextureFile("road");
                // "road_asphalt" is tried only when no "road" file exists.
                if (string.IsNullOrEmpty(path)) path = FindTextureFile("road_asphalt");
                if (string.IsNullOrEmpty(path)) return;
                TextureLoadQueue queue = TextureLoadQueue.Instance;
                if (queue == null) return;
                queue.EnqueueTextureLoad(path, delegate(Texture2D ext)
                {
                    // The material is checked again when the load completes, because it may have
                    // been destroyed in the meantime.
                    if (ext != null && roadMat != null)
                        TextureLoadQueue.ApplyTextureToMaterial(roadMat, ext);
                });
            }
            catch { }
        }

        public static void QueueExternalFacade(string baseKey)
        {
            try
            {
                // No texture-pack check is needed here, because FindTextureFile returns null when
                // the pack is off. The type is still marked as queued.
                if (string.IsNullOrEmpty(baseKey) || !queuedExternalFacades.Add(baseKey)) return;
                // Goes through CachedFacadePath, so the name search is shared with any other
                // caller of that cache.
                string path = CachedFacadePath(baseKey);
                if (string.IsNullOrEmpty(path)) return;
                TextureLoadQueue queue = TextureLoadQueue.Instance;
                if (queue == null) return;
                queue.EnqueueTextureLoad(path, delegate(Texture2D ext)
                {
                    if (ext == null) return;
                    // Swap the texture into every textured wall material of this type.
                    foreach (KeyValuePair<string, Material> kv in wallMats)
                    {
                        // Matches every textured wall material of this type, whatever its tint and
                        // emissive variant, and skips the flat ones.
                        if (kv.Key == null || !kv.Key.StartsWith(baseKey + "_") || kv.Key.EndsWith("_flat")
                            || kv.Value == null) continue;
                        try { TextureLoadQueue.ApplyTextureToMaterial(kv.Value, ext); } catch { }
                    }
                });
            }
            catch { }
        }
    }
}
