/*
 * Plain mutable record of one player's mod-side state, with public fields and no behavior; every
 * rule for these values lives in the code that reads and writes them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PeakCoinMod.Host
{
    /// <summary>每位已连接玩家的模组侧状态</summary>
    public class PeerState
    {
        public int actor;
        public string nickname = "";
        public string userId = "";
        public int coins;
        public int staminaTier;
        public int flags;
        public int clipsWatched;
        public float lastDaily;
        /// <summary>
        /// These timestamps start at -999, while lastDaily starts at 0.
        /// </summary>
        public float lastClip = -999f;
        public float lastLoan = -999f;
        public bool hasMod;             // 是否装有模组
        public string modVersion = "";
        public bool reported;
        /// <summary>
        /// Collections are created along with the object, so a new record never holds null sets or
        /// dictionaries.
        /// </summary>
        public Dictionary<string, float> questTimes = new Dictionary<string, float>();
        public float lastReport = -999f;

        /// <summary>主动消费累计</summary>
        public int spendActive;
        /// <summary>被动出账累计</summary>
        public int spendPassive;
        /// <summary>玩家存档是否已读取</summary>
        public bool storeLoaded;

        /// <summary>剩余信用</summary>
        public int credit = 100;

        public int loanDebt;
        public long loanDueUtc;
        public int overdueCount;
        public long lastOverdueUtc;

        /// <summary>最近一次上报的位置</summary>
        public Vector3 position;

        public HashSet<string> seenClips = new HashSet<string>();
        public HashSet<string> grantedClips = new HashSet<string>();
        public Dictionary<string, float> grantedAt = new Dictionary<string, float>();

        /// <summary>
        /// A quota of -1 starts below any count of zero or more.
        /// </summary>
        public int quota = -1;
        public string quotaClipId = "";

        public string spendSession = "";
    }
}
