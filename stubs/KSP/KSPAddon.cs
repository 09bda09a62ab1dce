// Stand-in for Kerbal Space Program's game assembly (Assembly-CSharp): the KSPAddon attribute, the Callback delegate and KSPUtil.
using System;

/// <summary>KSP's parameterless callback.</summary>
public delegate void Callback();

/// <summary>Marks a MonoBehaviour that the game creates when a scene of the given kind loads.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup
    {
        MainMenu,
        SpaceCentre,
        Flight
    }

    public Startup startup;

    /// <summary>Create the addon only the first time its scene loads.</summary>
    public bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

public static class KSPUtil
{
    private static volatile string applicationRootPath;

    /// <summary>
    /// The game folder. Null until set; the setter is stand-in only (the start program sets it).
    /// Safe to read from worker threads.
    /// </summary>
    public static string ApplicationRootPath
    {
        get { return applicationRootPath; }
        set { applicationRootPath = value; }
    }
}
