// Stand-in for the Unity engine's IMGUI skin types: GUISkin, GUIStyle and GUILayoutOption.
// They carry no look; the skin's styles only need to exist.
namespace UnityEngine
{
    public class GUISkin : Object
    {
        private readonly GUIStyle boxStyle = new GUIStyle();
        private readonly GUIStyle labelStyle = new GUIStyle();
        private readonly GUIStyle windowStyle = new GUIStyle();

        public GUIStyle box
        {
            get { return boxStyle; }
        }

        public GUIStyle label
        {
            get { return labelStyle; }
        }

        public GUIStyle window
        {
            get { return windowStyle; }
        }
    }

    public class GUIStyle
    {
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption()
        {
        }
    }
}
