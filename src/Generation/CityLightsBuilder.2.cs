using System;
using System.Collections.Generic;
using UnityEngine;

namespace RENMETO.Generation
{
    public class CityLightsUpdater : MonoBehaviour
    {
        private static CityLightsUpdater instance;
        private float nextUpdate;

        public static void Ensure()
        {
            if (instance != null)
            {
                try
                {
                    // A destroyed Unity object compares equal to null while the C# reference is
                    // not null, so the stale reference is dropped here.
                    if (instance.gameObject == null)
                        instance = null;
                }
                catch { instance = null; }
                if (instance != null) return;
            }

            try
            {
                GameObject existing = GameObject.Find(
                    "RENMETO_CityLightsFade");
                if (existing != null)
                {
                    CityLightsUpdater found =
                        existing.GetComponent<CityLightsUpdater>();
                    if (found != null)
                    {
                        instance = found;
                        return;
                    }
                    // An object with this name but no updater is removed so a fresh one can take
                    // the name.
                    try { UnityEngine.Object.Destroy(existing); }
                    catch { }
                }
            }
            catch { }

            try
            {
                GameObject go = new GameObject(
                    "RENMETO_CityLightsFade");
                // Survives scene loads so the fade keeps ticking across scenes.
                UnityEngine.Object.DontDestroyOnLoad(go);
                instance =
                    go.AddComponent<CityLightsUpdater>();
            }
            catch { }
        }

        void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        void Update()
        {
            if (Time.realtimeSinceStartup < nextUpdate)
                return;
            // Runs the fade twice a second; TickFade's own 0.25 s guard never trips at this rate.
            nextUpdate = Time.realtimeSinceStartup + 0.5f;
            CityLightsBuilder.TickFade();
        }
    }

    public static class CityLightsBuilder
    {
        // Bright yellow modern ground lamp.
        static Color spillBaseEmit =
            new Color(1.0f, 0.82f, 0.48f) * 0.62f;

        static Material[] sharedMats;
        static Color[] sharedBaseEmit;
        static Material spillMat;
        static Texture2D spillTex;

        static float globalFade = -1f;
        static float smoothedFade = -1f;
        static float lastTick = -999f;
        static float debugTimer = 0f;

        static void EnsureMats()
        {
            // Materials are built once and shared; Cleanup resets sharedMats to null so the next
            // call rebuilds them.
            if (sharedMats != null) return;

            // 6 ground-lamp materials, all in the same sodium yellow,
            // plus a separate wide additive spill material.
            sharedMats = new Material[6];
            sharedBaseEmit = new Color[6];

            Color[] baseCols = new Color[6]
            {
                new Color(1.0f, 0.82f, 0.48f),
                new Color(1.0f, 0.82f, 0.48f),
                new Color(1.0f, 0.82f, 0.48f),
                new Color(1.0f, 0.82f, 0.48f),
                new Color(1.0f, 0.82f, 0.48f),
                new Color(1.0f, 0.82f, 0.48f)
            };
            float[] intens = new float[6] { 0.55f, 0.55f, 0.55f, 0.55f, 0.55f, 0.55f };

            // Soft cone texture for the wide wash spill mat.
            spillTex = MakeSpillTexture();

            // Wide additive soft spill: bright enough to read as a
            // ground-lit wash, soft-edged via the multiply texture.
            // Transparent alpha-blend keeps it tame on empty dark
            // ground (where it adds ~0) while still bright inside the
            // wash core.
            spillMat = new Material(Shader.Find("Standard"));
            // Starts at alpha 0 and black emission so the spill is invisible until the first
            // SetGlobalFade pushes a value.
            spillMat.color = new Color(1f, 0.82f, 0.48f, 0f);
            spillMat.mainTexture = spillTex;
            try { spillMat.SetTexture("_EmissionMap", spillTex); } catch { }
            try { spillMat.EnableKeyword("_EMISSION"); } catch { }
            try { spillMat.EnableKeyword("_ALPHABLEND_ON"); } catch { }
            try { spillMat.DisableKeyword("_ALPHATEST_ON"); } catch { }
            try { spillMat.DisableKeyword("_ALPHAPREMULTIPLY_ON"); } catch { }
            try
            {
                spillMat.SetFloat("_Mode", 3.0f);   // transparent
                spillMat.SetInt("_SrcBlend", 5);    // SrcAlpha
                spillMat.SetInt("_DstBlend", 1);    // One (additive)
                spillMat.SetInt("_ZWrite", 0);
            }
            catch { }
            if (spillMat.HasProperty("_EmissionColor"))
                spillMat.SetColor("_EmissionColor", new Color(0f, 0f, 0f));
            if (spillMat.HasProperty("_Glossiness"))
                spillMat.SetFloat("_Glossiness", 0f);
            if (spillMat.HasProperty("_Metallic"))
                spillMat.SetFloat("_Metallic", 0f);
            // 2999 is the last queue slot before the default transparent queue, so the spill draws
            // after opaque and cutout ground but before other transparents.
            spillMat.renderQueue = 2999;

            // Glowing ground lamps: alpha-cutout, emission driven by the fade.
            for (int i = 0; i < 6; i++)
            {
                Material m = new Material(Shader.Find("Standard"));
                m.color = new Color(0.12f, 0.14f, 0.18f, 0f);
                try { m.EnableKeyword("_EMISSION"); } catch { }
                try { m.EnableKeyword("_ALPHATEST_ON"); } catch { }
                try { m.DisableKeyword("_ALPHABLEND_ON"); } catch { }
                try { m.DisableKeyword("_ALPHAPREMULTIPLY_ON"); } catch { }
                try
                {
                    m.SetFloat("_Mode", 1f);
                    m.SetInt("_SrcBlend", 1);
                    m.SetInt("_DstBlend", 0);
                    m.SetInt("_ZWrite", 1);
                    m.SetFloat("_Cutoff", 0.4f);
                }
                catch { }
                // baseE is the full-night emission; SetGlobalFade scales it by the fade, so at
                // fade 1 each lamp emits 0.55 of the sodium colour.
                Color baseE = baseCols[i] * intens[i];
                if (m.HasProperty("_EmissionColor"))
                    m.SetColor("_EmissionColor", new Color(0f, 0f, 0f));
                if (m.HasProperty("_Glossiness"))
                    m.SetFloat("_Glossiness", 0f);
                if (m.HasProperty("_Metallic"))
                    m.SetFloat("_Metallic", 0f);
                // 2450 is Unity's AlphaTest queue, matching the cutout mode set above.
                m.renderQueue = 2450;
                sharedMats[i] = m;
                sharedBaseEmit[i] = baseE;
            }

            // Building the materials also guarantees the per-frame updater exists so the fade is
            // actually driven.
            CityLightsUpdater.Ensure();
        }

