// Stand-in for Kerbal Space Program's game assembly (Assembly-CSharp): HighLogic, GameScenes and Game.
using UnityEngine;

public enum GameScenes
{
    MAINMENU,
    SPACECENTER,
    FLIGHT
}

public static class HighLogic
{
    /// <summary>The scene that is loaded. Settable for the start program.</summary>
    public static GameScenes LoadedScene { get; set; }

    /// <summary>The game in play; null when none is loaded. Settable for the start program.</summary>
    public static Game CurrentGame { get; set; }

    /// <summary>The game's GUI skin. Settable for the start program.</summary>
    public static GUISkin Skin { get; set; }
}

/// <summary>A game in play, with its parameters (each a new GameParameters with its custom nodes).</summary>
public class Game
{
    public Game()
    {
        Parameters = new GameParameters();
    }

    public GameParameters Parameters { get; private set; }
}
