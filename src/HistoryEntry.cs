/*
 * Stores one coin change with its time, reason and resulting balance; Format prints local time,
 * reason, signed delta and balance, with zero shown as +0.
 */
using System;
using UnityEngine;

namespace PeakCoinMod
{
    [Serializable]
    public class HistoryEntry
    {
        public long ticks;
        public string reason;
        public int delta;
        public int balance;

        public string Format()
        {
            DateTime t = new DateTime(ticks, DateTimeKind.Local);
            string sign = delta >= 0 ? "+" : "";
            return t.ToString("HH:mm:ss") + "  " + reason + "  " + sign + delta + "  → " + balance;
        }
    }
}