        // ============================================================
        //  NIGHTFALL FADE
        // ============================================================
        public static void TickFade()
        {
            // Throttles to at most one tick per 0.25 s of real time, independent of how often the
            // caller runs; real time keeps the fade moving when game time is paused or warped.
            if (Time.realtimeSinceStartup - lastTick < 0.25f)
                return;
            lastTick = Time.realtimeSinceStartup;

            CityLightsUpdater.Ensure();

            float target = 1f;
            bool haveFlux = false;
            double flux = 0;

            // 1) Solar flux reaching the active vessel: 0 in shadow,
            //    high in direct sun.
            try
            {
                Vessel av = FlightGlobals.ActiveVessel;
                if (av != null)
                {
                    flux = av.solarFlux;
                    haveFlux = true;
                    // Maps flux to darkness: flux 560 or more gives 0 (full day), 40 or less gives
                    // 1 (full night); e.g. flux 300 gives (560-300)/520 = 0.5, then 0.5^0.85 ≈
                    // 0.55.
                    target = Mathf.Clamp01((float)((560.0 - flux) / 520.0));
                    target = Mathf.Pow(target, 0.85f);
                    // Snaps faint residue to exactly 0 so daylight settles on a clean zero rather
                    // than a lingering trace.
                    if (target < 0.06f) target = 0f;
                }
            }
            catch { haveFlux = false; }

            if (!haveFlux)
                target = VectorFade();

            // smoothedFade starts at -1 as an "unset" marker; the first tick jumps straight to the
            // target instead of easing in from -1.
            if (smoothedFade < -0.5f) smoothedFade = target;
            else
            {
                // Fading out (towards day) moves at 0.36 per tick, twice as fast as fading in at
                // 0.18, so lights vanish quickly at dawn but ease on at dusk.
                float rate = target < smoothedFade ? 0.36f : 0.18f;
                smoothedFade = Mathf.Lerp(smoothedFade,
                    target, rate);
                // Lerp only approaches its target asymptotically; without this snap the fade would
                // hang just above zero forever in daylight.
                if (smoothedFade < 0.03f && target == 0f)
                    smoothedFade = 0f;
            }

            float fade = Mathf.Clamp01(smoothedFade);

            // Time.deltaTime is one frame's length, not the interval between ticks, so this timer
            // advances much slower than real time and the log interval is longer than 5 s.
            debugTimer += Time.deltaTime;
            if (debugTimer > 5f)
            {
                debugTimer = 0f;
                Debug.Log("[RENMETO] city lights fade=" + fade.ToString("F3") +
                    " target=" + target.ToString("F3") +
                    " flux=" + flux.ToString("F0") +
                    " haveFlux=" + haveFlux.ToString());
            }

            SetGlobalFade(fade);
        }

