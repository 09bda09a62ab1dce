// Stand-in for Kerbal Space Program's game assembly (Assembly-CSharp): GameDatabase. The game's database
// skips PluginData folders, where the mod keeps its textures, so no texture is found.
using UnityEngine;

public class GameDatabase
{
    public static GameDatabase Instance { get; } = new GameDatabase();

    /// <summary>Always null: the mod then reads its PNG from disk.</summary>
    public Texture2D GetTexture(string url, bool asNormalMap)
    {
        return null;
    }
}
