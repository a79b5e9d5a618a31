using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using WKRace.Protocol;

namespace WKRace.Mod;

// Two players who do everything the same can still see different rooms: the game rolls each
// room's spawns from one global random stream, and the number of rolls every earlier spawner
// makes decides what a later one gets.
//
// Each spawn method is made to roll from a value we fully control, then the stream is put back.
// The seed is the match seed plus the method and where it stands in the level -- not how many
// methods ran first. The gate is M_Level in the hierarchy, so anything outside a level rolls
// as it always did.
internal static class SpawnSeeding
{
    // Only the entry points of each level behaviour.
    private static readonly HashSet<string> EntryPoints = new()
    {
        "Awake", "Start", "OnEnable", "Initialize", "Setup", "Randomize", "Check",
        "Spawn", "SpawnCustom", "SpawnItem", "SpawnDrops", "SpawnObject", "SpawnPolyps",
    };

    // UI and the local player are not part of a level.
    private static readonly string[] SkippedPrefixes =
    {
        "UI_", "App_", "HandItem", "Perk", "ENT_Player", "CL_GameManager", "WorldLoader",
        "Projectile", "OS_",
    };

    // Nested seeded calls must not restore over each other: each finalizer puts back the
    // state its own prefix saved.
    private static readonly Stack<UnityEngine.Random.State> Saved = new();

    // How often each site has been seeded, so two independent things built by the same method
    // at the same place still get different seeds.
    private static readonly Dictionary<int, int> CallCounts = new();

    // How many spawn calls were re-seeded.
    public static int SeededCalls;

    /// <summary>
    /// Checked on every call in Prefix. Turning it off leaves the patches in place, but the patched
    /// methods then roll from the game's own stream.
    /// </summary>
    public static bool Enabled = true;

    /// <summary>
    /// Used only for the summary log line at the end of Apply.
    /// </summary>
    private static int _wrapped;

    public static void Apply(Harmony harmony)
    {
        var prefix = new HarmonyMethod(typeof(SpawnSeeding), nameof(Prefix));
        var finalizer = new HarmonyMethod(typeof(SpawnSeeding), nameof(Finalizer));
        var cache = new Dictionary<System.Reflection.MethodBase, bool>();

        var levelAssembly = typeof(M_Level).Assembly;
        Type[] types;
        // A partial load still yields the types that did load. The null entries for types that
        // failed are dropped.
        try { types = levelAssembly.GetTypes(); }
        catch (System.Reflection.ReflectionTypeLoadException ex) { types = System.Array.FindAll(ex.Types, t => t != null)!; }

        foreach (var type in types)
        {
            // Open generic type definitions are skipped because their methods cannot be patched as
            // they stand.
            if (!typeof(MonoBehaviour).IsAssignableFrom(type) || type.IsGenericTypeDefinition)
                continue;
            if (Skipped(type.Name))
                continue;

            foreach (var method in type.GetMethods(System.Reflection.BindingFlags.DeclaredOnly
                | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                | System.Reflection.BindingFlags.Instance))
            {
                // A method with no IL body has nothing to scan or patch.
                if (!EntryPoints.Contains(method.Name) || method.IsAbstract
                    || method.ContainsGenericParameters || method.GetMethodBody() == null)
                    continue;
                // Entry points that never reach a roll are left unpatched and run exactly as
                // before.
                if (!Rolls(method, cache, 0))
                    continue;
                try
                {
                    // A method that fails to patch is logged and skipped, and the remaining
                    // methods still get patched.
                    harmony.Patch(method, prefix: prefix, finalizer: finalizer);
                    _wrapped++;
                    if (RaceConfig.Verbose)
                        Plugin.Log.LogDebug($"Seeding {type.Name}.{method.Name}");
                }
                catch (Exception ex)
                { Plugin.Log.LogWarning($"Could not seed {type.Name}.{method.Name}: {ex.Message}"); }
            }
        }
        Plugin.Log.LogInfo(
            $"Level contents: {_wrapped} spawn methods will roll from the match seed.");
    }

    /// <summary>
    /// The call counts feed the seed, so every racer has to reset at the same point. A count
    /// carried over gives different seeds. Clearing Saved makes any pending finalizer skip its
    /// restore.
    /// </summary>
    public static void Reset()
    {
        CallCounts.Clear();
        Saved.Clear();
        SiblingCache.Clear();
        SeededCalls = 0;
    }

