// Stand-in for the game's own classes (Assembly-CSharp), written for this project: what stands in the levels
// (buttons, zones, spawners, the artifact device, vending machines, the perk terminal and its computer). Spawners
// roll from UnityEngine.Random when they start.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

/// <summary>A button the player presses.</summary>
public class CL_Button : MonoBehaviour
{
    public UnityEvent activeEvent = new UnityEvent();
    public bool interactable = true;
    public bool singleUse;
    private int presses;

    public bool CanInteract() { return interactable && isActiveAndEnabled && (!singleUse || presses == 0); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact()
    {
        if (!CanInteract()) return;
        presses++;
        activeEvent.Invoke();
    }
}

/// <summary>A button held down until it finishes.</summary>
public class CL_HoldButton : MonoBehaviour
{
    public UnityEvent finishEvent = new UnityEvent();
    public UnityEvent stopEvent = new UnityEvent();
    public float holdTime = 1.5f;
    public bool hasFinished;
    private float held;
    private bool holding;

    /// <summary>The player starts (true) or stops (false) holding it.</summary>
    public void Hold(bool down)
    {
        if (hasFinished || down == holding) return;
        holding = down;
        if (!down) stopEvent.Invoke();
    }

    private void Update()
    {
        if (hasFinished || !holding) return;
        held += Time.deltaTime;
        if (held < holdTime) return;
        hasFinished = true;
        holding = false;
        finishEvent.Invoke();
        stopEvent.Invoke();
    }
}

/// <summary>A zone that fires when an object with one of its tags enters.</summary>
public class UT_TriggerZone : MonoBehaviour
{
    public List<string> entityTags = new List<string>();
    public bool runOnce = true;
    public UnityEvent<Transform> onEnter = new UnityEvent<Transform>();
    private bool hasRun;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider other)
    {
        if (other == null || runOnce && hasRun) return;
        var tagger = other.GetComponent<ObjectTagger>();
        if (tagger == null || !tagger.HasTagInList(entityTags)) return;
        hasRun = true;
        onEnter.Invoke(other.transform);
    }
}

/// <summary>A zone that fires once, while active, for an object whose tag it lists.</summary>
public class UT_EventZone : MonoBehaviour
{
    public bool active = true;
    public string[] triggerTags = new string[0];
    public UnityEvent<Transform> enterEvent = new UnityEvent<Transform>();
    private bool hasRun;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider other)
    {
        if (other == null || !active || hasRun || Array.IndexOf(triggerTags, other.tag) < 0) return;
        hasRun = true;
        enterEvent.Invoke(other.transform);
    }
}

/// <summary>An object that is there only by chance: rolled at start, switched off when the roll fails.</summary>
public class UT_SpawnChance : MonoBehaviour
{
    public float spawnChance = 0.5f;
    public UnityEvent onSuccess = new UnityEvent();

