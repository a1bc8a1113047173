// The player program's session: boots the plug-in as the BepInEx loader would (config folder, room,
// scene, then the [BepInPlugin] class from PeakCoinMod.dll on a new GameObject), runs one frame at a
// time and carries out the player's commands. Program.cs drives it in real time; tests drive it
// frame by frame.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace PeakCoinPlayer
{
    public sealed class PlayerOptions
    {
        public const string Usage =
            "用法: [--serve PORT] [--relay HOST:PORT --room NAME | --offline] --name NICK --user ID --config DIR";
        public int ServePort = -1;
        public string RelayHost;
        public int RelayPort;
        public string Room = "room";
        public bool Offline;
        public string Name = "player";
        public string User = "user";
        public string ConfigDir = "BepInEx/config";

        public static PlayerOptions Parse(string[] args)
        {
            var o = new PlayerOptions();
            for (int i = 0; i < args.Length; i++)
            {
                string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException("缺少参数值: " + args[i]);
                switch (args[i])
                {
                    case "--serve": o.ServePort = int.Parse(Next(), CultureInfo.InvariantCulture); break;
                    case "--relay":
                        string[] hp = Next().Split(':');
                        if (hp.Length != 2) throw new ArgumentException("--relay 需要 HOST:PORT");
                        o.RelayHost = hp[0];
                        o.RelayPort = int.Parse(hp[1], CultureInfo.InvariantCulture);
                        break;
                    case "--room": o.Room = Next(); break;
                    case "--offline": o.Offline = true; break;
                    case "--name": o.Name = Next(); break;
                    case "--user": o.User = Next(); break;
                    case "--config": o.ConfigDir = Next(); break;
                    default: throw new ArgumentException("未知参数: " + args[i]);
                }
            }
            if (!o.Offline && o.RelayHost == null && o.ServePort < 0)
                throw new ArgumentException("需要 --relay、--serve 或 --offline");
            return o;
        }
    }

    public sealed partial class PlayerSession
    {
        public RelayServer Relay { get; private set; }
        public Component Plugin { get; private set; }
        public bool Quit { get; private set; }
        public TextWriter Out = Console.Out;

        /// <summary>Boots like the game: config folder, room, scene, then the plug-in.</summary>
        public static PlayerSession Boot(PlayerOptions o)
        {
            var s = new PlayerSession();
            Paths.ConfigPath = Path.GetFullPath(o.ConfigDir);
            Directory.CreateDirectory(Paths.ConfigPath);
            string host = o.RelayHost;
            int port = o.RelayPort;
            if (o.ServePort >= 0)
            {
                s.Relay = new RelayServer(o.ServePort);
                s.Relay.Start();
                s.Out.WriteLine("[中继] 监听 127.0.0.1:" + s.Relay.Port);
                if (host == null) { host = "127.0.0.1"; port = s.Relay.Port; }
            }
            if (o.Offline) PhotonNetwork.GoOffline(o.Name, o.User);
            else if (!PhotonNetwork.JoinRelay(host, port, o.Room, o.Name, o.User))
                throw new InvalidOperationException("无法加入房间 " + o.Room + " @ " + host + ":" + port);
            PhotonNetwork.Dispatch();
            GameWorld.Build();
            PhotonNetwork.PlayerListChanged += GameWorld.SyncCharacters;
            s.LoadPlugin();
            return s;
        }

        /// <summary>As BepInEx does: finds the [BepInPlugin] class in PeakCoinMod.dll and adds it to a new GameObject.</summary>
        private void LoadPlugin()
        {
            var asm = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "PeakCoinMod.dll"));
            Type type = asm.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t)
                                                   && t.GetCustomAttribute<BepInPlugin>() != null);
            var go = new GameObject(type.FullName);
            UnityEngine.Object.DontDestroyOnLoad(go);
            Plugin = go.AddComponent(type);
        }

        /// <summary>One frame: what Photon received, then one engine step.</summary>
        public void Frame()
        {
            PhotonNetwork.Dispatch();
            EngineLoop.Step();
        }

        /// <summary>Leaves the room and stops the relay, after the quit message.</summary>
        public void Shutdown()
        {
            if (Quit) return;
            Quit = true;
            EngineLoop.SendQuit();
            PhotonNetwork.PlayerListChanged -= GameWorld.SyncCharacters;
            PhotonNetwork.Leave();
            Relay?.Stop();
        }
    }
}
