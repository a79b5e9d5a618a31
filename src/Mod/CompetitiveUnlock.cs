/*
 * Makes the game report the competitive mode's progression unlock as met, through a postfix on
 * ProgressionUnlock.CheckUnlock. The postfix looks only at unlocks that failed their own check and
 * asks IsCompetitive whether the instance belongs to a GamemodeSetting with the id competitive; if
 * so, it marks the unlock as met. The matching unlock IDs come from a search over all loaded
 * GamemodeSetting objects, which stops repeating once it finds any.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;

namespace WKRace.Mod
{
    //Competitive mode is normally hidden until its in-game unlock progress is
    //completed. WKSR owns the mode, so with the mod loaded it appears in the
    //menu from launch (progression saves untouched).
    internal static class CompetitiveUnlock
    {
        private const string SettingId = "competitive";
        /// <summary>
        /// Instance IDs of the competitive settings' unlock objects; once this set is non-empty, no
        /// further search runs.
        /// </summary>
        private static readonly HashSet<int> Unlocks = new HashSet<int>();
        /// <summary>
        /// Unscaled time before which no new search may run, so until the setting is loaded,
        /// FindObjectsOfTypeAll runs at most once every 2 s.
        /// </summary>
        private static float _nextSearch;

        public static void Apply(Harmony harmony)
        {
            var target = AccessTools.Method(typeof(ProgressionUnlock), "CheckUnlock");
            if (target == null)
            {
                Plugin.Log.LogError("Patch target missing for the competitive unlock. The game may have been updated.");
                return;
            }
            harmony.Patch(target,
                postfix: new HarmonyMethod(typeof(CompetitiveUnlock), nameof(AfterCheckUnlock)));
        }

        private static void AfterCheckUnlock(ProgressionUnlock __instance, ref bool __result)
        {
            // Results that are already true are left alone, so the lookup runs only for locked
            // unlocks.
            if (__result || __instance == null)
            {
                return;
            }
            // Any failure leaves the original locked result in place.
            try
            {
                if (!IsCompetitive(__instance))
                {
                    return;
                }
                // Sets the stored state as well as the returned value.
                __instance.state = true;
                __result = true;
            }
            catch (System.Exception)
            {
            }
        }

        //Only the unlocks of the competitive GamemodeSetting open; other modes'
        //locks stay as they are.
        private static bool IsCompetitive(ProgressionUnlock unlock)
        {
            if (Unlocks.Count == 0 && UnityEngine.Time.unscaledTime >= _nextSearch)
            {
                _nextSearch = UnityEngine.Time.unscaledTime + 2f;
                foreach (var setting in UnityEngine.Resources.FindObjectsOfTypeAll<GamemodeSetting>())
                {
                    if (setting != null && setting.unlock != null &&
                        string.Equals(setting.id, SettingId, System.StringComparison.OrdinalIgnoreCase))
                    {
                        Unlocks.Add(setting.unlock.GetInstanceID());
                    }
                }
                if (Unlocks.Count > 0)
                {
                    Plugin.Log.LogInfo("Competitive mode is unlocked while the mod is loaded.");
                }
            }
            return Unlocks.Contains(unlock.GetInstanceID());
        }
    }
}
