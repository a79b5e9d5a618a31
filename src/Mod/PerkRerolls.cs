using System;
using HarmonyLib;

namespace WKRace.Mod
{
    // While App_PerkPage.UpdateRefreshUI runs in a race world,
    // FacilityUpgrade.IsOwned(string) answers true. The flag is cleared by a
    // finalizer, so it never outlives the call even when it throws.
    internal static class PerkRerolls
    {
        // Main thread only.
        private static bool _counting;

        public static void Apply(Harmony harmony)
        {
            var refreshUI = AccessTools.Method(typeof(App_PerkPage), "UpdateRefreshUI");
            var isOwned = AccessTools.Method(typeof(FacilityUpgrade), "IsOwned", new Type[] { typeof(string) });
            if (refreshUI == null || isOwned == null)
            {
                HookHealth.Fail("perk rerolls", (refreshUI == null ? "App_PerkPage.UpdateRefreshUI" : "FacilityUpgrade.IsOwned") + " not found");
                return;
            }
            // IsOwned gets a postfix. UpdateRefreshUI gets a prefix and a finalizer.
            harmony.Patch(isOwned, null, new HarmonyMethod(typeof(PerkRerolls), nameof(AfterIsOwned)), null, null, null);
            harmony.Patch(refreshUI,
                new HarmonyMethod(typeof(PerkRerolls), nameof(BeforeRefreshUI)), null, null,
                new HarmonyMethod(typeof(PerkRerolls), nameof(AfterRefreshUI)));
        }

        /// <summary>
        /// Outside a race world the flag stays false and IsOwned answers unchanged.
        /// </summary>
        private static void BeforeRefreshUI() { _counting = RaceRules.InRaceWorld; }

        private static Exception AfterRefreshUI(Exception __exception)
        {
            _counting = false;
            // Returning the exception lets it propagate as before. The finalizer only clears the
            // flag.
            return __exception;
        }

        private static void AfterIsOwned(ref bool __result)
        {
            // While the flag is set, every IsOwned(string) call answers true, whatever id it is
            // given.
            if (_counting) __result = true;
        }
    }
}
