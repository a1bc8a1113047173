/*
 * Answers where this player stands: in a room or not, whether it holds the room's authority,
 * whether billing applies to it, and whether a run or the airport is on. The loan and quota values
 * are not computed here; the host's pushes (and the host's own ledger on the host) store them.
 * Every read of Photon or the game is guarded, so a missing room or character reads as "no".
 */
using System;
using Photon.Pun;

namespace PeakCoinMod
{
    public static class ClientState
    {
        /// <summary>Remaining clip views pushed by the host; -1 while unknown or when quotas are off.</summary>
        public static int Quota = -1;
        public static int Credit;
        public static int LoanDebt;
        /// <summary>Unix seconds (UTC) the loan is due; 0 when there is no due time.</summary>
        public static long LoanDueUtc;
        public static int OverdueCount;

        public static bool InRoom
        {
            get
            {
                try { return PhotonNetwork.InRoom; }
                catch { return false; }
            }
        }

        /// <summary>
        /// True for the room's authority: the master client, or any player in offline mode (the
        /// same test as HostAuthority.IsMaster).
        /// </summary>
        public static bool IsHostPlayer
        {
            get
            {
                try { return PhotonNetwork.OfflineMode || (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient); }
                catch { return false; }
            }
        }

        /// <summary>A client always pays; the host pays only when it set chargeHost.</summary>
        public static bool BillingApplies { get { return !IsHostPlayer || ModContext.ChargeHost; } }

        public static bool InAirport
        {
            get
            {
                try
                {
                    // 以本地角色的 inAirport 为准（与 HostAuthority.TryHostPickup 的判断一致）
                    return Character.localCharacter != null && Character.localCharacter.inAirport;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// A run is on: the run manager has a run id and the local character is not in the
        /// airport. The id is read directly rather than through RunSession.Poll, so asking never
        /// moves RunSession's change frame that HostAuthority waits on.
        /// </summary>
        public static bool InRun
        {
            get
            {
                try { return RunManager.Instance != null && RunManager.Instance.RunId != Guid.Empty && !InAirport; }
                catch { return false; }
            }
        }

        /// <summary>Run-time billing: mod active, config ready and enabled, billing applies, in a run.</summary>
        public static bool InRunCharging { get { return ChargingOn && InRun; } }

        /// <summary>Airport billing (cosmetics): the same conditions, but in the airport.</summary>
        public static bool AirportCharging { get { return ChargingOn && InAirport; } }

        /// <summary>
        /// Seconds until LoanDueUtc, negative once it has passed (e.g. due 10 s ago gives -10).
        /// </summary>
        public static int LoanSecondsLeft
        {
            get
            {
                long left = LoanDueUtc - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                if (left > int.MaxValue) return int.MaxValue;
                if (left < int.MinValue) return int.MinValue;
                return (int)left;
            }
        }

        static bool ChargingOn
        {
            get
            {
                // 总开关 + 配置就绪 + 配置启用 + 本人需要计费
                return ModRuntime.Active && ClientConfig.Ready && ClientConfig.Cfg != null
                    && ClientConfig.Cfg.enabled && BillingApplies;
            }
        }
    }
}
