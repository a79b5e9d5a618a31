using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WKRace.Mod
{
    //Modal input: while the chat box is active, game input must go nowhere.
    //The InputManager's button values are frozen at their pre-typing values
    //(every in-game action polls via InputManager) and its vectors zeroed;
    //CommandConsole bails at the top of its LateUpdate (a typed "/" must not
    //toggle the console).
    internal static class ChatInputBlock
    {
        private static AccessTools.FieldRef<InputManager, List<InputManager.ButtonInput>> _buttons;
        private static AccessTools.FieldRef<InputManager, List<InputManager.VectorInput>> _vectors;
        private static bool _typing;

        public static bool Active
        {
            // Example: End on frame 100 keeps Active true through frame 101.
            get { return _typing || Time.frameCount <= _endFrame + 1; } //+1 freezes UpdateInputs' stale-edge pass too
        }

        //InputManager.UpdateInputs and CommandConsole.LateUpdate are shipped in
        //Assembly-CSharp, so the patch targets exist.
        public static void Apply(Harmony harmony)
        {
            _buttons = AccessTools.FieldRefAccess<InputManager, List<InputManager.ButtonInput>>("buttonInputs");
            _vectors = AccessTools.FieldRefAccess<InputManager, List<InputManager.VectorInput>>("vectorInputs");
            PatchOne(harmony, AccessTools.Method(typeof(InputManager), "UpdateInputs"),
                null, nameof(AfterUpdateInputs));
            PatchOne(harmony, AccessTools.Method(typeof(CommandConsole), "LateUpdate"),
                nameof(BeforeConsoleUpdate), null);
        }

        //A missing target is logged; a patch that fails to apply is logged too.
        private static void PatchOne(Harmony harmony, System.Reflection.MethodBase target,
                                     string prefix, string postfix)
        {
            if (target == null)
            {
                Plugin.Log.LogError("Chat input block: patch target missing for " +
                                    (prefix ?? postfix) + ". The game may have been updated.");
                return;
            }
            try
            {
                harmony.Patch(target,
                    prefix: prefix == null ? null : new HarmonyMethod(typeof(ChatInputBlock), prefix),
                    postfix: postfix == null ? null : new HarmonyMethod(typeof(ChatInputBlock), postfix));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Chat input block: could not patch " +
                                    target.Name + ": " + e.Message);
            }
        }

        //Freezes the buttons at their current pressed values.
        public static void Begin()
        {
            _typing = true;
            Held.Clear();
            var input = InputManager.instance;
            // Without an InputManager or field access, the snapshot stays empty and every button
            // reads released while typing.
            var buttonList = input != null && _buttons != null ? _buttons(input) : null;
            if (buttonList != null)
            {
                foreach (var button in buttonList)
                {
                    if (button != null)
                    {
                        Held[button] = button.Pressed;
                    }
                }
            }
        }

        //InputManager sees one more completely frozen frame; CommandConsole
        //resumes on the frame after.
        public static void End()
        {
            _typing = false;
            _endFrame = Time.frameCount;
        }

        private static void AfterUpdateInputs(InputManager __instance)
        {
            if (!Active)
            {
                return;
            }
            try
            {
                var buttons = _buttons(__instance);
                if (buttons != null)
                {
                    foreach (var button in buttons)
                    {
                        if (button == null)
                        {
                            continue;
                        }
                        bool pressed;
                        // Buttons held at opening stay held, all others read released, and Down/Up
                        // edges are always cleared, so no action starts or ends while typing.
                        button.Pressed = Held.TryGetValue(button, out pressed) && pressed;
                        button.Down = false;
                        button.Up = false;
                    }
                }
                var vectors = _vectors(__instance);
                if (vectors != null)
                {
                    foreach (var vector in vectors)
                    {
                        if (vector == null)
                        {
                            continue;
                        }
                        // Vectors have no snapshot; they read as idle for the whole block.
                        vector.vector = Vector2.zero;
                        vector.axis = 0f;
                        vector.Pressed = false;
                        vector.Down = false;
                        vector.Up = false;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Chat input block failed: " + e.Message);
                // Releasing the typing state keeps a persistent failure from freezing input for
                // good; the block ends after the end window.
                _typing = false; //release the typing state
            }
        }

        private static bool BeforeConsoleUpdate()
        {
            // Returning false skips the console's LateUpdate for as long as the block is active.
            return !Active;
        }

        /// <summary>
        /// Far enough below zero that Active is false from the first frame.
        /// </summary>
        private static int _endFrame = -10;
        private static readonly Dictionary<InputManager.ButtonInput, bool> Held =
            new Dictionary<InputManager.ButtonInput, bool>();
    }
}
