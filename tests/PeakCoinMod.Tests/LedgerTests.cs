// The host's coin ledger: spending batches, status reports, roster, periodic charges, the players
// tab's admin buttons and the stores that survive a restart (players.json, pools.json, settings).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PeakCoinMod.Host;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace PeakCoinMod.Tests
{
    /// <summary>
    /// Each test boots a host through HostPeer.Host, sometimes over a folder prepared by
    /// HostPeer.Dir, and joins a peer named "c" with a starting balance; the using declarations
    /// dispose the peer before the host.
    /// </summary>
    public class LedgerTests
    {
        /// <summary>
        /// Sends event 132 with a session id and two running totals, then returns element 0 of the
        /// newest payload the peer holds, which the tests compare with a balance.
        /// </summary>
        private static int Spend(HostPeer p, string session, int active, int passive)
        {
            p.Send(132, new object[] { session, active, passive });
            return (int)p.Last()[0];
        }

        /// <summary>Frames of half a second each (the host's timers read Time.unscaledTime).</summary>
        private static void Skip(int seconds)
        {
            // Each frame first dispatches pending network traffic and then advances 0.5 s, so
            // Skip(41) runs 82 frames.
            for (int i = 0; i < seconds * 2; i++) { PhotonNetwork.Dispatch(); EngineLoop.Step(0.5f); }
        }

        [Fact]
        public void SpendingBatchesDeductOnlyNewTotalsWithinTheDebtRules()
        {
            using var g = HostPeer.Host();
            using var p = new HostPeer(g, "c").Join(10);
            // Traced from a 10-coin join: a total of 3 leaves 7, and resending the same totals
            // changes nothing. Raising the first total to 20 would reach −10 but stops at 0. A
            // second total of 30 goes to −30, and 100 stops at −50.
            Assert.Equal(7, Spend(p, "s1", 3, 0));
            Assert.Equal(7, Spend(p, "s1", 3, 0));
            Assert.Equal(0, Spend(p, "s1", 20, 0));
            Assert.Equal(-30, Spend(p, "s1", 20, 30));
            Assert.Equal(-50, Spend(p, "s1", 20, 100));
        }

        [Fact]
        public void FirstReportSeedsTheLedgerRecordsSeenClipsAndResendsPools()
        {
            using var g = HostPeer.Host(HostPeer.Dir(pools: new[] { HostPeer.Pool("p1", "a", "b") }));
            using var p = new HostPeer(g, "c").Join(7, seen: "p1|a");
            // A fingerprint that does not match draws message 143 and a config resend on 131.
            // Reporting the fingerprint of the pools just received stops the resend, and the
            // reported 99 leaves the 7 from the join in place.
            p.Report(99, fp: "0|0|0");
            Assert.Contains("内容池数据与本机不一致", (string)p.Take(143));
            var cfg = HostConfig.FromJson((string)((object[])p.Take(131))[0]);
            p.Report(99, fp: PoolUtil.Fingerprint(cfg.pools));
            Assert.Equal(7, (int)p.Last()[0]);
            Assert.False(p.Got(131));
            // Clip a counts as seen, so the first ask hands out b; with b then recorded as well,
            // the second ask finds nothing left in p1.
            Assert.Equal("b", p.Ask(155, 156, "p1")[2]);
            Assert.Equal("这个池没有可用 BV，或已全部看过", p.Ask(155, 156, "p1")[7]);
        }

        [Fact]
        public void RosterGoesOutEveryFiveSeconds()
        {
            using var g = HostPeer.Host();
            using var p = new HostPeer(g, "c").Join(7);
            // The first roster is taken and dropped so that the timer starts from a send; the
            // 4.7–5.5 s window allows for half-second frames.
            p.Take(152);
            float t0 = Time.unscaledTime;
            var roster = (object[])p.Take(152);
            Assert.InRange(Time.unscaledTime - t0, 4.7f, 5.5f);
            Assert.Equal(new object[] { 2, 1, 0, p.Actor, 7 }, roster);
        }

        [Fact]
        public void PlayersTabAdminButtonsAndDailyCharge()
        {
            using var g = HostPeer.Host(HostPeer.Dir(c => { c.dailyCost = 2; c.dailyPeriodSeconds = 60; }));
            using var p = new HostPeer(g, "c").Join(5);
            g.Do("key F2");
            g.Do("click 玩家");
            // From 5 coins: +1 gives 6, +10 gives 16, −10 goes back to 6, the clear button gives
            // 0, and +10 leaves 10.
            foreach (var (click, coins) in new[] { ("+1 3", 6), ("+10 2", 16), ("-10 2", 6), ("清零 2", 0), ("+10 2", 10) })
            {
                g.Do("click " + click);
                Assert.Equal(coins, (int)p.Last()[0]);
            }
            // 70 s pass after the join but only 20 after the daily reset, so nothing is charged
            // yet, and a report of 0 does not override the balance. After 41 s more, 61 s have
            // passed since the reset, and the 60 s period takes 2, leaving 8.
            Skip(50);
            g.Do("click 重置每日 2");
            Skip(20);
            p.Report(0);
            Assert.Equal(10, (int)p.Last()[0]);
            Skip(41);
            Assert.Equal("[主机] 每日固定扣费 -2 金币。", p.Take(143));
            Assert.Equal(8, (int)p.Last()[0]);
        }

        [Fact]
        public void OverdueLoanCostsCreditAndIsCollectedThenANewRunResets()
        {
            // The stored loan fell due five seconds before boot. Joining with 30 collects the 24
            // owed (30 − 24 = 6) and lowers credit from 80 to 70.
            long due = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 5;
            var players = new Dictionary<string, object> { ["c"] = new { credit = 80, loanDebt = 24, loanDueUtc = due } };
            using var g = HostPeer.Host(HostPeer.Dir(players: players));
            using var p = new HostPeer(g, "c").Join(30, flags: 3);
            Assert.Contains("贷款逾期：信用分 -10，剩余欠款 0（已自动从余额扣款）", (string)p.Take(143));
            Assert.Equal(6, (int)p.Last()[0]);
            Assert.Equal(new object[] { 70, 0, 0L, 0 }, p.Last(160).Take(4));
            // Starting a new run zeroes the first three values of the balance payload.
            g.Do("run");
            Assert.Equal(new object[] { 0, 0, 0 }, p.Last().Take(3));
        }

        [Fact]
        public void CreditLoansSeenClipsPoolsAndSettingsSurviveARestart()
        {
            // The removed-id list holds BVc, so the booted pool keeps only a and b. Event 170
            // reports b as BVb. The second host must read back everything this one leaves behind:
            // the clip list without b, the seen clip a, the loan, the credit and the generated
            // code.
            string dir = HostPeer.Dir(c => c.removedBvids.Add("BVc"), new[] { HostPeer.Pool("p1", "a", "b", "c") });
            string code;
            long due;
            using (var g = HostPeer.Host(dir))
            {
                Assert.Equal(new[] { "a", "b" }, HostPlugin.Settings.pools[0].clips.Select(c => c.id));
                using var p = new HostPeer(g, "c").Join(30, seen: "p1|a");
                Assert.True((bool)p.Ask(147, 148)[1]);
                due = (long)p.Last(160)[2];
                p.Send(170, new object[] { "b", "p1", "BVb" });
                Assert.Contains("已失效", (string)p.Take(143));
                g.Do("key F2");
                g.Do("click 兑换码");
                g.Do("click 生成（1 次）");
                code = HostPlugin.Settings.codes.Single().code;
                g.Do("quit");
            }
            using (var g = HostPeer.Host(dir))
            {
                Assert.Equal(code, HostPlugin.Settings.codes.Single().code);
                Assert.Equal(new[] { "a" }, HostPlugin.Settings.pools[0].clips.Select(c => c.id));
                using var p = new HostPeer(g, "c").Join(30);
                // Credit stays at 100 while 24 is owed, and the due time matches the one recorded
                // before the restart.
                Assert.Equal(new object[] { 100, 24, due }, p.Last(160).Take(3));
                Assert.Equal("还有未还贷款 24，请先还清", p.Ask(147, 148)[3]);
                Assert.Equal("这个池没有可用 BV，或已全部看过", p.Ask(155, 156, "p1")[7]);
                // Repaying 10 leaves 14; the second call, with 0, settles the rest and adds 3
                // credit, giving 103.
                Assert.Equal("已还款 10，剩余 14", p.Ask(161, 148, 10)[3]);
                Assert.Equal("贷款已还清，信用分 +3", p.Ask(161, 148, 0)[3]);
                Assert.Equal(103, p.Last(160)[0]);
                Assert.DoesNotContain("BVb", File.ReadAllText(Path.Combine(dir, "PeakCoinMod", "pools.json")));
            }
        }
    }
}
