/*
 * Passes each button press accepted in the race world to the current race controller, and tells
 * whether a given button is the one that ends a segment. The prefix records whether the button
 * could be interacted with before Interact ran; the postfix forwards only those presses and logs
 * any failure instead of throwing into the game's button code.
 */
using System;
using HarmonyLib;
using WKRace.Protocol;

namespace WKRace.Mod;

internal static class SegmentEnd
{
    public static void Apply(Harmony harmony)
    {
        var target = AccessTools.Method(typeof(CL_Button), nameof(CL_Button.Interact), Type.EmptyTypes);
        if (target == null)
        {
            Plugin.Log.LogError("Patch target missing for segment runs. The game may have been updated.");
            return;
        }

        harmony.Patch(target,
            prefix: new HarmonyMethod(typeof(SegmentEnd), nameof(BeforePress)),
            postfix: new HarmonyMethod(typeof(SegmentEnd), nameof(AfterPress)));
    }

    private static void BeforePress(CL_Button __instance, out bool __state)
    {
        __state = false;
        try
        {
            // Evaluated in the prefix, so it reflects the button's state before the press. Any
            // exception leaves the state false and the press is not forwarded.
            __state = RaceRules.InRaceWorld && __instance != null && __instance.CanInteract();
        }
        catch (Exception)
        {
        }
    }

    private static void AfterPress(CL_Button __instance, bool __state)
    {
        if (!__state)
        {
            return;
        }

        try
        {
            if (RaceController.Current != null)
            {
                RaceController.Current.OnButtonPressed(__instance);
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Segment end check failed: " + ex);
        }
    }

    /// <summary>
    /// A button ends the segment when its level's name starts with the segment's EndLevel and one
    /// of the persistent targets of its activeEvent, or that target's GameObject, has a name
    /// starting with EndTarget. Both checks ignore case.
    /// </summary>
    public static bool Is(CL_Button button, SegmentInfo segment)
    {
        if (button == null || segment == null || button.activeEvent == null)
        {
            return false;
        }

        var level = button.GetComponentInParent<M_Level>();
        if (level == null || level.levelName == null ||
            !level.levelName.StartsWith(segment.EndLevel, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        for (var i = 0; i < button.activeEvent.GetPersistentEventCount(); i++)
        {
            var target = button.activeEvent.GetPersistentTarget(i);
            var component = target as UnityEngine.Component;
            // A persistent target can be a component or a GameObject, and both are reduced to a
            // GameObject before the name check.
            var obj = component != null ? component.gameObject : target as UnityEngine.GameObject;
            if (obj != null && obj.name.StartsWith(segment.EndTarget, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
