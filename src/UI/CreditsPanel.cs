/*
 * Shows an IMGUI window of data sources, licence attribution and cache notes, and lets the player
 * toggle it with Alt+F9. EnsureAttribution checks both a static session flag and a persistent
 * PlayerPrefs key before calling ShowOnFirstLaunch, which builds a GameObject kept across scene
 * loads. The close button only hides the window. The don't-show button also sets the key and
 * destroys the object.
 */
using System;
using UnityEngine;
using RENMETO.Core;

namespace RENMETO.UI
{
    /// <summary>Credits/attribution panel shown at first launch and via hotkey.
    /// Ensures OSM attribution is visible per ODbL license.</summary>
    public class CreditsPanel : MonoBehaviour
    {
        /// <summary>
        /// Static, so it holds for the whole session however many panels exist.
        /// </summary>
        private static bool hasShownFirst;
        private bool visible;
        private Rect windowRect = new Rect(100, 100, 520, 340);
        private Vector2 scroll = Vector2.zero;
        /// <summary>
        /// Random.Range with ints excludes the maximum, giving an id from 10000 to 99998 that IMGUI
        /// uses to identify this window.
        /// </summary>
        private int winId;

        void Awake() { winId = UnityEngine.Random.Range(10000, 99999); }

        /// <summary>Creates a persistent visible credits panel.</summary>
        public static void ShowOnFirstLaunch()
        {
            GameObject go = new GameObject("RENMETO_Credits");
            var panel = go.AddComponent<CreditsPanel>();
            panel.visible = true;
            hasShownFirst = true;
            // Without this call, the panel would be destroyed on the next scene change.
            GameObject.DontDestroyOnLoad(go);
        }

        /// <summary>Shows the panel once if it has never been shown before.</summary>
        public static void EnsureAttribution()
        {
            // The PlayerPrefs key persists between game sessions, so once set, nothing is created
            // here on later launches. The static flag blocks repeats within one session.
            if (!hasShownFirst && !PlayerPrefs.HasKey("RENMETO_FirstLaunchDone"))
            {
                ShowOnFirstLaunch();
                // Save writes the key to disk right away instead of waiting for a normal shutdown.
                PlayerPrefs.SetInt("RENMETO_FirstLaunchDone", 1);
                PlayerPrefs.Save();
            }
        }

        void OnGUI()
        {
            if (!visible) return;
            // GUILayout.Window returns the rect after any drag, so storing it keeps the window
            // where the player moved it.
            windowRect = GUILayout.Window(winId, windowRect, DrawWindow, "Kerbal Civilization Project (RENMETO) - Credits & Attribution");
        }

        void DrawWindow(int id)
        {
            GUILayout.BeginVertical();

            // Everything up to EndScrollView scrolls inside a 240-pixel-high area, while the
            // buttons below stay fixed.
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(240));

            // Localised text is fetched from RenmetoLoc by key.
            GUILayout.Label(RenmetoLoc.Get("RENMETO_Credits_Title"), GUILayout.Height(20));
            GUILayout.Label("(c) OpenStreetMap contributors, ODbL 1.0", GUILayout.Height(20));
            GUILayout.Label("Overpass API: overpass-api.de / overpass.kumi.systems / overpass.private.coffee", GUILayout.Height(20));
            GUILayout.Label("OSM API fallback: api.openstreetmap.org", GUILayout.Height(20));
            GUILayout.Space(6);
            GUILayout.Label(RenmetoLoc.Get("RENMETO_Credits_Data"), GUILayout.Height(72));
            GUILayout.Space(6);

            GUILayout.Label("Attribution required by ODbL: please credit OpenStreetMap (openstreetmap.org/copyright) if you share screenshots/videos with RENMETO buildings visible.", GUILayout.Height(36));
            GUILayout.Space(6);
            GUILayout.Label("Cache lives in GameData/RENMETO/PluginData/Cache and can be deleted safely.", GUILayout.Height(18));
            GUILayout.Space(6);
            GUILayout.Label("RENMETO generates buildings and roads procedurally at runtime.", GUILayout.Height(18));
            GUILayout.Label("Buildings are positioned on the loaded PQS terrain.", GUILayout.Height(18));

            GUILayout.Space(4);
            GUILayout.Label(RenmetoLoc.Get("RENMETO_Credits_Note"), GUILayout.Height(32));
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

            if (GUILayout.Button(RenmetoLoc.Get("RENMETO_Credits_DontShow"), GUILayout.Height(28)))
            {
                PlayerPrefs.SetInt("RENMETO_FirstLaunchDone", 1);
                PlayerPrefs.Save();
                visible = false;
                // The object is destroyed after 0.1 seconds, so Alt+F9 stops working for the rest
                // of the session.
                Destroy(gameObject, 0.1f);
            }

            if (GUILayout.Button(RenmetoLoc.Get("RENMETO_Credits_Close"), GUILayout.Height(24)))
            {
                // Only hides the window. The object stays alive, so Alt+F9 or Show can bring it
                // back.
                visible = false;
            }

            GUILayout.EndVertical();
            // Called after the controls so clicks they handle are not taken as drags, which makes
            // the rest of the window act as the drag area.
            GUI.DragWindow();
        }

        public void Show() { visible = true; }

        // Alt+F9 toggle
        void Update()
        {
            // GetKeyDown fires once per F9 press and Alt must already be held, so pressing Alt
            // after F9 does nothing.
            if (Input.GetKeyDown(KeyCode.F9))
            {
                if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
                    visible = !visible;
            }
        }
    }
}
