// The start: does KSP's part and no more. It loads the mod's [KSPAddon] classes for a scene as the
// game does, runs frames through the engine stand-in, and passes on the player's actions from a
// script, one command a line (see README.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using KSP.UI.Screens;
using UnityEngine;

/// <summary>
/// Takes the game folder from the first argument and hands each script line to one KspStart. The
/// exit code is 2 only when the folder is missing.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: Example <game folder> [script file; standard input when left out]");
            return 2;
        }
        var game = new KspStart(args[0]);
        // With no second argument the script comes from standard input, so commands can be piped
        // or typed.
        using (TextReader script = args.Length > 1 ? new StreamReader(args[1]) : Console.In)
        {
            string line;
            while ((line = script.ReadLine()) != null)
            {
                // Execute returns false only for quit; the lines after quit are never read.
                if (!game.Execute(line)) break;
            }
        }
        // Runs after the script ends either way, so the last scene is always torn down like a
        // scene change.
        game.Quit();
        return 0;
    }
}

/// <summary>
/// Owns everything the mod can see: two bodies and one vessel kept across scenes, the current Game,
/// and the once-only addons already started. It must be built before any Execute, because the
/// constructor sets the global paths, bodies and game that the mod reads.
/// </summary>
public sealed class KspStart
{
    /// <summary>
    /// Radii in metres. The constructor multiplies them by SolScale's factor before the bodies are
    /// built.
    /// </summary>
    const double EarthRadius = 6371000.0;
    const double MarsRadius = 3389500.0;

    readonly string root;
    readonly Assembly mod;
    /// <summary>
    /// Types of addons marked once that were already created. HashSet.Add returns false for these,
    /// so LoadScene does not create them again on later scene loads.
    /// </summary>
    readonly HashSet<Type> onceStarted = new HashSet<Type>();
    readonly CelestialBody earth, mars;
    readonly Vessel vessel;

    public KspStart(string gameFolder)
    {
        root = Path.GetFullPath(gameFolder);
        Directory.CreateDirectory(root);
        // The trailing separator makes the root path end like a folder, so a relative path can be
        // appended directly.
        KSPUtil.ApplicationRootPath = root + Path.DirectorySeparatorChar;
        StandInPrefs.FilePath = Path.Combine(root, "PlayerPrefs.txt");
        // Loaded by name, so the mod's assembly must be findable beside this program; otherwise
        // construction throws before any command runs.
        mod = Assembly.Load("RENMETO");

        // The planet pack's scale applies to every body, as the Sol configs do.
        double scale = SolScale();
        earth = MakeBody("Earth", EarthRadius * scale, true);
        mars = MakeBody("Mars", MarsRadius * scale, false);
        FlightGlobals.Bodies = new List<CelestialBody> { earth, mars };

        var vesselObject = new GameObject("Vessel");
        // Kept through StandInEngine.UnloadScene, so the same vessel serves every scene.
        UnityEngine.Object.DontDestroyOnLoad(vesselObject);
        vessel = vesselObject.AddComponent<Vessel>();
        // Called after FlightGlobals.Bodies is set, because PlaceVessel shifts every body in that
        // list.
        PlaceVessel(earth, 28.5320733, -80.66050991, 80);
        vessel.solarFlux = 1360; // daylight at Earth's distance from the sun
        FlightGlobals.ActiveVessel = vessel;

        // A new Game starts with default difficulty parameters; loadgame replaces it the same way.
        HighLogic.CurrentGame = new Game();
        HighLogic.Skin = GUI.skin;
        PSystemSetup.StandInCreate();
    }

