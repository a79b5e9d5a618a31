using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using WKRace.Protocol;

namespace WKRace.Mod
{
    /// The mods loaded in this game, sorted by identifier, for the
    /// race rules' mod list.
    internal static class ModList
    {
        /// <summary>
        /// Builds a fresh list on every call; this mod's own entry is left out, so an empty list
        /// means no other mods are loaded.
        /// </summary>
        public static List<ModEntry> Loaded()
        {
            var result = new List<ModEntry>();
            try
            {
                foreach (var pair in Chainloader.PluginInfos)
                {
                    BepInPlugin metadata = pair.Value != null ? pair.Value.Metadata : null;
                    // A plugin with no usable GUID falls back to the key it is registered under.
                    string id = metadata != null && !string.IsNullOrEmpty(metadata.GUID)
                        ? metadata.GUID : pair.Key;
                    if (string.IsNullOrEmpty(id) ||
                        string.Equals(id, "com.wkrace.mod", StringComparison.OrdinalIgnoreCase))
                        continue;
                    result.Add(new ModEntry
                    {
                        Id = id,
                        Name = metadata != null && !string.IsNullOrEmpty(metadata.Name)
                            ? metadata.Name : id,
                        Version = metadata != null && metadata.Version != null
                            ? metadata.Version.ToString() : ""
                    });
                }
            }
            catch (Exception e)
            {
                // A failure part way keeps the entries gathered so far rather than returning
                // nothing.
                Plugin.Log.LogWarning("Could not list the loaded mods: " + e.Message);
            }

            // Ordinal order makes the list the same on every machine regardless of culture or load
            // order.
            result.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
            return result;
        }
    }
}
