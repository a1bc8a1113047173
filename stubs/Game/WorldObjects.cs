// Stand-in for the game's interactable world objects (Assembly-CSharp): Campfire, Luggage (and its
// kinds RespawnChest and LuggageCursed), Peak.ScoutStatue and RescueHook. Interact_CastFinished is
// what the game calls when the player's interaction hold completes.
//
// Stand-in-only helpers for the player program:
//   RescueHook.Find(int actor): that player's hook (ViewID actor*1000+2, made with the character).
//   hook.Fire(Character target): shoots it at target (or the first other character); false when
//     nobody else is there. Everyone runs RPCA_RescueCharacter.
//   Luggage may be opened again in the stand-in (each opening spawns loot), so repeated tests work.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class Campfire : MonoBehaviour
{
    public bool lit;
    public int cookCount;

    /// <summary>Lights the fire and cooks what the interactor holds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact_CastFinished(Character interactor)
    {
        lit = true;
        cookCount++;
        if (interactor != null && interactor.refs.items != null && interactor.refs.items.currentItem != null)
            interactor.refs.items.currentItem.cookedAmount += 1f;
    }
}

public class Luggage : MonoBehaviour
{
    public int timesOpened;
    public string lastLoot = "";

    private PhotonView _view;
    public PhotonView photonView
    {
        get { if (_view == null) _view = GetComponent<PhotonView>(); return _view; }
    }

    /// <summary>Opens the chest for everyone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact_CastFinished(Character interactor)
    {
        OpenedBy(interactor);
        if (photonView == null || photonView.ViewID == 0) OpenLuggageRPC();
        else photonView.RPC("OpenLuggageRPC", RpcTarget.All);
    }

    [PunRPC]
    public void OpenLuggageRPC()
    {
        timesOpened++;
        Open();
    }

    /// <summary>What opening does to the one who opened it (on the opener's machine).</summary>
    protected virtual void OpenedBy(Character interactor) { }

    /// <summary>An ordinary chest: the master spawns one item on top of it.</summary>
    protected virtual void Open()
    {
        if (!PhotonNetwork.IsMasterClient) return;
        string[] names = ItemCatalogue.Names;
        string loot = names[(timesOpened - 1) % names.Length];
        try
        {
            PhotonNetwork.InstantiateItemRoom(loot, transform.position + Vector3.up, Quaternion.identity, true);
            lastLoot = loot;
        }
        catch { lastLoot = ""; }
    }
}

/// <summary>Brings every downed character back beside the chest.</summary>
public class RespawnChest : Luggage
{
    protected override void Open()
    {
        foreach (Character c in Character.AllCharacters)
        {
            if (c == null) continue;
            if (c.data.dead || c.data.passedOut || c.data.fullyPassedOut) c.RPCA_Revive(transform.position + Vector3.up);
        }
    }
}

/// <summary>A cursed chest: loot like any chest, and a little curse for the one who opens it.</summary>
public class LuggageCursed : Luggage
{
    protected override void OpenedBy(Character interactor)
    {
        if (interactor != null && interactor.refs.afflictions != null)
            interactor.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Curse, 0.05f);
    }
}

namespace Peak
{
    /// <summary>The statue brings back one dead teammate at the statue.</summary>
    public class ScoutStatue : MonoBehaviour
    {
        public int timesUsed;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Interact_CastFinished(Character interactor)
        {
            timesUsed++;
            foreach (Character c in Character.AllCharacters)
            {
                if (c == null || !(c.data.dead || c.data.fullyPassedOut)) continue;
                c.photonView.RPC("RPCA_Revive", RpcTarget.All, transform.position + Vector3.up);
                break;
            }
        }
    }
}

public class RescueHook : MonoBehaviour
{
    private PhotonView _view;
    public PhotonView photonView
    {
        get { if (_view == null) _view = GetComponent<PhotonView>(); return _view; }
    }

    public Character lastRescued;

    public static RescueHook Find(int actor)
    {
        // The hook is not a part of the character: look it up by its view id.
        PhotonView v = PhotonView.Find(actor * 1000 + 2);
        return v != null ? v.GetComponent<RescueHook>() : null;
    }

    public bool Fire(Character target)
    {
        Character me = Character.Find(photonView.ViewID / 1000);
        if (target == null)
        {
            foreach (Character c in Character.AllCharacters)
                if (c != null && c != me) { target = c; break; }
        }
        if (target == null || target == me) return false;
        photonView.RPC("RPCA_RescueCharacter", RpcTarget.All, target.photonView);
        return true;
    }

    /// <summary>Pulls the hooked character to the hook's owner.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_RescueCharacter(PhotonView characterView)
    {
        Character c = characterView != null ? characterView.GetComponent<Character>() : null;
        if (c == null) return;
        Character me = Character.Find(photonView.ViewID / 1000);
        if (me != null) c.transform.position = me.transform.position + me.transform.forward;
        lastRescued = c;
    }
}