    /// <summary>Runs one script command; false at quit.</summary>
    public bool Execute(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith("#")) return true;
        // A null separator splits on any whitespace. rest keeps the text after the command word
        // with its inner spacing, which click, text, savegame and loadgame use.
        string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        string rest = line.Substring(words[0].Length).Trim();
        Console.WriteLine("> " + line);
        // Every command needs all its words; a missing word throws IndexOutOfRangeException out of
        // Execute, and nothing in Main catches it.
        switch (words[0])
        {
            case "vessel":
                // The altitude is 0 when the fourth number is left out.
                PlaceVessel(Body(words[1]), Num(words[2]), Num(words[3]), words.Length > 4 ? Num(words[4]) : 0);
                break;
            case "scene": LoadScene(words[1]); break;
            case "wait": StandInEngine.Run(Num(words[1])); break;
            case "toolbar":
                // The buttons are copied before any press, so a press that changes the launcher's
                // button list does not disturb the loop.
                foreach (var button in ApplicationLauncher.Instance.StandInButtons.ToList()) button.StandInPress();
                StandInEngine.Frame();
                break;
            case "click":
                // "click + 2" is the second "+"; a trailing number is part of the text when the
                // last pass drew a control with the whole text ("click Beagle 2").
                int match = 1;
                // If the last pass drew a control whose trimmed text is the whole rest, for
                // example "Beagle 2", that text is clicked with match 1. Otherwise "click + 2"
                // splits into "click", "+", "2": the trailing 2 parses, rest becomes "+", and the
                // second "+" is clicked.
                bool whole = StandInGUI.LastPass.Any(r => r.Text != null && r.Text.Trim() == rest);
                if (!whole && words.Length > 2 && int.TryParse(words[words.Length - 1], out match))
                    rest = rest.Substring(0, rest.Length - words[words.Length - 1].Length).Trim();
                else match = 1;
                StandInGUI.QueueClick(rest, match);
                StandInEngine.Frame();
                StandInEngine.Frame();
                break;
            case "text":
                StandInGUI.QueueText(rest);
                StandInEngine.Frame();
                break;
            case "key":
                // Every word but the last is held as a modifier around one press of the last key.
                // For example, "key LeftAlt F9" holds LeftAlt, presses F9, runs a frame, then
                // releases LeftAlt. Key names are matched without regard to case.
                for (int i = 1; i < words.Length - 1; i++) StandInInput.Hold(Key(words[i]));
                StandInInput.Press(Key(words[words.Length - 1]));
                StandInEngine.Frame();
                for (int i = 1; i < words.Length - 1; i++) StandInInput.Release(Key(words[i]));
                break;
            case "difficulty":
                foreach (string pair in words.Skip(1)) SetDifficulty(pair);
                break;
            case "savegame":
                // Only the PARAMETERS node is written, under a GAME root, to a path relative to
                // the game folder.
                var save = new ConfigNode("GAME");
                HighLogic.CurrentGame.Parameters.Save(save.AddNode("PARAMETERS"));
                save.Save(Path.Combine(root, rest));
                break;
            case "loadgame":
                var loaded = ConfigNode.Load(Path.Combine(root, rest));
                // Accepts a file whose root holds a GAME node or the PARAMETERS node directly.
                // When Load gives null or there is no PARAMETERS node, the game keeps fresh
                // defaults.
                if (loaded != null && loaded.HasNode("GAME")) loaded = loaded.GetNode("GAME");
                HighLogic.CurrentGame = new Game();
                if (loaded != null && loaded.HasNode("PARAMETERS"))
                    HighLogic.CurrentGame.Parameters.Load(loaded.GetNode("PARAMETERS"));
                break;
            case "shift":
                // The floating origin moves the world by -offset and tells everyone.
                var offset = new Vector3d(Num(words[1]), Num(words[2]), Num(words[3]));
                // "shift 10 0 0" moves every body by (-10, 0, 0). The vessel is not moved, so it
                // stays at the origin while the world moves past it.
                foreach (var body in FlightGlobals.Bodies) body.position = body.position - offset;
                GameEvents.onFloatingOriginShift.Fire(offset, offset);
                break;
            case "flux": vessel.solarFlux = Num(words[1]); break;
            case "eve": AddEveQuad(); break;
            case "gui": Console.WriteLine(StandInGUI.Print()); break;
            case "objects": PrintObjects(); break;
            case "quit": return false;
            default: Console.WriteLine("unknown command: " + words[0]); break;
        }
        return true;
    }

    public void Quit()
    {
        // A null scene runs only the teardown half of LoadScene.
        LoadScene(null);
    }

    void LoadScene(string scene)
    {
        // Leaving a scene: the launcher goes, then every object not kept by DontDestroyOnLoad.
        if (ApplicationLauncher.Instance != null)
        {
            // The event fires before the Destroy, so listeners can still reach
            // ApplicationLauncher.Instance. Instance is then nulled, so the next scene's check
            // finds no launcher.
            GameEvents.onGUIApplicationLauncherDestroyed.Fire();
            UnityEngine.Object.Destroy(ApplicationLauncher.Instance.gameObject);
            ApplicationLauncher.Instance = null;
        }
        StandInEngine.UnloadScene();
        // One frame lets the unload take effect before any new scene's objects are made.
        StandInEngine.Frame();
        if (scene == null) return;

        KSPAddon.Startup startup;
        switch (scene)
        {
            case "flight": startup = KSPAddon.Startup.Flight; HighLogic.LoadedScene = GameScenes.FLIGHT; break;
            case "spacecentre": startup = KSPAddon.Startup.SpaceCentre; HighLogic.LoadedScene = GameScenes.SPACECENTER; break;
            case "mainmenu": startup = KSPAddon.Startup.MainMenu; HighLogic.LoadedScene = GameScenes.MAINMENU; break;
            // An unknown name arrives after the teardown, so it leaves an empty scene with
            // LoadedScene unchanged.
            default: Console.WriteLine("unknown scene: " + scene); return;
        }
        // The main menu gets no launcher, so the launcher-ready event never fires there.
        if (startup != KSPAddon.Startup.MainMenu)
            ApplicationLauncher.Instance = new GameObject("ApplicationLauncher").AddComponent<ApplicationLauncher>();

        foreach (Type type in mod.GetTypes())
        {
            var addon = type.GetCustomAttribute<KSPAddon>();
            // Only MonoBehaviour types whose startup matches the scene are created.
            if (addon == null || addon.startup != startup || !typeof(MonoBehaviour).IsAssignableFrom(type)) continue;
            if (addon.once && !onceStarted.Add(type)) continue;
            var go = new GameObject(type.Name);
            // AddComponent<T> is called through reflection because the type is known only at run
            // time. The object is not kept by DontDestroyOnLoad, so the next scene change removes
            // it.
            typeof(GameObject).GetMethod("AddComponent", Type.EmptyTypes).MakeGenericMethod(type).Invoke(go, null);
        }
        // Fired after every addon exists, so addons created above receive it.
        if (ApplicationLauncher.Instance != null) GameEvents.onGUIApplicationLauncherReady.Fire();
        StandInEngine.Frame();
    }

    CelestialBody MakeBody(string name, double radius, bool home)
    {
        var go = new GameObject(name);
        UnityEngine.Object.DontDestroyOnLoad(go);
        var body = go.AddComponent<CelestialBody>();
        body.Radius = radius;
        body.isHomeWorld = home;
        body.pqsController = go.AddComponent<PQS>();
        body.pqsController.radius = radius;
        // The home body is put at the origin and the other 2.2e11 m along x, before PlaceVessel
        // shifts them all.
        body.position = new Vector3d(home ? 0 : 2.2e11, 0, 0);
        return body;
    }

    /// <summary>The vessel sits at the world origin, as KSP's floating origin keeps it.</summary>
    void PlaceVessel(CelestialBody body, double lat, double lon, double alt)
    {
        // The vessel's world position is read only after its body and coordinates are set. Every
        // body is then moved by that amount, so the vessel lands at the origin and the distances
        // between bodies stay the same.
        vessel.mainBody = body;
        vessel.latitude = lat;
        vessel.longitude = lon;
        vessel.altitude = alt;
        Vector3d offset = vessel.GetWorldPos3D();
        foreach (var b in FlightGlobals.Bodies) b.position = b.position - offset;
    }

    CelestialBody Body(string name)
    {
        if (name.Equals("Earth", StringComparison.OrdinalIgnoreCase)) return earth;
        if (name.Equals("Mars", StringComparison.OrdinalIgnoreCase)) return mars;
        throw new ArgumentException("no body " + name);
    }

    /// <summary>
    /// Text after "//" is dropped, and only the first SystemScale key counts, whatever its case.
    /// For example, "SystemScale = Quarter // note" gives 0.25. Any other value, a missing key or a
    /// missing file gives 1.0.
    /// </summary>
    double SolScale()
    {
        string cfg = Path.Combine(root, "GameData/Sol-Configs/Sol-Configuration.cfg");
        if (!File.Exists(cfg)) return 1.0;
        foreach (string raw in File.ReadAllLines(cfg))
        {
            string line = raw.Split(new[] { "//" }, StringSplitOptions.None)[0];
            int eq = line.IndexOf('=');
            if (eq < 0 || !line.Substring(0, eq).Trim().Equals("SystemScale", StringComparison.OrdinalIgnoreCase)) continue;
            string value = line.Substring(eq + 1).Trim();
            if (value.Equals("Quarter", StringComparison.OrdinalIgnoreCase)) return 0.25;
            if (value.Equals("Stock", StringComparison.OrdinalIgnoreCase)) return 1.0 / 9.0;
            return 1.0;
        }
        return 1.0;
    }

    void SetDifficulty(string pair)
    {
        // A pair without '=' gives -1 here, and the Substring call then throws
        // ArgumentOutOfRangeException.
        int eq = pair.IndexOf('=');
        string name = pair.Substring(0, eq), value = pair.Substring(eq + 1);
        // The first custom parameter node with a public field of that name wins. The text is
        // converted to the field's type using invariant culture, so "x=1.5" works in any locale.
        foreach (var node in HighLogic.CurrentGame.Parameters.StandInCustomNodes)
        {
            FieldInfo field = node.GetType().GetField(name);
            if (field == null) continue;
            field.SetValue(node, Convert.ChangeType(value, field.FieldType, CultureInfo.InvariantCulture));
            return;
        }
        Console.WriteLine("no difficulty setting " + name);
    }

    void AddEveQuad()
    {
        // Another mod's city-light material on a terrain quad of the vessel's body.
        CelestialBody body = vessel.mainBody;
        var go = new GameObject("PQ_EVE");
        UnityEngine.Object.DontDestroyOnLoad(go);
        var quad = go.AddComponent<PQ>();
        quad.meshRenderer = go.AddComponent<MeshRenderer>();
        // A material with _PlanetOpacity set to 1, attached to one quad. The quad replaces the
        // body's quad list and is kept across scenes, so "objects" can print it later.
        var material = new Material(Shader.Find("EVE/TerrainCityLight"));
        material.SetFloat("_PlanetOpacity", 1f);
        quad.meshRenderer.sharedMaterials = new[] { material };
        body.pqsController.quads = new[] { quad };
    }

    void PrintObjects()
    {
        // Positions are printed relative to the vessel, so the vessel shows at (0.0, 0.0, 0.0).
        Vector3d origin = vessel.GetWorldPos3D();
        var text = new StringBuilder();
        // Only root objects start the walk; PrintObject reaches each child through recursion.
        foreach (var go in StandInEngine.AllGameObjects.Where(g => g.transform.parent == null))
            PrintObject(go.transform, origin, 0, text);
        Console.Write(text.ToString());
    }

    static void PrintObject(Transform t, Vector3d origin, int depth, StringBuilder text)
    {
        Vector3d p = (Vector3d)t.position - origin;
        // Two spaces of indent per level of depth.
        text.Append(' ', depth * 2).Append(t.gameObject.name)
            .Append(t.gameObject.activeSelf ? "" : " (inactive)")
            .AppendFormat(CultureInfo.InvariantCulture, " at ({0:F1}, {1:F1}, {2:F1})", p.x, p.y, p.z);
        var filter = t.gameObject.GetComponent<MeshFilter>();
        if (filter != null && filter.sharedMesh != null)
            text.AppendFormat(" mesh {0} verts {1} tris", filter.sharedMesh.vertexCount, filter.sharedMesh.triangles.Length / 3);
        var renderer = t.gameObject.GetComponent<MeshRenderer>();
        if (renderer != null && renderer.sharedMaterials != null)
        {
            foreach (var m in renderer.sharedMaterials.Where(m => m != null))
            {
                text.AppendFormat(CultureInfo.InvariantCulture, " [{0} color ({1:F2}, {2:F2}, {3:F2})", m.shader != null ? m.shader.name : "?", m.color.r, m.color.g, m.color.b);
                Color glow = m.GetColor("_EmissionColor");
                // Emission is printed only when its colour channels sum to more than zero.
                if (glow.r + glow.g + glow.b > 0f) text.AppendFormat(CultureInfo.InvariantCulture, " emission ({0:F2}, {1:F2}, {2:F2})", glow.r, glow.g, glow.b);
                if (m.GetTexture("_BumpMap") != null) text.Append(" normal map");
                if (m.HasProperty("_PlanetOpacity")) text.AppendFormat(CultureInfo.InvariantCulture, " opacity {0:F2}", m.GetFloat("_PlanetOpacity"));
                // A space follows the texture name only when the name is non-empty, so an unnamed
                // texture prints as "texture 512x512".
                if (m.mainTexture != null) text.Append(" texture ").Append(m.mainTexture.name).Append(string.IsNullOrEmpty(m.mainTexture.name) ? "" : " ").Append(m.mainTexture.width).Append('x').Append(m.mainTexture.height);
                text.Append(']');
            }
        }
        text.Append('\n');
        foreach (Transform child in t) PrintObject(child, origin, depth + 1, text);
    }

    /// <summary>
    /// Invariant culture, so "0.5" always parses with a dot; bad text throws FormatException.
    /// </summary>
    static double Num(string s) { return double.Parse(s, CultureInfo.InvariantCulture); }

    static KeyCode Key(string name) { return (KeyCode)Enum.Parse(typeof(KeyCode), name, true); }
}
