// Test harness: boots the plug-in in this process through the player program's own session (as the
// player program does), and runs other players as child player programs or relay clients.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using PeakCoinPlayer;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeakCoinMod.Tests
{
    /// <summary>The plug-in booted in this process; one at a time (its state is static).</summary>
    public sealed class Game : IDisposable
    {
        public readonly string ConfigDir;
        public PlayerSession Session { get; private set; }
        public readonly StringWriter Log = new StringWriter();

        private Game(string configDir) { ConfigDir = configDir; }

        public static string NewConfigDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "peakcoin-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Boots offline: this player is the host (actor 1, master).</summary>
        public static Game Offline(string configDir = null, string user = "host-user")
            => Boot(new PlayerOptions { Offline = true, Name = "Host", User = user, ConfigDir = configDir ?? NewConfigDir() });

        /// <summary>Boots on a relay room, serving the relay here when port is 0.</summary>
        public static Game OnRelay(int relayPort, string name, string user, string configDir = null, string room = "room")
        {
            var o = new PlayerOptions { Name = name, User = user, Room = room, ConfigDir = configDir ?? NewConfigDir() };
            if (relayPort == 0) o.ServePort = 0; else { o.RelayHost = "127.0.0.1"; o.RelayPort = relayPort; }
            return Boot(o);
        }

        private static Game Boot(PlayerOptions o)
        {
            var g = new Game(o.ConfigDir);
            ClientHistory.Entries.Clear(); // a new session starts with no history
            var stdout = Console.Out;
            Console.SetOut(TextWriter.Synchronized(g.Log));
            g.Session = PlayerSession.Boot(o);
            g.Session.Out = g.Log;
            return g;
        }

        public int RelayPort => Session.Relay.Port;

        /// <summary>Runs n frames (Photon dispatch, one engine step), letting the network catch up.</summary>
        public void Frames(int n = 1)
        {
            for (int i = 0; i < n; i++) { Session.Frame(); Thread.Sleep(1); }
        }

        /// <summary>
        /// Runs frames in real time (30 a second, so engine time keeps pace with other players'
        /// processes) until cond holds; fails after timeout seconds.
        /// </summary>
        public void Until(Func<bool> cond, string what, double timeout = 10)
        {
            var sw = Stopwatch.StartNew();
            for (long frame = 1; !cond(); frame++)
            {
                if (sw.Elapsed.TotalSeconds > timeout) throw new TimeoutException("timed out waiting for " + what + "\n" + Log);
                Session.Frame();
                double ahead = frame / 30.0 - sw.Elapsed.TotalSeconds;
                if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
            }
        }

        /// <summary>A player command, then one frame so a queued key or click lands.</summary>
        public void Do(string command, int frames = 1)
        {
            Session.Execute(command);
            Frames(frames);
        }

        public IReadOnlyList<string> Screen => EngineLoop.Screen;
        public bool Shows(string text) => EngineLoop.Screen.Any(s => s.Contains(text));

        public void Dispose()
        {
            Session.Shutdown();
            new Harmony("com.github.jallaria.modname").UnpatchAll("com.github.jallaria.modname");
            // A new process starts with the host panel closed.
            typeof(PeakCoinMod.Host.HostUI).GetField("IsOpen", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            EngineLoop.Reset();
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        }
    }

    /// <summary>Another player: the player program in its own process, driven through standard input.</summary>
    public sealed class ChildPlayer : IDisposable
    {
        private readonly Process _p;
        private readonly List<string> _lines = new List<string>();
        public readonly string ConfigDir;

        public ChildPlayer(string args, string configDir = null)
        {
            ConfigDir = configDir ?? Game.NewConfigDir();
            var psi = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "PeakCoinPlayer.dll") + "\" " + args + " --config \"" + ConfigDir + "\"")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            _p = Process.Start(psi);
            _p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _p.BeginOutputReadLine();
            _p.BeginErrorReadLine();
        }

        /// <summary>A host in its own process serving the relay for room "r"; returns once its panel is ready.</summary>
        public static ChildPlayer ServeRoom(string configDir = null)
        {
            var host = new ChildPlayer("--serve 0 --room r --name Host --user h", configDir);
            host.WaitFor("配置界面已就绪");
            return host;
        }

        /// <summary>This process joins the served room as client "Cli"; the host turns the mod on.</summary>
        public Game JoinAsClient(string configDir = null)
        {
            int at = WaitFor("[中继] 监听");
            var g = Game.OnRelay(int.Parse(System.Text.RegularExpressions.Regex.Match(Lines[at], @"(\d+)$").Value), "Cli", "c", configDir, "r");
            // The host may switch the mod on only once it has this client's hello: its ack (168) or
            // state push (169) then says that everyone has the mod.
            g.Until(() => PeakCoinMod.ModRuntime.HostHasMod && PeakCoinMod.ModRuntime.AllPlayersHaveMod, "the host's handshake", 20);
            Send("key F2");
            Send("click 模组：已关闭");
            try { g.Until(() => PeakCoinMod.ModRuntime.Active && PeakCoinMod.ClientConfig.Ready, "mod on", 20); }
            catch (TimeoutException e) { throw new TimeoutException(e.Message + "\nhost:\n" + string.Join("\n", Lines)); }
            return g;
        }

        public string[] Lines { get { lock (_lines) return _lines.ToArray(); } }
        public void Send(string command) { _p.StandardInput.WriteLine(command); _p.StandardInput.Flush(); }

        /// <summary>Waits for a line containing text, printed after line index `from`; returns its index.</summary>
        public int WaitFor(string text, double timeout = 20, int from = 0, Action pump = null)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < timeout)
            {
                string[] l = Lines;
                for (int i = from; i < l.Length; i++) if (l[i].Contains(text)) return i;
                if (pump != null) pump(); else Thread.Sleep(20);
            }
            throw new TimeoutException("child never printed \"" + text + "\":\n" + string.Join("\n", Lines));
        }

        public void Dispose()
        {
            try { if (!_p.HasExited) { Send("quit"); if (!_p.WaitForExit(5000)) _p.Kill(true); } } catch { }
            _p.Dispose();
        }
    }
}
