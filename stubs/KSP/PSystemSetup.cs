// Stand-in for Kerbal Space Program's game assembly (Assembly-CSharp): PSystemSetup with the Space Centre's
// runway facility and its spawn point at the KSC point on the home body.
using UnityEngine;

public class PSystemSetup : MonoBehaviour
{
    /// <summary>Latitude of the runway spawn point (the KSC point), degrees.</summary>
    private const double RunwayLatitude = 28.5320733;

    /// <summary>Longitude of the runway spawn point (the KSC point), degrees.</summary>
    private const double RunwayLongitude = -80.66050991;

    public static PSystemSetup Instance { get; private set; }

    private SpaceCenterFacility runway;

    /// <summary>
    /// Stand-in only: creates the PSystemSetup on a new GameObject kept across scene loads and
    /// makes it the Instance.
    /// </summary>
    public static PSystemSetup StandInCreate()
    {
        GameObject go = new GameObject("PSystemSetup");
        DontDestroyOnLoad(go);
        return go.AddComponent<PSystemSetup>();
    }

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>The facility called name: only "Runway" exists; null for other names.</summary>
    public object GetSpaceCenterFacility(string name)
    {
        if (name != "Runway")
        {
            return null;
        }
        if (runway == null)
        {
            runway = new SpaceCenterFacility(this);
        }
        return runway;
    }

    public class SpaceCenterFacility
    {
        private readonly PSystemSetup owner;
        private SpawnPoint spawnPoint;

        internal SpaceCenterFacility(PSystemSetup owner)
        {
            this.owner = owner;
        }

        /// <summary>The spawn point called name: only "Runway"; null for other names.</summary>
        public object GetSpawnPoint(string name)
        {
            if (name != "Runway")
            {
                return null;
            }
            if (spawnPoint == null)
            {
                spawnPoint = new SpawnPoint(owner);
            }
            return spawnPoint;
        }
    }

    public class SpawnPoint
    {
        private readonly PSystemSetup owner;
        private Transform point;

        internal SpawnPoint(PSystemSetup owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// A Transform at the KSC point on the home body's surface, placed when asked so it follows
        /// the body. Null when there is no home body.
        /// </summary>
        public Transform GetSpawnPointTransform()
        {
            CelestialBody home = FlightGlobals.GetHomeBody();
            if (home == null)
            {
                return null;
            }
            if (point == null)
            {
                GameObject go = new GameObject("Runway spawn point");
                go.transform.SetParent(owner.transform, false);
                point = go.transform;
            }
            Vector3d world = home.GetWorldSurfacePosition(RunwayLatitude, RunwayLongitude, 0.0);
            point.position = world;
            return point;
        }
    }
}
