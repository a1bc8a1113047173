// The player program's commands: engine input (keys, clicks, text, screen, focus, quit) and the
// player's game actions, each called on the game stand-in the way the game calls it when a player
// does it, so the plug-in's patches run in between.
using System;
using System.Globalization;
using Photon.Pun;
using UnityEngine;

namespace PeakCoinPlayer
{
    public sealed partial class PlayerSession
    {
        public const string Commands =
            "命令: wait S | key KEY | click TEXT [N] | type N TEXT | screen | focus | quit | run | airport | jump | sprint [S] | climb | rope | vine | reach | carry | rescue | ping | emote | pickup NAME | use | cook | chest [cursed|respawn] | statue | hurt TYPE AMOUNT | cosmetic TYPE NAME | setting | segment N | gotosegment N | die | revive | spectate ACTOR | walk METRES | rpc NAME | board | where";

        /// <summary>Carries out one command line; returns the seconds to wait before the next one.</summary>
        public double Execute(string line)
        {
            string[] w = (line ?? "").Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return 0;
            string rest = w.Length > 1 ? line.Trim().Substring(w[0].Length).Trim() : "";
            Character c = Character.localCharacter;
            try
            {
                switch (w[0])
                {
                    case "wait": return Num(w, 1);
                    case "key": EngineLoop.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true)); return 0;
                    case "click":
                        int nth = 1;
                        if (w.Length > 2 && int.TryParse(w[w.Length - 1], out nth))
                            rest = rest.Substring(0, rest.Length - w[w.Length - 1].Length).Trim();
                        else nth = 1;
                        EngineLoop.QueueClick(rest, nth);
                        return 0;
                    case "type":
                        EngineLoop.QueueText((int)Num(w, 1), rest.Substring(w[1].Length).Trim());
                        return 0;
                    case "screen":
                        foreach (string s in EngineLoop.Screen) Out.WriteLine(s);
                        Out.WriteLine("--");
                        return 0;
                    case "focus": EngineLoop.SendFocus(false); return 0;
                    case "quit": Shutdown(); return 0;
                    case "run": RunManager.Instance.StartRun(); return 0;
                    case "airport": RunManager.Instance.GoToAirport(); return 0;
                    case "jump": c.refs.movement.TryToJump(); return 0;
                    case "sprint": c.refs.movement.HoldSprint(w.Length > 1 ? (float)Num(w, 1) : 2f); return 0;
                    case "climb": c.refs.climbing.TryStartClimb(); return 0;
                    case "rope": c.refs.ropeHandling.TryGrabRope(); return 0;
                    case "vine": c.refs.vineClimbing.TryGrabVine(); return 0;
                    case "reach": c.refs.grabbing.StartReaching(); return 0;
                    case "carry": c.refs.carrying.TryCarry(null); return 0;
                    case "rescue": RescueHook.Find(PhotonNetwork.LocalPlayer.ActorNumber).Fire(null); return 0;
                    case "ping": c.refs.pinger.DoPing(); return 0;
                    case "emote": EmoteWheel.Instance.Choose(); return 0;
                    case "pickup":
                        Item loose = Item.FindLoose(rest);
                        if (loose == null) Out.WriteLine("[玩家] 附近没有 " + rest);
                        else loose.Interact(c);
                        return 0;
                    case "use":
                        if (c.refs.items.currentItem == null) Out.WriteLine("[玩家] 手里没有物品");
                        else c.refs.items.currentItem.StartUsePrimary();
                        return 0;
                    case "cook": GameWorld.Campfire.Interact_CastFinished(c); return 0;
                    case "chest": GameWorld.Chest(w.Length > 1 ? w[1] : "").Interact_CastFinished(c); return 0;
                    case "statue": GameWorld.Statue.Interact_CastFinished(c); return 0;
                    case "hurt":
                        var status = GameWorld.ParseStatus(w[1]);
                        if (status == null) { Out.WriteLine("[玩家] 未知状态 " + w[1]); return 0; }
                        c.refs.afflictions.AddStatus(status.Value, (float)Num(w, 2));
                        return 0;
                    case "cosmetic":
                        var option = CustomizationOption.Get(w[1], w[2]);
                        if (option == null) { Out.WriteLine("[玩家] 未知外观类型 " + w[1]); return 0; }
                        PassportManager.Instance.SetOption(option, 0);
                        return 0;
                    case "setting": SettingsHandler.Instance.SaveSetting(SettingsHandler.Instance.settings[0]); return 0;
                    case "segment": MountainProgressHandler.Instance.SetSegmentComplete((int)Num(w, 1)); return 0;
                    case "gotosegment": MountainProgressHandler.Instance.JumpToSegment((int)Num(w, 1)); return 0;
                    case "die": c.Die(); return 0;
                    case "revive": c.Revive(); return 0;
                    case "spectate": MainCameraMovement.Spectate(Character.Find((int)Num(w, 1))); return 0;
                    case "walk": c.refs.movement.Walk((float)Num(w, 1)); return 0;
                    case "rpc": c.photonView.RPC(w[1], RpcTarget.All); return 0;
                    case "board": RunManager.Instance.Board(); return 0;
                    case "where": Out.WriteLine(GameWorld.Describe()); return 0;
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is ArgumentException)
            {
                Out.WriteLine("[玩家] 命令参数不对: " + line);
                return 0;
            }
            Out.WriteLine(Commands);
            return 0;
        }

        private static double Num(string[] w, int i) => double.Parse(w[i], CultureInfo.InvariantCulture);
    }
}
