// The wallet rules the charging jobs rest on (issue 5): cosmetics in the airport and the wallet
// read back after a restart, forced payments into debt down to maxDebt, and who is billed.
using Xunit;
using static PeakCoinMod.Tests.ChargeTests;

namespace PeakCoinMod.Tests
{
    public class WalletTests
    {
        [Fact]
        public void CosmeticsChargedInTheAirportAndTheWalletSurvivesARestart()
        {
            string dir = Prepare(c => { c.cosmeticChangeCost = 1; c.cosmeticUnlockCost = 4; c.unlockSprint = 3; }, 15);
            using (var g = HostGame(dir, run: false))
            {
                // First pick of an outfit pays swap + unlock, later picks the swap only; too dear is refused.
                g.Frames(10); // changes within 0.3 s of the last charged one pass free
                foreach (var (cmd, coins) in new[] { ("cosmetic Hat Cap", 10), ("cosmetic Hat Cap", 9), ("cosmetic Hat Crown", 4), ("cosmetic Fit Suit", 4) })
                {
                    g.Do(cmd, 10);
                    Assert.True(coins == Coins(g), cmd + " → " + Coins(g));
                }
                Assert.True(g.Shows("金币不足：「换装 Fit:Suit」"), string.Join("\n", g.Screen));
                g.Do("click 关闭 [F1]");
                // Out of the airport outfits are free; buy sprint so the flags have something to keep.
                g.Do("run", 2);
                g.Do("cosmetic Fit Suit", 10);
                g.Do("rope", 2);
                g.Do("click 3 币解锁", 2);
                Assert.Equal(1, Coins(g));
                g.Do("quit");
            }
            using (var g = HostGame(dir, run: false))
            {
                g.Frames(10);
                Assert.Equal(1, Coins(g));
                Assert.True(g.Shows("疾跑✓ 攀爬✗"));
                g.Do("cosmetic Hat Cap", 2);
                Assert.Equal(0, Coins(g));
            }
        }

        [Fact]
        public void ForcedPaymentGoesIntoDebtButNotPastMaxDebt()
        {
            using var g = HostGame(c => { c.deathCurtainCost = 5; c.maxDebt = 5; }, 2);
            g.Do("die", 2);
            g.Do("click 支付 5 币，移除黑幕", 2);
            Assert.False(g.Shows("你死了"));
            Assert.Equal(-3, Coins(g));
            g.Do("revive", 2);
            g.Do("die", 2);
            g.Do("click 支付 5 币，移除黑幕", 2);
            Assert.True(g.Shows("金币不足，且已达最大负债 5。"));
            Assert.True(g.Shows("你死了"));
            Assert.Equal(-3, Coins(g));
        }

        [Fact]
        public void HostIsNeitherChargedNorLockedWithoutChargeHost()
        {
            using var g = HostGame(c => { c.chargeHost = false; c.jumpCost = 2; }, 10);
            g.Do("jump");
            g.Do("sprint 0.3", 3);
            Assert.Contains("冲刺中 跳跃 1 次", Where(g));
            Assert.Equal(10, Coins(g));
            Assert.True(g.Shows("状态：房主（自身计费已关闭）"));
            Assert.True(g.Shows("限制已关闭"));
        }
    }
}
