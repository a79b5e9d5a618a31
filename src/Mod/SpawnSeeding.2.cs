using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WKRace.Mod {
    // Content seeding for branches loaded through the shared match seed.
    //
    // Enemies, item pickups and other level contents roll Unity's global Random
    // when they spawn, from whatever state the world happens to be in. Two clients
    // could therefore see different contents in the same level.
    //
    // This makes content depend only on the match seed. The level contents
    // assembly is scanned for MonoBehaviour methods whose name marks a spawn entry
    // point and whose IL calls UnityEngine.Random. Each one is wrapped so that its
    // Random calls are drawn from a generator re-seeded from (seed, level name and
    // position, component path, method, occurrence of this method on that
    // component). The same component tree spawns the same contents on every replay.
    //
    // The seed is mixed before use. The state is saved and restored around each
    // call, so the rest of the game's sequence is unchanged.
    internal static class SpawnSeeding {
        /// <summary>
        /// Turning this off leaves the wrappers in place; the prefix then returns without seeding
        /// and the game's own Random state is used.
        /// </summary>
        public static bool Enabled = true;

        // Method names that mark a spawn entry point.
        private static readonly HashSet<string> EntryPoints = new HashSet<string> {
            "Awake", "Start", "OnEnable", "Initialize", "Setup", "Randomize", "Check",
            "Spawn", "SpawnCustom", "SpawnItem", "SpawnDrops", "SpawnObject", "SpawnPolyps",
        };

        // Types whose Random calls are left to the game.
        private static readonly string[] SkippedPrefixes = {
            "UI_", "App_", "HandItem", "Perk", "ENT_Player", "CL_GameManager",
            "WorldLoader", "Projectile", "OS_",
        };
        /// <summary>
        /// Counts only patches that succeeded, for the summary log line.
        /// </summary>
        private static int _wrapped;
        /// <summary>
        /// Counts seeded calls during the current level visit; Reset sets it back to zero.
        /// </summary>
        public static int SeededCalls;

        public static void Apply(Harmony harmony) {
            HarmonyMethod prefix = new HarmonyMethod(typeof(SpawnSeeding), nameof(Prefix));
            HarmonyMethod finalizer = new HarmonyMethod(typeof(SpawnSeeding), nameof(Finalizer));
            // Shared across every method scanned, so a helper reached from many entry points is
            // only walked once.
            Dictionary<System.Reflection.MethodBase, bool> rolls = new Dictionary<System.Reflection.MethodBase, bool>();
            System.Reflection.Assembly assembly = typeof(M_Level).Assembly;
            Type[] types;
            try {
                types = assembly.GetTypes();
            } catch (System.Reflection.ReflectionTypeLoadException error) {
                // Some types may fail to load; the rest are still scanned, and the null entries
                // for the failed ones are dropped.
                types = Array.FindAll(error.Types, t => t != null);
            }
            foreach (Type type in types) {
                // Generic type definitions cannot be patched directly, and the skipped prefixes
                // keep player, UI and loader code on the game's own sequence.
                if (!typeof(MonoBehaviour).IsAssignableFrom(type) || type.IsGenericTypeDefinition || Skipped(type.Name)) continue;
                foreach (var method in type.GetMethods(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)) {
                    if (!EntryPoints.Contains(method.Name) || method.IsAbstract || method.ContainsGenericParameters) continue;
                    // A method with no IL body has nothing to walk or wrap.
                    if (method.GetMethodBody() == null) continue;
                    if (!Rolls(method, rolls, 0)) continue;
                    try {
                        // The finalizer, unlike a postfix, also runs when the original throws, so
                        // the saved Random state is restored on every exit path.
                        harmony.Patch(method, prefix: prefix, finalizer: finalizer);
                        _wrapped++;
                        if (RaceConfig.Verbose) Plugin.Log.LogDebug("Seeding " + type.Name + "." + method.Name);
                    } catch (Exception error) {
                        Plugin.Log.LogWarning("Could not seed " + type.Name + "." + method.Name + ": " + error.Message);
                    }
                }
            }
            Plugin.Log.LogInfo("Level contents: " + _wrapped + " spawn methods will roll from the match seed.");
        }

        // One level visit is over: forget the per-component call counters and the
        // saved random states, so a return to this level seeds from the top.
        public static void Reset() {
            CallCounts.Clear();
            Saved.Clear();
            SiblingCache.Clear();
            SeededCalls = 0;
        }

        private static bool Skipped(string name) {
            for (int i = 0; i < SkippedPrefixes.Length; i++) {
                if (name.StartsWith(SkippedPrefixes[i], StringComparison.Ordinal)) return true;
            }
            return false;
        }

        // Walks the method's IL for Random calls, following calls into the method's
        // own type and its same-assembly base types (with a depth cap). A call rolls
        // when it goes to UnityEngine.Random or to one of the spawn helpers that wrap
        // it (SpawnSettings.RandomCheck, SpawnTable.GetRandomSpawnObject,
        // SpawnTableAsset.GetRandomPrefab).
        private static bool Rolls(System.Reflection.MethodBase method, Dictionary<System.Reflection.MethodBase, bool> cache, int depth) {
            bool known;
            if (cache.TryGetValue(method, out known)) return known;
            // Marking the method as not rolling before the walk stops recursion from looping when
            // methods call each other.
            cache[method] = false;
            bool rolls = false;
            List<CodeInstruction> instructions;
            try {
                instructions = PatchProcessor.GetOriginalInstructions(method, null);
            } catch (Exception) {
                // A method whose IL cannot be read counts as not rolling and is left unwrapped.
                // This result is not cached, so it is tried again on each visit.
                return false;
            }
            foreach (CodeInstruction instruction in instructions) {
                System.Reflection.MethodBase callee = instruction.operand as System.Reflection.MethodBase;
                if (callee == null) continue;
                if (instruction.opcode != System.Reflection.Emit.OpCodes.Call && instruction.opcode != System.Reflection.Emit.OpCodes.Callvirt) continue;
                Type declaring = callee.DeclaringType;
                if (declaring == typeof(UnityEngine.Random) || IsSpawnRoll(callee)) {
                    rolls = true;
                    break;
                }
                // Only calls into the method's own type or a base type in the same assembly are
                // followed, and at most three levels deep. Calls to other classes count only if
                // they go directly to Random or to a listed helper.
                if (depth < 3 && declaring != null && declaring.Assembly == method.DeclaringType.Assembly && callee.GetMethodBody() != null
                    && (declaring == method.DeclaringType || declaring.IsAssignableFrom(method.DeclaringType))
                    && Rolls(callee, cache, depth + 1)) {
                    rolls = true;
                    break;
                }
            }
            cache[method] = rolls;
            return rolls;
        }

        /// <summary>
        /// A stack, because a seeded entry point can trigger another one while it runs. Each
        /// finalizer pops the state its own prefix pushed.
        /// </summary>
        private static readonly Stack<UnityEngine.Random.State> Saved = new Stack<UnityEngine.Random.State>();
        /// <summary>
        /// Keyed by the hash of level, position, path and method. Two different places that collide
        /// on this hash share one counter.
        /// </summary>
        private static readonly Dictionary<int, int> CallCounts = new Dictionary<int, int>();
        /// <summary>
        /// Reused between calls so building the path does not allocate a new builder each time.
        /// This means it must not be used re-entrantly.
        /// </summary>
        private static readonly System.Text.StringBuilder KeyBuilder = new System.Text.StringBuilder(256);

        // A component's place is the chain of names above it, each with how many
        // earlier siblings share that name: everything that differs between visits
        // (the pooled instance ids, the hashed Transform references) stays out of
        // the seed.
        private sealed class Siblings {
            /// <summary>
            /// The child count when the listing was built; a change in this count makes the listing
            /// stale.
            /// </summary>
            public int ChildCount;
            /// <summary>
            /// Maps a child's instance id to its sibling index and its path piece.
            /// </summary>
            public readonly Dictionary<int, KeyValuePair<int, string>> Pieces = new Dictionary<int, KeyValuePair<int, string>>();
        }
        private static readonly Dictionary<int, Siblings> SiblingCache = new Dictionary<int, Siblings>();
        /// <summary>
        /// Scratch table, cleared before each rebuild of a listing.
        /// </summary>
        private static readonly Dictionary<string, int> NameCounts = new Dictionary<string, int>();

        private static bool IsSpawnRoll(System.Reflection.MethodBase callee) {
            // A callee with no declaring type gets an empty name and matches no rule.
            string declaring = callee.DeclaringType != null ? callee.DeclaringType.Name : "";
            if (declaring == "SpawnSettings" && callee.Name == "RandomCheck") return true;
            if (declaring == "SpawnTable" && callee.Name == "GetRandomSpawnObject") return true;
            if (declaring == "SpawnTableAsset" && callee.Name == "GetRandomPrefab") return true;
            return false;
        }

        private static void Prefix(System.Reflection.MethodBase __originalMethod, object __instance, out bool __state) {
            __state = false;
            // Outside the race world, __state stays false, so the finalizer leaves Random alone.
            if (!Enabled || !RaceRules.InRaceWorld) return;
            Component component = __instance as Component;
            if (component == null) return;
            try {
                M_Level level = component.GetComponentInParent<M_Level>(true);
                // Components that are not under a level are not seeded.
                if (level == null) return;
                long start = Perf.Start();
                int seed = SeedFor(level, component.transform, __originalMethod);
                Perf.Seed(start);
                // The state is pushed only after the seed has been worked out, so an exception in
                // SeedFor leaves the stack unchanged.
                Saved.Push(UnityEngine.Random.state);
                UnityEngine.Random.InitState(seed);
                SeededCalls++;
                __state = true;
            } catch (Exception error) {
                // Any failure falls back to unseeded rolls and does not break the spawn.
                if (RaceConfig.Verbose) Plugin.Log.LogDebug("Seeding skipped for " + __originalMethod.Name + ": " + error.Message);
            }
        }

        private static void Finalizer(bool __state) {
            // The pop happens only when this call's own prefix pushed a state.
            if (__state && Saved.Count > 0) UnityEngine.Random.state = Saved.Pop();
        }

        private static int SeedFor(M_Level level, Transform target, System.Reflection.MethodBase method) {
            // The position goes through GameBridge.ToShared and is rounded to whole units, so
            // small float differences do not change the hash. For example, 12.4 and 11.6 both
            // round to 12.
            Vector3 root = GameBridge.ToShared(level.transform.position);
            uint hash = Protocol.Fnv1a.Add(2166136261u, level.levelName);
            hash = Protocol.Fnv1a.Add(hash, Mathf.RoundToInt(root.x));
            hash = Protocol.Fnv1a.Add(hash, Mathf.RoundToInt(root.y));
            hash = Protocol.Fnv1a.Add(hash, Mathf.RoundToInt(root.z));
            hash = Protocol.Fnv1a.Add(hash, PathInLevel(level.transform, target));
            // The declaring type is used, not the runtime type, so a subclass that inherits an
            // entry point hashes like its base.
            hash = Protocol.Fnv1a.Add(hash, method.DeclaringType.Name);
            hash = Protocol.Fnv1a.Add(hash, method.Name);
            // The Nth roll a component's entry point makes is the Nth roll on every
            // replay.
            int key = unchecked((int)hash);
            int occurrence;
            CallCounts.TryGetValue(key, out occurrence);
            CallCounts[key] = occurrence + 1;
            // The match seed is folded in last, so every match gets different contents.
            // Patches.Mix then spreads the hash before it is used to seed Random.
            return Patches.Mix(Protocol.Fnv1a.Add(Protocol.Fnv1a.Add(hash, occurrence), RaceRules.Seed));
        }

        // A child's piece comes from its parent's child listing. The listing is
        // rebuilt whenever the parent's child count changes or the child has moved.
        private static string PathInLevel(Transform root, Transform target) {
            KeyBuilder.Length = 0;
            // Walks up from the target to just below the level root, inserting each piece at the
            // front so the path reads from the top down. If the target is the root itself, the
            // path is empty.
            for (Transform t = target; t != null && t != root; t = t.parent) KeyBuilder.Insert(0, Piece(t));
            return KeyBuilder.ToString();
        }

        private static string Piece(Transform t) {
            Transform p = t.parent;
            // A transform with no parent is always piece #0 of its name.
            if (p == null) return "/" + t.name + "#0";
            int id = t.GetInstanceID();
            int count = p.childCount;
            Siblings listing;
            KeyValuePair<int, string> answer;
            if (SiblingCache.TryGetValue(p.GetInstanceID(), out listing)) {
                // The cached piece is reused only if the child count is unchanged and the child
                // still sits at the same sibling index; otherwise the listing is rebuilt.
                if (listing.ChildCount == count && listing.Pieces.TryGetValue(id, out answer)
                    && answer.Key == t.GetSiblingIndex()) return answer.Value;
            } else {
                SiblingCache[p.GetInstanceID()] = listing = new Siblings();
            }
            listing.ChildCount = count;
            listing.Pieces.Clear();
            NameCounts.Clear();
            for (int i = 0; i < count; i++) {
                Transform child = p.GetChild(i);
                string name = child.name;
                int seen;
                NameCounts.TryGetValue(name, out seen);
                NameCounts[name] = seen + 1;
                // The number is how many earlier siblings have the same name. For children A, B,
                // A, the pieces are /A#0, /B#0 and /A#1.
                listing.Pieces[child.GetInstanceID()] = new KeyValuePair<int, string>(i, "/" + name + "#" + seen);
            }
            // Should the child be missing from the listing, it falls back to piece #0 of its name.
            return listing.Pieces.TryGetValue(id, out answer) ? answer.Value : "/" + t.name + "#0";
        }
    }
}
