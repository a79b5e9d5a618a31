using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using WKRace.Protocol;

namespace WKRace.Mod {
    // Deterministic world content for race matches. Two mechanisms:
    //
    //  1. Placement rules: when every spawn point of a chosen item rolled absent, force
    //     exactly one of them active. The forced spawner is picked by a hash of the
    //     race seed, level name and item, so both racers get the same spawner.
    //
    //     The forcing happens once a level's spawn rolls have been quiet for two
    //     frames. Spawners are looked up under the level.
    //
    //  2. Content modifiers: with the Deep Storage food rule, the levels of a
    //     subregion whose pool holds a Deep Storage level are reordered so that a
    //     level with a food spawner goes first, and the storage room's secret
    //     entrance is opened. The reorder happens in GetGenerationLevels itself.
    internal static class RaceGuarantees {
        // Bumped whenever a rule changes the world.
        public const int RulesVersion = 5;

        private const string DeepStorageLevels = "M1_Silos_Storage_";
        private const string DeepStorageName = "Deep Storage";

        // Rules in effect; ranked by default.
        public static MatchRules Rules = MatchRules.Ranked;

        // Level name / item pairs. Level names are matched by prefix.
        // DeepStorageLevels matches every level of the Deep Storage subregion and is
        // handled by InDeepStorage.
        private sealed class SpawnRule {
            public readonly string Level;
            public readonly string Item;
            public readonly MatchRules Modifier;

            public SpawnRule(string level, string item, MatchRules modifier) {
                Level = level;
                Item = item;
                Modifier = modifier;
            }
        }

        private static readonly SpawnRule[] SpawnRules = new[] {
            // Deep Storage levels get one food bar and one pill bottle when none rolled.
            new SpawnRule(DeepStorageLevels, "Item_Food_Bar", MatchRules.DeepStorageFood),
            new SpawnRule(DeepStorageLevels, "Item_Pillbottle", MatchRules.DeepStorageFood),
            new SpawnRule("Campaign_Interlude_Silo_To_Pipeworks_01", "Denizen_SlugGrub",
                MatchRules.GuaranteedItems),
        };

        // Perk card pages. A listed perk replaces the generator's card on its level.
        // On "all" pages every listed card that was not rolled is added and nothing is
        // removed; otherwise, if the roll offered none of the listed perks, one card is
        // replaced, the same card for both racers whenever both land on that level.
        private sealed class PerkRule {
            public readonly string Level;
            public readonly App_PerkPage.PerkPageType? PageType;
            public readonly bool All;
            public readonly string[] Titles;

            public PerkRule(string level, App_PerkPage.PerkPageType? pageType, bool all, params string[] titles) {
                Level = level;
                PageType = pageType;
                All = all;
                Titles = titles;
            }
        }

        private static readonly PerkRule[] PerkRules = new[] {
            new PerkRule("M1_Silos_SafeArea_01", App_PerkPage.PerkPageType.Biological, false,
                "Conditioned Polyphagia", "Metabolic Overdrive"),
            new PerkRule("Campaign_Interlude_Silo_To_Pipeworks_01", App_PerkPage.PerkPageType.Mechanical, false,
                "Metabolic Stasis"),
            new PerkRule("Campaign_Interlude_Chute_To_Habitation", null, true, "Rabbit DNA", "Pulse Organ"),
            new PerkRule("Campaign_Interlude_Diver_To_Nest_Intro_01", null, true, "Rabbit DNA", "Pulse Organ"),
            new PerkRule("Campaign_Interlude_Abyss_To_Nest_01_SafeArea", null, false, "Rabbit DNA", "Pulse Organ"),
        };

        // An item the vending machines of the listed levels must sell. A level is
        // stocked when none of its machines offers the item; once satisfied, the rule
        // stays so until Reset.
        private sealed class VendingRule {
            public readonly string Item;
            public readonly string[] Levels;
            public bool Satisfied;

            public VendingRule(string item, params string[] levels) {
                Item = item;
                Levels = levels;
            }
        }

        private static readonly string[] FoodItems = { "Item_Food_Bar", "Item_Pillbottle" };
        // Both spellings of the blocked secret entrance are matched.
        private static readonly string[] SecretRoomWalls = {
            "Level_Secret_entrace_Blocked",
            "Level_Secret_Entrance_Blocked",
        };

        private static readonly VendingRule[] VendingRules = {
            new VendingRule("Item_BlinkEye", "M1_Silos_SafeArea_01", "Campaign_Interlude_Silo_To_Pipeworks_01"),
        };