        // Fallback when no solar flux is available: fade by the sun's
        // elevation above the local horizon, smoothstepped across the
        // terminator.
        static float VectorFade()
        {
            Vector3d camPos = Vector3d.zero;
            Vector3d bodyPos = Vector3d.zero;
            Vector3d starPos = Vector3d.zero;
            bool haveSun = false;

            try
            {
                Vessel av = FlightGlobals.ActiveVessel;
                CelestialBody body = null;
                if (av != null) body = av.mainBody;
                if (body == null)
                    body = FlightGlobals.currentMainBody;
                CelestialBody star = FindStar();

                if (body != null && av != null)
                {
                    camPos = av.GetWorldPos3D();
                    bodyPos = body.position;
                    if (star != null)
                    {
                        try { starPos = star.position; }
                        catch { star = null; }
                        if (star != null &&
                            starPos.sqrMagnitude > 0.001)
                        {
                            // Requires the star to sit away from the vessel, otherwise the
                            // direction to it has no length.
                            if ((starPos - camPos)
                                    .sqrMagnitude > 0.001)
                                haveSun = true;
                        }
                    }
                }
                else if (body != null && Camera.main != null)
                {
                    camPos = new Vector3d(
                        Camera.main.transform.position.x,
                        Camera.main.transform.position.y,
                        Camera.main.transform.position.z);
                    bodyPos = body.position;
                    if (star != null)
                    {
                        try { starPos = star.position; }
                        catch { star = null; }
                        if (star != null &&
                            starPos.sqrMagnitude > 0.001)
                            haveSun = true;
                    }
                }
            }
            catch { haveSun = false; }

            // With no usable sun position the fallback yields 1, i.e. lights fully on.
            float target = 1f;

            if (haveSun)
            {
                try
                {
                    Vector3d tantan = (starPos - camPos).normalized;
                    Vector3d upUnit = (camPos - bodyPos).normalized;
                    double dyn = Vector3d.Dot(upUnit, tantan);
                    // A zero-length vector normalizes to NaN components here; returning 1 treats
                    // that case as full night.
                    if (Double.IsNaN(dyn) || Double.IsInfinity(dyn))
                        return 1f;

                    // dyn is the sine of the sun's elevation: at +0.05 (sun just up) t = 0, at
                    // -0.15 (sun below the horizon) t = 1; e.g. dyn = -0.05 gives t = 0.5,
                    // smoothstepped to 0.5, then 0.5^0.9 ≈ 0.54.
                    float t = Mathf.Clamp01(
                        (float)((0.05 - dyn) / 0.20));
                    t = t * t * (3f - 2f * t);
                    target = Mathf.Pow(t, 0.90f);
                    if (target < 0.06f) target = 0f;
                }
                catch { target = 1f; }
            }

            return target;
        }

        public static void SetGlobalFade(float fade)
        {
            // Same 0.06 floor as the fade sources, so callers passing values directly also get a
            // clean zero.
            if (fade < 0.06f) fade = 0f;

            // True when the last pushed value was already at or near zero, so the next change is
            // always pushed rather than throttled.
            bool zero = globalFade >= 0f && globalFade <= 0.05f;
            // Re-push always at the wash ends; only the smooth middle
            // ramp is throttled.
            if (!(fade <= 0.05f) && !zero &&
                Mathf.Abs(fade - globalFade) < 0.006f)
                return;
            globalFade = fade;

            if (sharedMats != null)
            {
                float alpha;
                // Cutout alpha ramps from 0 at fade 0.05 to 1 slightly before fade 1 (the 1.05
                // factor): e.g. fade 0.5 gives (0.45/0.95)*1.05 ≈ 0.50. With _Cutoff at 0.4 lamp
                // geometry appears once alpha passes 0.4, near fade 0.41.
                if (fade <= 0.05f) alpha = 0f;
                else alpha = Mathf.Clamp01(((fade - 0.05f) / 0.95f) * 1.05f);

                for (int i = 0; i < sharedMats.Length; i++)
                {
                    if (sharedMats[i] == null) continue;
                    try
                    {
                        sharedMats[i].SetColor("_EmissionColor",
                            sharedBaseEmit[i] * fade);
                        sharedMats[i].color = new Color(
                            0.12f, 0.14f, 0.18f, alpha);
                    }
                    catch { }
                }
            }

            if (spillMat != null)
            {
                try
                {
                    spillMat.SetColor("_EmissionColor",
                        spillBaseEmit * fade);
                    spillMat.color = new Color(1f, 0.82f, 0.48f,
                        0.14f * fade);
                }
                catch { }
            }

            // Sync the shared ground-wash amount with this same
            // smoothed value.
            try
            {
                SharedMats.SetNightWash(fade);
            }
            catch { }
        }

