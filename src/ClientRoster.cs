/*
 * Keeps the master's latest per-actor coin list for display. Apply replaces the list wholesale
 * from a flat array, and GetCoins answers from it except for the local actor, who is read from the
 * local wallet. Sorted builds a richest-first list over the current players.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace PeakCoinMod
{
    public static class ClientRoster
    {
        private static readonly Dictionary<int, int> Coins = new Dictionary<int, int>();
        /// <summary>
        /// -99 marks that no roster has been applied yet.
        /// </summary>
        private static float _lastUpdate = -99f;

        public static float LastUpdate { get { return _lastUpdate; } }

        /// <summary>
        /// Layout: count n, then n pairs of actor and coins. Example: [2, 1, 50, 4, 30] gives actor
        /// 1 with 50 and actor 4 with 30. The old list is cleared first, and a short array just
        /// stops early.
        /// </summary>
        public static void Apply(object[] data)
        {
            if (data == null || data.Length < 1) return;
            int n = WalletState.ToInt(data[0]);
            Coins.Clear();
            int idx = 1;
            for (int i = 0; i < n; i++)
            {
                if (idx + 1 >= data.Length) break;
                int actor = WalletState.ToInt(data[idx]);
                int coin = WalletState.ToInt(data[idx + 1]);
                Coins[actor] = coin;
                idx += 2;
            }
            _lastUpdate = Time.unscaledTime;
        }

        public static void Clear()
        {
            Coins.Clear();
            _lastUpdate = -99f;
        }

        /// <summary>
        /// Actors missing from the list read as 0; Known tells 0 apart from missing.
        /// </summary>
        public static int GetCoins(int actor)
        {
            // 本机金额只认本地钱包（房主本地即权威）
            if (PhotonNetwork.LocalPlayer != null && actor == PhotonNetwork.LocalPlayer.ActorNumber)
            {
                return ClientWallet.Local.coins;
            }
            int v;
            return Coins.TryGetValue(actor, out v) ? v : 0;
        }

        public static bool Known(int actor) { return Coins.ContainsKey(actor); }

        public static string GetName(int actor)
        {
            try
            {
                foreach (Player p in PhotonNetwork.PlayerList)
                {
                    if (p.ActorNumber == actor) return p.NickName;
                }
            }
            catch { }
            // Unlisted actors show as "#" plus the number, for example "#5".
            return "#" + actor;
        }

        /// <summary>
        /// Covers every current player, with unknown ones at 0, ordered richest first. The roster
        /// entries are used only if reading PlayerList throws.
        /// </summary>
        public static List<KeyValuePair<int, int>> Sorted()
        {
            List<KeyValuePair<int, int>> list = new List<KeyValuePair<int, int>>();
            try
            {
                foreach (Player p in PhotonNetwork.PlayerList)
                {
                    list.Add(new KeyValuePair<int, int>(p.ActorNumber, GetCoins(p.ActorNumber)));
                }
            }
            catch
            {
                foreach (KeyValuePair<int, int> kv in Coins) list.Add(kv);
            }
            list.Sort((a, b) => b.Value.CompareTo(a.Value));
            return list;
        }
    }
}
