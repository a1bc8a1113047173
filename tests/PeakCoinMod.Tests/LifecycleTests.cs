/*
 * Drives a whole game either offline or on a local RelayServer, with RelayClient connections
 * acting as the other players, and steps it through Game.Until, Frames and Do. Take pumps frames
 * until a chosen relay client has received a wanted event, so traffic the game sends can be
 * checked from the receiving side. Mode, handshake and enable state are read from ModRuntime and
 * HostPlugin.Settings through their types rather than through the Game instance. The store test
 * points the game at a fresh config folder and reads the JSON files under its PeakCoinMod folder.
 */
using System.IO;
using System.Linq;
using PeakCoinMod.Host;
using Photon.Pun;
using Photon.Realtime;
using Xunit;

namespace PeakCoinMod.Tests
{
    /// <summary>Jobs 2–5: the per-frame mode pick, saving on focus loss and quit, the handshake, the mod switch.</summary>
    public class LifecycleTests
    {
        /// <summary>Runs frames until the relay client holds an event with this code (optionally matching).</summary>
        internal static object Take(Game g, RelayClient rc, byte code, System.Func<object[], bool> match = null)
        {
            // Each poll drains the queue for that code without waiting. Events that fail the match
            // are consumed and lost, and got ends up holding the last one taken.
            object got = null;
            g.Until(() =>
            {
                while (rc.TryTake(code, out got, 0)) if (match == null || match(got as object[])) return true;
                return false;
            }, "event " + code);
            return got;
        }

        [Fact] // job 2
        public void EachFramePicksModeFromTheRoomsMaster()
        {
            using var relay = new RelayServer(0);
            relay.Start();
            // In Photon the first client in a room is its master, so connecting this client before
            // the game makes the game join room "r" as a client.
            var master = RelayClient.Connect("127.0.0.1", relay.Port, "r", "M", "m");
            using var g = Game.OnRelay(relay.Port, "Cli", "c", room: "r");
            // Client mode: ClientHud ticks ClientNet (settings request), ModRuntime says hello.
            Take(g, master, Protocol.CfgRequest);
            Take(g, master, Protocol.Hello);
            Assert.Contains("检测为客户端", g.Log.ToString());
            Assert.False(g.Shows("主机端已加载"));

            master.Dispose(); // this player becomes the master
            g.Until(() => g.Shows("主机端已加载"), "host mode after the master left");
            Assert.Contains("检测为房主", g.Log.ToString());
            // HostUI ticks HostAuthority, which answers a newcomer's hello.
            using var other = RelayClient.Connect("127.0.0.1", relay.Port, "r", "O", "o");
            // The hello carries the version "3.5.0" and goes only to the master, which is now the
            // game.
            other.RaiseEvent(Protocol.Hello, new object[] { "3.5.0" }, ReceiverGroup.MasterClient);
            Take(g, other, Protocol.HelloAck);
        }

        [Fact] // job 3
        public void FocusLossAndQuitWriteTheStores()
        {
            string dir = Game.NewConfigDir(), mod = Path.Combine(dir, "PeakCoinMod");
            string cfg = Path.Combine(mod, "host_config.json"), players = Path.Combine(mod, "players.json"), wallet = Path.Combine(mod, "wallet.json");
            using var g = Game.Offline(dir);
            g.Frames(3);
            HostPlugin.Settings.slogan = "失焦保存";
            // Changing the settings in memory does not touch host_config.json; the focus event is
            // what writes it.
            Assert.DoesNotContain("失焦保存", File.ReadAllText(cfg));
            g.Do("focus");
            Assert.Contains("失焦保存", File.ReadAllText(cfg));

            g.Do("key F2");
            g.Do("click 玩家");
            g.Do("click +10"); // the host's own wallet: 10 coins, not yet written
            g.Frames(2);
            HostPlugin.Settings.slogan = "退出保存";
            // Neither players.json nor wallet.json exists before quitting, so the quit itself
            // creates both, with no frames run after it.
            Assert.False(File.Exists(players));
            Assert.False(File.Exists(wallet));
            g.Do("quit", 0);
            Assert.Contains("退出保存", File.ReadAllText(cfg));
            Assert.Contains("host-user", File.ReadAllText(players));
            Assert.Equal(10, Newtonsoft.Json.JsonConvert.DeserializeObject<WalletState>(File.ReadAllText(wallet)).coins);
        }

