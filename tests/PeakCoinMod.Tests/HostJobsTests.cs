// Host jobs on the player's panels (redeem, status, rank, history) and the host's answers to
// another player's requests, offline through HostBilling and over the relay through events.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using PeakCoinMod.Host;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace PeakCoinMod.Tests
{
    /// <summary>Another player in the in-process host's room, speaking the plug-in's event protocol.</summary>
    internal sealed class HostPeer : IDisposable
    {
        private readonly Game _g;
        private readonly RelayClient _rc;
        /// <summary>
        /// Counter behind the request tokens t1, t2 and so on, one sequence per peer.
        /// </summary>
        private int _n;
        public readonly string User;

        /// <summary>
        /// Joins the room named by the static Room, so HostPeer.Host has to be called first to set
        /// it. The constructor returns once the host's player list shows this actor.
        /// </summary>
        public HostPeer(Game g, string user, string nick = "Cli")
        {
            _g = g; User = user;
            _rc = RelayClient.Connect("127.0.0.1", g.RelayPort, Room, nick, user);
            g.Until(() => PhotonNetwork.PlayerList.Any(p => p.ActorNumber == _rc.ActorNumber), "peer in the host's room");
        }

        public int Actor => _rc.ActorNumber;
        /// <summary>
        /// Requests go to the master client only, which is the host here.
        /// </summary>
        public void Send(byte code, object data) => _rc.RaiseEvent(code, data, ReceiverGroup.MasterClient);
        /// <summary>
        /// Waits through g.Until, so host frames keep running while the reply travels; it fails
        /// after the 10-second default.
        /// </summary>
        public object Take(byte code) { object v = null; _g.Until(() => _rc.TryTake(code, out v, 0), "event " + code); return v; }
        public bool Got(byte code) => _rc.TryTake(code, out _, 0);

        /// <summary>A request with a fresh token; the reply with that token (code, token, ok, coins, msg).</summary>
        public object[] Ask(byte code, byte reply, params object[] args)
        {
            string tok = "t" + ++_n;
            Send(code, new object[] { tok }.Concat(args).ToArray());
            object[] r;
            // Index 0 of a reply is the token, so replies to earlier requests are read and dropped
            // until this request's reply arrives.
            do r = (object[])Take(reply); while ((string)r[0] != tok);
            return r;
        }

        /// <summary>The latest push of this code (waits for one): 133 coins, tier, flags, quota; 160 credit, loan, due.</summary>
        public object[] Last(byte code = 133)
        {
            var w = (object[])Take(code);
            while (_rc.TryTake(code, out object v, 0)) w = (object[])v;
            return w;
        }

        public void Report(int coins, int flags = 0, string seen = "", string fp = null)
            => Send(142, new object[] { User, coins, 0, flags, 0f, 0f, 0f, seen, fp });

        /// <summary>Hello, the host turns the mod on, then the first status report seeds the ledger.</summary>
        public HostPeer Join(int coins, int flags = 0, string seen = "")
        {
            // The hello (167) with the version, then the host's ack (168).
            Send(167, "3.5.0");
            Take(168);
            // Only the first peer needs to switch the mod on; later peers find it active.
            if (!ModRuntime.Active) Assert.True(ModRuntime.HostSetEnabled(true));
            Report(coins, flags, seen);
            // The host's first 133 push must echo the reported balance, which shows the ledger was
            // seeded from the report.
            Assert.Equal(coins, (int)((object[])Take(133))[0]);
            return this;
        }

        public void Dispose() => _rc.Dispose();

        /// <summary>A config dir with host_config.json (defaults edited), pools.json and players.json.</summary>
        public static string Dir(Action<HostConfig> edit = null, object pools = null, object players = null)
        {
            string dir = Game.NewConfigDir(), mod = Path.Combine(dir, "PeakCoinMod");
            Directory.CreateDirectory(mod);
            var cfg = new HostConfig();
            edit?.Invoke(cfg);
            File.WriteAllText(Path.Combine(mod, "host_config.json"), JsonConvert.SerializeObject(cfg));
            // Pools are wrapped as { version = 1, pools }.
            if (pools != null) File.WriteAllText(Path.Combine(mod, "pools.json"), JsonConvert.SerializeObject(new { version = 1, pools }));
            if (players != null) File.WriteAllText(Path.Combine(mod, "players.json"), JsonConvert.SerializeObject(players));
            return dir;
        }

        /// <summary>A new room name each time, so the host meets it as new (as it does in a fresh process).</summary>
        private static string Room;

        public static Game Host(string dir = null)
        {
            // Assigning Room here is what the constructor reads for the room name.
            var g = Game.OnRelay(0, "Host", "h", dir, Room = Guid.NewGuid().ToString("N"));
            g.Frames(2);
            return g;
        }

        public static object Pool(string id, params string[] clips)
            => new { id, clips = clips.Select(c => new { id = c, file = c + ".mp4", bvid = "BV" + c }).ToArray() };
    }

    public class HostJobsTests
    {
        /// <summary>Offline: the mod on from F2, then the player's own panel from F2's 计费面板 button.</summary>
        private static Game OfflinePanel(string dir = null)
        {
            var g = Game.Offline(dir);
            g.Frames(2);
            g.Do("key F2");
            g.Do("click 模组：已关闭");
            return g;
        }

        /// <summary>
        /// F2 toggles the host panel, so the second press closes it and leaves the player's panel
        /// in front.
        /// </summary>
        private static void OpenF1(Game g) { g.Do("click 计费面板"); g.Do("key F2"); }

        private static void Wait(Game g, string text) => g.Until(() => g.Shows(text), "screen: " + text);

        [Fact]
        public void RedeemTabPaysHostCodeOnce()
        {
            using var g = OfflinePanel();
            g.Do("click 兑换码");
            g.Do("click 生成（1 次）");
            // A generated code looks like PEAK- followed by 8 upper-case hex digits.
            string code = Regex.Match(string.Join("\n", g.Screen), @"PEAK-[0-9A-F]{8}").Value;
            Assert.NotEmpty(code);
            OpenF1(g);
            g.Do("click 兑换码");
            // Typed in lower case, so redeeming must ignore case.
            g.Do("type 1 " + code.ToLowerInvariant());
            g.Do("click 兑换 2");
            Wait(g, "余额 10");
            // A used-up code is removed from the saved config.
            Assert.DoesNotContain(code, File.ReadAllText(HostPlugin.ConfigPath));
            g.Do("type 1 " + code);
            g.Do("click 兑换 2");
            Wait(g, "兑换码无效（余额 10）");
            Assert.True(g.Shows("余额 10"));
        }

        [Fact]
        public void StatusTabBorrowsAndRepaysPartlyThenFully()
        {
            // Credit starts at 90, so the status tab shows it before any request.
            using var g = OfflinePanel(HostPeer.Dir(c => c.creditStart = 90));
            OpenF1(g);
            g.Do("click 我的");
            Assert.True(g.Shows("信用分：90"), "host's credit before any request");
            g.Do("click 申请贷款");
            // The loan pays 20 and records 24 owed.
            Wait(g, "未还贷款：24");
            Assert.True(g.Shows("余额 20"));
            g.Do("click 还 10 1");
            // Repaying 10 takes the loan from 24 to 14 and the balance from 20 to 10.
            Wait(g, "未还贷款：14");
            Assert.True(g.Shows("余额 10"));
            g.Do("click 还清（14）");
            // Paying off 14 with 10 is refused, because debt cannot be used to repay.
            Wait(g, "余额不足（还款不能用负债），需要 14，余额 10");
            g.Do("key F2");
            g.Do("click 玩家");
            g.Do("click +10");
            g.Do("key F2");
            g.Do("click 还清（14）");
            Wait(g, "贷款已还清");
            // After the host adds 10, the balance is 20; paying off 14 leaves 6 and raises credit
            // from 90 to 93.
            Assert.True(g.Shows("余额 6") && g.Shows("信用分：93") && !g.Shows("未还贷款"));
            g.Do("click 申请贷款");
            Wait(g, "贷款冷却中");
        }

        [Fact]
        public void OfflineHostDrawsAndBuysItsOwnWay()
        {
            // One prize of weight 1, so every draw wins 7 coins.
            string dir = HostPeer.Dir(c => c.lotteryPrizes = new() { new PrizeEntry { kind = "coins", value = 7, weight = 1, label = "七币" } });
            using var g = OfflinePanel(dir);
            Assert.IsType<HostBilling>(ModContext.Local);
            g.Do("click 玩家");
            g.Do("click +10");
            OpenF1(g);
            g.Do("click 抽奖");
            g.Do("click 抽一次");
            Wait(g, "最近一次：抽中 七币");
            // 10 granted, minus a 5-coin draw, plus the 7-coin prize, gives 12.
            Assert.True(g.Shows("余额 12"));
            g.Do("click 道具");
            g.Do("click 购买 2");
            // The second buy button costs 4 here: 12 becomes 8, and the item ends up in hand.
            Wait(g, "余额 8");
            g.Do("where");
            Assert.Contains("手持 Bandage", g.Log.ToString());
        }

        [Fact]
        public void OtherPlayersRequestsGetTheSameRules()
        {
            string dir = HostPeer.Dir(c =>
            {
                c.lotteryPrizes = new() { new PrizeEntry { kind = "coins", value = 7, weight = 1 } };
                c.codes.Add(new RedeemCode { code = "GIFT", coins = 10, uses = 1 });
                c.shopItems.Add(new ShopItem { id = "stone", name = "石头", item = "Stone", price = 3 });
            });
            using var g = HostPeer.Host(dir);
            using var p = new HostPeer(g, "c").Join(3);
            var r = p.Ask(145, 146, 0f, 0f, 0f);
            // Same rules as offline: 3 coins, minus a 5-coin draw, plus the 7-coin prize, gives 5.
            Assert.Equal((true, 5), ((bool)r[1], (int)r[2]));
            // The lower-case "gift" redeems GIFT for 10, giving 15; the single use is then spent.
            Assert.Equal((true, 15), ((bool)(r = p.Ask(138, 139, "gift"))[1], (int)r[2]));
            Assert.Equal((false, "兑换码无效"), ((bool)(r = p.Ask(138, 139, "GIFT"))[1], (string)r[3]));
            // Sends 4 to actor 1, the host, leaving 11; the host's HUD must then show 4.
            Assert.Equal((true, 11), ((bool)(r = p.Ask(150, 151, 1, 4))[1], (int)r[2]));
            g.Until(() => g.Shows("金币 4"), "host's HUD after the transfer");
            Assert.Equal((false, "余额不足"), ((bool)(r = p.Ask(150, 151, 1, 12))[1], (string)r[3]));
            // A transfer to oneself is refused as invalid.
            Assert.Equal((false, "参数无效"), ((bool)(r = p.Ask(150, 151, p.Actor, 1))[1], (string)r[3]));
            r = p.Ask(163, 164, "stone");
            Assert.False((bool)r[1]);
            Assert.Equal(11, (int)r[2]);
            // "stone" cannot be spawned, so the purchase is refunded and the balance stays 11.
            Assert.StartsWith("生成失败，已退款", (string)r[3]);
            // The bandage costs 4, so 11 becomes 7, and it ends up in the peer's hand.
            Assert.Equal((true, 7), ((bool)(r = p.Ask(163, 164, "bandage"))[1], (int)r[2]));
            Assert.Equal("Bandage", Character.Find(p.Actor).refs.items.currentItem.GetName());
        }

        [Fact]
        public void QuestAndQuotaClaimsNeedTheGrantedClipWatched()
        {
            string dir = HostPeer.Dir(c =>
            {
                // One watch to start, at most two, and the refill clips come from pool p2.
                c.quotaEnabled = true; c.quotaInitial = 1; c.quotaMax = 2; c.quotaRefillPool = "p2";
                c.quests = new() { new QuestEntry { id = "q", pool = "p1", seconds = 10, coins = 4, cooldownSeconds = 60 } };
            }, new[] { HostPeer.Pool("p1", "a", "b"), HostPeer.Pool("p2", "x") });
            using var g = HostPeer.Host(dir);
            using var p = new HostPeer(g, "c").Join(0);
            var clip = p.Ask(155, 156, "p1");
            string first = (string)clip[2];
            Assert.True((bool)clip[1]);
            // The first grant used the only watch, so a second grant from p1 is refused; the
            // message sits at index 7.
            Assert.Equal("观看次数不足，请先补充", p.Ask(155, 156, "p1")[7]);
            // "__quota__" grants the refill clip, x from p2.
            Assert.Equal("x", p.Ask(155, 156, "__quota__")[2]);
            Assert.Equal("观看时长校验失败", p.Ask(158, 159, "x")[3]);
            // 45 frames are enough watch time for the refill clip's claim to pass.
            g.Frames(45);
            Assert.Equal("观看次数 +1（1 / 2）", p.Ask(158, 159, "x")[3]);
            // Index 3 of the 133 push is the quota, now 1.
            Assert.Equal(1, (int)p.Last()[3]);
            // A claimed clip cannot be claimed again, and an empty id was never granted.
            Assert.Equal("没有通过房主分配该短片", p.Ask(158, 159, "x")[3]);
            Assert.Equal("没有通过房主分配该短片", p.Ask(158, 159, "")[3]);
            Assert.Equal("观看时长校验失败", p.Ask(153, 154, "q", first, 10)[3]);
            g.Frames(300);
            Assert.Equal("短片不属于该任务池", p.Ask(153, 154, "q", "x", 10)[3]);
            // The quest asks for 10 seconds, so a claimed 9 is refused.
            Assert.Equal("完成时长不足（需要 10 秒）", p.Ask(153, 154, "q", first, 9)[3]);
            var ok = p.Ask(153, 154, "q", first, 10);
            Assert.Equal((true, 4), ((bool)ok[1], (int)ok[2]));
            Assert.Equal("没有通过房主分配该短片", p.Ask(153, 154, "q", first, 10)[3]);
            string second = (string)p.Ask(155, 156, "p1")[2];
            // The next grant from p1 must be a different clip from the one just claimed.
            Assert.NotEqual(first, second);
            g.Frames(300);
            // The quest's 60-second cooldown has not run out after 300 more frames.
            Assert.Equal("任务冷却中", p.Ask(153, 154, "q", second, 10)[3]);
        }

        /// <summary>The child host's players tab shows this balance on the row of this player.</summary>
        private static void HostRow(ChildPlayer host, Game g, string row, string coins) => g.Until(() =>
        {
            // Notes how many lines the child host had printed, so only the screen printed after
            // this request is read.
            int from = host.Lines.Length;
            host.Send("screen");
            // "--" ends the printed screen. The pump keeps this process running frames meanwhile,
            // and the whole check is retried for up to 20 seconds.
            int end = host.WaitFor("--", from: from, pump: () => g.Frames(1));
            int k = Array.FindIndex(host.Lines, from, l => l.Contains(row));
            // The balance is on the line after the player's row, and the row must fall inside this
            // printout.
            return k > 0 && k < end && host.Lines[k + 1] == coins;
        }, "host's players tab: " + row + " " + coins, 20);

        [Fact]
        public void ClientPaysRanksTransfersAndReadsHistory()
        {
            using var host = ChildPlayer.ServeRoom();
            using var g = host.JoinAsClient();
            foreach (string c in new[] { "click 玩家", "run" }) host.Send(c);
            // The host opens its players tab and starts a run; the client waits until it is
            // charging.
            g.Until(() => ClientState.InRunCharging, "mod on and a run");
            HostRow(host, g, "Cli #2", "0 币");
            host.Send("click +10 2");
            host.Send("click +10 2");
            // Two +10 clicks on the second button give 20.
            Wait(g, "金币 20");
            g.Do("jump");
            // A jump costs 1 coin: 20 becomes 19.
            Wait(g, "金币 19");
            HostRow(host, g, "Cli #2", "19 币");
            g.Do("key F1");
            g.Do("click 排行");
            g.Do("click 转1");
            // The quick transfer of 1 leaves 18, and the roster must show the host's 1 coin.
            g.Until(() => g.Shows("金币 18") && g.Screen.Contains("1 币"), "quick transfer of 1 and the roster after it");
            g.Do("click 转账");
            g.Do("click +100", 2);
            // The amount starts at 10, so +100 shows 110 and -100 brings it back to 10.
            Assert.True(g.Shows("转账给 Host") && g.Screen.Contains("110"));
            g.Do("click -100");
            g.Do("click 确认转账");
            Wait(g, "金币 8");
            // The host now has 1+10 = 11 coins, ahead of this client's 8.
            g.Until(() => g.Screen.SkipWhile(s => s != "#1").Take(3).SequenceEqual(new[] { "#1", "Host", "11 币" }), "host first on the leaderboard");
            HostRow(host, g, "Cli #2", "8 币");
            g.Do("click 流水");
            // Income is the two grants of 10; spending is 1 for the jump plus transfers of 1 and
            // 10, which is 12.
            Assert.True(g.Shows("收入 +20   支出 -12"));
            Assert.True(g.Shows("跳跃：1 币") && g.Shows("跳跃  -1  → 19"));
            Assert.True(g.Shows("已转账 10 给 #1"), string.Join("\n", g.Screen));
        }
    }
}
