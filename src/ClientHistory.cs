/*
 * The coin history shown on the F1 history tab: every charge, refund and host adjustment as a
 * HistoryEntry with the wallet balance right after it. It lives for the session only. The list
 * keeps the newest MaxEntries; the summary and the spending totals count every entry ever added.
 */
using System;
using System.Collections.Generic;

namespace PeakCoinMod
{
    public static class ClientHistory
    {
        const int MaxEntries = 500;

        static readonly List<HistoryEntry> _entries = new List<HistoryEntry>();
        static readonly Dictionary<string, int> _spentByReason = new Dictionary<string, int>();
        static long _income;
        static long _spent;
        static int _count;

        /// <summary>Entries oldest first (at most MaxEntries).</summary>
        public static List<HistoryEntry> Entries { get { return _entries; } }

        /// <summary>
        /// Records a change of delta coins; call it after the wallet changed, since the balance
        /// stored is ClientWallet.Local.coins at that moment.
        /// </summary>
        public static void Add(string reason, int delta)
        {
            reason = string.IsNullOrEmpty(reason) ? "未知" : reason;
            _entries.Add(new HistoryEntry
            {
                ticks = DateTime.Now.Ticks,
                reason = reason,
                delta = delta,
                balance = ClientWallet.Local.coins,
            });
            if (_entries.Count > MaxEntries) _entries.RemoveRange(0, _entries.Count - MaxEntries);
            _count++;
            if (delta > 0) _income += delta;
            else if (delta < 0)
            {
                _spent += -(long)delta;
                int cur;
                _spentByReason.TryGetValue(reason, out cur);
                _spentByReason[reason] = (int)Math.Min(int.MaxValue, (long)cur - delta);
            }
        }

        /// <summary>One line: total income, total spending and the number of entries.</summary>
        public static string Summary()
        {
            return "收入 +" + _income + "   支出 -" + _spent + "   共 " + _count + " 笔";
        }

        /// <summary>
        /// Spending summed by reason, largest first (ties by reason), at most n rows; values are
        /// positive coin amounts.
        /// </summary>
        public static List<KeyValuePair<string, int>> TopSpending(int n)
        {
            var list = new List<KeyValuePair<string, int>>(_spentByReason);
            list.Sort((a, b) => a.Value != b.Value ? b.Value.CompareTo(a.Value) : string.CompareOrdinal(a.Key, b.Key));
            if (n < 0) n = 0;
            if (list.Count > n) list.RemoveRange(n, list.Count - n);
            return list;
        }
    }
}
