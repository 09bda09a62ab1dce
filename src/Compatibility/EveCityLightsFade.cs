namespace RENMETO.Compatibility
{
    using System.Collections.Generic;
    using UnityEngine;

    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class EveCityLightsFade : MonoBehaviour
    {
        // Altitude (m) at which the fade ramp starts.
        private const float FadeStartAlt = 5000f;

        // Altitude (m) at which the fade ramp ends.
        private const float FadeEndAlt = 12000f;

        // How often to poll. Kept cheap.
        private const float PollInterval = 0.5f;

        // EVE's city-light shader. Without it this addon does nothing.
        private const string CityLightShader = "EVE/TerrainCityLight";

        // Scalar property that receives the fade value (0..1).
        private const string OpacityProperty = "_PlanetOpacity";

        private Material cached;
        private float lastApplied = -1f;
        private float lastPoll = -999f;

        void Update()
        {
            // Throttle — a couple of queries a second is plenty for a smooth
            // fade and keeps this cost negligible.
            if (Time.realtimeSinceStartup - lastPoll < PollInterval) return;
            // Uses real time so the throttle still works when the game is paused or time-warped.
            lastPoll = Time.realtimeSinceStartup;

            Vessel vessel = null;
            try { vessel = FlightGlobals.ActiveVessel; } catch { }
            if (vessel == null) return;

            CelestialBody body = null;
            try { body = vessel.mainBody; } catch { }
            if (body == null) return;

            // (Re)discover instance if stale.
            if (!IsMaterialAlive()) FindMaterial(body);

            // Linear ramp: 5000 m gives 0, 8500 m gives 0.5, 12000 m and above give 1; below 5000
            // m it clamps to 0.
            float fade = Mathf.Clamp01(
                (float)((vessel.altitude - FadeStartAlt) / (FadeEndAlt - FadeStartAlt)));
            Apply(fade);
        }

        // Treat a null or destroyed material as stale.
        private bool IsMaterialAlive()
        {
            try { return cached != null && cached.shader != null; }
            catch { return false; }
        }

        // Walk the PQS quad tree (iterative, avoids recursion on odd trees)
        // looking for a mesh renderer whose shared material uses EVE's
        // city-light shader. Stops at the first hit.
        private void FindMaterial(CelestialBody body)
        {
            // Cleared first so a failed search leaves no stale material behind. lastApplied is
            // reset so a newly found material gets the fade even at an unchanged altitude.
            cached = null;
            lastApplied = -1f;
            PQS pqs = null;
            try { pqs = body.pqsController; } catch { }
            if (pqs == null) return;

            PQ[] roots = null;
            try { roots = pqs.quads; } catch { }
            if (roots == null) return;

            Stack<PQ> stack = new Stack<PQ>(roots);
            int safety = 0;
            // The counter caps the walk at about 6000 nodes so a huge or cyclic tree can't stall a
            // frame.
            while (stack.Count > 0 && safety++ < 6000)
            {
                PQ q = null;
                try { q = stack.Pop(); } catch { return; }
                if (q == null) continue;

                MeshRenderer mr = null;
                try { mr = q.meshRenderer; } catch { }
                if (mr != null)
                {
                    Material[] mats = null;
                    try { mats = mr.sharedMaterials; } catch { }
                    if (mats != null)
                    {
                        for (int i = 0; i < mats.Length; i++)
                        {
                            Material m = mats[i];
                            if (m == null) continue;
                            try
                            {
                                if (m.shader != null &&
                                    m.shader.name == CityLightShader)
                                {
                                    // Only the first matching material is kept; other quads
                                    // sharing the shader are assumed to share it.
                                    cached = m;
                                    return;
                                }
                            }
                            catch { }
                        }
                    }
                }

                PQ[] children = null;
                try { children = q.subNodes; } catch { }
                if (children != null)
                {
                    for (int i = 0; i < children.Length; i++)
                    {
                        if (children[i] != null) stack.Push(children[i]);
                    }
                }
            }
        }

        private void Apply(float fade)
        {
            if (!IsMaterialAlive()) return;
            // Skip redundant GPU property writes for tiny float jitter.
            if (Mathf.Abs(fade - lastApplied) < 0.01f) return;
            try
            {
                // If the shader lacks the property nothing is written and lastApplied stays
                // unchanged.
                if (!cached.HasProperty(OpacityProperty)) return;
                cached.SetFloat(OpacityProperty, fade);
                lastApplied = fade;
            }
            catch { }
        }
    }
}
