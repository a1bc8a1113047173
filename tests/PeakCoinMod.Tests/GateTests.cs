/*
 * Covers issue 9 on the in-process player in two tests. In the first, a test clip source is
 * registered and selected in ClipFlow, and the shop's clip button must send its request there. In
 * the second, with the end gate on and only the top player boarding, boarding kills the player
 * with fewer coins. That test talks to the host through a raw relay client and uses
 * LifecycleTests' Take to read the hello ack.
 */
using System.IO;
using Photon.Realtime;
using Xunit;
using static PeakCoinMod.Tests.LifecycleTests;

namespace PeakCoinMod.Tests
{
    /// <summary>Issue 9: a selected clip source is used; boarding settles the gate.</summary>
    public class GateTests
    {
        /// <summary>
        /// A clip source that records the request it was given, reports itself available and
        /// accepts every Begin.
        /// </summary>
        sealed class Source : IClipProvider
        {
            public ClipRequest Got;
            public string Id => "test.source";
            public string DisplayName => "测试源";
            public bool IsAvailable => true;
            public bool Begin(ClipRequest request) { Got = request; return true; }
            public void Tick() { }
            public void Abort() { }
        }

        [Fact]
        public void SelectThenShowUsesTheSelectedSource()
        {
            using var g = Game.Offline();
            g.Frames(2);
            // Sources are only used while the mod is on.
            Assert.True(ModRuntime.HostSetEnabled(true));
            var src = new Source();
            ClipFlow.Register(src);
            Assert.True(ClipFlow.Select(src.Id));
            g.Frames(2);
            g.Do("key F2");
            // 计费面板 on the F2 panel, then F2 again, puts the player's own panel on screen.
            g.Do("click 计费面板");
            g.Do("key F2");
            g.Do("click 观看短片", 2);
            // The shop button's request must arrive with placement "shop", and the window must
            // show this source as active.
            Assert.Equal("shop", src.Got?.placement);
            Assert.Same(src, ClipFlow.Active);
            Assert.True(g.Shows("短片 · 推荐内容"));
        }

        [Fact]
        public void BoardingSettlesTheGateByCoins()
        {
            string dir = Game.NewConfigDir();
            Directory.CreateDirectory(Path.Combine(dir, "PeakCoinMod"));
            // With endTopN at 1 and endKillOthers set, only the richest player may board and the
            // other is killed.
            var cfg = new HostConfig { endGateEnabled = true, endTopN = 1, endKillOthers = true };
            File.WriteAllText(Path.Combine(dir, "PeakCoinMod", "host_config.json"), Newtonsoft.Json.JsonConvert.SerializeObject(cfg));
            using var g = Game.OnRelay(0, "Host", "h", dir);
            using var peer = RelayClient.Connect("127.0.0.1", g.RelayPort, "room", "P", "p");
            g.Frames(2);
            // The peer's hello goes to the master client only; the host's ack must come back
            // before the mod can be switched on.
            peer.RaiseEvent(Protocol.Hello, new object[] { "3.5.0" }, ReceiverGroup.MasterClient);
            Take(g, peer, Protocol.HelloAck);
            Assert.True(ModRuntime.HostSetEnabled(true));
            g.Do("run", 3);
            g.Do("key F2");
            g.Do("click 玩家");
            g.Do("click +10 2"); // the peer 10, the host 0
            g.Do("key F2");
            g.Do("board", 2);
            Assert.True(peer.TryTakeRpc("RPCA_Die", out int view, out _, 2000));
            Assert.Equal(1001, view); // the host's character
            // The host, with 0 coins, is left behind dead, and the peer, with 10, is alive.
            Assert.True(Character.localCharacter.data.dead);
            Assert.False(Character.Find(peer.ActorNumber).data.dead);
            Assert.Contains("[主机端] 登机结算：可登机 1 人，其余 1 人被留下。", g.Log.ToString());
        }
    }
}
