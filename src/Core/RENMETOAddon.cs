/*
 * Runs the flight-scene side of the mod. One instance loads and applies the config, creates a
 * TileStreamer and, every half second, turns the active vessel's position into latitude and
 * longitude that it hands to the streamer as its new centre. Centering runs only while the
 * vessel's main body is the home body. It waits for the position to settle before the first centre
 * and after that needs a 0.002 degree move. A toolbar button opens a window whose cache, language,
 * TLS, model and texture settings are saved and applied as they change, and whose model section
 * edits per-landmark overrides. Smaller addons ensure the credits attribution in the space centre
 * and main menu, and a persistent watcher copies the game's difficulty parameters to the settings
 * file whenever they differ.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using KSP.UI.Screens;
using RENMETO.Core;
using RENMETO.Streaming;
using RENMETO.UI;

namespace RENMETO.Core
{
    /// <summary>
    /// Started on every flight scene load, not once, so each flight gets a new instance. A second
    /// live copy marks itself duplicate in Awake and removes itself.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class RENMETOAddon : MonoBehaviour
    {
        /// <summary>
        /// The live addon. OnDestroy clears it so the next flight scene's instance can claim it.
        /// </summary>
        public static RENMETOAddon Instance;
        /// <summary>
        /// Set on a rejected second copy; every Unity callback checks it and returns at once.
        /// </summary>
        private bool duplicate;
        private TileStreamer streamer;
        /// <summary>
        /// Seconds of real time between centre checks in Update.
        /// </summary>
        private float checkInterval = 0.5f;
        private bool inited;
        private double lastCheck;
        private bool sentFirstCenter;
        /// <summary>
        /// True while the vessel is at the home body. A change from false to true resets the centre
        /// state so the first centre waits again.
        /// </summary>
        private bool streamingBodyActive;
        /// <summary>
        /// Shared by the no-vessel and wrong-body messages so each wait logs once; cleared only
        /// when centering resumes.
        /// </summary>
        private bool loggedWaiting;

        /// <summary>
        /// 999 lies outside any latitude TranslateKSPToReal can return, so it marks that no centre
        /// has been sent yet.
        /// </summary>
        private double lastLat = 999.0, lastLon = 999.0;
        /// <summary>
        /// The position that must hold still before the first centre is sent, and the real time it
        /// was first seen.
        /// </summary>
        private double candidateLat = 999.0, candidateLon = 999.0;
        private float candidateSince = -999f;

        /// <summary>
        /// A window still at the origin tells OnToolbarTrue it has never been placed, so the first
        /// open centres it at 400 by 700.
        /// </summary>
        private Rect menuRect = new Rect(0, 0, 330, 170);
        private int menuId = 78241;
        private ApplicationLauncherButton toolbarButton;
        private Texture2D toolbarIcon;
        /// <summary>
        /// True when toolbarIcon was made here and not taken from GameDatabase, so OnDestroy knows
        /// it must destroy it.
        /// </summary>
        private bool generatedToolbarIcon;
        private bool menuVisible;
        /// <summary>
        /// Whether the runway bounds were primed; skipped when the world scale is above 0.99.
        /// </summary>
        private bool runwayReady;

        public const string BuildId = "RENMETO-1.2.3";

        private void Awake()
        {
            // A second live copy destroys only this component and flags itself, leaving the
            // running instance and its subscriptions untouched.
            if (Instance != null && Instance != this)
            {
                duplicate = true;
                Destroy(this);
                return;
            }
            Instance = this;

            // Only the kept instance subscribes, and OnDestroy removes the subscriptions; failures
            // are ignored so startup continues.
            try { GameEvents.onGUIApplicationLauncherReady.Add(OnToolbarReady); } catch { }

            try { GameEvents.onGUIApplicationLauncherDestroyed.Add(OnToolbarDestroyed); } catch { }
        }

        private void Start()
        {
            // inited stops a repeated Start from building a second streamer.
            if (duplicate || Instance != this || inited) return;
            inited = true;
            RenmetoConfig.Load();
            RenmetoConfig.Apply();
            RENMETO.Data.TileCache.ClearOldAsync();
            GameObject go = new GameObject("RENMETO_Streamer");
            streamer = go.AddComponent<TileStreamer>();
            // At a world scale near 1, priming is skipped. Otherwise one attempt is made now, and
            // if it fails WaitForRunway keeps trying before the first centre.
            runwayReady = CoordinateConverter.WorldScale > 0.99 || TileStreamer.PrimeRunwayBounds();
            CreditsPanel.EnsureAttribution();
            Debug.Log("[RENMETO] Kerbal Civilization Project started build " + BuildId
                + " scale=" + CoordinateConverter.ScaleName + "x" + CoordinateConverter.WorldScale.ToString("F3")
                + " tiles=" + DifficultySettings.TileCount + " lod=" + DifficultySettings.LODEnabled
                + "@" + DifficultySettings.LODStartDistance.ToString("F0"));
            if (runwayReady)
            {
                TryUpdateCenter();
            }
            else
            {
                StartCoroutine(WaitForRunway());
            }
            // Also called directly because the launcher may already be up; the guard in
            // OnToolbarReady stops a second button.
            OnToolbarReady();
        }

        private System.Collections.IEnumerator WaitForRunway()
        {
            // Retries priming once per frame for up to 8 seconds of real time, which game pauses
            // and time warp do not stretch.
            float until = Time.realtimeSinceStartup + 8f;
            while (!runwayReady && Time.realtimeSinceStartup < until)
            {
                runwayReady = TileStreamer.PrimeRunwayBounds();
                if (!runwayReady) yield return null;
            }
            // After the timeout the runway counts as ready anyway, so centering still starts
            // without primed bounds.
            if (!runwayReady)
            {
                runwayReady = true;
            }
            TryUpdateCenter();
        }

        private void OnToolbarReady()
        {
            // Returns when a button already exists or the launcher is not up yet; the launcher
            // event calls this again later.
            if (toolbarButton != null || ApplicationLauncher.Instance == null) return;

            try
            {
                // Icon sources in order: the GameDatabase texture, then the PNG read straight from
                // disk, then the drawn fallback.
                toolbarIcon = GameDatabase.Instance.GetTexture("RENMETO/PluginData/Textures/Icons/toolbar_logo", false);
            }
            catch { }
            if (toolbarIcon == null)
            {
                string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData/RENMETO/PluginData/Textures/Icons/toolbar_logo.png");
                try
                {
                    if (File.Exists(path))
                    {
                        // LoadImage replaces the 2 by 2 size with the image's own. A failed decode
                        // destroys the texture so it does not linger.
                        Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        if (tex.LoadImage(File.ReadAllBytes(path)))
                        {
                            toolbarIcon = tex;
                            generatedToolbarIcon = true;
                        }
                        else
                        {
                            Destroy(tex);
                        }
                    }
                }
                catch { }
            }
            if (toolbarIcon == null)
            {
                toolbarIcon = CreateToolbarIcon();
                generatedToolbarIcon = true;
            }

            // The button shows only in the flight scene; its on and off callbacks open and close
            // the window.
            toolbarButton = ApplicationLauncher.Instance.AddModApplication(
                OnToolbarTrue,
                OnToolbarFalse,
                null,
                null,
                null,
                null,
                ApplicationLauncher.AppScenes.FLIGHT,
                toolbarIcon);
        }

        private void OnToolbarDestroyed()
        {
            toolbarButton = null;
        }

        private void OnToolbarTrue()
        {
            menuVisible = true;
            // Status strings are rebuilt on each open so the list matches the current config and
            // files.
            RefreshModelStatus();
            if (menuRect.x == 0 && menuRect.y == 0)
            {
                menuRect = new Rect(Screen.width * 0.5f - 200, Screen.height * 0.5f - 350, 400, 700);
            }
        }

        private void OnToolbarFalse()
        {
            menuVisible = false;
        }

        private void OnGUI()
        {
            if (duplicate || Instance != this) return;
            if (!menuVisible) return;

            // Drawing is also skipped outside flight, even if the window was left open.
            if (HighLogic.LoadedScene != GameScenes.FLIGHT) return;

            // The KSP skin is set only for this window and the previous skin is restored, so GUI
            // drawn afterwards keeps its own look.
            GUISkin before = GUI.skin;
            GUI.skin = HighLogic.Skin;
            menuRect = GUI.Window(menuId, menuRect, DrawWindow, "Kerbal Civilization Project (RENMETO)",
                GUI.skin.window);
            GUI.skin = before;
        }

        private string modelPathBuffer = "";
        private float modelScaleBuffer = 1f;
        private Vector2 modelScroll;
        private string modelEditId;
        private readonly Dictionary<string, string> modelStatusCache = new Dictionary<string, string>();

        private void DrawWindow(int id)
        {
            // Height is reset to 700 on every draw.
            menuRect.height = 700f;

            bool changed = false;
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label(RenmetoLoc.Get("RENMETO_CacheHint"));
            GUILayout.Space(6f);

            // Each click changes a value by one step, then the result is clamped: memory tiles 8
            // to 512 by 8, parsed tiles 4 to 256 by 4, disk cache 0 to 4096 MB by 64. For example,
            // 508 plus 8 clamps to 512.
            int delta = DrawStepperRow(RenmetoLoc.Format("RENMETO_MemoryTiles", RenmetoConfig.MemoryCacheTiles), 8);
            if (delta != 0) { RenmetoConfig.MemoryCacheTiles = Mathf.Clamp(RenmetoConfig.MemoryCacheTiles + delta, 8, 512); changed = true; }
            
            delta = DrawStepperRow(RenmetoLoc.Format("RENMETO_ParsedTiles", RenmetoConfig.ParsedCacheTiles), 4);
            if (delta != 0) { RenmetoConfig.ParsedCacheTiles = Mathf.Clamp(RenmetoConfig.ParsedCacheTiles + delta, 4, 256); changed = true; }
            
            delta = DrawStepperRow(RenmetoLoc.Format("RENMETO_DiskMb", RenmetoConfig.DiskCacheMb), 64);
            if (delta != 0) { RenmetoConfig.DiskCacheMb = Mathf.Clamp(RenmetoConfig.DiskCacheMb + delta, 0, 4096); changed = true; }

            GUILayout.BeginHorizontal();
            GUILayout.Label(RenmetoLoc.Format("RENMETO_Language", LanguageLabel()), GUILayout.Width(200f));
            GUILayout.FlexibleSpace();
            // See CycleLanguage for the order the languages follow.
            if (GUILayout.Button(">", GUILayout.Width(24f)))
            {
                CycleLanguage();
                changed = true;
            }
            GUILayout.EndHorizontal();

            bool strict = GUILayout.Toggle(RenmetoConfig.StrictTls, " " + RenmetoLoc.Get("RENMETO_StrictTls"));
            if (strict != RenmetoConfig.StrictTls) { RenmetoConfig.StrictTls = strict; changed = true; }

            bool externalModels = GUILayout.Toggle(RenmetoConfig.ExternalModels, " " + RenmetoLoc.Get("RENMETO_ExternalModels"));
            if (externalModels != RenmetoConfig.ExternalModels)
            {
                RenmetoConfig.ExternalModels = externalModels;
                // Toggling external models drops the cached models and rebuilds the status list,
                // since every status line depends on this flag.
                RENMETO.Generation.ExternalModels.ClearCache();
                RefreshModelStatus();
                changed = true;
            }

            bool texPack = GUILayout.Toggle(RenmetoConfig.TexturePack, " " + RenmetoLoc.Get("RENMETO_TexturePack"));
            if (texPack != RenmetoConfig.TexturePack)
            {
                RenmetoConfig.TexturePack = texPack;
                changed = true;
            }

            // Any change in this frame is saved and applied at once, so the Save button below only
            // repeats that.
            if (changed)
            {
                RenmetoConfig.Save();
                RenmetoConfig.Apply();
            }
            GUILayout.Space(6f);
            DrawModelSection();
            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(RenmetoLoc.Get("RENMETO_Save"), GUILayout.Height(26f)))
            {
                RenmetoConfig.Save();
                RenmetoConfig.Apply();
            }
            if (GUILayout.Button(RenmetoLoc.Get("RENMETO_Reload"), GUILayout.Height(26f)))
            {
                // Asks the streamer to rebuild the tiles already loaded, so model and texture
                // changes show without moving.
                if (streamer != null) streamer.ReloadLoadedTiles();
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);
            if (GUILayout.Button("Close", GUILayout.Height(24f)))
            {
                menuVisible = false;
                // Sets the toolbar button back to off so its state matches the closed window.
                if (toolbarButton != null) toolbarButton.SetFalse(true);
            }
            GUILayout.EndVertical();
            // Only the top 22 pixels, the title bar, drag the window; the large width covers any
            // window size.
            GUI.DragWindow(new Rect(0, 0, 10000, 22));
        }

        private void DrawModelSection()
        {
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label(RenmetoLoc.Get("RENMETO_ModelSection"));
            GUILayout.Label(RenmetoLoc.Get("RENMETO_ModelHint"), GUI.skin.label);
            modelScroll = GUILayout.BeginScrollView(modelScroll, GUILayout.Height(140f));
            // One row per landmark: the button selects it for editing and the label shows its
            // cached status.
            foreach (var def in RENMETO.Generation.LandmarkBuilder.All)
            {
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(def.name, GUILayout.Width(130f))) SelectModel(def.id);
                GUILayout.Label(ModelStatus(def.id), GUILayout.Width(230f));
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
            // With nothing selected, the editor fields are hidden, and the box is closed here to
            // keep the Begin and End calls paired.
            if (string.IsNullOrEmpty(modelEditId))
            {
                GUILayout.Label(RenmetoLoc.Get("RENMETO_ModelPickHint"));
                GUILayout.EndVertical();
                return;
            }
            GUILayout.Label(modelEditId);
            GUILayout.BeginHorizontal();
            GUILayout.Label(RenmetoLoc.Get("RENMETO_ModelPath"), GUILayout.Width(48f));
            modelPathBuffer = GUILayout.TextField(modelPathBuffer, GUILayout.Width(320f));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(RenmetoLoc.Format("RENMETO_ModelScale", modelScaleBuffer), GUILayout.Width(150f));
            GUILayout.FlexibleSpace();
            // Scale moves in steps of 0.05 within 0.05 to 50; the 1 button resets it.
            if (GUILayout.Button("-", GUILayout.Width(24f))) modelScaleBuffer = Mathf.Max(0.05f, modelScaleBuffer - 0.05f);
            if (GUILayout.Button("+", GUILayout.Width(24f))) modelScaleBuffer = Mathf.Min(50f, modelScaleBuffer + 0.05f);
            if (GUILayout.Button("1", GUILayout.Width(24f))) modelScaleBuffer = 1f;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // Apply stores the path and scale, saves, and clears the model cache so the next build
            // reads the new file. Tiles already loaded keep their old models until a reload.
            if (GUILayout.Button(RenmetoLoc.Get("RENMETO_ModelApply"), GUILayout.Height(26f)))
            {
                RenmetoConfig.SetModelOverride(modelEditId, modelPathBuffer);
                RenmetoConfig.SetModelScale(modelEditId, modelScaleBuffer);
                RenmetoConfig.Save();
                RENMETO.Generation.ExternalModels.ClearCache();
                RefreshModelStatus();
            }
            if (GUILayout.Button(RenmetoLoc.Get("RENMETO_ModelClear"), GUILayout.Height(26f)))
            {
                // Clear removes the override and resets the scale to 1. SelectModel then refills
                // the buffers from the cleared config.
                RenmetoConfig.SetModelOverride(modelEditId, null);
                RenmetoConfig.SetModelScale(modelEditId, 1f);
                RenmetoConfig.Save();
                RENMETO.Generation.ExternalModels.ClearCache();
                RefreshModelStatus();
                SelectModel(modelEditId);
            }
            GUILayout.EndHorizontal();
            // Reloads without storing the buffers, so only what Apply already saved takes effect.
            if (GUILayout.Button(RenmetoLoc.Get("RENMETO_ModelApplyReload"), GUILayout.Height(26f)))
            {
                RENMETO.Generation.ExternalModels.ClearCache();
                RefreshModelStatus();
                if (streamer != null) streamer.ReloadLoadedTiles();
            }
            GUILayout.EndVertical();
        }

        private void SelectModel(string id)
        {
            modelEditId = id;
            // Buffers start from the config, with an empty path when no override is set.
            modelPathBuffer = RenmetoConfig.ModelOverride(id) ?? "";
            modelScaleBuffer = RenmetoConfig.ModelScale(id);
            RefreshModelStatus();
        }

        private string ModelStatus(string id)
        {
            string value;
            if (modelStatusCache.TryGetValue(id, out value)) return value;
            // Ids not yet in the cache show as built-in until RefreshModelStatus runs.
            return RenmetoLoc.Get("RENMETO_ModelBuiltin");
        }

        private void RefreshModelStatus()
        {
            modelStatusCache.Clear();
            foreach (var def in RENMETO.Generation.LandmarkBuilder.All)
            {
                string overridePath = RenmetoConfig.ModelOverride(def.id);
                // Status precedence: disabled when external models are off; else the resolved
                // file's name; else the override's name marked missing when an override is set but
                // not resolved; else built-in.
                string resolved = RenmetoConfig.ExternalModels ? RENMETO.Generation.ExternalModels.ModelPath(def.id) : null;
                string status;
                if (!RenmetoConfig.ExternalModels) status = RenmetoLoc.Get("RENMETO_ModelDisabled");
                else if (resolved != null) status = RenmetoLoc.Format("RENMETO_ModelExternal", Path.GetFileName(resolved));
                else if (!string.IsNullOrEmpty(overridePath)) status = RenmetoLoc.Format("RENMETO_ModelMissing", Path.GetFileName(overridePath));
                else status = RenmetoLoc.Get("RENMETO_ModelBuiltin");
                modelStatusCache[def.id] = status;
            }
        }

        private static int DrawStepperRow(string label, int step)
        {
            // Returns the signed step for the button clicked this frame, or 0; the caller does the
            // clamping.
            int delta = 0;
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(210f));
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("-", GUILayout.Width(24f))) delta -= step;
            if (GUILayout.Button("+", GUILayout.Width(24f))) delta += step;
            GUILayout.EndHorizontal();
            return delta;
        }

        private static string LanguageLabel()
        {
            string lang = RenmetoConfig.Language;
            // Empty and "auto" both mean automatic, and the label shows the language actually in
            // use.
            if (string.IsNullOrEmpty(lang) || lang == "auto") return RenmetoLoc.Format("RENMETO_Lang_Auto", RenmetoLoc.CurrentLanguage);
            return lang;
        }

        private static void CycleLanguage()
        {
            string lang = RenmetoConfig.Language;
            // The cycle runs auto to "en", then each supported language to the next; after the
            // last comes auto. A value not in the list also resets to auto.
            if (string.IsNullOrEmpty(lang) || lang == "auto") { RenmetoConfig.Language = "en"; return; }
            string[] langs = RenmetoLoc.SupportedLanguages;
            for (int i = 0; i < langs.Length; i++)
            {
                if (langs[i] == lang)
                {
                    RenmetoConfig.Language = i + 1 < langs.Length ? langs[i + 1] : "auto";
                    return;
                }
            }
            RenmetoConfig.Language = "auto";
        }

        private Texture2D CreateToolbarIcon()
        {
            // Draws a 38-pixel blue ring, 10 to 16 pixels from the centre at (18.5, 18.5), with a
            // white cross on top. Pixel (18, 5) is 13.5 from the centre, so blue; (5, 5) is about
            // 19.1 away, so clear; (18, 18) is in the ring's hole but on the cross, so white.
            int size = 38;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - (size - 1) * 0.5f;
                    float dy = y - (size - 1) * 0.5f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    Color c = d < 16f ? new Color(0.08f, 0.36f, 0.72f, 1f) : Color.clear;
                    if (d < 10f) c = Color.clear;
                    if ((x >= 17 && x <= 21 && y >= 8 && y <= 25) ||
                        (y >= 17 && y <= 21 && x >= 12 && x <= 26))
                    {
                        c = Color.white;
                    }
                    pixels[y * size + x] = c;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            // Point filtering keeps the hard pixel edges when the launcher scales the icon.
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            return tex;
        }

        private void Update()
        {
            if (duplicate || Instance != this) return;
            if (streamer == null) return;
            // Throttled by real time, so the check rate does not depend on frame rate or time
            // warp.
            if (Time.realtimeSinceStartup - lastCheck < checkInterval) return;
            lastCheck = Time.realtimeSinceStartup;
            // A fade failure is swallowed so centering still runs this tick.
            try { RENMETO.Generation.CityLightsBuilder.TickFade(); } catch { }
            TryUpdateCenter();
        }

        private void TryUpdateCenter()
        {
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null)
            {
                if (!loggedWaiting)
                {
                    Debug.Log("[RENMETO] waiting for active vessel");
                    loggedWaiting = true;
                }
                return;
            }

            CelestialBody body = v.mainBody;
            CelestialBody home = FlightGlobals.GetHomeBody();
            bool marsBody = IsMarsBody(body);
            // Streaming stops when the main body is not the home body (a body with the home body's
            // name also counts as home) and for bodies named Mars or Duna. The streamer is
            // disabled, not destroyed.
            if (body == null || home == null || marsBody || (body != home && body.name != home.name))
            {
                if (streamer != null) streamer.SetEnabled(false);
                streamingBodyActive = false;
                if (!loggedWaiting)
                {
                    Debug.Log("[RENMETO] active vessel is not on the home body: " + (body == null ? "unknown" : body.name));
                    loggedWaiting = true;
                }
                return;
            }
            loggedWaiting = false;
            if (streamer != null) streamer.SetEnabled(true);
            // On returning to the home body all centre state resets, so the first centre again
            // waits for a still position.
            if (!streamingBodyActive)
            {
                streamingBodyActive = true;
                sentFirstCenter = false;
                lastLat = 999.0;
                lastLon = 999.0;
                candidateLat = 999.0;
                candidateLon = 999.0;
            }

            // The world-space position is turned into the body's own latitude and longitude.
            Vector3d worldPos = v.GetWorldPos3D();
            double kspLat = body.GetLatitude(worldPos);
            double kspLon = body.GetLongitude(worldPos);

            double realLat;
            double realLon;
            TranslateKSPToReal(kspLat, kspLon, out realLat, out realLon);

            double dLat = Math.Abs(realLat - lastLat);
            double dLon = Math.Abs(realLon - lastLon);
            // For the first centre only, the position must stay within 0.002 degrees for 0.75 s.
            // Seen at t=0, it becomes the candidate; at t=0.5 it is still close, so the code
            // waits; at t=1.0 it passes, and since lastLat is 999 the centre is sent. A larger
            // move restarts the clock.
            if (!sentFirstCenter)
            {
                double candidateDeltaLat = Math.Abs(realLat - candidateLat);
                double candidateDeltaLon = Math.Abs(realLon - candidateLon);
                if (candidateLat == 999.0 || candidateDeltaLat >= 0.002 || candidateDeltaLon >= 0.002)
                {
                    candidateLat = realLat;
                    candidateLon = realLon;
                    candidateSince = Time.realtimeSinceStartup;
                    return;
                }
                if (Time.realtimeSinceStartup - candidateSince < 0.75f)
                {
                    return;
                }
            }
            // After that, a new centre is sent only when latitude or longitude has moved at least
            // 0.002 degrees from the last centre sent.
            if (dLat >= 0.002 || dLon >= 0.002 || lastLat == 999.0)
            {
                lastLat = realLat;
                lastLon = realLon;
                sentFirstCenter = true;
                streamer.SetCenter(realLat, realLon);
            }
        }

        private static bool IsMarsBody(CelestialBody body)
        {
            // Case-insensitive match on the name alone; null or unnamed bodies do not match.
            if (body == null || string.IsNullOrEmpty(body.name)) return false;
            return string.Equals(body.name, "Mars", StringComparison.OrdinalIgnoreCase)
                || string.Equals(body.name, "Duna", StringComparison.OrdinalIgnoreCase);
        }


        private void TranslateKSPToReal(double kspLat, double kspLon,
                                        out double realLat, out double realLon)
        {
            // Values pass through unchanged apart from one wrap of longitude into -180..180 and a
            // clamp of latitude to -90..90. For example, 190 becomes -170.
            realLat = kspLat;
            realLon = kspLon;
            if (realLon > 180) realLon -= 360;
            if (realLon < -180) realLon += 360;
            if (realLat > 90) realLat = 90;
            if (realLat < -90) realLat = -90;
        }

        private void OnDestroy()
        {
            // A duplicate copy returns here, so it cannot clear the live Instance or remove its
            // button.
            if (duplicate || Instance != this) return;
            try { GameEvents.onGUIApplicationLauncherReady.Remove(OnToolbarReady); } catch { }
            try { GameEvents.onGUIApplicationLauncherDestroyed.Remove(OnToolbarDestroyed); } catch { }
            if (toolbarButton != null && ApplicationLauncher.Instance != null)
            {
                try { ApplicationLauncher.Instance.RemoveModApplication(toolbarButton); } catch { }
            }
            // Only textures made here are destroyed; a GameDatabase texture stays with the
            // database.
            if (generatedToolbarIcon && toolbarIcon != null)
            {
                Destroy(toolbarIcon);
            }
            if (streamer != null) { try { streamer.CleanupAll(); } catch { } }
            // Cleared last, so the next flight scene's addon can become the instance.
            Instance = null;
        }
    }

    /// <summary>
    /// Ensures the credits attribution each time the space centre loads.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.SpaceCentre, false)]
    public class RENMETOSpaceCentre : MonoBehaviour
    {
        private void Start() { RENMETO.UI.CreditsPanel.EnsureAttribution(); }
    }

    /// <summary>
    /// Ensures the credits attribution each time the main menu loads.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, false)]
    public class RENMETOMainMenu : MonoBehaviour
    {
        private void Start() { RENMETO.UI.CreditsPanel.EnsureAttribution(); }
    }

    /// <summary>
    /// Created once, at the first space centre load, and kept across scenes by DontDestroyOnLoad,
    /// so the poll keeps running for the rest of the session.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.SpaceCentre, true)]
    public class RENMETOSettingsWatcherSpaceCentre : MonoBehaviour
    {
        private void Awake() { DontDestroyOnLoad(this); }
        private void Start() { StartCoroutine(Poll()); }

        private IEnumerator Poll()
        {
            // Every 1.5 s, the current game's difficulty parameters are compared with the file,
            // with tolerances of 0.01 for tile count and loads and 0.5 for LOD distance. The file
            // is written only when a value differs or the file cannot be read. For example,
            // tileCount 5.005 against 5 is not rewritten.
            while (true) {
                try {
                    DifficultySettings settings = HighLogic.CurrentGame != null
                        ? HighLogic.CurrentGame.Parameters.CustomParams<DifficultySettings>()
                        : null;
                    if (settings != null) {
                        float fileTiles, fileLodStart, fileLoads;
                        bool fileLod;
                        bool loaded = DifficultySettingsFile.Load(out fileTiles, out fileLod, out fileLodStart, out fileLoads);
                        bool differs = !loaded
                            || Math.Abs(settings.tileCount - fileTiles) > 0.01f
                            || settings.lodEnabled != fileLod
                            || Math.Abs(settings.lodStartDistance - fileLodStart) > 0.5f
                            || Math.Abs(settings.maxConcurrentLoads - fileLoads) > 0.01f;
                        if (differs) {
                            DifficultySettingsFile.Save(settings.tileCount, settings.lodEnabled, settings.lodStartDistance, settings.maxConcurrentLoads);
                        }
                        // Called on every poll that has a game, whether or not the file was
                        // written.
                        DifficultySettings.ReloadFileCache();
                    }
                } catch { }
                // Errors in a poll are swallowed above, so the loop keeps going. WaitForSeconds
                // counts scaled game time.
                yield return new WaitForSeconds(1.5f);
            }
        }
    }
}
