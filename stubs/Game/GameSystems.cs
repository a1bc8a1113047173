// Stand-in for the game's run, map, menu and camera systems (Assembly-CSharp): RunManager,
// MountainProgressHandler, PassportManager with CustomizationOption, SettingsHandler with
// Zorro.Settings.Setting, EmoteWheel, PointPinger, CursorHandler, GUIManager, MainCameraMovement.
//
// Stand-in-only helpers for the player program:
//   RunManager.Instance.StartRun()   a run starts for the room (new RunId, everyone out of the airport)
//   RunManager.Instance.GoToAirport() back to the airport for the room (RunId empty, inAirport true)
//   RunManager.Instance.Board()      end-of-run boarding for the room: everyone runs RPCA_BoardPlane
//   CustomizationOption.Get(string type, string name): the option (type parsed case-insensitively;
//     null when the type is unknown); then PassportManager.Instance.SetOption(option, 0)
//   SettingsHandler.Instance.settings: the settings; SaveSetting(setting) saves one
//   EmoteWheel.Instance.selectedEmote, then Choose(); MainCameraMovement.Spectate(Character c)
//   Character.localCharacter.refs.pinger.DoPing()
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class RunManager : MonoBehaviour
{
    public static RunManager Instance;

    public Guid RunId = Guid.Empty;
    public bool inAirport = true;
    public int boardedCount;

    private PhotonView _view;
    public PhotonView photonView
    {
        get { if (_view == null) _view = GetComponent<PhotonView>(); return _view; }
    }

    private void Awake() { Instance = this; }

    private void OnDestroy() { if (Instance == this) Instance = null; }

    public void StartRun()
    {
        photonView.RPC("RPCA_StartRun", RpcTarget.All, Guid.NewGuid().ToString());
    }

    public void GoToAirport()
    {
        photonView.RPC("RPCA_ReturnToAirport", RpcTarget.All);
    }

    public void Board()
    {
        photonView.RPC("RPCA_BoardPlane", RpcTarget.All);
    }

    [PunRPC]
    public void RPCA_StartRun(string runId)
    {
        RunId = Guid.Parse(runId);
        SetAirport(false);
        foreach (Character c in Character.AllCharacters)
            if (c != null) { c.data.boarded = false; c.RPCA_Revive(c.transform.position); }
    }

    [PunRPC]
    public void RPCA_ReturnToAirport()
    {
        RunId = Guid.Empty;
        SetAirport(true);
    }

    /// <summary>End of the run: every character still standing boards the plane home.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_BoardPlane()
    {
        boardedCount = 0;
        foreach (Character c in Character.AllCharacters)
        {
            if (c == null) continue;
            c.data.boarded = !(c.data.dead || c.data.passedOut || c.data.fullyPassedOut);
            if (c.data.boarded) boardedCount++;
        }
    }

    private void SetAirport(bool airport)
    {
        inAirport = airport;
        foreach (Character c in Character.AllCharacters)
            if (c != null) c.inAirport = airport;
    }
}

public class MountainProgressHandler : MonoBehaviour
{
    public static MountainProgressHandler Instance;
    public int currentSegment;

    private void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSegmentComplete(int segment)
    {
        if (segment > currentSegment) currentSegment = segment;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void JumpToSegment(int segment)
    {
        currentSegment = segment;
    }
}

public class CustomizationOption
{
    public enum Type { Skin, Accessory, Eyes, Mouth, Fit, Hat, Sash }

    private static readonly Dictionary<string, CustomizationOption> Cache = new Dictionary<string, CustomizationOption>();

    public Type type;
    public string name;

    public CustomizationOption(Type type, string name)
    {
        this.type = type;
        this.name = name;
    }

    public static CustomizationOption Get(string type, string name)
    {
        Type t;
        if (!Enum.TryParse(type, true, out t)) return null;
        string key = t + ":" + name;
        CustomizationOption o;
        if (!Cache.TryGetValue(key, out o)) Cache[key] = o = new CustomizationOption(t, name);
        return o;
    }
}

public class PassportManager : MonoBehaviour
{
    public static PassportManager Instance;
    public readonly Dictionary<CustomizationOption.Type, string> worn = new Dictionary<CustomizationOption.Type, string>();

    private void Awake() { Instance = this; }

    /// <summary>Puts the cosmetic on the local character (index: which slot of that type).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOption(CustomizationOption option, int index)
    {
        if (option == null) return;
        worn[option.type] = option.name;
    }
}

namespace Zorro.Settings
{
    public class Setting
    {
        public string name;
        public float value;

        public Setting(string name, float value)
        {
            this.name = name;
            this.value = value;
        }
    }
}

public class SettingsHandler
{
    private static SettingsHandler _instance;
    public static SettingsHandler Instance
    {
        get { if (_instance == null) _instance = new SettingsHandler(); return _instance; }
    }

    public readonly List<Zorro.Settings.Setting> settings = new List<Zorro.Settings.Setting>
    {
        new Zorro.Settings.Setting("MouseSensitivity", 1f),
        new Zorro.Settings.Setting("MasterVolume", 0.8f),
        new Zorro.Settings.Setting("FieldOfView", 70f),
    };
    public readonly Dictionary<string, float> saved = new Dictionary<string, float>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveSetting(Zorro.Settings.Setting setting)
    {
        if (setting == null) return;
        saved[setting.name] = setting.value;
    }
}

public class EmoteWheel : MonoBehaviour
{
    public static EmoteWheel Instance;
    public string selectedEmote = "Wave";

    private void Awake() { Instance = this; }

    /// <summary>Plays the selected emote on the local character, for everyone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Choose()
    {
        Character c = Character.localCharacter;
        if (c == null || !c.CanDoInput()) return;
        c.photonView.RPC("RPCA_PlayEmote", RpcTarget.All, selectedEmote);
    }
}

/// <summary>Marks a point in the world for the team; a part of the character.</summary>
public class PointPinger : MonoBehaviour
{
    public Character character;
    public Vector3 lastPing;
    public int pingCount;

    private void Awake()
    {
        character = GetComponent<Character>();
        if (character != null) character.refs.pinger = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoPing()
    {
        Vector3 fwd = transform.forward;
        lastPing = (character != null ? character.Center : transform.position) + fwd * 10f;
        pingCount++;
    }
}

/// <summary>Pause menu: Escape toggles it each frame.</summary>
public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public bool paused;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update() { UpdatePaused(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePaused()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) paused = !paused;
    }
}

/// <summary>Keeps the cursor locked and hidden while playing, free while paused or with no character.</summary>
public class CursorHandler : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        bool free = (GUIManager.instance != null && GUIManager.instance.paused)
                    || Character.localCharacter == null;
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }
}

public class MainCameraMovement : MonoBehaviour
{
    /// <summary>The character the camera follows while the local one is dead (null: none).</summary>
    public static Character specCharacter;

    public static void Spectate(Character c)
    {
        specCharacter = c;
    }
}
