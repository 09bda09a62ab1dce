// Stand-in for Kerbal Space Program's game assembly (Assembly-CSharp): on-screen messages, printed to the log.
using UnityEngine;

public enum ScreenMessageStyle
{
    UPPER_LEFT,
    UPPER_CENTER
}

public class ScreenMessage
{
    public string message;

    public float duration;

    public ScreenMessageStyle style;

    public ScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        this.message = message;
        this.duration = duration;
        this.style = style;
    }
}

public static class ScreenMessages
{
    /// <summary>Prints "[ScreenMessage] text" through Debug.Log.</summary>
    public static ScreenMessage PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        Debug.Log("[ScreenMessage] " + message);
        return new ScreenMessage(message, duration, style);
    }
}
