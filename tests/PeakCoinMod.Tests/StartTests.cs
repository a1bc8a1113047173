/*
 * Checks that loading the mod offline logs a patch summary whose success count equals the number
 * of assembly types carrying a class-level HarmonyPatch attribute, and whose failure count is
 * zero.
 */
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
            // Only attributes on the type itself are counted, not on its methods; GetTypes
            // includes nested types.
            foreach (var t in typeof(PeakCoinPlugin).Assembly.GetTypes())
                if (t.GetCustomAttributes(typeof(HarmonyLib.HarmonyPatch), false).Length > 0) classes++;
            var m = Regex.Match(g.Log.ToString(), @"补丁加载完成：成功 (\d+) 个，失败 (\d+) 个");
            Assert.True(m.Success, g.Log.ToString());
            Assert.Equal(classes, int.Parse(m.Groups[1].Value));
            Assert.Equal("0", m.Groups[2].Value);
        }
    }
}
