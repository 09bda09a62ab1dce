using System;
using System.Collections.Generic;
using UnityEngine;

namespace RENMETO.Generation
{
    // --------------------------------------------------------------
    // SharedMats — per-building-type shared materials with look-driven
    // variants. Instead of one material per object we keep a small pool
    // keyed by "<type>_<variantIdx>" and pick the variant
    // deterministically per entity id, so identical buildings share the
    // same material object (Unity batches them, saves draw calls AND
    // keeps the per-type look distinct).
    //
    // Every type gets its own procedurally generated tiling facade
    // texture (window grid + color variation + floor and bay lines),
    // three emissive lit-window variants and a roof texture. Material
    // property setters are wrapped in try/catch so a rejected call
    // leaves the plain tinted look in place.
    // --------------------------------------------------------------
    public static class SharedMats
    {
        // Shared material pools keyed by type + variant.
        static Dictionary<string, Material> wallMats = new Dictionary<string, Material>();
        static Dictionary<string, Material> roofMats = new Dictionary<string, Material>();
        static Dictionary<string, Material> detailMats = new Dictionary<string, Material>();

        // Generated facade texture per type, shared by all wall materials.
        static Dictionary<string, Texture2D> facadeTexes = new Dictionary<string, Texture2D>();
        // Per-type emissive lit-window pool (3 variants) so buildings of
        // the same type don't all share one window pattern.
        static Dictionary<string, Texture2D[]> facadeEmissiveVariants = new Dictionary<string, Texture2D[]>();
        const int EmissiveVariantsPerType = 3;
        static Dictionary<string, Texture2D> roofTexes = new Dictionary<string, Texture2D>();
        static bool texInit;
        // Resolved external facade paths per type (null when none was
        // found), so the texture folder is probed only once per type.
        static Dictionary<string, string> texPathCache = new Dictionary<string, string>();

        // ---- Facade layout (per-type, deterministic 512x512 grid) --------
        // Every facade texture is split into vertical BAYS (columns) and
        // HORIZONTAL FLOORS (rows), so windows, gridlines, floor slabs and
        // bands all line up across the whole texture. The layout holds two
        // per-pixel index arrays plus small per-bay/floor ranges and flags,
        // built once per type from the type's hash seed.
        public class FacadeLayout
        {
            /// <summary>
            /// Filled for every x in 0..511 by BuildFacadeLayout, so any pixel column maps to a
            /// valid index into the bay arrays.
            /// </summary>
            public int[] bayOfX = new int[512];   // x -> bay index
            /// <summary>
            /// Filled for every y in 0..511, so any pixel row maps to a valid index into the floor
            /// arrays.
            /// </summary>
            public int[] flOfY = new int[512];    // y -> floor index
            /// <summary>
            /// Consecutive bays touch, so bayX1[i] == bayX0[i + 1], and the last bay ends at
            /// exactly 512.
            /// </summary>
            public int[] bayX0, bayX1;            // bay x-range [x0,x1)
            public bool[] baySolid;               // bay is solid wall (no glass)
            /// <summary>
            /// Consecutive floors touch and the last one ends at exactly 512. Row 0 is the bottom
            /// floor, which the emission pass dims as the ground floor.
            /// </summary>
            public int[] flY0, flY1;              // floor y-range [y0,y1) (bottom-up)
            /// <summary>
            /// True for floors 5, 11, 17 and so on (j % 6 == 5). Only the punched-window branches
            /// read this flag.
            /// </summary>
            public bool[] flMech;                 // floor holds mechanical louvres
        }

        /// <summary>
        /// Keyed by type name. The facade and emissive generators both read the same entry, which
        /// keeps their window masks aligned.
        /// </summary>
        static Dictionary<string, FacadeLayout> layoutCache = new Dictionary<string, FacadeLayout>();

        // Last applied night-wash factor, cached so SetNightWash skips
        // repeated calls with a steady value. -1 forces the next call.
        static float washFade = -1f;

        // Init: build the shared facade, emissive and roof textures once.
        // Pure in-memory Texture2D generation.
        public static void Init(Material farMat, Material midMat)
        {
            // The flag is set before the loop runs, so calling Init again during or after
            // generation does not rebuild or leak the textures.
            if (texInit) return;
            texInit = true;
            // Only these ten types get generated textures. Any other type falls back to the
            // "residential" entries in the material lookups.
            foreach (var t in new[] { "house", "residential", "commercial", "skyscraper", "industrial", "civic", "religious", "agricultural", "transport", "stadium" })
            {
                facadeTexes[t] = MakeFacadeTex(t);
                // A pool of distinct emissive lit-window patterns per type.
                var variants = new Texture2D[EmissiveVariantsPerType];
                // The variant index is mixed into the emissive seed, so each of the three textures
                // lights a different set of floors and bays on the same layout.
                for (int v = 0; v < EmissiveVariantsPerType; v++)
                    variants[v] = MakeEmissiveTex(t, v);
                facadeEmissiveVariants[t] = variants;
                roofTexes[t] = MakeRoofTex(t);
            }
        }

        // Pick an emissive variant for an entity id. Falls back to the
        // residential pool when the type has no variants.
        static Texture2D EmissiveFor(string baseKey, long id)
        {
            Texture2D[] arr;
            if (facadeEmissiveVariants.TryGetValue(baseKey, out arr) && arr != null && arr.Length > 0)
            {
                // Maps the id to 0..arr.Length-1. With three variants, ids 7 and -7 both pick
                // index 1.
                int idx = (int)(Math.Abs(id) % (long)arr.Length);
                // A null slot falls back to slot 0 rather than returning null.
                if (arr[idx] != null) return arr[idx];
                return arr[0];
            }
            // Fallback: residential always exists after Init.
            Texture2D[] res;
            // Used for types that Init never generated, for example a custom type string passed to
            // WallMatFor.
            if (facadeEmissiveVariants.TryGetValue("residential", out res) && res != null && res.Length > 0)
            {
                int idx = (int)(Math.Abs(id) % (long)res.Length);
                if (res[idx] != null) return res[idx];
                return res[0];
            }
            // Only reached before Init or after Cleanup. Callers must tolerate a null texture.
            return null;
        }

        // Deterministic integer hash helpers for the texture generators.
        static uint HashU32(int x, int y, int seed)
        {
            // Integer overflow wraps here because the project uses the default unchecked context.
            // The wrap is part of the mixing and stays deterministic across runs.
            int n = x * 0x165667B1 + y * 0x27D4EB2F ^ (int)(uint)((long)seed * 0x9E3779B1);
            n = (n ^ (int)((uint)n >> 13)) * 0x4BF19F61;
            return (uint)(n ^ (int)((uint)n >> 16));
        }

        static float Hash01(int x, int y, int seed)
        {
            // Keeps the low 24 bits and divides by 2^24, so the result lies in [0, 1). It never
            // reaches 1, and a float represents every 24-bit step exactly.
            return (HashU32(x, y, seed) & 0xFFFFFF) / 16777216f;
        }

        // Per-type grid seed (type.GetHashCode() keeps type variety while
        // staying deterministic per texture).
        static int FacadeSeed(string type)
        {
            // The sign bit is masked off so seed + offset sums stay positive for small offsets.
            // The result depends on string.GetHashCode, which .NET Framework keeps stable within a
            // process.
            return (type == null ? 0 : type.GetHashCode()) & 0x7fffffff;
        }

        // Cached per-type layout; a null type uses the "residential" slot.
        public static FacadeLayout GetFacadeLayout(string type)
        {
            // A null type shares the "residential" cache slot.
            string key = type ?? "residential";
            FacadeLayout lay;
            // Cached layouts are never invalidated, because Cleanup does not clear this
            // dictionary.
            if (layoutCache.TryGetValue(key, out lay) && lay != null) return lay;
            lay = BuildFacadeLayout(FacadeSeed(type));
            layoutCache[key] = lay;
            return lay;
        }

