// Stand-in for Kerbal Space Program's game assembly (Assembly-CSharp): the stock toolbar (ApplicationLauncher) and its buttons.
using System.Collections.Generic;
using UnityEngine;

namespace KSP.UI.Screens
{
    public class ApplicationLauncher : MonoBehaviour
    {
        [System.Flags]
        public enum AppScenes
        {
            FLIGHT = 1
        }

        public static ApplicationLauncher Instance { get; set; }

        /// <summary>Stand-in only: the buttons added and not yet removed, in the order they were added.</summary>
        public readonly List<ApplicationLauncherButton> StandInButtons = new List<ApplicationLauncherButton>();

        /// <summary>Creates a button (on its own GameObject under the launcher) holding the callbacks.</summary>
        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover,
            Callback onHoverOut, Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            GameObject go = new GameObject("ApplicationLauncherButton");
            go.transform.SetParent(transform, false);
            ApplicationLauncherButton button = go.AddComponent<ApplicationLauncherButton>();
            button.Setup(onTrue, onFalse);
            StandInButtons.Add(button);
            return button;
        }

        public void RemoveModApplication(ApplicationLauncherButton button)
        {
            if (!StandInButtons.Remove(button))
            {
                return;
            }
            if (button != null)
            {
                Destroy(button.gameObject);
            }
        }
    }

    public class ApplicationLauncherButton : MonoBehaviour
    {
        private Callback onTrue;
        private Callback onFalse;

        /// <summary>Stand-in only: whether the button is toggled on.</summary>
        public bool StandInIsOn { get; private set; }

        /// <summary>Keeps the two callbacks a click calls; the rest of the button is not drawn here.</summary>
        internal void Setup(Callback onTrue, Callback onFalse)
        {
            this.onTrue = onTrue;
            this.onFalse = onFalse;
        }

        /// <summary>
        /// Turns the button off without a click. When it was on and makeCall is true, onFalse is called.
        /// </summary>
        public void SetFalse(bool makeCall)
        {
            if (!StandInIsOn)
            {
                return;
            }
            StandInIsOn = false;
            if (makeCall && onFalse != null)
            {
                onFalse();
            }
        }

        /// <summary>Stand-in only: a player's click. Toggles the state and calls onTrue or onFalse.</summary>
        public void StandInPress()
        {
            StandInIsOn = !StandInIsOn;
            Callback call = StandInIsOn ? onTrue : onFalse;
            if (call != null)
            {
                call();
            }
        }
    }
}
