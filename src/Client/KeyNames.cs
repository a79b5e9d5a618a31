using System;
using System.Text;
using UnityEngine;

namespace WKRace.Client
{
    /// <summary>
    /// Labels for the game's hotkeys, which are stored as Unity KeyCode numbers: "F8", "1",
    /// "NUM 5", "LEFT SHIFT", "MOUSE 4".
    /// </summary>
    static class KeyNames
    {
        public static string Name(int code)
        {
            // Codes of zero or below are not real keys, and a number KeyCode does not define is
            // shown as such.
            if (code <= 0) return "NONE";
            if (!Enum.IsDefined(typeof(KeyCode), code)) return "KEY " + code;
            string name = ((KeyCode)code).ToString();
            // Alpha1 is the 1 above the letters; Keypad1 is the 1 on the number pad.
            if (name.StartsWith("Alpha", StringComparison.Ordinal)) return name.Substring(5);
            if (name.StartsWith("Keypad", StringComparison.Ordinal)) return "NUM " + Words(name.Substring(6));
            // Unity counts the mouse buttons from Mouse0, the left one.
            int button;
            if (name.StartsWith("Mouse", StringComparison.Ordinal) && int.TryParse(name.Substring(5), out button))
                return button == 0 ? "LEFT MOUSE" : button == 1 ? "RIGHT MOUSE" : button == 2 ? "MIDDLE MOUSE" : "MOUSE " + (button + 1);
            if (name.EndsWith("Arrow", StringComparison.Ordinal)) name = name.Substring(0, name.Length - 5);
            return Words(name);
        }

        // "LeftShift" -> "LEFT SHIFT", "PageUp" -> "PAGE UP", "F8" -> "F8"
        static string Words(string name)
        {
            var text = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                if (i > 0 && char.IsUpper(name[i]) && char.IsLower(name[i - 1])) text.Append(' ');
                text.Append(char.ToUpperInvariant(name[i]));
            }
            return text.ToString();
        }
    }
}
