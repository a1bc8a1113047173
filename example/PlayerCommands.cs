// The player program's commands: engine input (keys, clicks, text, screen, focus, quit), another
// mod's RPC (rpc NAME) and `where`; the player's game actions go to the game stand-in's own input
// handling (GameWorld.Act), so the plug-in's patches run in between as they do in the game.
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
                    case "rpc": c.photonView.RPC(w[1], RpcTarget.All); return 0;
                    case "where": Out.WriteLine(GameWorld.Describe()); return 0;
                }
                if (GameWorld.Act(w, rest, Out)) return 0;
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
