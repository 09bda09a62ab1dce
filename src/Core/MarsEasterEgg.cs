/*
 * During flight, polls every half second of real time for an active vessel whose main body is
 * named Mars or Duna, and puts the Beagle2 landmark under an anchor object pinned to that body's
 * surface. Update creates and positions the anchor, then passes its transform to
 * LandmarkBuilder.Spawn. spawnedBody is set only when Spawn returns an object; while it matches
 * the current body, later polls and floating-origin shifts just re-place the anchor. The anchor is
 * destroyed when the vessel leaves that body, when Spawn throws, and when this component is
 * destroyed.
 */
using System;
using UnityEngine;
using RENMETO.Generation;

namespace RENMETO.Core
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class MarsEasterEgg : MonoBehaviour
    {
        private GameObject anchor;
        private CelestialBody spawnedBody;
        /// <summary>
        /// Real-time deadline before which Update does nothing; it starts at zero, so the first
        /// frame runs the check.
        /// </summary>
        private float nextCheck;

        private void Awake()
        {
            try { GameEvents.onFloatingOriginShift.Add(OnFloatingOriginShift); } catch { }
        }

        private void Update()
        {
            if (Time.realtimeSinceStartup < nextCheck) return;
            nextCheck = Time.realtimeSinceStartup + 0.5f;

            Vessel v = FlightGlobals.ActiveVessel;
            CelestialBody body = v == null ? null : v.mainBody;
            if (!IsMars(body)) { Clear(); return; }

            LandmarkBuilder.LandmarkDef def = LandmarkBuilder.Beagle2;
            // When Spawn returned null, spawnedBody stays null, so this test fails and the next
            // poll destroys the anchor and retries.
            if (anchor != null && spawnedBody == body) {
                RefreshAnchor(body, def);
                return;
            }

            Clear();
            anchor = new GameObject("RENMETO_Mars_EasterEggs");
            // The anchor is placed first so Spawn receives a transform already sitting at the
            // landmark site.
            RefreshAnchor(body, def);
            try {
                GameObject spawned = LandmarkBuilder.Spawn(def, anchor.transform, body);
                if (spawned != null) {
                    spawnedBody = body;
                    Debug.Log("[RENMETO] Beagle 2 spawned on " + body.name + " at 11.5265 N, 90.4295 E");
                }
            } catch (Exception e) {
                Debug.Log("[RENMETO] Beagle 2 spawn error " + e.Message);
                Clear();
            }
        }

        /// <summary>
        /// The shift changes world coordinates, so the anchor is placed again from latitude and
        /// longitude instead of keeping its old position.
        /// </summary>
        private void OnFloatingOriginShift(Vector3d offset, Vector3d velocity)
        {
            if (anchor == null || spawnedBody == null) return;
            RefreshAnchor(spawnedBody, LandmarkBuilder.Beagle2);
        }

        private void RefreshAnchor(CelestialBody body, LandmarkBuilder.LandmarkDef landmark)
        {
            if (anchor == null || body == null) return;
            Vector3d pos = body.GetWorldSurfacePosition(landmark.lat, landmark.lon, 0);
            anchor.transform.position = new Vector3((float)pos.x, (float)pos.y, (float)pos.z);
            // Unit vector from the body's centre to the site; rotating world up onto it makes the
            // anchor's Y axis point away from the surface.
            Vector3d up = (pos - body.position).normalized;
            anchor.transform.rotation = Quaternion.FromToRotation(
                Vector3.up, new Vector3((float)up.x, (float)up.y, (float)up.z));
        }

        private static bool IsMars(CelestialBody body)
        {
            if (body == null || string.IsNullOrEmpty(body.name)) return false;
            return string.Equals(body.name, "Mars", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(body.name, "Duna", StringComparison.OrdinalIgnoreCase);
        }

        private void Clear()
        {
            if (anchor != null) Destroy(anchor);
            anchor = null;
            spawnedBody = null;
        }

        private void OnDestroy()
        {
            try { GameEvents.onFloatingOriginShift.Remove(OnFloatingOriginShift); } catch { }
            Clear();
        }
    }
}