        // ============================================================
        //  SOFT SPILL TEXTURE: smoothed elliptical radial falloff.
        // ============================================================
        static Texture2D MakeSpillTexture()
        {
            const int N = 64;
            Texture2D t = new Texture2D(N, N, TextureFormat.ARGB32, false);
            for (int z = 0; z < N; z++)
            {
                for (int x = 0; x < N; x++)
                {
                    // Maps pixel index 0..63 to -1..+1 so the centre of the texture is the
                    // brightest point.
                    float nx = (x / (float)(N - 1)) * 2f - 1f;
                    float nz = (z / (float)(N - 1)) * 2f - 1f;
                    // Wide lens + a narrower half-width on the nz axis.
                    float er = Mathf.Sqrt(nx * nx * 0.62f
                                        + nz * nz * 1.18f);
                    float a = Mathf.Clamp01(1f - er);
                    a = a * a * (3f - 2f * a);
                    a = Mathf.Pow(a, 0.85f);
                    t.SetPixel(x, z, new Color(a, a, a, a));
                }
            }
            t.Apply(false);
            // Clamp keeps the zero-alpha border from wrapping bright centre pixels onto the edges.
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            return t;
        }

        public static void AddWindowGlow(GameObject building,
                                         List<Vector3> wallPts,
                                         float h,
                                         BuildingKind kind,
                                         long id,
                                         CelestialBody body,
                                         Transform tileRoot)
        {
        }

        /// <summary>
        /// Prefers the first body flagged as a star, then the Sun singleton, then the first listed
        /// body; returns null only when none of these is available.
        /// </summary>
        static CelestialBody FindStar()
        {
            try
            {
                if (FlightGlobals.Bodies != null)
                {
                    foreach (CelestialBody b in
                             FlightGlobals.Bodies)
                    {
                        if (b == null) continue;
                        bool star = false;
                        try { star = b.isStar; }
                        catch { continue; }
                        if (star) return b;
                    }
                }
            }
            catch { }

            try
            {
                if (Sun.Instance != null &&
                    Sun.Instance.sun != null)
                    return Sun.Instance.sun;
            }
            catch { }

            try
            {
                if (FlightGlobals.Bodies != null &&
                    FlightGlobals.Bodies.Count > 0)
                    return FlightGlobals.Bodies[0];
            }
            catch { }

            return null;
        }

        static float Hash01(long id, int salt)
        {
            // Folds the 64-bit id into 32 bits and mixes in the salt, so different salts give
            // independent values for the same id.
            int a = (int)((uint)id ^ (uint)(id >> 32))
                    + salt * unchecked((int)0x9E3779B9);
            a = (a ^ (int)((uint)a >> 16)) * unchecked((int)0x7FEB352D);
            a = (a ^ (int)((uint)a >> 15)) *
                unchecked((int)0x846CA68B);
            a = a ^ (int)((uint)a >> 16);
            // Keeps the low 24 bits and divides by 2^24-1, giving a value in 0..1 inclusive.
            return (uint)(a & 0x00FFFFFF) / 16777215f;
        }

        public static void Cleanup()
        {
            if (sharedMats != null)
            {
                for (int i = 0; i < sharedMats.Length; i++)
                {
                    if (sharedMats[i] != null)
                    {
                        try { UnityEngine.Object.Destroy(
                            sharedMats[i]); }
                        catch { }
                        sharedMats[i] = null;
                    }
                }
                sharedMats = null;
                sharedBaseEmit = null;
            }
            if (spillMat != null)
            {
                try { UnityEngine.Object.Destroy(spillMat); }
                catch { }
                spillMat = null;
            }
            if (spillTex != null)
            {
                try { UnityEngine.Object.Destroy(spillTex); }
                catch { }
                spillTex = null;
            }
            // Resetting both to -1 makes the next tick snap straight to the target and forces a
            // full push.
            globalFade = -1f;
            smoothedFade = -1f;
        }
    }
}
