// The player panel (F1), the corner HUD and the overlays, driven as a player does (shared/JOBS.md
// 16-18, 23-25, 27-31). CKit holds the setup shared with ClipTests.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PeakCoinMod.Host;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace PeakCoinMod.Tests
{
    /// <summary>
    /// Host and RelayHost both finish in Ready, so every test built on them starts with the mod on,
    /// inside a run and with the requested balance; Dir and Put only shape what the game reads at
    /// boot.
    /// </summary>
    internal static class CKit
    {
        /// <summary>A new config folder, with host_config.json edited before boot when asked.</summary>
        public static string Dir(Action<HostConfig> edit = null) => edit == null ? Game.NewConfigDir() : HostPeer.Dir(edit);

        /// <summary>Writes a file under the folder's PeakCoinMod/.</summary>
        public static void Put(string dir, string rel, byte[] bytes)
        {
            // Creating the directory first lets rel carry subfolders such as clips/ or banners/.
            string p = Path.Combine(dir, "PeakCoinMod", rel);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllBytes(p, bytes);
        }

        /// <summary>Offline host: mod on, in a run, its own F1 panel opened from the F2 panel.</summary>
        public static Game Host(string dir = null, int coins = 0) => Ready(Game.Offline(dir), coins);

        /// <summary>Host on its own relay with n other players who answer the mod handshake.</summary>
        public static Game RelayHost(out RelayClient[] peers, int n = 1, string dir = null, int coins = 0)
        {
            var g = Game.OnRelay(0, "Host", "h", dir);
            g.Frames(3);   // the host listens before anyone says hello
            peers = new RelayClient[n];
            for (int i = 0; i < n; i++)
            {
                // Peers are named from Peer2 upward; the special-ability test expects the first
                // one listed as "Peer2 #2".
                var p = peers[i] = RelayClient.Connect("127.0.0.1", g.RelayPort, "room", "Peer" + (i + 2), "p" + i);
                p.RaiseEvent(167, "3.5.0", ReceiverGroup.MasterClient);
                // The loop moves on only when the host has recorded this actor's hello and can
                // find its character, so later steps can target that player.
                g.Until(() => HostAuthority.Get(p.ActorNumber).hasMod && Character.Find(p.ActorNumber) != null, "peer hello");
            }
            return Ready(g, coins);
        }

        static Game Ready(Game g, int coins)
        {
            g.Frames(2);
            // HostSetEnabled must return true because every peer has already answered. The coins
            // are set after "run" because starting a run zeroes the ledger, as the overdue-loan
            // test shows.
            Assert.True(ModRuntime.HostSetEnabled(true));
            g.Do("run", 2);
            SetCoins(coins);
            g.Do("key F2"); g.Do("click 计费面板"); g.Do("click 关闭 [F2]", 2);
            return g;
        }

        /// <summary>
        /// SetCoins writes the host's ledger entry for the local actor, while Coins reads the local
        /// client wallet.
        /// </summary>
        public static void SetCoins(int n) => HostAuthority.AdminSetCoins(HostAuthority.LocalActor, n);
        public static int Coins => ClientWallet.Local.coins;

        /// <summary>Advances engine time by whole seconds (one step each).</summary>
        public static void Skip(Game g, int seconds)
        {
            // Unlike the ledger tests' half-second frames, each step here is a whole second, so
            // Skip(g, 61) is 61 engine seconds, followed by two ordinary frames.
            for (int i = 0; i < seconds; i++) { PhotonNetwork.Dispatch(); EngineLoop.Step(1f); }
            g.Frames(2);
        }

        /// <summary>Waits for the finished clip window, closes it with the claim and rates.</summary>
        public static void Claim(Game g, string rate = "还行")
        {
            // The rating click gets three frames after the claim.
            g.Until(() => g.Shows("关闭窗口并领取"), "claim button");
            g.Do("click 关闭窗口并领取");
            g.Do("click " + rate, 3);
        }

        public static void Click(Game g, string text, int frames = 2)
        {
            g.Do("click " + text, frames);
            // The test fails at once when a click finds no target, rather than leaving a later
            // assert to fail for an unrelated reason.
            Assert.Empty(EngineLoop.MissedClicks);
        }

        /// <summary>An mp4 header the video stand-in reads (mvhd length, tkhd size).</summary>
        public static byte[] Mp4(int seconds, int w = 640, int h = 360)
        {
            // The timescale of 1000 goes at offset 12 of mvhd and the duration of seconds·1000 at
            // offset 16, so Mp4(2) reads as 2000/1000 = 2 s. Width and height sit at offsets 76
            // and 80 of tkhd in 16.16 fixed point, so 640 is stored as 640 << 16. The nesting is
            // ftyp, then moov holding mvhd and a trak with tkhd.
            var mvhd = new byte[100]; Be(mvhd, 12, 1000); Be(mvhd, 16, (uint)seconds * 1000);
            var tkhd = new byte[84]; Be(tkhd, 76, (uint)w << 16); Be(tkhd, 80, (uint)h << 16);
            return Box("ftyp", Encoding.ASCII.GetBytes("isom\0\0\0\0")).Concat(Box("moov", Box("mvhd", mvhd).Concat(Box("trak", Box("tkhd", tkhd))).ToArray())).ToArray();
        }
        /// <summary>
        /// Each box is a 4-byte big-endian size that counts its own 8-byte header, then the
        /// 4-letter type, then the body; a 100-byte mvhd body gives a size of 108.
        /// </summary>
        static byte[] Box(string t, byte[] body) { var b = new byte[8 + body.Length]; Be(b, 0, (uint)b.Length); Encoding.ASCII.GetBytes(t).CopyTo(b, 4); body.CopyTo(b, 8); return b; }
        /// <summary>
        /// Writes v as four bytes, most significant first.
        /// </summary>
        static void Be(byte[] b, int i, uint v) { b[i] = (byte)(v >> 24); b[i + 1] = (byte)(v >> 16); b[i + 2] = (byte)(v >> 8); b[i + 3] = (byte)v; }

        /// <summary>A 1×1 two-colour GIF89a with one frame.</summary>
        public static readonly byte[] Gif = { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61, 1, 0, 1, 0, 0x80, 0, 0, 0xFF, 0xFF, 0xFF, 0, 0, 0,
            0x21, 0xF9, 4, 0, 10, 0, 0, 0, 0x2C, 0, 0, 0, 0, 1, 0, 1, 0, 0, 2, 2, 0x44, 1, 0, 0x3B };

        /// <summary>A PNG signature and IHDR (enough for Texture2D.LoadImage's header read).</summary>
        public static byte[] Png(int w, int h)
        {
            // The 33 bytes hold the 8-byte signature, the IHDR length and type, 13 data bytes from
            // offset 16 (width, height, bit depth 8, colour type 6) and 4 CRC bytes left at zero.
            var b = new byte[33];
            new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52 }.CopyTo(b, 0);
            Be(b, 16, (uint)w); Be(b, 20, (uint)h); b[24] = 8; b[25] = 6;
            return b;
        }
    }

    /// <summary>
    /// Most tests start from CKit.Host or CKit.RelayHost, press buttons by their labels and check
    /// CKit.Coins after each step.
    /// </summary>
    public class PanelTests
    {
        [Fact] // job 16
        public void HudShowsCoinsDebtStaminaLocksStatusCreditAndLoan()
        {
            using var g = Game.Offline();
            g.Frames(2);
            ModRuntime.HostSetEnabled(true);
            g.Frames(2);
            Assert.True(g.Shows("状态：机场 / 大厅"));
            g.Do("run", 2);
            Assert.Contains("金币 0", g.Screen);
            Assert.Contains("体力 10/100    疾跑✗ 攀爬✗ 绳✗ 藤✗", g.Screen);
            Assert.Contains("状态：局内计费中", g.Screen);
            Assert.Contains("信用分 100（贷款门槛 60）", g.Screen);
            // −7 is shown together with its size against the 50 debt limit.
            CKit.SetCoins(-7);
            g.Frames();
            Assert.Contains("金币 -7（负债 7/50）", g.Screen);
            CKit.SetCoins(0);
            g.Do("key F2"); g.Do("click 计费面板"); g.Do("click 关闭 [F2]");
            CKit.Click(g, "我的");
            // A loan taken at 0 coins pays out 20 and records 24 owed. The pattern accepts 9:5x or
            // 10:00, so the seconds spent stepping frames do not fail the check.
            CKit.Click(g, "申请贷款");
            Assert.Contains(g.Screen, s => Regex.IsMatch(s, @"^信用分 100（贷款门槛 60）   欠款 24（(9:5\d|10:00) 后到期）$"));
            Assert.Contains("金币 20", g.Screen);
        }

        [Fact] // job 17 (the shop clip is in ClipTests)
        public void ShopUnlocksUpgradesRefillsAndRenamesForEveryone()
        {
            using var g = CKit.RelayHost(out var peers, coins: 40);
            Character c = Character.localCharacter;
            // From 40, the unlock costs 1 and +10 stamina costs 1, leaving 38.
            CKit.Click(g, "1 币解锁");
            Assert.Contains("体力 10/100    疾跑✓ 攀爬✗ 绳✗ 藤✗", g.Screen);
            CKit.Click(g, "+10（1 币）");
            Assert.True(g.Shows("体力 20/100    疾跑✓"));
            Assert.Equal(38, CKit.Coins);

            c.data.currentStamina = 0f;
            CKit.Click(g, "回满");
            // The stamina field holds a fraction of the displayed maximum, so 20/100 reads 0.2.
            // The two refill tries together cost 2 (38 → 36). The second try falls inside the 30 s
            // cooldown and leaves stamina at 0.
            Assert.Equal(0.2f, c.data.currentStamina, 3);
            Assert.True(g.Shows("冷却 30 秒"));
            c.data.currentStamina = 0f;
            CKit.Click(g, "回满");
            Assert.True(g.Shows("体力回满冷却中"));
            Assert.Equal(0f, c.data.currentStamina);
            Assert.Equal(36, CKit.Coins);

            Assert.False(c.CanRegenStamina());
            // Lifting the block costs 10 (36 → 26) and lets the character regenerate again.
            CKit.Click(g, "解除");
            Assert.True(c.CanRegenStamina());
            Assert.True(g.Shows("已解除"));
            Assert.Equal(26, CKit.Coins);

            // "N" is refused as too short and charges nothing. "Neo" costs 5 (26 → 21), and the
            // peer must then see actor 1 under the new name.
            g.Do("type 1 N");
            CKit.Click(g, "购买");
            Assert.True(g.Shows("小名至少 2 个字符"));
            g.Do("type 1 Neo");
            CKit.Click(g, "购买");
            Assert.Equal(21, CKit.Coins);
            g.Until(() => peers[0].Players.Any(p => p.actor == 1 && p.nick == "Neo"), "the other player sees the new name");
        }

        [Fact] // job 18
        public void LotteryAppliesCoinsItemAndDebtPrizes()
        {
            // A 5-coin draw that wins 7 gives 10 − 5 + 7 = 12. The next draw puts an Apple in
            // hand, leaving 12 − 5 = 7. The debt prize would reach 7 − 5 − 100 = −98 but stops at
            // −50. At that limit the next draw is refused and charges nothing.
            string dir = CKit.Dir(c => c.lotteryPrizes = new List<PrizeEntry> { new PrizeEntry { kind = "coins", value = 7, label = "七" } });
            using var g = CKit.Host(dir, 10);
            CKit.Click(g, "抽奖");
            CKit.Click(g, "抽一次（5 币）");
            Assert.True(g.Shows("最近一次：抽中 七"));
            Assert.Equal(12, CKit.Coins);

            HostPlugin.Settings.lotteryPrizes = new List<PrizeEntry> { new PrizeEntry { kind = "item", item = "Apple" } };
            CKit.Click(g, "抽一次");
            Assert.Equal("Apple", Character.localCharacter.refs.items.currentItem.name);
            Assert.Equal(7, CKit.Coins);

            HostPlugin.Settings.lotteryPrizes = new List<PrizeEntry> { new PrizeEntry { kind = "debt", value = 100 } };
            CKit.Click(g, "抽一次");
            Assert.True(g.Shows("最近一次：抽中惩罚 -100 金币"));
            Assert.Equal(-50, CKit.Coins);   // clamped at maxDebt
            CKit.Click(g, "抽一次");
            Assert.True(g.Shows("最近一次：负债已达上限，无法抽奖"));
            Assert.Equal(-50, CKit.Coins);
        }

        [Fact] // job 23 (local file, zip entry, quota refill; the BV source is in ClipTests)
        public void QuestPlaysLocalAndZippedClipsPaysAndQuotaRefills()
        {
            string dir = CKit.Dir(c =>
            {
                // The quota is on and refilled through pool pq; pl plays a loose file and pz plays
                // a file inside pack.zip.
                c.quotaEnabled = true;
                c.quotaRefillPool = "pq";
                c.pools = new List<ClipPool>
                {
                    new ClipPool { id = "pl", clips = { new ClipEntry { id = "f1", file = "a.mp4", seconds = 2 } } },
                    new ClipPool { id = "pz", archive = "pack.zip", clips = { new ClipEntry { id = "z1", file = "b.mp4", seconds = 2 } } },
                    new ClipPool { id = "pq", clips = { new ClipEntry { id = "q1", file = "a.mp4", seconds = 2 } } },
                };
                c.quests = new List<QuestEntry>
                {
                    new QuestEntry { id = "qf", name = "本地", pool = "pl", seconds = 2, coins = 4 },
                    new QuestEntry { id = "qz", name = "压缩", pool = "pz", seconds = 2, coins = 6 },
                };
            });
            CKit.Put(dir, "clips/a.mp4", CKit.Mp4(2));
            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps ms usable after the archive is disposed. Disposing the archive
                // first writes the zip's central directory, so ToArray returns a complete archive.
                using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
                using (var s = z.CreateEntry("b.mp4").Open()) s.Write(CKit.Mp4(2));
                CKit.Put(dir, "clips/pack.zip", ms.ToArray());
            }
            using var g = CKit.Host(dir);
            CKit.Click(g, "任务");
            // Views start at 5 of 20 and each quest uses one, so two quests leave 3; their rewards
            // of 4 and 6 give 10.
            Assert.True(g.Shows("剩余观看次数：5 / 20"));

            CKit.Click(g, "开始 1");
            Assert.IsType<VideoClipProvider>(ClipFlow.Active);
            CKit.Claim(g);
            Assert.Equal(4, CKit.Coins);
            Assert.True(ClientWallet.HasSeenPoolClip("pl", "f1"));

            CKit.Click(g, "开始 2");
            // The zipped clip is extracted under cache/, named by its clip id, before it plays.
            Assert.True(File.Exists(Path.Combine(dir, "PeakCoinMod", "cache", "z1.mp4")));
            CKit.Claim(g);
            Assert.Equal(10, CKit.Coins);
            Assert.True(g.Shows("剩余观看次数：3 / 20"));

            // Watching the refill clip adds one view (3 → 4) and pays no coins.
            CKit.Click(g, "看短片补充次数");
            Assert.True(ClipFlow.Busy);
            CKit.Claim(g);
            Assert.True(g.Shows("剩余观看次数：4 / 20"));
            Assert.Equal(10, CKit.Coins);
        }

        [Fact] // job 24
        public void ItemShopPutsInHandSpawnsAtFeetOrRefunds()
        {
            string dir = CKit.Dir(c => c.shopItems = new List<ShopItem>
            {
                new ShopItem { id = "b", name = "绷带", item = "Bandage", price = 4 },
                new ShopItem { id = "f", name = "木箱", item = "Crate", price = 3 },
                new ShopItem { id = "m", name = "石头", item = "Stone", price = 2 },
            });
            using var g = CKit.Host(dir, 20);
            // A prefab the room can instantiate but the hand cannot hold.
            var crate = new GameObject("Crate");
            crate.AddComponent<PhotonView>();
            crate.AddComponent<Item>();
            // Registered under 0_Items, the crate can be spawned; Stone is never registered, so
            // the third purchase has nothing to spawn.
            Resources.Register("0_Items", crate);
            Character c = Character.localCharacter;

            CKit.Click(g, "道具");
            CKit.Click(g, "购买 1");
            Assert.Equal("Bandage", c.refs.items.currentItem.name);
            // The bandage costs 4 (20 → 16). The crate costs 3, leaving 13, and appears 0.8 above
            // the character's centre; the search skips the registered template itself.
            Assert.Equal(16, CKit.Coins);
            CKit.Click(g, "购买 2");
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<Item>(), i => i.name == "Crate" && i.gameObject != crate
                && Vector3.Distance(i.transform.position, c.Center + Vector3.up * 0.8f) < 0.01f);
            Assert.Equal(13, CKit.Coins);
            CKit.Click(g, "购买 3");
            // The failed spawn refunds the 2, so the balance stays at 13 and the hand keeps the
            // bandage.
            Assert.True(g.Shows("生成失败，已退款"));
            Assert.Equal(13, CKit.Coins);
            Assert.Equal("Bandage", c.refs.items.currentItem.name);
        }

        [Fact] // job 24, a client's purchase: the item reaches the buyer's own hand
        public void ClientsPurchaseLandsInItsOwnHand()
        {
            // host.Send presses buttons on the serving host's side, so the 10 coins and the
            // purchase answer reach this game over the network.
            using var host = ChildPlayer.ServeRoom();
            using var g = host.JoinAsClient();
            g.Do("run");
            host.Send("click 玩家");
            host.Send("click +10 2");
            g.Until(() => CKit.Coins == 10, "coins from the host");
            g.Do("key F1");
            CKit.Click(g, "道具");
            CKit.Click(g, "购买 2");   // 绷带 (Bandage)
            // The answer reports 10 − 4 = 6. The item can land a few frames later, which is why
            // the hand gets its own wait.
            g.Until(() => g.Shows("已购买 绷带（-4）（余额 6）"), "the host's answer");
            g.Until(() => Character.localCharacter.refs.items.currentItem != null, "the item in this player's hand", 3);
            Assert.Equal("Bandage", Character.localCharacter.refs.items.currentItem.name);
        }

        [Fact] // job 25
        public void SpecialTeleportsFliesGivesStaminaAndSpawns()
        {
            // From 30, the teleport costs 5 (→ 25) and moves this character to the peer's centre,
            // and the peer must receive WarpPlayerRPC within the 3000 wait.
            using var g = CKit.RelayHost(out var peers, coins: 30);
            Character c = Character.localCharacter, other = Character.Find(peers[0].ActorNumber);
            CKit.Click(g, "特殊能力");
            Assert.True(g.Shows("Peer2 #2"));
            CKit.Click(g, "传送", 3);
            Assert.True(Vector3.Distance(other.Center, c.transform.position) < 0.01f);
            Assert.True(peers[0].TryTakeRpc("WarpPlayerRPC", out _, out _, 3000));
            Assert.Equal(25, CKit.Coins);

            var body = c.GetComponent<Rigidbody>();
            CKit.Click(g, "飞行 5 秒");
            Assert.False(body.useGravity);
            Assert.True(c.data.isInvincible);
            CKit.Click(g, "飞行 5 秒"); // again while flying: what it lands back to stays
            // Six seconds outlast the 5 s flight. Gravity and vulnerability both come back even
            // though a second flight was bought in mid-air.
            CKit.Skip(g, 6);
            Assert.True(body.useGravity);
            Assert.False(c.data.isInvincible);

            // The two flights and the stamina buff together take 15 (25 → 10). With the buff on,
            // stamina dropped to 0 is back at its maximum two frames later.
            CKit.Click(g, "无限体力 10 秒");
            c.data.currentStamina = 0f;
            g.Frames(2);
            Assert.Equal(c.GetMaxStamina(), c.data.currentStamina);
            Assert.Equal(10, CKit.Coins);

            g.Do("type 1 Apple");
            // The Apple costs 5 (10 → 5); "Nothing" fails, and the balance stays at 5.
            CKit.Click(g, "生成");
            Assert.Equal("Apple", c.refs.items.currentItem.name);
            g.Do("type 1 Nothing");
            CKit.Click(g, "生成");
            Assert.True(g.Shows("生成失败"));
            Assert.Equal(5, CKit.Coins);
        }

        [Fact] // job 27
        public void BannersFromFolderAndTextsHideByPaying()
        {
            // The host supplies three texts and this player two image files. Slots 1 and 2
            // therefore show images, and only slot 3 shows its text 丙.
            string hostDir = CKit.Dir(c => c.bannerTexts = new List<string> { "甲", "乙", "丙" });
            using var host = ChildPlayer.ServeRoom(hostDir);
            string dir = CKit.Dir();
            CKit.Put(dir, "banners/1.png", CKit.Png(300, 100));
            CKit.Put(dir, "banners/2.gif", CKit.Gif);
            using var g = host.JoinAsClient(dir);
            g.Frames(2);
            Assert.False(g.Shows("隐藏 5 币"));   // airport: no banners
            g.Do("run", 2);
            Assert.Contains("[客户端] 已加载 2 张横幅", g.Log.ToString());
            Assert.Equal(3, g.Screen.Count(s => s == "[隐藏 5 币]"));
            Assert.Contains("丙", g.Screen);
            Assert.DoesNotContain("甲", g.Screen);   // slots 1 and 2 show the images

            // With 0 coins the hide for slot 3 is refused and 丙 stays on screen.
            CKit.Click(g, "隐藏 5 币 3");
            Assert.Contains("丙", g.Screen);   // no coins: refused, still shown
            Assert.True(g.Shows("金币不足：「隐藏横幅」需要 5 枚"));
            host.Send("click 玩家");
            host.Send("click +10 2");
            g.Until(() => CKit.Coins == 10, "coins from the host");
            // The hides of slots 3 and 2 both go through locally in the same frame, 5 coins each,
            // using all 10; one hide button remains.
            EngineLoop.QueueClick("隐藏 5 币", 3);   // two hides in one frame
            CKit.Click(g, "隐藏 5 币 2");
            Assert.DoesNotContain("丙", g.Screen);
            Assert.Equal(1, g.Screen.Count(s => s == "[隐藏 5 币]"));
            // Once the spending batch reaches the host its balance agrees: nothing is left for the last one.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Real time is let pass so that the spending batch reaches the host over the network.
            // The balance then settles at 0, and the last hide is refused.
            while (sw.Elapsed.TotalSeconds < 3) { g.Frames(); System.Threading.Thread.Sleep(5); }
            Assert.Equal(0, CKit.Coins);
            CKit.Click(g, "隐藏 5 币");
            Assert.Equal(1, g.Screen.Count(s => s == "[隐藏 5 币]"));
        }

        [Fact] // job 28
        public void DeathCurtainPaidIntoDebtThenSpectatingCharges()
        {
            // The two peers give spectate targets 2 and 3.
            using var g = CKit.RelayHost(out var peers, 2);
            g.Do("die", 2);
            Assert.True(g.Shows("你死了"));
            g.Do("spectate 2");
            // 61 s behind the curtain charge nothing; paying 5 at 0 coins takes the balance to −5.
            CKit.Skip(g, 61);
            Assert.Equal(0, CKit.Coins);   // nothing charged behind the curtain
            CKit.Click(g, "支付 5 币，移除黑幕");
            Assert.False(g.Shows("你死了"));
            Assert.Equal(-5, CKit.Coins);
            // Charging counts from the payment. 59 s leave −5, two more pass 60 s and take 1 (−6).
            // Switching to target 3 takes 1 at once (−7).
            CKit.Skip(g, 59);
            Assert.Equal(-5, CKit.Coins);
            Assert.True(g.Shows("正在观战：Peer2  #2"));
            CKit.Skip(g, 2);
            Assert.Equal(-6, CKit.Coins);
            g.Do("spectate 3", 2);
            Assert.Equal(-7, CKit.Coins);
            g.Do("revive", 2);
            g.Do("die", 2);
            Assert.True(g.Shows("你死了"));   // a new death needs a new payment
        }

        [Fact] // job 29
        public void DistanceChargedPerConfiguredMetres()
        {
            // One coin is charged per 20 m, starting from 10. Walking 50 m charges 2 and carries
            // 10 m over (→ 8). 10 m more make 20 and charge 1 (→ 7). At the airport 50 m charge
            // nothing.
            using var g = CKit.Host(CKit.Dir(c => c.distanceMeters = 20), 10);
            CKit.Click(g, "关闭 [F1]");   // an open panel holds the character still
            g.Do("walk 50", 40);
            Assert.Equal(8, CKit.Coins);
            g.Do("walk 10", 40);
            Assert.Equal(7, CKit.Coins);   // the 10 m left over counted towards this one
            g.Do("airport", 2);
            g.Do("walk 50", 40);
            Assert.Equal(7, CKit.Coins);
        }

        [Fact] // job 30
        public void DebtLockOverlayOffersClipShopAndRepay()
        {
            // The loan leaves 24 owed. At −50 the lock overlay opens, and repaying is refused
            // because the balance is negative.
            using var g = CKit.Host();
            CKit.Click(g, "我的");
            CKit.Click(g, "申请贷款");
            CKit.Click(g, "关闭 [F1]");
            CKit.SetCoins(-50);
            g.Frames(2);
            Assert.True(g.Shows("当前负债 50 / 50。"));
            Assert.True(g.Shows("状态：负债已达上限，必须付费后才能继续"));
            Assert.True(ClientHud.AnyOpen);
            CKit.Click(g, "还款（欠款 24）");
            Assert.True(g.Shows("余额不足（还款不能用负债）"));
            CKit.Click(g, "打开商店");
            Assert.True(g.Shows("负债：50 / 50"));
            CKit.Click(g, "关闭 [F1]");
            // The clip hides the overlay while it plays. 16 s pass its 15 s, and the claim pays 3
            // (−50 → −47); that is within the limit, so the overlay stays closed.
            CKit.Click(g, "看短片赚金币");
            Assert.False(g.Shows("当前负债 50 / 50。"));
            Assert.True(g.Shows("短片剩余 15 秒"));
            CKit.Skip(g, 16);
            CKit.Claim(g);
            Assert.Equal(-47, CKit.Coins);
            Assert.False(g.Shows("当前负债"));
        }

        [Fact] // job 31
        public void RechargePromptOpensShopAndToastsStackAndExpire()
        {
            using var g = Game.Offline();
            g.Frames(2);
            ModRuntime.HostSetEnabled(true);
            g.Do("run", 2);
            Assert.False(g.Shows("PEAK 积分中心"));
            // Cooking at 0 coins opens the panel with a shortfall toast for the 1 coin needed;
            // unlocking sprint adds a second toast.
            g.Do("cook", 2);
            Assert.True(g.Shows("PEAK 积分中心"));
            Assert.Contains("金币不足：「营火交互」需要 1 枚，还差 1 枚。", g.Screen);
            CKit.Click(g, "1 币解锁");
            Assert.Contains("金币不足：「解锁疾跑」需要 1 枚，还差 1 枚。", g.Screen);
            // Five more actions, each after closing the panel, make seven shortfalls in all; six
            // toasts stay and the campfire one is gone. After 7 s none remain.
            foreach (string a in new[] { "statue", "chest", "emote", "reach", "ping" }) { g.Do("click 关闭 [F1]"); g.Do(a); }
            Assert.Equal(6, g.Screen.Count(s => s.StartsWith("金币不足：")));
            Assert.DoesNotContain(g.Screen, s => s.Contains("营火交互"));   // the oldest went first
            CKit.Skip(g, 7);
            Assert.DoesNotContain(g.Screen, s => s.StartsWith("金币不足："));
        }
    }
}