        [Fact] // job 4
        public void ClientHandshakeAndSilentHostTimeout()
        {
            using var relay = new RelayServer(0);
            relay.Start();
            using var master = RelayClient.Connect("127.0.0.1", relay.Port, "r", "M", "m");
            using var g = Game.OnRelay(relay.Port, "Cli", "c", room: "r");
            var hello = (object[])Take(g, master, Protocol.Hello);
            Assert.Equal("3.5.0", hello[0]);

            // The ack elements are read as in the job 5 test, meaning the host has the mod but has
            // not enabled it. HostHasMod turns on, while Active waits for the ModState push.
            master.RaiseEvent(Protocol.HelloAck, new object[] { true, false, true });
            g.Until(() => ModRuntime.HostHasMod, "ack applied");
            Assert.False(ModRuntime.Active); // host has the mod but has not enabled it
            master.RaiseEvent(Protocol.ModState, new object[] { true, true });
            g.Until(() => g.Shows("等待房主下发配置"), "HUD after the state push");

            // The master raises no further event after the state push, so these two waits measure
            // silence on either side of the limit.
            g.Frames(13 * 30); // 13 s of silence: still on
            Assert.True(ModRuntime.Active);
            g.Frames(3 * 30);  // past 15 s: back to "host has no mod"
            Assert.False(ModRuntime.HostHasMod);
            Assert.False(ModRuntime.Active);
            Assert.False(g.Shows("等待房主下发配置"));
        }

        [Fact] // job 5
        public void EnableNeedsEveryPlayerAndAPlayerWithoutTheModSwitchesItOff()
        {
            using var g = Game.OnRelay(0, "Host", "h");
            using var peer = RelayClient.Connect("127.0.0.1", g.RelayPort, "room", "P", "p");
            g.Do("key F2");
            // P connects without saying hello, so the host counts only itself as having the mod
            // and refuses to enable.
            g.Until(() => g.Shows("已安装模组 1/2"), "peer without the mod listed");
            g.Do("click 模组：已关闭", 2);
            Assert.Contains("启用失败：还有玩家未安装/未响应", g.Log.ToString());
            Assert.True(g.Shows("模组：已关闭"));

            peer.RaiseEvent(Protocol.Hello, new object[] { "3.5.0" }, ReceiverGroup.MasterClient);
            var ack = (object[])Take(g, peer, Protocol.HelloAck);
            Assert.True(ack[0] is true && ack[1] is false); // has the mod, not enabled yet
            // The match skips any earlier ModState push, so this waits for the one sent after P's
            // hello.
            Take(g, peer, Protocol.ModState, d => d[0] is false && d[1] is true); // everyone has it now
            g.Until(() => g.Shows("已安装模组 2/2"), "peer has the mod");
            g.Do("click 模组：已关闭", 2);
            Assert.True(g.Shows("模组：已启用"));
            Assert.True(ModRuntime.Active);
            Take(g, peer, Protocol.ModState, d => d[0] is true && d[1] is true);

            // N never says hello. Its arrival alone switches the mod off, and P receives a
            // ModState with both values false.
            using var bare = RelayClient.Connect("127.0.0.1", g.RelayPort, "room", "N", "n");
            g.Until(() => g.Shows("模组：已关闭"), "switched off by a player without the mod");
            Assert.False(ModRuntime.Active);
            Assert.Contains("有 1 名玩家未安装/未响应，已自动关闭", g.Log.ToString());
            Take(g, peer, Protocol.ModState, d => d[0] is false && d[1] is false);
        }
    }
}
