// Stand-in for the game's character parts (Assembly-CSharp): movement, climbing, rope and vine
// handling, grabbing, carrying, afflictions and items. Each part keeps a private field
// `character` (the plug-in's patches read it by name) and fills its slot in Character.refs.
//
// Stand-in-only helpers for the player program (all on the local character's parts):
//   refs.movement.HoldSprint(float seconds)   sprint input held for that long (Update sprints)
//   refs.movement.Walk(float metres)          walk that far forward over about a second
//   refs.climbing.TryStartClimb()             starts a climb (StartClimbRpc) when CanClimb
//   refs.ropeHandling.TryGrabRope()           grabs a rope (GrabRopeRpc)
//   refs.vineClimbing.TryGrabVine()           grabs a vine (GrabVineRpc)
//   refs.grabbing.StartReaching()             reaches out a hand (RPCA_StartReaching)
//   refs.carrying.TryCarry(Character target)  picks up target, or the first other character
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;

public class CharacterMovement : MonoBehaviour
{
    private Character character;
    private float _sprintUntil = -1f;
    private float _walkLeft;
    private float _walkStep;

    private void Awake()
    {
        character = GetComponent<Character>();
        if (character != null) character.refs.movement = this;
    }

    /// <summary>Jumps (Character.OnJump) when the character may: a jump left, CheckJump passes,
    /// grounded within 0.2 s, at least 0.3 s since the last jump, no jump charging.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryToJump()
    {
        CharacterData d = character.data;
        if (d.jumpsRemaining <= 0 && d.extraJumps <= 0) return;
        if (!character.CheckJump()) return;
        if (d.sinceGrounded > 0.2f && d.extraJumps <= 0) return;
        if (d.sinceJump < 0.3f) return;
        if (d.chargingJump) return;
        character.OnJump();
    }

    public void HoldSprint(float seconds)
    {
        _sprintUntil = Time.time + Mathf.Max(0f, seconds);
    }

    public void Walk(float metres)
    {
        _walkLeft = Mathf.Max(0f, metres);
        _walkStep = Mathf.Max(0.5f, _walkLeft / 30f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (character == null) return;
        CharacterData d = character.data;
        float dt = Time.deltaTime;

        d.sinceJump += dt;
        if (!d.isGrounded && d.sinceJump >= 0.5f) d.isGrounded = true; // landed
        if (d.isGrounded)
        {
            d.sinceGrounded = 0f;
            d.jumpsRemaining = 1;
        }
        else d.sinceGrounded += dt;

        bool wantSprint = Time.time < _sprintUntil;
        d.isSprinting = wantSprint && !d.dead && character.CheckSprint();
        if (d.isSprinting) d.currentStamina = Mathf.Max(0f, d.currentStamina - 0.1f * dt);
        else if (character.CanRegenStamina())
            d.currentStamina = Mathf.Min(character.GetMaxStamina(), d.currentStamina + 0.2f * dt);

        if (_walkLeft > 0f && !d.dead && character.CanDoInput())
        {
            float step = Mathf.Min(_walkLeft, _walkStep);
            Vector3 fwd = transform.forward;
            if (fwd == Vector3.zero) fwd = new Vector3(0f, 0f, 1f);
            transform.position = transform.position + fwd * step;
            _walkLeft -= step;
        }
    }
}

public class CharacterClimbing : MonoBehaviour
{
    private Character character;
    private float _climbUntil;

