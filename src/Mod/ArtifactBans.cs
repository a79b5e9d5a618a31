using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using WKRace.Protocol;

namespace WKRace.Mod
{
    //Removes banned artifacts from race levels at level load: each
    //ENV_ArtifactDevice rebuilds its list in Start(), so the prefix filters the
    //list in place before the device picks its spawn points.
    internal static class ArtifactBans
    {
        /// <summary>
        /// Null until a read succeeds; a read that finds no level data or throws is retried on the
        /// next call.
        /// </summary>
        private static List<string> _pool;

        public static void Apply(Harmony harmony)
        {
            var target = AccessTools.Method(typeof(ENV_ArtifactDevice), "Start");
            if (target == null)
            {
                Plugin.Log.LogError("Patch target missing for artifact bans. The game may have been updated.");
                return;
            }
            harmony.Patch(target,
                prefix: new HarmonyMethod(typeof(ArtifactBans), nameof(BeforeDeviceStart)));
        }

        //The full artifact pool of the race levels, in device order. Null when
        //the level data has not loaded.
        public static List<string> Pool()
        {
            if (_pool != null)
            {
                return _pool;
            }
            try
            {
                var pool = new List<string>();
                var database = CL_AssetManager.GetFullCombinedAssetDatabase();
                // Level data not loaded yet: return null without caching so a later call tries
                // again.
                if (database == null || database.levelAssets == null || database.levelAssets.Count == 0)
                {
                    return null;
                }
                foreach (var holder in database.levelAssets)
                {
                    var level = holder != null ? holder.GetLevel() : null;
                    if (level == null)
                    {
                        continue;
                    }
                    foreach (var device in level.GetComponentsInChildren<ENV_ArtifactDevice>(true))
                    {
                        if (device.artifacts == null)
                        {
                            continue;
                        }
                        foreach (var artifact in device.artifacts)
                        {
                            // One entry per artifact name, in the order first met across levels
                            // and devices.
                            if (artifact != null && !pool.Contains(artifact.name))
                            {
                                pool.Add(artifact.name);
                                var displayName = artifact.itemData != null ? artifact.itemData.itemName : null;
                                if (!string.IsNullOrEmpty(displayName))
                                {
                                    // Labels can be partly filled even when the read later throws
                                    // and the pool stays null.
                                    Labels[artifact.name] = displayName;
                                }
                            }
                        }
                    }
                }
                _pool = pool;
                Plugin.Log.LogInfo("Artifact pool: " + string.Join(", ", pool));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not read the artifact pool: " + e.Message);
            }
            return _pool;
        }

        //The label of a pool entry (e.g. Artifact_WaxedBelt): the pretty item
        //name when the pool was read, else the formatter's label.
        public static string Label(string item)
        {
            string name;
            return item != null && Labels.TryGetValue(item, out name) ? name : RaceFormat.ItemLabel(item);
        }

        public static void Set(IEnumerable<string> items)
        {
            // Replaces the whole ban list; null or empty lifts every ban.
            Banned.Clear();
            if (items != null)
            {
                foreach (var item in items)
                {
                    Banned.Add(item);
                }
            }
        }

        public static void Clear()
        {
            Banned.Clear();
        }

        public static IEnumerable<string> Current()
        {
            // Ordinal sort gives a stable order independent of culture and hash order.
            return Banned.OrderBy(v => v, StringComparer.Ordinal);
        }

        //Drops the banned artifacts from the device's list in race worlds.
        private static void BeforeDeviceStart(ENV_ArtifactDevice __instance)
        {
            try
            {
                // Outside race worlds, or with no bans, device lists stay as the game built them.
                if (!RaceRules.InRaceWorld || Banned.Count == 0 || __instance.artifacts == null)
                {
                    return;
                }
                // Null entries are dropped along with banned ones.
                var kept = __instance.artifacts.Where(a => a != null && !Banned.Contains(a.name)).ToList();
                // Same count means nothing banned was present, so the list is left alone.
                if (kept.Count == __instance.artifacts.Count)
                {
                    return;
                }
                //Defensive: never spawn more anchors than artifacts remain.
                if (__instance.artifactSpawners != null && kept.Count < __instance.artifactSpawners.Count)
                {
                    // Example: 5 artifacts with 2 banned and 4 spawners keeps the first 3
                    // spawners.
                    __instance.artifactSpawners = __instance.artifactSpawners.Take(kept.Count).ToList();
                }
                __instance.artifacts = kept;
                Plugin.Log.LogInfo("Artifact bans applied: " + string.Join(", ", Banned) +
                                   " (" + kept.Count + " left)");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Artifact bans failed: " + e.Message);
            }
        }

        //Pool entry name -> pretty item name, filled whenever the pool is read.
        private static readonly Dictionary<string, string> Labels = new Dictionary<string, string>();
        private static readonly HashSet<string> Banned = new HashSet<string>();
    }
}
