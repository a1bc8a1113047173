/*
 * Sends the local player's coin requests to the room's master client as Photon events and applies
 * the master's replies and pushes. Each request method first defers to ModContext.Local when it is
 * set, answers its callback with a failure when not in a room, and otherwise files the callback
 * under a fresh id from NextId and raises an event. OnEvent later matches the reply's id, updates
 * the wallet and history, and runs the callback once. Tick must run regularly to keep OnEvent
 * subscribed, reset per-room state when the room or master changes, and flush batched spending and
 * status reports, while HandshakeTick drives a separate hello and ack keepalive.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace PeakCoinMod
{
    public static class ClientNet
    {
        /// <summary>
        /// Callbacks for pool clip requests, keyed by request id. They are kept apart from Pending
        /// because their reply carries a PoolClipInfo rather than ok, coins and message. An entry
        /// leaves only when its matching reply arrives.
        /// </summary>
        private static readonly Dictionary<string, Action<PoolClipInfo>> PoolPending =
            new Dictionary<string, Action<PoolClipInfo>>();

        /// <summary>
        /// True once OnEvent has been attached to _client. Both are checked together, so a replaced
        /// networking client gets resubscribed.
        /// </summary>
        private static bool _subscribed;
        private static LoadBalancingClient _client;
        /// <summary>
        /// Room name, local actor number and master actor number joined by Tick, or null outside a
        /// room. A change in any part counts as a new session.
        /// </summary>
        private static string _roomKey;
        /// <summary>
        /// Running spend totals for the current spend session, split by whether the spend allowed
        /// debt (passive) or not (active). FlushSpend sends them whole and does not zero them, so
        /// each send carries the cumulative sum.
        /// </summary>
        private static int _totalActive;
        private static int _totalPassive;
        /// <summary>
        /// Set when a total grew after the last flush, so Tick flushes at its next chance instead
        /// of waiting for the 10 second resend.
        /// </summary>
        private static bool _spendDirty;
        /// <summary>
        /// Only ever increases, which keeps ids from NextId distinct within one run.
        /// </summary>
        private static int _seq;

        /// <summary>
        /// Drops outstanding request callbacks and spend totals. The room key, spend session and
        /// timers are left for Tick to reset when the room key changes.
        /// </summary>
        public static void Init()
        {
            Pending.Clear();
            _totalActive = 0;
            _totalPassive = 0;
            _spendDirty = false;
        }

        public static void Tick()
        {
            // Runs even outside a room, so a networking client replaced by Photon has OnEvent
            // attached before any request goes out.
            EnsureSubscribed();

            string key = null;
            if (ClientState.InRoom)
            {
                try
                {
                    // Example: room "R", local actor 3 and master actor 1 give "R#3@1". If actor 2
                    // becomes master, the key becomes "R#3@2" and the reset below runs. Any
                    // exception leaves the key null, the same as being out of a room.
                    key = PhotonNetwork.CurrentRoom.Name + "#" + PhotonNetwork.LocalPlayer.ActorNumber
                          + "@" + (PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : -1);
                }
                catch { key = null; }
            }
            if (key != _roomKey)
            {
                _roomKey = key;
                Pending.Clear();
                _totalActive = 0;
                _totalPassive = 0;
                _spendDirty = false;
                // The totals restart at zero, and a fresh session id lets totals sent from now on
                // be told apart from those of the previous session.
                _spendSession = Guid.NewGuid().ToString("N");
                // At -999 the next report and hello are due at once. With _lastAck at -999,
                // HandshakeTick calls ModRuntime.LostHost on its next run if ModRuntime.HostHasMod
                // is still true and no new ack has arrived.
                _lastReport = -999f;
                _lastHello = -999f;
                _lastAck = -999f;
                ClientConfig.OnRoomChanged();
                // Only a non-host player in a room asks; the host does not request config from
                // itself.
                if (key != null && !ClientState.IsHostPlayer) RequestConfig();
            }

            // The host skips spend flushing and reports entirely.
            if (!ClientState.InRoom || ClientState.IsHostPlayer) return;

            // 花费聚合发送：两次发送至少间隔 2 秒
            if ((_totalActive > 0 || _totalPassive > 0)
                && (_spendDirty || Time.unscaledTime - _lastFlush > 10f)
                && Time.unscaledTime - _lastFlush > 2f)
            {
                // Flushes when something has been spent and either new spending arrived or 10
                // seconds passed, so unchanged totals are resent every 10 seconds. Example: last
                // flush at t=100 and a spend at t=100.5 sets the dirty flag; the first Tick after
                // t=102 sends it.
                FlushSpend();
            }

            if (ClientConfig.Ready && Time.unscaledTime - _lastReport > 60f)
            {
                // Status report at most every 60 seconds once config is ready. Applying a new
                // config also sends one at once.
                SendReport();
            }
        }

        private static void EnsureSubscribed()
        {
            try
            {
                LoadBalancingClient client = PhotonNetwork.NetworkingClient;
                if (client == null) return;
                // Same client already subscribed: nothing to do.
                if (_subscribed && ReferenceEquals(client, _client)) return;
                // Detaches from the previous client so OnEvent is not left on an old client that
                // could still raise events.
                if (_client != null) _client.EventReceived -= OnEvent;
                client.EventReceived += OnEvent;
                _client = client;
                _subscribed = true;
            }
            catch (Exception e)
            {
                // On failure the flags stay as they were, so the next Tick tries again.
                ModContext.LogError("[客户端] 订阅事件失败: " + e.Message);
            }
        }

        private static int LocalActor
        {
            get
            {
                // -1 when there is no local player or the lookup throws. Photon actor numbers
                // start at 1, so -1 matches no sender.
                try { return PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1; }
                catch { return -1; }
            }
        }

        /// <summary>
        /// While this is -1, every master-only check in OnEvent fails and those events are dropped.
        /// </summary>
        private static int MasterActor
        {
            get
            {
                try { return PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : -1; }
                catch { return -1; }
            }
        }

        /// <summary>
        /// A target of -1 (the default) means the master client, -2 means everyone including this
        /// client, and any other value means that one actor number. Every event is sent reliable.
        /// Outside a room the event is dropped silently, with no callback.
        /// </summary>
        private static void Send(byte code, object payload, int target = -1)
        {
            if (!ClientState.InRoom) return;
            try
            {
                RaiseEventOptions opt = new RaiseEventOptions();
                if (target == -1) opt.Receivers = ReceiverGroup.MasterClient;
                else if (target == -2) opt.Receivers = ReceiverGroup.All;
                else opt.TargetActors = new int[] { target };
                PhotonNetwork.RaiseEvent(code, payload, opt, SendOptions.SendReliable);
            }
            catch (Exception e)
            {
                ModContext.LogError("[客户端] 发送失败: " + e.Message);
            }
        }

        /// <summary>
        /// Example: actor 3, seventh request, frame 1520 gives "3-7-1520". The actor prefix keeps
        /// ids from different clients apart.
        /// </summary>
        private static string NextId()
        {
            _seq++;
            return LocalActor + "-" + _seq + "-" + Time.frameCount;
        }

        /// <summary>
        /// The reply, if any, comes back through OnEvent as event 131 or 144.
        /// </summary>
        public static void RequestConfig()
        {
            Send(Protocol.CfgRequest, Protocol.Version, -1);
        }

        /// <summary>
        /// Tick does not call this, so it needs its own periodic caller. A hello goes out every 10
        /// seconds once the host is known to run the add-on, and every 3 seconds before that.
        /// </summary>
        public static void HandshakeTick()
        {
            if (!ClientState.InRoom || ClientState.IsHostPlayer) return;
            float now = Time.unscaledTime;
            // 握手保活：自适应间隔
            if (now - _lastHello > (ModRuntime.HostHasMod ? 10f : 3f))
            {
                _lastHello = now;
                Send(Protocol.Hello, new object[] { ModContext.Version }, -1);
            }
            // Events 168 and 169 refresh _lastAck. Going 15 seconds without either, while the host
            // is known to have the add-on, counts as losing it. Example: last ack at t=200, so the
            // first call after t=215 calls ModRuntime.LostHost.
            if (ModRuntime.HostHasMod && now - _lastAck > 15f)
            {
                ModRuntime.LostHost();
            }
        }

        /// <summary>
        /// Sent to the master on a 60 second timer from Tick and right after each config apply; the
        /// host itself never reports.
        /// </summary>
        public static void SendReport()
        {
            if (!ModRuntime.Active) return;
            if (!ClientState.InRoom || ClientState.IsHostPlayer) return;
            // The timer is stamped before sending, so a failed send still waits the full interval.
            _lastReport = Time.unscaledTime;
            Vector3 pos = Vector3.zero;
            try
            {
                // Position stays zero when there is no local character or reading it throws.
                if (Character.localCharacter != null) pos = Character.localCharacter.Center;
            }
            catch { }
            // The payload is positional: user id or empty string, coins, stamina tier, flags, x,
            // y, z, seen pool clip keys, then the pools fingerprint (computed from null when no
            // config is loaded).
            Send(Protocol.Report, new object[]
            {
                PhotonNetwork.LocalPlayer == null
                    ? ""
                    : PhotonNetwork.LocalPlayer.UserId ?? "",
                ClientWallet.Local.coins,
                ClientWallet.Local.staminaTier,
                ClientWallet.Local.flags,
                pos.x, pos.y, pos.z,
                ClientWallet.SeenPoolClipKeys(),
                PoolUtil.Fingerprint(ClientConfig.Cfg != null ? ClientConfig.Cfg.pools : null),
            }, -1);
        }

        /// <summary>
        /// Non-positive amounts are ignored. With ModContext.Local the spend is applied right away.
        /// Otherwise it joins the active or passive total and is sent at once only if the last
        /// flush was over 2 seconds ago; Tick sends the rest later. Example: QueueSpend(5) then
        /// QueueSpend(3, true) in the same second sends active 5 first, then Tick later sends
        /// active 5 with passive 3.
        /// </summary>
        public static void QueueSpend(int amount, bool allowDebt = false)
        {
            if (amount <= 0) return;
            if (ModContext.Local != null)
            {
                ModContext.Local.Spend(amount, allowDebt);
                return;
            }
            // Without a local backend and outside a room, the spend is discarded, not queued.
            if (!ClientState.InRoom) return;
            if (allowDebt) _totalPassive += amount; else _totalActive += amount;
            _spendDirty = true;
            if (Time.unscaledTime - _lastFlush > 2f) FlushSpend();
        }

        private static void FlushSpend()
        {
            // Stamped even when nothing is sent, so the 2 second gap counts from any call.
            _lastFlush = Time.unscaledTime;
            if (_totalActive <= 0 && _totalPassive <= 0) return;
            _spendDirty = false;
            // Sends the cumulative totals under the session id; they stay in place for the next
            // send.
            Send(Protocol.Spend, new object[] { _spendSession, _totalActive, _totalPassive }, -1);
        }

        /// <summary>
        /// Outside a room the callback gets false and the current wallet balance. In a room it runs
        /// later from HandleResult when a reply with the same id arrives, or never if no reply
        /// comes.
        /// </summary>
        public static void ClaimClip(int watchedSeconds, Action<bool, int, string> cb)
        {
            if (ModContext.Local != null)
            {
                LocalResult r = ModContext.Local.WatchClip(watchedSeconds);
                if (cb != null) cb(r.ok, r.coins, r.msg);
                return;
            }
            if (!ClientState.InRoom)
            {
                if (cb != null) cb(false, ClientWallet.Local.coins, "未联机，无法领取短片奖励");
                return;
            }
            string id = NextId();
            // Registered before sending. Init and a room change clear Pending, so replies that
            // arrive after either find no callback.
            Pending[id] = cb;
            Send(Protocol.ClipClaim, new object[] { id, watchedSeconds }, -1);
        }

        /// <summary>
        /// Its reply goes through HandleUnlockResult, which also applies tier and flags.
        /// </summary>
        public static void RequestUnlock(string reason, Action<bool, int, string> cb)
        {
            if (ModContext.Local != null)
            {
                LocalResult r = ModContext.Local.Unlock(reason);
                if (cb != null) cb(r.ok, r.coins, r.msg);
                return;
            }
            if (!ClientState.InRoom)
            {
                if (cb != null) cb(false, ClientWallet.Local.coins, "未联机，无法解锁");
                return;
            }
            string id = NextId();
            Pending[id] = cb;
            Send(Protocol.Unlock, new object[] { id, reason }, -1);
        }

        /// <summary>
        /// Reply handled by HandleResult under event 139.
        /// </summary>
        public static void Redeem(string code, Action<bool, int, string> cb)
        {
            if (ModContext.Local != null)
            {
                LocalResult r = ModContext.Local.Redeem(code);
                if (cb != null) cb(r.ok, r.coins, r.msg);
                return;
            }
            if (!ClientState.InRoom)
            {
                if (cb != null) cb(false, ClientWallet.Local.coins, "未联机，无法兑换");
                return;
            }
            string id = NextId();
            Pending[id] = cb;
            Send(Protocol.Redeem, new object[] { id, code }, -1);
        }

        public static void PlayLottery(Action<bool, int, string> cb)
        {
            if (ModContext.Local != null)
            {
                LocalResult r = ModContext.Local.Lottery();
                if (cb != null) cb(r.ok, r.coins, r.msg);
                return;
            }
            if (!ClientState.InRoom)
            {
                if (cb != null) cb(false, ClientWallet.Local.coins, "未联机，无法抽奖");
                return;
            }
            string id = NextId();
            Pending[id] = cb;
            // The three floats are always sent as zero from here.
            Send(Protocol.Lottery, new object[] { id, 0f, 0f, 0f }, -1);
        }

        public static void Transfer(int target, int amount, Action<bool, int, string> cb)
        {
            if (ModContext.Local != null)
            {
                LocalResult r = ModContext.Local.Transfer(target, amount);
                if (cb != null) cb(r.ok, r.coins, r.msg);
                return;
            }
            if (!ClientState.InRoom)
            {
                if (cb != null) cb(false, ClientWallet.Local.coins, "未联机，无法转账");
                return;
            }
            // This check only guards the networked path; the local backend receives target and
            // amount as given.
            if (target <= 0 || amount <= 0)
            {
                if (cb != null) cb(false, ClientWallet.Local.coins, "参数无效");
                return;
            }
            string id = NextId();
            Pending[id] = cb;
            Send(Protocol.Transfer, new object[] { id, target, amount }, -1);
        }

        /// <summary>
        /// Offline, the callback gets a PoolClipInfo with ok false. The networked reply is event
        /// 156, matched through PoolPending.
        /// </summary>
        public static void RequestPoolClip(string poolId, Action<PoolClipInfo> cb)
        {
            if (ModContext.Local != null)
            {
                if (cb != null) cb(ModContext.Local.PoolClip(poolId));
                return;
            }
            if (!ClientState.InRoom)
            {
                if (cb != null) cb(new PoolClipInfo { ok = false, msg = "未联机" });
                return;
            }
            string id = NextId();
            PoolPending[id] = cb;
            Send(Protocol.PoolClipRequest, new object[] { id, poolId }, -1);
        }

        public static void ReportClipInvalid(string clipId, string poolId, string bvid)
        {
            // No reply is expected. An inactive runtime or an empty or null clip id sends nothing.
            if (!ModRuntime.Active || string.IsNullOrEmpty(clipId)) return;
            if (ModContext.Local != null)
            {
                ModContext.Local.InvalidClip(clipId, poolId ?? "", bvid ?? "");
                return;
            }
            if (!ClientState.InRoom) return;
            // A null pool id or bvid goes out as an empty string.
            Send(Protocol.ClipInvalid, new object[] { clipId, poolId ?? "", bvid ?? "" }, -1);
        }

        /// <summary>
        /// Reply handled by HandleResult under event 154.
        /// </summary>
        public static void ClaimQuest(string taskId, string clipId, int watchedSeconds, Action<bool, int, string> cb)
        {
            if (ModContext.Local != null)
            {
                LocalResult r = ModContext.Local.Quest(taskId, clipId, watchedSeconds);
                if (cb != null) cb(r.ok, r.coins, r.msg);
                return;
            }
            if (!ClientState.InRoom)
            {
                if (cb != null) cb(false, ClientWallet.Local.coins, "未联机，无法提交任务");
                return;
            }
            string id = NextId();
            Pending[id] = cb;
            Send(Protocol.QuestClaim, new object[] { id, taskId, clipId, watchedSeconds }, -1);
        }

        /// <summary>
        /// Fire-and-forget with no reply; any exception is logged rather than thrown to the caller.
        /// </summary>
        public static void Rate(string clipId, string poolId, int score)
        {
            try
            {
                if (ModContext.Local != null)
                {
                    ModContext.Local.Rate(clipId, poolId, score);
                    return;
                }
                if (ClientState.InRoom)
                    Send(Protocol.Rating, new object[] { clipId ?? "", poolId ?? "", score }, -1);
            }
            catch (Exception e) { ModContext.LogError("[客户端] 上报评价失败: " + e.Message); }
        }

        /// <summary>
        /// Reply under event 159; a null clip id is sent as an empty string.
        /// </summary>
        public static void ClaimQuota(string clipId, Action<bool, int, string> cb)
        {
            if (ModContext.Local != null)
            {
                LocalResult r = ModContext.Local.Quota(clipId);
                if (cb != null) cb(r.ok, r.coins, r.msg);
                return;
            }
            if (!ClientState.InRoom)
            {
                if (cb != null) cb(false, ClientWallet.Local.coins, "未联机，无法补充次数");
                return;
            }
            string id = NextId();
            Pending[id] = cb;
            Send(Protocol.QuotaClaim, new object[] { id, clipId ?? "" }, -1);
        }

        /// <summary>
        /// Reply under event 164.
        /// </summary>
        public static void BuyItem(string itemId, Action<bool, int, string> cb)
        {
            if (ModContext.Local != null)
            {
                LocalResult r = ModContext.Local.BuyItem(itemId);
                if (cb != null) cb(r.ok, r.coins, r.msg);
                return;
            }
            if (!ClientState.InRoom)
            {
                if (cb != null) cb(false, ClientWallet.Local.coins, "未联机，无法购买");
                return;
            }
            string id = NextId();
            Pending[id] = cb;
            Send(Protocol.ShopBuy, new object[] { id, itemId ?? "" }, -1);
        }

        /// <summary>
        /// Reply under event 166; a null kind or item name is sent as an empty string.
        /// </summary>
        public static void Special(string kind, int targetActor, string itemName, Action<bool, int, string> cb)
        {
            if (ModContext.Local != null)
            {
                LocalResult r = ModContext.Local.Special(kind, targetActor, itemName);
                if (cb != null) cb(r.ok, r.coins, r.msg);
                return;
            }
            if (!ClientState.InRoom)
            {
                if (cb != null) cb(false, ClientWallet.Local.coins, "未联机，无法使用");
                return;
            }
            string id = NextId();
            Pending[id] = cb;
            Send(Protocol.Special, new object[] { id, kind ?? "", targetActor, itemName ?? "" }, -1);
        }

        /// <summary>
        /// No reply. The payload is a bare int rather than an array, and errors are only logged.
        /// </summary>
        public static void NotifySegmentReset(int segment)
        {
            try
            {
                if (ModContext.Local != null)
                {
                    ModContext.Local.SegmentReset(segment);
                    return;
                }
                if (ClientState.InRoom) Send(Protocol.SegmentReset, segment, -1);
            }
            catch (Exception e) { ModContext.LogError("[客户端] 段重置同步失败: " + e.Message); }
        }

        /// <summary>
        /// Reply under event 148.
        /// </summary>
        public static void RequestLoan(Action<bool, int, string> cb)
        {
            if (ModContext.Local != null)
            {
                LocalResult r = ModContext.Local.Loan();
                if (cb != null) cb(r.ok, r.coins, r.msg);
                return;
            }
            if (!ClientState.InRoom)
            {
                if (cb != null) cb(false, ClientWallet.Local.coins, "未联机，无法贷款");
                return;
            }
            string id = NextId();
            Pending[id] = cb;
            Send(Protocol.Loan, new object[] { id }, -1);
        }

        /// <summary>
        /// The amount is sent as given, with no range check here.
        /// </summary>
        public static void RepayLoan(int amount, Action<bool, int, string> cb)
        {
            if (ModContext.Local != null)
            {
                LocalResult r = ModContext.Local.RepayLoan(amount);
                if (cb != null) cb(r.ok, r.coins, r.msg);
                return;
            }
            if (!ClientState.InRoom)
            {
                if (cb != null) cb(false, ClientWallet.Local.coins, "未联机，无法还款");
                return;
            }
            string id = NextId();
            Pending[id] = cb;
            Send(Protocol.LoanRepay, new object[] { id, amount }, -1);
        }

        /// <summary>
        /// Returns the coin price for calling an RPC. It returns 0 for an empty name, before config
        /// is ready, for names RpcFilter does not treat as chargeable, and for calls beyond 25 in
        /// the current one-second window. Otherwise it returns the price from ClientConfig, cached
        /// per name.
        /// </summary>
        public static int PriceForRpc(string methodName)
        {
            if (string.IsNullOrEmpty(methodName) || !ClientConfig.Ready || !RpcFilter.IsChargeable(methodName)) return 0;
            // 每秒超过 25 次的同名 RPC 直接放行，不计费
            float ws;
            int rc;
            // Windows are fixed, not sliding: the first call more than a second after the window
            // start opens a new window with the count reset. Example: 30 calls within 0.5 s price
            // the first 25 and return 0 for the last 5.
            if (!RpcWindow.TryGetValue(methodName, out ws) || Time.unscaledTime - ws > 1f)
            {
                RpcWindow[methodName] = Time.unscaledTime;
                rc = 0;
            }
            else RpcCount.TryGetValue(methodName, out rc);
            rc++;
            RpcCount[methodName] = rc;
            if (rc > 25)
            {
                // Warns once per method name for the whole run, since RpcWarned is never cleared.
                if (RpcWarned.Add(methodName)) ModContext.LogWarn(
                    "[客户端] RPC " + methodName + " 过频，按同步流量放行。");
                return 0;
            }
            int price;
            // The cache holds prices from the current config; ClearRpcCache empties it when a new
            // config is applied.
            if (RpcCache.TryGetValue(methodName, out price)) return price;
            price = ClientConfig.RpcPrice(methodName);
            RpcCache[methodName] = price;
            return price;
        }

        /// <summary>
        /// Window counts and warnings are left as they are.
        /// </summary>
        public static void ClearRpcCache() { RpcCache.Clear(); }

        /// <summary>
        /// Every case except 171 and 143 acts only on events from the current master actor, and
        /// unknown codes are ignored. The whole switch is wrapped so a malformed payload is logged
        /// instead of escaping into Photon's event dispatch.
        /// </summary>
        private static void OnEvent(EventData e)
        {
            try
            {
                switch (e.Code)
                {
                    // Config push with two strings; a copy from any other sender is logged and
                    // ignored. After applying, cached RPC prices are dropped and a status report
                    // goes out with the new pools fingerprint.
                    case Protocol.CfgSync:
                    case Protocol.CfgBroadcast:
                        object[] d = e.CustomData as object[];
                        if (d != null && d.Length >= 2)
                        {
                            if (e.Sender != MasterActor) ModContext.LogWarn(
                                "[客户端] 忽略非房主的配置下发（" + e.Sender + "）。");
                            else
                            {
                                ClientConfig.Apply(d[0] as string, d[1] as string);
                                ClearRpcCache();
                                SendReport();
                            }
                        }
                        break;
                    case Protocol.Roster:
                        object[] r = e.CustomData as object[];
                        // Replaces the whole roster coin list; ClientRoster.Apply reads the
                        // layout.
                        if (r != null && e.Sender == MasterActor) ClientRoster.Apply(r);
                        break;
                    // Balance push: coins, stamina tier, flags, and an optional fourth quota
                    // value.
                    case Protocol.WalletSync:
                    case Protocol.WalletSet:
                        object[] wallet = e.CustomData as object[];
                        if (wallet != null && wallet.Length >= 3 && e.Sender == MasterActor)
                        {
                            int prev = ClientWallet.Local.coins;
                            int coins = WalletState.ToInt(wallet[0]);
                            // Example: 2,500,000 from the host is stored as 1,000,000.
                            if (coins < -1000000 || coins > 1000000) coins = Mathf.Clamp(coins, -1000000, 1000000);
                            ClientWallet.ApplyAuthoritative(coins, WalletState.ToInt(wallet[1]), WalletState.ToInt(wallet[2]));
                            if (wallet.Length >= 4) ClientState.Quota = WalletState.ToInt(wallet[3]);
                            // Measured from the wallet after the apply. A nonzero change writes
                            // one history entry, labelled by whether this player is the host.
                            int delta = ClientWallet.Local.coins - prev;
                            if (delta != 0) ClientHistory.Add(
                                ClientState.IsHostPlayer ? "房主调整" : "房主同步", delta);
                        }
                        break;
                    case Protocol.ClipResult:
                        if (e.Sender == MasterActor) HandleResult(e.CustomData as object[], "短片");
                        break;
                    // Loan state: credit, debt, due time and overdue count. A null or
                    // unconvertible due time becomes 0.
                    case Protocol.Profile:
                        object[] cr = e.CustomData as object[];
                        if (cr != null && cr.Length >= 4 && e.Sender == MasterActor)
                        {
                            ClientState.Credit = WalletState.ToInt(cr[0]);
                            ClientState.LoanDebt = WalletState.ToInt(cr[1]);
                            try { ClientState.LoanDueUtc = cr[2] == null ? 0L : Convert.ToInt64(cr[2]); }
                            catch { ClientState.LoanDueUtc = 0L; }
                            ClientState.OverdueCount = WalletState.ToInt(cr[3]);
                        }
                        break;
                    case Protocol.TransferResult:
                        if (e.Sender == MasterActor) HandleResult(e.CustomData as object[], "转账");
                        break;
                    case Protocol.UnlockResult:
                        if (e.Sender == MasterActor) HandleUnlockResult(e.CustomData as object[]);
                        break;
                    case Protocol.RedeemResult:
                        if (e.Sender == MasterActor) HandleResult(e.CustomData as object[], "兑换码");
                        break;
                    case Protocol.LotteryResult:
                        if (e.Sender == MasterActor) HandleResult(e.CustomData as object[], "抽奖");
                        break;
                    case Protocol.LoanResult:
                        if (e.Sender == MasterActor) HandleResult(e.CustomData as object[], "贷款");
                        break;
                    case Protocol.PoolClipResult:
                        object[] pc = e.CustomData as object[];
                        // Needs at least eight fields; bvid and quality are optional and default
                        // to an empty string and 0. A reply whose id has no pending callback is
                        // dropped.
                        if (pc != null && pc.Length >= 8 && e.Sender == MasterActor)
                        {
                            string id = pc[0] as string;
                            var info = new PoolClipInfo
                            {
                                ok = pc[1] is bool && (bool)pc[1],
                                clipId = pc[2] as string,
                                file = pc[3] as string,
                                seconds = WalletState.ToInt(pc[4]),
                                coins = WalletState.ToInt(pc[5]),
                                archive = pc[6] as string,
                                msg = pc[7] as string,
                                bvid = pc.Length > 8 ? pc[8] as string : "",
                                quality = pc.Length > 9 ? WalletState.ToInt(pc[9]) : 0,
                            };
                            Action<PoolClipInfo> cb;
                            if (id != null && PoolPending.TryGetValue(id, out cb))
                            {
                                PoolPending.Remove(id);
                                cb(info);
                            }
                        }
                        break;
                    case Protocol.QuestResult:
                        if (e.Sender == MasterActor) HandleResult(e.CustomData as object[], "任务");
                        break;
                    case Protocol.QuotaResult:
                        if (e.Sender == MasterActor) HandleResult(e.CustomData as object[], "观看次数");
                        break;
                    case Protocol.ShopBuyResult:
                        if (e.Sender == MasterActor) HandleResult(e.CustomData as object[], "道具");
                        break;
                    case Protocol.SpecialResult:
                        if (e.Sender == MasterActor) HandleResult(e.CustomData as object[], "特殊能力");
                        break;
                    case Protocol.ClipAudio:
                        // 自己不发，忽略回显
                        if (e.Sender != LocalActor)
                        {
                            // Raw byte packets from any sender except this client, not just the
                            // master, go to ClipAudioRelay.
                            byte[] pkt = e.CustomData as byte[];
                            if (pkt != null) ClipAudioRelay.OnPacket(pkt);
                        }
                        break;
                    case Protocol.HelloAck:
                        object[] hs = e.CustomData as object[];
                        if (hs != null && hs.Length >= 3 && e.Sender == MasterActor)
                        {
                            // 收到 ack 仅重置超时计时，不主动发包
                            _lastAck = Time.unscaledTime;
                            // The first field is not read. The host is marked as having the
                            // add-on, with the next two fields passed as flags.
                            ModRuntime.ApplyHostAck(true, hs[1] is bool && (bool)hs[1], hs[2] is bool && (bool)hs[2]);
                        }
                        break;
                    case Protocol.ModState:
                        object[] ms = e.CustomData as object[];
                        if (ms != null && ms.Length >= 2 && e.Sender == MasterActor)
                        {
                            _lastAck = Time.unscaledTime;
                            // A mod-state push also counts as an ack for the timeout in
                            // HandshakeTick.
                            ModRuntime.ApplyModState(ms[0] is bool && (bool)ms[0], ms[1] is bool && (bool)ms[1]);
                        }
                        break;
                    case Protocol.Notice:
                        string t = e.CustomData as string;
                        // Text from any other player, not only the master, shows as a toast for 8
                        // seconds.
                        if (t != null && e.Sender != LocalActor) ClientHud.Toast("[主机] " + t, 8f);
                        break;
                }
            }
            catch (Exception ex)
            {
                ModContext.LogError("[客户端] 处理事件异常: " + ex);
            }
        }

        /// <summary>
        /// Payload: id, ok, coins, and an optional message; a missing message becomes a default
        /// success or failure text. The returned balance replaces the wallet even on failure. The
        /// callback runs after the wallet is set, and failures also show a 4 second toast.
        /// </summary>
        private static void HandleResult(object[] data, string kind)
        {
            if (data == null || data.Length < 3) return;
            string id = data[0] as string;
            bool ok = data[1] is bool && (bool)data[1];
            int coins = WalletState.ToInt(data[2]);
            string msg = data.Length > 3 ? (data[3] as string) : (ok ? "成功" : "失败");
            int prev = ClientWallet.Local.coins;
            ClientWallet.SetCoins(coins);
            int delta = coins - prev;
            // Example: prev 100, coins 120, ok true and message "x" give an entry of kind plus
            // "：x" with +20. A failure that leaves 100 unchanged writes no entry.
            if (delta != 0 || ok) ClientHistory.Add(kind + (string.IsNullOrEmpty(msg) ? "" : "：" + msg), delta);
            Action<bool, int, string> cb;
            if (id != null && Pending.TryGetValue(id, out cb))
            {
                Pending.Remove(id);
                cb(ok, coins, msg);
            }
            // The toast shows even when no callback was waiting.
            if (!ok) ClientHud.Toast(kind + "失败：" + msg, 4f);
        }

        /// <summary>
        /// Payload: id, ok, coins, then an optional message, tier and flags; a missing tier or
        /// flags value keeps the wallet's current one. Unlike HandleResult, it writes no history
        /// entry and shows no toast.
        /// </summary>
        private static void HandleUnlockResult(object[] data)
        {
            if (data == null || data.Length < 3) return;
            string id = data[0] as string;
            bool ok = data[1] is bool && (bool)data[1];
            int coins = WalletState.ToInt(data[2]);
            string msg = data.Length > 3 ? (data[3] as string) : (ok ? "已解锁" : "校验失败");
            int tier = data.Length > 4 ? WalletState.ToInt(data[4]) : ClientWallet.Local.staminaTier;
            int flags = data.Length > 5 ? WalletState.ToInt(data[5]) : ClientWallet.Local.flags;
            ClientWallet.ApplyAuthoritative(coins, tier, flags);
            Action<bool, int, string> cb;
            if (id != null && Pending.TryGetValue(id, out cb))
            {
                Pending.Remove(id);
                cb(ok, coins, msg);
            }
        }

        /// <summary>
        /// Callbacks for requests answered through HandleResult or HandleUnlockResult, keyed by the
        /// NextId id. Init and a room change clear it, and the cleared callbacks never run.
        /// </summary>
        private static readonly Dictionary<string, Action<bool, int, string>> Pending =
            new Dictionary<string, Action<bool, int, string>>();

        /// <summary>
        /// Start at -999 so the first report, hello and ack timeout checks are due immediately.
        /// </summary>
        private static float _lastReport = -999f;
        private static float _lastHello = -999f;
        private static float _lastAck = -999f;

        // 客户端花费聚合上报
        private static float _lastFlush = -999f;
        /// <summary>
        /// 32 hex digits, replaced whenever Tick sees a new room key.
        /// </summary>
        private static string _spendSession = Guid.NewGuid().ToString("N");

        // RPC 价格缓存
        private static readonly Dictionary<string, int> RpcCache = new Dictionary<string, int>();

        // RPC 每秒窗口计数
        private static readonly Dictionary<string, float> RpcWindow = new Dictionary<string, float>();
        /// <summary>
        /// Calls counted in the window that started at the RpcWindow time for the same name.
        /// </summary>
        private static readonly Dictionary<string, int> RpcCount = new Dictionary<string, int>();
        /// <summary>
        /// Method names already warned about; never cleared.
        /// </summary>
        private static readonly HashSet<string> RpcWarned = new HashSet<string>();
    }
}
