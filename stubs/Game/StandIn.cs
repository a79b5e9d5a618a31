// Stand-in for the game's own classes (Assembly-CSharp), written for this project: the game's content (its two
// scenes, its assets and the levels of a campaign run) and GameStandIn, the entry for the example that plays the
// player's part. Level, region and item names are the ones the project already uses.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// The player's part (stand-in only). Call RegisterScenes and load the menu scene, then run frames with
/// EngineLoop.RunFrame. The player acts only while alive, not locked and the game not paused; each action says
/// whether it happened.
/// </summary>
public static class GameStandIn
{
    public const string MenuScene = "Main-Menu";
    public const string RunScene = "Game-Main";

    public static void RegisterScenes()
    {
        SceneManager.SceneBuilders[MenuScene] = GameAssets.BuildMenu;
        SceneManager.SceneBuilders[RunScene] = GameAssets.BuildRun;
    }

    /// <summary>What the menu's Play does: a campaign run, from the given seed (none: a random one).</summary>
    public static void StartCampaign(string seed = null)
    {
        RegisterScenes();
        WorldLoader.SetPresetSeed(seed);
        CL_GameManager.gamemode = GameAssets.Campaign;
        SceneManager.LoadScene(GameAssets.Campaign.gamemodeScene);
    }

    /// <summary>Climbs into the next level (its OnEnter runs); null when the player can't or is in the last.</summary>
    public static M_Level ClimbToNextLevel()
    {
        var player = ActivePlayer();
        var world = WorldLoader.instance;
        if (player == null || world == null || !WorldLoader.isLoaded) return null;
        var levels = world.GetCurrentBranch().levelTracker;
        int next = levels.IndexOf(world.GetCurrentLevel()) + 1;
        if (next < 1 || next >= levels.Count) return null;
        var level = levels[next].GetLevel();
        player.transform.position = level.transform.position + Vector3.up;
        level.OnEnter();
        return level;
    }

    /// <summary>Climbs through the remaining levels and out of the top of the last: the game manager's Win.</summary>
    public static bool ReachTop()
    {
        var world = WorldLoader.instance;
        if (ActivePlayer() == null || world == null || !WorldLoader.isLoaded) return false;
        var levels = world.GetCurrentBranch().levelTracker;
        while (levels.Count > 0 && world.GetCurrentLevel() != levels[levels.Count - 1])
        {
            if (ClimbToNextLevel() == null) return false;
        }
        CL_GameManager.gMan.Win();
        return true;
    }

    /// <summary>
    /// Kills the player with the cause (a key of the "deathmessages" table, such as "fall"); true when the player
    /// is dead afterwards (a plug-in may turn the death into something else).
    /// </summary>
    public static bool Die(string cause)
    {
        var player = ENT_Player.playerObject;
        if (player == null || player.dead) return false;
        player.Kill(cause);
        return player.dead;
    }

    /// <summary>Presses the nearest button of that name; a hold button is held until it finishes.</summary>
    public static bool PressButton(string name)
    {
        if (ActivePlayer() == null) return false;
        var button = Nearest<CL_Button>(name);
        if (button != null)
        {
            button.Interact();
            return true;
        }
        var hold = Nearest<CL_HoldButton>(name);
        if (hold == null) return false;
        hold.Hold(true);
        return true;
    }

    /// <summary>Walks into the nearest trigger or event zone of that name.</summary>
    public static bool EnterZone(string name)
    {
        var player = ActivePlayer();
        if (player == null) return false;
        var zone = Nearest<UT_TriggerZone>(name);
        if (zone != null)
        {
            zone.OnTriggerEnter(player.capsuleCollider);
            return true;
        }
        var eventZone = Nearest<UT_EventZone>(name);
        if (eventZone == null) return false;
        eventZone.OnTriggerEnter(player.capsuleCollider);
        return true;
    }

    private static ENT_Player ActivePlayer()
    {
        var player = ENT_Player.playerObject;
        var manager = CL_GameManager.gMan;
        return player == null || player.dead || player.IsLocked() || manager == null || manager.isPaused ? null : player;
    }

    private static T Nearest<T>(string name) where T : Component
    {
        var from = ENT_Player.playerObject.transform.position;
        return Object.FindObjectsByType<T>(FindObjectsSortMode.None).Where(c => c.name == name)
            .OrderBy(c => Vector3.Distance(c.transform.position, from)).FirstOrDefault();
    }
}