        // Lay out vertical bays (x ranges) and horizontal floors (y ranges) on
        // the 512x512 grid for a facade type, using Hash01-seeded widths and
        // heights, and copy them into 512-entry index -> bay/floor lookup
        // tables. Bays cycle through a base width period (16/20/14/22/16/
        // 12/18/16 px, jittered ±3 px, clamped to 9..26 px, last bay clipped
        // to fit 512); ~11% of bays are solid wall cells (no glass at all).
        // Floors each 32/36/30/40/28/34 px with ±4 px jitter, clamped to
        // 22..44 px; every 6th floor is a mechanical band that never gets
        // punched openings.
        static FacadeLayout BuildFacadeLayout(int seed)
        {
            var lay = new FacadeLayout();

            // ---- bays (vertical strips, x ranges) ----
            var bx0 = new List<int>();
            var bx1 = new List<int>();
            var bs = new List<bool>();
            int[] bayBase = new int[] { 16, 20, 14, 22, 16, 12, 18, 16 };
            int bx = 0;
            // The loop ends when bx reaches exactly 512, because the last width is clipped to fit.
            // The bay count therefore varies by seed.
            for (int i = 0; bx < 512; i++)
            {
                // The jitter is (Hash01 - 0.5) * 6, truncated toward zero, so it ranges from -2 to
                // +2. For example, a hash of 0.9 gives 2.4, which becomes +2, and base 22 becomes
                // 24.
                int w = bayBase[i % bayBase.Length] + (int)((Hash01(i, 3, seed + 501) - 0.5f) * 6f);
                if (w < 9) w = 9;
                if (w > 26) w = 26;
                // The last bay is clipped to 512 - bx, which can make it narrower than the 9 px
                // minimum.
                if (bx + w > 512) w = 512 - bx;
                // About 11% of bays come out solid. Only punched-window types and their emission
                // honour this flag.
                bool solid = Hash01(i, 9, seed + 503) < 0.11f;
                bx0.Add(bx);
                bx1.Add(bx + w);
                bs.Add(solid);
                bx += w;
            }

            // ---- floors (horizontal bands, y ranges, bottom-up) ----
            var fy0 = new List<int>();
            var fy1 = new List<int>();
            var fm = new List<bool>();
            int[] flBase = new int[] { 32, 36, 30, 40, 28, 34 };
            int fy = 0;
            for (int j = 0; fy < 512; j++)
            {
                // The jitter is (Hash01 - 0.5) * 8, truncated, so it ranges from -3 to +3. For
                // example, base 32 with a hash of 0.1 gives 32 - 3 = 29.
                int h = flBase[j % flBase.Length] + (int)((Hash01(j, 5, seed + 505) - 0.5f) * 8f);
                if (h < 22) h = 22;
                if (h > 44) h = 44;
                // The top floor can be clipped below the 22 px minimum. Downstream cell code must
                // handle short floors.
                if (fy + h > 512) h = 512 - fy;
                // The mechanical flag depends only on the floor index, not the seed, so every type
                // has mechanical bands on the same floor numbers.
                bool mech = (j % 6 == 5);
                fy0.Add(fy);
                fy1.Add(fy + h);
                fm.Add(mech);
                fy += h;
            }

            lay.bayX0 = bx0.ToArray();
            lay.bayX1 = bx1.ToArray();
            lay.baySolid = bs.ToArray();
            lay.flY0 = fy0.ToArray();
            lay.flY1 = fy1.ToArray();
            lay.flMech = fm.ToArray();

            // The per-pixel lookup tables are filled after the ranges exist. Together the ranges
            // cover 0..511 exactly, so no entry is left at its default of 0 by accident.
            for (int i = 0; i < lay.bayX0.Length; i++)
                for (int x = lay.bayX0[i]; x < lay.bayX1[i]; x++) lay.bayOfX[x] = i;
            for (int j = 0; j < lay.flY0.Length; j++)
                for (int y = lay.flY0[j]; y < lay.flY1[j]; y++) lay.flOfY[y] = j;

            return lay;
        }

        // Per-cell classification inside the current bay x-range (bw wide)
        // and floor y-range (fh tall): is this pixel a floor slab line at
        // the bottom of the floor (3-4 rows), a vertical mullion line at the
        // bay's left edge (2 px), or inside a GLASS panel?
        static void BandCell(int bw, int fh, int lx, int ly, out bool isSlab, out bool isMullion, out bool inGlass, out bool isFrame)
        {
            // Floors taller than 36 px get a 4-row slab; all other floors get 3 rows.
            int sillRows = (fh > 36) ? 4 : 3;
            isSlab = (ly < sillRows);
            isMullion = (lx < 2);
            inGlass = false;
            // isFrame is always false in this band model. Callers that test it never see a frame.
            isFrame = false;
            // Slab and mullion pixels are wall. Everything else in the cell counts as glass.
            if (isSlab || isMullion) return;
            inGlass = true;
        }

        // Punched-window rect: centered in the bay/floor cell with side
        // margins of at least ~3px per side and at least ~6px above and
        // below. Returns false when the cell is too small for a window
        // (narrower than 4px or shorter than 6px).
        static bool PunchedRect(string type, int bw, int fh, out int gx0, out int gy0, out int gw, out int gh)
        {
            // width ~55% of the bay, with at least ~3px margin on each
            // side (gw <= bw-6).
            gw = bw * 55 / 100;
            // This cap already keeps gw at or below bw - 6, which also satisfies the bw - 2 cap
            // below. For example, bw = 16 gives 16 * 55 / 100 = 8, which is under 10, so gw = 8
            // and gx0 = 4.
            if (gw > bw - 6) gw = bw - 6;
            if (gw > bw - 2) gw = bw - 2;   // never wider than the bay interior

            // height ~60% of the floor, with at least ~12px total
            // vertical margin (gh <= fh-12).
            gh = fh * 60 / 100;
            // For example, fh = 32 gives 19, which is under the cap of 20, so gh = 19 and gy0 =
            // (32 - 19) / 2 = 6.
            if (gh > fh - 12) gh = fh - 12;
            if (gh > fh - 2) gh = fh - 2;   // never taller than the floor interior

            // Narrow bays get no window. For example, bw = 9 gives gw = min(4, 3) = 3, which is
            // below 4, so the cell returns false and stays plain wall.
            if (gw < 4 || gh < 6)
            {
                gx0 = gy0 = gw = gh = 0;
                return false;
            }
            // Integer division puts any odd leftover pixel on the right or top margin.
            gx0 = (bw - gw) / 2;
            gy0 = (fh - gh) / 2;
            return true;
        }

        // Per-type window family. `inGlass` = interior glass panel,
        // `isFrame` = 1px border + muntin lines inside a punched rect.
        static void PunchedCell(string type, int bw, int fh, int lx, int ly, out bool inGlass, out bool isFrame)
        {
            inGlass = false;
            isFrame = false;

            int gx0, gy0, gw, gh;
            // No rect means a plain wall pixel, with both outputs false.
            if (!PunchedRect(type, bw, fh, out gx0, out gy0, out gw, out gh)) return;

            // Outside the rect bounds -> plain wall (false/false).
            if (lx < gx0 || lx > gx0 + gw - 1 || ly < gy0 || ly > gy0 + gh - 1) return;

            // The frame is the one-pixel outline of the inclusive rect [gx0, gx0 + gw - 1] x [gy0,
            // gy0 + gh - 1].
            bool onBoundary = (lx == gx0) || (lx == gx0 + gw - 1) || (ly == gy0) || (ly == gy0 + gh - 1);

            // These three types must stay in step with the matching type checks in MakeFacadeTex
            // and MakeEmissiveTex. Otherwise glass and glow would stop lining up.
            if (type == "residential" || type == "agricultural" || type == "religious")
            {
                // Plain punched opening: 1px frame around the rect, no
                // muntin cross. Quiet, readable, good at any zoom.
                isFrame = onBoundary;
            }
            else
            {
                // Denser grid for other punched types: 1px border plus a
                // 2px muntin cross through the middle (each member skipped
                // when the rect is too small for it to read as a grid).
                bool crossX = (gw > 8) && (lx == gx0 + gw / 2 || lx == gx0 + gw / 2 + 1);
                // Each cross member is two pixels wide, at gw / 2 and gw / 2 + 1. For example, gw
                // = 8 is not above 8, so an 8 px window gets only the horizontal bar when gh > 10.
                bool crossY = (gh > 10) && (ly == gy0 + gh / 2 || ly == gy0 + gh / 2 + 1);
                isFrame = onBoundary || crossX || crossY;
            }

            // Glass is exactly the rect interior minus frame pixels, so inGlass and isFrame are
            // never both true.
            if (!isFrame) inGlass = true;
        }

        // INDUSTRIAL large-pane window: a border plus one 2px center
        // mullion line (vertical and horizontal) on window rows only;
        // other rows return no opening at all (bare facade).
        static void IndustrialCell(int bw, int fh, int lx, int ly, bool winRow, out bool inGlass, out bool isFrame)
        {
            inGlass = false;
            isFrame = false;

            // Callers pass winRow = (bj % 3 == 1), so floors 1, 4, 7 and so on carry windows.
            if (!winRow) return;                 // bare facade row
            if (bw < 10 || fh < 14) return;      // not enough room for a grid

            // For bw = 16 the panel spans x = 3..12, and the vertical mullion sits on x = 8..9.
            int gx0 = 3, gx1 = bw - 4;           // inclusive panel x-range
            // For fh = 32 the panel spans y = 6..26, and the horizontal mullion sits on y =
            // 16..17.
            int gy0 = 6, gy1 = fh - 6;           // inclusive panel y-range
            if (lx < gx0 || lx > gx1 || ly < gy0 || ly > gy1) return;

            bool onBoundary = (lx == gx0) || (lx == gx1) || (ly == gy0) || (ly == gy1);
            // The mullion is placed relative to the whole bay and floor, not the panel, so it may
            // sit one pixel off the panel's centre.
            bool onMullionX = (bw > 12) && (lx == bw / 2 || lx == bw / 2 + 1);
            bool onMullionY = (fh > 16) && (ly == fh / 2 || ly == fh / 2 + 1);

            isFrame = onBoundary || onMullionX || onMullionY;
            if (!isFrame) inGlass = true;
        }