    // Whether this method rolls, found by looking at what it calls: Unity's random or one of
    // the spawn tables' rolls, directly or through a helper of its own type up to three calls
    // deep. `cache` stops a method that calls itself from looping; it keeps a helper's false only
    // from a scan of its own, since one cut off by depth or a cycle may not hold for another caller.
    private static bool Rolls(System.Reflection.MethodBase method,
        Dictionary<System.Reflection.MethodBase, bool> cache, int depth)
    {
        if (cache.TryGetValue(method, out var known)) return known;
        cache[method] = false;                 // break cycles while this method is scanned
        bool result = false;

        List<HarmonyLib.CodeInstruction> code;
        try { code = PatchProcessor.GetOriginalInstructions(method, null); }
        catch (Exception) { return false; }

        foreach (var instruction in code)
        {
            // newobj also carries a MethodBase operand, but the opcode check below drops it. Only
            // call and callvirt are followed.
            if (instruction.operand is not System.Reflection.MethodBase callee) continue;
            if (instruction.opcode != System.Reflection.Emit.OpCodes.Call
                && instruction.opcode != System.Reflection.Emit.OpCodes.Callvirt)
                continue;

            var owner = callee.DeclaringType;
            if (owner == typeof(UnityEngine.Random) || IsSpawnRoll(callee))
            { result = true; break; }
            // Beyond depth 3, outside this assembly or without a body, a callee is not followed.
            // The method is then not counted as rolling through it.
            if (depth >= 3 || owner == null || owner.Assembly != method.DeclaringType!.Assembly
                || callee.GetMethodBody() == null)
                continue;
            // Only helpers on the method's own type or one of its base types.
            if (owner != method.DeclaringType && !owner.IsAssignableFrom(method.DeclaringType))
                continue;
            if (Rolls(callee, cache, depth + 1)) { result = true; break; }
        }
        // This replaces the provisional false written on entry.
        if (result || depth == 0) cache[method] = result;
        else cache.Remove(method);
        return result;
    }

    // The spawn tables' own rolls.
    private static bool IsSpawnRoll(System.Reflection.MethodBase callee)
    {
        // Compared by simple type name. A nested type such as SpawnTable's SpawnSettings matches
        // on its own name.
        var owner = callee.DeclaringType?.Name ?? "";
        if (owner == "SpawnSettings" && callee.Name == "RandomCheck") return true;
        if (owner == "SpawnTable" && callee.Name == "GetRandomSpawnObject") return true;
        return owner == "SpawnTableAsset" && callee.Name == "GetRandomPrefab";
    }

    private static bool Skipped(string name)
    {
        foreach (var prefix in SkippedPrefixes)
            if (name.StartsWith(prefix, StringComparison.Ordinal)) return true;
        return false;
    }

    private static void Prefix(System.Reflection.MethodBase __originalMethod,
        object? __instance, out bool __state)
    {
        // false tells the finalizer there is nothing to restore, and every early return leaves it
        // that way.
        __state = false;
        if (!Enabled || !RaceRules.InRaceWorld) return;
        var component = __instance as Component;
        if (component == null) return;

        try
        {
            // includeInactive is true, so a spawner under an inactive level object still finds its
            // level.
            var level = component.GetComponentInParent<M_Level>(true);
            if (level == null) return;    // not part of a level

            var sw = Perf.Start();
            int seed = SeedFor(level, component.transform, __originalMethod);
            Perf.Seed(sw);
            // The state is pushed before InitState so the finalizer can put the game's stream back
            // exactly as it was.
            Saved.Push(UnityEngine.Random.state);
            UnityEngine.Random.InitState(seed);
            SeededCalls++;
            __state = true;
        }
        catch (Exception ex)
        {
            // Never fatal: a spawner that cannot be seeded just rolls as it always did.
            if (RaceConfig.Verbose)
                Plugin.Log.LogDebug($"Seeding skipped for {__originalMethod.Name}: {ex.Message}");
        }
    }

    private static void Finalizer(bool __state)
    {
        // A Harmony finalizer runs even when the method throws, so the stream is restored on
        // failure too. An empty stack means a Reset came between the prefix and this finalizer.
        if (!__state || Saved.Count == 0) return;
        UnityEngine.Random.state = Saved.Pop();
    }