/// <summary>The game's content: its assets (made once, kept across scenes) and the builders of its scenes.</summary>
internal static class GameAssets
{
    private static GameObject _root;
    private static WKAssetDatabase _database;
    private static M_Gamemode _campaign;
    private static List<M_Region> _regions;

    internal static WKAssetDatabase Database { get { Load(); return _database; } }
    internal static M_Gamemode Campaign { get { Load(); return _campaign; } }

    /// <summary>The hidden, inactive object under which the prefabs lie (so nothing in them runs).</summary>
    private static Transform Root
    {
        get
        {
            if (_root == null)
            {
                _root = new GameObject("Game Assets") { hideFlags = HideFlags.HideAndDontSave };
                _root.SetActive(false);
                Object.DontDestroyOnLoad(_root);
            }
            return _root.transform;
        }
    }

    private static void Load()
    {
        if (_database != null) return;
        _database = Asset<WKAssetDatabase>("Asset Database");
        Asset<TMP_FontAsset>("Ticketing SDF").material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "Ticketing SDF Material" };
        var unlock = Asset<ProgressionUnlock>("Unlock_Competitive");
        unlock.requiredExperience = 1000;
        var competitive = Asset<GamemodeSetting>("Setting_Competitive");
        competitive.id = "competitive";
        competitive.unlock = unlock;
        _campaign = Asset<M_Gamemode>("GM_Campaign");
        _campaign.gamemodeName = "Campaign";
        _campaign.gamemodeScene = GameStandIn.RunScene;
        _campaign.baseGamemode = true;
        _campaign.allowCompetitive = true;
        _campaign.settings.Add(competitive);

        foreach (var item in new[] { "Item_Food_Bar:Food Bar", "Item_Pillbottle:Pill Bottle", "Item_BlinkEye:Blink Eye", "Item_Rope:Rope",
            "Artifact_WaxedBelt:Waxed Belt", "Artifact_BrassCompass:Brass Compass", "Artifact_GlassEye:Glass Eye", "Artifact_RustedKey:Rusted Key" })
        {
            var parts = item.Split(':');
            var prefab = Put<Item_Object>(Root, parts[0], Vector3.zero);
            prefab.itemData = new Item { itemName = parts[1], prefabName = parts[0] };
            _database.entityAssets.Add(prefab.gameObject);
        }
        _database.entityAssets.Add(Put(Root, "Denizen_SlugGrub", Vector3.zero));

        var stasis = Perk("Metabolic Stasis", App_PerkPage.PerkPageType.Mechanical, 3);
        Perk("Conditioned Polyphagia", App_PerkPage.PerkPageType.Biological, 3);
        Perk("Metabolic Overdrive", App_PerkPage.PerkPageType.Biological, 4, "unstable-timed").perkBlacklist.Add(stasis);
        Perk("Rabbit DNA", App_PerkPage.PerkPageType.Biological, 2);
        Perk("Pulse Organ", App_PerkPage.PerkPageType.Biological, 4, "unstable-item").minExperience = 500;
        var grafts = Perk("Tendon Grafts", App_PerkPage.PerkPageType.Biological, 2);
        grafts.canStack = true;
        grafts.stackMax = 3;
        Perk("Grip Servos", App_PerkPage.PerkPageType.Mechanical, 3);
        Perk("Piton Loader", App_PerkPage.PerkPageType.Mechanical, 2);

