/*
 * Stand-in for Photon Realtime's room model (namespace Photon.Realtime): Player, Room,
 * RaiseEventOptions / ReceiverGroup and the LoadBalancingClient whose EventReceived carries
 * events to the game. The room state is filled from the relay's player lists by
 * PhotonNetwork (see PhotonNetwork.cs) and only changes on the main thread.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime
{
    /// <summary>Who receives a raised event (ignored when TargetActors is set).</summary>
    public enum ReceiverGroup : byte
    {
        /// <summary>Everyone in the room except the sender.</summary>
        Others = 0,
        /// <summary>Everyone in the room, the sender included.</summary>
        All = 1,
        /// <summary>The room's master client (the sender too, when it is the master).</summary>
        MasterClient = 2,
    }

    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();

        public ReceiverGroup Receivers;

        /// <summary>When set, only these actors receive the event (the sender too, if listed).</summary>
        public int[] TargetActors;
    }

    /// <summary>A player in the current room.</summary>
    public class Player
    {
        internal string nickName;

        internal Player(int actorNumber, string nickName, string userId, bool isLocal)
        {
            ActorNumber = actorNumber;
            this.nickName = nickName ?? "";
            UserId = userId;
            IsLocal = isLocal;
        }

        /// <summary>Number of this player in the room, from 1 in join order.</summary>
        public int ActorNumber { get; }

        /// <summary>Setting it on the local player renames it for everyone (as PhotonNetwork.NickName).</summary>
        public string NickName
        {
            get => nickName;
            set
            {
                if (IsLocal) PhotonNetwork.NickName = value;
                else nickName = value ?? "";
            }
        }

        public string UserId { get; internal set; }

        public bool IsLocal { get; }

        public bool IsMasterClient => PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.MasterClientId == ActorNumber;

        public override string ToString() => "#" + ActorNumber.ToString("00") + " '" + nickName + "'";
    }

    /// <summary>The room this client is in.</summary>
    public class Room
    {
        internal readonly Dictionary<int, Player> players = new Dictionary<int, Player>();

        internal Room(string name) { Name = name; }

        public string Name { get; }

        /// <summary>Actor number of the master client (the lowest actor present).</summary>
        public int MasterClientId { get; internal set; }

        public int PlayerCount => players.Count;

        public Dictionary<int, Player> Players => players;

        /// <summary>The player with this actor number, or null when no such player is in the room.</summary>
        public Player GetPlayer(int id)
        {
            Player p;
            return players.TryGetValue(id, out p) ? p : null;
        }

        public override string ToString() => "Room '" + Name + "' (" + players.Count + " players)";
    }

    /// <summary>The client that receives events; PhotonNetwork.NetworkingClient.</summary>
    public class LoadBalancingClient
    {
        /// <summary>Raised on the main thread, from PhotonNetwork.Dispatch, for each received event.</summary>
        public event Action<EventData> EventReceived;

        internal void OnEvent(EventData e)
        {
            var handlers = EventReceived;
            if (handlers == null) return;
            // Each handler runs on its own, so one that throws does not keep the event from the rest.
            foreach (Action<EventData> h in handlers.GetInvocationList())
            {
                try { h(e); }
                catch (Exception ex) { Console.Error.WriteLine("[Photon] EventReceived handler threw on event " + e.Code + ": " + ex); }
            }
        }
    }
}
