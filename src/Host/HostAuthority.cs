/*
 * Runs the room's authoritative economy on whichever instance is Photon master client or in
 * offline mode, keeping one PeerState per actor number in the shared Peers ledger. Init resets
 * state and loads HostStore, and Tick must then run every frame. Tick subscribes OnEvent to the
 * networking client, wipes the ledger on room change, re-sends throttled config and prunes
 * departed actors. While the mod is active it also runs loans, daily fees and the roster
 * broadcast. Remote requests go OnEvent → Handle* → Try*, then return results to the sender tagged
 * with the client's token, while the host's own actions call the same Try* code through Local*
 * wrappers that end in SyncLocalWallet instead of a network send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace PeakCoinMod.Host
{
    /// <summary>
    /// 房主端权威逻辑：余额账本、广播配置、处理各类请求。
    /// 只有当前房主（MasterClient）实例会真正工作；非房主实例什么也不做。
    /// （离线单机时本机自己既是房主又是自己，用 OfflineMode 判断。）
    /// </summary>
    public static class HostAuthority
    {
        /// <summary>
        /// Ledger keyed by Photon actor number, holding both remote players and the host's own
        /// entry; Get creates entries on first lookup, a room change clears it, and Prune removes
        /// actors no longer in the player list.
        /// </summary>
        private static readonly Dictionary<int, PeerState> Peers = new Dictionary<int, PeerState>();
        /// <summary>
        /// Unscaled time of the last config broadcast; starting at -99 means the first
        /// BroadcastConfig is never throttled, because now minus -99 is far above the 0.5 s window.
        /// </summary>
        private static float _lastBroadcast = -99f;
        /// <summary>
        /// Set when BroadcastConfig was suppressed by the 0.5 s throttle, so Tick retries it each
        /// frame until one call actually sends and the flag is written back to false.
        /// </summary>
        private static bool _broadcastPending;
        /// <summary>
        /// Unscaled time of the last roster broadcast; -99 lets the first qualifying Tick send a
        /// roster immediately instead of waiting 5 s.
        /// </summary>
        private static float _lastRoster = -99f;
        /// <summary>
        /// RunSession id that last triggered ResetForNewRun; empty after Init, so the first
        /// non-empty id seen afterwards causes a reset, and reporting the same id again does not.
        /// </summary>
        private static string _lastRunId = "";
        /// <summary>房主看到的评价记录（内存 + CSV，不进全局 JSON）。</summary>
        public static readonly List<RatingRecord> Ratings =
            new List<RatingRecord>();

        /// <summary>
        /// Empties only the in-memory list; CSV files already written by ExportRatings are left as
        /// they are.
        /// </summary>
        public static void ClearRatings() { Ratings.Clear(); }

        /// <summary>房主本人评价（直接落库）。</summary>
        public static void LocalRate(string clipId, string poolId, int score)
        {
            // The host rates under LocalActor, which is -1 when Photon has no local player, in
            // which case the nickname falls back to "#-1".
            RecordRating(LocalActor, clipId, poolId, score);
        }

        /// <summary>
        /// Appends one record per call with no de-duplication, so the same player rating the same
        /// clip twice yields two rows; nothing here writes to disk until ExportRatings.
        /// </summary>
        private static void RecordRating(int actor, string clipId, string poolId, int score)
        {
            string nick = null;
            // Room or player lookup failures are swallowed and simply leave nick null, which
            // triggers the "#"+actor fallback below.
            try
            {
                if (PhotonNetwork.CurrentRoom != null)
                {
                    var pl = PhotonNetwork.CurrentRoom.GetPlayer(actor);
                    if (pl != null) nick = pl.NickName;
                }
            }
            catch { }
            // Null ids become empty strings, and the score is clamped to 0..2, so 5 is stored as 2
            // and -3 as 0; the timestamp uses local time.
            var rec = new RatingRecord
            {
                actor = actor,
                nickname = string.IsNullOrEmpty(nick) ? "#" + actor : nick,
                clipId = clipId ?? "",
                poolId = poolId ?? "",
                score = Mathf.Clamp(score, 0, 2),
                when = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            };
            Ratings.Add(rec);
            // Scores 2, 1 and anything else map to the three label strings; after clamping the
            // third branch means 0.
            HostPlugin.Log.LogInfo("[主机端] 收到评价 " + rec.nickname + " · " +
                (rec.score == 2 ? "喜欢" : rec.score == 1 ? "还行" : "不喜欢") + " · " + rec.poolId + "/" + rec.clipId);
        }

        /// <summary>导出当前房间评价为 CSV。</summary>
        public static string ExportRatings()
        {
            // Writes beside HostPlugin.ConfigPath, falling back to BepInEx's config folder when
            // that path has no directory part, such as a bare file name.
            string dir = Path.GetDirectoryName(HostPlugin.ConfigPath);
            if (string.IsNullOrEmpty(dir)) dir = BepInEx.Paths.ConfigPath;
            // CreateDirectory does nothing when the folder already exists, so repeated exports are
            // fine.
            Directory.CreateDirectory(dir);
            // The name is stamped to the second, so two exports within the same second target the
            // same path and the later one overwrites the earlier.
            string path = Path.Combine(dir, "ratings_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv");
            var sb = new System.Text.StringBuilder();
            // Header columns match the order of the fields joined below: time, player, actor
            // number, pool, clip, rating label.
            sb.AppendLine("时间,玩家,玩家ID,内容池,短片ID,评价");
            foreach (var r in Ratings)
            {
                string sc = r.score == 2 ? "喜欢" : r.score == 1 ? "还行" : "不喜欢";
                // Text fields pass through Csv so commas or quotes inside nicknames and ids stay
                // inside one column; the actor number and rating label are written unquoted.
                sb.AppendLine(string.Join(",", new[]
                {
                    Csv(r.when), Csv(r.nickname), r.actor.ToString(), Csv(r.poolId), Csv(r.clipId), sc,
                }));
            }
            // UTF8Encoding(true) emits a byte-order mark, which lets spreadsheet programs detect
            // UTF-8 and show the Chinese header and labels correctly.
            File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(true));
            return path;
        }

        /// <summary>
        /// Doubles every quote and wraps the value in quotes, so a"b becomes "a""b" and null
        /// becomes "", following the usual CSV escaping rule.
        /// </summary>
        private static string Csv(string s)
        {
            s = (s ?? "").Replace("\"", "\"\"");
            return "\"" + s + "\"";
        }

        /// <summary>当前内存里的三态计数：[0] 不喜欢 [1] 还行 [2] 喜欢。</summary>
        public static int[] RatingCounts()
        {
            // Index equals the score; records outside 0..2 cannot come from RecordRating, but
            // Ratings is a public list, so the range check guards against entries added elsewhere.
            var c = new int[3];
            foreach (var r in Ratings)
            {
                if (r.score >= 0 && r.score < 3) c[r.score]++;
            }
            return c;
        }

        /// <summary>当前公开状态，供花名册/监控显示。</summary>
        public static IEnumerable<KeyValuePair<int, PeerState>> All { get { return Peers; } }

        /// <summary>
        /// Debt floor magnitude; a negative maxDebt setting becomes 0, meaning every debt-allowing
        /// path floors balances at zero instead of a negative value.
        /// </summary>
        public static int MaxDebt { get { return Mathf.Max(0, HostPlugin.Settings.maxDebt); } }

        /// <summary>
        /// Must run before Tick; it wipes the ledger and session markers and then loads HostStore,
        /// so entries created later can be filled from it.
        /// </summary>
        public static void Init()
        {
            Peers.Clear();
            // Clearing the flag forces the next EnsureSubscribed to re-attach; because _client is
            // kept, the handler is first removed from that client, so re-subscribing the same
            // client does not double it.
            _subscribed = false;
            _lastRunId = "";
            // Null room key makes the next Tick as master see a "new" room, wiping Peers again and
            // broadcasting the config once.
            _roomKey = null;
            HostStore.Load();
        }

        /// <summary>本机当前是不是这个房间的权威角色。离线直接开也算。</summary>
        public static bool IsMaster
        {
            get
            {
                try
                {
                    // Offline mode counts as master even without a room; any Photon exception is
                    // read as not-master so callers simply do nothing.
                    return PhotonNetwork.OfflineMode || (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient);
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Never returns null: an unknown actor gets a fresh default entry added to Peers, which
        /// also makes that actor count as "in the ledger" for transfers and the roster until Prune
        /// drops it.
        /// </summary>
        public static PeerState Get(int actor)
        {
            PeerState p;
            if (!Peers.TryGetValue(actor, out p))
            {
                p = new PeerState { actor = actor };
                Peers[actor] = p;
            }
            return p;
        }

        public static void Tick()
        {
            // Runs before the master check so the event handler is attached even on non-master
            // clients; OnEvent itself ignores everything until this instance becomes master.
            EnsureSubscribed();

            // The room key is the room name only while this instance is master; leaving the room
            // or losing master status yields null, which also counts as a change and clears the
            // ledger.
            string key = null;
            if (IsMaster)
            {
                try { key = PhotonNetwork.CurrentRoom.Name; }
                catch { key = null; }
            }
            if (key != _roomKey)
            {
                _roomKey = key;
                // The ledger is wiped on every key change, so a client that becomes master starts
                // with empty Peers and rebuilds entries from Report and Hello events.
                Peers.Clear();
                // 只在进入新房间时具备权威身份后，广播一次当前配置。
                if (key != null) { EnsureSelfLedger(); BroadcastConfig(true); }
            }
            if (!IsMaster) return;

            // Retries a throttled broadcast; BroadcastConfig re-checks the 0.5 s window itself, so
            // this sends at most once per window.
            if (_broadcastPending) BroadcastConfig(true);
            // Pruning, presence checks and HostStore ticking run even while the mod is inactive;
            // only the economy steps below need ModRuntime.Active.
            Prune();
            EvaluateModPresence();
            HostStore.Tick();
            if (!ModRuntime.Active) return;

            // 房主本机的观看次数直接写入客户端状态。
            if (HostPlugin.Settings.quotaEnabled)
                ClientState.Quota = Mathf.Max(0, LocalPeer.quota);
            else
                ClientState.Quota = -1;

            // 新 RunId 出现后重置解锁（按设置清空金币）。
            RunSession.Poll();
            // All three conditions are needed: a change flagged this frame, a non-empty id, and an
            // id different from the last handled one, so an empty or repeated id never wipes
            // unlocks or coins.
            if (RunSession.ChangedThisFrame && !string.IsNullOrEmpty(RunSession.LastId) && RunSession.LastId != _lastRunId)
            {
                _lastRunId = RunSession.LastId;
                ResetForNewRun();
            }

            // Loan deadlines are checked before the daily fee, so an overdue auto-collection in
            // the same frame takes coins before the fee is charged.
            TickLoans();
            TickDaily();
            TickRoster();
        }
        private static bool _subscribed;
        /// <summary>
        /// Typed as object and cast back to LoadBalancingClient only for unsubscribing; it holds
        /// the client the handler is currently attached to.
        /// </summary>
        private static object _client;
        private static string _roomKey;
        /// <summary>
        /// Called each Tick; it is a no-op while the same NetworkingClient instance is in use, and
        /// moves the handler when Photon has replaced that instance.
        /// </summary>
        private static void EnsureSubscribed()
        {
            try
            {
                var client = PhotonNetwork.NetworkingClient;
                if (client == null) return;
                if (_subscribed && ReferenceEquals(client, _client)) return;
                // The old subscription is removed first so that switching clients never leaves
                // OnEvent attached twice.
                if (_client != null) ((LoadBalancingClient)_client).EventReceived -= OnEvent;
                client.EventReceived += OnEvent;
                _client = client;
                _subscribed = true;
            }
            catch (Exception e) { HostPlugin.Log.LogError("[主机端] 订阅事件失败: " + e.Message); }
        }

        private static void TickRoster()
        {
            // Throttled to once every 5 s of unscaled time, so a zero time scale does not stop
            // roster updates.
            if (Time.unscaledTime - _lastRoster < 5f) return;
            _lastRoster = Time.unscaledTime;
            BroadcastRoster();
        }

        /// <summary>广播所有玩家余额（供排行显示）。</summary>
        public static void BroadcastRoster()
        {
            // Payload is a flat array [count, actor1, coins1, actor2, coins2, ...]; for example
            // Peers {3:120, 5:-20} sends [2, 3, 120, 5, -20]. The count is inserted at index 0
            // after the loop because it is only known then.
            if (!IsMaster) return;
            var list = new List<object>();
            int count = 0;
            foreach (var kv in Peers)
            {
                list.Add(kv.Key);
                list.Add(kv.Value.coins);
                count++;
            }
            list.Insert(0, count);
            Send(Protocol.Roster, list.ToArray());
        }
        /// <summary>
        /// Actors absent from PhotonNetwork.PlayerList are committed to HostStore and then removed
        /// from the ledger.
        /// </summary>
        private static void Prune()
        {
            // 离开房间的玩家先存档，再从账本移除。
            var alive = new HashSet<int>();
            try
            {
                // If reading the player list throws, pruning is skipped for this frame rather than
                // treating everyone as departed.
                foreach (var p in PhotonNetwork.PlayerList) alive.Add(p.ActorNumber);
            }
            catch { return; }
            // Ids are collected first because removing from a Dictionary while enumerating it
            // throws.
            var drop = new List<int>();
            foreach (var kv in Peers)
            {
                if (!alive.Contains(kv.Key)) drop.Add(kv.Key);
            }
            foreach (var k in drop)
            {
                PeerState left;
                if (Peers.TryGetValue(k, out left)) HostStore.Commit(left);
                Peers.Remove(k);
            }
        }

        /// <summary>
        /// Returns -1 when there is no local player or Photon throws; callers compare against it,
        /// and EnsureSelfLedger refuses to create an entry for -1.
        /// </summary>
        public static int LocalActor
        {
            get
            {
                try { return PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1; }
                catch { return -1; }
            }
        }

        /// <summary>发事件：target=-2 时发给全体，否则只发给单个玩家（targetActors）。</summary>
        private static void Send(byte code, object payload, int target = -2)
        {
            // Sends nothing when not in a room; otherwise every event goes reliable.
            // ReceiverGroup.All includes this client, so the host also receives its own
            // broadcasts.
            if (!PhotonNetwork.InRoom) return;
            try
            {
                var o = new RaiseEventOptions();
                if (target == -2)
                    o.Receivers = ReceiverGroup.All;
                else
                    o.TargetActors = new int[] { target };
                PhotonNetwork.RaiseEvent(code, payload, o, SendOptions.SendReliable);
            }
            catch (Exception e) { HostPlugin.Log.LogError("[主机端] 发送失败: " + e.Message); }
        }

        // ---------- 公告 ----------

        /// <summary>给指定玩家弹一行提示。target=本机时直接本地显示。</summary>
        public static void Notice(int actor, string text)
        {
            // The host's own notices are shown as an 8-second local toast, with no round trip,
            // since a targeted event to oneself is unnecessary.
            if (actor == LocalActor)
            {
                ClientHud.Toast("[主机] " + text, 8f);
                return;
            }
            Send(Protocol.Notice, "[主机] " + text, actor);
        }

        // ---------- 配置 ----------

        public static void BroadcastConfig(bool silent)
        {
            // EnsurePools runs before the master check, so pools are prepared on every instance
            // that calls this.
            HostPlugin.EnsurePools();
            if (!IsMaster) return;
            // 间隔内的广播不丢弃：记下来，由 Tick 在间隔过后补发。
            _broadcastPending = Time.unscaledTime - _lastBroadcast < 0.5f;
            if (_broadcastPending) return;
            _lastBroadcast = Time.unscaledTime;
            string json = HostPlugin.Settings.ToPeerJson();
            // The hash is computed from the exact JSON being sent, and both travel together as a
            // two-element array.
            string hash = Protocol.Hash(json);
            Send(Protocol.CfgBroadcast, new object[] { json, hash });
            // Player count falls back to 1 when the player list is null, which is the offline
            // case.
            if (!silent) HostPlugin.Log.LogInfo("[主机端] 已广播配置给 " +
                (PhotonNetwork.PlayerList != null ? PhotonNetwork.PlayerList.Length : 1) + " 名玩家。");
        }

        // ---------- PEAK 模组全员在场 / 启用 ----------

        /// <summary>
        /// 重算 allHave（除本机外所有玩家都回报过才为真），变化时广播给全员。
        /// </summary>
        public static void EvaluateModPresence()
        {
            // allHave is true only if every non-local player's ledger entry has hasMod; Get is
            // used here, so players never heard from get default entries with hasMod false and
            // count as missing.
            if (!IsMaster) return;
            bool allHave = true;
            int missing = 0;
            try
            {
                foreach (var p in PhotonNetwork.PlayerList)
                {
                    if (p == null || p.IsLocal) continue;
                    PeerState ps = Get(p.ActorNumber);
                    if (!ps.hasMod) { allHave = false; missing++; }
                }
            }
            catch { return; }

            // Compared before overwriting, so the change is detected against the previous value.
            bool allChanged = allHave != ModRuntime.AllPlayersHaveMod;
            ModRuntime.AllPlayersHaveMod = allHave;

            // 已开启但有人没装：自动关闭。
            if (ModRuntime.Enabled && !allHave)
            {
                // Forced shutdown: this branch broadcasts the new state and notifies everyone
                // whether or not allHave changed this call, because Enabled itself changed.
                ModRuntime.Enabled = false;
                BroadcastModState();
                Send(Protocol.Notice, "[模组] 有 " + missing + " 名玩家未安装/未响应，已自动关闭。", -2);
                HostPlugin.Log.LogWarning("[模组] 有 " + missing + " 名玩家未安装/未响应，已自动关闭。");
            }
            else if (allChanged)
            {
                // No forced shutdown but allHave flipped, for example the last missing player just
                // said Hello, so clients are told the new value.
                BroadcastModState();
            }
            // 补丁开关需要随之变化。
            ModRuntime.Refresh(force: false);
        }

        /// <summary>设置 enabled（仅当 allHave 为真时允许打开）。返回是否成功。</summary>
        public static bool SetModEnabled(bool on)
        {
            // Enabling re-evaluates presence first because AllPlayersHaveMod may be stale; failure
            // notifies only the host. Disabling always succeeds for the master.
            if (!IsMaster) return false;
            if (on)
            {
                EvaluateModPresence();
                if (!ModRuntime.AllPlayersHaveMod)
                {
                    HostPlugin.Log.LogWarning("[模组] 启用失败：还有玩家未安装/未响应。");
                    Notice(LocalActor, "还有玩家未安装/未响应，无法启用。");
                    return false;
                }
            }
            ModRuntime.Enabled = on;
            ModRuntime.Refresh(force: false);
            BroadcastModState();
            if (on)
            {
                // Resetting the timestamp bypasses the 0.5 s throttle so the config reaches
                // everyone right as the mod turns on.
                _lastBroadcast = -99f;
                BroadcastConfig(true);
            }
            HostPlugin.Log.LogInfo("[模组] " + (on ? "已启用" : "已关闭"));
            return true;
        }

        /// <summary>把 enabled/allHave 发给全体玩家。</summary>
        public static void BroadcastModState()
        {
            if (!IsMaster) return;
            // Payload order [Enabled, AllPlayersHaveMod] matches the last two fields of the
            // HelloAck reply.
            Send(Protocol.ModState, new object[] { ModRuntime.Enabled, ModRuntime.AllPlayersHaveMod });
        }

        // ---------- 房主自己也要有账 ----------

        public static void InitSelf()
        {
            // Creates or seeds the host's own ledger entry and pushes it into client-side state.
            EnsureSelfLedger();
            SyncLocalWallet();
        }

        /// <summary>
        /// Seeding from ClientWallet.Local happens only while the entry is unreported; since a room
        /// change clears Peers, the host's balance is re-seeded from its local wallet in each new
        /// room.
        /// </summary>
        private static void EnsureSelfLedger()
        {
            int a = LocalActor;
            if (a < 0) return;
            PeerState p;
            if (!Peers.TryGetValue(a, out p)) p = Get(a);
            if (!p.reported)
            {
                p.coins = ClientWallet.Local.coins;
                p.staminaTier = ClientWallet.Local.staminaTier;
                p.flags = ClientWallet.Local.flags;
                p.reported = true;
                // Starts the daily timer now, although TickDaily skips the host's own entry
                // anyway.
                p.lastDaily = Time.unscaledTime;
                if (HostPlugin.Settings.quotaEnabled)
                    p.quota = Mathf.Max(0, HostPlugin.Settings.quotaInitial);
            }
            if (string.IsNullOrEmpty(p.userId))
            {
                try
                {
                    var lp = PhotonNetwork.LocalPlayer;
                    // An empty or missing Photon user id falls back to "host", so HostStore always
                    // receives a non-empty key for the host.
                    p.userId = lp != null && !string.IsNullOrEmpty(lp.UserId) ? lp.UserId : "host";
                }
                catch { p.userId = "host"; }
            }
            // Runs once per entry, after userId is set, so ApplyToPeer sees the id it needs.
            if (!p.storeLoaded)
            {
                p.storeLoaded = true;
                HostStore.ApplyToPeer(p);
            }
        }

        /// <summary>把某玩家当前余额/解锁情况发给他（或本机）。</summary>
        public static void PushWallet(int actor)
        {
            // WalletSync payload is [coins, staminaTier, flags, quota], followed by a separate
            // Profile event; for the host both collapse into SyncLocalWallet.
            if (actor == LocalActor) { SyncLocalWallet(); return; }
            var p = Get(actor);
            Send(Protocol.WalletSync, new object[] { p.coins, p.staminaTier, p.flags, p.quota }, actor);
            PushProfile(actor);
        }

        /// <summary>发信用/贷款信息给单个玩家（它自己的账户资料）。</summary>
        public static void PushProfile(int actor)
        {
            // Config values are clamped here exactly as TryBorrow clamps them, for example a
            // loanTermSeconds of 10 is sent as 30, so the client shows the terms that would
            // actually apply.
            if (actor == LocalActor) { SyncLocalWallet(); return; }
            var p = Get(actor);
            var cfg = HostPlugin.Settings;
            Send(Protocol.Profile, new object[] {
                p.credit, p.loanDebt, p.loanDueUtc, p.overdueCount, cfg.creditEnabled,
                Mathf.Max(0, cfg.creditMin), Mathf.Max(1, cfg.loanAmount), Mathf.Max(0, cfg.loanInterestPercent), Mathf.Max(30, cfg.loanTermSeconds),
            }, actor);
        }

        public static void AdminSetCoins(int actor, int coins)
        {
            var p = Get(actor);
            // Clamped to -MaxDebt..1,000,000; for example with maxDebt 100, a request for -500
            // stores -100.
            p.coins = Mathf.Clamp(coins, -MaxDebt, 1000000);
            PushWallet(actor);
        }

        public static void AdminAddCoins(int actor, int delta)
        {
            var p = Get(actor);
            // The sum goes through AdminSetCoins, so the same clamp applies to additions.
            AdminSetCoins(actor, p.coins + delta);
        }

        /// <summary>重置某玩家的每日扣费计时。</summary>
        public static void ResetDaily(int actor)
        {
            var p = Get(actor);
            // Restarts the period from now, so the next charge comes one full period later.
            p.lastDaily = Time.unscaledTime;
            HostPlugin.Log.LogInfo("[主机端] 已重置玩家 " + actor + " 的每日计时。");
        }

        /// <summary>每日固定费用，按周期扣除。</summary>
        private static void TickDaily()
        {
            // A dailyCost of 0 or below turns the fee off, and periods under 60 s are raised to
            // 60.
            var cfg = HostPlugin.Settings;
            if (cfg.dailyCost <= 0) return;
            int period = Mathf.Max(60, cfg.dailyPeriodSeconds);
            float now = Time.unscaledTime;
            foreach (var kv in Peers)
            {
                if (kv.Key == LocalActor) continue; // 房主本机账不扣自己
                var p = kv.Value;
                if (!p.reported) continue;
                // A zero timestamp is treated as "timer not started": it is set to now without
                // charging.
                if (p.lastDaily <= 0f) { p.lastDaily = now; continue; }
                // Example: period 300, lastDaily 100. At now=350 the gap is 250, so nothing
                // happens; at now=400 the fee is charged and lastDaily becomes 400. The timer
                // restarts from now, so late frames shift later charges.
                if (now - p.lastDaily < period) continue;
                p.lastDaily = now;
                // The fee may push a balance into debt but never below -MaxDebt; a player already
                // at the floor stays there.
                p.coins = Mathf.Max(p.coins - cfg.dailyCost, -MaxDebt);
                PushWallet(kv.Key);
                Notice(kv.Key, "每日固定扣费 -" + cfg.dailyCost + " 金币。");
                HostPlugin.Log.LogInfo("[主机端] 对 " + kv.Key + " 执行每日扣费 " + cfg.dailyCost);
            }
        }

        // ---------- 入站事件 ----------

        private static void OnEvent(EventData e)
        {
            // Runs inside Photon's event dispatch; every exception is caught and logged so a
            // malformed payload cannot break the client's event loop. Non-master instances drop
            // all events.
            try
            {
                if (!IsMaster) return;

                // 模组握手：记录版本并回报当前模组状态。
                if (e.Code == Protocol.Hello)
                {
                    // Hello is handled even while the mod is inactive: it marks the sender as
                    // having the mod and stores its version, or "" when the payload isn't a
                    // string.
                    var hp = Get(e.Sender);
                    hp.hasMod = true;
                    hp.modVersion = e.CustomData as string ?? "";
                    hp.lastReport = Time.unscaledTime;
                    // The reply goes only to the sender: [true, Enabled, AllPlayersHaveMod].
                    Send(Protocol.HelloAck,
                        new object[] { true, ModRuntime.Enabled, ModRuntime.AllPlayersHaveMod }, e.Sender);
                    // A new Hello may complete the set of players with the mod, so presence is
                    // re-evaluated, which may broadcast the new allHave value.
                    EvaluateModPresence();
                    return;
                }

                // 模组未启用时只处理配置请求和状态上报。
                if (!ModRuntime.Active &&
                    e.Code != Protocol.CfgRequest &&
                    e.Code != Protocol.Report)
                    return;

                // Null whenever the payload isn't an object array; most handlers below skip on
                // null, while Spend and SegmentReset also accept bare values.
                var data = e.CustomData as object[];
                switch (e.Code)
                {
                    case Protocol.CfgRequest:
                    {
                        HostPlugin.EnsurePools();
                        string json = HostPlugin.Settings.ToPeerJson();
                        // Unlike BroadcastConfig this answers only the requester, uses the CfgSync
                        // code and is not throttled.
                        Send(Protocol.CfgSync, new object[] { json, Protocol.Hash(json) }, e.Sender);
                        break;
                    }
                    // Three payload forms are accepted: [session, activeTotal, passiveTotal] with
                    // running totals, [amount, allowDebt], or a bare number that is charged with
                    // no debt allowed.
                    case Protocol.Spend:
                    {
                        if (e.CustomData == null) break;
                        var sp = Get(e.Sender);
                        if (data != null)
                        {
                            // The session form needs at least three elements; shorter arrays fall
                            // through to the [amount, allowDebt] form.
                            string session = data.Length >= 3 ? data[0] as string : null;
                            if (session != null)
                            {
                                // 按会话累计：只扣新增部分。主动花费不能负债，被动扣费可以。
                                if (sp.spendSession != session)
                                {
                                    sp.spendSession = session;
                                    sp.spendActive = 0;
                                    sp.spendPassive = 0;
                                }
                                // Example: session "s1", coins 50. A report of (10, 3) charges 10
                                // then 3, leaving 37. A later report of (12, 3) charges only the
                                // new 2, leaving 35. A total lower than the stored one charges
                                // nothing and leaves the stored total unchanged.
                                int active = ToInt(data[1]);
                                int passive = ToInt(data[2]);
                                int activeDelta = active - sp.spendActive;
                                int passiveDelta = passive - sp.spendPassive;
                                if (activeDelta > 0)
                                {
                                    // Active spending stops at zero while passive spending may go
                                    // down to -MaxDebt, matching the existing comment's rule.
                                    sp.coins = Mathf.Max(sp.coins - activeDelta, 0);
                                    sp.spendActive = active;
                                }
                                if (passiveDelta > 0)
                                {
                                    sp.coins = Mathf.Max(sp.coins - passiveDelta, -MaxDebt);
                                    sp.spendPassive = passive;
                                }
                            }
                            else if (data.Length >= 2)
                            {
                                int amount = ToInt(data[0]);
                                bool allowDebt = data[1] is bool && (bool)data[1];
                                if (amount > 0)
                                    sp.coins = Mathf.Max(sp.coins - amount, allowDebt ? -MaxDebt : 0);
                            }
                        }
                        else
                        {
                            int amount = ToInt(e.CustomData);
                            if (amount > 0)
                                sp.coins = Mathf.Max(sp.coins - amount, 0);
                        }
                        // The authoritative wallet is pushed back even when nothing was charged,
                        // so the client's display is corrected either way.
                        PushWallet(e.Sender);
                        break;
                    }
                    case Protocol.ClipClaim:
                    {
                        if (data == null) break;
                        // Payload is [token, seconds]; the token is echoed in ClipResult so the
                        // client can match the reply to its request.
                        string tok = data.Length > 0 ? data[0] as string : null;
                        int secs = data.Length > 1 ? ToInt(data[1]) : 0;
                        string msg;
                        bool ok = TryClip(e.Sender, secs, out msg);
                        Send(Protocol.ClipResult, new object[] { tok, ok, Get(e.Sender).coins, msg }, e.Sender);
                        break;
                    }
                    case Protocol.Unlock:
                        if (data != null) HandleUnlock(e.Sender, data);
                        break;
                    case Protocol.Redeem:
                    {
                        if (data == null) break;
                        // Payload is [token, code]; the reply carries the post-redeem balance
                        // whether or not it succeeded.
                        string tok = data[0] as string;
                        string code = data[1] as string;
                        string msg;
                        bool ok = TryRedeem(e.Sender, code, out msg);
                        Send(Protocol.RedeemResult, new object[] { tok, ok, Get(e.Sender).coins, msg }, e.Sender);
                        break;
                    }
                    case Protocol.Report:
                        if (data != null) HandleReport(e.Sender, data);
                        break;
                    case Protocol.Lottery:
                        if (data != null) HandleLottery(e.Sender, data);
                        break;
                    case Protocol.Loan:
                        if (data != null) HandleLoan(e.Sender, data);
                        break;
                    case Protocol.LoanRepay:
                        if (data != null) HandleLoanRepay(e.Sender, data);
                        break;
                    case Protocol.SegmentReset:
                        // This code carries a bare number, the segment index, rather than an
                        // array.
                        if (e.CustomData != null) HandleSegmentReset(e.Sender, ToInt(e.CustomData));
                        break;
                    case Protocol.ShopBuy:
                        if (data != null) HandleShopBuy(e.Sender, data);
                        break;
                    case Protocol.Special:
                        if (data != null) HandleSpecial(e.Sender, data);
                        break;
                    case Protocol.Transfer:
                        if (data != null) HandleTransfer(e.Sender, data);
                        break;
                    case Protocol.PoolClipRequest:
                        if (data != null) HandlePoolClipRequest(e.Sender, data);
                        break;
                    case Protocol.ClipInvalid:
                    {
                        // Missing trailing fields become empty strings, and MarkClipInvalid can
                        // then match the clip by id, by bvid, or through the pool id.
                        if (data != null)
                            MarkClipInvalid(e.Sender,
                                data.Length > 0 ? data[0] as string : "",
                                data.Length > 1 ? data[1] as string : "",
                                data.Length > 2 ? data[2] as string : "");
                        break;
                    }
                    case Protocol.QuestClaim:
                        if (data != null) HandleQuestClaim(e.Sender, data);
                        break;
                    case Protocol.Rating:
                    {
                        // Payload is [clipId, poolId, score]; a missing score defaults to 1, the
                        // middle rating.
                        if (data != null)
                            RecordRating(e.Sender,
                                data.Length > 0 ? data[0] as string : "",
                                data.Length > 1 ? data[1] as string : "",
                                data.Length > 2 ? ToInt(data[2]) : 1);
                        break;
                    }
                    case Protocol.QuotaClaim:
                    {
                        // 观看短片补次数：只能补被分配过且这次运行还没看过的同一个短片。
                        if (data != null) HandleQuotaClaim(e.Sender, data);
                        break;
                    }
                }
            }
            catch (Exception ex) { HostPlugin.Log.LogError("[主机端] 处理事件异常: " + ex); }
        }

        /// <summary>按观看时长给奖励。观看不满要求时不发奖励。冷却防刷。</summary>
        private static bool TryClip(int actor, int watchedSeconds, out string message)
        {
            // Cooldown is checked before duration, and lastClip is set only on success, so failed
            // claims never start a cooldown; a too-short watch returns the default message.
            message = "观看时长不足";
            var p = Get(actor);
            var cfg = HostPlugin.Settings;
            if (Time.unscaledTime - p.lastClip < cfg.clipCooldown)
            {
                message = "短片冷却中";
                return false;
            }
            if (watchedSeconds < Mathf.Max(1, cfg.clipMinWatchSeconds)) return false;
            // 不信任客户端上报的数字，最多按短片总时长 + 10 秒计。
            int cap = Mathf.Max(1, cfg.clipSeconds) + 10;
            if (watchedSeconds > cap) watchedSeconds = cap;
            int amount = cfg.ClipRewardFor(watchedSeconds);
            if (amount <= 0)
            {
                message = "本次观看不满足奖励条件";
                return false;
            }
            p.lastClip = Time.unscaledTime;
            p.coins += amount;
            p.clipsWatched++;
            PushWallet(actor);
            message = "+" + amount + " 金币（观看 " + watchedSeconds + " 秒）";
            return true;
        }

        private static void HandleUnlock(int sender, object[] req)
        {
            // Payload is [token, reason]; a missing or non-string reason fails the check, and the
            // reply still reports the current tier and flags.
            string tok = req[0] as string;
            string reason = req.Length > 1 ? req[1] as string : null;
            PeerState p = Get(sender);
            // The cost defaults to 0 when CostOf finds no price; the balance must cover it, so
            // unlocks never create debt.
            int cost = HostPlugin.Settings.CostOf(reason, 0);
            bool ok = reason != null && CanApply(p, reason) && p.coins >= cost;
            if (ok)
            {
                p.coins -= cost;
                ApplyUnlock(p, reason);
            }
            Send(Protocol.UnlockResult, new object[]
            {
                tok, ok, p.coins,
                ok ? "已解锁" : "校验失败", p.staminaTier, p.flags,
            }, sender);
        }

        /// <summary>
        /// Each flag bit can be bought once (1 sprint, 2 climb, 4 rope, 8 vine, 16 regen); regen is
        /// only sold while staminaRegenLocked is set. These bits must stay in step with
        /// ApplyUnlock.
        /// </summary>
        private static bool CanApply(PeerState p, string reason)
        {
            switch (reason)
            {
                case Reasons.UnlockSprint: return (p.flags & 1) == 0;
                case Reasons.UnlockClimb: return (p.flags & 2) == 0;
                case Reasons.UnlockRope: return (p.flags & 4) == 0;
                case Reasons.UnlockVine: return (p.flags & 8) == 0;
                case Reasons.UnlockStaminaRegen:
                    return HostPlugin.Settings.staminaRegenLocked
                        && (p.flags & 16) == 0;
                case Reasons.StaminaUpgrade:
                    // Example: initial 50, per upgrade 10, max 100. Tiers 0..4 pass (90 < 100) and
                    // tier 5 gives 100, which is not below 100, so at most five upgrades are sold.
                    return HostPlugin.Settings.initialStamina + p.staminaTier * HostPlugin.Settings.staminaPerUpgrade
                           < HostPlugin.Settings.maxStamina;
                default: return false;
            }
        }

        /// <summary>
        /// Sets the same bits CanApply tests; an unknown reason changes nothing.
        /// </summary>
        private static void ApplyUnlock(PeerState p, string reason)
        {
            switch (reason)
            {
                case Reasons.UnlockSprint: p.flags |= 1; break;
                case Reasons.UnlockClimb: p.flags |= 2; break;
                case Reasons.UnlockRope: p.flags |= 4; break;
                case Reasons.UnlockVine: p.flags |= 8; break;
                case Reasons.UnlockStaminaRegen: p.flags |= 16; break;
                case Reasons.StaminaUpgrade: p.staminaTier += 1; break;
            }
        }
        /// <summary>
        /// Any report marks the sender as having the mod. Balance, tier and flags are read from the
        /// client only on the first report; after that the host ledger wins and later reports just
        /// refresh id, position, seen clips and nickname.
        /// </summary>
        private static void HandleReport(int sender, object[] r)
        {
            PeerState p = Get(sender);
            p.hasMod = true;
            p.userId = r.Length > 0 ? r[0] as string : "";
            // An empty user id falls back to "actor:"+number so HostStore always gets a key,
            // though that key changes whenever the actor number changes.
            if (string.IsNullOrEmpty(p.userId)) p.userId = "actor:" + sender;
            p.lastReport = Time.unscaledTime;
            // Called on every report, after userId is settled.
            HostStore.ApplyToPeer(p);
            if (r.Length > 8)
            {
                var peerFp = r[8] as string;
                if (peerFp != null)
                {
                    string hostFp = PoolUtil.Fingerprint(HostPlugin.Settings.pools);
                    // A pool fingerprint mismatch resends the full config only to that sender,
                    // along with a notice, rather than broadcasting to everyone.
                    if (peerFp != hostFp)
                    {
                        Send(Protocol.Notice, "内容池数据与本机不一致，正在重新下发配置。", sender);
                        string pj = HostPlugin.Settings.ToPeerJson();
                        Send(Protocol.CfgSync, new object[] { pj, Protocol.Hash(pj) }, sender);
                    }
                }
            }
            if (r.Length > 7)
            {
                string raw = r[7] as string;
                if (raw != null && raw.Length > 0)
                {
                    // The seen list is comma-separated; empty parts are skipped and only ids new
                    // to this entry are passed to HostStore.NoteSeen.
                    foreach (string part in raw.Split(','))
                    {
                        if (!string.IsNullOrEmpty(part) && p.seenClips.Add(part))
                            HostStore.NoteSeen(p.userId, part);
                    }
                }
            }
            // 封包顺序 [0]userId [1]coins [2]tier [3]flags [4]x [5]y [6]z [7]已看过列表 [8]内容池指纹。
            if (!p.reported)
            {
                // Initial coins are clamped to -MaxDebt..1,000,000 and tier to at least 0; flags
                // are taken as sent.
                p.coins = Mathf.Clamp(ToInt(r.Length > 1 ? r[1] : null), -MaxDebt, 1000000);
                p.staminaTier = Mathf.Max(0, ToInt(r.Length > 2 ? r[2] : null));
                p.flags = ToInt(r.Length > 3 ? r[3] : null);
                p.reported = true;
                p.lastDaily = Time.unscaledTime;
                // Quota starts at quotaInitial, floored at 0, only when quotas are enabled.
                if (HostPlugin.Settings.quotaEnabled) p.quota = Mathf.Max(0, HostPlugin.Settings.quotaInitial);
            }
            if (r.Length > 6)
            {
                // The position is updated only when all three coordinates (indices 4–6) are
                // present.
                p.position = new Vector3(ToFloat(r[4]), ToFloat(r[5]), ToFloat(r[6]));
            }
            // 顺便刷新昵称。
            try
            {
                // The last matching entry in the player list wins; failures leave the old
                // nickname.
                foreach (var pl in PhotonNetwork.PlayerList)
                    if (pl.ActorNumber == sender) p.nickname = pl.NickName;
            }
            catch { }
            // The client receives the authoritative values, which override whatever it reported
            // after the first time.
            PushWallet(sender);
        }
        // ================== 抽奖 / 道具生成 ==================

        private static int ToInt(object o)
        {
            // Null becomes 0 and boxed ints pass straight through; anything else goes through
            // Convert.ToInt32, which rounds doubles half-to-even (2.5 becomes 2) and throws on
            // non-numeric strings, an error OnEvent catches.
            if (o == null) return 0;
            if (o is int) return (int)o;
            return Convert.ToInt32(o);
        }

        private static float ToFloat(object o)
        {
            // Null becomes 0; other values go through Convert.ToSingle, which throws on
            // unconvertible input.
            if (o == null) return 0f;
            return Convert.ToSingle(o);
        }

        /// <summary>
        /// Looked up once when the type initialises: an instance SpawnItemInHand(string), public or
        /// not. If no such method exists this is null and SpawnItemForActor goes straight to the
        /// fallback.
        /// </summary>
        private static readonly MethodInfo SpawnInHandMethod =
            typeof(CharacterItems).GetMethod("SpawnItemInHand",
                BindingFlags.Instance |
                BindingFlags.NonPublic |
                BindingFlags.Public,
                null,
                new[] { typeof(string) },
                null);

        /// <summary>
        /// The ticket may push the balance into debt, down to -MaxDebt; for example with MaxDebt 50
        /// and cost 20, coins -30 can play (ending at -50) but -31 cannot.
        /// </summary>
        private static void HandleLottery(int sender, object[] req)
        {
            string tok = req[0] as string;
            PeerState p = Get(sender);
            var cfg = HostPlugin.Settings;
            if (p.coins - cfg.lotteryCost < -MaxDebt)
            {
                Send(Protocol.LotteryResult, new object[] { tok, false, p.coins, "负债已达上限，无法抽奖" }, sender);
                return;
            }
            p.coins -= cfg.lotteryCost;
            // The seed mixes tick count, sender and token hash, so two requests in the same tick
            // from different players or with different tokens get different rolls.
            var rng = new System.Random(Environment.TickCount * 31 + sender * 17 + (tok ?? "").GetHashCode());
            var prize = cfg.RollPrize(rng);
            string msg;
            // Only an empty prize table refunds the ticket; the reply flag is true in every branch
            // past the debt check.
            if (prize == null)
            {
                msg = "抽奖池为空，已退还费用";
                p.coins += cfg.lotteryCost;
            }
            else if (prize.kind == "coins")
            {
                p.coins += Mathf.Max(0, prize.value);
                msg = "抽中 " + (string.IsNullOrEmpty(prize.label) ? "+" + prize.value + " 金币" : prize.label);
            }
            else if (prize.kind == "debt")
            {
                // Penalty prizes subtract a non-negative value but stop at -MaxDebt.
                p.coins = Mathf.Max(p.coins - Mathf.Max(0, prize.value), -MaxDebt);
                msg = "抽中惩罚 " + (string.IsNullOrEmpty(prize.label) ? "-" + prize.value + " 金币" : prize.label);
            }
            else if (prize.kind == "item")
            {
                msg = SpawnPrizeItem(prize, p) ? "抽中物品：" + prize.item : "抽中物品但生成失败";
            }
            else
            {
                msg = "未知奖品";
            }
            PushWallet(sender);
            Send(Protocol.LotteryResult, new object[] { tok, true, p.coins, msg }, sender);
        }

        /// <summary>
        /// Returns the first character whose PhotonView owner has this actor number, or null if
        /// none matches or the lookup throws.
        /// </summary>
        private static Character FindCharacter(int actor)
        {
            try
            {
                foreach (var c in Character.AllCharacters)
                {
                    if (c != null && c.photonView != null && c.photonView.Owner != null
                        && c.photonView.Owner.ActorNumber == actor)
                        return c;
                }
            }
            catch { }
            return null;
        }

        /// <summary>执行生成（奖池/商店/特殊能力共用）。成功返回 true，message = "已给/生成失败"。</summary>
        private static bool SpawnItemForActor(int actor, string itemName, out string message)
        {
            // The first attempt puts the item in the target's hand through reflection; if that
            // method is unavailable or throws, the item is instead spawned as a room object 0.8
            // units above the character's Center.
            message = "生成失败";
            if (string.IsNullOrEmpty(itemName)) { message = "物品名称为空"; return false; }
            Character target = FindCharacter(actor);
            if (target == null) { message = "找不到目标角色"; return false; }

            // 优先：放进手里
            try
            {
                if (target.refs != null && target.refs.items != null && SpawnInHandMethod != null)
                {
                    // Exceptions thrown inside the invoked method arrive wrapped by reflection and
                    // are only logged, so the fallback below runs.
                    SpawnInHandMethod.Invoke(target.refs.items, new object[] { itemName });
                    message = "已把 " + itemName + " 放进手里";
                    return true;
                }
            }
            catch (Exception e) { HostPlugin.Log.LogWarning("[主机端] 放进手里失败: " + e.Message); }

            // 备用：在脚下生成可拾取物
            try
            {
                PhotonNetwork.InstantiateItemRoom(itemName,
                    target.Center + Vector3.up * 0.8f, Quaternion.identity, true);
                message = "已在脚下生成 " + itemName;
                return true;
            }
            catch (Exception e)
            {
                message = "生成失败：" + e.Message;
                HostPlugin.Log.LogError("[主机端] 生成物品失败: " + e);
                return false;
            }
        }

        private static bool SpawnPrizeItem(PrizeEntry prize, PeerState p)
        {
            // Requires a non-empty item name and master status; success is logged with the
            // winner's actor number.
            if (string.IsNullOrEmpty(prize.item) || !IsMaster) return false;
            string msg;
            bool ok = SpawnItemForActor(p.actor, prize.item, out msg);
            if (ok) HostPlugin.Log.LogInfo("[主机端] 抽奖物品：" + msg + "（玩家 #" + p.actor + "）");
            return ok;
        }
        // ================== 拾取道具 / 商店 / 特殊能力 ==================

        /// <summary>房主扣除捡起物品的费用，余额不足时拒绝。</summary>
        public static bool TryHostPickup(int actor, out string message)
        {
            // Returns true, meaning the pickup is allowed, whenever charging doesn't apply: mod
            // inactive, not master, feature disabled, the local character in the airport, the host
            // picking up with chargeHost off, or a cost of 0.
            message = "";
            if (!ModRuntime.Active) return true;
            var cfg = HostPlugin.Settings;
            if (!IsMaster || !cfg.enabled) return true;
            try
            {
                if (Character.localCharacter != null && Character.localCharacter.inAirport) return true;
            }
            catch { }
            if (actor == LocalActor && !cfg.chargeHost) return true;
            int cost = Mathf.Max(0, cfg.pickupCost);
            if (cost <= 0) return true;
            PeerState p = Get(actor);
            // Pickups never create debt: a balance below the cost refuses the pickup without
            // charging.
            if (p.coins < cost)
            {
                message = "捡起物品需要 " + cost + " 币，余额不足";
                return false;
            }
            p.coins -= cost;
            PushWalletIfRemote(actor);
            return true;
        }

        /// <summary>
        /// Only enabled shop entries match the id. The price is charged first, then the item is
        /// spawned, and the charge is refunded if spawning fails, so the wallet is pushed in both
        /// outcomes.
        /// </summary>
        public static bool TryBuyItem(int actor, string itemId, out string message)
        {
            var cfg = HostPlugin.Settings;
            if (!cfg.shopEnabled) { message = "房主没有开启道具商店"; return false; }
            ShopItem it = null;
            if (cfg.shopItems != null)
                it = cfg.shopItems.Find(x => x != null && x.id == itemId && x.enabled);
            if (it == null) { message = "商品不存在或已下架"; return false; }
            PeerState p = Get(actor);
            // A negative price is treated as 0, so the item is free rather than paying the buyer.
            int cost = Mathf.Max(0, it.price);
            if (p.coins < cost) { message = "余额不足（需要 " + cost + "）"; return false; }
            if (cost > 0) p.coins -= cost;
            string msg;
            if (!SpawnItemForActor(actor, it.item, out msg))
            {
                if (cost > 0) p.coins += cost;
                PushWalletIfRemote(actor);
                message = "生成失败，已退款：" + msg;
                return false;
            }
            PushWalletIfRemote(actor);
            message = "已购买 " + it.name + "（-" + cost + "）";
            return true;
        }

        /// <summary>
        /// Seeds the host entry first so the purchase is checked against the host's real balance,
        /// then mirrors the result locally.
        /// </summary>
        public static bool LocalBuyItem(string itemId, out string message)
        {
            EnsureSelfLedger();
            bool ok = TryBuyItem(LocalActor, itemId, out message);
            SyncLocalWallet();
            return ok;
        }

        private static void HandleShopBuy(int sender, object[] req)
        {
            // Payload is [token, itemId]; the reply carries the balance after any refund.
            string tok = req.Length > 0 ? req[0] as string : null;
            string itemId = req.Length > 1 ? req[1] as string : null;
            string msg;
            bool ok = TryBuyItem(sender, itemId, out msg);
            Send(Protocol.ShopBuyResult, new object[] { tok, ok, Get(sender).coins, msg }, sender);
        }

        /// <summary>
        /// Validates the kind and its toggle and computes the cost, then charges, performs the
        /// action, and refunds if the action failed. A null or unrecognised kind returns "unknown"
        /// before anything is charged.
        /// </summary>
        public static bool TrySpecial(int actor, string kind, int targetActor, string itemName, out string message)
        {
            message = "";
            var cfg = HostPlugin.Settings;
            if (!cfg.specialEnabled) { message = "房主没有开启特殊能力"; return false; }

            int cost;
            int extra = 0; // 秒数（飞行/体力）
            if (kind == "teleport")
            {
                if (!cfg.specialTeleportEnabled) { message = "房主没有开启传送"; return false; }
                // Teleport checks that the target is present before charging and again just before
                // acting, in case the target left in between.
                if (FindCharacter(targetActor) == null) { message = "目标玩家不在场"; return false; }
                cost = Mathf.Max(0, cfg.specialTeleportCost);
            }
            else if (kind == "fly")
            {
                if (!cfg.specialFlyEnabled) { message = "房主没有开启飞行"; return false; }
                cost = Mathf.Max(0, cfg.specialFlyCost);
                // Durations have a minimum of 1 s; for fly and stamina the host only charges and
                // reports the seconds.
                extra = Mathf.Max(1, cfg.specialFlySeconds);
            }
            else if (kind == "stamina")
            {
                if (!cfg.specialStaminaEnabled) { message = "房主没有开启无限体力"; return false; }
                cost = Mathf.Max(0, cfg.specialStaminaCost);
                extra = Mathf.Max(1, cfg.specialStaminaSeconds);
            }
            else if (kind == "spawn")
            {
                if (!cfg.specialSpawnItemEnabled) { message = "房主没有开启生成物品"; return false; }
                if (string.IsNullOrEmpty(itemName)) { message = "物品名称为空"; return false; }
                cost = Mathf.Max(0, cfg.specialSpawnItemCost);
            }
            else
            {
                message = "未知操作";
                return false;
            }

            PeerState p = Get(actor);
            // Specials never create debt; the balance must cover the cost.
            if (p.coins < cost) { message = "余额不足（需要 " + cost + "）"; return false; }
            if (cost > 0) p.coins -= cost;

            bool ok = true;
            if (kind == "teleport")
            {
                Character from = FindCharacter(actor);
                Character to = FindCharacter(targetActor);
                if (from == null || to == null) { ok = false; message = "角色不存在"; }
                else
                {
                    try
                    {
                        // The requester's own PhotonView calls WarpPlayerRPC on all clients with
                        // the target's Center and true.
                        from.photonView.RPC("WarpPlayerRPC",
                            Photon.Pun.RpcTarget.All,
                            to.Center, true);
                        message = "已传送到 " + to.characterName;
                    }
                    catch (Exception e) { ok = false; message = "传送失败：" + e.Message; }
                }
            }
            else if (kind == "fly")
                message = "飞行 " + extra + " 秒"; // 实际效果在客户端执行
            else if (kind == "stamina")
                message = "无限体力 " + extra + " 秒"; // 实际效果在客户端执行
            else if (kind == "spawn")
            {
                string msg;
                ok = SpawnItemForActor(actor, itemName, out msg);
                message = ok ? "已发放 " + itemName : msg;
            }

            // The refund applies to a failed teleport or spawn; fly and stamina always count as
            // succeeded.
            if (!ok && cost > 0) p.coins += cost;
            PushWalletIfRemote(actor);
            return ok;
        }

        /// <summary>
        /// Host version of TrySpecial, charged against the host's ledger entry and mirrored into
        /// local state.
        /// </summary>
        public static bool LocalSpecial(string kind, int targetActor, string itemName, out string message)
        {
            EnsureSelfLedger();
            bool ok = TrySpecial(LocalActor, kind, targetActor, itemName, out message);
            SyncLocalWallet();
            return ok;
        }

        private static void HandleSpecial(int sender, object[] req)
        {
            string tok = req.Length > 0 ? req[0] as string : null;
            string kind = req.Length > 1 ? req[1] as string : null;
            // Payload is [token, kind, targetActor, itemName]; a missing target becomes -1, which
            // only teleport uses.
            int target = req.Length > 2 ? ToInt(req[2]) : -1;
            string extra = req.Length > 3 ? req[3] as string : null;
            string msg;
            bool ok = TrySpecial(sender, kind, target, extra, out msg);
            Send(Protocol.SpecialResult, new object[] { tok, ok, Get(sender).coins, msg }, sender);
        }

        private static void PushWalletIfRemote(int actor)
        {
            // The host's entry goes to SyncLocalWallet and any other actor gets a WalletSync and
            // Profile event.
            if (actor == LocalActor) SyncLocalWallet(); else PushWallet(actor);
        }
        /// <summary>玩家互转金币（以房主账本为权威）。</summary>
        private static void HandleTransfer(int sender, object[] req)
        {
            string tok = req.Length > 0 ? req[0] as string : null;
            int target = req.Length > 1 ? ToInt(req[1]) : -1;
            int amount = req.Length > 2 ? ToInt(req[2]) : 0;
            var p = Get(sender);

            // The sender cannot target itself and the amount must be positive; the checks run in
            // this order so the cheapest rejections come first.
            if (target < 0 || target == sender || amount <= 0)
            {
                Send(Protocol.TransferResult, new object[] { tok, false, p.coins, "参数无效" }, sender);
                return;
            }
            // The target must already have a ledger entry; using Get here would create an empty
            // one for any number sent.
            if (!Peers.ContainsKey(target))
            {
                // 对方不在账本里（可能是房主本人，或刚离开）
                Send(Protocol.TransferResult, new object[] { tok, false, p.coins, "对方不在账本中（可能是房主或已离开）" }, sender);
                return;
            }
            // Transfers never create debt: the full amount must be covered.
            if (p.coins < amount)
            {
                Send(Protocol.TransferResult, new object[] { tok, false, p.coins, "余额不足" }, sender);
                return;
            }
            p.coins -= amount;
            Get(target).coins += amount;
            PushWallet(sender);
            PushWallet(target);
            // A roster is broadcast right away so everyone sees both new balances without waiting
            // for the 5 s roster tick.
            BroadcastRoster();
            Send(Protocol.TransferResult, new object[] { tok, true, p.coins, "已转账 " + amount + " 给 #" + target }, sender);
        }

        // ================== 信用 / 贷款（房主权威）==================

        private static void HandleLoan(int sender, object[] req)
        {
            // The wallet is pushed whether or not the loan succeeded, then LoanResult carries
            // [token, ok, coins, message].
            string tok = req[0] as string;
            string msg;
            bool ok = TryBorrow(sender, out msg);
            PeerState p = Get(sender);
            PushWallet(sender);
            Send(Protocol.LoanResult, new object[] { tok, ok, p.coins, msg }, sender);
        }

        public static bool TryBorrow(int actor, out string message)
        {
            var cfg = HostPlugin.Settings;
            var p = Get(actor);
            // Any outstanding debt blocks borrowing, so each player has at most one loan at a
            // time.
            if (p.loanDebt > 0)
            {
                // 每人最多一笔贷款，还清才能再贷。
                message = "还有未还贷款 " + p.loanDebt + "，请先还清";
                return false;
            }
            // The credit check applies only while credit is enabled; otherwise any player past the
            // debt and cooldown checks may borrow.
            if (cfg.creditEnabled && p.credit < Mathf.Max(0, cfg.creditMin))
            {
                message = "信用分不足（" + p.credit + "，需要 " + cfg.creditMin + "）";
                return false;
            }
            int cooldown = Mathf.Max(0, cfg.loanCooldownSeconds);
            // The cooldown runs on unscaled game time since the last loan; the remainder is
            // rounded up, so 0.2 s left shows as 1.
            if (Time.unscaledTime - p.lastLoan < cooldown)
            {
                int left = Mathf.CeilToInt(cooldown - (Time.unscaledTime - p.lastLoan));
                message = "贷款冷却中，还需 " + left + " 秒";
                return false;
            }
            int amount = Mathf.Max(1, cfg.loanAmount);
            // Example: 100 at 15% gives interest 15 and a debt of 115. Mathf.RoundToInt rounds
            // halves to even, so 5 at 10% (0.5) gives 0.
            int interest = Mathf.RoundToInt(amount * Mathf.Max(0, cfg.loanInterestPercent) / 100f);
            int term = Mathf.Max(30, cfg.loanTermSeconds);
            p.coins += amount;
            p.loanDebt = amount + interest;
            // The due date is wall-clock Unix seconds, unlike the cooldown, so TickLoans compares
            // it against UtcNow.
            p.loanDueUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + term;
            p.overdueCount = 0;
            p.lastLoan = Time.unscaledTime;
            // Loan state is committed to HostStore right away.
            HostStore.Commit(p);
            message = "贷款到账 +" + amount + "，应还 " + p.loanDebt + "（" + term + " 秒内）";
            return true;
        }

        public static bool TryRepay(int actor, int amount, out string message)
        {
            var cfg = HostPlugin.Settings;
            var p = Get(actor);
            if (p.loanDebt <= 0)
            {
                message = "没有未还贷款";
                return false;
            }
            // An amount of 0 or below, or more than the debt, means "repay everything"; for
            // example debt 115 with amount 0 repays 115, and with amount 50 leaves 65.
            if (amount <= 0 || amount > p.loanDebt) amount = p.loanDebt;
            // Repayment must come from a positive balance large enough for the amount; it cannot
            // push the player into debt.
            if (p.coins < amount)
            {
                message = "余额不足（还款不能用负债），需要 " + amount + "，余额 " + p.coins;
                return false;
            }
            p.coins -= amount;
            p.loanDebt -= amount;
            if (p.loanDebt <= 0)
            {
                p.loanDebt = 0;
                p.loanDueUtc = 0;
                p.overdueCount = 0;
                // Credit is raised only on full payoff and capped at creditMax, or 1 if that
                // setting is below 1.
                if (cfg.creditEnabled)
                    p.credit = Mathf.Clamp(p.credit + Mathf.Max(0, cfg.creditRepayReward), 0,
                        Mathf.Max(1, cfg.creditMax));
                message = "贷款已还清" + (cfg.creditEnabled ? "，信用分 +" + Mathf.Max(0, cfg.creditRepayReward) : "");
            }
            else
            {
                message = "已还款 " + amount + "，剩余 " + p.loanDebt;
            }
            HostStore.Commit(p);
            return true;
        }

        private static void HandleLoanRepay(int sender, object[] req)
        {
            // Payload is [token, amount]; the reply reuses the LoanResult code also used by
            // borrowing.
            string tok = req.Length > 0 ? req[0] as string : null;
            int amount = req.Length > 1 ? ToInt(req[1]) : 0;
            string msg;
            bool ok = TryRepay(sender, amount, out msg);
            var p = Get(sender);
            PushWallet(sender);
            Send(Protocol.LoanResult, new object[] { tok, ok, p.coins, msg }, sender);
        }

        /// <summary>换层：清解锁（每段都是新地图，体现"换地图道具就没了"）。</summary>
        private static void HandleSegmentReset(int sender, int segment)
        {
            // Only unlock bits and stamina tier reset; coins and loans are untouched, and the
            // segment number is only logged.
            if (!HostPlugin.Settings.resetEverySegment) return;
            var p = Get(sender);
            p.flags = 0;
            p.staminaTier = 0;
            PushWallet(sender);
            PushProfile(sender);
            HostPlugin.Log.LogInfo("[主机端] 玩家 #" + sender + " 进入新地图段（" + segment + "），解锁位已回锁。");
        }
        /// <summary>
        /// Host version of the segment reset; it shares the same setting gate.
        /// </summary>
        public static void LocalSegmentReset(int segment)
        {
            if (!HostPlugin.Settings.resetEverySegment) return;
            EnsureSelfLedger();
            var p = LocalPeer;
            p.flags = 0;
            p.staminaTier = 0;
            SyncLocalWallet();
        }
        /// <summary>逾期扣信用 + 自动扣款。</summary>
        private static void TickLoans()
        {
            // Deadlines use wall-clock UTC seconds, while term and grace periods have a 30 s
            // minimum.
            var cfg = HostPlugin.Settings;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            int term = Mathf.Max(30, cfg.loanTermSeconds);
            int grace = Mathf.Max(30, cfg.loanOverdueGraceSeconds);
            int penalty = Mathf.Max(0, cfg.creditOverduePenalty);
            foreach (var kv in Peers)
            {
                var p = kv.Value;
                // Only reported players with outstanding debt are processed.
                if (p == null || !p.reported || p.loanDebt <= 0) continue;
                if (p.loanDueUtc <= 0)
                {
                    // A debt without a due date gets a fresh full term instead of being treated as
                    // overdue at once.
                    p.loanDueUtc = now + term; // 没有期限的欠款补一个还款期限
                    HostStore.Commit(p);
                    continue;
                }
                if (now <= p.loanDueUtc) continue;

                // Each overdue hit pushes the deadline out by the grace period, so penalties
                // repeat once per grace period until the debt is cleared.
                p.overdueCount++;
                p.lastOverdueUtc = now;
                p.loanDueUtc = now + grace;
                if (cfg.creditEnabled) p.credit = Mathf.Max(0, p.credit - penalty);
                // Example: debt 115 and coins 40. Auto-collect takes 40, leaving coins 0 and debt
                // 75; a zero or negative balance is never drawn further.
                if (cfg.loanAutoCollect && p.coins > 0)
                {
                    int take = Mathf.Min(p.loanDebt, p.coins);
                    p.coins -= take;
                    p.loanDebt -= take;
                }
                if (p.loanDebt <= 0)
                {
                    p.loanDebt = 0;
                    p.loanDueUtc = 0;
                    p.overdueCount = 0;
                }
                // Committed and pushed on every overdue hit, and the player is notified with the
                // remaining debt.
                HostStore.Commit(p);
                PushWallet(kv.Key);
                Notice(kv.Key, "贷款逾期：信用分 -" + penalty + "，剩余欠款 " + p.loanDebt
                    + (cfg.loanAutoCollect ? "（已自动从余额扣款）" : ""));
                HostPlugin.Log.LogInfo("[主机端] 玩家 #" + kv.Key + " 贷款逾期，信用分 " + p.credit + "，欠款 " + p.loanDebt);
            }
        }
        private static void ResetForNewRun()
        {
            bool clearCoins = HostPlugin.Settings.resetCoinsEachRun;
            // Iterates a copy of the keys; each peer loses unlocks, grant records and its
            // quota-charged clip id, while seen clips, credit and loans are kept.
            foreach (int actor in new List<int>(Peers.Keys))
            {
                var p = Get(actor);
                if (p == null) continue;
                p.flags = 0;
                p.staminaTier = 0;
                p.grantedClips.Clear();
                p.grantedAt.Clear();
                p.quotaClipId = "";
                if (clearCoins) p.coins = 0;
                PushWallet(actor);
            }
            // The host's entry is reset again through LocalPeer, which also creates it if Peers
            // didn't have it.
            var lp = LocalPeer;
            lp.flags = 0;
            lp.staminaTier = 0;
            lp.grantedClips.Clear(); lp.grantedAt.Clear(); lp.quotaClipId = "";
            if (clearCoins) lp.coins = 0;
            SyncLocalWallet();
            // Only a coin wipe is announced to everyone; an unlock reset alone is just logged.
            if (clearCoins)
                Send(Protocol.Notice, "[主机] 新的一局开始：金币已清零。", -2);
            HostPlugin.Log.LogInfo("[主机端] 新的一局开始（RunId=" + _lastRunId +
                "），金币清零=" + clearCoins + "，付费解锁已重置。");
        }
        // =================== 系统玩家（本机房主自己）===================

        /// <summary>房主本机自己的账户。</summary>
        public static PeerState LocalPeer { get { EnsureSelfLedger(); return Get(LocalActor); } }

        /// <summary>
        /// Copies the host's ledger entry into client-side state, matching what a remote player
        /// would receive through WalletSync and Profile; quota becomes -1 when quotas are off.
        /// </summary>
        private static void SyncLocalWallet()
        {
            var p = LocalPeer;
            ClientWallet.ApplyAuthoritative(p.coins, p.staminaTier, p.flags);
            ClientState.Quota = HostPlugin.Settings.quotaEnabled ? p.quota : -1;
            ClientState.Credit = p.credit;
            ClientState.LoanDebt = p.loanDebt;
            ClientState.LoanDueUtc = p.loanDueUtc;
            ClientState.OverdueCount = p.overdueCount;
        }

        /// <summary>
        /// Immediate charge with no session tracking; non-positive amounts are ignored and the
        /// floor is 0 or -MaxDebt depending on allowDebt.
        /// </summary>
        public static void LocalSpend(int amount, bool allowDebt)
        {
            if (amount <= 0) return;
            var p = LocalPeer;
            p.coins = Mathf.Max(p.coins - amount, allowDebt ? -MaxDebt : 0);
            SyncLocalWallet();
        }

        /// <summary>
        /// Host clip reward through the same TryClip rules, including cooldown and the duration
        /// cap.
        /// </summary>
        public static bool LocalClip(int watchedSeconds, out string message)
        {
            EnsureSelfLedger();
            bool ok = TryClip(LocalActor, watchedSeconds, out message);
            SyncLocalWallet();
            return ok;
        }

        /// <summary>
        /// Applies the same rules as HandleUnlock for the host: must be applicable and fully
        /// covered by the balance, with no debt.
        /// </summary>
        public static bool LocalUnlock(string reason, out string message)
        {
            EnsureSelfLedger();
            var p = LocalPeer;
            int cost = HostPlugin.Settings.CostOf(reason, 0);
            if (!CanApply(p, reason)) { message = "已解锁或不可解锁"; return false; }
            if (p.coins < cost) { message = "余额不足"; return false; }
            p.coins -= cost;
            ApplyUnlock(p, reason);
            SyncLocalWallet();
            message = "已解锁";
            return true;
        }
        // ================== 内容池 / 看短片补次数 ==================

        private static ClipPool FindPool(HostConfig cfg, string poolId)
        {
            // An empty or missing pool list triggers EnsurePools once; then the first pool with a
            // matching id is returned.
            if (cfg.pools == null || cfg.pools.Count == 0) HostPlugin.EnsurePools();
            if (cfg.pools == null || string.IsNullOrEmpty(poolId)) return null;
            for (int i = 0; i < cfg.pools.Count; i++)
                if (cfg.pools[i] != null && cfg.pools[i].id == poolId) return cfg.pools[i];
            return null;
        }

        /// <summary>按短片 id 或 bvid 在所有池中查找其所属内容池。</summary>
        private static ClipPool FindPoolByClip(HostConfig cfg, string clipId, string bvid)
        {
            // Returns the first pool holding a clip that matches by id or by bvid; empty search
            // keys never match.
            if (cfg.pools == null) return null;
            for (int i = 0; i < cfg.pools.Count; i++)
            {
                var pl = cfg.pools[i];
                if (pl == null || pl.clips == null) continue;
                for (int j = 0; j < pl.clips.Count; j++)
                {
                    var c = pl.clips[j];
                    if (c == null) continue;
                    if (!string.IsNullOrEmpty(clipId) && c.id == clipId) return pl;
                    if (!string.IsNullOrEmpty(bvid) && c.bvid == bvid) return pl;
                }
            }
            return null;
        }

        /// <summary>标记短片失效：从池里永久移除、记入 removedBvids、发还次数、广播刷新。</summary>
        public static void MarkClipInvalid(int actor, string clipId, string poolId, string bvid)
        {
            // The pool is resolved by id first and then by clip; the first clip matching either id
            // or bvid is removed for good, its bvid is added once to removedBvids, grants and
            // quota charges for it are cleared for everyone, then settings are saved and
            // rebroadcast.
            if (!IsMaster) return;
            var cfg = HostPlugin.Settings;
            var pool = FindPool(cfg, poolId);
            if (pool == null) pool = FindPoolByClip(cfg, clipId, bvid);
            if (pool == null || pool.clips == null) return;

            ClipEntry target = null;
            for (int i = 0; i < pool.clips.Count; i++)
            {
                var c = pool.clips[i];
                if (c == null) continue;
                if (!string.IsNullOrEmpty(clipId) && c.id == clipId) { target = c; break; }
                if (!string.IsNullOrEmpty(bvid) && c.bvid == bvid) { target = c; break; }
            }
            if (target == null) return;

            pool.clips.Remove(target);
            if (!string.IsNullOrEmpty(target.bvid))
            {
                if (cfg.removedBvids == null) cfg.removedBvids = new List<string>();
                if (!cfg.removedBvids.Contains(target.bvid)) cfg.removedBvids.Add(target.bvid);
            }

            // 清掉所有人身上的同一短片占位，避免反复要一个已删除的短片。
            foreach (var kv in Peers)
            {
                // Removing the grant stops quest and quota claims for the deleted clip, and
                // RefundQuota gives back any quota spent on it.
                kv.Value.grantedClips.Remove(target.id);
                kv.Value.grantedAt.Remove(target.id);
                RefundQuota(kv.Value, target.id, kv.Key);
            }
            var local = LocalPeer;
            local.grantedClips.Remove(target.id);
            local.grantedAt.Remove(target.id);
            RefundQuota(local, target.id, LocalActor);

            // Pools and settings are saved before the context reload and broadcast, so what is
            // sent matches what is stored. A throttled broadcast is retried by Tick.
            HostPlugin.SavePools();
            HostPlugin.Save();
            try { ModContext.ReloadHostConfig(); } catch { }
            BroadcastConfig(true);
            HostPlugin.Log.LogWarning("[模组] 短片 " + target.id + "（" + target.bvid + "）已失效，已从池 " + pool.id + " 移除。");
            // A negative actor means no one to notify; otherwise the reporter is told the clip was
            // replaced.
            if (actor >= 0) Notice(actor, "该短片视频已失效，已自动移除，正在换一条。");
        }

        /// <summary>失效短片之前发出的观看次数不应被白白烧掉。</summary>
        private static void RefundQuota(PeerState p, string clipId, int actor)
        {
            // Refunds only when this peer's last quota-charged clip is the removed one, and clears
            // that marker even when quotas are off.
            if (p == null || string.IsNullOrEmpty(clipId) || p.quotaClipId != clipId) return;
            var cfg = HostPlugin.Settings;
            p.quotaClipId = "";
            if (!cfg.quotaEnabled) return;
            int max = Mathf.Max(1, cfg.quotaMax);
            // Example: quota 2 and max 3 gives 3; quota -1 counts as 0, giving 1. The result never
            // exceeds max.
            p.quota = Mathf.Min(max, Mathf.Max(0, p.quota) + 1);
            if (actor == LocalActor) SyncLocalWallet();
            else if (actor > 0) PushWallet(actor);
        }

        // ================== 登机结算 ==================

        /// <summary>
        /// 登机结算，触发时当场执行：资产前 N 名可登机，其余按设置击倒；
        /// 要求无负债时，负债者直接击倒。
        /// </summary>
        public static void SettleEndGate()
        {
            // Runs only with the mod active, the gate enabled and master status; ranking uses
            // ledger coins, with Get creating zero-balance entries for owners not yet in the
            // ledger.
            if (!ModRuntime.Active) return;
            var cfg = HostPlugin.Settings;
            if (!cfg.endGateEnabled || !IsMaster) return;
            try
            {
                var list = new List<KeyValuePair<Character, int>>();
                foreach (Character c in Character.AllCharacters)
                {
                    if (c == null || c.isBot || c.photonView == null || c.photonView.Owner == null) continue;
                    var ps = Get(c.photonView.Owner.ActorNumber);
                    // With endRequireNoDebt set, any negative balance is handled on the spot and
                    // excluded from the ranking.
                    if (cfg.endRequireNoDebt && ps.coins < 0) { KillIfNeeded(c); continue; }
                    list.Add(new KeyValuePair<Character, int>(c, ps.coins));
                }
                // Example: coins [300, 120, 120] and topN 2 means index 2 is handled. List.Sort is
                // not stable, so which of the tied players ends up past the cut is not fixed.
                list.Sort((a, b) => b.Value.CompareTo(a.Value));
                int allowed = Mathf.Max(1, cfg.endTopN);
                for (int i = allowed; i < list.Count; i++) KillIfNeeded(list[i].Key);
                HostPlugin.Log.LogInfo("[主机端] 登机结算：可登机 " + Mathf.Min(allowed, list.Count) +
                                     " 人，其余 " + Mathf.Max(0, list.Count - allowed) + " 人被留下。");
                Send(Protocol.Notice, "[主机] 登机结算完成：资产前 " + allowed + " 名可登机。", -2);
                BroadcastRoster();
            }
            catch (Exception e) { HostPlugin.Log.LogError("[主机端] 登机结算失败: " + e.Message); }
        }

        /// <summary>
        /// Does nothing unless endKillOthers is set; otherwise it sends RPCA_Die to all clients
        /// through the character's PhotonView.
        /// </summary>
        private static void KillIfNeeded(Character c)
        {
            if (!HostPlugin.Settings.endKillOthers || c == null || c.photonView == null) return;
            try { c.photonView.RPC("RPCA_Die", Photon.Pun.RpcTarget.All); }
            catch (Exception e) { HostPlugin.Log.LogWarning("[主机端] 击杀失败: " + e.Message); }
        }
        // ================== 内容池：发一段短片 ==================
        /// <summary>本机就是房主，直接在本地算，不走网络回路。</summary>
        public static PoolClipInfo LocalPoolClip(string poolId)
        {
            // The quota pool id is redirected to the refill pool, "pool_net" when unset. Refill
            // requests are refused when quota is full, and normal pools consume one quota per
            // clip.
            var o = new PoolClipInfo();
            var cfg = HostPlugin.Settings;

            bool quotaPool = poolId == PoolUtil.QuotaPoolId;
            if (quotaPool)
            {
                if (!cfg.quotaEnabled) { o.msg = "房主没有开启观看次数"; return o; }
                if (!cfg.quotaRefillEnabled) { o.msg = "房主已关闭「看短片补充次数」"; return o; }
                var qp = LocalPeer;
                // quotaMax is raised to at least 1, so with quotaMax 0 a quota of 1 already counts
                // as full; a negative quota never counts as full.
                if (qp.quota >= 0 && qp.quota >= Mathf.Max(1, cfg.quotaMax))
                { o.msg = "观看次数已满（" + cfg.quotaMax + "）"; return o; }
                poolId = string.IsNullOrEmpty(cfg.quotaRefillPool) ? "pool_net" : cfg.quotaRefillPool;
            }

            var pool = FindPool(cfg, poolId);
            if (pool == null || pool.clips == null || pool.clips.Count == 0)
            { o.msg = "内容池不存在或为空"; return o; }

            var p = LocalPeer;
            if (!quotaPool && cfg.quotaEnabled)
            {
                // A negative quota is initialised to quotaInitial, floored at 0, before the check.
                if (p.quota < 0) p.quota = Mathf.Max(0, cfg.quotaInitial);
                if (p.quota <= 0) { o.msg = "观看次数不足，请先补充"; return o; }
            }

            var candidates = new List<ClipEntry>();
            foreach (var c in pool.clips)
            {
                if (c == null || (string.IsNullOrEmpty(c.bvid) && string.IsNullOrEmpty(c.file))) continue;
                // Seen entries are keyed "pool|clip" using the resolved pool id, while grants are
                // keyed by clip id alone; both exclude the clip from the draw.
                if (p.seenClips.Contains(pool.id + "|" + c.id) || p.grantedClips.Contains(c.id)) continue;
                candidates.Add(c);
            }
            if (candidates.Count == 0) { o.msg = "这个池没有可用 BV，或已全部看过"; return o; }

            var rng = new System.Random(Guid.NewGuid().GetHashCode());
            var pick = PoolUtil.PickWeighted(candidates, rng);
            if (pick == null) { o.msg = "内容池为空"; return o; }
            // The grant time recorded here is what TryGrantQuest and TryGrantQuota later use to
            // check the reported watch time.
            p.grantedClips.Add(pick.id);
            p.grantedAt[pick.id] = Time.unscaledTime;
            if (!quotaPool && cfg.quotaEnabled && p.quota > 0)
            {
                p.quota--;
                // Remembering which clip consumed the quota lets RefundQuota return it if the clip
                // is later marked invalid.
                p.quotaClipId = pick.id;
                SyncLocalWallet();
            }

            o.ok = true;
            o.clipId = pick.id;
            o.file = pick.file;
            o.bvid = pick.bvid ?? "";
            o.quality = pool.quality;
            o.archive = pool.archive;
            o.seconds = Mathf.RoundToInt(pick.seconds);
            o.coins = pool.coins;
            return o;
        }

        /// <summary>
        /// Same selection rules as LocalPoolClip but answered over the network. Failure replies
        /// have 8 fields ending in a message; success replies have 10 fields with an empty message
        /// at index 7, followed by bvid and quality.
        /// </summary>
        private static void HandlePoolClipRequest(int sender, object[] req)
        {
            string tok = req.Length > 0 ? req[0] as string : null;
            string poolId = req.Length > 1 ? req[1] as string : null;
            var cfg = HostPlugin.Settings;

            bool quotaPool = poolId == PoolUtil.QuotaPoolId;
            if (quotaPool)
            {
                if (!cfg.quotaEnabled)
                {
                    Send(Protocol.PoolClipResult, new object[] { tok, false, "", "", 0, 0, "", "房主没有开启观看次数" }, sender);
                    return;
                }
                if (!cfg.quotaRefillEnabled)
                {
                    Send(Protocol.PoolClipResult, new object[] { tok, false, "", "", 0, 0, "", "房主已关闭「看短片补充次数」" }, sender);
                    return;
                }
                var qp = Get(sender);
                if (qp.quota >= 0 && qp.quota >= Mathf.Max(1, cfg.quotaMax))
                {
                    Send(Protocol.PoolClipResult, new object[] { tok, false, "", "", 0, 0, "", "观看次数已满（" + cfg.quotaMax + "）" }, sender);
                    return;
                }
                poolId = string.IsNullOrEmpty(cfg.quotaRefillPool) ? "pool_net" : cfg.quotaRefillPool;
            }

            var pool = FindPool(cfg, poolId);
            if (pool == null || pool.clips == null || pool.clips.Count == 0)
            {
                Send(Protocol.PoolClipResult, new object[] { tok, false, "", "", 0, 0, "", "内容池不存在或为空：" + poolId }, sender);
                return;
            }

            var p = Get(sender);
            if (!quotaPool && cfg.quotaEnabled)
            {
                if (p.quota < 0) p.quota = Mathf.Max(0, cfg.quotaInitial);
                if (p.quota <= 0)
                {
                    Send(Protocol.PoolClipResult, new object[] { tok, false, "", "", 0, 0, "", "观看次数不足，请先补充" }, sender);
                    return;
                }
            }

            var candidates = new List<ClipEntry>();
            foreach (var c in pool.clips)
            {
                if (c == null || (string.IsNullOrEmpty(c.bvid) && string.IsNullOrEmpty(c.file))) continue;
                string key = pool.id + "|" + c.id;
                if (p.seenClips.Contains(key) || p.grantedClips.Contains(c.id)) continue;
                candidates.Add(c);
            }
            if (candidates.Count == 0)
            {
                Send(Protocol.PoolClipResult, new object[] { tok, false, "", "", 0, 0, "", "这个池没有可用 BV，或已全部看过" }, sender);
                return;
            }
            var rng = new System.Random(Guid.NewGuid().GetHashCode());
            var pick = PoolUtil.PickWeighted(candidates, rng);
            if (pick == null) { Send(Protocol.PoolClipResult, new object[] { tok, false, "", "", 0, 0, "", "内容池为空" }, sender); return; }
            p.grantedClips.Add(pick.id);
            p.grantedAt[pick.id] = Time.unscaledTime;
            if (!quotaPool && cfg.quotaEnabled && p.quota > 0)
            {
                p.quota--;
                p.quotaClipId = pick.id;
                PushWallet(sender);
            }
            // A negative pool coin value is sent as 0.
            int coins = pool.coins > 0 ? pool.coins : 0;
            Send(Protocol.PoolClipResult, new object[]
            {
                tok, true, pick.id, pick.file, Mathf.RoundToInt(pick.seconds), coins,
                pool.archive ?? "", "", pick.bvid ?? "", pool.quality,
            }, sender);
        }

        /// <summary>
        /// With a clip, the clip must belong to the quest's pool, have been granted with a recorded
        /// time, not already be seen, and the reported seconds must fit the time since the grant.
        /// </summary>
        private static bool TryGrantQuest(int actor, string taskId, string clipId, int watchedSeconds,
            out string message)
        {
            message = "任务无效";
            var cfg = HostPlugin.Settings;
            var q = cfg.FindQuest(taskId);
            if (q == null || !q.enabled) { message = "任务不存在或未启用"; return false; }
            if (watchedSeconds < Mathf.Max(1, q.seconds))
            { message = "完成时长不足（需要 " + q.seconds + " 秒）"; return false; }

            int amount = q.coins;
            var p = Get(actor);

            // 绑定短片的任务：短片必须属于该任务池、完成上报的这一段时长必须跑够，
            // 且要是房主当次发给它的那个，不能拿旧短片充数。
            if (!string.IsNullOrEmpty(clipId))
            {
                var pool = FindPool(cfg, q.pool);
                bool known = false;
                if (pool != null)
                {
                    foreach (var c in pool.clips) if (c != null && c.id == clipId) { known = true; break; }
                    // A positive pool coin value replaces the quest's own reward for clip-bound
                    // quests.
                    if (pool.coins > 0) amount = pool.coins;
                }
                if (!known) { message = "短片不属于该任务池"; return false; }

                string key = q.pool + "|" + clipId;
                if (!p.grantedClips.Contains(clipId)) { message = "没有通过房主分配该短片"; return false; }
                float grantedAt;
                if (!p.grantedAt.TryGetValue(clipId, out grantedAt))
                { message = "短片分配记录已失效，请重新领取"; return false; }
                float should = Time.unscaledTime - grantedAt;
                // Example: granted at t=100 and claimed at t=130.2 allows up to ceil(30.2)+5 = 36
                // s, so a report of 40 is rejected.
                if (watchedSeconds > Mathf.CeilToInt(should) + 5)
                { message = "观看时长校验失败"; return false; }
                if (p.seenClips.Contains(key)) { message = "这个短片你已经看过"; return false; }
            }

            // A per-quest cooldown of 0 or below falls back to clipCooldown, and it is tracked per
            // quest id.
            int cooldown = q.cooldownSeconds > 0 ? q.cooldownSeconds : cfg.clipCooldown;
            float last;
            if (p.questTimes.TryGetValue(q.id, out last) && Time.unscaledTime - last < cooldown)
            { message = "任务冷却中"; return false; }

            p.questTimes[q.id] = Time.unscaledTime;
            if (!string.IsNullOrEmpty(clipId))
            {
                // Success consumes the grant and clears quotaClipId, so a later invalid mark no
                // longer refunds quota for this clip.
                p.grantedClips.Remove(clipId);
                p.grantedAt.Remove(clipId);
                if (p.quotaClipId == clipId) p.quotaClipId = "";
                string key = q.pool + "|" + clipId;
                if (p.seenClips.Add(key)) HostStore.NoteSeen(p.userId, key);
            }
            p.coins += Mathf.Max(0, amount);
            PushWallet(actor);
            message = "任务完成 +" + amount + " 金币";
            return true;
        }

        private static void HandleQuestClaim(int sender, object[] req)
        {
            // Payload is [token, taskId, clipId, seconds].
            string tok = req.Length > 0 ? req[0] as string : null;
            string task = req.Length > 1 ? req[1] as string : null;
            string clip = req.Length > 2 ? req[2] as string : null;
            int secs = req.Length > 3 ? ToInt(req[3]) : 0;
            string msg;
            bool ok = TryGrantQuest(sender, task, clip, secs, out msg);
            Send(Protocol.QuestResult, new object[] { tok, ok, Get(sender).coins, msg }, sender);
        }

        /// <summary>
        /// Host version of TryGrantQuest, applied to the host's ledger entry and mirrored locally.
        /// </summary>
        public static bool LocalQuest(string taskId, string clipId, int watchedSeconds, out string message)
        {
            EnsureSelfLedger();
            bool ok = TryGrantQuest(LocalActor, taskId, clipId, watchedSeconds, out message);
            SyncLocalWallet();
            return ok;
        }
        // ================== 看短片补充次数（quota）==================

        /// <summary>看完一个分配的短片 → 补一次次数。只能补真正发给这个人的那个短片。</summary>
        private static bool TryGrantQuota(int actor, string clipId, out string message)
        {
            // Only a clip granted to this player can refill quota, at least 1 s after the grant;
            // success consumes the grant and marks the clip seen under the refill pool key.
            var cfg = HostPlugin.Settings;
            if (!cfg.quotaEnabled) { message = "房主没有开启观看次数"; return false; }
            if (!cfg.quotaRefillEnabled) { message = "房主已关闭「看短片补充次数」"; return false; }
            var p = Get(actor);
            int max = Mathf.Max(1, cfg.quotaMax);
            if (p.quota >= 0 && p.quota >= max) { message = "观看次数已满（" + max + "）"; return false; }

            if (!string.IsNullOrEmpty(clipId))
            {
                if (!p.grantedClips.Contains(clipId))
                { message = "没有通过房主分配该短片"; return false; }
                float assignedAt;
                if (!p.grantedAt.TryGetValue(clipId, out assignedAt))
                { message = "短片分配记录已失效，请重新领取"; return false; }
                if (Time.unscaledTime - assignedAt < 1f)
                { message = "观看时长校验失败"; return false; }
                p.grantedClips.Remove(clipId);
                p.grantedAt.Remove(clipId);
                // 计入"已看过"，避免反复领同一个短片。键为 池|短片
                string key = (string.IsNullOrEmpty(cfg.quotaRefillPool) ? "pool_net" : cfg.quotaRefillPool) + "|" + clipId;
                if (p.seenClips.Add(key)) HostStore.NoteSeen(p.userId, key);
            }
            else { message = "没有通过房主分配该短片"; return false; }

            // Example: max 3 and quota 2 gives 3, shown as "3 / 3"; a quota of -1 counts as 0 and
            // becomes 1.
            p.quota = Mathf.Min(max, Mathf.Max(0, p.quota) + 1);
            message = "观看次数 +1（" + p.quota + " / " + max + "）";
            return true;
        }
        /// <summary>
        /// Host version of the refill, applied to the host's ledger entry and then mirrored
        /// locally.
        /// </summary>
        public static bool LocalQuota(string clipId, out string message)
        {
            EnsureSelfLedger();
            bool ok = TryGrantQuota(LocalActor, clipId, out message);
            SyncLocalWallet();
            return ok;
        }

        private static void HandleQuotaClaim(int sender, object[] req)
        {
            // Payload is [token, clipId]; the wallet is pushed whether or not the refill
            // succeeded.
            string tok = req.Length > 0 ? req[0] as string : null;
            string clip = req.Length > 1 ? req[1] as string : null;
            string msg;
            bool ok = TryGrantQuota(sender, clip, out msg);
            var p = Get(sender);
            PushWallet(sender);
            Send(Protocol.QuotaResult, new object[] { tok, ok, p.coins, msg }, sender);
        }

        /// <summary>兑换码：不区分大小写，次数用完后从配置中删除。</summary>
        private static bool TryRedeem(int actor, string code, out string message)
        {
            // Only the first entry matching case-insensitively is considered. Each use decrements
            // its count, and the entry is removed when the count reaches 0, so a code with uses 1
            // works once and then disappears.
            message = "兑换码无效";
            var cfg = HostPlugin.Settings;
            if (cfg.codes == null || string.IsNullOrEmpty(code)) return false;
            for (int i = 0; i < cfg.codes.Count; i++)
            {
                var c = cfg.codes[i];
                if (c == null || !string.Equals(c.code, code, StringComparison.OrdinalIgnoreCase)) continue;
                if (c.uses <= 0) { message = "兑换码已用完"; return false; }
                c.uses--;
                if (c.uses <= 0) cfg.codes.RemoveAt(i);
                Get(actor).coins += Mathf.Max(0, c.coins);
                PushWallet(actor);
                // Settings are saved right away so the decrement or removal survives a restart.
                HostPlugin.Save();
                message = "兑换成功 +" + c.coins;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Host version of TryRedeem, credited to the host's ledger entry and mirrored locally.
        /// </summary>
        public static bool LocalRedeem(string code, out string message)
        {
            EnsureSelfLedger();
            bool ok = TryRedeem(LocalActor, code, out message);
            SyncLocalWallet();
            return ok;
        }

        /// <summary>
        /// Same cost check and prize handling as HandleLottery, but the seed has no token hash; it
        /// returns true even when an empty prize table refunds the ticket.
        /// </summary>
        public static bool LocalLottery(out string message)
        {
            EnsureSelfLedger();
            var p = LocalPeer;
            var cfg = HostPlugin.Settings;
            if (p.coins - cfg.lotteryCost < -MaxDebt)
            {
                message = "负债已达上限，无法抽奖";
                return false;
            }
            p.coins -= cfg.lotteryCost;
            var rng = new System.Random(Environment.TickCount * 31 + LocalActor * 17);
            var prize = cfg.RollPrize(rng);
            if (prize == null) { p.coins += cfg.lotteryCost; message = "抽奖池为空，已退还费用"; }
            else if (prize.kind == "coins")
            { p.coins += Mathf.Max(0, prize.value); message = "抽中 " + (string.IsNullOrEmpty(prize.label) ? "+" + prize.value + " 金币" : prize.label); }
            else if (prize.kind == "debt")
            { p.coins = Mathf.Max(p.coins - Mathf.Max(0, prize.value), -MaxDebt); message = "抽中惩罚 " + (string.IsNullOrEmpty(prize.label) ? "-" + prize.value + " 金币" : prize.label); }
            else if (prize.kind == "item")
            { message = SpawnPrizeItem(prize, p) ? "抽中物品：" + prize.item : "抽中物品但生成失败"; }
            else message = "未知奖品";
            SyncLocalWallet();
            return true;
        }

        /// <summary>
        /// Host version of TryBorrow, applied to the host's ledger entry and mirrored locally.
        /// </summary>
        public static bool LocalLoan(out string message)
        {
            EnsureSelfLedger();
            bool ok = TryBorrow(LocalActor, out message);
            SyncLocalWallet();
            return ok;
        }

        /// <summary>
        /// Host version of TryRepay; it shares the same full-repayment rules for out-of-range
        /// amounts.
        /// </summary>
        public static bool LocalRepayLoan(int amount, out string message)
        {
            EnsureSelfLedger();
            bool ok = TryRepay(LocalActor, amount, out message);
            SyncLocalWallet();
            return ok;
        }

        public static bool LocalTransfer(int target, int amount, out string message)
        {
            EnsureSelfLedger();
            // The target must be a positive actor number other than the host's own and already
            // present in the ledger.
            if (amount <= 0 || target <= 0 || target == LocalActor || !Peers.ContainsKey(target))
            {
                message = "参数无效或对方不在账本中";
                return false;
            }
            var p = LocalPeer;
            // Like HandleTransfer, the amount must be fully covered, so transfers never create
            // debt.
            if (p.coins < amount) { message = "余额不足"; return false; }
            p.coins -= amount;
            Get(target).coins += amount;
            SyncLocalWallet();
            PushWallet(target);
            BroadcastRoster();
            message = "已转账 " + amount + " 给 #" + target;
            return true;
        }
    }
}
