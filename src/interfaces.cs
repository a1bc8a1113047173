/*
 * Contracts for the clip and billing features. A clip provider is started with Begin, advanced
 * with Tick and stopped with Abort, and a creative supplies a texture and its aspect ratio. Local
 * billing offers one call per coin operation.
 */
using UnityEngine;

namespace PeakCoinMod
{
    public interface IClipProvider
    {
        string Id { get; }
        string DisplayName { get; }
        bool IsAvailable { get; }
        /// <summary>
        /// Begin reports its outcome as a bool; IsAvailable is a separate read-only check.
        /// </summary>
        bool Begin(ClipRequest request);
        void Tick();
        void Abort();
    }

    public interface IClipCreative
    {
        Texture Texture { get; }
        float Aspect { get; }
    }

    public interface ILocalBilling
    {
        /// <summary>
        /// Spend returns nothing and takes the allowDebt choice from its caller; the other
        /// operations report through LocalResult or PoolClipInfo, except the fire-and-forget
        /// reports.
        /// </summary>
        void Spend(int amount, bool allowDebt);
        LocalResult WatchClip(int watchedSeconds);
        LocalResult Unlock(string reason);
        LocalResult Redeem(string code);
        LocalResult Lottery();
        LocalResult Loan();
        LocalResult RepayLoan(int amount);
        LocalResult Transfer(int target, int amount);
        LocalResult Quest(string taskId, string clipId, int watchedSeconds);
        PoolClipInfo PoolClip(string poolId);
        void InvalidClip(string clipId, string poolId, string bvid);
        void Rate(string clipId, string poolId, int score);
        LocalResult Quota(string clipId);
        void SegmentReset(int segment);
        LocalResult BuyItem(string itemId);
        LocalResult Special(string kind, int targetActor, string itemName);
    }
}
