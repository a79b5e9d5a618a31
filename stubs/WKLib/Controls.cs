// Stand-in for Imui's controls, written for this project: each records what it shows as a screen-text line; buttons
// and checkboxes answer the clicks an example queued, and nothing is ever typed, dragged or picked.
using System;
using Imui.Core;
using UnityEngine;

namespace Imui.Controls
{
    /// <summary>
    /// Each control turns its call into a line through gui.Line, and buttons and checkboxes match
    /// their label text against gui.Clicked. Windows, lists and verticals push their width onto
    /// gui.Widths, and the matching End call pops it. GetLayoutWidth reads the top of that stack,
    /// or 0 when it is empty, so Begin and End calls must pair.
    /// </summary>
    [Flags]
    public enum ImWindowFlag
    {
        None = 0,
        NoScrollbar = 1
    }

    public static class ImWindow
    {
        /// <summary>Shows the title line; the window's content follows only while it is open.</summary>
        public static bool BeginWindow(this ImGui gui, string title, ref bool open, ImSize size, ImWindowFlag flags = ImWindowFlag.None)
        {
            if (!open) return false;
            gui.Line("[Window] " + title);
            gui.Widths.Push(size.Width);
            return true;
        }

        public static void EndWindow(this ImGui gui)
        {
            if (gui.Widths.Count > 0) gui.Widths.Pop();
        }
    }

    public static class ImText
    {
        public static void Text(this ImGui gui, ReadOnlySpan<char> text, bool wrap = false) { gui.Line(text.ToString()); }
        public static void Text(this ImGui gui, ReadOnlySpan<char> text, Color32 color, bool wrap = false) { gui.Line(text.ToString()); }
        public static void Text(this ImGui gui, ReadOnlySpan<char> text, Color32 color, ImRect rect) { gui.Line(text.ToString()); }
        public static void Text(this ImGui gui, ReadOnlySpan<char> text, ImRect rect) { gui.Line(text.ToString()); }
    }

    public static class ImButton
    {
        public static bool Button(this ImGui gui, ReadOnlySpan<char> label, ImSize size = default)
        {
            string text = label.ToString();
            gui.Line((gui.IsReadOnly ? "[Button, read-only] " : "[Button] ") + text);
            return gui.Clicked(text);
        }
    }

    public static class ImCheckbox
    {
        /// <summary>A click toggles the value and answers true.</summary>
        public static bool Checkbox(this ImGui gui, ref bool value, ReadOnlySpan<char> label)
        {
            string text = label.ToString();
            bool clicked = gui.Clicked(text);
            if (clicked) value = !value;
            gui.Line("[Checkbox " + (value ? "x" : " ") + (gui.IsReadOnly ? ", read-only] " : "] ") + text);
            return clicked;
        }
    }

    public static class ImTextEdit
    {
        public static bool TextEdit(this ImGui gui, ref string text, ImSize size, bool multiline, int maxLength)
        {
            gui.Line("[TextEdit] " + text);
            return false;
        }
    }

    public static class ImSlider
    {
        public static bool Slider(this ImGui gui, ref float value, float min, float max, ImSize size, float step)
        {
            gui.Line("[Slider] " + value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return false;
        }
    }

    public static class ImDropdown
    {
        public static bool Dropdown(this ImGui gui, ref int selected, ReadOnlySpan<string> options, ImSize size)
        {
            gui.Line("[Dropdown] " + (selected >= 0 && selected < options.Length ? options[selected] : ""));
            return false;
        }
    }

    public static class ImSeparator
    {
        /// <summary>
        /// Records no line and draws nothing, unlike Imui, whose separator draws a line.
        /// </summary>
        public static void Separator(this ImGui gui) { }
    }

    public static class ImList
    {
        public static void BeginList(this ImGui gui, ImSize size) { gui.Widths.Push(size.Width); }

        public static void EndList(this ImGui gui) { if (gui.Widths.Count > 0) gui.Widths.Pop(); }
    }

    /// <summary>Layout is not done: only widths are tracked, so widths computed from them stay plausible.</summary>
    public static class ImLayoutUtility
    {
        private const float RowHeight = 30f;

        public static ImRect AddLayoutRect(this ImGui gui, float width, float height) { return new ImRect(0, 0, width, height); }
        public static void AddSpacing(this ImGui gui, float space) { }
        public static void BeginHorizontal(this ImGui gui) { gui.BeginRow(); }
        public static void EndHorizontal(this ImGui gui) { gui.EndRow(); }
        public static void BeginVertical(this ImGui gui, float width) { gui.Widths.Push(width); }
        public static void EndVertical(this ImGui gui) { if (gui.Widths.Count > 0) gui.Widths.Pop(); }
        public static void BeginIndent(this ImGui gui) { }
        public static void EndIndent(this ImGui gui) { }
        public static float GetLayoutWidth(this ImGui gui) { return gui.Widths.Count > 0 ? gui.Widths.Peek() : 0f; }
        public static float GetRowHeight(this ImGui gui) { return RowHeight; }
    }
}