        // One entry per level a roll was seen on. Key is the level's instance id.
        // Entries are cleared by Reset.
        private sealed class LevelState {
            public M_Level Level;
            public bool SpawnsDone;
            public bool VendingDone;
            // Frame of the last roll seen on this level.
            public int LastRollFrame = -1;
        }

        private static readonly Dictionary<int, LevelState> Levels = new Dictionary<int, LevelState>();

        private static readonly AccessTools.FieldRef<OS_Window, OS_Manager> WindowOs =
            AccessTools.FieldRefAccess<OS_Window, OS_Manager>("os");
        private static readonly AccessTools.FieldRef<App_PerkPage, List<App_PerkPage_Card>> PageCards =
            AccessTools.FieldRefAccess<App_PerkPage, List<App_PerkPage_Card>>("cards");
        private static readonly AccessTools.FieldRef<UT_SpawnEntityByID, bool> SpawnerSpawning =
            AccessTools.FieldRefAccess<UT_SpawnEntityByID, bool>("spawning");
        private static readonly MethodInfo VendingUpdateButtons =
            AccessTools.Method(typeof(ENV_VendingMachine), "UpdateButtons");

        public static void Apply(Harmony harmony) {
            Patch(harmony, AccessTools.Method(typeof(UT_SpawnChance), "Check"), null, nameof(AfterSpawnCheck));
            Patch(harmony, AccessTools.Method(typeof(UT_SpawnEntityByID), "Start"), null, nameof(AfterEntitySpawnerStart));
            Patch(harmony, AccessTools.Method(typeof(ENV_VendingMachine), "GenerateOptions"), null, nameof(AfterVendingGenerated));
            Patch(harmony, AccessTools.Method(typeof(App_PerkPage), "GenerateCards"), nameof(BeforePerkCards), nameof(AfterPerkCards));
            Patch(harmony, AccessTools.Method(typeof(M_Subregion), "GetGenerationLevels"), null, nameof(AfterGenerationLevels));
        }

        private static void Patch(Harmony harmony, MethodBase target, string prefix, string postfix) {
            if (target == null) {
                // A missing target is reported under the prefix name when there is one, otherwise
                // under the postfix name.
                HookHealth.Fail(prefix ?? postfix, "not found in the game");
                return;
            }
            harmony.Patch(target,
                prefix: prefix == null ? null : new HarmonyMethod(typeof(RaceGuarantees), prefix),
                postfix: postfix == null ? null : new HarmonyMethod(typeof(RaceGuarantees), postfix));
        }

        public static void Reset() {
            // Per-match state: the food cache and the satisfied vending flags would otherwise
            // carry over into the next race.
            Levels.Clear();
            FoodLevels.Clear();
            foreach (var rule in VendingRules) rule.Satisfied = false;
        }

        // Once per frame while a race is on: handle any level that rolled and has
        // been quiet for two frames.
        public static void Update() {
            // Nothing is tracked until some roll has been seen, so an empty map means no level
            // needs handling yet.
            if (!RaceRules.InRaceWorld || Levels.Count == 0) return;
            int frame = Time.frameCount;

            foreach (var state in Levels.Values) {
                // Levels that never rolled, rolled within the last two frames, or sit inactive are
                // left for a later frame. A roll on frame 100 is handled on frame 102 at the
                // earliest.
                if (state.Level == null || state.LastRollFrame < 0 ||
                    frame < state.LastRollFrame + 2 || !state.Level.gameObject.activeInHierarchy) continue;

                if (!state.SpawnsDone) {
                    // The flag is set before the call, so a level whose enforcement throws is not
                    // retried every frame.
                    state.SpawnsDone = true;
                    Safe(() => EnforceSpawns(state.Level));
                }
                if (!state.VendingDone) {
                    state.VendingDone = true;
                    Safe(() => EnforceVending(state.Level));
                }
            }
        }

        private static LevelState StateFor(M_Level level) {
            // Keyed by instance id, so two copies of the same level prefab are tracked apart.
            if (!Levels.TryGetValue(level.GetInstanceID(), out var state)) {
                state = new LevelState { Level = level };
                Levels[level.GetInstanceID()] = state;
            }
            return state;
        }

