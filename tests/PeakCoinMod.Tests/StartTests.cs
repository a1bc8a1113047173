using System.Text.RegularExpressions;
using Xunit;

namespace PeakCoinMod.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadAppliesEveryPatchClass()
        {
            using var g = Game.Offline();
            int classes = 0;
            foreach (var t in typeof(PeakCoinPlugin).Assembly.GetTypes())
                if (t.GetCustomAttributes(typeof(HarmonyLib.HarmonyPatch), false).Length > 0) classes++;
            var m = Regex.Match(g.Log.ToString(), @"补丁加载完成：成功 (\d+) 个，失败 (\d+) 个");
            Assert.True(m.Success, g.Log.ToString());
            Assert.Equal(classes, int.Parse(m.Groups[1].Value));
            Assert.Equal("0", m.Groups[2].Value);
        }

        [Fact]
        public void ClientHandshakeWithChildHost()
        {
            using var host = new ChildPlayer("--serve 0 --room r --name Host --user h");
            int i = host.WaitFor("[中继] 监听");
            int port = int.Parse(Regex.Match(host.Lines[i], @"(\d+)$").Value);
            host.WaitFor("配置界面已就绪");
            using var g = Game.OnRelay(port, "Cli", "c", room: "r");
            g.Until(() => ModRuntime.HostHasMod, "host ack", 20);
            host.Send("key F2");
            host.Send("click 模组：已关闭");
            g.Until(() => ModRuntime.Active, "mod active on client", 20);
        }
    }
}
