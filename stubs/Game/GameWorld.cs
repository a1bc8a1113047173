// Stand-in-only (not part of the game): builds the scene the game would load, so the player program
// can act in it. Everything here is plain setup; the actions themselves are the game's own methods.
//
//   GameWorld.Build(): once per process (again after EngineLoop.Reset) after joining the room (or going offline). Registers the
//     item prefabs (ItemCatalogue.Register), creates the systems (RunManager with scene ViewID 900,
//     MountainProgressHandler, PassportManager, EmoteWheel, GUIManager, CursorHandler,
//     MainCameraMovement), the world objects (Campfire, Luggage 910, LuggageCursed 911,
//     RespawnChest 912, Peak.ScoutStatue) and loose world items with scene ViewIDs 1..70 (ten of
//     each catalogue name), then the characters (SyncCharacters). Every process builds the same ids.
//   GameWorld.SyncCharacters(): local character for PhotonNetwork.LocalPlayer, a proxy for every
//     other player in PhotonNetwork.PlayerList, and removes characters of players who left; call it
//     on PhotonNetwork.PlayerListChanged.
//   GameWorld.Campfire / Luggage / CursedLuggage / RespawnChest / Statue: the world objects.
//   GameWorld.Chest(string kind): "cursed", "respawn", anything else the ordinary chest.
//   GameWorld.Describe(): one line about the local character and the run (for `where`).
//
//   GameWorld.Act(words, log): the game's input handling for one player action (run, airport, jump
//     … board, as the player program's usage line lists them); false when the words name none.
//     Run from here, the actions reach the game's methods from the game's own assembly.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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

    /// <summary>Carries out a player's game action from its words (w[0] the action, rest what follows it).</summary>
    public static bool Act(string[] w, string rest, TextWriter log)
    {
        Character c = Character.localCharacter;
        switch (w[0])
        {
            case "run": RunManager.Instance.StartRun(); return true;
            case "airport": RunManager.Instance.GoToAirport(); return true;
            case "jump": c.refs.movement.TryToJump(); return true;
            case "sprint": c.refs.movement.HoldSprint(w.Length > 1 ? (float)Num(w, 1) : 2f); return true;
            case "climb": c.refs.climbing.TryStartClimb(); return true;
            case "rope": c.refs.ropeHandling.TryGrabRope(); return true;
            case "vine": c.refs.vineClimbing.TryGrabVine(); return true;
            case "reach": c.refs.grabbing.StartReaching(); return true;
            case "carry": c.refs.carrying.TryCarry(null); return true;
            case "rescue": RescueHook.Find(PhotonNetwork.LocalPlayer.ActorNumber).Fire(null); return true;
            case "ping": c.refs.pinger.DoPing(); return true;
            case "emote": EmoteWheel.Instance.Choose(); return true;
            case "pickup":
                Item loose = Item.FindLoose(rest);
                if (loose == null) log.WriteLine("[玩家] 附近没有 " + rest);
                else loose.Interact(c);
                return true;
            case "use":
                if (c.refs.items.currentItem == null) log.WriteLine("[玩家] 手里没有物品");
                else c.refs.items.currentItem.StartUsePrimary();
                return true;
            case "cook": Campfire.Interact_CastFinished(c); return true;
            case "chest": Chest(w.Length > 1 ? w[1] : "").Interact_CastFinished(c); return true;
            case "statue": Statue.Interact_CastFinished(c); return true;
            case "hurt":
                var status = ParseStatus(w[1]);
                if (status == null) { log.WriteLine("[玩家] 未知状态 " + w[1]); return true; }
                c.refs.afflictions.AddStatus(status.Value, (float)Num(w, 2));
                return true;
            case "cosmetic":
                var option = CustomizationOption.Get(w[1], w[2]);
                if (option == null) { log.WriteLine("[玩家] 未知外观类型 " + w[1]); return true; }
                PassportManager.Instance.SetOption(option, 0);
                return true;
            case "setting": SettingsHandler.Instance.SaveSetting(SettingsHandler.Instance.settings[0]); return true;
            case "segment": MountainProgressHandler.Instance.SetSegmentComplete((int)Num(w, 1)); return true;
            case "gotosegment": MountainProgressHandler.Instance.JumpToSegment((int)Num(w, 1)); return true;
            case "die": c.Die(); return true;
            case "revive": c.Revive(); return true;
            case "spectate": MainCameraMovement.Spectate(Character.Find((int)Num(w, 1))); return true;
            case "walk": c.refs.movement.Walk((float)Num(w, 1)); return true;
            case "board": RunManager.Instance.Board(); return true;
        }
        return false;
    }

    private static double Num(string[] w, int i) => double.Parse(w[i], CultureInfo.InvariantCulture);

    private static string F(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }
}