        // UT_SpawnChance.Check: note the roll, and with the Deep Storage food rule
        // keep the secret room's blocking wall inactive.
        private static void AfterSpawnCheck(UT_SpawnChance __instance) {
            if (!RaceRules.InRaceWorld || __instance == null) return;
            var level = __instance.GetComponentInParent<M_Level>(true);
            if (level == null) return;
            // Marks the level as still rolling, which pushes its enforcement back by another two
            // frames.
            StateFor(level).LastRollFrame = Time.frameCount;
            // The wall is switched off after its own roll, whatever that roll was. The activeSelf
            // check keeps the log to one line per wall.
            if (On(MatchRules.DeepStorageFood) && __instance.gameObject.activeSelf && InDeepStorage(level) &&
                IsSecretRoomWall(__instance.gameObject.name)) {
                __instance.gameObject.SetActive(false);
                Plugin.Log.LogInfo($"Guarantee: the secret room in {level.levelName} is open");
            }
        }

        // UT_SpawnEntityByID.Start: note the roll of spawners that spawn on start.
        private static void AfterEntitySpawnerStart(UT_SpawnEntityByID __instance) {
            // Only spawners that spawn on start roll during level setup, so only they delay
            // enforcement.
            if (!RaceRules.InRaceWorld || __instance == null || !__instance.spawnOnStart) return;
            var level = __instance.GetComponentInParent<M_Level>(true);
            if (level != null) StateFor(level).LastRollFrame = Time.frameCount;
        }

        private static bool IsFoodSpawner(UT_SpawnEntityByID spawner) {
            return spawner != null && spawner.spawnOnStart &&
                   Array.IndexOf(FoodItems, spawner.idToSpawn) >= 0;
        }

        private static bool InDeepStorage(M_Level level) {
            if (level == null) return false;
            // A level counts as Deep Storage either by its subregion's name or by its own name
            // prefix.
            if (level.subRegion != null &&
                string.Equals(level.subRegion.subregionName, DeepStorageName, StringComparison.OrdinalIgnoreCase)) {
                return true;
            }
            return Matches(level, DeepStorageLevels);
        }

