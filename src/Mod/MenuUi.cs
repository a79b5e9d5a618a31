using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using WKRace.Client;
using WKLib.API;
using WKLib.API.UI;

namespace WKRace.Mod
{
    /// <summary>
    /// WKSR's own window, added through WKLib, and the WKSR buttons on the main menu and the
    /// pause menu. Each button is a copy of one of the game's own buttons rather than one
    /// placed by hand, so it keeps the real game's font, size and look.
    /// </summary>
    internal static class MenuUi
    {
        private const string SideButtonPath = "Canvas - Main Menu/Main Menu/Support Menu/Update Info";
        private const string MainMenuScene = "Main-Menu";

        private static WKLibAPI _api;
        private static WksrWindow _window;

        internal static WksrWindow Window { get { return _window; } }

        public static bool IsOpen { get { return _window != null && _window.isOpen; } }

        /// <summary>
        /// Whether any WKSR window is taking text input.
        /// </summary>
        public static bool Typing { get; internal set; }

        public static void Init()
        {
            try
            {
                // A failure here, such as WKLib being absent, leaves _window null. Every later
                // menu call then does nothing.
                _api = WKLibAPI.Create("WKSR", "com.wkrace.mod");
                _window = new WksrWindow();
                _api.AddWindow(_window);
                SceneManager.sceneLoaded += OnSceneLoaded;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("The WKSR menu could not be set up (are WKLib and ImuiBepInEx installed?): " + e.Message);
            }
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (_window == null) return;

            // Every scene other than the main menu counts as a level with a pause menu. The window
            // is shut there until the player opens it again.
            if (scene.name != MainMenuScene)
            {
                _window.isOpen = false;
                try { AddPauseButton(); }
                catch (Exception e) { Plugin.Log.LogWarning("The WKSR button could not be added to the pause menu: " + e.Message); }
                return;
            }

            try { AddMainMenuButton(); }
            catch (Exception e) { Plugin.Log.LogWarning("The WKSR button could not be added to the main menu: " + e.Message); }

            var vm = EmbeddedClient.Vm;
            if (vm != null)
            {
                // Still in a lobby or a match: open the window on it.
                if (vm.ShowLobbyRoom || vm.HasMatch) Open();
            }

            if (RaceConfig.DebugOpenMenu.Value)
                MenuWalk.Start();
        }

        public static void Update()
        {
            MenuWalk.Update();
            if (!IsOpen) return;
            // Outside the main menu the window belongs to the pause menu, so once the game
            // is no longer paused, close it.
            if (SceneManager.GetActiveScene().name != MainMenuScene)
            {
                var gMan = CL_GameManager.gMan;
                // A missing game manager leaves the window open.
                if (gMan != null && !gMan.isPaused) _window.isOpen = false;
            }
        }

        public static void Close() { if (_window != null) _window.isOpen = false; }

        /// <summary>Open WKSR on its home page.</summary>
        public static void Open()
        {
            if (_window == null) return;
            _window.Home();
            _window.isOpen = true;
        }

        /// <summary>The pause menu's own buttons, as a child of GameManager.</summary>
        private const string PauseRoot = "GameManager";
        private const string PauseButtonsPath = "Canvas/Pause/Pause Menu/Pause Buttons/Pause Layout";
        private const string PauseButton = "Settings"; // the game's own button that WKSR's is copied from
        private const string PauseGap = "Gap.01";      // takes the buttons apart by the same distance

        /// <summary>
        /// Adds WKSR's button at the bottom of the pause menu, copied from SETTINGS.
        /// Nothing is added if the button is already there.
        /// </summary>
        private static void AddPauseButton()
        {
            var layout = PauseLayout();
            if (layout == null) return;

            var gap = layout.transform.Find(PauseGap);
            var settings = layout.transform.Find(PauseButton);
            // Scene loads run this each time. The name check keeps it from adding a second button.
            if (settings == null || layout.transform.Find("WKSR") != null) return;

            if (gap != null)
            {
                var copiedGap = UnityEngine.Object.Instantiate(gap.gameObject, layout.transform);
                copiedGap.name = "Gap.WKSR";
                // The gap is moved to the end first, so the button added next lands below it. This
                // spaces it like the game's own buttons.
                copiedGap.transform.SetSiblingIndex(layout.transform.childCount - 1);
            }

            var copy = UnityEngine.Object.Instantiate(settings.gameObject, layout.transform);
            copy.name = "WKSR";
            copy.transform.SetSiblingIndex(layout.transform.childCount - 1);

            var ui = copy.GetComponent<UI_MenuButton>();
            // This removes the game's own menu-button component from the copy, so the copy only
            // does what is wired below.
            if (ui != null) UnityEngine.Object.DestroyImmediate(ui);

            var text = copy.GetComponentInChildren<TextMeshProUGUI>();
            if (text != null) text.text = "WKSR";

            var button = copy.GetComponent<Button>();
            if (button == null) return;
            // This clears listeners that came with the copied button before adding WKSR's toggle.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() =>
            {
                // The same button both opens and closes the window.
                if (IsOpen) _window.isOpen = false;
                else Open();
                // This clears the selection so the button does not stay highlighted after the
                // click.
                if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
            });

            Plugin.Log.LogInfo("WKSR button added to the pause menu.");
        }

        /// <summary>The game's own "Pause Layout", or null if the pause menu is not there.</summary>
        private static Transform PauseLayout()
        {
            var root = GameObject.Find(PauseRoot);
            return root == null ? null : root.transform.Find(PauseButtonsPath);
        }

        /// <summary>
        /// Presses the pause menu's own WKSR button, which is the same <see cref="Open"/>
        /// path a player takes. False if the button is not there.
        /// </summary>
        internal static bool PressPauseButton()
        {
            var layout = PauseLayout();
            // Found by the name the button was given when it was added.
            var button = layout == null ? null : layout.Find("WKSR");
            var ui = button == null ? null : button.GetComponent<Button>();
            if (ui == null) return false;
            ui.onClick.Invoke();
            return true;
        }


        /// <summary>
        /// Adds a WKSR button first among the main menu's side buttons, by copying the
        /// game's Update Info button.
        /// </summary>
        private static void AddMainMenuButton()
        {
            var side = GameObject.Find(SideButtonPath);
            if (side == null)
            {
                Plugin.Log.LogWarning("The main menu's side buttons were not found ("
                    + SideButtonPath + "): no WKSR button.");
                return;
            }

            // The existing-button check looks among the side button's siblings, which is where the
            // copy is put.
            if (side.transform.parent.Find("WKSR") != null) return;

            var copy = UnityEngine.Object.Instantiate(side, side.transform.parent);
            copy.name = "WKSR";
            // Sibling index 0 puts the copy first among the side buttons.
            copy.transform.SetSiblingIndex(0);

            var ui = copy.GetComponent<UI_MenuButton>();
            if (ui != null) UnityEngine.Object.DestroyImmediate(ui);

            var text = copy.GetComponentInChildren<TextMeshProUGUI>();
            if (text != null) text.text = "WKSR";

            var button = copy.GetComponent<Button>();
            if (button == null) return;
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() =>
            {
                if (IsOpen) _window.isOpen = false;
                else Open();
                if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
            });

            Plugin.Log.LogInfo("WKSR button added to the main menu.");
        }
    }
}
