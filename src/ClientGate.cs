/*
 * Decides whether a priced player action may go ahead and, when it costs something, pays for it on
 * the client. Each charging path reads the price from ClientConfig, checks or deducts the local
 * wallet, queues the spend to the network with a flag marking forced deductions, and logs a
 * history entry, in that order. All of them allow the action without charging when charging is off
 * for the current phase or the price is zero or less, which also holds before any configuration
 * arrives. Unlocks differ: the deduction is left to the network request and only its reply is
 * shown.
 */
using UnityEngine;

namespace PeakCoinMod
{
    public static class ClientGate {
        public static bool TryCharge(string reason, int extra, string label) {
            // Run-time charging only; TryChargeAirport is identical except that it checks
            // AirportCharging.
            if (!ClientState.InRunCharging) return true;
            int need = ClientConfig.Price(reason, extra);
            if (need <= 0) return true;
            // An unaffordable action is blocked and a recharge prompt is shown instead of going
            // into debt.
            if (!ClientWallet.CanAfford(need)) { Deny(reason, extra, label); return false; }
            ClientWallet.Deduct(need);
            ClientNet.QueueSpend(need, false);
            ClientHistory.Add(Reasons.DisplayName(reason), -need);
            return true;
        }
        public static bool TryChargeAirport(string reason, int extra, string label) {
            if (!ClientState.AirportCharging) return true;
            int need = ClientConfig.Price(reason, extra);
            if (need <= 0) return true;
            if (!ClientWallet.CanAfford(need)) { Deny(reason, extra, label); return false; }
            ClientWallet.Deduct(need);
            ClientNet.QueueSpend(need, false);
            ClientHistory.Add(Reasons.DisplayName(reason), -need);
            return true;
        }
        /// <summary>
        /// Never blocks the action; it only takes coins as a forced deduction.
        /// </summary>
        public static bool Penalty(string reason, string label) {
            if (!ClientState.InRunCharging) return true;
            int need = ClientConfig.Price(reason, 0);
            if (need <= 0) return true;
            // The penalty is skipped when the balance can't cover it and paying would push coins
            // past the debt limit, e.g. coins 10, penalty 30 and MaxDebt 15 give -20 < -15, so
            // nothing is taken.
            if (!ClientWallet.CanAfford(need) && ClientWallet.Local.coins - need < -ClientConfig.MaxDebt) return true;
            ClientWallet.ForceDeduct(need);
            ClientNet.QueueSpend(need, true);
            ClientHistory.Add("惩罚：" + label, -need);
            ClientHud.Toast("惩罚 -" + need.ToString() + "：" + label, 2.5f);
            return true;
        }
        /// <summary>
        /// Unlike TryCharge, the action goes through on debt as long as CanAffordWithDebt agrees,
        /// and is blocked with a toast otherwise.
        /// </summary>
        public static bool PayRequired(string reason, int extra, string label) {
            if (!ClientState.InRunCharging) return true;
            int need = ClientConfig.Price(reason, extra);
            if (need <= 0) return true;
            if (!ClientWallet.CanAffordWithDebt(need)) {
                ClientHud.Toast("金币不足，且已达最大负债 " + ClientConfig.MaxDebt.ToString() + "。", 4f);
                return false;
            }
            ClientWallet.ForceDeduct(need);
            ClientNet.QueueSpend(need, true);
            ClientHistory.Add(Reasons.DisplayName(reason), -need);
            return true;
        }
        public static bool CanAfford(string reason, int extra) {
            if (!ClientState.InRunCharging) return true;
            // Only checks affordability; nothing is deducted.
            return ClientWallet.CanAfford(ClientConfig.Price(reason, extra));
        }
        public static void Deny(string reason, int extra, string label) {
            int need = ClientConfig.Price(reason, extra);
            // The shortfall shown is at least 1, e.g. price 30 with 25 coins shows 5, and a zero
            // or negative gap still shows 1.
            ClientHud.ShowRecharge(label, Mathf.Max(1, need - ClientWallet.Local.coins), need);
        }
        public static void TryUnlock(string reason) {
            if (!ClientState.InRunCharging) return;
            // Also reached for any reason CanApplyLocally does not know, since it returns false
            // for those.
            if (!CanApplyLocally(reason)) { ClientHud.Toast("这一项已经解锁了。", 3f); return; }
            int price = ClientConfig.Price(reason, 0);
            // No local deduction happens here; ClientNet.RequestUnlock carries the purchase and
            // the callback reports the balance it returns.
            if (!ClientWallet.CanAfford(price)) { ClientHud.ShowRecharge(Reasons.DisplayName(reason), price - ClientWallet.Local.coins, price); return; }
            ClientNet.RequestUnlock(reason, delegate(bool ok, int balance, string msg) {
                if (ok) ClientHud.Toast("已解锁：" + Reasons.DisplayName(reason) + "（余额 " + balance.ToString() + "）", 4f);
                else ClientHud.Toast("解锁失败：" + msg, 4f);
            });
        }
        static bool CanApplyLocally(string reason) {
            switch (reason) {
                case Reasons.UnlockSprint: return !ClientWallet.SprintUnlocked;
                case Reasons.UnlockClimb: return !ClientWallet.ClimbUnlocked;
                case Reasons.UnlockRope: return !ClientWallet.RopeUnlocked;
                case Reasons.UnlockVine: return !ClientWallet.VineUnlocked;
                // Stamina regen only counts as unlockable when the configuration locks it.
                case Reasons.UnlockStaminaRegen: return ClientConfig.Cfg != null && ClientConfig.Cfg.staminaRegenLocked && !ClientWallet.StaminaRegenUnlocked;
                case Reasons.StaminaUpgrade: return !ClientWallet.StaminaMaxed;
            }
            return false;
        }
        public static void OnSegmentChanged(int segment) {
            if (!ClientConfig.Ready || ClientConfig.Cfg == null) return;
            // Segment resets happen only when the configuration enables them; local locks are
            // reset first, then the segment is reported over the network.
            if (!ClientConfig.Cfg.resetEverySegment) return;
            ClientWallet.ResetLocksForSegment();
            ClientNet.NotifySegmentReset(segment);
        }
        public static bool TryChargeRpc(string methodName) {
            if (!ClientState.InRunCharging) return true;
            if (!RpcFilter.IsChargeable(methodName)) return true;
            // The price comes from ClientNet rather than ClientConfig.RpcPrice, after the same
            // chargeability filter.
            int need = ClientNet.PriceForRpc(methodName);
            if (need <= 0) return true;
            if (!ClientWallet.CanAfford(need)) { ClientHud.ShowRecharge("RPC " + methodName, need - ClientWallet.Local.coins, need); return false; }
            ClientWallet.Deduct(need);
            ClientNet.QueueSpend(need, false);
            ClientHistory.Add("RPC:" + methodName, -need);
            return true;
        }
    }
}
