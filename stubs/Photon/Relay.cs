/*
 * Stand-in for Photon's servers: a loopback room relay (RelayServer) and its connection
 * (RelayLink), plus RelayClient, a bare client a test uses to act as another player.
 *
 * Protocol (frames of Wire.cs, each an object[] whose first element is the message kind):
 *   client -> relay
 *     Join   [1, room, nickName, userId]
 *     Rename [2, nickName]
 *     Event  [3, receivers(byte), targetActors(int[] or null), echo(bool), code(byte), content]
 *     Rpc    [4, receivers(byte), targetActors(int[] or null), echo(bool), viewId, method, args(object[])]
 *   relay -> client
 *     List   [10, yourActor, masterActor, actors(int[]), nickNames(string[]), userIds(string[])]
 *     Event  [11, sender, code, content]
 *     Rpc    [12, sender, viewId, method, args]
 * Routing follows Photon: All = the whole room, Others = all but the sender, MasterClient = the
 * lowest actor present, TargetActors = the listed actors. "echo" false leaves the sender out
 * (PhotonNetwork delivers its own copy locally); RelayClient sends with echo true.
 * Actors are numbered from 1 in join order per room (numbers are not reused while the room
 * lives); every join, leave (or closed socket) and rename sends every member the player list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Photon.Pun;

namespace Photon.Realtime
{
    internal static class Proto
    {
        public const byte Join = 1, Rename = 2, Event = 3, Rpc = 4;
        public const byte List = 10, EventOut = 11, RpcOut = 12;
    }

    /// <summary>The room relay on 127.0.0.1. Port 0 picks a free port (read Port after Start).</summary>
    public sealed class RelayServer : IDisposable
    {
        sealed class Member
        {
            public TcpClient Tcp;
            public NetworkStream Stream;
            public readonly object WriteLock = new object();
            public string Room;
            public int Actor;
            public string Nick;
            public string UserId;
        }

        readonly object _gate = new object();
        readonly List<Member> _members = new List<Member>();
        readonly List<Member> _connections = new List<Member>();
        readonly Dictionary<string, int> _lastActor = new Dictionary<string, int>();
        readonly int _requestedPort;
        TcpListener _listener;
        volatile bool _running;

        public RelayServer(int port) { _requestedPort = port; }

        /// <summary>The port the relay listens on (the real one once started).</summary>
        public int Port { get; private set; }

        public void Start()
        {
            if (_running) return;
            _listener = new TcpListener(IPAddress.Loopback, _requestedPort);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _running = true;
            new Thread(AcceptLoop) { IsBackground = true, Name = "RelayServer accept" }.Start();
        }

        public void Stop()
        {
            if (!_running) return;
            _running = false;
            try { _listener.Stop(); } catch { }
            List<Member> all;
            lock (_gate) { all = new List<Member>(_connections); _connections.Clear(); _members.Clear(); _lastActor.Clear(); }
            foreach (var m in all) Close(m);
        }

        public void Dispose() => Stop();

        void AcceptLoop()
        {
            while (_running)
            {
                TcpClient tcp;
                try { tcp = _listener.AcceptTcpClient(); }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { if (!_running) return; continue; }
                catch (InvalidOperationException) { return; }
                tcp.NoDelay = true;
                var m = new Member { Tcp = tcp, Stream = tcp.GetStream() };
                lock (_gate)
                {
                    if (!_running) { Close(m); return; }
                    _connections.Add(m);
                }
                new Thread(() => Serve(m)) { IsBackground = true, Name = "RelayServer client" }.Start();
            }
        }

        void Serve(Member m)
        {
            try
            {
                while (_running)
                {
                    var msg = Wire.ReadFrame(m.Stream) as object[];
                    if (msg == null) break;
                    if (msg.Length == 0 || !(msg[0] is byte)) continue;
                    lock (_gate) Handle(m, msg);
                }
            }
            catch (Exception) { /* socket closed or broken frame: the member leaves */ }
            finally { Remove(m); }
        }

        // Called under _gate.
        void Handle(Member m, object[] msg)
        {
            switch ((byte)msg[0])
            {
                case Proto.Join:
                {
                    if (m.Room != null || msg.Length < 4) return;
                    m.Room = msg[1] as string ?? "";
                    m.Nick = msg[2] as string ?? "";
                    m.UserId = msg[3] as string ?? "";
                    int last;
                    _lastActor.TryGetValue(m.Room, out last);
                    m.Actor = last + 1;
                    _lastActor[m.Room] = m.Actor;
                    _members.Add(m);
                    SendList(m.Room);
                    return;
                }
                case Proto.Rename:
                    if (m.Room == null || msg.Length < 2) return;
                    m.Nick = msg[1] as string ?? "";
                    SendList(m.Room);
                    return;
                case Proto.Event:
                case Proto.Rpc:
                {
                    if (m.Room == null || msg.Length < 4) return;
                    var group = (ReceiverGroup)(msg[1] is byte g ? g : (byte)0);
                    var targets = msg[2] as int[];
                    bool echo = msg[3] is bool e && e;
                    // Forwarded as [kind + 8, sender, ...what follows the routing fields].
                    var fwd = new object[msg.Length - 2];
                    fwd[0] = (byte)((byte)msg[0] + 8);
                    fwd[1] = m.Actor;
                    Array.Copy(msg, 4, fwd, 2, msg.Length - 4);
                    byte[] frame = Wire.Frame(fwd);
                    foreach (var r in Route(m, group, targets, echo)) Send(r, frame);
                    return;
                }
            }
        }

        List<Member> Route(Member from, ReceiverGroup group, int[] targets, bool echo)
        {
            var room = _members.Where(x => x.Room == from.Room).ToList();
            if (targets != null)
                return room.Where(x => targets.Contains(x.Actor) && (echo || x != from)).ToList();
            switch (group)
            {
                case ReceiverGroup.All: return room.Where(x => echo || x != from).ToList();
                case ReceiverGroup.MasterClient:
                {
                    var master = room.OrderBy(x => x.Actor).FirstOrDefault();
                    return master != null && (echo || master != from) ? new List<Member> { master } : new List<Member>();
                }
                default: return room.Where(x => x != from).ToList();
            }
        }

        // Called under _gate.
        void SendList(string room)
        {
            var inRoom = _members.Where(x => x.Room == room).OrderBy(x => x.Actor).ToList();
            if (inRoom.Count == 0) return;
            int[] actors = inRoom.Select(x => x.Actor).ToArray();
            string[] nicks = inRoom.Select(x => x.Nick).ToArray();
            string[] ids = inRoom.Select(x => x.UserId).ToArray();
            foreach (var m in inRoom)
                Send(m, Wire.Frame(new object[] { Proto.List, m.Actor, actors[0], actors, nicks, ids }));
        }

        void Send(Member m, byte[] frame)
        {
            try { lock (m.WriteLock) m.Stream.Write(frame, 0, frame.Length); }
            catch (Exception) { Close(m); /* its reader thread ends and removes it */ }
        }

        void Remove(Member m)
        {
            lock (_gate)
            {
                _connections.Remove(m);
                if (_members.Remove(m))
                {
                    if (_members.Any(x => x.Room == m.Room)) SendList(m.Room);
                    else _lastActor.Remove(m.Room);
                }
            }
            Close(m);
        }

        static void Close(Member m)
        {
            try { m.Tcp.Close(); } catch { }
        }
    }

    /// <summary>One client connection to the relay: a reader thread hands every message to onMessage.</summary>
    internal sealed class RelayLink
    {
        readonly TcpClient _tcp;
        readonly NetworkStream _stream;
        readonly object _writeLock = new object();
        readonly Action<object[]> _onMessage;
        readonly Action _onLost;
        volatile bool _closed;

        RelayLink(TcpClient tcp, Action<object[]> onMessage, Action onLost)
        {
            _tcp = tcp;
            _stream = tcp.GetStream();
            _onMessage = onMessage;
            _onLost = onLost;
        }

        public static RelayLink Connect(string host, int port, Action<object[]> onMessage, Action onLost)
        {
            var tcp = new TcpClient();
            var connect = tcp.ConnectAsync(host, port);
            if (!connect.Wait(5000)) { tcp.Close(); throw new TimeoutException("relay " + host + ":" + port + " did not answer"); }
            tcp.NoDelay = true;
            var link = new RelayLink(tcp, onMessage, onLost);
            new Thread(link.ReadLoop) { IsBackground = true, Name = "Photon relay link" }.Start();
            return link;
        }

        public bool Connected => !_closed;

        public void Send(object[] message)
        {
            byte[] frame = Wire.Frame(message);
            lock (_writeLock)
            {
                if (_closed) throw new InvalidOperationException("not connected to the relay");
                _stream.Write(frame, 0, frame.Length);
            }
        }

        public void Close()
        {
            _closed = true;
            try { _tcp.Close(); } catch { }
        }

        void ReadLoop()
        {
            try
            {
                while (true)
                {
                    var msg = Wire.ReadFrame(_stream) as object[];
                    if (msg == null) break;
                    if (msg.Length > 0 && msg[0] is byte) _onMessage(msg);
                }
            }
            catch (Exception) { }
            bool lost = !_closed;
            Close();
            if (lost && _onLost != null) _onLost();
        }

        /// <summary>Reads a List message: (your actor, master actor, players in actor order).</summary>
        public static (int you, int master, List<(int actor, string nick, string userId)> players) ParseList(object[] m)
        {
            var actors = (int[])m[3];
            var nicks = (string[])m[4];
            var ids = (string[])m[5];
            var list = new List<(int, string, string)>();
            for (int i = 0; i < actors.Length; i++) list.Add((actors[i], nicks[i], ids[i]));
            return ((int)m[1], (int)m[2], list);
        }
    }

    /// <summary>
    /// A bare relay client, for tests: another player in the room that raises events and reads
    /// what it receives. It has no scene; received PhotonView arguments arrive as view ids (int).
    /// </summary>
    public sealed class RelayClient : IDisposable
    {
        readonly object _gate = new object();
        readonly List<(int sender, byte code, object content)> _events = new List<(int, byte, object)>();
        readonly List<(int sender, int viewId, string method, object[] args)> _rpcs = new List<(int, int, string, object[])>();
        volatile IReadOnlyList<(int actor, string nick, string userId)> _players = Array.Empty<(int, string, string)>();
        RelayLink _link;

        RelayClient() { }

        public static RelayClient Connect(string host, int port, string room, string nickName, string userId)
        {
            var c = new RelayClient();
            c._link = RelayLink.Connect(host, port, c.OnMessage, null);
            c._link.Send(new object[] { Proto.Join, room ?? "", nickName ?? "", userId ?? "" });
            lock (c._gate)
            {
                var deadline = DateTime.UtcNow.AddSeconds(5);
                while (c.ActorNumber == 0)
                {
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) { c.Dispose(); throw new TimeoutException("no player list from the relay"); }
                    Monitor.Wait(c._gate, left);
                }
            }
            return c;
        }

        /// <summary>This client's actor number in the room.</summary>
        public int ActorNumber { get; private set; }

        /// <summary>The latest player list from the relay, in actor order.</summary>
        public IReadOnlyList<(int actor, string nick, string userId)> Players => _players;

        /// <summary>Raises an event with Photon's routing; ReceiverGroup.All reaches this client too.</summary>
        public void RaiseEvent(byte code, object content, ReceiverGroup group = ReceiverGroup.Others, int[] targetActors = null)
        {
            _link.Send(new object[] { Proto.Event, (byte)group, targetActors, true, code, content });
        }

        /// <summary>Sends an RPC to the view with this id in the other players' scenes.</summary>
        public void Rpc(int viewId, string methodName, RpcTarget target, params object[] parameters)
        {
            var group = target == RpcTarget.MasterClient ? ReceiverGroup.MasterClient
                : target == RpcTarget.Others || target == RpcTarget.OthersBuffered ? ReceiverGroup.Others
                : ReceiverGroup.All;
            _link.Send(new object[] { Proto.Rpc, (byte)group, null, true, viewId, methodName, parameters ?? new object[0] });
        }

        /// <summary>Waits for the first received event with this code and removes it.</summary>
        public bool TryTake(byte code, out object content, int timeoutMs)
        {
            lock (_gate)
            {
                var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                while (true)
                {
                    int i = _events.FindIndex(x => x.code == code);
                    if (i >= 0) { content = _events[i].content; _events.RemoveAt(i); return true; }
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) { content = null; return false; }
                    Monitor.Wait(_gate, left);
                }
            }
        }

        /// <summary>Waits for the first received RPC with this method name and removes it.</summary>
        public bool TryTakeRpc(string methodName, out int viewId, out object[] args, int timeoutMs)
        {
            lock (_gate)
            {
                var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                while (true)
                {
                    int i = _rpcs.FindIndex(x => x.method == methodName);
                    if (i >= 0) { viewId = _rpcs[i].viewId; args = _rpcs[i].args; _rpcs.RemoveAt(i); return true; }
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) { viewId = 0; args = null; return false; }
                    Monitor.Wait(_gate, left);
                }
            }
        }

        public void Dispose() => _link?.Close();

        void OnMessage(object[] m)
        {
            lock (_gate)
            {
                switch ((byte)m[0])
                {
                    case Proto.List:
                    {
                        var l = RelayLink.ParseList(m);
                        _players = l.players.AsReadOnly();
                        ActorNumber = l.you;
                        break;
                    }
                    case Proto.EventOut:
                        _events.Add(((int)m[1], (byte)m[2], ViewsToIds(m[3])));
                        break;
                    case Proto.RpcOut:
                        _rpcs.Add(((int)m[1], (int)m[2], (string)m[3], ViewsToIds(m[4]) as object[]));
                        break;
                }
                Monitor.PulseAll(_gate);
            }
        }

        static object ViewsToIds(object o)
        {
            if (o is ViewRef v) return v.ViewId;
            if (o != null && o.GetType() == typeof(object[]) && o is object[] a)
            {
                var copy = new object[a.Length];
                for (int i = 0; i < a.Length; i++) copy[i] = ViewsToIds(a[i]);
                return copy;
            }
            return o;
        }
    }
}
