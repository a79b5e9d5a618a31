// Stand-in for WKLib, written for this project: mods register windows through WKLibAPI, and a hidden object kept across
// scenes draws every open window each frame with one Imui GUI, whose labels become the screen text.
using System.Collections.Generic;
using Imui.Core;
using Imui.IO.UGUI;
using Imui.Rendering;
using UnityEngine;
using WKLib.API.UI;

namespace WKLib.API
{
    /// <summary>One mod's handle on WKLib.</summary>
    public sealed class WKLibAPI
    {
        internal static readonly List<WKLibWindow> Windows = new List<WKLibWindow>();
        private static WKLibHost _host;

        /// <summary>The first call makes the hidden object that draws the windows.</summary>
        public static WKLibAPI Create(string modName, string modGuid)
        {
            if (_host == null)
            {
                var go = new GameObject("WKLib") { hideFlags = HideFlags.HideAndDontSave };
                Object.DontDestroyOnLoad(go);
                go.AddComponent<ImuiUnityGUIBackend>();
                _host = go.AddComponent<WKLibHost>();
            }
            return new WKLibAPI();
        }

        public void AddWindow(WKLibWindow window)
        {
            lock (Windows) Windows.Add(window);
        }
    }

    /// <summary>Each Update: input, then drawing, for every open window; the frame's lines are then shown.</summary>
    internal sealed class WKLibHost : MonoBehaviour
    {
        private readonly ImGui _gui = new ImGui();

        private void Update()
        {
            WKLibWindow[] windows;
            lock (WKLibAPI.Windows) windows = WKLibAPI.Windows.ToArray();
            _gui.BeginFrame();
            foreach (var window in windows)
            {
                if (!window.isOpen) continue;
                window.HandleInput(_gui);
                window.Draw(_gui, false);
            }
            ImTextRenderer.Present(_gui.EndFrame());
        }
    }
}

namespace WKLib.API.UI
{
    /// <summary>A mod window; isRootPanelOpen tells whether WKLib's own mod list is open (never, here).</summary>
    public abstract class WKLibWindow
    {
        public bool isOpen;

        public virtual void HandleInput(ImGui gui) { }

        public virtual void Draw(ImGui gui, bool isRootPanelOpen) { }
    }

    public static class UIUtility
    {
        /// <summary>Shows the key; rebinding needs a key press while it listens, which no click starts here.</summary>
        public static bool Keybind(ImGui gui, string label, ref KeyCode key)
        {
            gui.Line("[Keybind] " + label + ": " + key);
            return false;
        }
    }
}
