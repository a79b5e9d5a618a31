// Stand-in for the game's own classes (Assembly-CSharp), written for this project: the player and what the player
// carries (ENT_Player, ObjectTagger, Inventory, Item, Item_Object, HandItem).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The local player's body, camera and hands.</summary>
public class ENT_Player : MonoBehaviour
{
    public static ENT_Player playerObject;

    public CharacterController cCon;
    public CapsuleCollider capsuleCollider;
    public Camera cam;
    public Transform camTransform;
    public Hand[] hands = new Hand[0];
    public bool dead;
    public bool noclip;
    public List<Perk> perks = new List<Perk>();
    private Vector3 vel = Vector3.zero;
    private float camY = 0f;
    private bool locked;
    private bool godMode;

    [Serializable]
    public class Hand
    {
        public GameObject handModel;
        public bool holding;

        public bool IsHolding() { return holding; }
        public Vector3 GetHoldWorldPosition() { return handModel.transform.position; }
    }

    // Finds its parts: the colliders beside it, the camera under it and a hand model on each side of the camera.
    private void Awake()
    {
        playerObject = this;
        cCon = GetComponent<CharacterController>();
        capsuleCollider = GetComponent<CapsuleCollider>();
        cam = GetComponentInChildren<Camera>(true);
        camTransform = cam != null ? cam.transform : transform;
        var hand = new List<Hand>();
        foreach (var side in new[] { "Hand_L", "Hand_R" })
        {
            var model = camTransform.Find(side);
            if (model != null) hand.Add(new Hand { handModel = model.gameObject });
        }
        hands = hand.ToArray();
        if (CL_GameManager.gMan != null) CL_GameManager.gMan.localPlayer = this;
    }

    private void OnDestroy()
    {
        if (playerObject == this) playerObject = null;
    }

    private void Update()
    {
        camTransform.localRotation = Quaternion.Euler(camY, 0f, 0f);
        if (!locked && !dead) transform.position += vel * Time.deltaTime;
    }

    public bool IsLocked() { return locked; }
    public void Lock() { locked = true; }
    public void UnLock() { locked = false; }
    public void SetGodMode(bool on) { godMode = on; }

    /// <summary>Kills the player (not while in god mode): the game manager's Die with the cause.</summary>
    public void Kill(string cause)
    {
        if (dead || godMode || CL_GameManager.gMan == null) return;
        CL_GameManager.gMan.Die(cause);
    }

    public void Revive() { dead = false; }

    public ObjectTagger GetTagger() { return GetComponent<ObjectTagger>(); }

    public Perk GetPerk(string id) { return perks.Find(p => p != null && p.id == id); }

    public bool HasPerkInList(List<Perk> list)
    {
        return list != null && list.Exists(p => p != null && GetPerk(p.id) != null);
    }
}

/// <summary>The tags an object carries ("Player", "Dead", ...).</summary>
public class ObjectTagger : MonoBehaviour
{
    public List<string> tags = new List<string>();

    public bool HasTagInList(List<string> list) { return list != null && list.Exists(tags.Contains); }

    public void AddTag(string tag)
    {
        if (!tags.Contains(tag)) tags.Add(tag);
    }

    public void RemoveTag(string tag) { tags.Remove(tag); }
}

/// <summary>The bag: its loose items and the pouches that hold others.</summary>
public class Inventory : MonoBehaviour
{
    public static Inventory instance;

    public List<Item> bagItems = new List<Item>();
    /// <summary>How close two loose items may lie in the bag.</summary>
    public float minDistance = 0.4f;
    private List<Pouch> pouches = new List<Pouch>();

    public class Pouch
    {
        public List<Item> pouchItems = new List<Item>();
    }

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    internal void AddPouch(Pouch pouch) { pouches.Add(pouch); }

    /// <summary>The bag as packed at the start of a run: the items side by side, front middle.</summary>
    internal void PackBag()
    {
        for (int i = 0; i < bagItems.Count; i++)
        {
            bagItems[i].bagPosition = new Vector3(0.25f * i - 0.25f, 0f, 1.5f);
            var drop = bagItems[i].GetDropObject(false);
            if (drop != null) drop.transform.localPosition = bagItems[i].bagPosition;
        }
    }
}

[Serializable]
public class Item
{
    public string itemName = "";
    public string prefabName = "";
    public string itemTag = "";
    public Vector3 bagPosition;
    internal Item_Object dropObject;

    /// <summary>The object showing the item in the bag; made under the bag when asked and missing.</summary>
    public Item_Object GetDropObject(bool create)
    {
        if (dropObject == null && create && Inventory.instance != null)
        {
            var go = new GameObject(prefabName);
            go.transform.SetParent(Inventory.instance.transform, false);
            go.transform.localPosition = bagPosition;
            dropObject = go.AddComponent<Item_Object>();
            dropObject.itemData = this;
        }
        return dropObject;
    }
}

/// <summary>An item as an object in the world or the bag.</summary>
public class Item_Object : MonoBehaviour
{
    public Item itemData;
}

/// <summary>An item held in a hand; using it takes a moment.</summary>
public class HandItem : MonoBehaviour
{
    public Item item;
    public float useTime = 0.5f;
    private bool isCurrentlyInteracting;
    private float usedAt;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryUse()
    {
        if (item == null || isCurrentlyInteracting) return;
        isCurrentlyInteracting = true;
        usedAt = Time.time;
    }

    private void Update()
    {
        if (isCurrentlyInteracting && Time.time - usedAt >= useTime) isCurrentlyInteracting = false;
    }
}
