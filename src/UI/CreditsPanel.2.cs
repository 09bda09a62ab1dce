using UnityEngine;
using System;

namespace RENMETO.UI
{
    /// <summary>
    /// Displays Data © OpenStreetMap contributors. / ODbL attribution.
    /// Also accessible anytime via Alt+F9.
    /// </summary>
    public class CreditsPanel : MonoBehaviour
    {
        private static bool hasShownFirst = false;
        private bool visible = false;

        private Rect windowRect = new Rect(100, 100, 520, 340);
        private Vector2 scroll = Vector2.zero;

        private int winId;

        private void Awake()
        {
            // The window ID is random per instance so two live panels are unlikely to clash in
            // IMGUI; it stays fixed for the component's lifetime.
            winId = UnityEngine.Random.Range(10000, 99999);
        }

        public static void ShowOnFirstLaunch()
        {
            var go = new GameObject("RENMETO_Credits");
            var credits = go.AddComponent<CreditsPanel>();
            credits.visible = true;
            // Marks the panel as shown for this session so the check below returns early.
            hasShownFirst = true;
            // Keeps the panel and its hotkey alive across scene loads.
            DontDestroyOnLoad(go);
        }

        public static void EnsureAttribution()
        {
            if (hasShownFirst) return;
            PlayerPrefs.HasKey("RENMETO_FirstLaunchDone");
        }

        void OnGUI()
        {
            if (!visible) return;

            // The returned rect must be stored back, or dragging would snap the window to its old
            // position every frame.
            windowRect = GUILayout.Window(winId, windowRect, DrawWindow, "Kerbal Civilization Project (RENMETO) - Credits & Attribution");
        }

        void DrawWindow(int id)
        {
            GUILayout.BeginVertical();

            // Fixed 240-pixel height keeps the buttons below visible; longer text scrolls instead.
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(240));
            GUILayout.Label("Kerbal Civilization Project uses OpenStreetMap data.", GUILayout.Height(20));
            GUILayout.Label("© OpenStreetMap contributors, ODbL 1.0", GUILayout.Height(20));
            GUILayout.Label("Overpass API: overpass-api.de", GUILayout.Height(20));
            GUILayout.Space(6);
            GUILayout.Label("Data © OpenStreetMap contributors. This mod queries live data from the", GUILayout.Height(18));
            GUILayout.Label("Overpass API (keyless, no API key required) and caches responses per-tile purely for performance.", GUILayout.Height(18));
            GUILayout.Space(6);
            GUILayout.Label("Attribution required by ODbL: please credit OpenStreetMap (openstreetmap.org/copyright) if you share screenshots/videos with RENMETO buildings visible.", GUILayout.Height(36));
            GUILayout.Space(6);
            GUILayout.Label("Live requests use the built-in Overpass endpoint.", GUILayout.Height(20));
            GUILayout.Label("Cache lives in GameData/RENMETO/PluginData/Cache and can be deleted safely.", GUILayout.Height(18));
            GUILayout.Space(6);
            GUILayout.Label("RENMETO generates buildings and roads procedurally at runtime.", GUILayout.Height(18));
            GUILayout.Label("Buildings are positioned on the loaded PQS terrain.", GUILayout.Height(18));
            GUILayout.EndScrollView();

            GUILayout.Space(6);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Open OSM Copyright", GUILayout.Height(30)))
            {
                Application.OpenURL("https://www.openstreetmap.org/copyright");
            }
            if (GUILayout.Button("Open Overpass", GUILayout.Height(30)))
            {
                Application.OpenURL("https://overpass-api.de/");
            }
            GUILayout.EndHorizontal();

            if (GUILayout.Button("Close (Don't show again)", GUILayout.Height(28)))
            {
                visible = false;
                // Destroying the object ends Update, so Alt+F9 can no longer reopen this instance.
                Destroy(gameObject, 0.1f);
            }

            // Hides only; the object survives, so Alt+F9 or Show can bring it back.
            if (GUILayout.Button("Close", GUILayout.Height(24)))
            {
                visible = false;
            }

            GUILayout.EndVertical();
            // Must come last in the window function so controls drawn above still receive clicks;
            // dragging uses the whole window area.
            GUI.DragWindow();
        }

        public void Show()
        {
            visible = true;
        }

        void Update()
        {
            // F9 must be pressed this frame while either Alt key is held; each press flips
            // visibility.
            if (Input.GetKeyDown(KeyCode.F9))
            {
                if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
                {
                    visible = !visible;
                }
            }
        }
    }
}
