/*
 * Hooks game interactions with Harmony so that, while the current race controller reports run
 * events, the local player's item uses, button presses, finished hold buttons, trigger and event
 * zone entries and branch generations are sent as run events. Prefix and postfix pairs compare the
 * state before and after the game method, so only a real change is reported. Reports are dropped
 * when the same kind, name and rounded shared position repeats within a second. Replay applies an
 * opponent's event to the matching local object, found by name within 1.5 shared-space metres.
 * Private game fields are read through field refs that are null when the field is missing, and
 * each use checks for that.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using WKRace.Protocol;

namespace WKRace.Mod;

internal static class RunEvents
{
    /// <summary>
    /// Prefix and postfix are passed by name and must match the private methods below. Patch logs a
    /// missing target and skips it, so the other hooks are still installed.
    /// </summary>
    public static void Apply(Harmony harmony)
    {
        Patch(harmony, AccessTools.Method(typeof(HandItem), "TryUse"), "ItemPrefix", null);
        Patch(harmony, AccessTools.Method(typeof(CL_Button), "Interact", Type.EmptyTypes), "ButtonPrefix", "ButtonPostfix");
        Patch(harmony, AccessTools.Method(typeof(CL_HoldButton), "Update"), "HoldPrefix", "HoldPostfix");
        Patch(harmony, AccessTools.Method(typeof(UT_TriggerZone), "OnTriggerEnter"), "ZonePrefix", null);
        Patch(harmony, AccessTools.Method(typeof(UT_EventZone), "OnTriggerEnter"), "EventZonePrefix", null);
        Patch(harmony, AccessTools.Method(typeof(UT_BranchGenerator), "Generate"), "BranchPrefix", null);
    }

    private static bool Reporting => RaceController.Current != null && RaceController.Current.ReportsRunEvents;

    /// <summary>
    /// Null when the field cannot be found; callers then skip the check that uses it.
    /// </summary>
    private static readonly AccessTools.FieldRef<CL_Button, int> ButtonPresses =
        Ref<CL_Button, int>("presses");

    private static readonly AccessTools.FieldRef<HandItem, bool> ItemInteracting =
        Ref<HandItem, bool>("isCurrentlyInteracting");

    private static readonly AccessTools.FieldRef<UT_TriggerZone, bool> ZoneHasRun =
        Ref<UT_TriggerZone, bool>("hasRun");

    private static readonly AccessTools.FieldRef<UT_EventZone, bool> EventZoneHasRun =
        Ref<UT_EventZone, bool>("hasRun");

    /// <summary>
    /// Skipped while the item's isCurrentlyInteracting flag is set, so a use already in progress is
    /// not reported again.
    /// </summary>
    private static void ItemPrefix(HandItem __instance)
    {
        if (!Reporting || __instance == null || __instance.item == null)
        {
            return;
        }

        if (ItemInteracting != null && ItemInteracting(__instance))
        {
            return;
        }

        Report(RunEventKind.ItemUsed, ItemLabel(__instance.item), Vector3.zero);
    }

    /// <summary>
    /// Captures the press count before Interact runs, whether or not reporting is on.
    /// </summary>
    private static void ButtonPrefix(CL_Button __instance, out int __state)
    {
        __state = __instance != null && ButtonPresses != null ? ButtonPresses(__instance) : 0;
    }

    private static void ButtonPostfix(CL_Button __instance, int __state)
    {
        // Reports only when the press count rose, so a press that Interact did not accept sends
        // nothing.
        if (!Reporting || __instance == null || ButtonPresses == null || ButtonPresses(__instance) <= __state)
        {
            return;
        }

        Report(RunEventKind.Button, __instance.name, __instance.transform.position);
    }

    /// <summary>
    /// Records whether the hold had already finished before this Update.
    /// </summary>
    private static void HoldPrefix(CL_HoldButton __instance, out bool __state)
    {
        __state = __instance != null && __instance.hasFinished;
    }

    private static void HoldPostfix(CL_HoldButton __instance, bool __state)
    {
        // Reports only the change from unfinished to finished that happened during this Update.
        if (__state || __instance == null || !__instance.hasFinished || !Reporting)
        {
            return;
        }

        Report(RunEventKind.HoldFinished, __instance.name, __instance.transform.position);
    }

    /// <summary>
    /// Applies the same conditions as the zone itself: the local player's collider, runOnce zones
    /// that already ran are skipped, and the collider must carry one of the zone's tags. hasRun is
    /// read before the original method runs.
    /// </summary>
    private static void ZonePrefix(UT_TriggerZone __instance, Collider other)
    {
        if (!Reporting || __instance == null || other == null || !IsLocalPlayer(other))
        {
            return;
        }

        if (__instance.runOnce && ZoneHasRun != null && ZoneHasRun(__instance))
        {
            return;
        }

        var tagger = other.GetComponent<ObjectTagger>();
        if (tagger == null || !tagger.HasTagInList(__instance.entityTags))
        {
            return;
        }

        Report(RunEventKind.TriggerZone, __instance.name, __instance.transform.position);
    }

    private static void EventZonePrefix(UT_EventZone __instance, Collider other)
    {
        // Event zones must be active, must not have run yet, and must list the collider's tag.
        if (!Reporting || __instance == null || other == null || !__instance.active || !IsLocalPlayer(other))
        {
            return;
        }

        if (EventZoneHasRun != null && EventZoneHasRun(__instance))
        {
            return;
        }

        if (Array.IndexOf(__instance.triggerTags, other.tag) < 0)
        {
            return;
        }

        Report(RunEventKind.EventZone, __instance.name, __instance.transform.position);
    }

    private static void BranchPrefix(UT_BranchGenerator __instance)
    {
        if (!Reporting || __instance == null)
        {
            return;
        }

        Report(RunEventKind.Branch, __instance.name, __instance.transform.position);
    }

    /// <summary>
    /// The collider belongs to the local player when the ENT_Player on it or on a parent is the
    /// static player object.
    /// </summary>
    private static bool IsLocalPlayer(Collider other)
    {
        var local = ENT_Player.playerObject;
        return local != null && other.GetComponentInParent<ENT_Player>() == local;
    }

    /// <summary>
    /// Last send time per dedup key, in unscaled seconds.
    /// </summary>
    private static readonly Dictionary<string, float> LastSent = new();
    private const float SameObjectMeters = 1.5f;
    private const float RepeatSeconds = 1f;

    private static void Report(byte kind, string name, Vector3 position)
    {
            try
        {
            var shared = GameBridge.ToShared(position);
            // For example, kind 2, name "Door" at shared (10.4, -3.6, 0.2) gives "2|Door|10,-4,0",
            // so small movements share a key.
            var key = kind + "|" + name + "|" + Mathf.RoundToInt(shared.x) + "," +
                      Mathf.RoundToInt(shared.y) + "," + Mathf.RoundToInt(shared.z);
            if (LastSent.TryGetValue(key, out var last) && Time.unscaledTime - last < RepeatSeconds)
            {
                return;
            }

            LastSent[key] = Time.unscaledTime;
            // The whole map is dropped once it passes 500 keys, which can let one repeat within
            // the second through.
            if (LastSent.Count > 500)
            {
                LastSent.Clear();
            }

            RaceController.Current.SendRunEvent(new RunEvent
            {
                Kind = kind,
                Name = name ?? "",
                X = shared.x,
                Y = shared.y,
                Z = shared.z
            });
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Could not report a world event: " + ex.Message);
        }
    }

    /// <summary>
    /// Uses itemName, or prefabName when that is empty, removes a leading "Item_" and turns
    /// underscores into spaces, so "Item_Rope_Coil" becomes "Rope Coil". item must not be null.
    /// </summary>
    public static string ItemLabel(Item item)
    {
        var raw = string.IsNullOrEmpty(item.itemName) ? (item.prefabName ?? "") : item.itemName;
        if (raw.StartsWith("Item_", StringComparison.Ordinal))
        {
            raw = raw.Substring(5);
        }

        return raw.Replace('_', ' ');
    }

    /// <summary>
    /// Returns false only when no matching object exists locally. Otherwise it returns true,
    /// including for unknown kinds and for events that had already happened here. local can be null
    /// and is then passed to the zone events as null.
    /// </summary>
    public static bool Replay(OpponentEvent e)
    {
        var shared = new Vector3(e.X, e.Y, e.Z);
        var local = ENT_Player.playerObject != null ? ENT_Player.playerObject.transform : null;

        switch (e.Kind)
        {
            case RunEventKind.Button:
            {
                var button = Find<CL_Button>(e.Name, shared);
                if (button == null)
                {
                    return false;
                }

                button.Interact();
                return true;
            }
            case RunEventKind.HoldFinished:
            {
                var hold = Find<CL_HoldButton>(e.Name, shared);
                if (hold == null)
                {
                    return false;
                }

                // Finish and stop events fire only on the first replay, so a repeat does nothing.
                if (!hold.hasFinished)
                {
                    hold.hasFinished = true;
                    hold.finishEvent?.Invoke();
                    hold.stopEvent?.Invoke();
                }

                return true;
            }
            case RunEventKind.TriggerZone:
            {
                var zone = Find<UT_TriggerZone>(e.Name, shared);
                if (zone == null)
                {
                    return false;
                }

                // Follows the same runOnce rule as a local entry, and marks hasRun first so that a
                // later entry by the local player does not fire the zone again.
                if (!zone.runOnce || ZoneHasRun == null || !ZoneHasRun(zone))
                {
                    if (ZoneHasRun != null)
                    {
                        ZoneHasRun(zone) = true;
                    }

                    zone.onEnter?.Invoke(local);
                }

                return true;
            }
            case RunEventKind.EventZone:
            {
                var zone = Find<UT_EventZone>(e.Name, shared);
                if (zone == null)
                {
                    return false;
                }

                // hasRun is set as a local entry sets it, so the zone does not fire again.
                if (zone.active && (EventZoneHasRun == null || !EventZoneHasRun(zone)))
                {
                    if (EventZoneHasRun != null)
                    {
                        EventZoneHasRun(zone) = true;
                    }

                    zone.enterEvent?.Invoke(local);
                }

                return true;
            }
            case RunEventKind.Branch:
            {
                var branch = Find<UT_BranchGenerator>(e.Name, shared);
                if (branch == null)
                {
                    return false;
                }

                // Generate runs on each replay, with no already-ran check.
                branch.Generate();
                return true;
            }
            default:
                return true;
        }
    }
    /// <summary>
    /// Picks the nearest object with exactly this name within SameObjectMeters in shared space.
    /// Because the comparison is &lt;=, a tie goes to the candidate found later. Every object of
    /// the type is scanned on each call.
    /// </summary>
    private static T Find<T>(string name, Vector3 shared) where T : Component
    {
        T best = null;
        var bestDistance = SameObjectMeters;
        foreach (var candidate in UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None))
        {
            if (candidate == null || candidate.name != name)
            {
                continue;
            }

            var distance = Vector3.Distance(GameBridge.ToShared(candidate.transform.position), shared);
            if (distance <= bestDistance)
            {
                best = candidate;
                bestDistance = distance;
            }
        }

        return best;
    }

    /// <summary>
    /// A null target is logged and skipped, and exceptions from Harmony are caught and logged, so
    /// one failed hook does not stop Apply.
    /// </summary>
    private static void Patch(Harmony harmony, System.Reflection.MethodBase target, string prefix, string postfix)
    {
        if (target == null)
        {
            Plugin.Log.LogWarning("World events: a hook is missing (" + (prefix ?? postfix) +
                                  "); spectators see less of that.");
            return;
        }

        try
        {
            harmony.Patch(target,
                prefix == null ? null : new HarmonyMethod(typeof(RunEvents), prefix),
                postfix == null ? null : new HarmonyMethod(typeof(RunEvents), postfix));
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("World events: could not hook " + target.Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Returns null instead of throwing when the field cannot be bound.
    /// </summary>
    private static AccessTools.FieldRef<TObject, TField> Ref<TObject, TField>(string field)
        where TObject : class
    {
        try
        {
            return AccessTools.FieldRefAccess<TObject, TField>(field);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
