/*
 * Lists the protocol constants: an int version, a client version string, and one byte code per
 * message exchanged between clients and host, plus a string hash. The codes run upward from 130,
 * mostly as adjacent request/result pairs, and skip 141.
 */
namespace PeakCoinMod
{
    public static class Protocol
    {
        public const int Version = 3;

        public const string ClientVersion = ModVersion.Value;
        public const byte CfgRequest = 130;
        public const byte CfgSync = 131;

        public const byte Spend = 132;
        public const byte WalletSync = 133;

        /// <summary>
        /// Request and result codes sit next to each other; for example, ClipClaim 134 is answered
        /// by ClipResult 135.
        /// </summary>
        public const byte ClipClaim = 134;
        public const byte ClipResult = 135;

        public const byte Unlock = 136;
        public const byte UnlockResult = 137;

        public const byte Redeem = 138;
        public const byte RedeemResult = 139;
        public const byte WalletSet = 140;

        public const byte Report = 142;
        public const byte Notice = 143;
        public const byte CfgBroadcast = 144;

        public const byte Lottery = 145;
        public const byte LotteryResult = 146;
        public const byte Loan = 147;
        public const byte LoanResult = 148;
        public const byte DailyCharge = 149;

        // 协议版本 3（3.1 公共池）
        public const byte Transfer = 150;
        public const byte TransferResult = 151;

        public const byte Roster = 152;      // 花名册广播

        // 3.4 任务 / 池挑选 / 可验证随机性
        public const byte QuestClaim = 153;
        public const byte QuestResult = 154;
        public const byte PoolClipRequest = 155;
        public const byte PoolClipResult = 156;
        public const byte Rating = 157;
        public const byte QuotaClaim = 158;
        public const byte QuotaResult = 159;
        public const byte Profile = 160;
        public const byte LoanRepay = 161;
        public const byte SegmentReset = 162;
        public const byte ShopBuy = 163;
        public const byte ShopBuyResult = 164;

        // 3.4.7 房主摸鱼特殊功能
        public const byte Special = 165;
        public const byte SpecialResult = 166;
        public const byte Hello = 167;
        public const byte HelloAck = 168;
        public const byte ModState = 169;
        public const byte ClipInvalid = 170;  // 客户端 → 主机：片段不可播，主机移除池并广播
        public const byte ClipAudio = 171;    // 客户端 → 主机：本机音源拒放，主机取消倒扣（3.4.2 新增）

        /// <summary>
        /// Uses the same FNV-1a 64 scheme as PoolUtil.Fingerprint, applied to each UTF-16 char
        /// inside unchecked so the multiply wraps. Null hashes like the empty string and returns
        /// the offset basis. The result is always 16 uppercase hex digits.
        /// </summary>
        public static string Hash(string text)
        {
            if (text == null) text = "";
            unchecked
            {
                ulong h = 14695981039346656037UL;
                foreach (var ch in text)
                {
                    h ^= ch;
                    h *= 1099511628211UL;
                }
                return h.ToString("X16");
            }
        }
    }
}
