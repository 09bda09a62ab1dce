/*
 * Fades night-time city lighting in and out with the sun. EnsureMats builds its materials once:
 * six alpha-tested ground materials, and one additive spill material with a procedural blob
 * texture. It then starts CityLightsUpdater, a persistent object whose Update calls TickFade about
 * twice a second. TickFade turns the active vessel's solar flux, or otherwise the sun direction
 * from VectorFade, into a target night fraction and eases towards it. SetGlobalFade then scales
 * emission and alpha on every material and passes the value to SharedMats.SetNightWash. Cleanup
 * destroys the materials and resets the fade, so the next EnsureMats rebuilds them and the next
 * tick snaps to its target.
 */
using System.Collections.Generic;
using RENMETO.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace RENMETO.Generation
{
    public static class CityLightsBuilder
    {
        // Night-time city lighting: shared emissive ground materials plus a
        // soft spill plane. Their brightness follows how much sunlight the
        // active vessel gets.
        private static Material[] sharedMats;
        /// <summary>
        /// Base emission for each shared material, matched to sharedMats by index. SetGlobalFade
        /// multiplies these by the fade instead of reading the material's own colour, which starts
        /// black.
        /// </summary>
        private static Color[] sharedBaseEmit;
        private static Material spillMat;
        /// <summary>
        /// Owned here and destroyed by Cleanup together with the spill material that uses it.
        /// </summary>
        private static Texture2D spillTex;

        /// <summary>
        /// The null check on sharedMats is the only guard, so after Cleanup sets it back to null
        /// the next call rebuilds everything. Each keyword or property write has its own try, so
        /// one failure leaves the remaining settings in place.
        /// </summary>
        private static void EnsureMats()
        {
            if (sharedMats != null) return;

            sharedMats = new Material[6];
            sharedBaseEmit = new Color[6];

            Color[] palette =
            {
                new Color(1f, 0.82f, 0.48f),
                new Color(1f, 0.82f, 0.48f),
                new Color(1f, 0.82f, 0.48f),
                new Color(1f, 0.82f, 0.48f),
                new Color(1f, 0.82f, 0.48f),
                new Color(1f, 0.82f, 0.48f)
            };
            float[] intens = { 0.55f, 0.55f, 0.55f, 0.55f, 0.55f, 0.55f };

            // One blob sprite for the spill plane. Soft falloff around the
            // edges with a bright core reads as a diffuse pool of light
            // instead of a hard square plate.
            spillTex = MakeSpillTexture();

            // Additive, alpha-blended Standard material for the spill.
            spillMat = new Material(Shader.Find("Standard"));
            // Alpha starts at 0, so the spill stays invisible until SetGlobalFade raises it.
            spillMat.color = new Color(1f, 0.82f, 0.48f, 0f);
            spillMat.mainTexture = spillTex;
            try { spillMat.SetTexture("_EmissionMap", spillTex); }
            catch { }
            try { spillMat.EnableKeyword("_EMISSION"); }
            catch { }
            try { spillMat.EnableKeyword("_ALPHABLEND_ON"); }
            catch { }
            try { spillMat.DisableKeyword("_ALPHATEST_ON"); }
            catch { }
            try { spillMat.DisableKeyword("_ALPHAPREMULTIPLY_ON"); }
            catch { }
            try
            {
                // _Mode 3 is the Standard shader's Transparent mode. SrcAlpha/One blending adds
                // the blob's light on top of what is behind it, scaled by alpha. With depth writes
                // off, the spill never hides geometry drawn after it.
                spillMat.SetFloat("_Mode", 3f);
                spillMat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                spillMat.SetInt("_DstBlend", (int)BlendMode.One);
                spillMat.SetInt("_ZWrite", 0);
            }
            catch { }

            // Emission starts black, so nothing glows before the first SetGlobalFade.
            if (spillMat.HasProperty("_EmissionColor")) spillMat.SetColor("_EmissionColor", new Color(0f, 0f, 0f));
            if (spillMat.HasProperty("_Glossiness")) spillMat.SetFloat("_Glossiness", 0f);
            if (spillMat.HasProperty("_Metallic")) spillMat.SetFloat("_Metallic", 0f);
            // 2999 sits just before Unity's Transparent queue (3000) and after the AlphaTest queue
            // (2450) used by the ground materials, so the spill blends over them.
            spillMat.renderQueue = 2999;

            for (int i = 0; i < 6; i++)
            {
                // Alpha-tested Standard material; emission carries the
                // night light and is pushed in by SetGlobalFade.
                Material lightMat = new Material(Shader.Find("Standard"));
                // Albedo alpha 0 combined with the 0.4 cutoff set below means the alpha test
                // discards these surfaces until SetGlobalFade raises the alpha.
                lightMat.color = new Color(0.12f, 0.14f, 0.18f, 0f);
                try { lightMat.EnableKeyword("_EMISSION"); }
                catch { }
                try { lightMat.EnableKeyword("_ALPHATEST_ON"); }
                catch { }
                try { lightMat.DisableKeyword("_ALPHABLEND_ON"); }
                catch { }
                try { lightMat.DisableKeyword("_ALPHAPREMULTIPLY_ON"); }
                catch { }
                try
                {
                    // _Mode 1 is the Standard shader's Cutout mode: opaque One/Zero blending with
                    // depth writes, and pixels with alpha below _Cutoff are dropped.
                    lightMat.SetFloat("_Mode", 1f);
                    lightMat.SetInt("_SrcBlend", (int)BlendMode.One);
                    lightMat.SetInt("_DstBlend", (int)BlendMode.Zero);
                    lightMat.SetInt("_ZWrite", 1);
                    lightMat.SetFloat("_Cutoff", 0.4f);
                }
                catch { }

                // Here every slot gets (1, 0.82, 0.48) * 0.55 = (0.55, 0.451, 0.264). This value
                // is only stored; the material's emission stays black until SetGlobalFade scales
                // it.
                Color emit = palette[i] * intens[i];
                if (lightMat.HasProperty("_EmissionColor")) lightMat.SetColor("_EmissionColor", new Color(0f, 0f, 0f));
                if (lightMat.HasProperty("_Glossiness")) lightMat.SetFloat("_Glossiness", 0f);
                if (lightMat.HasProperty("_Metallic")) lightMat.SetFloat("_Metallic", 0f);
                lightMat.renderQueue = 2450;

                sharedMats[i] = lightMat;
                sharedBaseEmit[i] = emit;
            }

            // Start the persistent fade updater
            CityLightsUpdater.Ensure();
        }

        /// <summary>
        /// Spill emission at full night: (1, 0.82, 0.48) * 0.62 = (0.62, 0.508, 0.298).
        /// </summary>
        private static Color spillBaseEmit = new Color(1f, 0.82f, 0.48f) * 0.62f;
        /// <summary>
        /// The last fade written to the materials. -1 means none has been written yet, which forces
        /// the next SetGlobalFade through its skip check.
        /// </summary>
        private static float globalFade = -1f;
        /// <summary>
        /// The eased night fraction kept between ticks. Any value below -0.5 makes the next
        /// TickFade jump straight to its target.
        /// </summary>
        private static float smoothedFade = -1f;
        /// <summary>
        /// Starts far in the past so the first TickFade passes the 0.25 s gate.
        /// </summary>
        private static float lastTick = -999f;
        private static float debugTimer = 0f;

        // Called from CityLightsUpdater and throttled to one evaluation per
        // 0.25 s. Pushes a smoothed night fraction into every shared
        // material so the lights taper in and out instead of snapping.
        public static void TickFade()
        {
            // Uses real time, which Time.timeScale does not affect, so the fade keeps being
            // evaluated while the game is slowed or paused.
            if (Time.realtimeSinceStartup - lastTick < 0.25f) return;
            lastTick = Time.realtimeSinceStartup;
            // Checked on every evaluation, so a destroyed updater object is replaced.
            CityLightsUpdater.Ensure();

            float target = 1f;
            bool haveFlux = false;
            double solarFlux = 0d;

            // Primary source: the active vessel's solar flux. Low flux means
            // night or shadow, so the lights ramp up as it drops.
            try
            {
                Vessel v = FlightGlobals.ActiveVessel;
                if (v != null)
                {
                    solarFlux = v.solarFlux;
                    haveFlux = true;
                    // A linear ramp: flux 560 or more gives 0, and 40 or less gives 1. For
                    // example, flux 300 gives 260 / 520 = 0.5, which the 0.85 power lifts to about
                    // 0.555. Results under 0.06 are set to 0 so faint dusk values don't leave dim
                    // lights on.
                    target = Mathf.Clamp01((float)((560d - solarFlux) / 520d));
                    target = Mathf.Pow(target, 0.85f);
                    if (target < 0.06f) target = 0f;
                }
            }
            catch { haveFlux = false; }

            // Reached when there is no active vessel or reading it threw. VectorFade returns 1,
            // full night, whenever it cannot build the sun geometry.
            if (!haveFlux)
            {
                // No vessel — fall back to the sun elevation against the
                // active body.
                target = VectorFade();
            }

            // Dimming follows faster than brightening.
            float rate = target < smoothedFade ? 0.36f : 0.18f;
            // Below -0.5 only before the first tick or after Cleanup. Jumping here avoids a
            // visible fade-in starting from the -1 marker.
            if (smoothedFade < -0.5f)
            {
                smoothedFade = target;
            }
            else
            {
                // Each tick closes a fixed share of the remaining gap. Going from 0 towards 1 the
                // values run 0.18, 0.328, 0.449; going from 1 to 0 they run 0.64, 0.41, 0.262. The
                // line after this ends the tail once the value is under 0.03 and the target is
                // exactly 0.
                smoothedFade = Mathf.Lerp(smoothedFade, target, rate);
                if (smoothedFade < 0.03f && target == 0f) smoothedFade = 0f;
            }

            float f = Mathf.Clamp01(smoothedFade);

            // Real time, since ticks come about every half second rather than every frame.
            if (Time.realtimeSinceStartup - debugTimer > 5f)
            {
                debugTimer = Time.realtimeSinceStartup;
                Debug.Log("[RENMETO] city lights fade=" + f.ToString("F3") +
                          " target=" + target.ToString("F3") +
                          " flux=" + solarFlux.ToString("F0") +
                          " haveFlux=" + haveFlux);
            }

            SetGlobalFade(f);
        }

        // Returns 1 when the sun is below the local horizon, 0 when it is
        // well above it, and a smoothstepped ramp around the terminator.
        // Falls back to the camera position when there is no active vessel.
        private static float VectorFade()
        {
            // These stay zero unless a branch below fills them. haveGeometry records whether all
            // three positions were obtained.
            Vector3d vesselPos = Vector3d.zero;
            Vector3d bodyPos = Vector3d.zero;
            Vector3d sunPos = Vector3d.zero;
            bool haveGeometry = false;

            try
            {
                Vessel v = FlightGlobals.ActiveVessel;
                CelestialBody body = null;
                if (v != null) body = v.mainBody;
                // The body comes from the vessel when there is one, otherwise from
                // FlightGlobals.currentMainBody.
                if (body == null) body = FlightGlobals.currentMainBody;
                CelestialBody star = FindStar();

                if (body != null && v != null)
                {
                    vesselPos = v.GetWorldPos3D();
                    bodyPos = body.position;
                    if (star != null)
                    {
                        try { sunPos = star.position; }
                        catch { star = null; }
                        // A star position of exactly zero is treated as unavailable.
                        if (star != null && sunPos.sqrMagnitude > 0.001)
                        {
                            // With a vessel, the sun must also not sit on the vessel's position,
                            // otherwise the direction to it would be normalized from a near-zero
                            // vector.
                            if ((sunPos - vesselPos).sqrMagnitude > 0.001)
                                haveGeometry = true;
                        }
                    }
                }
                else if (body != null && Camera.main != null)
                {
                    // No active vessel: use the camera position instead.
                    vesselPos = new Vector3d(Camera.main.transform.position.x,
                        Camera.main.transform.position.y,
                        Camera.main.transform.position.z);
                    // In the camera case the distance between sun and camera is not checked.
                    bodyPos = body.position;
                    if (star != null)
                    {
                        try { sunPos = star.position; }
                        catch { star = null; }
                        if (star != null && sunPos.sqrMagnitude > 0.001)
                            haveGeometry = true;
                    }
                }
            }
            catch { haveGeometry = false; }

            float fade = 1f;
            if (haveGeometry)
            {
                try
                {
                    Vector3d toSun = (sunPos - vesselPos).normalized;  // direction from vessel to sun
                    Vector3d radial = (vesselPos - bodyPos).normalized; // planet → vessel
                    // dot is the sine of the sun's elevation: 1 with the sun overhead, 0 on the
                    // horizon, and negative below it.
                    double dot = Vector3d.Dot(radial, toSun);
                    // A non-finite dot product gives full night.
                    if (double.IsNaN(dot) || double.IsInfinity(dot))
                    {
                        return 1f;
                    }
                    // Smoothstep from antisun (full spill) to just past the
                    // terminator (no spill).
                    float t = Mathf.Clamp01((float)((0.05 - dot) / 0.2));
                    t = t * t * (3f - 2f * t);
                    fade = Mathf.Pow(t, 0.9f);
                    // Uses the same 0.06 floor as TickFade, so small values switch off cleanly.
                    if (fade < 0.06f) fade = 0f;
                }
                catch { fade = 1f; }
            }
            // Missing geometry or any exception leaves fade at 1, so the lights default to on.
            return fade;
        }

        // Apply a 0..1 fade factor to the shared materials and the spill
        // plane. Emission scales with the fade; the albedo alpha of the
        // shared materials and the spill alpha track it as well.
        public static void SetGlobalFade(float fade)
        {
            // Every value under 0.06 becomes exactly 0, so the dark state is always 0.
            if (fade < 0.06f) fade = 0f;

            bool wasDark = globalFade >= 0f && globalFade <= 0.05f;
            // A write is skipped when a lit fade moved by less than 0.006 since the last written
            // value; for example, 0.500 followed by 0.504 is skipped, but 0.507 is written. A fade
            // of 0.05 or less is always written, and so is any fade after a dark value or after
            // the initial -1, so switching off and back on is never lost.
            if (fade > 0.05f && !wasDark && Mathf.Abs(fade - globalFade) < 0.006f)
                return;
            globalFade = fade;

            if (sharedMats != null)
            {
                // Alpha ramps from 0 to 1 as fade goes from 0.05 to about 0.955. Fade 0.5 gives
                // 0.45 / 0.95 * 1.05 ≈ 0.497, and fade 1 gives 1.05, clamped to 1. With the 0.4
                // cutoff set in EnsureMats, the surfaces appear at about fade 0.41.
                float alpha = fade <= 0.05f ? 0f :
                    Mathf.Clamp01((fade - 0.05f) / (1f - 0.05f) * 1.05f);
                // The albedo colour keeps the dark base RGB; only the alpha follows the fade.
                Color lampColor = new Color(0.12f, 0.14f, 0.18f, alpha);
                for (int i = 0; i < sharedMats.Length; i++)
                {
                    // Slots that are null are skipped.
                    if (sharedMats[i] == null) continue;
                    try
                    {
                        // Always scaled from the stored base, so repeated calls don't compound;
                        // fade 0.5 gives (0.275, 0.2255, 0.132).
                        sharedMats[i].SetColor("_EmissionColor",
                            sharedBaseEmit[i] * fade);
                        sharedMats[i].color = lampColor;
                    }
                    catch { }
                }
            }

            if (spillMat != null)
            {
                try
                {
                    spillMat.SetColor("_EmissionColor", spillBaseEmit * fade);
                    // Spill alpha tops out at 0.14, so even at full night the blob stays a faint
                    // wash.
                    spillMat.color = new Color(1f, 0.82f, 0.48f, 0.14f * fade);
                }
                catch { }
            }

            try
            {
                // Passes on the fade after the 0.06 floor has been applied, and runs even when no
                // materials have been built here yet.
                SharedMats.SetNightWash(fade);
            }
            catch { }
        }

        // Radial white-to-transparent sprite used for the spill plane.
        private static Texture2D MakeSpillTexture()
        {
            // Each pixel is mapped to u, v in -1..1 and given an elliptical distance from the
            // centre; the 0.62 weight on u widens the blob and the 1.18 weight on v narrows it. At
            // the centre alpha is 1. At the left and right edges of the middle row the distance is
            // about 0.787 and alpha ends near 0.16. At the top and bottom edges alpha is already
            // 0.
            int N = 64;
            Texture2D tex = new Texture2D(N, N, TextureFormat.ARGB32, false);
            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    float u = (x / (float)(N - 1)) * 2f - 1f;
                    float v = (y / (float)(N - 1)) * 2f - 1f;
                    float weightU = 0.62f;
                    float weightV = 1.18f;
                    float dist = Mathf.Sqrt(u * u * weightU + v * v * weightV);
                    float a = Mathf.Clamp01(1f - dist);
                    a = a * a * (3f - 2f * a); // smooth Hermite ease
                    a = Mathf.Pow(a, 0.85f);
                    // RGB equals alpha, so brightness falls off together with transparency.
                    tex.SetPixel(x, y, new Color(a, a, a, a));
                }
            }
            // Uploads the pixels without mipmaps; the texture was created without any.
            tex.Apply(false);
            // Clamp stops bilinear filtering from pulling the opposite edge into the border
            // texels.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            return tex;
        }

        public static void AddWindowGlow(GameObject building, List<Vector3> wallPts,
            float h, BuildingKind kind, long id, CelestialBody body, Transform tileRoot)
        {
            // Kept as a no-op for existing callers.
        }

        /// <summary>
        /// Returns the first body flagged isStar, then Sun.Instance.sun, then the first body in
        /// FlightGlobals.Bodies. It returns null only when all three give nothing.
        /// </summary>
        private static CelestialBody FindStar()
        {
            try
            {
                if (FlightGlobals.Bodies != null)
                {
                    foreach (CelestialBody body in FlightGlobals.Bodies)
                    {
                        if (body == null) continue;
                        bool star = false;
                        // A body whose isStar check throws is skipped, and the search goes on.
                        try { star = body.isStar; }
                        catch { continue; }
                        if (star) return body;
                    }
                }
            }
            catch { }
            try
            {
                if (Sun.Instance != null && Sun.Instance.sun != null)
                    return Sun.Instance.sun;
            }
            catch { }
            try
            {
                if (FlightGlobals.Bodies != null && FlightGlobals.Bodies.Count > 0)
                    return FlightGlobals.Bodies[0];
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Maps an id and a salt to a float in [0, 1]. The two 32-bit halves of the id are folded
        /// together with xor and the salt is mixed in by multiplication. Three xor-shift-multiply
        /// rounds then scramble the bits, with all arithmetic wrapping inside unchecked. The low 24
        /// bits are divided by 2^24 - 1, so both 0 and 1 can be returned.
        /// </summary>
        private static float Hash01(long id, int salt)
        {
            unchecked
            {
                int h = ((int)id ^ (int)(id >> 32)) + salt * unchecked((int)0x9E3779B9);
                h = (h ^ ((int)((uint)h >> 16))) * 0x7FEB352D;
                h = (h ^ ((int)((uint)h >> 15))) * unchecked((int)0x846CA68B);
                h = (h ^ ((int)((uint)h >> 16))) & 0x00FFFFFF;
                return (uint)h / 16777215f;
            }
        }

        /// <summary>
        /// Resets both fade values to -1, so a later EnsureMats rebuilds everything and the next
        /// TickFade jumps to its target instead of easing. Each destroy sits in its own try so one
        /// failure doesn't stop the rest.
        /// </summary>
        public static void Cleanup()
        {
            if (sharedMats != null)
            {
                for (int i = 0; i < sharedMats.Length; i++)
                {
                    if (sharedMats[i] != null)
                    {
                        try { Object.Destroy(sharedMats[i]); }
                        catch { }
                        sharedMats[i] = null;
                    }
                }
                sharedMats = null;
                sharedBaseEmit = null;
            }
            if (spillMat != null)
            {
                try { Object.Destroy(spillMat); }
                catch { }
                spillMat = null;
            }
            if (spillTex != null)
            {
                try { Object.Destroy(spillTex); }
                catch { }
                spillTex = null;
            }
            globalFade = -1f;
            smoothedFade = -1f;
        }
    }

    // Persistent MonoBehaviour (DontDestroyOnLoad) that ticks
    // CityLightsBuilder.TickFade so the shared material colours keep
    // following the sunlight across scene changes.
    public class CityLightsUpdater : MonoBehaviour
    {
        /// <summary>
        /// Can become stale once its object is destroyed; Ensure checks for that before trusting
        /// it.
        /// </summary>
        private static CityLightsUpdater instance;

        /// <summary>
        /// Returns early when a live instance exists. Otherwise it reuses an updater found on an
        /// object with the fixed name, and only then creates a new object kept across scene loads.
        /// </summary>
        public static void Ensure()
        {
            if (instance != null)
            {
                try
                {
                    // Catches an instance whose object is gone; an exception while checking counts
                    // as gone too.
                    if (instance.gameObject == null) instance = null;
                }
                catch { instance = null; }
                if (instance != null) return;
            }

            // Reuse an existing updater object if one is still around;
            // destroy a stray object without the component before adding
            // a fresh updater.
            try
            {
                // Must match the name given to the object created below.
                GameObject stray = GameObject.Find("RENMETO_CityLightsFade");
                if (stray != null)
                {
                    CityLightsUpdater old = stray.GetComponent<CityLightsUpdater>();
                    if (old != null)
                    {
                        instance = old;
                        return;
                    }
                    // A same-named object without the updater is destroyed before a replacement is
                    // made.
                    try { UnityEngine.Object.Destroy(stray); }
                    catch { }
                }
            }
            catch { }

            try
            {
                GameObject go = new GameObject("RENMETO_CityLightsFade");
                UnityEngine.Object.DontDestroyOnLoad(go);
                instance = go.AddComponent<CityLightsUpdater>();
            }
            catch { }
        }

        /// <summary>
        /// Starts at 0, so the first Update calls TickFade at once.
        /// </summary>
        private float nextUpdate;

        void OnDestroy()
        {
            // Clears the static only if it still points here, so destroying a duplicate doesn't
            // drop the live updater.
            if (instance == this) instance = null;
        }

        void Update()
        {
            // A 0.5 s gate in real time. TickFade's own 0.25 s gate always passes at this rate, so
            // evaluations run about twice a second.
            if (Time.realtimeSinceStartup < nextUpdate) return;
            nextUpdate = Time.realtimeSinceStartup + 0.5f;
            CityLightsBuilder.TickFade();
        }
    }
}
