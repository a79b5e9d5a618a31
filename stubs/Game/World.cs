// Stand-in for the game's own classes (Assembly-CSharp), written for this project: the world and how it is made
// (WorldLoader, regions, subregions, levels, spawn settings, the asset database). The world loader makes a run's
// levels one above the other from the preset seed; each level draws from UnityEngine.Random as it is made.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Makes the run's levels, from the preset seed, when the run scene starts.</summary>
public class WorldLoader : MonoBehaviour
{
    public static WorldLoader instance;
    public static bool isLoaded;
    private static string presetSeed = "";

    /// <summary>The regions of the run, bottom to top.</summary>
    public List<M_Region> regions = new List<M_Region>();
    public BranchInfo currentBranch;
    public int seed;
    private int currentLevel = -1;

    /// <summary>The branch of levels made for a run.</summary>
    public class BranchInfo
    {
        public string branchName = "";
        public List<LevelInfo> levelTracker = new List<LevelInfo>();
    }

    /// <summary>A made level and the asset it was made from.</summary>
    public class LevelInfo
    {
        private readonly M_Level level;
        private readonly M_Level.LevelAssetHolder asset;

        public LevelInfo(M_Level level, M_Level.LevelAssetHolder asset)
        {
            this.level = level;
            this.asset = asset;
        }

        public M_Level GetLevel() { return level; }
        public M_Level.LevelAssetHolder GetLevelAssetReference() { return asset; }
    }

    /// <summary>The seed the next world is made from (empty: a new random one).</summary>
    public static void SetPresetSeed(string seed) { presetSeed = seed ?? ""; }

    private void Awake()
    {
        instance = this;
        isLoaded = false;
    }

    private void Start() { Initialize(); }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        isLoaded = false;
    }

    /// <summary>Makes the levels of every region, each above the last, and puts the player in the first.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize()
    {
        isLoaded = false;
        var text = CL_SaveManager.loadSessionSaveOnLoad && CL_SaveManager.isSavedRun ? CL_SaveManager.savedSeed : presetSeed;
        seed = SeedOf(text);
        UnityEngine.Random.InitState(seed);
        currentBranch = new BranchInfo { branchName = "main" };
        currentLevel = -1;
        float height = 0f;
        foreach (var region in regions)
        {
            foreach (var subregion in region.subregions)
            {
                if (!subregion.ForceSpawn() && !subregion.CanSpawn()) continue;
                foreach (var holder in subregion.GetGenerationLevels().fullList)
                {
                    var level = Instantiate(holder.GetLevel(), transform);
                    level.name = holder.id;
                    level.region = region;
                    level.subRegion = subregion;
                    level.transform.localPosition = new Vector3(0f, height, 0f);
                    // Some levels are made mirrored.
                    if (UnityEngine.Random.value < 0.5f) level.transform.localScale = new Vector3(-1f, 1f, 1f);
                    level.gameObject.SetActive(true);
                    level.OnSpawn();
                    currentBranch.levelTracker.Add(new LevelInfo(level, holder));
                    height += holder.length;
                }
            }
        }
        isLoaded = true;
        var player = ENT_Player.playerObject;
        if (player == null || currentBranch.levelTracker.Count == 0) return;
        var first = currentBranch.levelTracker[0].GetLevel();
        player.transform.position = first.transform.position + Vector3.up;
        first.OnEnter();
    }

    /// <summary>A number is the seed itself; any other text is hashed (FNV-1a); none gives a random seed.</summary>
    private static int SeedOf(string text)
    {
        if (string.IsNullOrEmpty(text)) return new System.Random().Next();
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)) return number;
        uint h = 2166136261u;
        foreach (var c in text) { h ^= c; h *= 16777619u; }
        return (int)h;
    }

    public BranchInfo GetCurrentBranch() { return currentBranch; }

    /// <summary>The level the player last entered.</summary>
    public LevelInfo GetCurrentLevel()
    {
        return currentBranch != null && currentLevel >= 0 && currentLevel < currentBranch.levelTracker.Count
            ? currentBranch.levelTracker[currentLevel] : null;
    }

    internal void EnterLevel(M_Level level)
    {
        int index = currentBranch != null ? currentBranch.levelTracker.FindIndex(i => i.GetLevel() == level) : -1;
        if (index >= 0) currentLevel = index;
    }
}

