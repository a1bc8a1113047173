/*
 * Holds a redeem code with its coin value and remaining uses. ToPeerJson strips these codes from
 * the config sent to other players.
 */
using System;

namespace PeakCoinMod
{
    [Serializable]
    public class RedeemCode
    {
        public string code;
        public int coins;
        public int uses;
        public RedeemCode Clone() { return new RedeemCode { code = code, coins = coins, uses = uses }; }
    }
}
