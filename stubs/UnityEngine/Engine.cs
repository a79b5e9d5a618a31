// Stand-in for Unity's engine loop and runtime services (Time, Input, KeyCode, Debug, Application, Screen,
// GUIUtility, ScreenCapture), written for this project. Nothing runs by itself: whoever plays the game's part calls
// EngineLoop.RunFrame once per frame, which feeds Time and Input and sends the MonoBehaviour messages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// The frame driver (stand-in only). <see cref="RunFrame"/> advances Time, sets this frame's Input, sends
    /// Awake/OnEnable still owed, Start (before a behaviour's first Update), Update and LateUpdate to every active
    /// enabled MonoBehaviour, then runs the Destroy calls made during the frame.
    /// </summary>
    public static class EngineLoop
    {
        /// <summary>Sources of the lines other stand-ins (Imui/WKLib) drew in the last frame; see <see cref="ScreenText"/>.</summary>
        public static readonly List<Func<IEnumerable<string>>> ScreenTextSources = new List<Func<IEnumerable<string>>>();

        private static Vector3 _nextMouse;
        private static Vector2 _nextScroll;
        private static int[] _nextButtons = new int[0];

        /// <summary>
        /// The mouse for the next frame: where it is (pixels, origin bottom left; it stays there), how far the
        /// wheel turns in that frame, and which buttons (0 left, 1 right, 2 middle) go down in that frame.
        /// </summary>
        public static void SetMouse(Vector3 position, Vector2 scroll = default, params int[] buttonsDown)
        {
            _nextMouse = position;
            _nextScroll = scroll;
            _nextButtons = buttonsDown ?? new int[0];
        }

        /// <summary>Runs one frame of deltaSeconds; keysPressed go down in it and typed is its inputString.</summary>
        public static void RunFrame(float deltaSeconds, IEnumerable<KeyCode> keysPressed = null, string typed = null)
        {
            Time.Advance(deltaSeconds);
            Input.BeginFrame(keysPressed, typed, _nextMouse, _nextScroll, _nextButtons);
            _nextScroll = Vector2.zero;
            _nextButtons = new int[0];

            var behaviours = Object.AllLive<MonoBehaviour>().ToArray();
            foreach (var b in behaviours)
            {
                if (!b.destroyed && b.gameObject.activeInHierarchy) b.Activate();
            }
            foreach (var b in behaviours)
            {
                if (b.started || !Running(b)) continue;
                b.started = true;
                b.Send("Start");
            }
            foreach (var b in behaviours)
            {
                if (b.started && Running(b)) b.Send("Update");
            }
            foreach (var b in behaviours)
            {
                if (b.started && Running(b)) b.Send("LateUpdate");
            }
            Object.FlushDestroyed();
        }

        private static bool Running(MonoBehaviour b) { return !b.destroyed && b.enabled && b.gameObject.activeInHierarchy; }

        /// <summary>What the last frame shows: the text of each active TextMeshProUGUI, then each source's lines.</summary>
        public static string ScreenText()
        {
            var lines = new List<string>();
            foreach (var t in Object.AllLive<TMPro.TextMeshProUGUI>())
            {
                if (t.isActiveAndEnabled && !string.IsNullOrEmpty(t.text)) lines.Add(t.text);
            }
            foreach (var source in ScreenTextSources.ToArray())
            {
                var drawn = source();
                if (drawn != null) lines.AddRange(drawn);
            }
            return string.Join(Environment.NewLine, lines);
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get { return unscaledTime; } }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float seconds)
        {
            frameCount++;
            unscaledDeltaTime = seconds;
            unscaledTime += seconds;
            deltaTime = seconds * timeScale;
            time += deltaTime;
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly HashSet<int> Buttons = new HashSet<int>();

        public static string inputString { get; private set; } = "";
        public static Vector3 mousePosition { get; private set; }
        public static Vector2 mouseScrollDelta { get; private set; }

        /// <summary>A key pressed in a frame is down (and held) for that frame.</summary>
        internal static void BeginFrame(IEnumerable<KeyCode> keys, string typed, Vector3 mouse, Vector2 scroll, int[] buttons)
        {
            Down.Clear();
            if (keys != null) Down.UnionWith(keys);
            inputString = typed ?? "";
            mousePosition = mouse;
            mouseScrollDelta = scroll;
            Buttons.Clear();
            Buttons.UnionWith(buttons);
        }

        public static bool GetKeyDown(KeyCode key) { return Down.Contains(key); }
        public static bool GetKey(KeyCode key) { return Down.Contains(key); }
        public static bool GetMouseButtonDown(int button) { return Buttons.Contains(button); }
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Minus = 45,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Equals = 61,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    /// <summary>Writes log lines to the console.</summary>
    public static class Debug
    {
        public static void Log(object message) { Write(LogType.Log, message); }
        public static void Log(object message, Object context) { Write(LogType.Log, message); }
        public static void LogWarning(object message) { Write(LogType.Warning, message); }
        public static void LogWarning(object message, Object context) { Write(LogType.Warning, message); }
        public static void LogError(object message) { Write(LogType.Error, message); }
        public static void LogError(object message, Object context) { Write(LogType.Error, message); }
        public static void LogException(Exception exception) { Write(LogType.Exception, exception); }
        public static void LogException(Exception exception, Object context) { Write(LogType.Exception, exception); }

        private static void Write(LogType type, object message)
        {
            var text = message == null ? "Null" : message.ToString();
            if (type == LogType.Log) Console.WriteLine(text);
            else Console.WriteLine(type + ": " + text);
        }
    }

    public static class Application
    {
        /// <summary>The game's data folder (stand-in: settable; default the current directory + "/Game_Data").</summary>
        public static string dataPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "Game_Data").Replace('\\', '/');
        /// <summary>The game's version string (stand-in: settable).</summary>
        public static string version { get; set; } = "1.0";
        /// <summary>The URLs asked to open, in order (stand-in only; nothing is opened).</summary>
        public static readonly List<string> OpenedUrls = new List<string>();

        public static void OpenURL(string url)
        {
            OpenedUrls.Add(url);
            Debug.Log("Application.OpenURL: " + url);
        }
    }

    public static class Screen
    {
        /// <summary>Pixels (stand-in: settable, 1920 x 1080 by default).</summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class GUIUtility
    {
        /// <summary>The clipboard's text.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class ScreenCapture
    {
        /// <summary>Writes, in place of a picture, the text the frame shows (EngineLoop.ScreenText) to the file.</summary>
        public static void CaptureScreenshot(string filename)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(filename));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(filename, EngineLoop.ScreenText());
        }
    }
}