    private void Start() { Check(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Check()
    {
        bool spawned = UnityEngine.Random.value < spawnChance;
        gameObject.SetActive(spawned);
        if (spawned) onSuccess.Invoke();
    }
}

/// <summary>Spawns an item or denizen by its id (on start, by chance, or when told); the spawn lands a frame later.</summary>
public class UT_SpawnEntityByID : MonoBehaviour
{
    public string idToSpawn = "";
    public bool spawnOnStart = true;
    public float spawnChance = 1f;
    public bool hasSpawned;
    private bool spawning;
    private string pending;

    private void Start()
    {
        if (spawnOnStart && UnityEngine.Random.value < spawnChance) SpawnCustom(idToSpawn);
    }

    public void SpawnCustom(string id)
    {
        if (spawning || string.IsNullOrEmpty(id)) return;
        spawning = true;
        pending = id;
    }

    private void Update()
    {
        if (!spawning) return;
        var prefab = CL_AssetManager.GetAssetGameObject(pending);
        var spawned = prefab != null ? Instantiate(prefab) : new GameObject();
        spawned.name = pending;
        spawned.transform.SetParent(transform, false);
        spawning = false;
        hasSpawned = true;
    }
}

/// <summary>Makes a side branch off the level, once.</summary>
public class UT_BranchGenerator : MonoBehaviour
{
    public string[] rooms = { "Side Room", "Collapsed Room", "Vent Room" };
    public GameObject generated;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Generate()
    {
        if (generated != null) return;
        generated = new GameObject(rooms[UnityEngine.Random.Range(0, rooms.Length)]);
        generated.transform.SetParent(transform, false);
    }
}

/// <summary>Switches objects on and off (what a button or zone wired to it does).</summary>
public class UT_SetActive : MonoBehaviour
{
    public GameObject[] show = new GameObject[0];
    public GameObject[] hide = new GameObject[0];

    public void Apply()
    {
        foreach (var go in hide) if (go != null) go.SetActive(false);
        foreach (var go in show) if (go != null) go.SetActive(true);
    }

    public void Apply(Transform other) { Apply(); }
}

/// <summary>The artifact room's device: puts artifacts, drawn at random from its list, on its spawn points.</summary>
public class ENV_ArtifactDevice : MonoBehaviour
{
    public List<Item_Object> artifacts = new List<Item_Object>();
    public List<Transform> artifactSpawners = new List<Transform>();

    private void Start()
    {
        var pool = new List<Item_Object>(artifacts.Where(a => a != null));
        foreach (var spawner in artifactSpawners)
        {
            if (pool.Count == 0 || spawner == null) break;
            var pick = pool[UnityEngine.Random.Range(0, pool.Count)];
            pool.Remove(pick);
            Instantiate(pick, spawner).name = pick.name;
        }
    }
}

/// <summary>A vending machine: each button offers a purchase drawn from its list.</summary>
public class ENV_VendingMachine : MonoBehaviour
{
    public List<Purchase> purchaseList = new List<Purchase>();
    public int slots = 3;
    public VendingButton[] buttons = new VendingButton[0];

    public class Purchase
    {
        public GameObject itemObject;
        public int price;
    }

    public class VendingButton
    {
        public Purchase purchase;
        public string label = "";
    }

    private void Awake()
    {
        buttons = Enumerable.Range(0, slots).Select(_ => new VendingButton()).ToArray();
    }

    private void Start() { GenerateOptions(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateOptions()
    {
        foreach (var button in buttons)
        {
            button.purchase = purchaseList.Count == 0 ? null : purchaseList[UnityEngine.Random.Range(0, purchaseList.Count)];
        }
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        foreach (var button in buttons)
        {
            var p = button.purchase;
            button.label = p == null || p.itemObject == null ? "SOLD OUT" : p.itemObject.name + " (" + p.price + ")";
        }
    }
}

/// <summary>A perk: what it costs, how it stacks, which perks it needs or excludes.</summary>
public class Perk : ScriptableObject
{
    public string id = "";
    public string title = "";
    public int cost;
    public App_PerkPage.PerkPageType perkType;
    public bool canStack;
    public int stackAmount = 1;
    public int stackMax;
    public int minExperience;
    public string requiredUnlock = "";
    public List<Perk> perkBlacklist = new List<Perk>();
    public List<Perk> perkWhitelist = new List<Perk>();
    public List<string> tags = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSpawn()
    {
        return CL_ProgressionManager.playerExperience >= minExperience && CL_ProgressionManager.HasProgressionUnlock(requiredUnlock);
    }
}

/// <summary>The perk terminal's page: deals cards of its type from the perks that can spawn.</summary>
public class App_PerkPage : MonoBehaviour
{
    public enum PerkPageType { Biological, Mechanical }

    public PerkPageType perkPageType;
    public int refreshesLeft;
    public App_PerkPage_Card selectedCard;
    private List<App_PerkPage_Card> cards = new List<App_PerkPage_Card>();
    private int refreshes;

    private void Awake() { cards = GetComponentsInChildren<App_PerkPage_Card>(true).ToList(); }

    private void Start()
    {
        GenerateCards(false);
        UpdateRefreshUI();
    }

    /// <summary>Deals one perk per card, none twice; a refreshed deal costs one more per refresh.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateCards(bool refresh)
    {
        if (refresh) refreshes++;
        var pool = CL_AssetManager.GetFullCombinedAssetDatabase().perkAssets
            .Where(p => p != null && p.perkType == perkPageType && p.CanSpawn()).ToList();
        foreach (var card in cards)
        {
            if (pool.Count == 0) break;
            var perk = pool[UnityEngine.Random.Range(0, pool.Count)];
            pool.Remove(perk);
            var copy = Instantiate(perk);
            copy.cost = perk.cost + refreshes;
            card.Initialize(this, copy);
        }
    }

    /// <summary>Deals again, if a refresh is left.</summary>
    public void RefreshCards()
    {
        if (refreshesLeft <= 0) return;
        GenerateCards(true);
        UpdateRefreshUI();
    }

    public void SubmitCard(App_PerkPage_Card card) { selectedCard = card; }

    /// <summary>One refresh, and one more with the terminal upgrade.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRefreshUI()
    {
        refreshesLeft = Math.Max(0, (FacilityUpgrade.IsOwned("perk_refresh") ? 2 : 1) - refreshes);
    }
}

public class App_PerkPage_Card : MonoBehaviour
{
    public Perk perk;
    public App_PerkPage page;

    public void Initialize(App_PerkPage page, Perk perk)
    {
        this.page = page;
        this.perk = perk;
    }
}

/// <summary>A window of a computer's operating system.</summary>
public class OS_Window : MonoBehaviour
{
    private OS_Manager os;

    private void Awake() { os = GetComponentInParent<OS_Manager>(true); }
}

/// <summary>A computer's operating system.</summary>
public class OS_Manager : MonoBehaviour
{
    public OS_Computer_Interface worldInterface;

    private void Awake() { worldInterface = GetComponent<OS_Computer_Interface>(); }
}

/// <summary>A computer standing in a level, with its own random generator.</summary>
public class OS_Computer_Interface : MonoBehaviour
{
    public int computerID;
    public RngState rng;

    public struct RngState
    {
        public ulong state;
        public ulong inc;
    }

    private void Start()
    {
        rng.inc = ((ulong)computerID << 1) | 1UL;
        rng.state = (ulong)UnityEngine.Random.Range(0, int.MaxValue);
    }
}