    private void Awake()
    {
        character = GetComponent<Character>();
        if (character != null) character.refs.climbing = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanClimb()
    {
        return character.CanDoInput() && !character.OutOfStamina() && !character.data.isClimbing;
    }

    /// <summary>Stand-in-only: what the game does when the player grabs a wall.</summary>
    public bool TryStartClimb()
    {
        if (!CanClimb()) return false;
        character.photonView.RPC("StartClimbRpc", RpcTarget.All, transform.position, -transform.forward);
        return true;
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartClimbRpc(Vector3 climbPos, Vector3 climbNormal)
    {
        character.data.isClimbing = true;
        character.data.isSprinting = false;
        _climbUntil = Time.time + 2f;
    }

    private void Update()
    {
        if (character == null || !character.data.isClimbing) return;
        character.UseStamina(Mathf.Min(character.data.currentStamina, 0.05f * Time.deltaTime));
        if (Time.time >= _climbUntil || character.data.dead) character.data.isClimbing = false;
    }
}

public class CharacterRopeHandling : MonoBehaviour
{
    private Character character;

    private void Awake()
    {
        character = GetComponent<Character>();
        if (character != null) character.refs.ropeHandling = this;
    }

    public bool TryGrabRope()
    {
        if (!character.CanDoInput()) return false;
        character.photonView.RPC("GrabRopeRpc", RpcTarget.All, 0);
        return true;
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabRopeRpc(int segmentIndex)
    {
        character.data.isRopeClimbing = true;
    }
}

public class CharacterVineClimbing : MonoBehaviour
{
    private Character character;

    private void Awake()
    {
        character = GetComponent<Character>();
        if (character != null) character.refs.vineClimbing = this;
    }

    public bool TryGrabVine()
    {
        if (!character.CanDoInput()) return false;
        character.photonView.RPC("GrabVineRpc", RpcTarget.All, 0);
        return true;
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabVineRpc(int segmentIndex)
    {
        character.data.isVineClimbing = true;
    }
}

public class CharacterGrabbing : MonoBehaviour
{
    private Character character;

    private void Awake()
    {
        character = GetComponent<Character>();
        if (character != null) character.refs.grabbing = this;
    }

    public bool StartReaching()
    {
        if (!character.CanDoInput()) return false;
        character.photonView.RPC("RPCA_StartReaching", RpcTarget.All);
        return true;
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_StartReaching()
    {
        character.data.isReaching = true;
    }
}

public class CharacterCarrying : MonoBehaviour
{
    private Character character;

    private void Awake()
    {
        character = GetComponent<Character>();
        if (character != null) character.refs.carrying = this;
    }

    /// <summary>Stand-in-only: picks target up on the back, or the first other character when
    /// target is null. False when nobody else is there.</summary>
    public bool TryCarry(Character target)
    {
        if (!character.CanDoInput()) return false;
        if (target == null)
        {
            foreach (Character c in Character.AllCharacters)
                if (c != null && c != character) { target = c; break; }
        }
        if (target == null || target == character) return false;
        character.photonView.RPC("RPCA_StartCarry", RpcTarget.All, target.photonView);
        return true;
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_StartCarry(PhotonView targetView)
    {
        character.data.carriedPlayer = targetView != null ? targetView.GetComponent<Character>() : null;
    }
}

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE { Injury, Hunger, Cold, Poison, Curse, Drowsy, Hot, Spores }

    public Character character;
    public bool isStruggling;
    public float[] currentStatuses = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];
    public List<Affliction> afflictionList = new List<Affliction>();

    private void Awake()
    {
        character = GetComponent<Character>();
        if (character != null) character.refs.afflictions = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddStatus(STATUSTYPE statusType, float amount)
    {
        int i = (int)statusType;
        currentStatuses[i] = Mathf.Clamp(currentStatuses[i] + amount, 0f, 1f);
        if (StatusSum() >= 1f && character != null) character.data.passedOut = true;
        if (character != null) character.data.currentStamina = Mathf.Min(character.data.currentStamina, character.GetMaxStamina());
    }

    public float GetCurrentStatus(STATUSTYPE statusType)
    {
        return currentStatuses[(int)statusType];
    }

    public float StatusSum()
    {
        float s = 0f;
        for (int i = 0; i < currentStatuses.Length; i++) s += currentStatuses[i];
        return s;
    }

    public void AddAffliction(Affliction affliction, bool fromRPC)
    {
        if (affliction == null) return;
        affliction.character = character;
        afflictionList.Add(affliction);
    }

    private void Update()
    {
        for (int i = afflictionList.Count - 1; i >= 0; i--)
        {
            Affliction a = afflictionList[i];
            a.timeElapsed += Time.deltaTime;
            a.UpdateEffect();
            if (a.timeElapsed >= a.totalTime) afflictionList.RemoveAt(i);
        }
    }
}

public class CharacterItems : MonoBehaviour
{
    private Character character;
    public Item currentItem;
    public float lastEquippedSlotTime = -10f;

    private void Awake()
    {
        character = GetComponent<Character>();
        if (character != null) character.refs.items = this;
    }

    /// <summary>Makes a new instance of the item named itemName (from Resources "0_Items") and puts
    /// it in this character's hand. Throws when the name is unknown.</summary>
    public void SpawnItemInHand(string itemName)
    {
        if (ItemCatalogue.Prefab(itemName) == null) throw new InvalidOperationException("未知物品：" + itemName);
        RPCA_SpawnItemInHand(itemName);
        // Another player's character: the other scenes (that player's own included) get it too.
        if (!character.IsLocal && PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode)
            character.photonView.RPC(nameof(RPCA_SpawnItemInHand), RpcTarget.Others, itemName);
    }

    [PunRPC]
    public void RPCA_SpawnItemInHand(string itemName)
    {
        Item prefab = ItemCatalogue.Prefab(itemName);
        if (prefab != null) Hold(UnityEngine.Object.Instantiate(prefab, character.Center, Quaternion.identity));
    }

    /// <summary>Puts item in a slot (or replaces the hand's item when full) and equips it.</summary>
    public void Hold(Item item)
    {
        if (item == null) return;
        if (character.player != null && !character.player.AddItem(item) && currentItem != null)
        {
            character.player.RemoveItem(currentItem);
            currentItem.holderCharacter = null;
            character.player.AddItem(item);
        }
        item.holderCharacter = character;
        item.transform.position = character.Center;
        currentItem = item;
        lastEquippedSlotTime = Time.time;
    }

    /// <summary>Takes item out of the hand and slots (used up or dropped).</summary>
    public void Release(Item item)
    {
        if (item == null) return;
        if (character.player != null) character.player.RemoveItem(item);
        if (currentItem == item) currentItem = null;
        item.holderCharacter = null;
    }
}
