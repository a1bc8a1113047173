using System.IO;
using System.Linq;
using PeakCoinMod.Host;
using Photon.Realtime;
using Xunit;
using static PeakCoinMod.Tests.LifecycleTests;

namespace PeakCoinMod.Tests
{
    /// <summary>Jobs 6–8: settings request and hash check, the F2 panel's saving, RPC prices.</summary>
    public class SettingsTests
    {
        static HostConfig Saved(string dir) => HostConfig.FromJson(File.ReadAllText(Path.Combine(dir, "PeakCoinMod", "host_config.json")));

        /// <summary>The value label drawn two entries after a stepper row's label.</summary>
        static string Stepper(Game g, string label) => g.Screen[System.Linq.Enumerable.ToList(g.Screen).IndexOf(label) + 2];

        [Fact] // job 6
        public void SettingsRequestAnsweredAndAppliedOnlyWithMatchingHash()
        {
            // Host side: a request (130) is answered with the peer copy and its hash (131), codes left out.
            string dir = Game.NewConfigDir();
            Directory.CreateDirectory(Path.Combine(dir, "PeakCoinMod"));
            var secret = new HostConfig { nicknameCost = 7 };
            secret.codes.Add(new RedeemCode { code = "PEAK-SECRET", coins = 5, uses = 1 });
            File.WriteAllText(Path.Combine(dir, "PeakCoinMod", "host_config.json"), Newtonsoft.Json.JsonConvert.SerializeObject(secret));
            string json;
            using (var host = Game.OnRelay(0, "Host", "h", dir))
            using (var peer = RelayClient.Connect("127.0.0.1", host.RelayPort, "room", "P", "p"))
            {
                host.Frames(2); // the host listens from its first frame on
                peer.RaiseEvent(Protocol.CfgRequest, 3, ReceiverGroup.MasterClient);
                var reply = (object[])Take(host, peer, Protocol.CfgSync);
                json = (string)reply[0];
                Assert.Equal(Protocol.Hash(json), reply[1]);
                Assert.DoesNotContain("PEAK-SECRET", json);
                Assert.Equal(7, HostConfig.FromJson(json).nicknameCost);
            }

            // Client side: a wrong hash is refused with a toast; the right one is applied.
            using var relay = new RelayServer(0);
            relay.Start();
            using var master = RelayClient.Connect("127.0.0.1", relay.Port, "r", "M", "m");
            using var g = Game.OnRelay(relay.Port, "Cli", "c", room: "r");
            Assert.Equal(3, Take(g, master, Protocol.CfgRequest));
            master.RaiseEvent(Protocol.ModState, new object[] { true, true });
            g.Until(() => g.Shows("等待房主下发配置"), "mod on, no settings yet");

            master.RaiseEvent(Protocol.CfgBroadcast, new object[] { json, "0000000000000000" });
            g.Until(() => g.Shows("房主配置校验失败（哈希不符），已忽略。"), "refusal toast");
            Assert.True(g.Shows("等待房主下发配置"));

            master.RaiseEvent(Protocol.CfgSync, new object[] { json, Protocol.Hash(json) });
            g.Until(() => g.Shows("金币 0"), "settings applied");
            Take(g, master, Protocol.Report); // a status report follows the apply
            g.Do("key F1");
            Assert.True(g.Shows("修改小名（7 币）"));
        }