        // Builds a 512x512 per-type facade texture on the shared bay/floor
        // layout. Glass-clad types (commercial, skyscraper, civic,
        // transport, stadium) fill every cell with a graded glass tone;
        // houses use a small repeating two-window tile with a door;
        // industrial gets large framed panes on every third floor; the
        // remaining types get punched windows with sills, solid bays and
        // mechanical bands. Every branch shares per-pixel noise and
        // per-bay weathering on the wall color.
        static Texture2D MakeFacadeTex(string type)
        {
            // A mipmapped RGB24 texture with no alpha channel. At 512 x 512 it tiles through
            // wrapMode Repeat.
            var tex = new Texture2D(512, 512, TextureFormat.RGB24, true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            tex.anisoLevel = 8;
            Color bg, frame, win, wall;
            // Stays false for house, industrial and unknown types. Those types use their own
            // branches below.
            bool hasGlass = false; // glass-clad facade?
            // Neutral defaults — unrecognized types get a quiet grey facade.
            bg = new Color(0.62f, 0.60f, 0.57f);
            frame = new Color(0.22f, 0.22f, 0.22f);
            win = new Color(0.28f, 0.30f, 0.33f);
            wall = new Color(0.34f, 0.36f, 0.39f);
            if (type == "house") {
                bg = new Color(0.76f, 0.70f, 0.60f);
                frame = new Color(0.32f, 0.24f, 0.18f);
                win = new Color(0.30f, 0.26f, 0.22f);
                wall = new Color(0.40f, 0.34f, 0.28f);
            } else if (type == "residential") {
                bg = new Color(0.64f, 0.62f, 0.58f);
                frame = new Color(0.26f, 0.26f, 0.25f);
                win = new Color(0.29f, 0.30f, 0.32f);
                wall = new Color(0.36f, 0.37f, 0.38f);
                hasGlass = false; // residential uses the punched-window branch
            } else if (type == "commercial") {
                bg = new Color(0.56f, 0.57f, 0.58f);
                frame = new Color(0.18f, 0.19f, 0.20f);
                win = new Color(0.22f, 0.26f, 0.31f);
                wall = new Color(0.30f, 0.35f, 0.40f);
                hasGlass = true;
            } else if (type == "skyscraper") {
                bg = new Color(0.44f, 0.49f, 0.54f);
                frame = new Color(0.12f, 0.15f, 0.18f); // thin steel-blue edge only
                win = new Color(0.15f, 0.18f, 0.22f);
                wall = new Color(0.21f, 0.26f, 0.31f);
                hasGlass = true;
            } else if (type == "industrial") {
                bg = new Color(0.50f, 0.52f, 0.53f);
                frame = new Color(0.22f, 0.23f, 0.24f);
                win = new Color(0.30f, 0.32f, 0.34f);
                wall = new Color(0.36f, 0.38f, 0.40f);
                hasGlass = false; // industrial uses the factory-window branch
            } else if (type == "civic") {
                bg = new Color(0.62f, 0.59f, 0.53f);
                frame = new Color(0.20f, 0.20f, 0.20f);
                win = new Color(0.24f, 0.26f, 0.29f);
                wall = new Color(0.32f, 0.34f, 0.37f);
                hasGlass = true;
            } else if (type == "religious") {
                bg = new Color(0.70f, 0.66f, 0.58f);
                frame = new Color(0.27f, 0.24f, 0.20f);
                win = new Color(0.30f, 0.29f, 0.28f);
                wall = new Color(0.38f, 0.36f, 0.34f);
                hasGlass = false; // churches: plain small windows
            } else if (type == "agricultural") {
                bg = new Color(0.58f, 0.50f, 0.38f);
                frame = new Color(0.24f, 0.19f, 0.14f);
                win = new Color(0.28f, 0.26f, 0.24f);
                wall = new Color(0.34f, 0.31f, 0.28f);
                hasGlass = false; // barns/silos: plain small windows
            } else if (type == "transport") {
                bg = new Color(0.55f, 0.57f, 0.58f);
                frame = new Color(0.20f, 0.22f, 0.23f);
                win = new Color(0.26f, 0.28f, 0.31f);
                wall = new Color(0.33f, 0.35f, 0.38f);
                hasGlass = true;
            } else if (type == "stadium") {
                bg = new Color(0.46f, 0.52f, 0.58f);
                frame = new Color(0.16f, 0.20f, 0.24f);
                win = new Color(0.18f, 0.30f, 0.38f); // blue steel tint
                wall = new Color(0.28f, 0.44f, 0.50f);
                hasGlass = true;
            }

            // Checked only after hasGlass, because industrial keeps hasGlass false.
            bool industrial = type == "industrial";
            int seed = FacadeSeed(type);
            // This is the same cached layout that MakeEmissiveTex reads. That shared layout is
            // what keeps night glow on the facade's glass.
            FacadeLayout lay = GetFacadeLayout(type);
            for (int y = 0; y < 512; y++)
            {
                int bj = lay.flOfY[y];
                int ry0 = lay.flY0[bj];
                int fhh = lay.flY1[bj] - ry0;
                int ly = y - ry0;
                bool mech = lay.flMech[bj];
                for (int x = 0; x < 512; x++)
                {
                    int bi = lay.bayOfX[x];
                    int bx0 = lay.bayX0[bi];
                    int bw = lay.bayX1[bi] - bx0;
                    bool solidBay = lay.baySolid[bi];
                    int lx = x - bx0;
                    // Only the house branch uses the 16 x 32 tile coordinates. The other branches
                    // use the bay and floor coordinates.
                    int tx = x & 15, ty = y & 31;
                    int txb = x >> 4, tyb = y >> 5;

                    // Wall color: per-pixel noise, soft blotches over
                    // neighbouring bay/floor pairs, and grime on some bays.
                    float noise = (Hash01(x, y, seed + 11) - 0.5f) * 0.03f;
                    // Shifting bi and bj right by one groups bays and floors in pairs. Averaging
                    // three neighbouring hashes softens the blotch edges to about ±0.0275.
                    float b0 = Hash01(bi >> 1, bj >> 1, seed + 91);
                    float b1 = Hash01((bi >> 1) + 1, bj >> 1, seed + 91);
                    float b2 = Hash01(bi >> 1, (bj >> 1) + 1, seed + 91);
                    float blotch = ((b0 + b1 + b2) / 3f - 0.5f) * 0.055f;
                    float weather = Hash01(bi, 7, seed + 141);
                    // Only bays whose hash is above 0.72 get grime, up to (1 - 0.72) * 0.1 = 0.028
                    // darker.
                    float grime = weather > 0.72f ? (weather - 0.72f) * 0.1f : 0f;
                    Color wallCol = new Color(Mathf.Clamp01(bg.r + noise + blotch - grime), Mathf.Clamp01(bg.g + noise + blotch - grime), Mathf.Clamp01(bg.b + noise + blotch - grime));

                    // Edge shading at bay sides and the top of each floor.
                    float edge = 0f;
                    if (lx == 0) edge = 0.06f;
                    else if (lx == bw - 1) edge = 0.03f;
                    if (ly == fhh - 1) edge += 0.04f;

                    Color c;
                    if (hasGlass)
                    {
                        float h = Hash01(bi, bj, seed + 7);
                        float t = ly / Mathf.Max(1f, (float)fhh);
                        Color g = Color.Lerp(wall, win, Mathf.Clamp01(t * 1.1f));
                        float sky = Hash01(bi >> 1, bj, seed + 13);
                        if (ly <= 8 && sky > 0.55f)
                            g = Color.Lerp(g, new Color(0.58f, 0.65f, 0.71f), 0.08f * (1f - t) * (0.5f + 0.5f * sky));
                        // Unity's Color.Lerp clamps t to 0..1, so cells with h below 0.5 get no
                        // grey shift and the rest get up to 4%.
                        g = Color.Lerp(g, Color.grey, (h - 0.5f) * 0.08f);
                        if ((bj & 1) == 0) g = Color.Lerp(g, Color.white, 0.025f);
                        if (Hash01(bi * 2 + 1, bj * 3 + 2, seed + 17) < 0.22f && (ly & 3) == 1)
                            g = Color.Lerp(g, frame, 0.25f);
                        // Roughly 3% of glass cells come out markedly darker.
                        if (h < 0.03f) g *= 0.62f;
                        c = g;
                    }
                    else if (type == "house")
                    {
                        // Two small windows per 16x32 tile, with a door in
                        // the bottom tile row.
                        bool wL = (tx >= 3 && tx <= 6 && ty >= 8 && ty <= 16);
                        bool wR = (tx >= 9 && tx <= 12 && ty >= 8 && ty <= 16);
                        bool inWin = wL || wR;
                        bool onFrame = false;
                        if (inWin)
                        {
                            bool frl = wL && (tx == 3 || tx == 6 || ty == 8 || ty == 16);
                            bool frr = wR && (tx == 9 || tx == 12 || ty == 8 || ty == 16);
                            onFrame = frl || frr;
                        }
                        if (inWin)
                        {
                            if (onFrame)
                            {
                                c = frame;
                                // The top and bottom frame rows are shaded differently from the
                                // sides. This uses the same recipe as the punched frame below.
                                if (ty == 8) c = Color.Lerp(c, Color.black, 0.35f);
                                else if (ty == 16) c = Color.Lerp(c, Color.white, 0.14f);
                                else c = Color.Lerp(c, Color.black, 0.12f);
                            }
                            else
                            {
                                float h = Hash01(txb, tyb, seed + 19);
                                float t = ty / 31f;
                                Color g = Color.Lerp(wall, win, Mathf.Clamp01(t * 1.2f));
                                // As with the glass branch, t is clamped, so only cells with h
                                // above 0.5 move toward grey.
                                g = Color.Lerp(g, Color.grey, (h - 0.5f) * 0.12f);
                                if (ty <= 11 && Hash01(txb, tyb, seed + 29) > 0.45f)
                                    g = Color.Lerp(g, new Color(0.6f, 0.68f, 0.74f), 0.18f);
                                if (Hash01(txb + 3, tyb * 2 + 1, seed + 37) < 0.2f && (ty & 1) == 0)
                                    g = Color.Lerp(g, frame, 0.38f);
                                if (Hash01(txb * 3, tyb * 5, seed + 41) < 0.15f && (tx == 5 || tx == 6))
                                    g = Color.Lerp(g, frame, 0.3f);
                                if (h < 0.05f) g *= 0.6f;
                                else if (h < 0.11f) g = Color.Lerp(g, frame, 0.3f);
                                c = g;
                            }
                        }
                        else
                        {
                            // Siding lines, shutters beside the windows and a door.
                            c = wallCol;
                            if (ty % 6 == 0) c = Color.Lerp(c, frame, 0.42f);
                            else if (ty % 6 == 1) c = Color.Lerp(c, frame, 0.12f);
                            bool shutter = ty >= 8 && ty <= 16 && (tx == 2 || tx == 7 || tx == 8 || tx == 13);
                            if (shutter)
                                c = Color.Lerp(frame, new Color(0.2f, 0.16f, 0.12f), 0.45f);
                            else if (tyb == 0 && tx >= 7 && tx <= 8 && ty <= 6)
                                c = Color.Lerp(frame, new Color(0.28f, 0.18f, 0.12f), 0.6f);
                            c = Color.Lerp(c, Color.black, edge * 0.25f);
                        }
                    }
                    else if (industrial)
                    {
                        // This must use the same winRow rule as the emissive pass. Otherwise lit
                        // panes would appear on bare wall.
                        bool winRow = (bj % 3 == 1);
                        bool inGlass, isFrame;
                        IndustrialCell(bw, fhh, lx, ly, winRow, out inGlass, out isFrame);
                        if (isFrame)
                        {
                            c = frame;
                        }
                        else if (inGlass)
                        {
                            float h = Hash01(bi, bj, seed + 19);
                            float t = ly / Mathf.Max(1f, (float)fhh);
                            Color g = Color.Lerp(wall, win, Mathf.Clamp01(t * 1.2f));
                            g = Color.Lerp(g, Color.grey, (h - 0.5f) * 0.12f);
                            if (h < 0.08f) g *= 0.65f;
                            c = g;
                        }
                        else
                        {
                            c = wallCol;
                            if (ly < 2) c = Color.Lerp(c, frame, 0.5f);
                            if (lx == 0) c = Color.Lerp(c, Color.black, 0.08f);
                        }
                    }
                    else
                    {
                        // Punched-window types (residential, religious,
                        // agricultural and unknown types).
                        if (mech)
                        {
                            c = Color.Lerp(wallCol, frame, 0.3f);
                            if ((ly & 3) == 1) c = Color.Lerp(c, Color.black, 0.25f);
                            tex.SetPixel(x, y, c);
                            continue;
                        }
                        // Solid bays are blank wall. The emissive pass also keeps them black.
                        if (solidBay)
                        {
                            c = Color.Lerp(wallCol, frame, 0.08f);
                            tex.SetPixel(x, y, c);
                            continue;
                        }
                        bool inGlass, isFrame;
                        PunchedCell(type, bw, fhh, lx, ly, out inGlass, out isFrame);
                        if (isFrame)
                        {
                            c = frame;
                            int gx0, gy0, gw, gh;
                            // The rect is recomputed to tell the top and bottom frame rows apart
                            // from the sides. PunchedCell has already confirmed that a rect
                            // exists.
                            PunchedRect(type, bw, fhh, out gx0, out gy0, out gw, out gh);
                            if (ly == gy0) c = Color.Lerp(c, Color.black, 0.35f);
                            else if (ly == gy0 + gh - 1) c = Color.Lerp(c, Color.white, 0.14f);
                            else c = Color.Lerp(c, Color.black, 0.12f);
                        }
                        else if (inGlass)
                        {
                            float h = Hash01(bi, bj, seed + 19);
                            float t = ly / Mathf.Max(1f, (float)fhh);
                            Color g = Color.Lerp(wall, win, Mathf.Clamp01(t * 1.2f));
                            g = Color.Lerp(g, Color.grey, (h - 0.5f) * 0.12f);
                            int gx0, gy0, gw, gh;
                            PunchedRect(type, bw, fhh, out gx0, out gy0, out gw, out gh);
                            // The sky reflection falls on the first three rows of the window rect.
                            if (ly <= gy0 + 2 && Hash01(bi, bj, seed + 29) > 0.45f)
                                g = Color.Lerp(g, new Color(0.6f, 0.68f, 0.74f), 0.18f);
                            if (Hash01(bi + 3, bj * 2 + 1, seed + 37) < 0.2f && (ly & 1) == 0)
                                g = Color.Lerp(g, frame, 0.38f);
                            if (Hash01(bi * 3, bj * 5, seed + 41) < 0.15f && (lx == gx0 + 1 || lx == gx0 + 2))
                                g = Color.Lerp(g, frame, 0.3f);
                            if (h < 0.05f) g *= 0.6f;
                            else if (h < 0.11f) g = Color.Lerp(g, frame, 0.3f);
                            c = g;
                        }
                        else
                        {
                            // Wall around the window: reveal, sill highlight
                            // and a faint drip stain below some sills.
                            c = wallCol;
                            int gx0, gy0, gw, gh;
                            // This is false for cells too small to hold a window. Those cells keep
                            // only the floor-line and bay-edge shading.
                            if (PunchedRect(type, bw, fhh, out gx0, out gy0, out gw, out gh))
                            {
                                if (lx == gx0 - 1 || lx == gx0 + gw || ly == gy0 - 1 || ly == gy0 + gh)
                                    c = Color.Lerp(c, frame, 0.14f);
                                if (ly == gy0 + gh) c = Color.Lerp(c, Color.white, 0.08f);
                                else if (ly == gy0 + gh + 1 || ly == gy0 + gh + 2) c = Color.Lerp(c, Color.black, 0.1f);
                                // The drip stain sits up to five rows next to the sill, inset one
                                // pixel from each side, on about 45% of cells.
                                if (lx >= gx0 + 1 && lx <= gx0 + gw - 2 && ly > gy0 + gh && ly <= gy0 + gh + 5 && Hash01(bi, bj, seed + 149) > 0.55f)
                                    c = Color.Lerp(c, Color.black, 0.07f);
                            }
                            if (ly < 2) c = Color.Lerp(c, frame, 0.5f);
                            if (lx == 0) c = Color.Lerp(c, Color.black, 0.08f);
                            c = Color.Lerp(c, Color.black, edge * 0.35f);
                        }
                    }
                    tex.SetPixel(x, y, c);
                }
            }

            // Apply(true) rebuilds mipmaps from the pixels written above. Without it, sampling
            // would use stale data.
            tex.Apply(true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            tex.anisoLevel = 8;
            return tex;
        }

        // Per-type EMISSIVE glow texture (lit windows at night). The window
        // masks mirror MakeFacadeTex via the shared facade layout, so glow
        // only lands on the facade's glass. Each lit window picks a warm,
        // yellow, soft-white or cool tone and its own brightness; the
        // variant index reshuffles which floors and bays are lit.
        static Texture2D MakeEmissiveTex(string type, int variant)
        {
            // Uses the same 512 x 512 size as the facade, so both textures share UVs pixel for
            // pixel.
            var tex = new Texture2D(512, 512, TextureFormat.RGB24, true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            tex.anisoLevel = 4;

            // Warm tungsten baseline plus near-yellow, soft and steel
            // variants for per-window variety.
            Color warm = new Color(1.00f, 0.60f, 0.24f);
            Color warmYellow = new Color(1.00f, 0.72f, 0.34f);
            Color civicWarm = new Color(1.00f, 0.84f, 0.58f);
            Color cool = new Color(0.72f, 0.82f, 1.00f);
            // Density is later normalised by 0.34, so a type at 0.34 uses the tier probabilities
            // unchanged.
            float lit = 0.34f; // default lit density
            if (type == "skyscraper") lit = 0.38f;
            else if (type == "commercial") lit = 0.34f;
            else if (type == "civic") lit = 0.30f;
            else if (type == "residential") lit = 0.28f;
            else if (type == "transport") lit = 0.26f;
            else if (type == "stadium") lit = 0.30f;
            else if (type == "house") lit = 0.20f;
            else if (type == "religious") lit = 0.18f;
            else if (type == "industrial") lit = 0.16f;
            else if (type == "agricultural") lit = 0.14f;
            // This list must match the hasGlass types in MakeFacadeTex.
            bool glassType = type == "skyscraper" || type == "commercial" || type == "civic" || type == "transport" || type == "stadium";
            bool industrial = type == "industrial";

            // Per-type seed mixed with the variant index.
            int seed = (FacadeSeed(type)) ^ ((5921370 + variant * 127925));
            FacadeLayout lay = GetFacadeLayout(type);
            for (int y = 0; y < 512; y++)
            {
                int bj = lay.flOfY[y];
                int ry0 = lay.flY0[bj];
                int fhh = lay.flY1[bj] - ry0;
                int ly = y - ry0;
                bool mech = lay.flMech[bj];
                for (int x = 0; x < 512; x++)
                {
                    int bi = lay.bayOfX[x];
                    int bx0 = lay.bayX0[bi];
                    int bw = lay.bayX1[bi] - bx0;
                    bool solidBay = lay.baySolid[bi];
                    int lx = x - bx0;
                    // Facade-matching black for every area the facade paints
                    // opaque (solid-bay blank walls, mech band walls), so the
                    // emission can never light those. Glass, house and
                    // industrial facades don't use these bands.
                    int tx = x & 15, ty = y & 31;
                    Color outc = Color.black;
                    bool bright = false;
                    bool dark = false;
                    // This applies only to punched types, matching the facade branches that paint
                    // mechanical and solid areas without windows.
                    if (!glassType && type != "house" && !industrial && (solidBay || mech))
                    {
                        tex.SetPixel(x, y, Color.black);
                        continue;
                    }
                    if (glassType)
                    {
                        bool isSlab, isMullion, inGlass, isFrame;
                        BandCell(bw, fhh, lx, ly, out isSlab, out isMullion, out inGlass, out isFrame);
                        // BandCell never sets isFrame, so for glass types every non-slab,
                        // non-mullion pixel can glow.
                        if (inGlass && !isFrame) bright = true;
                        else if (isFrame) dark = true;
                    }
                    else if (industrial)
                    {
                        bool winRow = (bj % 3 == 1);     // must match MakeFacadeTex branch
                        bool inGlass, isFrame;
                        IndustrialCell(bw, fhh, lx, ly, winRow, out inGlass, out isFrame);
                        if (inGlass && !isFrame) bright = true;
                        else if (isFrame) dark = true;
                    }
                    else if (type == "house")
                    {
                        bool wL = (tx >= 3 && tx <= 6 && ty >= 8 && ty <= 16);
                        bool wR = (tx >= 9 && tx <= 12 && ty >= 8 && ty <= 16);
                        if (wL || wR)
                        {
                            bool frl = (tx == 3 || tx == 6 || ty == 8 || ty == 16);
                            bool frr = (tx == 9 || tx == 12 || ty == 8 || ty == 16);
                            dark = frl || frr;
                            if (!dark) bright = true;
                        }
                    }
                    else
                    {
                        // Punched-window types: the lit pass mirrors
                        // MakeFacadeTex's PunchedCell, so windows glow
                        // only where the facade opens a hole.
                        bool isGlass, isFrame;
                        PunchedCell(type, bw, fhh, lx, ly, out isGlass, out isFrame);
                        if (isGlass && !isFrame) bright = true;
                        else if (isFrame) dark = true;
                    }
                    if (bright && !dark)
                    {
                        // Per-floor brightness tier: some floors bright, some
                        // dim, the rest nearly dark.
                        float p = Hash01(bj, variant * 131 + 7, seed + 101);
                        float rndb;
                        if (p < 0.40f) rndb = 0.82f;
                        else if (p < 0.54f) rndb = 0.32f;
                        else rndb = 0.035f;
                        // A few glass bays stay fully dark; otherwise a window
                        // lights when its roll falls under the type's density.
                        bool skipBay = Hash01(bi, bj, seed + 202) < 0.04f && glassType;
                        // One roll per bay-and-floor cell, so a whole window lights or stays dark
                        // together.
                        float lightRoll = Hash01(bi * 3 + bj * 7, bi + bj * 13, seed + 31);
                        // For example, skyscraper on a bright floor gives 0.82 * 0.38 / 0.34 ≈
                        // 0.92, capped to 0.9. Agricultural on the same floor gives about 0.34.
                        float pDensity = rndb * (lit / 0.34f);
                        if (pDensity > 0.9f) pDensity = 0.9f;
                        if (bj == 0) pDensity *= 0.7f; // ground floor: fewer lit panels, darker base
                        if (!skipBay && lightRoll < pDensity)
                        {
                            // Mostly warm tones, some yellow, soft white and cool.
                            float rnd2 = Hash01(bi * 5 + bj * 11, bj * 17 + bi * 23, seed + 53);
                            Color baseCol;
                            if (rnd2 < 0.68f) baseCol = warm;
                            else if (rnd2 < 0.86f) baseCol = warmYellow;
                            else if (rnd2 < 0.95f) baseCol = civicWarm;
                            else baseCol = cool;
                            // The brightness multiplier ranges from 0.85 to 1.10, so some windows
                            // exceed the base tone.
                            float rnd = Hash01(bi, bj, seed + 71);
                            float rndv = 0.85f + rnd * 0.25f;
                            // Some windows dimmer for varied cadence.
                            float rndb2 = Hash01(bi * 19, bj * 29, seed + 83);
                            if (rndb2 < 0.08f) rndv *= 0.45f;
                            else if (rndb2 < 0.16f) rndv *= 0.65f;
                            // Punched windows: some only glow dimly across the middle band.
                            int pgx0, pgy0, pgw, pgh;
                            // The rect is computed for every type but used only to decide punched
                            // windows below.
                            bool hasRect = PunchedRect(type, bw, fhh, out pgx0, out pgy0, out pgw, out pgh);
                            bool isPunched = (!glassType && !industrial && type != "house") && hasRect;
                            // About 12% of lit punched windows glow only in a three-row band
                            // through their middle. The rest of the window stays black.
                            if (isPunched && ly >= pgy0 + pgh / 2 - 1 && ly <= pgy0 + pgh / 2 + 1 && rndb2 < 0.12f)
                                outc = baseCol * (rndv * 0.45f);
                            else
                            {
                                // Slightly darker 2px ring at the cell edges
                                // keeps contrast against the day glass.
                                float edgeMul = 1f;
                                // Measured against the whole bay and floor cell, not the window
                                // rect, so punched windows only get the ring where they touch the
                                // cell edge.
                                if (lx <= 1 || lx >= bw - 2 || ly <= 1 || ly >= fhh - 2)
                                    edgeMul = 0.88f;
                                outc = baseCol * (rndv * edgeMul);
                            }
                            if (industrial) outc *= 0.96f;
                        }
                    }
                    // Walls and frames stay #000000.
                    if (dark) outc = Color.black;
                    tex.SetPixel(x, y, outc);
                }
            }
            // Mipmaps are rebuilt after all SetPixel calls. The sampler settings below are
            // reapplied after Apply.
            tex.Apply(true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            tex.anisoLevel = 4;
            return tex;
        }

        // Per-type ROOF texture: shingles for houses, religious and
        // agricultural buildings; a seamed flat roof with scattered
        // rooftop patches for everything else.
        static Texture2D MakeRoofTex(string type)
        {
            // Roof textures use half the facade resolution, 256 px.
            int sz = 256; // smaller than facades — roofs are cheaper on the GPU
            var tex = new Texture2D(sz, sz, TextureFormat.RGB24, true);
            // Dark base color per type
            Color baseCol;
            bool shingle = type == "house" || type == "religious" || type == "agricultural";
            if (shingle) {
                if (type == "agricultural") baseCol = new Color(0.42f, 0.32f, 0.22f);
                else if (type == "religious") baseCol = new Color(0.38f, 0.26f, 0.18f);
                else baseCol = new Color(0.44f, 0.27f, 0.19f);
            } else if (type == "skyscraper") {
                baseCol = new Color(0.26f, 0.28f, 0.30f);
            } else if (type == "industrial") {
                baseCol = new Color(0.28f, 0.29f, 0.30f);
            } else {
                baseCol = new Color(0.24f, 0.25f, 0.26f);
            }
            // The XOR makes roof noise differ from the facade noise of the same type.
            int seed = FacadeSeed(type) ^ 1193046;
            for (int y = 0; y < sz; y++)
            {
                for (int x = 0; x < sz; x++)
                {
                    float v = (Hash01(x, y, seed + 7) - 0.5f) * 0.06f;
                    Color c = new Color(Mathf.Clamp01(baseCol.r + v), Mathf.Clamp01(baseCol.g + v), Mathf.Clamp01(baseCol.b + v));
                    if (shingle)
                    {
                        // Shingle courses are 10 px tall. col is the row within a course, not a
                        // column.
                        int row = y / 10;
                        int col = y % 10;
                        // Offset the shingle columns by 8 px on alternating
                        // rows so vertical seams are staggered.
                        int offsetX = ((row & 1) == 1) ? 8 : 0;
                        // Shingles are 16 px wide, and odd courses shift by half a shingle.
                        int shx = (x + offsetX) % 16;
                        if (col == 0) c *= 0.72f;       // shingle row edge
                        if (shx == 0) c *= 0.78f;       // vertical seam
                        if (col == 1) c *= 0.96f;       // delta
                        if (col == 2) c = Color.Lerp(c, Color.white, 0.04f); // highlight
                        // The accent roll is per shingle-sized block, but it uses the unshifted x
                        // / 16, so accent blocks don't follow the staggered seams.
                        float h = Hash01(x / 16, row, seed + 31);
                        if (h > 0.88f) c = Color.Lerp(c, new Color(0.55f, 0.32f, 0.22f), 0.18f);   // terracotta accent
                        else if (h < 0.08f) c = Color.Lerp(c, Color.black, 0.10f); // soot/moss panel
                    }
                    else
                    {
                        // Generic flat roof tileish with rooftop detail
                        bool seam = ((x & 31) < 2) || ((y & 31) < 2);
                        if (seam) c *= 0.72f;
                        else if (((x & 31) == 2) || ((y & 31) == 2)) c *= 0.88f;
                        // About 8% of the 32 px tiles get a patch.
                        float av = Hash01(x >> 5, y >> 5, seed + 43);
                        if (av > 0.92f)
                        {
                            if (Hash01(x, y, seed + 53) > 0.5f) c = Color.Lerp(c, Color.black, 0.12f);
                            else c = Color.Lerp(c, new Color(0.35f, 0.36f, 0.38f), 0.10f);
                        }
                        float hn = Hash01(x * 2, y * 2, seed + 13);
                        c = Color.Lerp(c, Color.white, (hn - 0.5f) * 0.02f);
                    }
                    tex.SetPixel(x, y, c);
                }
            }
            tex.Apply(true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            tex.anisoLevel = 4;
            return tex;
        }

        public static Material WallMatFor(string type, Material templateMid)
        {
            // Id 0 always maps to variant 0 and emission slot 0.
            return WallMatFor(type, 0L, templateMid, true);
        }

        public static Material WallMatFor(string type, long id, Material templateMid)
        {
            return WallMatFor(type, id, templateMid, true);
        }

        // Returns a deterministic wall material per (type,id) variant. TEX/FLAT variants
        // are cached separately so a flat box can be drawn without facade textures.
        public static Material WallMatFor(string type, long id, Material templateMid, bool textured)
        {
            string t = string.IsNullOrEmpty(type) ? "residential" : type;
            // The key combines type, variant 0..5 and a textured or flat suffix.
            string variantKey = t + "_" + Variant(id, 6).ToString() + (textured ? "_tex" : "_flat");
            Material m;
            if (wallMats.TryGetValue(variantKey, out m) && m != null) return m;
            // The template's shader and properties are copied. Without a template, this falls back
            // to Unity's Standard shader.
            if (templateMid != null) m = new Material(templateMid);
            else m = new Material(Shader.Find("Standard"));
            if (textured)
            {
                m.color = WallTint(t, Variant(id, 6));
                Texture2D tt;
                if (facadeTexes.TryGetValue(t, out tt) && tt != null)
                    m.mainTexture = tt;
                else if (facadeTexes.TryGetValue("residential", out tt) && tt != null)
                    m.mainTexture = tt;
                // Emissive lit-window variant; each variant keeps its own material.
                string emKey = t + "_e" + (Math.Abs(id) % 3).ToString();
                // The storage key now also carries the emission slot. For example, type "house"
                // with id 7 becomes "house_1_tex_house_e1", so up to 18 textured materials exist
                // per type.
                variantKey = t + "_" + Variant(id, 6).ToString() + "_tex_" + emKey;
                Material existingTex;
                if (wallMats.TryGetValue(variantKey, out existingTex) && existingTex != null)
                {
                    // The fresh copy is discarded when the combined key already has a material, so
                    // repeated calls create no extra instances.
                    UnityEngine.Object.Destroy(m);
                    return existingTex;
                }
                {
                var t2d = EmissiveFor(t, id);
                try { if (t2d != null) m.SetTexture("_EmissionMap", t2d); } catch { }
                }
                // Emission is enabled here, but the emission colour is left as it is. SetNightWash
                // drives the glow colour afterwards.
                try { m.EnableKeyword("_EMISSION"); } catch { }
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.08f);
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            }
            else
            {
                // Flat walls reuse the variant slot but use the darker flat palette.
                m.color = FlatWallTint(t, Variant(id, 6));
                m.mainTexture = null;
                // Flat path: no texture and no emission.
                try { m.SetTexture("_EmissionMap", null); } catch { }
                try { m.SetColor("_EmissionColor", Color.black); } catch { }
                try { m.DisableKeyword("_EMISSION"); } catch { }
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.05f);
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            }
            // Textured materials are stored under the longer emission-slot key and flat ones under
            // the plain "_flat" key. QueueExternalFacade relies on that suffix.
            wallMats[variantKey] = m;
            return m;
        }

        // Roof material — flat tile + rooftop clutter texture.
        public static Material RoofMatFor(string type)
        {
            // Id 0 always maps to roof variant 0.
            return RoofMatFor(type, 0L);
        }

        public static Material RoofMatFor(string type, long id)
        {
            return RoofMatFor(type, id, true);
        }

        public static Material RoofMatFor(string type, long id, bool textured)
        {
            string t = string.IsNullOrEmpty(type) ? "residential" : type;
            string variantKey = t + "_" + Variant(id, 6).ToString() + (textured ? "_tex" : "_flat");
            Material m;
            if (roofMats.TryGetValue(variantKey, out m) && m != null) return m;
            // Roofs always use the Standard shader, unlike walls, which copy a template material.
            m = new Material(Shader.Find("Standard"));
            if (textured)
            {
                // Per-type roof texture from roofTexes.
                m.color = RoofTint(t, Variant(id, 6));
                Texture2D tt;
                if (roofTexes.TryGetValue(t, out tt) && tt != null)
                    m.mainTexture = tt;
                else if (roofTexes.TryGetValue("residential", out tt) && tt != null)
                    m.mainTexture = tt;
            }
            else
            {
                m.color = FlatRoofTint(t, Variant(id, 6));
                m.mainTexture = null;
            }
            // No emission on the roof; setters are wrapped in case the
            // shader rejects them.
            try { m.SetTexture("_EmissionMap", null); } catch { }
            try { m.SetColor("_EmissionColor", Color.black); } catch { }
            try { m.DisableKeyword("_EMISSION"); } catch { }
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.03f);
            roofMats[variantKey] = m;
            return m;
        }

        // Per-type detail materials (sign, glass, stadium band, etc.)
        public static Material DetailMat(string type)
        {
            // A null or empty name shares the "trim" entry, which takes the default dark grey.
            string t = string.IsNullOrEmpty(type) ? "trim" : type;
            Material m;
            if (detailMats.TryGetValue(t, out m) && m != null) return m;
            m = new Material(Shader.Find("Standard"));
            // Names not listed here, including "trim", get the dark grey fallback but are still
            // cached under their own key.
            if (t == "water") m.color = new Color(0.30f, 0.42f, 0.46f);
            else if (t == "billboard") m.color = new Color(0.09f, 0.22f, 0.36f);
            else if (t == "sign") m.color = new Color(0.94f, 0.66f, 0.16f);
            else if (t == "stadium") m.color = new Color(0.14f, 0.24f, 0.3f);
            else if (t == "glass") m.color = new Color(0.10f, 0.28f, 0.36f);
            else m.color = new Color(0.18f, 0.18f, 0.19f);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", t == "glass" ? 0.42f : 0.1f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", t == "water" ? 0.3f : 0.02f);
            detailMats[t] = m;
            return m;
        }

        // SetNightWash: continuous window glow over a 0..1 factor. Below
        // 0.05 all emission is off; above it the lit-window glow on
        // textured wall materials ramps up linearly to full strength at 1.
        // Roof and detail materials are kept at black emission.
        public static void SetNightWash(float fade)
        {
            // The cached factor stops set-churn when the value is steady.
            if (Mathf.Abs(fade - washFade) < 0.008f && fade > 0.01f) return;
            washFade = fade;

            Color dayEmiss = new Color(0f, 0f, 0f);
            float stencilFade = 0f;
            // Rescales 0.05..1 to 0..1. For example, fade 0.525 gives 0.5, and the glow colour
            // becomes (1, 0.92, 0.8) * 0.575.
            if (fade > 0.05f) stencilFade = (fade - 0.05f) / 0.95f;
            Color warmEmiss = new Color(1f, 0.92f, 0.80f) * (1.15f * stencilFade);
            // This removes float residue just above the threshold, so walls get exactly black
            // emission.
            if (stencilFade <= 0.001f) warmEmiss = dayEmiss;

            // Both stay black. Roofs and detail materials never glow, even though their emission
            // keyword is turned on below.
            Color floorCol = dayEmiss, parkCol = dayEmiss;

            foreach (var kv in wallMats) {
                if (kv.Value == null) continue;
                // Any of these setters can throw; the try/catch keeps the
                // rest of the wash (other materials in the pool) applying.
                try {
                    // Only wall materials with an emission map get the glow,
                    // so flat-color walls never carry emission.
                    Texture emTex = null;
                    try { emTex = kv.Value.GetTexture("_EmissionMap"); } catch { }
                    // The keyword is enabled on every wall. Walls without an emission map receive
                    // black, so they show no glow.
                    kv.Value.EnableKeyword("_EMISSION");
                    kv.Value.SetColor("_EmissionColor", (emTex != null) ? warmEmiss : dayEmiss);
                } catch { }
            }
            foreach (var kv in roofMats) {
                if (kv.Value == null) continue;
                try {
                    kv.Value.EnableKeyword("_EMISSION");
                    kv.Value.SetColor("_EmissionColor", floorCol);
                } catch { }
            }
            foreach (var kv in detailMats) {
                if (kv.Value == null) continue;
                try {
                    kv.Value.EnableKeyword("_EMISSION");
                    kv.Value.SetColor("_EmissionColor", parkCol);
                } catch { }
            }
        }

        // Variant index, always 0..count-1 (C# '%' keeps the dividend's sign).
        static int Variant(long id, int count)
        {
            // C#'s % operator gives -1 for -7 % 6. Negating it gives 1, so ids 7 and -7 share a
            // variant.
            long v = id % count;
            // Assumes the remainder is smaller than count, so the cast to int is always in range.
            if (v < 0) v = -v;
            return (int)v;
        }

        static Color WallTint(string type, int variant)
        {
            if (type == "skyscraper") {
                Color[] p = { new Color(0.52f, 0.57f, 0.62f), new Color(0.46f, 0.52f, 0.58f), new Color(0.56f, 0.58f, 0.60f), new Color(0.42f, 0.48f, 0.54f), new Color(0.52f, 0.50f, 0.47f), new Color(0.37f, 0.43f, 0.49f) };
                // variant is already 0..5 from Variant(id, 6). The modulo only guards against
                // other callers.
                return p[variant % p.Length];
            }
            if (type == "house") {
                Color[] p = { new Color(0.92f, 0.84f, 0.74f), new Color(0.88f, 0.88f, 0.9f), new Color(0.9f, 0.76f, 0.66f), new Color(0.8f, 0.86f, 0.78f), new Color(0.9f, 0.88f, 0.78f), new Color(0.78f, 0.8f, 0.82f) };
                return p[variant % p.Length];
            }
            // Commercial and civic share one palette. Their facade textures still differ.
            if (type == "commercial" || type == "civic") {
                Color[] p = { new Color(0.78f, 0.76f, 0.72f), new Color(0.74f, 0.8f, 0.86f), new Color(0.84f, 0.74f, 0.64f), new Color(0.72f, 0.76f, 0.74f), new Color(0.82f, 0.82f, 0.8f), new Color(0.68f, 0.72f, 0.78f) };
                return p[variant % p.Length];
            }
            if (type == "industrial") {
                Color[] p = { new Color(0.6f, 0.62f, 0.64f), new Color(0.52f, 0.56f, 0.6f), new Color(0.64f, 0.6f, 0.52f), new Color(0.54f, 0.6f, 0.56f), new Color(0.66f, 0.66f, 0.64f), new Color(0.48f, 0.50f, 0.52f) };
                return p[variant % p.Length];
            }
            if (type == "religious") {
                Color[] p = { new Color(0.88f, 0.82f, 0.7f), new Color(0.8f, 0.78f, 0.76f), new Color(0.84f, 0.74f, 0.64f), new Color(0.74f, 0.8f, 0.84f), new Color(0.9f, 0.86f, 0.78f), new Color(0.7f, 0.68f, 0.64f) };
                return p[variant % p.Length];
            }
            if (type == "agricultural") {
                Color[] p = { new Color(0.64f, 0.50f, 0.36f), new Color(0.7f, 0.6f, 0.42f), new Color(0.55f, 0.58f, 0.44f), new Color(0.66f, 0.54f, 0.42f), new Color(0.52f, 0.48f, 0.40f), new Color(0.72f, 0.64f, 0.48f) };
                return p[variant % p.Length];
            }
            if (type == "transport") {
                Color[] p = { new Color(0.64f, 0.66f, 0.68f), new Color(0.56f, 0.62f, 0.68f), new Color(0.7f, 0.68f, 0.6f), new Color(0.52f, 0.54f, 0.56f), new Color(0.7f, 0.72f, 0.72f), new Color(0.58f, 0.58f, 0.6f) };
                return p[variant % p.Length];
            }
            if (type == "stadium") {
                Color[] p = { new Color(0.42f, 0.54f, 0.60f), new Color(0.52f, 0.52f, 0.48f), new Color(0.32f, 0.44f, 0.52f), new Color(0.64f, 0.44f, 0.32f), new Color(0.46f, 0.60f, 0.50f), new Color(0.7f, 0.7f, 0.66f) };
                return p[variant % p.Length];
            }
            // residential / default
            {
                Color[] p = { new Color(0.8f, 0.78f, 0.72f), new Color(0.76f, 0.82f, 0.86f), new Color(0.84f, 0.74f, 0.66f), new Color(0.74f, 0.8f, 0.74f), new Color(0.84f, 0.82f, 0.76f), new Color(0.7f, 0.74f, 0.78f) };
                return p[variant % p.Length];
            }
        }

        static Color RoofTint(string type, int variant)
        {
            // House and religious share a palette of tile reds and slates.
            if (type == "house" || type == "religious") {
                Color[] p = { new Color(0.88f, 0.58f, 0.44f), new Color(0.52f, 0.56f, 0.62f), new Color(0.66f, 0.38f, 0.26f), new Color(0.36f, 0.36f, 0.38f), new Color(0.62f, 0.48f, 0.36f), new Color(0.42f, 0.26f, 0.20f) };
                return p[variant % p.Length];
            }
            if (type == "residential") {
                Color[] p = { new Color(0.38f, 0.38f, 0.4f), new Color(0.44f, 0.4f, 0.36f), new Color(0.30f, 0.33f, 0.36f), new Color(0.50f, 0.46f, 0.40f), new Color(0.40f, 0.44f, 0.42f), new Color(0.28f, 0.30f, 0.32f) };
                return p[variant % p.Length];
            }
            if (type == "agricultural") {
                Color[] p = { new Color(0.68f, 0.56f, 0.38f), new Color(0.44f, 0.36f, 0.26f), new Color(0.54f, 0.44f, 0.30f), new Color(0.38f, 0.40f, 0.34f), new Color(0.64f, 0.52f, 0.34f), new Color(0.40f, 0.32f, 0.22f) };
                return p[variant % p.Length];
            }
            if (type == "skyscraper") {
                Color[] p = { new Color(0.36f, 0.42f, 0.48f), new Color(0.28f, 0.34f, 0.40f), new Color(0.44f, 0.46f, 0.48f), new Color(0.24f, 0.28f, 0.32f), new Color(0.48f, 0.42f, 0.32f), new Color(0.38f, 0.40f, 0.44f) };
                return p[variant % p.Length];
            }
            {
                Color[] p = { new Color(0.36f, 0.38f, 0.4f), new Color(0.42f, 0.40f, 0.36f), new Color(0.30f, 0.32f, 0.34f), new Color(0.46f, 0.44f, 0.36f), new Color(0.38f, 0.42f, 0.40f), new Color(0.26f, 0.28f, 0.30f) };
                return p[variant % p.Length];
            }
        }

        // Flat-color wall tints for untextured materials. Same hue family
        // per type as WallTint but darker and desaturated, so flat facades
        // still read distinctly as residential/commercial/industrial at a
        // glance without the window grid.
        static Color FlatWallTint(string type, int variant)
        {
            if (type == "skyscraper") {
                Color[] p = { new Color(0.30f, 0.34f, 0.38f), new Color(0.27f, 0.31f, 0.35f), new Color(0.32f, 0.34f, 0.36f), new Color(0.25f, 0.29f, 0.33f), new Color(0.30f, 0.29f, 0.27f), new Color(0.24f, 0.28f, 0.32f) };
                return p[variant % p.Length];
            }
            if (type == "house") {
                Color[] p = { new Color(0.46f, 0.40f, 0.33f), new Color(0.44f, 0.43f, 0.42f), new Color(0.45f, 0.37f, 0.30f), new Color(0.40f, 0.43f, 0.38f), new Color(0.45f, 0.43f, 0.37f), new Color(0.39f, 0.40f, 0.41f) };
                return p[variant % p.Length];
            }
            if (type == "commercial" || type == "civic") {
                Color[] p = { new Color(0.35f, 0.34f, 0.32f), new Color(0.33f, 0.36f, 0.39f), new Color(0.37f, 0.33f, 0.28f), new Color(0.32f, 0.34f, 0.33f), new Color(0.36f, 0.36f, 0.34f), new Color(0.30f, 0.32f, 0.35f) };
                return p[variant % p.Length];
            }
            if (type == "industrial") {
                Color[] p = { new Color(0.30f, 0.31f, 0.32f), new Color(0.27f, 0.29f, 0.31f), new Color(0.32f, 0.30f, 0.26f), new Color(0.28f, 0.31f, 0.29f), new Color(0.33f, 0.33f, 0.31f), new Color(0.25f, 0.26f, 0.27f) };
                return p[variant % p.Length];
            }
            if (type == "religious") {
                Color[] p = { new Color(0.42f, 0.39f, 0.33f), new Color(0.38f, 0.37f, 0.36f), new Color(0.40f, 0.35f, 0.30f), new Color(0.36f, 0.39f, 0.41f), new Color(0.43f, 0.41f, 0.37f), new Color(0.34f, 0.33f, 0.31f) };
                return p[variant % p.Length];
            }
            if (type == "agricultural") {
                Color[] p = { new Color(0.33f, 0.26f, 0.19f), new Color(0.36f, 0.31f, 0.22f), new Color(0.29f, 0.30f, 0.23f), new Color(0.34f, 0.28f, 0.22f), new Color(0.27f, 0.25f, 0.21f), new Color(0.37f, 0.33f, 0.25f) };
                return p[variant % p.Length];
            }
            if (type == "transport") {
                Color[] p = { new Color(0.32f, 0.33f, 0.34f), new Color(0.29f, 0.32f, 0.35f), new Color(0.35f, 0.34f, 0.30f), new Color(0.27f, 0.28f, 0.29f), new Color(0.35f, 0.36f, 0.36f), new Color(0.30f, 0.30f, 0.31f) };
                return p[variant % p.Length];
            }
            if (type == "stadium") {
                Color[] p = { new Color(0.22f, 0.28f, 0.32f), new Color(0.27f, 0.27f, 0.25f), new Color(0.18f, 0.24f, 0.28f), new Color(0.33f, 0.23f, 0.17f), new Color(0.24f, 0.31f, 0.26f), new Color(0.36f, 0.36f, 0.34f) };
                return p[variant % p.Length];
            }
            // residential / default
            {
                Color[] p = { new Color(0.4f, 0.38f, 0.35f), new Color(0.38f, 0.41f, 0.43f), new Color(0.42f, 0.37f, 0.32f), new Color(0.37f, 0.4f, 0.37f), new Color(0.42f, 0.41f, 0.38f), new Color(0.35f, 0.37f, 0.39f) };
                return p[variant % p.Length];
            }
        }

        // Flat-color roof tints for untextured materials, darker than the
        // textured roof tints.
        static Color FlatRoofTint(string type, int variant)
        {
            // Saturated shingle reds kept on house/religious for type
            // disambiguation; darker slate/charcoal tints for the rest.
            if (type == "house" || type == "religious") {
                Color[] p = { new Color(0.44f, 0.29f, 0.22f), new Color(0.27f, 0.29f, 0.32f), new Color(0.34f, 0.20f, 0.14f), new Color(0.20f, 0.20f, 0.21f), new Color(0.32f, 0.25f, 0.19f), new Color(0.22f, 0.14f, 0.11f) };
                return p[variant % p.Length];
            }
            {
                Color[] p = { new Color(0.20f, 0.21f, 0.22f), new Color(0.23f, 0.22f, 0.20f), new Color(0.17f, 0.18f, 0.19f), new Color(0.25f, 0.24f, 0.20f), new Color(0.21f, 0.23f, 0.22f), new Color(0.15f, 0.16f, 0.17f) };
                return p[variant % p.Length];
            }
        }

        /// <summary>
        /// type must be non-null, because a Dictionary rejects null keys. QueueExternalFacade
        /// screens out empty names before calling this.
        /// </summary>
        public static string CachedFacadePath(string type) {
            // Per-type external facade texture path (or null), resolved once
            // per type and cached.
            string cached;
            // A stored null counts as a hit, so a missing file is not probed again until Cleanup
            // clears the cache.
            if (texPathCache.TryGetValue(type, out cached)) return cached;
            string resolved = FindFacadeTex(type);
            texPathCache[type] = resolved; // null is a valid cached result
            return resolved;
        }

        // Probes GameData/RENMETO/PluginData/Textures for "facade_<type>",
        // "facade" and "building_<type>" in .png/.jpg/.dds, in that order.
        static string FindFacadeTex(string type) {
            try {
                // The game's root folder. The add-on's texture folder is resolved relative to it.
                string pluginData = KSPUtil.ApplicationRootPath;
                if (string.IsNullOrEmpty(pluginData))
                    return null;
                string texFolder = System.IO.Path.Combine(pluginData, "GameData/RENMETO/PluginData/Textures");
                if (!System.IO.Directory.Exists(texFolder))
                    return null;
                string[] exts = { ".png", ".jpg", ".dds" };
                // The first match wins. The shared "facade" image outranks "building_<type>", and
                // .png outranks .jpg and .dds for the same name.
                string[] keys = { "facade_" + type, "facade", "building_" + type };
                foreach (string k in keys)
                    foreach (string ext in exts) {
                        string p = System.IO.Path.Combine(texFolder, k + ext);
                        if (System.IO.File.Exists(p))
                            return p;
                    }
            } catch { }
            return null;
        }

        // Called on scene changes: destroys every pooled material and
        // generated texture so they don't accumulate across loads, and
        // resets the caches so the next Init rebuilds them.
        public static void Cleanup()
        {
            washFade = -1f; // force the first SetNightWash pass in a new scene
            // Cleared so external facades can be queued again for the rebuilt materials after the
            // next Init.
            queuedExternalFacades.Clear();
            // Destroy shared Material and Texture2D instances explicitly
            // instead of relying on Unity to reclaim them. Guard against
            // null entries.
            foreach (var kv in wallMats) {
                // Materials are destroyed before the textures they reference, and each entry is
                // guarded on its own. One failing Destroy does not stop the rest.
                try { if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value); } catch { }
            }
            foreach (var kv in roofMats) {
                try { if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value); } catch { }
            }
            foreach (var kv in detailMats) {
                try { if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value); } catch { }
            }
            wallMats.Clear();
            roofMats.Clear();
            detailMats.Clear();
            // Destroy the generated facade/emissive/roof textures.
            foreach (var kv in facadeTexes) {
                try { if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value); } catch { }
            }
            foreach (var kv in facadeEmissiveVariants) {
                try {
                    if (kv.Value != null) {
                        foreach (var t in kv.Value) {
                            if (t != null) UnityEngine.Object.Destroy(t);
                        }
                    }
                } catch { }
            }
            foreach (var kv in roofTexes) {
                try { if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value); } catch { }
            }
            facadeTexes.Clear();
            facadeEmissiveVariants.Clear();
            roofTexes.Clear();
            // Lets the next Init regenerate every texture. layoutCache is kept, because layouts
            // are pure functions of the seed.
            texInit = false;
            texPathCache.Clear();
        }

        // Enqueue the external facade loader for a facade type. Deduped per
        // type; no-op when no external texture exists for the type. On load
        // it applies the external texture to every existing textured pool
        // wall material of that type.
        static HashSet<string> queuedExternalFacades = new HashSet<string>();
        public static void QueueExternalFacade(string baseKey)
        {
            try {
                if (string.IsNullOrEmpty(baseKey)) return;
                // The type is marked before the path check. A type with no external file is
                // therefore attempted only once until Cleanup.
                if (!queuedExternalFacades.Add(baseKey)) return;
                string path = CachedFacadePath(baseKey);
                if (string.IsNullOrEmpty(path)) return;
                RENMETO.Streaming.TextureLoadQueue tq = RENMETO.Streaming.TextureLoadQueue.Instance;
                if (tq == null) return;
                // The callback runs when the load finishes, so it only updates materials present
                // in the pool at that time. Materials created later keep the generated facade.
                tq.EnqueueTextureLoad(path,
                    delegate (Texture2D tex) {
                        if (tex == null) return;
                        // Swap only textured pool materials; flat-wall keys
                        // end in "_flat" and keep their plain tint.
                        foreach (var kv in wallMats) {
                            try {
                                // Matches keys that start with the type plus "_", so the type
                                // "house" does not match keys of another type with a longer name.
                                if (kv.Key == null || !kv.Key.StartsWith(baseKey + "_")) continue;
                                // Textured keys end with the emission-slot suffix rather than
                                // "_tex". Only flat keys end in "_flat".
                                if (kv.Key.EndsWith("_flat")) continue;
                                if (kv.Value != null)
                                    RENMETO.Streaming.TextureLoadQueue.ApplyTextureToMaterial(kv.Value, tex);
                            } catch { }
                        }
                    });
            } catch { }
        }
    }
}
