/*
 * Describes one lottery prize: a kind, a value, an optional item identifier, a draw weight and a
 * label. Clone copies all five fields, so editing a copy leaves the original untouched.
 */
using System;

namespace PeakCoinMod
{
    // 幸运转盘奖池条目。
    // kind: coins = 加/减金币（value 可为负）；item = 给予道具（item 字段写 RPC 标识或显示名，value 为数量）。
    [Serializable]
    public class PrizeEntry
    {
        public PrizeEntry Clone()
        {
            return new PrizeEntry { kind = kind, value = value, item = item, weight = weight, label = label };
        }

        public string kind = "coins";
        public int value = 1;
        public string item = "";
        public int weight = 10;
        public string label = "";
    }
}
