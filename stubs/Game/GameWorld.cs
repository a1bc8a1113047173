// Stand-in-only (not part of the game): builds the scene the game would load, so the player program
// can act in it. Everything here is plain setup; the actions themselves are the game's own methods.
//
//   GameWorld.Build(): once per process (again after EngineLoop.Reset) after joining the room (or going offline). Registers the
//     item prefabs (ItemCatalogue.Register), creates the systems (RunManager with scene ViewID 900,
//     MountainProgressHandler, PassportManager, EmoteWheel, GUIManager, CursorHandler,
//     MainCameraMovement), the world objects (Campfire, Luggage 910, LuggageCursed 911,
//     RespawnChest 912, Peak.ScoutStatue) and loose world items with scene ViewIDs 1..50 (ten of
//     each catalogue name), then the characters (SyncCharacters). Every process builds the same ids.
//   GameWorld.SyncCharacters(): local character for PhotonNetwork.LocalPlayer, a proxy for every
//     other player in PhotonNetwork.PlayerList, and removes characters of players who left; call it
//     on PhotonNetwork.PlayerListChanged.
//   GameWorld.Campfire / Luggage / CursedLuggage / RespawnChest / Statue: the world objects.
//   GameWorld.Chest(string kind): "cursed", "respawn", anything else the ordinary chest.
//   GameWorld.Describe(): one line about the local character and the run (for `where`).
//
// Each player action, as the game does it (c = Character.localCharacter):
//   run            RunManager.Instance.StartRun()
//   airport        RunManager.Instance.GoToAirport()
//   jump           c.refs.movement.TryToJump()
//   sprint         c.refs.movement.HoldSprint(seconds)          (sprints from the next frame on)
//   climb          c.refs.climbing.TryStartClimb()
//   rope / vine    c.refs.ropeHandling.TryGrabRope() / c.refs.vineClimbing.TryGrabVine()
//   reach          c.refs.grabbing.StartReaching()
//   carry          c.refs.carrying.TryCarry(null)
//   rescue         RescueHook.Find(PhotonNetwork.LocalPlayer.ActorNumber).Fire(null)
//   ping           c.refs.pinger.DoPing()
//   emote          EmoteWheel.Instance.Choose()
//   pickup NAME    Item.FindLoose(NAME)?.Interact(c)
//   use            c.refs.items.currentItem?.StartUsePrimary()
//   cook           GameWorld.Campfire.Interact_CastFinished(c)
//   chest [k]      GameWorld.Chest(k).Interact_CastFinished(c)
//   statue         GameWorld.Statue.Interact_CastFinished(c)
//   hurt T A       c.refs.afflictions.AddStatus(GameWorld.ParseStatus(T), A)   (ParseStatus: null if unknown)
//   cosmetic T N   PassportManager.Instance.SetOption(CustomizationOption.Get(T, N), 0)
//   setting        SettingsHandler.Instance.SaveSetting(SettingsHandler.Instance.settings[0])
//   segment N      MountainProgressHandler.Instance.SetSegmentComplete(N)
//   gotosegment N  MountainProgressHandler.Instance.JumpToSegment(N)
//   die / revive   c.Die() / c.Revive()
//   spectate A     MainCameraMovement.Spectate(Character.Find(A))
//   walk M         c.refs.movement.Walk(M)                      (over about a second of frames)
//   board          RunManager.Instance.Board()
//   where          GameWorld.Describe()
using System;
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public static class GameWorld
{
    public static Campfire Campfire;
    public static Luggage Luggage;
    public static LuggageCursed CursedLuggage;
    public static RespawnChest RespawnChest;
    public static Peak.ScoutStatue Statue;

    public static void Build()
    {
        // Drop what a previous scene (EngineLoop.Reset destroys objects silently) left in the lists.
        Character.AllCharacters.Clear();
        Character.localCharacter = null;
        MainCameraMovement.specCharacter = null;
        Item.All.Clear();
        ItemCatalogue.Register();

        var sys = new GameObject("GameSystems");
        sys.AddComponent<PhotonView>().ViewID = 900;
        sys.AddComponent<RunManager>();
        sys.AddComponent<MountainProgressHandler>();
        sys.AddComponent<PassportManager>();
        sys.AddComponent<EmoteWheel>();
        sys.AddComponent<GUIManager>();
        sys.AddComponent<CursorHandler>();
        sys.AddComponent<MainCameraMovement>();

        Campfire = new GameObject("Campfire").AddComponent<Campfire>();
        Campfire.transform.position = new Vector3(0f, 0f, 5f);
        Luggage = Place<Luggage>("Luggage", 910, new Vector3(3f, 0f, 5f));
        CursedLuggage = Place<LuggageCursed>("LuggageCursed", 911, new Vector3(5f, 0f, 5f));
        RespawnChest = Place<RespawnChest>("RespawnChest", 912, new Vector3(7f, 0f, 5f));
        Statue = new GameObject("ScoutStatue").AddComponent<Peak.ScoutStatue>();
        Statue.transform.position = new Vector3(-3f, 0f, 5f);

        int id = 1;
        foreach (string name in ItemCatalogue.Names)
        {
            Item prefab = ItemCatalogue.Prefab(name);
            for (int i = 0; i < 10; i++, id++)
            {
                Item it = UnityEngine.Object.Instantiate(prefab, new Vector3(id * 0.5f, 0f, 8f), Quaternion.identity);
                it.photonView.ViewID = id;
            }
        }

        SyncCharacters();
    }

    private static T Place<T>(string name, int viewId, Vector3 pos) where T : Component
    {
        var go = new GameObject(name);
        go.transform.position = pos;
        go.AddComponent<PhotonView>().ViewID = viewId;
        return go.AddComponent<T>();
    }

    public static void SyncCharacters()
    {
        Player me = PhotonNetwork.LocalPlayer;
        var present = new HashSet<int>();
        Player[] list = PhotonNetwork.PlayerList ?? new Player[0];
        foreach (Player p in list)
        {
            present.Add(p.ActorNumber);
            Character c = Character.Find(p.ActorNumber);
            if (c != null) { c.characterName = p.NickName; continue; }
            if (me != null && p.ActorNumber == me.ActorNumber) Character.CreateLocal(p.ActorNumber, p.NickName);
            else Character.CreateProxy(p.ActorNumber, p.NickName);
        }
        foreach (Character c in new List<Character>(Character.AllCharacters))
        {
            if (c == null || c.photonView == null) continue;
            int actor = c.photonView.ViewID / 1000;
            if (!present.Contains(actor)) Character.Remove(actor);
        }
    }

    public static Luggage Chest(string kind)
    {
        if (string.Equals(kind, "cursed", StringComparison.OrdinalIgnoreCase)) return CursedLuggage;
        if (string.Equals(kind, "respawn", StringComparison.OrdinalIgnoreCase)) return RespawnChest;
        return Luggage;
    }

    public static CharacterAfflictions.STATUSTYPE? ParseStatus(string type)
    {
        CharacterAfflictions.STATUSTYPE t;
        return Enum.TryParse(type, true, out t) ? t : (CharacterAfflictions.STATUSTYPE?)null;
    }

    public static string Describe()
    {
        Character c = Character.localCharacter;
        RunManager rm = RunManager.Instance;
        string run = rm == null ? "无" : rm.RunId == Guid.Empty ? (rm.inAirport ? "机场" : "未开局") : "局 " + rm.RunId.ToString().Substring(0, 8);
        if (c == null) return "没有本地角色；" + run;
        CharacterData d = c.data;
        Vector3 p = c.transform.position;
        string held = c.refs.items != null && c.refs.items.currentItem != null ? c.refs.items.currentItem.GetName() : "无";
        var sb = new System.Text.StringBuilder();
        sb.Append(c.characterName).Append(" #").Append(c.photonView.ViewID / 1000);
        sb.Append(" 位置 (").Append(F(p.x)).Append(", ").Append(F(p.y)).Append(", ").Append(F(p.z)).Append(")");
        sb.Append(" 体力 ").Append(F(d.currentStamina)).Append("/").Append(F(c.GetMaxStamina()));
        sb.Append(d.dead ? " 已死亡" : d.fullyPassedOut || d.passedOut ? " 已倒地" : " 存活");
        if (d.isSprinting) sb.Append(" 冲刺中");
        if (d.isClimbing) sb.Append(" 攀爬中");
        if (d.isRopeClimbing) sb.Append(" 在绳上");
        if (d.isVineClimbing) sb.Append(" 在藤上");
        if (d.boarded) sb.Append(" 已登机");
        sb.Append(" 跳跃 ").Append(d.jumpCount).Append(" 次 手持 ").Append(held);
        sb.Append(" · ").Append(run).Append(" · 段 ").Append(MountainProgressHandler.Instance != null ? MountainProgressHandler.Instance.currentSegment : 0);
        if (MainCameraMovement.specCharacter != null) sb.Append(" · 观战 ").Append(MainCameraMovement.specCharacter.characterName);
        return sb.ToString();
    }

    private static string F(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }
}
