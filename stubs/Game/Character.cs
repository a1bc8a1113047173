// Stand-in for the game's player character (Assembly-CSharp): Character, its data and refs, and
// the per-player inventory (CharacterPlayer). Bodies do the plain thing their names say.
//
// Stand-in-only helpers for the player program:
//   Character.CreateLocal(int actor, string nick) / Character.CreateProxy(int actor, string nick):
//     a GameObject with Rigidbody, PhotonView (ViewID = actor*1000+1), Character and all its parts,
//     plus the character's RescueHook on its own object (ViewID = actor*1000+2). CreateLocal also
//     sets Character.localCharacter. Both add to Character.AllCharacters.
//   Character.Remove(int actor): destroys that actor's character and hook.
//   Character.Find(int actor): the character whose view the actor owns, or null.
//   character.Die() / character.Revive(): send RPCA_Die / RPCA_Revive to everyone.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class Character : MonoBehaviour
{
    public static Character localCharacter;
    public static List<Character> AllCharacters = new List<Character>();

    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();
    public CharacterPlayer player;
    public bool isBot;
    public bool inAirport = true;
    public string characterName = "";

    private PhotonView _view;
    public PhotonView photonView
    {
        get { if (_view == null) _view = GetComponent<PhotonView>(); return _view; }
    }

    public bool IsLocal
    {
        get { return photonView != null && photonView.IsMine && !isBot; }
    }

    public Vector3 Center
    {
        get { return transform.position + Vector3.up; }
    }

    private void Awake()
    {
        if (!AllCharacters.Contains(this)) AllCharacters.Add(this);
        if (RunManager.Instance != null) inAirport = RunManager.Instance.inAirport;
    }

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (localCharacter == this) localCharacter = null;
        if (MainCameraMovement.specCharacter == this) MainCameraMovement.specCharacter = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanDoInput()
    {
        if (data.dead || data.passedOut || data.fullyPassedOut) return false;
        return GUIManager.instance == null || !GUIManager.instance.paused;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckSprint()
    {
        return CanDoInput() && !OutOfStamina() && !data.isClimbing;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanRegenStamina()
    {
        return !data.dead && !data.isSprinting && !data.isClimbing && !data.isRopeClimbing && !data.isVineClimbing;
    }

    /// <summary>Full stamina is 1; each status (injury, cold, …) takes its share off the top.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxStamina()
    {
        float statuses = refs.afflictions != null ? refs.afflictions.StatusSum() : 0f;
        return Mathf.Max(0f, 1f - statuses);
    }

    public bool OutOfStamina()
    {
        return data.currentStamina <= 0.005f;
    }

    public bool CheckJump()
    {
        return CanDoInput();
    }

    /// <summary>The jump itself: leaves the ground and spends a jump.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnJump()
    {
        data.sinceJump = 0f;
        data.isGrounded = false;
        if (data.jumpsRemaining > 0) data.jumpsRemaining--;
        else if (data.extraJumps > 0) data.extraJumps--;
        data.jumpCount++;
        data.currentStamina = Mathf.Max(0f, data.currentStamina - 0.05f);
    }

    /// <summary>Uses stamina; false (and nothing spent) when there is not enough.</summary>
    public bool UseStamina(float amount)
    {
        if (data.currentStamina < amount) return false;
        data.currentStamina -= amount;
        return true;
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Die()
    {
        data.dead = true;
        data.boarded = false;
        data.isSprinting = false;
        data.isClimbing = data.isRopeClimbing = data.isVineClimbing = false;
        data.currentStamina = 0f;
    }

    [PunRPC]
    public void RPCA_Revive(Vector3 position)
    {
        data.dead = false;
        data.passedOut = false;
        data.fullyPassedOut = false;
        data.currentStamina = GetMaxStamina();
        transform.position = position;
    }

    /// <summary>Moves the character (teleport); poof is the puff of smoke, shown nowhere here.</summary>
    [PunRPC]
    public void WarpPlayerRPC(Vector3 position, bool poof)
    {
        transform.position = position;
        data.sinceGrounded = 0f;
        data.lastWarpPoof = poof;
    }

    [PunRPC]
    public void RPCA_PlayEmote(string emote)
    {
        data.lastEmote = emote;
    }

    // ---------------------------------------------------------------- stand-in-only helpers

    public void Die()
    {
        photonView.RPC("RPCA_Die", RpcTarget.All);
    }

    public void Revive()
    {
        photonView.RPC("RPCA_Revive", RpcTarget.All, transform.position);
    }

    public static Character CreateLocal(int actor, string nick)
    {
        Character c = Create(actor, nick);
        localCharacter = c;
        return c;
    }

    public static Character CreateProxy(int actor, string nick)
    {
        return Create(actor, nick);
    }

    public static Character Find(int actor)
    {
        foreach (Character c in AllCharacters)
            if (c != null && c.photonView != null && c.photonView.ViewID / 1000 == actor) return c;
        return null;
    }

    public static void Remove(int actor)
    {
        Character c = Find(actor);
        if (c != null) Object.Destroy(c.gameObject);
        RescueHook hook = RescueHook.Find(actor);
        if (hook != null) Object.Destroy(hook.gameObject);
    }

    private static Character Create(int actor, string nick)
    {
        var go = new GameObject("Character [" + nick + " #" + actor + "]");
        go.transform.position = new Vector3(actor * 2f, 0f, 0f);
        go.AddComponent<Rigidbody>();
        PhotonView view = go.AddComponent<PhotonView>();
        view.ViewID = actor * 1000 + 1;
        Character c = go.AddComponent<Character>();
        c.characterName = nick;
        go.AddComponent<CharacterMovement>();
        go.AddComponent<CharacterClimbing>();
        go.AddComponent<CharacterRopeHandling>();
        go.AddComponent<CharacterVineClimbing>();
        go.AddComponent<CharacterGrabbing>();
        go.AddComponent<CharacterCarrying>();
        go.AddComponent<CharacterAfflictions>();
        go.AddComponent<CharacterItems>();
        go.AddComponent<PointPinger>();
        c.player = go.AddComponent<CharacterPlayer>();
        c.data.currentStamina = 1f;

        var hookGo = new GameObject("RescueHook #" + actor);
        hookGo.transform.position = go.transform.position;
        PhotonView hv = hookGo.AddComponent<PhotonView>();
        hv.ViewID = actor * 1000 + 2;
        hookGo.AddComponent<RescueHook>();
        return c;
    }
}

/// <summary>The character's state, read and written by its parts.</summary>
public class CharacterData
{
    public bool dead;
    public bool passedOut;
    public bool fullyPassedOut;
    public bool isInvincible;
    public bool isGrounded = true;
    public int jumpsRemaining = 1;
    public int extraJumps;
    public int jumpCount;
    public float sinceGrounded;
    public float sinceJump = 10f;
    public bool chargingJump;
    public bool isSprinting;
    public bool isClimbing;
    public bool isRopeClimbing;
    public bool isVineClimbing;
    public bool isReaching;
    public Character carriedPlayer;
    public float currentStamina = 1f;
    public string lastEmote = "";
    public bool lastWarpPoof;
    public bool boarded;
}

/// <summary>Links from the character to its parts; each part fills its own slot in Awake.</summary>
public class CharacterRefs
{
    public CharacterMovement movement;
    public CharacterClimbing climbing;
    public CharacterRopeHandling ropeHandling;
    public CharacterVineClimbing vineClimbing;
    public CharacterGrabbing grabbing;
    public CharacterCarrying carrying;
    public CharacterAfflictions afflictions;
    public CharacterItems items;
    public PointPinger pinger;
}

/// <summary>The player behind a character: the inventory slots (three).</summary>
public class CharacterPlayer : MonoBehaviour
{
    public Item[] itemSlots = new Item[3];

    public bool HasEmptySlot(ushort itemID)
    {
        for (int i = 0; i < itemSlots.Length; i++)
            if (itemSlots[i] == null) return true;
        return false;
    }

    /// <summary>Puts the item in the first free slot; false when all are full.</summary>
    public bool AddItem(Item item)
    {
        for (int i = 0; i < itemSlots.Length; i++)
        {
            if (itemSlots[i] == null) { itemSlots[i] = item; return true; }
        }
        return false;
    }

    public void RemoveItem(Item item)
    {
        for (int i = 0; i < itemSlots.Length; i++)
            if (itemSlots[i] == item) itemSlots[i] = null;
    }
}
