/*
 * The host's own billing backend. When this player is the room's host (or plays offline),
 * ModRuntime sets ModContext.Local to one of these, and ClientNet's requests go straight to
 * HostAuthority's Local* methods instead of over the network. Each answer carries the result, its
 * message and the host's balance after the operation.
 */
namespace PeakCoinMod.Host
{
    /// <summary>房主本机计费：直接调用权威账本，不走网络。</summary>
    public sealed class HostBilling : ILocalBilling
    {
        /// <summary>
        /// Returns nothing, so unlike the LocalResult methods the caller gets neither an outcome
        /// nor a balance; the amount and the debt flag go to HostAuthority.LocalSpend unchanged.
        /// </summary>
        public void Spend(int amount, bool allowDebt)
        {
            HostAuthority.LocalSpend(amount, allowDebt);
        }

        public LocalResult WatchClip(int watchedSeconds)
        {
            string msg;
            // Same shape as every LocalResult method here: HostAuthority decides the outcome and
            // fills msg, then Answer adds the host's balance as read after that call.
            bool ok = HostAuthority.LocalClip(watchedSeconds, out msg);
            return Answer(ok, msg);
        }

        public LocalResult Unlock(string reason)
        {
            string msg;
            bool ok = HostAuthority.LocalUnlock(reason, out msg);
            return Answer(ok, msg);
        }

        public LocalResult Redeem(string code)
        {
            string msg;
            bool ok = HostAuthority.LocalRedeem(code, out msg);
            return Answer(ok, msg);
        }

        public LocalResult Lottery()
        {
            string msg;
            bool ok = HostAuthority.LocalLottery(out msg);
            return Answer(ok, msg);
        }

        public LocalResult Loan()
        {
            string msg;
            bool ok = HostAuthority.LocalLoan(out msg);
            return Answer(ok, msg);
        }

        public LocalResult RepayLoan(int amount)
        {
            string msg;
            bool ok = HostAuthority.LocalRepayLoan(amount, out msg);
            return Answer(ok, msg);
        }

        public LocalResult Transfer(int target, int amount)
        {
            string msg;
            bool ok = HostAuthority.LocalTransfer(target, amount, out msg);
            return Answer(ok, msg);
        }

        public LocalResult Quest(string taskId, string clipId, int watchedSeconds)
        {
            string msg;
            bool ok = HostAuthority.LocalQuest(taskId, clipId, watchedSeconds, out msg);
            return Answer(ok, msg);
        }

        public PoolClipInfo PoolClip(string poolId)
        {
            // Passed through without a LocalResult, so no balance or message is attached and
            // whatever HostAuthority.LocalPoolClip returns reaches the caller as it is.
            return HostAuthority.LocalPoolClip(poolId);
        }

        /// <summary>The host reports a dead clip as itself (its own actor number).</summary>
        public void InvalidClip(string clipId, string poolId, string bvid)
        {
            HostAuthority.MarkClipInvalid(HostAuthority.LocalActor, clipId, poolId, bvid);
        }

        public void Rate(string clipId, string poolId, int score)
        {
            // Returns nothing: the caller cannot tell from this call whether the rating was taken.
            HostAuthority.LocalRate(clipId, poolId, score);
        }

        public LocalResult Quota(string clipId)
        {
            string msg;
            bool ok = HostAuthority.LocalQuota(clipId, out msg);
            return Answer(ok, msg);
        }

        public void SegmentReset(int segment)
        {
            // Like Spend and Rate, gives no answer back, so any outcome has to be read from
            // HostAuthority's state afterwards.
            HostAuthority.LocalSegmentReset(segment);
        }

        public LocalResult BuyItem(string itemId)
        {
            string msg;
            bool ok = HostAuthority.LocalBuyItem(itemId, out msg);
            return Answer(ok, msg);
        }

        public LocalResult Special(string kind, int targetActor, string itemName)
        {
            string msg;
            bool ok = HostAuthority.LocalSpecial(kind, targetActor, itemName, out msg);
            return Answer(ok, msg);
        }

        /// <summary>结果 + 消息 + 房主操作后的余额。</summary>
        private static LocalResult Answer(bool ok, string msg)
        {
            // Read after the HostAuthority call has run, so the balance already reflects the
            // operation; for example, if an operation takes 30 of 100 coins, the answer carries
            // 70.
            int coins = HostAuthority.LocalPeer.coins;
            // Both branches carry the same balance and message, so a failed answer still reports
            // the host's current coins alongside the reason in msg.
            return ok ? LocalResult.Ok(coins, msg) : LocalResult.Fail(coins, msg);
        }
    }
}