    // Where this spawner stands in this level -- not what ran before it. The level plus its
    // position (name, world position, transform path), the method, and how many times this
    // site has been seeded, mixed with the match seed.
    private static int SeedFor(M_Level level, Transform target, System.Reflection.MethodBase method)
    {
        // Rounding to whole units lets positions that differ by a fraction hash alike, unless they
        // straddle a .5 boundary.
        var p = GameBridge.ToShared(level.transform.position);
        uint id = Fnv1a.Add(Fnv1a.Offset, level.levelName);
        id = Fnv1a.Add(id, Mathf.RoundToInt(p.x));
        id = Fnv1a.Add(id, Mathf.RoundToInt(p.y));
        id = Fnv1a.Add(id, Mathf.RoundToInt(p.z));
        id = Fnv1a.Add(id, PathInLevel(level.transform, target));
        id = Fnv1a.Add(id, method.DeclaringType!.Name);
        id = Fnv1a.Add(id, method.Name);

        // The site key leaves out the match seed and the count, so counts build up per site until
        // Reset.
        int siteKey = (int)id;
        CallCounts.TryGetValue(siteKey, out int calls);
        CallCounts[siteKey] = calls + 1;

        // The third call at one site hashes calls = 2, so it differs from the first two.
        return Patches.Mix(Fnv1a.Add(Fnv1a.Add(id, calls), RaceRules.Seed));
    }

    // Transform paths repeat a lot: children spawned out of one prefab share a name, so each
    // piece of the path carries how many earlier siblings had the same name.
    // One parent's worth of sibling facts -- how many children it has, and for each one its
    // index and the whole path piece, so a hit rebuilds nothing.
    private sealed class Siblings
    {
        public int ChildCount;
        /// <summary>
        /// Keyed by child instance ID. The value is the child's sibling index and its path piece.
        /// </summary>
        public readonly Dictionary<int, KeyValuePair<int, string>> Pieces = new();
    }

    /// <summary>
    /// Keyed by the parent's instance ID. Entries stay until Reset.
    /// </summary>
    private static readonly Dictionary<int, Siblings> SiblingCache = new();
    private static readonly Dictionary<string, int> NameCounts = new();
    private static readonly System.Text.StringBuilder KeyBuilder = new(256);

    // The builder and counters are reused statics so the spawn path does not allocate them
    // on every call.
    private static string PathInLevel(Transform root, Transform target)
    {
        // Pieces are inserted at the front while walking up, so the string reads from the level
        // down, e.g. /Room#0/Spawner#1.
        KeyBuilder.Length = 0;
        // If the walk never meets the level, the path runs up to the scene root.
        for (Transform t = target; t != null && t != root; t = t.parent)
            KeyBuilder.Insert(0, Piece(t));
        return KeyBuilder.ToString();
    }

    private static string Piece(Transform t)
    {
        var parent = t.parent;
        // A root transform has no siblings to count, so it is always #0.
        if (parent == null) return "/" + t.name + "#0";
        int key = t.GetInstanceID();
        int count = parent.childCount;

        // Valid while the child count has not changed and the child is still at the index
        // the piece was built for.
        if (!SiblingCache.TryGetValue(parent.GetInstanceID(), out var siblings))
            SiblingCache[parent.GetInstanceID()] = siblings = new Siblings();
        else if (siblings.ChildCount == count && siblings.Pieces.TryGetValue(key, out var cached)
            && cached.Key == t.GetSiblingIndex()) return cached.Value;

        // Rebuild the pieces for every child of this parent.
        siblings.ChildCount = count;
        // Any change in count or index rebuilds the whole parent, because every later sibling's
        // number may shift.
        siblings.Pieces.Clear();
        // Shared static, cleared before each rebuild so counts never leak between parents.
        NameCounts.Clear();
        for (int i = 0; i < count; i++)
        {
            var child = parent.GetChild(i);
            string name = child.name;
            NameCounts.TryGetValue(name, out int n);
            NameCounts[name] = n + 1;
            // Three children named Crate get #0, #1 and #2 in sibling order.
            siblings.Pieces[child.GetInstanceID()] = new(i, $"/{name}#{n}");
        }
        // If the child is still not found after the rebuild, it falls back to #0.
        return siblings.Pieces.TryGetValue(key, out var built) ? built.Value : $"/{t.name}#0";
    }
}
