// The player program: does the game's part for the plug-in (boots it as the BepInEx loader would,
// runs frames in real time at 30 a second, passes the player's keys, clicks and game actions).
//   dotnet run --project example -- [--serve PORT] [--relay HOST:PORT --room NAME | --offline]
//                                   --name NICK --user ID --config DIR
// Commands are read from standard input while frames run; end of input quits like `quit`.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace PeakCoinPlayer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            PlayerOptions opt;
            try { opt = PlayerOptions.Parse(args); }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(PlayerOptions.Usage);
                return 2;
            }

            PlayerSession session;
            try { session = PlayerSession.Boot(opt); }
            catch (Exception e) { Console.Error.WriteLine("启动失败: " + e.Message); return 1; }

            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();

            var clock = Stopwatch.StartNew();
            long frame = 0;
            double waitUntil = 0;
            while (!session.Quit)
            {
                // 真实时间 30 帧/秒：先派发 Photon，再走一帧引擎。
                session.Frame();
                frame++;
                if (clock.Elapsed.TotalSeconds >= waitUntil)
                {
                    if (lines.TryTake(out string cmd))
                    {
                        double wait = session.Execute(cmd);
                        if (wait > 0) waitUntil = clock.Elapsed.TotalSeconds + wait;
                    }
                    else if (lines.IsCompleted) session.Execute("quit");
                }
                double next = frame / 30.0;
                double sleep = next - clock.Elapsed.TotalSeconds;
                if (sleep > 0) Thread.Sleep(TimeSpan.FromSeconds(sleep));
            }
            return 0;
        }
    }
}