/// <summary>A region of the climb, made of subregions.</summary>
public class M_Region : ScriptableObject
{
    public string regionName = "";
    public List<M_Subregion> subregions = new List<M_Subregion>();
}

/// <summary>A part of a region: its fixed levels, then levels drawn from its groups.</summary>
public class M_Subregion : ScriptableObject
{
    public string subregionName = "";
    /// <summary>Levels made every time, in order.</summary>
    public List<M_Level.LevelAssetHolder> levelReferences = new List<M_Level.LevelAssetHolder>();
    /// <summary>Pools each giving some of their levels, drawn at random.</summary>
    public List<LevelGroup> levelGroups = new List<LevelGroup>();
    /// <summary>Whether the subregion is made at all (none: always).</summary>
    public SpawnTable.SpawnSettings spawnSettings;
    public bool forceSpawn;

    public class LevelGroup
    {
        public List<M_Level.LevelAssetHolder> levelReferences = new List<M_Level.LevelAssetHolder>();
        public int count = 1;
    }

    /// <summary>The levels one making of the subregion gives.</summary>
    public class GenerationLevelsOutput
    {
        public List<M_Level.LevelAssetHolder> startLevels = new List<M_Level.LevelAssetHolder>();
        public List<M_Level.LevelAssetHolder> midLevels = new List<M_Level.LevelAssetHolder>();
        public List<M_Level.LevelAssetHolder> endLevels = new List<M_Level.LevelAssetHolder>();
        public List<M_Level.LevelAssetHolder> fullList = new List<M_Level.LevelAssetHolder>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ForceSpawn() { return forceSpawn; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSpawn() { return spawnSettings == null || spawnSettings.RandomCheck(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GenerationLevelsOutput GetGenerationLevels()
    {
        var output = new GenerationLevelsOutput();
        output.midLevels.AddRange(levelReferences);
        foreach (var group in levelGroups)
        {
            var candidates = group.levelReferences.Where(h => h != null && h.GetLevel() != null
                && (h.GetLevel().spawnSettings == null || h.GetLevel().spawnSettings.RandomCheck())).ToList();
            for (int i = 0; i < group.count && candidates.Count > 0; i++)
            {
                var pick = candidates[UnityEngine.Random.Range(0, candidates.Count)];
                candidates.Remove(pick);
                output.midLevels.Add(pick);
            }
        }
        output.fullList.AddRange(output.startLevels);
        output.fullList.AddRange(output.midLevels);
        output.fullList.AddRange(output.endLevels);
        return output;
    }
}

/// <summary>One level of the climb.</summary>
public class M_Level : MonoBehaviour
{
    public string levelName = "";
    public M_Region region;
    public M_Subregion subRegion;
    public SpawnTable.SpawnSettings spawnSettings;
    /// <summary>The level's height.</summary>
    public float length = 20f;
    public bool spawned;
    public int timesEntered;

    /// <summary>A level as an asset: made once (inactive, kept across scenes), copied for each run.</summary>
    public class LevelAssetHolder
    {
        public string id = "";
        public float length = 20f;
        /// <summary>Fills a new level asset with its contents.</summary>
        internal Action<M_Level> contents;
        private M_Level asset;

        public M_Level GetLevel()
        {
            if (asset == null && contents != null) asset = GameAssets.MakeLevel(this);
            return asset;
        }
    }

    public Bounds GetLocalBounds() { return new Bounds(new Vector3(0f, length / 2f, 0f), new Vector3(12f, length, 12f)); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawn() { spawned = true; }

    /// <summary>The player came into the level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnter()
    {
        timesEntered++;
        if (WorldLoader.instance != null) WorldLoader.instance.EnterLevel(this);
    }
}

/// <summary>Objects to spawn and the rules each spawns by.</summary>
public class SpawnTable
{
    public List<GameObject> spawnObjects = new List<GameObject>();
    public List<SpawnSettings> settings = new List<SpawnSettings>();

    /// <summary>One of the objects, drawn by their effective chances; null when none can spawn.</summary>
    public GameObject GetRandomSpawnObject()
    {
        var chances = spawnObjects.Select((o, i) => i < settings.Count && settings[i] != null ? settings[i].GetEffectiveSpawnChance() : 1f).ToList();
        float roll = UnityEngine.Random.value * chances.Sum();
        for (int i = 0; i < spawnObjects.Count; i++)
        {
            if (chances[i] > 0f && (roll -= chances[i]) <= 0f) return spawnObjects[i];
        }
        return null;
    }

    /// <summary>The chance of a spawn and what it waits for (unlocks, experience, flags, statistics, dates).</summary>
    public class SpawnSettings
    {
        public float spawnChance = 1f;
        public int minExperience;
        public string requiredUnlock = "";
        public string requiredFlag = "";
        public string requiredStatistic = "";
        public int requiredStatisticValue;
        public bool requireWin;
        public List<SSM_DateTimeRange> modifiers = new List<SSM_DateTimeRange>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetEffectiveSpawnChance()
        {
            if (CL_ProgressionManager.playerExperience < minExperience || !CL_ProgressionManager.HasProgressionUnlock(requiredUnlock)) return 0f;
            if (!string.IsNullOrEmpty(requiredFlag) && (CL_GameManager.gMan == null || !CL_GameManager.gMan.HasActiveFlag(requiredFlag))) return 0f;
            if (!string.IsNullOrEmpty(requiredStatistic) && StatManager.GetTotalStatisticInt(requiredStatistic) < requiredStatisticValue) return 0f;
            if (requireWin && (CL_GameManager.gamemode == null || !CL_GameManager.gamemode.HasWonGamemode())) return 0f;
            float chance = spawnChance;
            foreach (var modifier in modifiers) chance *= modifier.Check();
            return chance;
        }

        public bool RandomCheck() { return UnityEngine.Random.value < GetEffectiveSpawnChance(); }
    }
}

public class SpawnTableAsset : ScriptableObject
{
    public SpawnTable table = new SpawnTable();

    public GameObject GetRandomPrefab() { return table.GetRandomSpawnObject(); }
}

/// <summary>A spawn modifier for a time of year: trueValue inside the dates, falseValue outside.</summary>
public class SSM_DateTimeRange
{
    public int startMonth = 1, startDay = 1, endMonth = 12, endDay = 31;
    public float trueValue = 1f;
    public float falseValue = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float Check()
    {
        var now = DateTime.Now;
        int day = now.Month * 100 + now.Day, start = startMonth * 100 + startDay, end = endMonth * 100 + endDay;
        bool inside = start <= end ? day >= start && day <= end : day >= start || day <= end;
        return inside ? trueValue : falseValue;
    }
}

/// <summary>The game's assets: levels, perks and spawnable objects.</summary>
public static class CL_AssetManager
{
    public static WKAssetDatabase GetFullCombinedAssetDatabase() { return GameAssets.Database; }

    public static Perk GetPerkAsset(string id, string modID)
    {
        return GameAssets.Database.perkAssets.FirstOrDefault(p => p != null && p.id == id);
    }

    /// <summary>The prefab spawned for an id (an item or a denizen), or null.</summary>
    public static GameObject GetAssetGameObject(string id)
    {
        return GameAssets.Database.entityAssets.FirstOrDefault(o => o != null && o.name == id);
    }
}

public class WKAssetDatabase : ScriptableObject
{
    public List<M_Level.LevelAssetHolder> levelAssets = new List<M_Level.LevelAssetHolder>();
    public List<Perk> perkAssets = new List<Perk>();
    public List<GameObject> entityAssets = new List<GameObject>();
}
