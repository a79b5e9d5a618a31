using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WKRace.Mod
{
    // When a fresh race world starts, the flare gun is put right of the middle of the bag, and
    // every other loose item that sits too close to it is moved clear.
    //
    // This runs once, a few frames after M_Gamemode.StartFreshGamemode, and on nothing else,
    // so the player can still move an item where he wants it and it is not put back.
    internal static class InventoryLayout
    {
        private const string FlareGun = "flaregun";

        private const float Radius = 1.6f;
        private const float RightOfMiddle = 1.5f;
        private const int GiveUpAfterFrames = 900;

        public static void Apply(Harmony harmony)
        {
            var target = AccessTools.Method(typeof(M_Gamemode), nameof(M_Gamemode.StartFreshGamemode));
            if (target == null) {
                Plugin.Log.LogError("Patch target missing for the inventory layout. The game may have been updated.");
                return;
            }
            harmony.Patch(target, postfix: new HarmonyMethod(typeof(InventoryLayout), nameof(AfterStartFresh)));
        }

        private static readonly AccessTools.FieldRef<Inventory, List<Inventory.Pouch>> Pouches =
            AccessTools.FieldRefAccess<Inventory, List<Inventory.Pouch>>("pouches");

        private static void AfterStartFresh()
        {
            // A fresh start outside a race clears any older pending request.
            _pendingSince = RaceRules.Active ? Time.frameCount : -1; // a new gamemode is a new level
        }

        // The frame the layout was asked for, or -1 when nothing is waiting.
        private static int _pendingSince = -1;

        public static void Update()
        {
            if (_pendingSince < 0) return;                                 // nothing is waiting

            int waited = Time.frameCount - _pendingSince;
            // Waits at least two frames after the start so the bag and its items exist before
            // anything is moved.
            if (waited < 2) return;                                        // let the game put the bag down first
            // A race that ended, or a world that never became ready within 900 frames, drops the
            // request, so it cannot fire later in an unrelated level.
            if (!RaceRules.Active || waited > GiveUpAfterFrames) {
                _pendingSince = -1;
                return;
            }
            // Keeps the request pending without counting it as done, so the layout runs once the
            // race world and bag are ready.
            if (!RaceRules.InRaceWorld || Inventory.instance == null) return; // a menu, load or cutscene

            // This is cleared before Arrange runs, so a throwing layout is tried once, not every
            // frame.
            _pendingSince = -1;
            try {
                Arrange(Inventory.instance);
            } catch (Exception e) {
                Plugin.Log.LogError("Inventory layout failed: " + e);
            }
        }

        private static void Arrange(Inventory inventory)
        {
            Item flareGun = null;
            var others = new List<Transform>();
            foreach (var item in inventory.bagItems) {
                // Items in a pouch are left where they are. Only loose bag items are placed or
                // moved.
                if (item == null || InPouch(inventory, item)) continue;
                var held = item.GetDropObject(false);
                if (held == null || !held.gameObject.activeSelf) continue;
                // Only the first match is placed. Any further flare gun is treated like any other
                // item and may be pushed away.
                if (flareGun == null && IsFlareGun(item, held)) flareGun = item;
                else others.Add(held.transform);
            }
            if (flareGun == null) return;

            // The floor of 0.2 keeps the spot off the middle and keeps the push-away distance
            // above zero when the bag's own minDistance is zero or less.
            float clearance = Mathf.Max(0.2f, inventory.minDistance);
            // The x/z ratio sets how far right the gun sits, and the vector is scaled to length
            // Radius. With clearance 0.2: 0.2*1.5/3.2 = 0.094, asin = 0.094, doubled = 0.188, tan
            // = 0.190, so the spot is about (0.30, 0, 1.57). The 0.95 cap keeps the Asin argument
            // in its domain.
            var spot = new Vector3(
                Mathf.Tan(2f * Mathf.Asin(Mathf.Min(0.95f, clearance * RightOfMiddle / 3.2f))), 0f, 1f)
                .normalized * Radius;
            flareGun.GetDropObject(false).transform.localPosition = spot;
            flareGun.bagPosition = spot;

            int moved = 0;
            foreach (var other in others) {
                var offset = other.localPosition - spot;
                // Items at least clearance away are never touched.
                if (offset.magnitude >= clearance) continue;
                if (offset.sqrMagnitude < 0.0001f) offset = Vector3.left;   // right on top of it: push it aside
                // The item is pushed 5% past clearance from the gun, then put back on the same
                // Radius as the gun. Because of that projection, the final distance can differ
                // from 1.05 × clearance.
                var clear = (spot + offset.normalized * clearance * 1.05f).normalized * Radius;
                other.localPosition = clear;
                var held = other.GetComponent<Item_Object>();
                // Stores the new spot in the item's data as well as in the transform, as is done
                // for the gun.
                if (held != null && held.itemData != null) held.itemData.bagPosition = clear;
                moved++;
            }

            Plugin.Log.LogInfo("Inventory: the flare gun is placed right of the middle"
                + (moved > 0 ? " (" + moved + " item" + (moved == 1 ? "" : "s") + " moved clear of it)." : "."));
        }

        private static bool IsFlareGun(Item item, Item_Object held)
        {
            return Named(item.itemName) || Named(item.prefabName) || Named(item.itemTag)
                || Named(held.gameObject.name);
        }

        private static bool Named(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // Name matching ignores "(Clone)", case, an "item_" prefix, spaces and underscores.
            // "Item_Flare Gun(Clone)" matches.
            string plain = name.Replace("(Clone)", "").Trim().ToLowerInvariant();
            if (plain.StartsWith("item_", StringComparison.Ordinal)) plain = plain.Substring(5);
            return plain.Replace(" ", "").Replace("_", "") == FlareGun;
        }

        private static bool InPouch(Inventory inventory, Item item)
        {
            // A missing pouch list counts as no pouches.
            foreach (var pouch in Pouches(inventory) ?? new List<Inventory.Pouch>()) {
                if (pouch != null && pouch.pouchItems != null && pouch.pouchItems.Contains(item)) return true;
            }
            return false;
        }
    }
}
