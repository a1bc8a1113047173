// Jobs 33–35: charges and locks the Harmony patches put on the player's game actions, the cursor
// and input while a panel is open, and RPC blocking and pricing.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ExitGames.Client.Photon;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace PeakCoinMod.Tests
{
    public class ChargeTests
    {
        /// <summary>Writes host_config.json (coins kept across runs) and wallet.json with the given coins.</summary>
        internal static string Prepare(Action<HostConfig> edit, int coins)
        {
            string dir = HostPeer.Dir(c => { c.resetCoinsEachRun = false; c.dailyCost = 0; edit?.Invoke(c); });
            File.WriteAllText(Path.Combine(dir, "PeakCoinMod", "wallet.json"), JsonConvert.SerializeObject(new WalletState { coins = coins }));
            return dir;
        }

        internal static Game HostGame(Action<HostConfig> edit, int coins) => HostGame(Prepare(edit, coins));

        /// <summary>Offline host on a prepared config folder with the mod switched on (and in a run when asked).</summary>
        internal static Game HostGame(string dir, bool run = true)
        {
            var g = Game.Offline(dir);
            g.Frames(2);
            Assert.True(ModRuntime.HostSetEnabled(true));
            if (run) g.Do("run", 2);
            return g;
        }

        /// <summary>The corner HUD's coin line.</summary>
        internal static int Coins(Game g)
        {
            string line = g.Screen.FirstOrDefault(s => Regex.IsMatch(s, @"^金币 -?\d+"));
            Assert.True(line != null, string.Join("\n", g.Screen));
            return int.Parse(Regex.Match(line, @"-?\d+").Value);
        }

        /// <summary>What the player program's `where` prints about the local character.</summary>
        internal static string Where(Game g)
        {
            var o = g.Session.Out;
            var sw = new StringWriter();
            g.Session.Out = sw;
            try { g.Session.Execute("where"); } finally { g.Session.Out = o; }
            return sw.ToString();
        }

        /// <summary>This process joins a child host's room as a client; the host switches the mod on.</summary>
        internal static Game ClientOf(ChildPlayer host, int coins)
        {
            var g = host.JoinAsClient(Prepare(null, coins));
            // The host's profile push follows its first ledger entry for this client (seeded from the wallet).
            g.Until(() => g.Shows("信用分 100"), "the host's ledger for this client", 20);
            return g;
        }

        [Fact]
        public void PickupIsCheckedByTheClientAndChargedByTheHost()
        {
            using var host = ChildPlayer.ServeRoom(Prepare(c => c.pickupCost = 3, 0));
            using var g = ClientOf(host, 4);
            g.Do("run");
            g.Until(() => g.Shows("状态：局内计费中"), "the run on the client");
            g.Do("pickup Apple");
            g.Until(() => Where(g).Contains("手持 Apple") && Coins(g) == 1, "the host's charge for the pickup");
            // Right after equipping the client lets a pickup through unchecked: the host refuses it.
            g.Do("pickup Bandage");
            g.Until(() => g.Shows("[主机] 捡起物品需要 3 币，余额不足"), "the host's refusal");
            g.Frames(10);
            g.Do("pickup Bandage", 10);
            Assert.True(g.Shows("金币不足：「捡起 Bandage」需要 3 枚，还差 2 枚"));
            Assert.Contains("手持 Apple", Where(g));
            Assert.Equal(1, Coins(g));
        }

        [Fact]
        public void OpenPanelsFreeTheCursorAndBlockInputAndPause()
        {
            void Check(Game g, string key)
            {
                g.Do("key " + key, 2);
                Assert.True(Cursor.lockState == CursorLockMode.None && Cursor.visible, key);
                g.Do("jump");
                g.Do("key Escape");
                Assert.False(GUIManager.instance.paused, key);
                Assert.Contains("跳跃 0 次", Where(g));
                g.Do("key " + key, 2);
                Assert.True(Cursor.lockState == CursorLockMode.Locked && !Cursor.visible, key);
                g.Do("jump");
                Assert.Contains("跳跃 1 次", Where(g));
                g.Do("key Escape");
                Assert.True(GUIManager.instance.paused, key);
            }
            using (var host = ChildPlayer.ServeRoom(Prepare(null, 0)))
            using (var g = ClientOf(host, 0))
                Check(g, "F1");
            using (var g = Game.Offline())
                Check(g, "F2");
        }

        [Fact]
        public void OneShotActionsChargeTheirPrice()
        {
            // A host in a room with one more player (a relay client that says it has the mod),
            // so carrying, rescuing and a respawn chest for two downed players have someone to act on.
            string dir = Prepare(c =>
            {
                c.pickupCost = 2; c.useCost = 3; c.rarityStep = 4; c.cookCost = 5; c.chestCost = 6; c.chestLevelCost = 7;
                c.statueCost = 8; c.reachCost = 9; c.assistCost = 10; c.emoteCost = 12; c.pingCost = 14; c.settingsCost = 15;
                c.jumpCost = 16; c.reviveCost = 17; c.curseCost = 0;
            }, 175);
            using var g = Game.OnRelay(0, "Host", "host-user", dir);
            g.Frames(2);
            using var peer = RelayClient.Connect("127.0.0.1", g.RelayPort, "room", "Peer", "peer-user");
            peer.RaiseEvent(167, new object[] { "3.5.0" }, ReceiverGroup.MasterClient);
            g.Until(() => peer.TryTake(168, out _, 0), "host ack to the peer");
            Assert.True(ModRuntime.HostSetEnabled(true));
            g.Do("run", 2);
            Assert.Equal(175, Coins(g));

            var table = new (string cmd, int price)[]
            {
                ("jump", 16), ("pickup Lantern", 2), ("use", 3 + 2 * 4), ("cook", 5), ("chest", 6), ("chest cursed", 6 + 7),
                ("statue", 8), ("reach", 9), ("carry", 10), ("rescue", 10), ("emote", 12), ("ping", 14),
                ("setting", 15), ("setting", 0),
            };
            foreach (var (cmd, price) in table)
            {
                int before = Coins(g);
                g.Do(cmd);
                if (cmd.StartsWith("pickup")) g.Until(() => Where(g).Contains("手持 Lantern"), "the pickup to land");
                Assert.True(before - price == Coins(g), cmd + ": " + before + " → " + Coins(g));
            }
            Assert.Contains("跳跃 1 次 手持 Lantern", Where(g));

            // Respawn chest: priced per downed player (the peer and this player).
            peer.Rpc(peer.ActorNumber * 1000 + 1, "RPCA_Die", RpcTarget.All);
            g.Until(() => Character.AllCharacters.Any(c => c.data.dead), "peer's character dies here");
            g.Do("die");
            g.Do("chest respawn");
            Assert.Equal(175 - 165, Coins(g));
            Assert.Contains("存活", Where(g));

            // Unaffordable: the jump is refused before it happens, the ping by its charge; coins stay.
            g.Frames(20);
            g.Do("jump");
            Assert.True(g.Shows("金币不足：「跳跃」需要 16 枚，还差 6 枚"), string.Join("\n", g.Screen));
            g.Do("ping");
            Assert.True(g.Shows("金币不足：「标记」需要 14 枚，还差 4 枚"));
            Assert.Equal(10, Coins(g));
            Assert.Contains("跳跃 1 次", Where(g));
        }

        [Fact]
        public void AbilitiesStayLockedUntilBoughtAndRelockOnANewSegment()
        {
            using var g = HostGame(c =>
            {
                c.unlockSprint = 2; c.unlockClimb = 3; c.unlockRope = 4; c.unlockVine = 5; c.staminaUpgrade = 6;
                c.staminaRegenUnlockCost = 7; c.sprintCost = 1; c.climbCost = 1; c.jumpCost = 0;
                c.initialStamina = 50; c.staminaPerUpgrade = 10; c.maxStamina = 100;
            }, 100);
            Assert.True(g.Shows("体力 50/100    疾跑✗ 攀爬✗ 绳✗ 藤✗"), string.Join("\n", g.Screen));
            Assert.Contains("体力 0.5/0.5", Where(g));

            // Locked: no sprint, no climb (silently), and regeneration held after a jump.
            g.Do("sprint 0.5", 5);
            g.Do("climb", 2);
            g.Do("jump", 30);
            string w = Where(g);
            Assert.DoesNotContain("冲刺中", w);
            Assert.DoesNotContain("攀爬中", w);
            Assert.Contains("体力 0.45/0.5", w);
            Assert.Equal(100, Coins(g));
            Assert.False(g.Shows("金币不足"));

            // Vine and rope refuse with the unlock price; the prompt opens the shop.
            g.Do("vine", 2);
            Assert.True(g.Shows("金币不足：「爬藤蔓」需要 5 枚"));
            g.Do("click 关闭 [F1]");
            g.Do("rope", 2);
            Assert.True(g.Shows("金币不足：「爬绳子」需要 4 枚"));
            w = Where(g);
            Assert.DoesNotContain("在绳上", w);
            Assert.DoesNotContain("在藤上", w);
            foreach (string buy in new[] { "2 币解锁", "3 币解锁", "4 币解锁", "5 币解锁", "+10（6 币）", "解除" }) g.Do("click " + buy, 2);
            g.Do("click 关闭 [F1]", 2);
            Assert.Equal(100 - 2 - 3 - 4 - 5 - 6 - 7, Coins(g));
            Assert.True(g.Shows("体力 60/100    疾跑✓ 攀爬✓ 绳✓ 藤✓"), string.Join("\n", g.Screen));

            // Bought: regeneration runs up to the raised cap; sprint is charged on each start, climb once.
            g.Frames(30);
            Assert.Contains("体力 0.6/0.6", Where(g));
            g.Do("sprint 0.3", 5);
            Assert.Contains("冲刺中", Where(g));
            g.Frames(10);
            g.Do("sprint 0.3", 15);
            g.Do("climb", 2);
            Assert.Contains("攀爬中", Where(g));
            Assert.Equal(73 - 3, Coins(g));
            g.Do("rope");
            g.Do("vine");
            Assert.Contains("在绳上 在藤上", Where(g));

            // A new segment relocks everything and drops the bought stamina.
            g.Do("segment 1", 2);
            Assert.True(g.Shows("体力 50/100    疾跑✗ 攀爬✗ 绳✗ 藤✗"));
            g.Frames(70); // the climb is over, so only the lock can stop the sprint
            g.Do("sprint 0.5", 5);
            Assert.DoesNotContain("冲刺中", Where(g));
            Assert.Contains("/0.5", Where(g));
        }

        [Fact]
        public void StatusEffectsArePenalisedIntoDebtButNotPastMaxDebt()
        {
            using var g = HostGame(c => { c.injuryCost = 3; c.poisonCost = 2; c.coldCost = 0; c.curseCost = 4; c.hotCost = 1; c.maxDebt = 5; }, 4);
            g.Frames(65); // a kind of harm is penalised at most every 2 s
            foreach (var (hurt, coins) in new[] { ("Injury", 1), ("Injury", 1), ("Poison", -1), ("Cold", -1), ("Hunger", -1), ("Curse", -5), ("Hot", -5) })
            {
                g.Do("hurt " + hurt + " 0.1");
                Assert.True(coins == Coins(g), hurt + " → " + Coins(g));
            }
            Assert.True(g.Shows("金币 -5（负债 5/5）"));
            Assert.True(g.Shows("惩罚 -4"));
            Assert.False(g.Shows("惩罚 -1"));
        }

        [Fact] // issue 13: the game's own actions go out under the block
        public void OtherModRpcsAreBlockedAndRpcPricesCharged()
        {
            string dir = Prepare(c =>
            {
                c.blockOtherModRpcs = true; c.reachCost = 0;
                c.rpcPrices = new System.Collections.Generic.Dictionary<string, int> { ["RPCA_StartReaching"] = 3, ["RPCA_Die"] = 1 };
            }, 0);
            using var g = CKit.RelayHost(out var peers, dir: dir, coins: 7);
            g.Do("click 关闭 [F1]");
            // Sent by the player program's own assembly: another mod's RPC, blocked and not charged.
            g.Do("rpc RPCA_Die");
            g.Do("rpc RPCA_PlayEmote", 3);
            Assert.Contains("存活", Where(g));
            Assert.False(peers[0].TryTakeRpc("RPCA_PlayEmote", out _, out _, 300));
            Assert.Equal(7, Coins(g));
            // The game's own actions: the emote reaches the other player and the apple the hand, each at its price.
            g.Do("emote");
            Assert.True(peers[0].TryTakeRpc("RPCA_PlayEmote", out _, out _, 2000));
            Assert.Equal(6, Coins(g));
            g.Do("pickup Apple");
            g.Until(() => Where(g).Contains("手持 Apple"), "the apple in hand");
            Assert.Equal(5, Coins(g));
            // The game's own RPCs go out and pay their price, or are refused when unaffordable.
            g.Do("reach");
            Assert.Equal(2, Coins(g));
            g.Do("reach");
            Assert.True(g.Shows("金币不足：「RPC RPCA_StartReaching」需要 3 枚，还差 1 枚"));
            Assert.Equal(2, Coins(g));
            g.Do("die");
            Assert.Contains("已死亡", Where(g));
            Assert.Equal(1, Coins(g));
        }
    }
}
