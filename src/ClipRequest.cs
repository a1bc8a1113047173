/*
 * One reward clip as ClipFlow.Show builds it and hands it to a provider's Begin. The provider
 * reads the placement and the timing fields; a video provider may raise watchedSeconds to the
 * clip's real length once it is prepared. ClipFlow.Complete reads watchedSeconds for LastWatched
 * and invokes onFinished once with whether the clip was watched to the end.
 */
using System;

namespace PeakCoinMod
{
    /// <summary>
    /// 一次短片请求：由 ClipFlow 构造，交给短片源的 Begin。
    /// </summary>
    public class ClipRequest
    {
        /// <summary>Where the clip was asked for (e.g. the shop or a quest); free text chosen by the caller.</summary>
        public string placement = "";
        /// <summary>Coins the caller expects to pay for this clip (informational for providers).</summary>
        public int rewardCoins;
        /// <summary>Seconds the clip lasts; the video provider raises it to the rounded clip length when that is longer.</summary>
        public int watchedSeconds;
        /// <summary>Seconds of activity the provider may require (0 = none).</summary>
        public int minActiveSeconds;
        /// <summary>Seconds of idleness the provider may tolerate (0 = no limit).</summary>
        public int idleSeconds;
        /// <summary>Called once by ClipFlow.Complete: true when the clip finished, false when aborted.</summary>
        public Action<bool> onFinished;   // 播完 true，中断 false
    }
}
