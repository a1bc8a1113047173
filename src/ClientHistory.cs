/*
 * The coin history shown on the F1 history tab: every charge, refund and host adjustment as a
 * HistoryEntry with the wallet balance right after it. It lives for the session only; the summary
 * and the spending totals are worked out from the entries.
 */
using System;
using System.Collections.Generic;

namespace PeakCoinMod
{
    public static class ClientHistory
    {
        static readonly List<HistoryEntry> _entries = new List<HistoryEntry>();

        /// <summary>Entries oldest first.</summary>
        public static List<HistoryEntry> Entries { get { return _entries; } }

        /// <summary>
        /// Records a change of delta coins; call it after the wallet changed, since the balance
        /// stored is ClientWallet.Local.coins at that moment.
        /// </summary>
        public static void Add(string reason, int delta)
        {
            _entries.Add(new HistoryEntry
            {
                ticks = DateTime.Now.Ticks,
                reason = string.IsNullOrEmpty(reason) ? "未知" : reason,
                delta = delta,
                balance = ClientWallet.Local.coins,
            });
        }

        /// <summary>One line: total income, total spending and the number of entries.</summary>
        public static string Summary()
        {
            long income = 0, spent = 0;
            foreach (var e in _entries)
            {
                if (e.delta > 0) income += e.delta;
                else spent -= e.delta;
            }
            return "收入 +" + income + "   支出 -" + spent + "   共 " + _entries.Count + " 笔";
        }

        /// <summary>Spending summed by reason, largest first, at most n rows; values are positive coin amounts.</summary>
        public static List<KeyValuePair<string, int>> TopSpending(int n)
        {
            var sums = new Dictionary<string, int>();
            foreach (var e in _entries)
            {
                if (e.delta >= 0) continue;
                int cur;
                sums.TryGetValue(e.reason, out cur);
                sums[e.reason] = cur - e.delta;
            }
            var list = new List<KeyValuePair<string, int>>(sums);
            list.Sort((a, b) => b.Value.CompareTo(a.Value));
            if (list.Count > n) list.RemoveRange(n, list.Count - n);
            return list;
        }
    }
}