        _regions = new List<M_Region>
        {
            Region("Silos",
                Subregion("Silos", Level("M1_Silos_SafeArea_01", 24f, SafeArea)),
                Subregion("Deep Storage", 2, Level("M1_Silos_Storage_01", 20f, StorageShelves),
                    Level("M1_Silos_Storage_02", 20f, StorageSpawners), Level("M1_Silos_Storage_03", 20f, StorageLocked)),
                Subregion("Silos", Level("M2_Silos_ShaftBottom", 32f, ShaftBottom),
                    Level("Campaign_Interlude_Silo_To_Pipeworks_01", 28f, SiloToPipeworks))),
            Region("Pipeworks",
                Subregion("Pipeworks", Level("Campaign_Interlude_Chute_To_Habitation", 30f, ChuteToHabitation))),
        };
    }

    // ---- the levels -------------------------------------------------------------------------------------------

    private static void SafeArea(M_Level level)
    {
        PerkTerminal(level, 1, App_PerkPage.PerkPageType.Biological, 3, new Vector3(3f, 1f, 4f));
        Vending(level, new Vector3(-3f, 1f, 4f), "Item_Food_Bar", "Item_Pillbottle", "Item_BlinkEye", "Item_Rope");
        Put<UT_SpawnChance>(Put(level.transform, "Shelf", new Vector3(2f, 1f, -4f)).transform, "Item_Food_Bar", Vector3.zero);
        var door = Put(level.transform, "Door", new Vector3(0f, 12f, 5f));
        var doors = Put<UT_SetActive>(level.transform, "Door Controller", new Vector3(0f, 12f, 5f));
        doors.hide = new[] { door };
        Put<CL_Button>(level.transform, "Door Button", new Vector3(1f, 12f, 5f)).activeEvent.AddPersistentListener(doors.Apply);
    }

    private static void StorageShelves(M_Level level)
    {
        var shelves = Put(level.transform, "Shelves", new Vector3(0f, 1f, 3f)).transform;
        Put<UT_SpawnChance>(shelves, "Item_Food_Bar", new Vector3(-1f, 0f, 0f)).spawnChance = 0.35f;
        Put<UT_SpawnChance>(shelves, "Item_Pillbottle", new Vector3(1f, 0f, 0f)).spawnChance = 0.35f;
        Put(level.transform, "Secret Room", new Vector3(0f, 8f, -6f));
        Put<UT_SpawnChance>(level.transform, "Level_Secret_Entrance_Blocked", new Vector3(0f, 8f, -5f)).spawnChance = 0.6f;
    }

    private static void StorageSpawners(M_Level level)
    {
        level.spawnSettings = new SpawnTable.SpawnSettings();
        level.spawnSettings.modifiers.Add(new SSM_DateTimeRange { startMonth = 12, startDay = 20, endMonth = 1, endDay = 6, falseValue = 1f, trueValue = 0.5f });
        var food = Put<UT_SpawnEntityByID>(level.transform, "Food Spawner", new Vector3(-2f, 1f, 2f));
        food.idToSpawn = "Item_Food_Bar";
        food.spawnChance = 0.4f;
        var pills = Put<UT_SpawnEntityByID>(level.transform, "Pill Spawner", new Vector3(2f, 1f, 2f));
        pills.idToSpawn = "Item_Pillbottle";
        pills.spawnChance = 0.4f;
    }

    private static void StorageLocked(M_Level level)
    {
        level.spawnSettings = new SpawnTable.SpawnSettings { requiredUnlock = "Deep Storage Access" };
        Put(level.transform, "Crates", new Vector3(0f, 1f, 0f));
    }

    private static void ShaftBottom(M_Level level)
    {
        var device = Put<ENV_ArtifactDevice>(level.transform, "Artifact Device", new Vector3(0f, 2f, 6f));
        device.artifacts = _database.entityAssets.Select(o => o.GetComponent<Item_Object>())
            .Where(a => a != null && a.name.StartsWith("Artifact_")).ToList();
        for (int i = 1; i <= 3; i++) device.artifactSpawners.Add(Put(device.transform, "Artifact Spawner " + i, new Vector3(i - 2f, 0f, 0f)).transform);

        var alarm = Put<UT_SetActive>(level.transform, "Alarm", Vector3.zero);
        alarm.show = new[] { Put(alarm.transform, "Alarm Lights", Vector3.up) };
        alarm.show[0].SetActive(false);
        var zone = Put<UT_TriggerZone>(level.transform, "Alarm Zone", new Vector3(0f, 4f, 0f));
        zone.entityTags.Add("Player");
        zone.onEnter.AddPersistentListener(alarm.Apply);

        var lights = Put<UT_SetActive>(level.transform, "Shaft Lights", Vector3.zero);
        lights.hide = new[] { Put(lights.transform, "Darkness", Vector3.zero) };
        var eventZone = Put<UT_EventZone>(level.transform, "Shaft Event Zone", new Vector3(0f, 16f, 0f));
        eventZone.triggerTags = new[] { "Player" };
        eventZone.enterEvent.AddPersistentListener(lights.Apply);

        var branch = Put<UT_BranchGenerator>(level.transform, "Side Branch", new Vector3(6f, 20f, 0f));
        Put<CL_HoldButton>(level.transform, "Crank", new Vector3(5f, 20f, 0f)).finishEvent.AddPersistentListener(branch.Generate);
    }

    private static void SiloToPipeworks(M_Level level)
    {
        var slugs = Put<UT_SpawnEntityByID>(level.transform, "Slug Spawner", new Vector3(-3f, 2f, -3f));
        slugs.idToSpawn = "Denizen_SlugGrub";
        slugs.spawnChance = 0.5f;
        PerkTerminal(level, 2, App_PerkPage.PerkPageType.Mechanical, 2, new Vector3(3f, 1f, 4f));
        Vending(level, new Vector3(-3f, 1f, 4f), "Item_BlinkEye", "Item_Rope", "Item_Food_Bar");

        var goop = Put(level.transform, "Goop", new Vector3(0f, 0.5f, 0f));
        var shaftDoor = Put(level.transform, "Shaft Door", new Vector3(0f, 26f, 0f));
        shaftDoor.SetActive(false);
        var controller = Put<UT_SetActive>(level.transform, "Goop Controller - Stop And Close Door", new Vector3(0f, 25f, 4f));
        controller.hide = new[] { goop };
        controller.show = new[] { shaftDoor };
        var seal = Put<CL_Button>(level.transform, "Shaft Seal Button", new Vector3(1f, 25f, 4f));
        seal.singleUse = true;
        seal.activeEvent.AddPersistentListener(controller.Apply);
    }

    private static void ChuteToHabitation(M_Level level)
    {
        PerkTerminal(level, 3, App_PerkPage.PerkPageType.Biological, 3, new Vector3(-3f, 1f, 4f));
    }

    /// <summary>A computer with the perk terminal's page open on it, dealing cards.</summary>
    private static void PerkTerminal(M_Level level, int id, App_PerkPage.PerkPageType type, int cards, Vector3 at)
    {
        var computer = Put<OS_Computer_Interface>(level.transform, "Computer", at);
        computer.computerID = id;
        computer.gameObject.AddComponent<OS_Manager>();
        var page = Put<App_PerkPage>(computer.transform, "Perk App", Vector3.zero);
        page.gameObject.AddComponent<OS_Window>();
        page.perkPageType = type;
        for (int i = 1; i <= cards; i++) Put<App_PerkPage_Card>(page.transform, "Card " + i, new Vector3(i * 0.3f, 0f, 0f));
    }

    private static void Vending(M_Level level, Vector3 at, params string[] items)
    {
        var machine = Put<ENV_VendingMachine>(level.transform, "Vending Machine", at);
        foreach (var item in items)
        {
            machine.purchaseList.Add(new ENV_VendingMachine.Purchase { itemObject = CL_AssetManager.GetAssetGameObject(item), price = item.Length % 3 + 1 });
        }
    }

    /// <summary>The level's asset, made from its holder under the hidden root.</summary>
    internal static M_Level MakeLevel(M_Level.LevelAssetHolder holder)
    {
        var level = Put<M_Level>(Root, holder.id, Vector3.zero);
        level.levelName = holder.id;
        level.length = holder.length;
        holder.contents(level);
        return level;
    }

    // ---- the scenes -------------------------------------------------------------------------------------------

    internal static void BuildMenu()
    {
        Load();
        new GameObject("EventSystem").AddComponent<EventSystem>();
        var menu = Path(null, "Canvas - Main Menu/Main Menu");
        MenuButton(menu, "Play", "PLAY").onClick.AddListener(() => GameStandIn.StartCampaign());
        var support = Path(menu, "Support Menu");
        MenuButton(support, "Update Info", "UPDATE INFO");
        MenuButton(support, "Discord", "DISCORD");
        BuildGameManager();
    }

    internal static void BuildRun()
    {
        Load();
        if (CL_GameManager.gamemode == null) CL_GameManager.gamemode = _campaign;
        new GameObject("EventSystem").AddComponent<EventSystem>();
        BuildGameManager();
        new GameObject("Input").AddComponent<InputManager>();
        new GameObject("Console").AddComponent<CommandConsole>();

        var player = new GameObject("Player") { tag = "Player" };
        player.AddComponent<CapsuleCollider>();
        player.AddComponent<CharacterController>();
        player.AddComponent<ObjectTagger>().tags.Add("Player");
        var camera = Put<Camera>(player.transform, "Main Camera", new Vector3(0f, 1.6f, 0f));
        camera.tag = "MainCamera";
        Put<MeshRenderer>(camera.transform, "Hand_L", new Vector3(-0.3f, -0.3f, 0.5f));
        var hand = Put<MeshRenderer>(camera.transform, "Hand_R", new Vector3(0.3f, -0.3f, 0.5f));
        hand.gameObject.AddComponent<HandItem>().item = new Item { itemName = "Piton", prefabName = "Item_Piton" };
        var bag = Put<Inventory>(player.transform, "Bag", new Vector3(0f, 0f, -0.5f));
        var food = new Item { itemName = "Food Bar", prefabName = "Item_Food_Bar" };
        bag.bagItems.Add(new Item { itemName = "Flare Gun", prefabName = "Item_Flaregun", itemTag = "flaregun" });
        bag.bagItems.Add(new Item { itemName = "Rope", prefabName = "Item_Rope" });
        bag.bagItems.Add(food);
        bag.AddPouch(new Inventory.Pouch { pouchItems = { food } });
        foreach (var item in bag.bagItems) item.GetDropObject(true);
        player.AddComponent<ENT_Player>();

        new GameObject("World").AddComponent<WorldLoader>().regions = _regions;
    }

    /// <summary>The game manager with its pause menu (which the manager hides when it starts).</summary>
    private static void BuildGameManager()
    {
        var go = new GameObject("GameManager");
        var manager = go.AddComponent<CL_GameManager>();
        var layout = Path(go.transform, "Canvas/Pause/Pause Menu/Pause Buttons/Pause Layout");
        MenuButton(layout, "Resume", "RESUME").onClick.AddListener(manager.UnPause);
        Put(layout, "Gap.01", Vector3.zero);
        MenuButton(layout, "Settings", "SETTINGS");
        Put(layout, "Gap.02", Vector3.zero);
        MenuButton(layout, "Quit", "QUIT").onClick.AddListener(() => manager.LoadScene(GameStandIn.MenuScene, true));
        manager.pauseMenu = go.transform.Find("Canvas/Pause").gameObject;
    }

    private static Button MenuButton(Transform parent, string name, string label)
    {
        var button = Put<Button>(parent, name, Vector3.zero);
        button.gameObject.AddComponent<UI_MenuButton>();
        Put<TextMeshProUGUI>(button.transform, "Text", Vector3.zero).text = label;
        return button;
    }

    // ---- making objects ---------------------------------------------------------------------------------------

    private static T Asset<T>(string name) where T : ScriptableObject
    {
        var asset = ScriptableObject.CreateInstance<T>();
        asset.name = name;
        return asset;
    }

    private static Perk Perk(string title, App_PerkPage.PerkPageType type, int cost, params string[] tags)
    {
        var perk = Asset<Perk>("Perk_" + title.Replace(" ", ""));
        perk.id = perk.name;
        perk.title = title;
        perk.perkType = type;
        perk.cost = cost;
        perk.tags.AddRange(tags);
        _database.perkAssets.Add(perk);
        return perk;
    }

    private static M_Level.LevelAssetHolder Level(string id, float length, System.Action<M_Level> contents)
    {
        var holder = new M_Level.LevelAssetHolder { id = id, length = length, contents = contents };
        _database.levelAssets.Add(holder);
        return holder;
    }

    private static M_Subregion Subregion(string name, params M_Level.LevelAssetHolder[] levels)
    {
        var subregion = Asset<M_Subregion>(name);
        subregion.subregionName = name;
        subregion.levelReferences.AddRange(levels);
        return subregion;
    }

    /// <summary>A subregion giving count levels drawn from the pool.</summary>
    private static M_Subregion Subregion(string name, int count, params M_Level.LevelAssetHolder[] pool)
    {
        var subregion = Asset<M_Subregion>(name);
        subregion.subregionName = name;
        subregion.levelGroups.Add(new M_Subregion.LevelGroup { levelReferences = pool.ToList(), count = count });
        return subregion;
    }

    private static M_Region Region(string name, params M_Subregion[] subregions)
    {
        var region = Asset<M_Region>(name);
        region.regionName = name;
        region.subregions.AddRange(subregions);
        return region;
    }

    /// <summary>A new object under parent (null: a root of the active scene) at a local position.</summary>
    private static GameObject Put(Transform parent, string name, Vector3 at)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        return go;
    }

    private static T Put<T>(Transform parent, string name, Vector3 at) where T : Component
    {
        return Put(parent, name, at).AddComponent<T>();
    }

    /// <summary>The object at the end of a path of names under parent, made where missing.</summary>
    private static Transform Path(Transform parent, string path)
    {
        foreach (var name in path.Split('/'))
        {
            var next = parent != null ? parent.Find(name) : null;
            parent = next != null ? next : Put(parent, name, Vector3.zero).transform;
        }
        return parent;
    }
}
