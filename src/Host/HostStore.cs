/*
 * The host's per-player store, players.json beside host_config.json, keyed by user id: credit,
 * open loan (debt, due time), overdue count and time, and the "pool|clip" keys the player has
 * already watched. Load reads it when HostAuthority starts; ApplyToPeer brings a player's record
 * into its ledger entry once per entry and user id (a player with no record starts at the
 * configured credit); Commit and NoteSeen write changes into the record; Tick saves changes now
 * and then, SaveNow at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using UnityEngine;

namespace PeakCoinMod.Host
{
    /// <summary>玩家存档（信用分 / 贷款 / 已看过短片），按用户 ID 持久化到 players.json。</summary>
    public static class HostStore
    {
        /// <summary>One player's stored fields, as written to players.json.</summary>
        private sealed class PlayerRecord
        {
            public int credit;
            public int loanDebt;
            public long loanDueUtc;
            public int overdueCount;
            public long lastOverdueUtc;
            [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
            public HashSet<string> seen = new HashSet<string>();
        }

        /// <summary>Seconds between two saves of pending changes in Tick.</summary>
        private const float SaveInterval = 10f;

        private static readonly Dictionary<string, PlayerRecord> Records =
            new Dictionary<string, PlayerRecord>(StringComparer.Ordinal);

        /// <summary>
        /// Which user id each ledger entry was last brought in under. Keyed by the entry itself,
        /// so a new room's fresh entries load again while repeated reports do not reload.
        /// </summary>
        private static ConditionalWeakTable<PeerState, string> _applied = new ConditionalWeakTable<PeerState, string>();

        private static bool _dirty;
        private static float _lastSave;

        private static string FilePath
        {
            get { return Path.Combine(Path.GetDirectoryName(HostPlugin.ConfigPath) ?? "", "players.json"); }
        }

        /// <summary>Reads players.json (a missing file means no players yet).</summary>
        public static void Load()
        {
            Records.Clear();
            _applied = new ConditionalWeakTable<PeerState, string>();
            _dirty = false;
            _lastSave = Time.unscaledTime;
            string path = FilePath;
            if (!File.Exists(path)) return;
            try
            {
                var data = JsonConvert.DeserializeObject<Dictionary<string, PlayerRecord>>(File.ReadAllText(path));
                if (data != null)
                {
                    foreach (var kv in data)
                    {
                        if (string.IsNullOrEmpty(kv.Key) || kv.Value == null) continue;
                        if (kv.Value.seen == null) kv.Value.seen = new HashSet<string>();
                        Records[kv.Key] = kv.Value;
                    }
                }
                Log("[主机端] 已读取玩家存档 " + Records.Count + " 条。", false);
            }
            catch (Exception e)
            {
                Log("[主机端] 读取 players.json 失败: " + e.Message, true);
            }
        }

        /// <summary>
        /// Brings the stored record for the entry's user id into it, once per entry and user id:
        /// credit, loan, overdue state and seen clips. With no record the entry's credit starts at
        /// creditStart and a record is made for it. An entry without a user id is left alone.
        /// </summary>
        public static void ApplyToPeer(PeerState p)
        {
            if (p == null || string.IsNullOrEmpty(p.userId)) return;
            string done;
            if (_applied.TryGetValue(p, out done) && done == p.userId) return;
            _applied.Remove(p);
            _applied.Add(p, p.userId);
            p.storeLoaded = true;

            PlayerRecord r;
            if (Records.TryGetValue(p.userId, out r))
            {
                p.credit = r.credit;
                p.loanDebt = r.loanDebt;
                p.loanDueUtc = r.loanDueUtc;
                p.overdueCount = r.overdueCount;
                p.lastOverdueUtc = r.lastOverdueUtc;
                p.seenClips.UnionWith(r.seen);
            }
            else
            {
                // 新玩家：信用分从初始值开始，并建一条存档。
                p.credit = Mathf.Max(0, HostPlugin.Settings.creditStart);
                Commit(p);
            }
        }

        /// <summary>
        /// Writes the entry's credit, loan and overdue state into its user's record and adds its
        /// seen clips (seen keys are only ever added). Saved by the next Tick or SaveNow.
        /// </summary>
        public static void Commit(PeerState p)
        {
            if (p == null || string.IsNullOrEmpty(p.userId)) return;
            var r = GetOrCreate(p.userId);
            r.credit = p.credit;
            r.loanDebt = p.loanDebt;
            r.loanDueUtc = p.loanDueUtc;
            r.overdueCount = p.overdueCount;
            r.lastOverdueUtc = p.lastOverdueUtc;
            if (p.seenClips != null) r.seen.UnionWith(p.seenClips);
            _dirty = true;
        }

        /// <summary>Records that the user has watched a clip ("pool|clip" key).</summary>
        public static void NoteSeen(string userId, string key)
        {
            if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(key)) return;
            if (GetOrCreate(userId).seen.Add(key)) _dirty = true;
        }

        /// <summary>Saves pending changes at most once every SaveInterval seconds.</summary>
        public static void Tick()
        {
            if (!_dirty) return;
            if (Time.unscaledTime - _lastSave < SaveInterval) return;
            SaveNow();
        }

        /// <summary>Writes players.json now when something changed since the last save.</summary>
        public static void SaveNow()
        {
            _lastSave = Time.unscaledTime;
            if (!_dirty) return;
            try
            {
                HostPlugin.WriteText(FilePath, JsonConvert.SerializeObject(Records, Formatting.Indented));
                _dirty = false;
            }
            catch (Exception e)
            {
                // 保持 dirty，下次再试。
                Log("[主机端] 保存 players.json 失败: " + e.Message, true);
            }
        }

        private static PlayerRecord GetOrCreate(string userId)
        {
            PlayerRecord r;
            if (!Records.TryGetValue(userId, out r))
            {
                r = new PlayerRecord { credit = Mathf.Max(0, HostPlugin.Settings.creditStart) };
                Records[userId] = r;
            }
            return r;
        }

        private static void Log(string msg, bool error)
        {
            var log = HostPlugin.Log;
            if (log == null) return;
            if (error) log.LogError(msg); else log.LogInfo(msg);
        }
    }
}