        [Fact] // job 7
        public void PanelEditsSaveAndBroadcastAtMostOnceASecondAndSurviveRestart()
        {
            string dir = Game.NewConfigDir();
            using (var g = Game.OnRelay(0, "Host", "h", dir))
            using (var peer = RelayClient.Connect("127.0.0.1", g.RelayPort, "room", "P", "p"))
            {
                g.Frames(30);
                while (peer.TryTake(Protocol.CfgBroadcast, out _, 100)) { }
                g.Do("key F2");
                g.Do("click +", 2); // 跳跃 1 → 2: saved and broadcast at once
                Assert.Equal("2", Stepper(g, "跳跃"));
                Assert.Equal(2, Saved(dir).jumpCost);
                var b = (object[])Take(g, peer, Protocol.CfgBroadcast);
                Assert.Equal(Protocol.Hash((string)b[0]), b[1]);
                Assert.Equal(2, HostConfig.FromJson((string)b[0]).jumpCost);

                g.Do("click +", 2); // 2 → 3 within the second: held back
                Assert.Equal("3", Stepper(g, "跳跃"));
                Assert.Equal(2, Saved(dir).jumpCost);
                Assert.False(peer.TryTake(Protocol.CfgBroadcast, out _, 300));
                g.Do("key F2"); // closing saves the held edit, and it must reach the room too
                Assert.Equal(3, Saved(dir).jumpCost);
                Take(g, peer, Protocol.CfgBroadcast, d => HostConfig.FromJson((string)d[0]).jumpCost == 3);

                g.Do("key F2");
                g.Do("click 玩法");
                g.Do("click 开"); // 启用登机拦截 → off: a toggle saves too
                g.Until(() => !Saved(dir).endGateEnabled, "toggle saved");
                g.Do("click 任务");
                g.Do("type 1 新名字"); // a text field waits for the periodic save
                g.Until(() => Saved(dir).quests[0].name == "新名字", "text field saved");
                g.Do("click 启用 2"); // the quest's own 启用 toggle (the first is the mod switch)
                g.Until(() => !Saved(dir).quests[0].enabled, "quest toggle saved");
                // an add after a delete gets an id of its own (quests, then shop items)
                g.Do("click 添加任务", 2);
                g.Do("click 删 2", 2);
                g.Do("click 添加任务", 2);
                g.Until(() => Saved(dir).quests.Count == 3, "quests saved");
                Assert.Equal(3, Saved(dir).quests.Select(q => q.id).Distinct().Count());
                g.Do("click 玩法");
                g.Do("click 添加商品", 2);
                g.Do("click 删 7", 2); // the prizes' five 删除 come first; the 7th is a listed shop item
                g.Do("click 添加商品", 2);
                g.Until(() => Saved(dir).shopItems.Count == 6, "shop items saved");
                Assert.Equal(6, Saved(dir).shopItems.Select(i => i.id).Distinct().Count());
            }
            using var again = Game.Offline(dir);
            again.Do("key F2");
            Assert.Equal("3", Stepper(again, "跳跃"));
            Assert.False(HostPlugin.Settings.endGateEnabled);
            Assert.Equal("新名字", HostPlugin.Settings.quests[0].name);
            Assert.False(HostPlugin.Settings.quests[0].enabled);
        }

        [Fact] // job 8
        public void RpcTabListsGameRpcsAndItsPriceChargesTheCall()
        {
            using var g = Game.Offline();
            g.Frames(2);
            Assert.True(ModRuntime.HostSetEnabled(true));
            g.Do("run", 3);
            g.Do("key F2");
            g.Do("click 玩家");
            g.Do("click +10");
            g.Do("click RPC");
            g.Do("type 1 rpca");
            Assert.True(g.Shows("RPCA_StartReaching"));
            Assert.True(g.Shows("RPCA_BoardPlane"));
            g.Do("key F2");
            g.Until(() => g.Shows("金币 10"), "coins");
            g.Do("rpc RPCA_StartReaching", 2); // reach price only: 1
            Assert.True(g.Shows("金币 9"));

            g.Do("key F2");
            g.Do("type 1 StartReaching");
            g.Do("click + 2"); // the row's "+", after the default-price stepper
            g.Do("click + 2", 2);
            Assert.Equal("2", Stepper(g, "RPCA_StartReaching"));
            g.Do("key F2"); // closing saves
            g.Do("rpc RPCA_StartReaching", 2); // reach 1 + RPC 2
            Assert.True(g.Shows("金币 6"));
        }
    }
}
