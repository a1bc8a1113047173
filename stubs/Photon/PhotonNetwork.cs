/*
 * Stand-in for Photon PUN's client API (namespace Photon.Pun): PhotonNetwork (room state,
 * RaiseEvent, NickName, InstantiateItemRoom), RpcTarget and the PunRPC attribute, connected to
 * the loopback relay of Relay.cs instead of Photon's servers.
 *
 * Stand-in-only entries (for the player program and tests):
 *   JoinRelay(host, port, room, nickName, userId) -> bool   join a room on a RelayServer
 *   GoOffline(nickName, userId)                             a one-player room "offline", actor 1, master
 *   Dispatch()                                              hand over what arrived (main thread, once a frame)
 *   Leave()                                                 disconnect and clear the room state
 *   event Action PlayerListChanged                          raised by Dispatch after a player-list update
 * Nothing reaches game code outside Dispatch: received events and RPCs, and the copies of this
 * player's own events and RPCs whose target includes it (queued locally), all wait in one inbox
 * that Dispatch drains in arrival order. Payloads travel through Wire.cs even when local, so
 * their types are the same whichever way they came.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    /// <summary>Who runs an RPC. Buffering is not kept by the stand-in (a later joiner gets nothing).</summary>
    public enum RpcTarget
    {
        All = 0,
        Others = 1,
        MasterClient = 2,
        AllBuffered = 3,
        OthersBuffered = 4,
        AllViaServer = 5,
        AllBufferedViaServer = 6,
    }

    /// <summary>Marks a method that PhotonView.RPC may call by name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public static class PhotonNetwork
    {
        /// <summary>An inbox entry: a raw relay message (object[]) or a local marker.</summary>
        sealed class ListChangedMarker { }
        sealed class LostMarker { }

        static ConcurrentQueue<object> _inbox = new ConcurrentQueue<object>();
        static RelayLink _link;
        static string _nickName = "";
        static string _userId = "";

        /// <summary>The client whose EventReceived carries events to the game. Never null.</summary>
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();

        /// <summary>Raised by Dispatch after the player list changed (join, leave, rename).</summary>
        public static event Action PlayerListChanged;

        public static bool OfflineMode
        {
            get => _offline;
            set
            {
                if (value == _offline) return;
                if (value) GoOffline(_nickName, _userId);
                else Leave();
            }
        }
        static bool _offline;

        public static Room CurrentRoom { get; private set; }

        public static bool InRoom => CurrentRoom != null;

        public static Player LocalPlayer { get; private set; }

        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);

        public static bool IsMasterClient => LocalPlayer != null && CurrentRoom != null
            && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;

        /// <summary>The players in the room in actor order; empty outside a room.</summary>
        public static Player[] PlayerList => CurrentRoom == null
            ? new Player[0]
            : CurrentRoom.players.Values.OrderBy(p => p.ActorNumber).ToArray();

        /// <summary>The local player's nickname; setting it renames the local player for everyone.</summary>
        public static string NickName
        {
            get => _nickName;
            set
            {
                _nickName = value ?? "";
                if (LocalPlayer != null) LocalPlayer.nickName = _nickName;
                if (_link != null && _link.Connected) _link.Send(new object[] { Proto.Rename, _nickName });
                else if (_offline) _inbox.Enqueue(new ListChangedMarker());
            }
        }

        // ---------- stand-in-only entries ----------

        /// <summary>
        /// Connects to a RelayServer, joins the room and waits (at most 5 s) for the first player
        /// list. False when the relay cannot be reached or does not answer in time.
        /// </summary>
        public static bool JoinRelay(string host, int port, string room, string nickName, string userId)
        {
            Leave();
            _nickName = nickName ?? "";
            _userId = userId ?? "";
            var inbox = _inbox;
            var first = new System.Threading.ManualResetEventSlim(false);
            object[] firstList = null;
            RelayLink link;
            try
            {
                link = RelayLink.Connect(host, port,
                    m =>
                    {
                        if ((byte)m[0] == Proto.List && firstList == null) { firstList = m; first.Set(); }
                        inbox.Enqueue(m);
                    },
                    () => inbox.Enqueue(new LostMarker()));
                link.Send(new object[] { Proto.Join, room ?? "", _nickName, _userId });
            }
            catch (Exception e)
            {
                LogError("cannot join relay " + host + ":" + port + ": " + e.Message);
                return false;
            }
            if (!first.Wait(5000))
            {
                link.Close();
                LogError("relay " + host + ":" + port + " sent no player list");
                return false;
            }
            _link = link;
            CurrentRoom = new Room(room ?? "");
            ApplyList(firstList);
            return true;
        }

        /// <summary>Offline mode: a one-player room "offline" in which this player is actor 1 and master.</summary>
        public static void GoOffline(string nickName, string userId)
        {
            Leave();
            _nickName = nickName ?? "";
            _userId = userId ?? "";
            _offline = true;
            CurrentRoom = new Room("offline") { MasterClientId = 1 };
            LocalPlayer = new Player(1, _nickName, _userId, true);
            CurrentRoom.players[1] = LocalPlayer;
            _inbox.Enqueue(new ListChangedMarker());
        }

        /// <summary>Disconnects and clears the room state. Anything not yet dispatched is dropped.</summary>
        public static void Leave()
        {
            var link = _link;
            _link = null;
            link?.Close();
            _inbox = new ConcurrentQueue<object>();
            _offline = false;
            CurrentRoom = null;
            LocalPlayer = null;
        }

        /// <summary>
        /// On the calling (main) thread, hands over everything that arrived before the call:
        /// player lists (then PlayerListChanged), events to NetworkingClient.EventReceived, RPCs to
        /// the PhotonView with their view id. What handlers send to this player waits for the next call.
        /// </summary>
        public static void Dispatch()
        {
            var inbox = _inbox;
            int n = inbox.Count;
            for (int i = 0; i < n && ReferenceEquals(inbox, _inbox); i++)
            {
                object item;
                if (!inbox.TryDequeue(out item)) break;
                try { Handle(item); }
                catch (Exception e) { LogError("dispatch failed: " + Describe(e)); }
            }
        }

        static void Handle(object item)
        {
            if (item is ListChangedMarker) { RaiseListChanged(); return; }
            if (item is LostMarker)
            {
                LogError("connection to the relay lost; left room " + (CurrentRoom != null ? CurrentRoom.Name : ""));
                Leave();
                RaiseListChanged();
                return;
            }
            var m = (object[])item;
            switch ((byte)m[0])
            {
                case Proto.List:
                    if (CurrentRoom == null) return;
                    ApplyList(m);
                    RaiseListChanged();
                    return;
                case Proto.EventOut:
                    NetworkingClient.OnEvent(new EventData { Sender = (int)m[1], Code = (byte)m[2], CustomData = Resolve(m[3]) });
                    return;
                case Proto.RpcOut:
                {
                    int viewId = (int)m[2];
                    string method = (string)m[3];
                    var view = PhotonView.Find(viewId);
                    if (view == null) { LogError("RPC " + method + " for unknown view " + viewId + " dropped"); return; }
                    view.ExecuteRpc(method, (object[])Resolve(m[4]));
                    return;
                }
            }
        }

        static void RaiseListChanged()
        {
            var handlers = PlayerListChanged;
            if (handlers == null) return;
            foreach (Action h in handlers.GetInvocationList())
            {
                try { h(); }
                catch (Exception e) { LogError("PlayerListChanged handler threw: " + Describe(e)); }
            }
        }

        /// <summary>Applies a relay player list, keeping the Player objects of actors still present.</summary>
        static void ApplyList(object[] m)
        {
            var l = RelayLink.ParseList(m);
            var room = CurrentRoom;
            var keep = new HashSet<int>();
            foreach (var (actor, nick, userId) in l.players)
            {
                keep.Add(actor);
                Player p = room.GetPlayer(actor);
                if (p == null) room.players[actor] = p = new Player(actor, nick, userId, actor == l.you);
                p.nickName = nick ?? "";
                p.UserId = userId;
            }
            foreach (int gone in room.players.Keys.Where(a => !keep.Contains(a)).ToList()) room.players.Remove(gone);
            room.MasterClientId = l.master;
            LocalPlayer = room.GetPlayer(l.you);
        }

        // ---------- events ----------

        /// <summary>
        /// Raises an event in the room: the others get it through the relay, and this player gets
        /// its own copy in the next Dispatch when the receivers include it. False outside a room.
        /// </summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom || LocalPlayer == null) return false;
            var o = raiseEventOptions ?? RaiseEventOptions.Default;
            // Serialized now, so a payload Photon could not send fails here, in offline mode too.
            object content = Wire.Deserialize(Wire.Serialize(eventContent));
            if (IncludesMe(o.Receivers, o.TargetActors))
                _inbox.Enqueue(new object[] { Proto.EventOut, LocalPlayer.ActorNumber, eventCode, content });
            return SendToRelay(new object[] { Proto.Event, (byte)o.Receivers, o.TargetActors, false, eventCode, eventContent });
        }

        /// <summary>Called by PhotonView.RPC: queues the local run when the target includes this player and sends it on.</summary>
        internal static void SendRpc(PhotonView view, string methodName, RpcTarget target, object[] parameters)
        {
            if (!InRoom || LocalPlayer == null)
            {
                LogError("RPC " + methodName + " not sent: not in a room");
                return;
            }
            object[] args = parameters ?? new object[0];
            ReceiverGroup group;
            switch (target)
            {
                case RpcTarget.Others:
                case RpcTarget.OthersBuffered: group = ReceiverGroup.Others; break;
                case RpcTarget.MasterClient: group = ReceiverGroup.MasterClient; break;
                default: group = ReceiverGroup.All; break;
            }
            object copy = Wire.Deserialize(Wire.Serialize(args));
            if (IncludesMe(group, null))
                _inbox.Enqueue(new object[] { Proto.RpcOut, LocalPlayer.ActorNumber, view.ViewID, methodName, copy });
            SendToRelay(new object[] { Proto.Rpc, (byte)group, null, false, view.ViewID, methodName, args });
        }

        static bool IncludesMe(ReceiverGroup group, int[] targets)
        {
            int me = LocalPlayer.ActorNumber;
            if (targets != null) return Array.IndexOf(targets, me) >= 0;
            switch (group)
            {
                case ReceiverGroup.All: return true;
                case ReceiverGroup.MasterClient: return IsMasterClient;
                default: return false;
            }
        }

        static bool SendToRelay(object[] message)
        {
            if (_offline) return true;
            var link = _link;
            if (link == null || !link.Connected) return false;
            try { link.Send(message); return true; }
            catch (Exception e) { LogError("send failed: " + e.Message); return false; }
        }

        /// <summary>Turns view ids received in place of PhotonViews back into the views (null when unknown).</summary>
        static object Resolve(object o)
        {
            if (o is ViewRef v) return PhotonView.Find(v.ViewId);
            if (o != null && o.GetType() == typeof(object[]) && o is object[] a)
            {
                for (int i = 0; i < a.Length; i++) a[i] = Resolve(a[i]);
                return a;
            }
            return o;
        }

        // ---------- scene objects ----------

        /// <summary>
        /// Creates, in this process's scene, the item registered under Resources "0_Items" with this
        /// name (a GameObject, or a component whose object has the name) at the given place. A
        /// PhotonView on the new object without an id gets a free scene id (999 downwards), so it
        /// belongs to the master client as a room object does.
        /// </summary>
        public static GameObject InstantiateItemRoom(string prefabName, Vector3 position, Quaternion rotation, bool isRoomObject = true)
        {
            GameObject made = null;
            foreach (var go in Resources.LoadAll<GameObject>("0_Items"))
                if (go != null && go.name == prefabName) { made = UnityEngine.Object.Instantiate(go, position, rotation); break; }
            if (made == null)
                foreach (var c in Resources.LoadAll<Component>("0_Items"))
                    if (c != null && c.gameObject != null && c.gameObject.name == prefabName)
                    { made = UnityEngine.Object.Instantiate(c, position, rotation).gameObject; break; }
            if (made == null)
                throw new InvalidOperationException("no item prefab named '" + prefabName + "' under Resources 0_Items");
            var view = made.GetComponent<PhotonView>();
            if (view != null && view.ViewID == 0)
                for (int id = 999; id >= 1; id--)
                    if (PhotonView.Find(id) == null) { view.ViewID = id; break; }
            return made;
        }

        // ---------- logging ----------

        internal static void LogError(string message) => Console.Error.WriteLine("[Photon] " + message);

        internal static string Describe(Exception e)
        {
            if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            string where = e.StackTrace == null ? "" : " " + e.StackTrace.Split('\n')[0].Trim();
            return e.GetType().Name + ": " + e.Message + where;
        }
    }
}
