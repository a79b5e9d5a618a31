/*
 * Builds the list of other loaded BepInEx plugins as ModEntry records, leaving out this plugin,
 * and returns them in a stable order.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using WKRace.Protocol;

namespace WKRace.Mod
{
    // The other BepInEx plugins loaded next to this one, sorted by id.
    internal static class ModList
    {
        public static List<ModEntry> Loaded()
        {
            var mods = new List<ModEntry>();
            try
            {
                foreach (KeyValuePair<string, BepInEx.PluginInfo> pair in Chainloader.PluginInfos)
                {
                    // A plugin with no info or metadata still gets an entry: its id falls back to
                    // the dictionary key.
                    var meta = pair.Value != null ? pair.Value.Metadata : null;
                    var id = meta != null && !string.IsNullOrEmpty(meta.GUID) ? meta.GUID : pair.Key;
                    // Entries with no usable id and this plugin's own id, compared without case,
                    // are skipped.
                    if (string.IsNullOrEmpty(id) || string.Equals(id, Plugin.Id, StringComparison.OrdinalIgnoreCase)) continue;
                    mods.Add(new ModEntry
                    {
                        Id = id,
                        Name = meta != null && !string.IsNullOrEmpty(meta.Name) ? meta.Name : id,
                        Version = meta != null && meta.Version != null ? meta.Version.ToString() : ""
                    });
                }
            }
            catch (Exception ex)
            {
                // A failure part way through keeps the entries gathered so far; the caller gets
                // that partial list, sorted.
                Plugin.Log.LogWarning("Could not list the loaded mods: " + ex.Message);
            }
            // Ordinal comparison makes the order independent of culture; uppercase letters sort
            // before lowercase.
            mods.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
            return mods;
        }
    }
}
