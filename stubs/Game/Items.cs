// Stand-in for the game's items (Assembly-CSharp): Item, LootData with its Rarity, and the item
// prefabs the game keeps under Resources "0_Items".
//
// Stand-in-only helpers for the player program:
//   ItemCatalogue.Register(): creates the prefabs (Apple, Bandage, Rope, Lantern, Compass, Mushroom,
//     Flare) and registers each with Resources.Register("0_Items", gameObject); safe to call again.
//   ItemCatalogue.Names: the prefab names; ItemCatalogue.Prefab(name): the prefab's Item or null.
//   Item.FindLoose(string name): the world item of that name nobody holds (lowest view id), or null.
//   Item.All: every live item that is not a prefab.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public enum Rarity { Common, Uncommon, Rare, Epic, Legendary }

public class LootData : MonoBehaviour
{
    private bool _set;
    private Rarity _rarity;

    /// <summary>Set on the prefab; an instance (Object.Instantiate copies no fields) reads its prefab's.</summary>
    public Rarity Rarity
    {
        get
        {
            if (_set) return _rarity;
            Item prefab = ItemCatalogue.Prefab(gameObject.name);
            LootData pd = prefab != null ? prefab.GetComponent<LootData>() : null;
            return pd != null && pd != this && pd._set ? pd._rarity : Rarity.Common;
        }
        set { _rarity = value; _set = true; }
    }
}

public class Item : MonoBehaviour
{
    public static readonly List<Item> All = new List<Item>();

    private ushort _itemID;
    private bool _idSet;
    public Character holderCharacter;
    public int timesUsed;
    public float cookedAmount;
    internal bool isPrefab;

    public ushort itemID
    {
        get
        {
            if (_idSet) return _itemID;
            Item prefab = ItemCatalogue.Prefab(gameObject.name);
            return prefab != null && prefab != this ? prefab.itemID : (ushort)0;
        }
        set { _itemID = value; _idSet = true; }
    }

    private PhotonView _view;
    public PhotonView photonView
    {
        get { if (_view == null) _view = GetComponent<PhotonView>(); return _view; }
    }

    private void Awake() { All.Add(this); }

    private void OnDestroy() { All.Remove(this); }

    public string GetName() { return gameObject.name; }

    /// <summary>The player takes the item: asks the master to put it in the interactor's hand.
    /// An item without a network view (spawned in this process only) is handled here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(Character interactor)
    {
        if (interactor == null || holderCharacter != null) return;
        if (photonView == null || photonView.ViewID == 0) RequestPickup(interactor.photonView);
        else photonView.RPC("RequestPickup", RpcTarget.MasterClient, interactor.photonView);
    }

    /// <summary>On the master: gives the item to the character behind characterView, for everyone.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestPickup(PhotonView characterView)
    {
        if (characterView == null || holderCharacter != null) return;
        if (photonView == null || photonView.ViewID == 0) RPCA_PickUp(characterView);
        else photonView.RPC("RPCA_PickUp", RpcTarget.All, characterView);
    }

    [PunRPC]
    public void RPCA_PickUp(PhotonView characterView)
    {
        Character c = characterView != null ? characterView.GetComponent<Character>() : null;
        if (c == null || c.refs.items == null) return;
        c.refs.items.Hold(this);
    }

    /// <summary>Uses the item: eats, bandages, lights… here one use; stamina food refills a bit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartUsePrimary()
    {
        timesUsed++;
        if (holderCharacter != null && holderCharacter.data != null)
            holderCharacter.data.currentStamina = Mathf.Min(holderCharacter.GetMaxStamina(), holderCharacter.data.currentStamina + 0.1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartUseSecondary()
    {
        timesUsed++;
    }

    public static Item FindLoose(string name)
    {
        Item best = null;
        foreach (Item it in All)
        {
            if (it == null || it.isPrefab || it.holderCharacter != null) continue;
            if (!string.Equals(it.GetName(), name, StringComparison.OrdinalIgnoreCase)) continue;
            int id = it.photonView != null ? it.photonView.ViewID : int.MaxValue;
            int bestId = best != null && best.photonView != null ? best.photonView.ViewID : int.MaxValue;
            if (best == null || id < bestId) best = it;
        }
        return best;
    }
}

public static class ItemCatalogue
{
    private static readonly Dictionary<string, Item> Prefabs = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);

    public static readonly string[] Names = { "Apple", "Bandage", "Rope", "Lantern", "Compass", "Mushroom", "Flare" };
    private static readonly Rarity[] Rarities = { Rarity.Common, Rarity.Common, Rarity.Uncommon, Rarity.Rare, Rarity.Epic, Rarity.Common, Rarity.Uncommon };

    public static void Register()
    {
        // A reset engine drops registrations and objects: rebuild when the prefabs are gone.
        bool alive = Prefabs.Count == Names.Length;
        if (alive)
        {
            foreach (Item p in Prefabs.Values) if (p == null) { alive = false; break; }
            if (alive && Resources.LoadAll<Item>("0_Items").Length == 0) alive = false;
        }
        if (alive) return;
        Prefabs.Clear();
        for (int i = 0; i < Names.Length; i++)
        {
            var go = new GameObject(Names[i]);
            go.AddComponent<PhotonView>();
            Item item = go.AddComponent<Item>();
            item.isPrefab = true;
            item.itemID = (ushort)(i + 1);
            Item.All.Remove(item);
            go.AddComponent<LootData>().Rarity = Rarities[i];
            Prefabs[Names[i]] = item;
            Resources.Register("0_Items", go);
        }
    }

    public static Item Prefab(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        Item p;
        return Prefabs.TryGetValue(name, out p) && p != null ? p : null;
    }
}
