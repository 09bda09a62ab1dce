using System;
using System.Collections;
using System.IO;
using UnityEngine;
using RENMETO.Streaming;
using RENMETO.Generation;
using KSP.UI.Screens;

namespace RENMETO.Core
{
    /// <summary>
    /// One instance per flight scene. Instance guards against a second copy.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class RENMETOAddon : MonoBehaviour
    {
        public static RENMETOAddon Instance;
        public const string BuildId = "RENMETO-2026-09-12";
        private TileStreamer streamer;
        private bool duplicate;
        private bool inited;
        private double lastCheck;
        private bool sentFirstCenter;
        private bool streamingBodyActive;
        private bool loggedWaiting;
        private bool runwayReady;
        private float checkInterval = 0.5f;
        /// <summary>
        /// 999 lies outside any latitude or longitude and means "no position yet".
        /// </summary>
        private double lastLat = 999;
        private double lastLon = 999;
        private double candidateLat = 999;
        private double candidateLon = 999;
        private float candidateSince = -999f;
        private Rect menuRect = new Rect(0, 0, 330, 170);
        private int menuId = 78241;
        private ApplicationLauncherButton toolbarButton;
        private Texture2D toolbarIcon;
        private bool generatedToolbarIcon;
        private bool menuVisible;

        private void Awake()
        {
            // A second copy marks itself duplicate and removes itself, so Start, OnGUI and
            // OnDestroy all skip it.
            if (Instance != null && Instance != this) {
                duplicate = true;
                Destroy(this);
                return;
            }
            Instance = this;
            try { GameEvents.onGUIApplicationLauncherReady.Add(OnToolbarReady); } catch { }
            try { GameEvents.onGUIApplicationLauncherDestroyed.Add(OnToolbarDestroyed); } catch { }
        }

        private void Start()
        {
            if (duplicate || Instance != this || inited) return;
            inited = true;
            GameObject g = new GameObject("RENMETO_Streamer");
            streamer = g.AddComponent<TileStreamer>();
            // At a world scale near 1 no runway priming is needed. Otherwise priming is retried in
            // WaitForRunway.
            runwayReady = CoordinateConverter.WorldScale > 0.99 || TileStreamer.PrimeRunwayBounds();
            if (!PlayerPrefs.HasKey("RENMETO_FirstLaunchDone")) {
                RENMETO.UI.CreditsPanel.ShowOnFirstLaunch();
                PlayerPrefs.SetInt("RENMETO_FirstLaunchDone", 1);
                PlayerPrefs.Save();
            }
            Debug.Log("[RENMETO] Kerbal Civilization Project started build " + BuildId +
                " scale=" + CoordinateConverter.ScaleName + "x" +
                CoordinateConverter.WorldScale.ToString("F3") +
                " tiles=" + DifficultySettings.TileCount + " lod=" + DifficultySettings.LODEnabled + "@" +
                DifficultySettings.LODStartDistance.ToString("F0"));
            if (runwayReady) TryUpdateCenter();
            else StartCoroutine(WaitForRunway());
            OnToolbarReady();
        }

        /// <summary>
        /// Retries priming once per frame for at most 8 real seconds, then proceeds anyway so
        /// streaming is never blocked for good.
        /// </summary>
        private IEnumerator WaitForRunway()
        {
            float deadline = Time.realtimeSinceStartup + 8f;
            while (!runwayReady && Time.realtimeSinceStartup < deadline) {
                runwayReady = TileStreamer.PrimeRunwayBounds();
                if (!runwayReady) yield return null;
            }
            if (!runwayReady) runwayReady = true;
            TryUpdateCenter();
        }

        /// <summary>
        /// Also called from Start, because the launcher-ready event may already have fired. The
        /// null check prevents adding two buttons.
        /// </summary>
        private void OnToolbarReady()
        {
            if (toolbarButton != null || ApplicationLauncher.Instance == null) return;
            try {
                toolbarIcon = GameDatabase.Instance.GetTexture(
                    "RENMETO/PluginData/Textures/Icons/toolbar_logo", false);
            } catch { }
            // Falls back first to reading the PNG from disk, then to a drawn icon. Only these two
            // textures are owned here and destroyed in OnDestroy.
            if (toolbarIcon == null) {
                string fullPath = Path.Combine(KSPUtil.ApplicationRootPath,
                    "GameData/RENMETO/PluginData/Textures/Icons/toolbar_logo.png");
                try {
                    if (File.Exists(fullPath)) {
                        Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        if (ImageConversion.LoadImage(tex, File.ReadAllBytes(fullPath), false)) {
                            toolbarIcon = tex;
                            generatedToolbarIcon = true;
                        } else UnityEngine.Object.Destroy(tex);
                    }
                } catch { }
            }
            if (toolbarIcon == null) {
                toolbarIcon = CreateToolbarIcon();
                generatedToolbarIcon = true;
            }
            toolbarButton = ApplicationLauncher.Instance.AddModApplication(
                OnToolbarTrue, OnToolbarFalse, null, null, null, null,
                ApplicationLauncher.AppScenes.FLIGHT, toolbarIcon);
        }

        private void OnToolbarDestroyed()
        {
            toolbarButton = null;
        }

        private void OnToolbarTrue()
        {
            menuVisible = true;
            // A position of (0,0) is taken to mean "never placed", so the window is centred the
            // first time only. For a 330x170 window it is offset by half the size, 165 and 85.
            if (menuRect.x == 0 && menuRect.y == 0)
                menuRect = new Rect(Screen.width * 0.5f - 165, Screen.height * 0.5f - 85, 330, 170);
        }

        private void OnToolbarFalse() { menuVisible = false; }

        private void OnGUI()
        {
            if (duplicate || Instance != this || !menuVisible ||
                HighLogic.LoadedScene != GameScenes.FLIGHT) return;
            GUISkin saved = GUI.skin;
            GUI.skin = HighLogic.Skin;
            menuRect = GUI.Window(menuId, menuRect, DrawWindow,
                "Kerbal Civilization Project (RENMETO)", GUI.skin.window);
            GUI.skin = saved;
        }

        private void DrawWindow(int id)
        {
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label("Reload the tiles currently loaded around the vessel.");
            GUILayout.Space(6);
            if (GUILayout.Button("Reload and re-cache tiles", GUILayout.Height(32))) {
                if (streamer != null) streamer.ReloadLoadedTiles();
            }
            GUILayout.Space(4);
            if (GUILayout.Button("Close", GUILayout.Height(24))) {
                menuVisible = false;
                if (toolbarButton != null) toolbarButton.SetFalse(true);
            }
            GUILayout.EndVertical();
            // Only the top 22 pixels, the title bar, act as the drag handle.
            GUI.DragWindow(new Rect(0, 0, 10000, 22));
        }

        /// <summary>
        /// 38x38 icon: a blue ring between radius 10 and 16 around the centre (18.5, 18.5), with a
        /// white plus drawn over it.
        /// </summary>
        private Texture2D CreateToolbarIcon()
        {
            Texture2D tex = new Texture2D(38, 38, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[38 * 38];
            for (int y = 0; y < 38; y++) {
                for (int x = 0; x < 38; x++) {
                    float cx = x - 18.5f;
                    float cy = y - 18.5f;
                    float d = Mathf.Sqrt(cx * cx + cy * cy);
                    Color c = d < 16f ? new Color(0.08f, 0.36f, 0.72f, 1f) : Color.clear;
                    if (d < 10f) c = Color.clear;
                    if ((x >= 17 && x <= 21 && y >= 8 && y <= 25) ||
                        (y >= 17 && y <= 21 && x >= 12 && x <= 26)) c = Color.white;
                    pixels[y * 38 + x] = c;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            return tex;
        }

        private void Update()
        {
            if (duplicate || Instance != this || streamer == null) return;
            // Runs the position logic on a 0.5 s real-time interval rather than every frame.
            if (Time.realtimeSinceStartup - lastCheck < checkInterval) return;
            lastCheck = Time.realtimeSinceStartup;
            try {
                RENMETO.Generation.CityLightsBuilder.TickFade();
            } catch { }
            TryUpdateCenter();
        }

        private void TryUpdateCenter()
        {
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null) { if (!loggedWaiting) { Debug.Log("[RENMETO] waiting for active vessel"); loggedWaiting = true; } return; }
            CelestialBody b = v.mainBody;
            CelestialBody home = FlightGlobals.GetHomeBody();
            bool onMars = IsMarsBody(b);
            // Streaming is off away from the home body, and always off on Mars or Duna. The name
            // comparison also catches a home body that is a different object with the same name.
            if (b == null || home == null || onMars || (b != home && b.name != home.name)) {
                if (streamer != null) streamer.SetEnabled(false);
                streamingBodyActive = false;
                if (!loggedWaiting) { Debug.Log("[RENMETO] active vessel is not on the home body: " + (b == null ? "unknown" : b.name)); loggedWaiting = true; }
                return;
            }
            loggedWaiting = false;
            if (streamer != null) streamer.SetEnabled(true);
            // On entering the home body, all tracking resets so a fresh settled position is
            // required.
            if (!streamingBodyActive) {
                streamingBodyActive = true;
                sentFirstCenter = false;
                lastLat = 999;
                lastLon = 999;
                candidateLat = 999;
                candidateLon = 999;
            }
            Vector3d pw = v.GetWorldPos3D();
            double kspLat = b.GetLatitude(pw);
            double kspLon = b.GetLongitude(pw);
            double realLat, realLon;
            TranslateKSPToReal(kspLat, kspLon, out realLat, out realLon);
            double dLat = Math.Abs(realLat - lastLat);
            double dLon = Math.Abs(realLon - lastLon);
            // The first centre is sent only after the position has held within 0.002° for 0.75 s.
            // Any bigger jump restarts the wait.
            if (!sentFirstCenter) {
                double cLat = Math.Abs(realLat - candidateLat);
                double cLon = Math.Abs(realLon - candidateLon);
                if (candidateLat == 999 || cLat >= 0.002 || cLon >= 0.002) {
                    candidateLat = realLat;
                    candidateLon = realLon;
                    candidateSince = Time.realtimeSinceStartup;
                    return;
                }
                if (Time.realtimeSinceStartup - candidateSince < 0.75f) return;
            }
            // After that, a new centre is sent only when the move reaches 0.002° or more on either
            // axis.
            if (dLat < 0.002 && dLon < 0.002 && lastLat != 999) return;
            lastLat = realLat;
            lastLon = realLon;
            sentFirstCenter = true;
            streamer.SetCenter(realLat, realLon);
        }

        private static bool IsMarsBody(CelestialBody body)
        {
            if (body == null || string.IsNullOrEmpty(body.name)) return false;
            return string.Equals(body.name, "Mars", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(body.name, "Duna", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Wraps longitude into -180..180 (e.g. 270 becomes -90) and clamps latitude to ±90. A
        /// single wrap assumes the input lies within -540..540.
        /// </summary>
        private void TranslateKSPToReal(double kspLat, double kspLon, out double realLat, out double realLon)
        {
            realLat = kspLat;
            realLon = kspLon;
            if (realLon > 180) realLon = realLon - 360;
            if (realLon < -180) realLon = realLon + 360;
            if (realLat > 90) realLat = 90;
            if (realLat < -90) realLat = -90;
        }

        /// <summary>
        /// A duplicate must not unhook events or null out Instance, since those belong to the live
        /// copy.
        /// </summary>
        private void OnDestroy()
        {
            if (duplicate || Instance != this) return;
            try { GameEvents.onGUIApplicationLauncherReady.Remove(OnToolbarReady); } catch { }
            try { GameEvents.onGUIApplicationLauncherDestroyed.Remove(OnToolbarDestroyed); } catch { }
            if (toolbarButton != null && ApplicationLauncher.Instance != null) {
                try { ApplicationLauncher.Instance.RemoveModApplication(toolbarButton); } catch { }
            }
            if (generatedToolbarIcon && toolbarIcon != null) Destroy(toolbarIcon);
            if (streamer != null) { try { streamer.CleanupAll(); } catch { } }
            Instance = null;
        }
    }

    [KSPAddon(KSPAddon.Startup.SpaceCentre, false)]
    public class RENMETOSpaceCentre : MonoBehaviour
    {
        private void Start() { RENMETO.UI.CreditsPanel.EnsureAttribution(); }
    }

    [KSPAddon(KSPAddon.Startup.MainMenu, false)]
    public class RENMETOMainMenu : MonoBehaviour
    {
        private void Start() { RENMETO.UI.CreditsPanel.EnsureAttribution(); }
    }

    /// <summary>
    /// Persists across scenes once created. Every 1.5 s it writes the game's parameters to the file
    /// when they differ beyond the tolerances, then forces a cache reload.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.SpaceCentre, true)]
    public class RENMETOSettingsWatcherSpaceCentre : MonoBehaviour
    {
        private void Awake() { DontDestroyOnLoad(this); }
        private void Start() { StartCoroutine(Poll()); }

        private IEnumerator Poll()
        {
            while (true) {
                try {
                    DifficultySettings cp = HighLogic.CurrentGame != null
                        ? HighLogic.CurrentGame.Parameters.CustomParams<DifficultySettings>()
                        : null;
                    if (cp != null) {
                        float ft, fd, fm;
                        bool fe;
                        bool saved = DifficultySettingsFile.Load(out ft, out fe, out fd, out fm);
                        // The tolerances (0.01 for counts, 0.5 for distance) stop float noise from
                        // causing repeated rewrites.
                        bool differs = !saved
                            || Math.Abs(cp.tileCount - ft) > 0.01f
                            || cp.lodEnabled != fe
                            || Math.Abs(cp.lodStartDistance - fd) > 0.5f
                            || Math.Abs(cp.maxConcurrentLoads - fm) > 0.01f;
                        if (differs) {
                            DifficultySettingsFile.Save(cp.tileCount, cp.lodEnabled, cp.lodStartDistance, cp.maxConcurrentLoads);
                        }
                        DifficultySettings.ReloadFileCache();
                    }
                } catch { }
                yield return new WaitForSeconds(1.5f);
            }
        }
    }
}
