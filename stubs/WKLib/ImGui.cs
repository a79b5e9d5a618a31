// Stand-in for Imui, written for this project: the GUI context, sizes and the clicks an example asks for, and the
// "renderer" that shows each frame's drawn labels as screen text. Nothing is laid out or drawn.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Imui.Core
{
    /// <summary>The GUI of one frame: records the line each control draws; controls hold no state between frames.</summary>
    public sealed class ImGui
    {
        private readonly List<string> _lines = new List<string>();
        private readonly List<string> _row = new List<string>();
        private readonly Stack<bool> _readOnly = new Stack<bool>();
        internal readonly Stack<float> Widths = new Stack<float>();
        private int _horizontal;

        /// <summary>No control ever takes the keyboard or the mouse here.</summary>
        public uint GetActiveControl() { return 0; }

        public void ResetActiveControl() { }

        /// <summary>Read-only nests: once a level is read-only, everything inside it is too.</summary>
        public void BeginReadOnly(bool isReadOnly) { _readOnly.Push(isReadOnly || IsReadOnly); }

        public void EndReadOnly() { if (_readOnly.Count > 0) _readOnly.Pop(); }

        internal bool IsReadOnly { get { return _readOnly.Count > 0 && _readOnly.Peek(); } }

        internal void BeginFrame()
        {
            _lines.Clear();
            _row.Clear();
            _readOnly.Clear();
            Widths.Clear();
            _horizontal = 0;
        }

        internal string[] EndFrame()
        {
            if (_row.Count > 0) _lines.Add(string.Join(" | ", _row));
            return _lines.ToArray();
        }

        /// <summary>Records a line; controls inside a horizontal group share one line.</summary>
        internal void Line(string text)
        {
            if (_horizontal > 0) _row.Add(text);
            else _lines.Add(text);
        }

        internal void BeginRow() { _horizontal++; }

        internal void EndRow()
        {
            if (_horizontal == 0 || --_horizontal > 0) return;
            if (_row.Count > 0) _lines.Add(string.Join(" | ", _row));
            _row.Clear();
        }

        /// <summary>A button or checkbox drawn with this label: clicked when the example asked (never when read-only).</summary>
        internal bool Clicked(string label)
        {
            return ImuiClicks.Take(label) && !IsReadOnly;
        }
    }

    public struct ImSize
    {
        public float Width;
        public float Height;

        public ImSize(float width, float height)
        {
            Width = width;
            Height = height;
        }
    }

    public struct ImRect
    {
        public float X;
        public float Y;
        public float W;
        public float H;

        public ImRect(float x, float y, float w, float h)
        {
            X = x;
            Y = y;
            W = w;
            H = h;
        }
    }

    /// <summary>
    /// The player's clicks, for an example: the next frame that draws a button or checkbox with exactly this label
    /// clicks it (a read-only one swallows the click), and the label's queued clicks are then cleared.
    /// </summary>
    public static class ImuiClicks
    {
        private static readonly List<string> Pending = new List<string>();

        public static void Click(string label)
        {
            lock (Pending) Pending.Add(label);
        }

        internal static bool Take(string label)
        {
            lock (Pending) return Pending.RemoveAll(l => l == label) > 0;
        }
    }
}

namespace Imui.Rendering
{
    /// <summary>What the last finished frame showed, listed on the engine's screen text.</summary>
    public static class ImTextRenderer
    {
        private static string[] _shown = new string[0];

        static ImTextRenderer()
        {
            EngineLoop.ScreenTextSources.Add(() => _shown);
        }

        public static IEnumerable<string> Shown { get { return _shown; } }

        internal static void Present(string[] lines) { _shown = lines; }
    }
}

namespace Imui.IO.UGUI
{
    /// <summary>Imui's UI event receiver. Scrolling moves nothing here since nothing is laid out; the delta is kept.</summary>
    public class ImuiUnityGUIBackend : MonoBehaviour
    {
        private Vector2 _scroll;

        public void OnScroll(PointerEventData eventData)
        {
            _scroll += eventData.scrollDelta;
        }
    }
}