        private static bool IsSecretRoomWall(string name) {
            foreach (var wall in SecretRoomWalls) {
                if (name != null && name.StartsWith(wall, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // The subregion generator postfix: reorder the already random levels and
        // rebuild the full list from them.
        private static void AfterGenerationLevels(M_Subregion __instance,
                M_Subregion.GenerationLevelsOutput __result) {
            if (!RaceRules.InRaceWorld) return;
            if (!On(MatchRules.DeepStorageFood)) return;
            if (__instance == null || __result.midLevels == null) return;
            Safe(() => {
                // FoodFirst returns false when it changed nothing, and fullList is then left as
                // generated.
                if (!FoodFirst(__instance, __result.midLevels, 0, __result.midLevels.Count)) return;
                if (__result.fullList == null) return;
                // fullList is rebuilt in start, mid, end order so it reflects the reordered
                // midLevels.
                __result.fullList.Clear();
                if (__result.startLevels != null) __result.fullList.AddRange(__result.startLevels);
                __result.fullList.AddRange(__result.midLevels);
                if (__result.endLevels != null) __result.fullList.AddRange(__result.endLevels);
            });
        }

        // Put a level with food spawners first in levels[start..end), only when the
        // subregion's pool includes a Deep Storage level. A later chosen level with
        // food moves to the start. Otherwise an unchosen pool level with food replaces
        // the first pick, preferring one whose length is within 0.5 of the pick's.
        private static bool FoodFirst(M_Subregion subregion, List<M_Level.LevelAssetHolder> levels,
                int start, int end) {
            // Needs a non-empty range that lies inside the list.
            if (start < 0 || end - start < 1 || end > levels.Count) return false;

            var pool = PoolOf(subregion);
            // Subregions whose pool holds no Deep Storage level are never reordered.
            if (!pool.Exists(h => NameOf(h).StartsWith(DeepStorageLevels, StringComparison.OrdinalIgnoreCase))) {
                return false;
            }
            var first = levels[start];
            // A first level that already has food keeps the generated order untouched.
            if (HasFoodSpot(first)) return false;

            for (int i = start + 1; i < end; i++) {
                if (HasFoodSpot(levels[i])) {
                    var holder = levels[i];
                    // Remove then insert shifts the levels in between down by one and keeps their
                    // relative order.
                    levels.RemoveAt(i);
                    levels.Insert(start, holder);
                    Plugin.Log.LogInfo($"Guarantee: {NameOf(holder)} moved to the start of " +
                                       $"{subregion.subregionName} (it has food)");
                    return true;
                }
            }

            // Pool levels not already chosen, one per name, that can spawn and have food.
            var candidates = new List<M_Level.LevelAssetHolder>();
            foreach (var holder in pool) {
                if (levels.Contains(holder)) continue;
                // The pool may list the same level more than once. Keeping one entry per name
                // stops a repeated level from weighing more in the pick.
                if (candidates.Exists(c => NameOf(c) == NameOf(holder))) continue;

                M_Level asset = holder.GetLevel();
                if (asset == null) continue;
                // Levels whose effective spawn chance is zero could never have been generated, so
                // they are not offered as replacements.
                if (asset.spawnSettings != null && asset.spawnSettings.GetEffectiveSpawnChance() <= 0f) continue;
                if (HasFoodSpot(holder)) candidates.Add(holder);
            }
            if (candidates.Count == 0) return false;

            // With a pick of length 3.2, a candidate of 3.6 qualifies and one of 3.7 does not.
            // When none qualify, all candidates stay in play.
            var sameLength = candidates.FindAll(c => Mathf.Abs(c.length - first.length) < 0.5f);
            if (sameLength.Count > 0) candidates = sameLength;
            // Sorting by name removes any dependence on pool order before the seeded pick, so both
            // racers get the same level.
            candidates.Sort((a, b) => string.CompareOrdinal(NameOf(a), NameOf(b)));
            var pick = candidates[Pick("firstlevel/" + subregion.subregionName, candidates.Count)];
            levels[start] = pick;
            Plugin.Log.LogInfo($"Guarantee: {NameOf(pick)} replaces {NameOf(first)} at the start of " +
                               $"{subregion.subregionName} (it has food)");
            return true;
        }

        // Log the first Deep Storage level of the current branch.
        public static void LogFirstLevel() {
            if (!RaceRules.InRaceWorld || !On(MatchRules.DeepStorageFood)) return;
            Safe(() => {
                var curr = WorldLoader.instance;
                var branch = curr != null ? curr.GetCurrentBranch() : null;
                if (branch == null || branch.levelTracker == null) return;
                // Only the first Deep Storage level of the branch is logged. The return below
                // stops at it whether or not it has food.
                foreach (var info in branch.levelTracker) {
                    var level = info != null ? info.GetLevel() : null;
                    if (level == null || !InDeepStorage(level)) continue;
                    if (LevelHasFoodSpot(level)) {
                        Plugin.Log.LogInfo(
                            $"Guarantee: the first Deep Storage level is {level.levelName} (it has food)");
                    } else {
                        Plugin.Log.LogWarning(
                            $"Guarantee: the first Deep Storage level is {level.levelName} " +
                            "and has no food bar or pill bottle spot");
                    }
                    return;
                }
            });
        }

        // A subregion's whole level pool: the groups' references plus the loose ones.
        private static List<M_Level.LevelAssetHolder> PoolOf(M_Subregion subregion) {
            var all = new List<M_Level.LevelAssetHolder>();
            if (subregion.levelGroups != null) {
                foreach (var group in subregion.levelGroups) {
                    if (group != null && group.levelReferences != null) all.AddRange(group.levelReferences);
                }
            }
            if (subregion.levelReferences != null) all.AddRange(subregion.levelReferences);
            // Null references in the groups or loose lists are dropped, so callers can read each
            // entry without checking for null.
            all.RemoveAll(h => h == null);
            return all;
        }

        // The level prefab's own levelName, falling back to its object name or the holder's id.
        private static string NameOf(M_Level.LevelAssetHolder holder) {
            M_Level asset = holder?.GetLevel();
            if (asset == null) return holder?.id ?? "";
            return !string.IsNullOrEmpty(asset.levelName) ? asset.levelName : asset.name;
        }

        // Cache of food per level name.
        private static readonly Dictionary<string, bool> FoodLevels = new Dictionary<string, bool>();

        private static bool HasFoodSpot(M_Level.LevelAssetHolder holder) {
            string key = NameOf(holder);
            // The cache is keyed by level name, so holders that resolve to the same name share one
            // scan result until Reset.
            if (FoodLevels.TryGetValue(key, out bool cached)) return cached;

            M_Level asset = holder?.GetLevel();
            cached = asset != null && LevelHasFoodSpot(asset);
            FoodLevels[key] = cached;
            return cached;
        }

        // Static scan of the level's own spawners, inactive ones included.
        private static bool LevelHasFoodSpot(M_Level level) {
            foreach (var chance in level.GetComponentsInChildren<UT_SpawnChance>(true)) {
                // Spawn-chance objects are named after their item, so the cleaned object name is
                // compared against the food items.
                if (Array.IndexOf(FoodItems, BaseName(chance.gameObject.name)) >= 0) return true;
            }
            foreach (var spawner in level.GetComponentsInChildren<UT_SpawnEntityByID>(true)) {
                if (IsFoodSpawner(spawner)) return true;
            }
            return false;
        }

        // The bare object name with "(Clone)" and a trailing ".NNN" duplicate suffix removed.
        private static string BaseName(string name) {
            // "Item_Food_Bar.002(Clone)" becomes "Item_Food_Bar.002", and then "Item_Food_Bar"
            // below.
            string stripped = name.Replace("(Clone)", "").Trim();
            int dot = stripped.LastIndexOf('.');
            // The suffix is cut only when the dot is not the first character, something follows
            // it, and that next character is a digit. Only that one character is checked, so
            // "Item.5a" becomes "Item".
            if (dot > 0 && dot < stripped.Length - 1 && char.IsDigit(stripped[dot + 1])) {
                stripped = stripped.Substring(0, dot);
            }
            return stripped;
        }

        private static void EnforceSpawns(M_Level level) {
            foreach (var rule in SpawnRules) {
                // The Deep Storage rules go through InDeepStorage, which also accepts levels by
                // subregion name. Other rules match by level name prefix.
                bool applies = rule.Level == DeepStorageLevels
                    ? InDeepStorage(level)
                    : Matches(level, rule.Level);
                if (!On(rule.Modifier) || !applies) continue;

                // When any spawner of this item is already active or spawning, the
                // level keeps the roll it got.
                var spawners = new List<Component>();
                bool exists = false;
                foreach (var chance in level.GetComponentsInChildren<UT_SpawnChance>(true)) {
                    if (BaseName(chance.gameObject.name) != rule.Item) continue;
                    var parent = chance.transform.parent;
                    // A spawn chance under an inactive parent could not show even if it were
                    // turned on, so it is not a candidate.
                    if (parent != null && !parent.gameObject.activeInHierarchy) continue;
                    // For spawn chances, being switched on by the roll is what counts as present.
                    // For entity spawners below, it is having spawned or being mid-spawn.
                    if (chance.gameObject.activeSelf) exists = true;
                    spawners.Add(chance);
                }
                foreach (var spawner in level.GetComponentsInChildren<UT_SpawnEntityByID>(true)) {
                    if (spawner == null || !spawner.spawnOnStart || spawner.idToSpawn != rule.Item) continue;
                    if (!spawner.gameObject.activeInHierarchy) continue;
                    if (spawner.hasSpawned || SpawnerSpawning(spawner)) exists = true;
                    spawners.Add(spawner);
                }
                // The rule does nothing when the item already exists or the level has no spawner
                // for it.
                if (exists || spawners.Count == 0) continue;

                // Stable order independent of scene enumeration, then a hash pick.
                spawners.Sort((a, b) => string.CompareOrdinal(
                    PathOf(level.transform, a.transform), PathOf(level.transform, b.transform)));
                var chosen = spawners[Pick(level.levelName + "/" + rule.Item, spawners.Count)];

                var entitySpawner = chosen as UT_SpawnEntityByID;
                if (entitySpawner != null) {
                    entitySpawner.SpawnCustom(entitySpawner.idToSpawn);
                } else {
                    var chance = (UT_SpawnChance)chosen;
                    chance.gameObject.SetActive(true);
                    // Turning the object on alone is not treated as a spawn; the success event is
                    // fired as a passed roll would.
                    chance.onSuccess?.Invoke();
                }
                Plugin.Log.LogInfo($"Guarantee: {rule.Item} spawned in {level.levelName} at " +
                                   PathOf(level.transform, chosen.transform));
            }
        }

        // ENV_VendingMachine.GenerateOptions: note the roll.
        private static void AfterVendingGenerated(ENV_VendingMachine __instance) {
            if (!RaceRules.InRaceWorld || __instance == null) return;
            var level = __instance.GetComponentInParent<M_Level>(true);
            if (level != null) StateFor(level).LastRollFrame = Time.frameCount;
        }

        private static void EnforceVending(M_Level level) {
            if (!On(MatchRules.GuaranteedItems)) return;

            foreach (var rule in VendingRules) {
                // rank is the index of the first listed level this level matches. A negative rank
                // means the rule does not cover this level.
                int rank = Array.FindIndex(rule.Levels, l => Matches(level, l));
                // Satisfied is shared across the rule's levels, so stocking or finding the item on
                // one level ends the rule for the rest of the match.
                if (rank < 0 || rule.Satisfied) continue;

                // Active machines that can sell the item.
                var machines = new List<ENV_VendingMachine>();
                // Inactive machines are skipped, and so are machines whose purchase list cannot
                // offer the item at all.
                foreach (var machine in level.GetComponentsInChildren<ENV_VendingMachine>(false)) {
                    if (machine.buttons == null || machine.buttons.Length == 0 ||
                        FindPurchase(machine, rule.Item) == null) continue;
                    machines.Add(machine);

                    foreach (var button in machine.buttons) {
                        if (button?.purchase != null && button.purchase.itemObject != null &&
                            button.purchase.itemObject.name == rule.Item) {
                            rule.Satisfied = true;
                        }
                    }
                }

                if (rule.Satisfied) {
                    Plugin.Log.LogInfo($"Guarantee: {rule.Item} already sold in {level.levelName}");
                    continue;
                }
                // A level with no machine able to sell the item is skipped without deferring, and
                // the rule stays open.
                if (machines.Count == 0) continue;

                // Before the rule's last level, the hash may leave stocking to a later level.
                bool lastLevel = rank == rule.Levels.Length - 1;
                bool hasLootTable = false;
                // With two outcomes, about half the seeds leave an earlier level unstocked. The
                // last listed level never defers, so the item is still stocked there if a machine
                // can sell it.
                if (!lastLevel && !hasLootTable && Pick(rule.Item + "/defer/" + level.levelName, 2) == 0) {
                    Plugin.Log.LogInfo($"Guarantee: {rule.Item} not sold in {level.levelName}; " +
                                       "a later level will provide it");
                    continue;
                }

                machines.Sort((a, b) => string.CompareOrdinal(
                    PathOf(level.transform, a.transform), PathOf(level.transform, b.transform)));
                // Machines are sorted by path for the same reason as the spawners, so the seeded
                // pick lands on the same machine for both racers.
                var chosen = machines[Pick(rule.Item + "/machine/" + level.levelName, machines.Count)];

                // The slot is picked among all buttons, and whatever purchase it held is
                // overwritten.
                int slot = Pick(rule.Item + "/slot/" + level.levelName, chosen.buttons.Length);
                chosen.buttons[slot].purchase = FindPurchase(chosen, rule.Item);
                // The buttons are refreshed through reflection. When the method is missing, the
                // purchase is still swapped but the refresh call is skipped.
                VendingUpdateButtons?.Invoke(chosen, null);

                rule.Satisfied = true;
                Plugin.Log.LogInfo($"Guarantee: {rule.Item} stocked in {level.levelName}" +
                                   $" at {PathOf(level.transform, chosen.transform)} slot {slot}");
            }
        }

        private static ENV_VendingMachine.Purchase FindPurchase(ENV_VendingMachine machine, string item) {
            if (machine.purchaseList == null) return null;
            foreach (var purchase in machine.purchaseList) {
                if (purchase != null && purchase.itemObject != null && purchase.itemObject.name == item) {
                    return purchase;
                }
            }
            return null;
        }

        // --- Perk cards ---------------------------------------------------------------

        // On a refresh, remember the titles shown before the new deal, so a perk that
        // was just offered is not forced again.
        private static void BeforePerkCards(App_PerkPage __instance, bool refresh, out List<string> __state) {
            // Harmony hands __state to the postfix. A null value there means no titles are
            // excluded.
            __state = null;
            if (!refresh || !RaceRules.InRaceWorld || __instance == null) return;
            try {
                var cards = PageCards(__instance);
                if (cards == null) return;
                __state = new List<string>();
                foreach (var card in cards) {
                    if (card != null && card.perk != null && card.perk.title != null) {
                        __state.Add(card.perk.title);
                    }
                }
            } catch (Exception) {
                // On any failure nothing is excluded, rather than part of a list.
                __state = null;
            }
        }

        private static void AfterPerkCards(App_PerkPage __instance, List<string> __state) {
            if (!RaceRules.InRaceWorld) return;
            // Cards are logged even when perk forcing is off. Each step runs on its own, so a
            // failure in one does not stop the other.
            if (On(MatchRules.GuaranteedPerks)) Safe(() => EnforcePerks(__instance, __state));
            Safe(() => LogCards(__instance));
        }

        private static void LogCards(App_PerkPage page) {
            var computer = ComputerOf(page);
            var level = computer != null ? computer.GetComponentInParent<M_Level>(true) : null;
            var cards = PageCards(page);
            if (cards == null) return;
            var titles = new List<string>();
            foreach (var card in cards) {
                if (card != null && card.perk != null) titles.Add(card.perk.title + " (" + card.perk.cost + ")");
            }
            Plugin.Log.LogInfo($"Perk page at {(level != null ? level.levelName : "?")} " +
                               $"[{page.perkPageType}, computer {(computer != null ? computer.computerID + " seed " + computer.rng.inc : "?")}]: " +
                               string.Join(", ", titles));
        }

        private static void EnforcePerks(App_PerkPage page, List<string> justShown) {
            var computer = ComputerOf(page);
            var level = computer != null ? computer.GetComponentInParent<M_Level>(true) : null;
            var cards = PageCards(page);
            if (level == null || cards == null || cards.Count == 0) return;

            foreach (var rule in PerkRules) {
                if (!Matches(level, rule.Level)) continue;
                if (rule.PageType.HasValue && rule.PageType.Value != page.perkPageType) continue;

                var candidates = new List<Perk>();
                foreach (var title in rule.Titles) {
                    // A perk shown on the page before this refresh is not forced back onto it.
                    if (justShown != null && justShown.Exists(t => SameTitle(t, title))) continue;
                    var perk = PerkByTitle(title);
                    if (perk == null) {
                        Plugin.Log.LogWarning($"Guarantee: no perk titled \"{title}\"");
                        continue;
                    }
                    // Not already owned (unless stackable), and the perk's lists respected.
                    var player = ENT_Player.playerObject;
                    var owned = player != null ? player.GetPerk(perk.id) : null;
                    // An owned perk is offered again only if it stacks and is below a positive
                    // stackMax. A stackMax of 0 or less means no cap.
                    if (owned != null && (!perk.canStack || (perk.stackMax > 0 && owned.stackAmount >= perk.stackMax))) continue;
                    if (player != null && perk.perkBlacklist != null && player.HasPerkInList(perk.perkBlacklist)) continue;
                    if (perk.perkWhitelist != null && perk.perkWhitelist.Count > 0 &&
                        (player == null || !player.HasPerkInList(perk.perkWhitelist))) continue;
                    candidates.Add(perk);
                }
                // Perks with no tag slot return -1 and always pass. Only a tagged perk whose slot
                // is past the last card is dropped, and only when some other candidate remains.
                // With 2 cards, an "unstable-mixed" perk (slot 2) is dropped.
                var inCardRange = candidates.FindAll(p => SlotOf(page, p) < cards.Count);
                if (inCardRange.Count > 0) candidates = inCardRange;
                if (candidates.Count == 0) continue;

                // All pages add every listed perk that is missing and never check whether one was
                // already rolled.
                if (rule.All) {
                    foreach (var perk in candidates) {
                        if (!Offered(cards, perk.title)) PlacePerk(page, cards, perk, rule, level);
                    }
                    continue;
                }
                // The roll already offered a listed perk: the page stays as it is.
                if (cards.Exists(c => c != null && c.perk != null &&
                                      Array.Exists(rule.Titles, t => SameTitle(c.perk.title, t)))) continue;

                // The label has no title in it, so both racers on this level and page type pick
                // the same perk.
                PlacePerk(page, cards, candidates[Pick("perk/" + level.levelName + "/" + page.perkPageType, candidates.Count)], rule, level);
            }
        }

        private static bool Offered(List<App_PerkPage_Card> cards, string title) {
            return cards.Exists(c => c != null && c.perk != null && SameTitle(c.perk.title, title));
        }

        // The card position an unstable perk takes from its tags; -1 on every other page
        // and for other perks.
        private static int SlotOf(App_PerkPage page, Perk perk) {
            // Tag slots exist only on Biological pages.
            if (page.perkPageType != App_PerkPage.PerkPageType.Biological || perk == null || perk.tags == null) return -1;
            if (perk.tags.Contains("unstable-item")) return 0;
            if (perk.tags.Contains("unstable-timed")) return 1;
            if (perk.tags.Contains("unstable-mixed")) return 2;
            return -1;
        }

        // Swap a card's generated perk for the chosen one. The perk's own tag slot is
        // used when its card does not already hold a listed perk; otherwise the last
        // card not holding a listed perk, first among paid/free cards matching the
        // chosen perk, then any. The placed copy keeps the replaced card's cost
        // difference to its base perk, capped at 99.
        private static void PlacePerk(App_PerkPage page, List<App_PerkPage_Card> cards, Perk chosen, PerkRule rule, M_Level level) {
            int slot = -1;

            int preferred = SlotOf(page, chosen);
            // The tag slot is used only when it holds no listed perk, so one forced perk never
            // overwrites another.
            if (preferred >= 0 && preferred < cards.Count && cards[preferred] != null) {
                var card = cards[preferred];
                if (card.perk == null || !Array.Exists(rule.Titles, t => SameTitle(card.perk.title, t))) slot = preferred;
            }

            // The first pass takes only cards holding a perk that is paid or free like the chosen
            // one. The second pass takes any card, empty ones included. Both search from the last
            // card backwards.
            for (int i = 0; i < 2 && slot < 0; i++) {
                for (int k = cards.Count - 1; k >= 0; k--) {
                    var card = cards[k];
                    if (card == null || card.perk != null && Array.Exists(rule.Titles, t => SameTitle(card.perk.title, t))) continue;
                    if (i == 0 && (card.perk == null || (card.perk.cost > 0) != (chosen.cost > 0))) continue;
                    slot = k;
                    break;
                }
            }
            // Every card holds a listed perk, so nothing is replaced.
            if (slot < 0) return;

            var offered = cards[slot];
            int topUp = 0;
            if (offered.perk != null) {
                var genuine = CL_AssetManager.GetPerkAsset(offered.perk.id, "");
                // topUp is how far the card's price was moved from its asset's base price. A card
                // costing 5 whose asset costs 3 gives 2, so a chosen perk costing 4 is placed at
                // 6.
                if (genuine != null) topUp = offered.perk.cost - genuine.cost;
            }
            // A copy is changed so the shared perk asset keeps its own cost.
            var placed = UnityEngine.Object.Instantiate(chosen);
            placed.cost = Mathf.Min(chosen.cost + topUp, 99);
            offered.Initialize(page, placed);
            // Card 0 is also submitted to the page after it is set up.
            if (slot == 0) page.SubmitCard(offered);
            Plugin.Log.LogInfo($"Guarantee: perk \"{chosen.title}\" offered at {level.levelName} " +
                               $"({page.perkPageType} page, card {slot})");
        }

        private static OS_Computer_Interface ComputerOf(App_PerkPage page) {
            var window = page.GetComponent<OS_Window>();
            var os = window != null ? WindowOs(window) : null;
            return os != null ? os.worldInterface : null;
        }

        private static Perk PerkByTitle(string title) {
            try {
                foreach (var perk in CL_AssetManager.GetFullCombinedAssetDatabase().perkAssets) {
                    if (perk != null && SameTitle(perk.title, title)) return perk;
                }
            } catch (Exception) {
                // Asset database not available; no perk found.
            }
            return null;
        }

        private static bool Matches(M_Level level, string prefix) {
            return level != null && level.levelName != null &&
                   level.levelName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        private static bool On(MatchRules rule) {
            // True when any bit of the given flag is set in the current rules.
            return (Rules & rule) != 0;
        }

        // Titles are compared without spaces and ignoring case.
        private static bool SameTitle(string a, string b) {
            // "Rabbit DNA" and "rabbitdna" compare equal. A null on either side never matches.
            return a != null && b != null &&
                   string.Equals(a.Replace(" ", ""), b.Replace(" ", ""), StringComparison.OrdinalIgnoreCase);
        }

        private static int Pick(string label, int count) {
            // The seed and label fix the result, so both racers get the same index for the same
            // label. With one option or none the result is always 0, and the modulo is never
            // reached.
            return count <= 1 ? 0 : Patches.MixSeed(RaceRules.Seed, "guarantee/" + label) % count;
        }

        private static string PathOf(Transform root, Transform t) {
            string path = "";
            // Builds "/Parent/Child" from the root down. A transform equal to the root gives an
            // empty path.
            for (; t != null && t != root; t = t.parent) path = "/" + t.name + path;
            return path;
        }

        private static void Safe(Action action) {
            try {
                action();
            } catch (Exception e) {
                // Errors are logged and swallowed so one failing guarantee does not break the
                // game's own method.
                Plugin.Log.LogError($"Guarantee failed: {e}");
            }
        }
    }
}
