// The clip window and its sources (shared/JOBS.md 17's clip, 23's BV source, 26; issues 7 and 8).
// Job 32 (another mod's source from the shop) is GateTests.SelectThenShowUsesTheSelectedSource.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PeakCoinMod.Host;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace PeakCoinMod.Tests
{
    /// <summary>
    /// Drives the clip window end to end through the booted player program, one test per scenario.
    /// The scenarios are: a shop clip paid by a separate host process and exported as a rating CSV;
    /// local video and GIF playback with volume, replay and early close; a looping GIF whose image
    /// data spans several sub-blocks; the 外放 audio relay in both directions over event 171; a
    /// network clip fetched from a local video site after a dead entry is dropped; and a quest that
    /// outlasts its clip. Each test builds a config dir through CKit, boots a host or a client,
    /// clicks through the screen and then checks ClipFlow's static state, balances, files and the
    /// log.
    /// </summary>
    public class ClipTests
    {
        [Fact] // jobs 17 (watch a clip), 26 (countdown, rating, CSV export on the host); issue 7
        public void ShopClipCountdownClaimPaysOnHostAndRatingIsExported()
        {
            // The child host serves the room from this dir, so clipCooldown here is its setting,
            // and the ratings CSV later appears under hostDir rather than under this process's
            // dir.
            string hostDir = CKit.Dir(c => c.clipCooldown = 0);
            using var host = ChildPlayer.ServeRoom(hostDir);
            // This process joins as client "Cli", which the host's players tab lists as "Cli #2".
            // JoinAsClient returns only after the host has switched the mod on, so the clip button
            // is live.
            using var g = host.JoinAsClient();
            g.Do("run");
            g.Do("key F1");
            CKit.Click(g, "观看短片");
            Assert.True(g.Shows("短片剩余 15 秒"));
            // Until runs frames at 30 a second in real time, so the 15-second countdown needs
            // about 15 seconds of wall time; the 20-second timeout leaves 5 seconds of slack.
            g.Until(() => g.Shows("短片播放完毕，可以关闭窗口领取金币了。"), "the countdown", 20);
            CKit.Claim(g);
            // The payment comes from the host process over the relay, so it has to be waited for
            // rather than asserted straight after the claim.
            g.Until(() => g.Shows("短片奖励到账："), "the host's payment");
            // The client starts at 0 coins, so a +3 reward gives a balance of 3.
            Assert.True(g.Shows("短片奖励到账：+3（余额 3）"));

            host.Send("click 玩家");
            host.Send("screen");
            // WaitFor returns the index of the host's printed row for this client; the line after
            // it holds that player's balance.
            int row = host.WaitFor("Cli #2");
            Assert.Equal("3 币", host.Lines[row + 1]);
            host.Send("click 评价");
            host.Send("click 导出 CSV");
            string csv = null;
            // The lambda assigns csv as a side effect, so once the file shows up its path is kept
            // for the next wait.
            g.Until(() => (csv = Directory.GetFiles(Path.Combine(hostDir, "PeakCoinMod"), "ratings_*.csv").FirstOrDefault()) != null, "ratings CSV", 20);
            // The content is polled too, so a file that exists before its row is written does not
            // fail the test.
            g.Until(() => File.ReadAllText(csv).Contains("\"Cli\",2,\"shop\",\"\",还行"), "rating row");
        }

        [Fact] // job 26: local video (volume, replay, early close) and GIF
        public void ClipWindowPlaysVideoAndGifWithVolumeReplayAndEarlyClose()
        {
            string dir = CKit.Dir();
            // 600 seconds at 1280×720, which gives the 16:9 aspect and the 600-second remaining
            // time asserted below.
            CKit.Put(dir, "clips/a.mp4", CKit.Mp4(600, 1280, 720));
            CKit.Put(dir, "clips/g.gif", CKit.Gif);
            using var g = CKit.Host(dir);
            Assert.True(ClipFlow.Select("video"));
            CKit.Click(g, "观看短片", 3);
            var video = (VideoClipProvider)ClipFlow.Active;
            Assert.NotNull(video.Texture);
            Assert.Equal(16f / 9f, video.Aspect, 3);
            Assert.True(g.Shows("短片播放中，剩余 600 秒"));
            CKit.Click(g, "外放：关");   // alone: refused, stays off
            Assert.True(g.Shows("外放：关"));
            Assert.False(ClipAudioRelay.Forwarding);

            // The volume as a whole percent, e.g. 0.8 gives 80. One click on "-" should show 70%,
            // and "+" brings it back to 80%.
            int vol = Mathf.RoundToInt(ClipFlow.Volume * 100f);
            CKit.Click(g, "-");
            Assert.Contains("音量 " + (vol - 10) + "%", g.Screen);
            // The AudioSource on the PeakCoinClipVideo object must follow ClipFlow.Volume after
            // the change.
            Assert.Equal(ClipFlow.Volume, GameObject.Find("PeakCoinClipVideo").GetComponent<AudioSource>().volume, 3);
            CKit.Click(g, "+");
            Assert.Contains("音量 " + vol + "%", g.Screen);

            // Skipping 10 seconds takes the remaining time from 600 to 590; replay then resets it
            // to 600.
            CKit.Skip(g, 10);
            Assert.True(g.Shows("剩余 590 秒"));
            CKit.Click(g, "重播", 3);
            Assert.True(g.Shows("剩余 600 秒"));
            CKit.Click(g, "提前关闭（不领奖）");
            // Early close destroys the video object and promises no reward.
            Assert.Null(GameObject.Find("PeakCoinClipVideo"));
            Assert.True(g.Shows("提前关闭，本次不会发奖。"));
            // The count is taken first, so the dislike must add exactly one rating, with score 0,
            // and no coins.
            int ratings = HostAuthority.Ratings.Count;
            CKit.Click(g, "不喜欢");
            Assert.False(ClipFlow.Busy);
            Assert.True(g.Shows("已放弃短片奖励。"));
            Assert.Equal(ratings + 1, HostAuthority.Ratings.Count);
            Assert.Equal(0, HostAuthority.Ratings.Last().score);
            Assert.Equal(0, CKit.Coins);

            Assert.True(ClipFlow.Select("gif"));
            CKit.Click(g, "观看短片");
            Assert.True(g.Shows("短片冷却中"));   // cooldown after giving up
            // Three skipped seconds are enough for this config's cooldown after giving up to pass.
            CKit.Skip(g, 3);
            CKit.Click(g, "观看短片");
            var gif = Assert.IsType<GifClipProvider>(ClipFlow.Active);
            Assert.Equal(1, gif.Texture.width);
            // 15 seconds, matching the 15-second clip countdown of the first test, before claiming
            // with the second like button.
            CKit.Skip(g, 15);
            CKit.Claim(g, "喜欢 2");
            Assert.Equal(3, CKit.Coins);
        }

        [Fact] // issue 12: a looping GIF whose LZW data spans several sub-blocks, as a banner and as a GIF clip
        public void LoopingGifOverSeveralSubBlocksLoadsWithItsColours()
        {
            var pal = new[] { new Color32(255, 0, 0, 255), new Color32(0, 255, 0, 255), new Color32(0, 0, 255, 255), new Color32(255, 255, 255, 255) };
            // Colour index of each pixel from 8×8 tiles shifted by 3 per tile row, cycling through
            // 4 colours: (0,0)→0, (8,0)→1, (0,8)→3, (8,8)→(1+3)%4=0.
            Func<int, int, int> index = (x, y) => (x / 8 + y / 8 * 3) % 4;
            string dir = CKit.Dir();
            CKit.Put(dir, "banners/a.png", CKit.Png(300, 100));
            CKit.Put(dir, "banners/b.gif", LoopingGif(pal, index));
            CKit.Put(dir, "clips/g.gif", LoopingGif(pal, index));
            using var g = CKit.Host(dir);
            // Both the PNG and the multi-sub-block GIF must load as banners.
            Assert.Contains("[客户端] 已加载 2 张横幅", g.Log.ToString());
            // Texture rows run bottom-up.
            var want = Enumerable.Range(0, 32 * 32).Select(i => pal[index(i % 32, 31 - i / 32)]).ToArray();
            // Banner index 1 is expected to be the GIF, and its pixels must match the palette
            // exactly.
            Assert.Equal(want, BannerArt.Get(1).GetPixels32());

            Assert.True(ClipFlow.Select("gif"));
            CKit.Click(g, "观看短片");
            var gif = Assert.IsType<GifClipProvider>(ClipFlow.Active);
            // The same decoded pixels must come out of the GIF clip provider.
            Assert.Equal(want, ((Texture2D)gif.Texture).GetPixels32());
        }

        /// <summary>
        /// A 32×32 GIF89a with a four-colour table, the NETSCAPE2.0 looping block and one frame whose
        /// LZW codes (a clear code before every two pixels, so codes stay 3 bits) fill three sub-blocks.
        /// </summary>
        static byte[] LoopingGif(Color32[] pal, Func<int, int, int> index)
        {
            // The logical screen is 32×32 (little-endian 32,0). Packed byte 0x81 sets the
            // global-table flag with size field 1, so the table has 2^(1+1)=4 entries; background
            // and aspect are 0.
            var o = new List<byte>(Encoding.ASCII.GetBytes("GIF89a")) { 32, 0, 32, 0, 0x81, 0, 0 };
            // Four RGB triples, 12 bytes, filling the four-entry global table.
            foreach (var c in pal) o.AddRange(new[] { c.r, c.g, c.b });
            // Application extension (0x21 0xFF, block size 11). Its sub-block {3, 1, 0, 0} carries
            // loop count 0, which means loop forever, and the final 0 ends the extension.
            o.AddRange(new byte[] { 0x21, 0xFF, 11 }.Concat(Encoding.ASCII.GetBytes("NETSCAPE2.0")).Concat(new byte[] { 3, 1, 0, 0, 0 }));
            // Graphic control extension with a delay of 10 hundredths of a second, then an image
            // descriptor at 0,0 sized 32×32 with no local table, then LZW minimum code size 2, so
            // clear is code 4 and end is code 5.
            o.AddRange(new byte[] { 0x21, 0xF9, 4, 0, 10, 0, 0, 0, 0x2C, 0, 0, 0, 0, 32, 0, 32, 0, 0, 2 });
            var codes = new List<int>();
            // Pixels go in raster order: x is p%32 and y is p/32. The 1024 pixels give 512 clears
            // plus 1024 literals; with the end code added, that is 1537 codes.
            for (int p = 0; p < 32 * 32; p++) { if (p % 2 == 0) codes.Add(4); codes.Add(index(p % 32, p / 32)); }
            codes.Add(5);
            // 1537 codes × 3 bits = 4611 bits, rounded up to (4611+7)/8 = 577 bytes.
            var lzw = new byte[(codes.Count * 3 + 7) / 8];
            // Packs bits least significant first: stream bit i is bit i%3 of code i/3, stored at
            // bit i&7 of byte i>>3.
            for (int i = 0; i < codes.Count * 3; i++) lzw[i >> 3] |= (byte)(((codes[i / 3] >> (i % 3)) & 1) << (i & 7));
            // Each sub-block is prefixed with its length, so 577 bytes split into 255, 255 and 67,
            // which makes three sub-blocks.
            for (int s = 0; s < lzw.Length; s += 255) { o.Add((byte)Math.Min(255, lzw.Length - s)); o.AddRange(lzw.Skip(s).Take(255)); }
            // A zero-length block ends the image data, and 0x3B ends the file.
            o.AddRange(new byte[] { 0, 0x3B });
            return o.ToArray();
        }

        [Fact] // issue 7: the 外放 switch relays the clip's sound (event 171) both ways
        public void ExternalAudioRelaysTapSamplesAndPlaysReceivedPackets()
        {
            string dir = CKit.Dir();
            CKit.Put(dir, "clips/a.mp4", CKit.Mp4(600));
            using var g = CKit.RelayHost(out var peers, dir: dir);
            var peer = peers[0];
            // Enable refuses while no video clip is playing.
            Assert.False(ClipAudioRelay.Enable());   // no video clip playing
            ClipFlow.Select("video");
            CKit.Click(g, "观看短片", 3);
            CKit.Click(g, "外放：关");
            Assert.True(g.Shows("外放：开"));
            Assert.True(ClipAudioRelay.Forwarding);

            var tap = UnityEngine.Object.FindObjectOfType<ClipAudioTap>();
            float[] block = new float[512];
            // 256 stereo frames, left 0.5 and right 0.25, interleaved into 512 floats.
            for (int i = 0; i < block.Length; i++) block[i] = i % 2 == 0 ? 0.5f : 0.25f;
            float[] heard = (float[])block.Clone();
            // The tap must hand the audio on unchanged while it copies it for the relay.
            tap.OnAudioFilterRead(block, 2);
            Assert.Equal(heard, block);
            g.Frames(2);
            Assert.True(peer.TryTake(171, out object sent, 3000));
            byte[] p = (byte[])sent;
            Assert.Equal("PA", Encoding.ASCII.GetString(p, 0, 2));
            // Packet layout: "PA", one more byte, the sample rate as a little-endian int32 at byte
            // 3, the sample count as a uint16 at byte 7, then int16 samples from byte 9.
            Assert.Equal(48000, BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(3)));
            // 512 interleaved floats over 2 channels give 256 samples.
            Assert.Equal(256, BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(7)));
            // The first sample is the channel mix (0.5+0.25)/2 = 0.375, scaled by 32767 to 12287.6
            // and rounded to 12288.
            Assert.Equal(Math.Round(0.375 * 32767), BinaryPrimitives.ReadInt16LittleEndian(p.AsSpan(9)));

            CKit.Click(g, "外放：开");
            Assert.False(ClipAudioRelay.Forwarding);
            tap.OnAudioFilterRead(block, 2);
            g.Frames(3);
            // After switching off, the tapped block must not produce a packet within 300 ms.
            Assert.False(peer.TryTake(171, out _, 300));

            // The other way: another player's packets come out of this player's playback.
            peer.RaiseEvent(171, new byte[] { (byte)'P', (byte)'A', 1, 0, 0 });   // malformed: dropped
            // A 9-byte header plus 100 int16 samples of 2 bytes each.
            byte[] pkt = new byte[9 + 200];
            pkt[0] = (byte)'P'; pkt[1] = (byte)'A'; pkt[2] = 1;
            BinaryPrimitives.WriteInt32LittleEndian(pkt.AsSpan(3), 48000);
            BinaryPrimitives.WriteUInt16LittleEndian(pkt.AsSpan(7), 100);
            for (int i = 0; i < 100; i++) BinaryPrimitives.WriteInt16LittleEndian(pkt.AsSpan(9 + 2 * i), 8192);
            peer.RaiseEvent(171, pkt);
            g.Until(() => ClipAudioRelay.Playback != null && ClipAudioRelay.Playback.Buffered > 0, "received audio");
            // Exactly 100, so the malformed 5-byte packet added nothing to the buffer.
            Assert.Equal(100, ClipAudioRelay.Playback.Buffered);
            float[] outBuf = new float[240];
            ClipAudioRelay.Playback.OnAudioFilterRead(outBuf, 2);
            // 240 floats are 120 stereo frames. Each of the 100 samples fills both channels,
            // giving 200 values of 8192/32767 ≈ 0.25.
            Assert.All(outBuf.Take(200), s => Assert.Equal(8192 / 32767f, s, 4));
            // The last 40 values, read past the buffered samples, come out as silence.
            Assert.All(outBuf.Skip(200), s => Assert.Equal(0f, s));
        }

        [Fact] // issue 8 and job 23's BV source
        public void BvClipIsFetchedIntoCacheAndPlayedUnknownBvIsRemovedSecondFetchRefused()
        {
            string media = Game.NewConfigDir();
            File.WriteAllBytes(Path.Combine(media, "ok.mp4"), CKit.Mp4(3));
            // The site's catalog lists only BV1ok, as 640×480 and 3 seconds, so BV1gone is unknown
            // to it.
            File.WriteAllText(Path.Combine(media, "videos.json"), "[{\"bvid\":\"BV1ok\",\"file\":\"ok.mp4\",\"width\":640,\"height\":480,\"duration\":3}]");
            // Port 0 lets the site pick a free port, which it prints on its first output line.
            using var site = Process.Start(new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "VideoSite.dll") + "\" --port 0 --media \"" + media + "\"")
            { RedirectStandardOutput = true, UseShellExecute = false });
            try
            {
                // If that line never matches, port becomes an empty string.
                string port = Regex.Match(site.StandardOutput.ReadLine() ?? "", @"listening on http://127\.0\.0\.1:(\d+)").Groups[1].Value;
                string dir = CKit.Dir(c =>
                {
                    // The weights, 1000000 to 1, make the unknown BV1gone the near-certain first
                    // pick, so the removal and retry path runs before BV1ok plays.
                    c.pools = new List<ClipPool> { new ClipPool { id = "pn", network = true, clips =
                    {
                        new ClipEntry { id = "gone", bvid = "BV1gone", weight = 1000000 },
                        new ClipEntry { id = "ok", bvid = "BV1ok", weight = 1 },
                    } } };
                    c.quests = new List<QuestEntry> { new QuestEntry { id = "qn", name = "网络", pool = "pn", seconds = 2, coins = 5 } };
                });
                // Points the video API at the local site, under the config's 网络 section.
                File.WriteAllText(Path.Combine(dir, "com.github.jallaria.modname.cfg"), "[网络]\nVideoApiBase = http://127.0.0.1:" + port + "\n");
                using var g = CKit.Host(dir);
                CKit.Click(g, "任务");
                CKit.Click(g, "开始", 1);
                Assert.True(BilibiliClipResolver.Busy);
                // While a fetch is in flight, a second TryBegin returns false; both callbacks
                // throw, so the test would fail if either ran.
                Assert.False(BilibiliClipResolver.TryBegin("BV1ok", 16, _ => throw new Exception("ran"), _ => throw new Exception("ran")));
                g.Frames();
                Assert.True(g.Shows("网络短片"));

                // Up to 20 seconds for the dead entry to be dropped, a new pick made and BV1ok
                // fetched and started.
                g.Until(() => ClipFlow.Busy && VideoClipProvider.OverrideBvid == "BV1ok", "the fetched clip plays", 20);
                Assert.Contains("[客户端] 该短片视频已失效，正在自动换一条…", g.Log.ToString());
                Assert.Contains("BV1gone", HostPlugin.Settings.removedBvids);
                // The dead bvid is recorded in removedBvids and also taken out of the pool.
                Assert.DoesNotContain(HostPlugin.Settings.pools[0].clips, c => c.bvid == "BV1gone");
                string cached = Path.Combine(dir, "PeakCoinMod", "cache", "BV1ok_16.mp4");
                // The cached file must hold exactly the bytes the site served.
                Assert.Equal(CKit.Mp4(3), File.ReadAllBytes(cached));
                Assert.Equal("BV1ok", VideoClipProvider.OverrideBvid);
                // The aspect comes from the catalog size: 640/480.
                Assert.Equal(640f / 480f, ((VideoClipProvider)ClipFlow.Active).Aspect, 3);
                CKit.Claim(g);
                Assert.Equal(5, CKit.Coins);
            }
            finally { site.Kill(true); }
        }

        [Fact] // jobs 23 and 26: a clip shorter than the quest keeps the window open for the quest's time
        public void QuestClipShorterThanTheQuestWaitsOutTheQuestTime()
        {
            string dir = CKit.Dir(c =>
            {
                // The clip runs 2 seconds while the quest asks for 15.
                c.pools = new List<ClipPool> { new ClipPool { id = "pl", clips = { new ClipEntry { id = "f1", file = "a.mp4", seconds = 2 } } } };
                c.quests = new List<QuestEntry> { new QuestEntry { id = "q", name = "长任务", pool = "pl", seconds = 15, coins = 4 } };
            });
            CKit.Put(dir, "clips/a.mp4", CKit.Mp4(2));
            using var g = CKit.Host(dir);
            CKit.Click(g, "任务");
            CKit.Click(g, "开始");
            try
            {
                CKit.Skip(g, 3);
                // After 3 of the quest's 15 seconds the clip is over, so the window waits out the
                // other 12.
                Assert.True(g.Shows("视频已播完，还需等待任务时长 12 秒（提前关闭没有奖励）"));
                // The claim button stays hidden until the quest time has passed.
                Assert.False(g.Shows("关闭窗口并领取"));
                CKit.Skip(g, 12);
                CKit.Claim(g);
                Assert.Equal(4, CKit.Coins);
            }
            finally { ClipFlow.Abort(); }   // no clip left over for later tests when this fails
        }
    }
}
