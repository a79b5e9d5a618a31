using UnityEngine;
using UnityEngine.EventSystems;

namespace WKRace.Mod
{
    //While wanted, the game's menu must not respond to the keyboard: no
    //selected button, no navigation events. Pointer input keeps working.
    internal static class MenuQuiet
    {
        private static bool _quiet;

        public static void Update(bool want)
        {
            var current = EventSystem.current;
            if (current == null)
            {
                return;
            }
            if (want)
            {
                // Cleared every wanted frame, so a button the game selects in the meantime cannot
                // take key presses.
                if (current.currentSelectedGameObject != null)
                {
                    current.SetSelectedGameObject(null);
                }
                if (current.sendNavigationEvents)
                {
                    current.sendNavigationEvents = false;
                }
                _quiet = true;
            }
            else if (_quiet)
            {
                current.sendNavigationEvents = true;
                _quiet = false;
            }
        }
    }
}
