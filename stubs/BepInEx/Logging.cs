// Stand-in for BepInEx's logging (BepInEx.Logging.ManualLogSource): each call prints one line to
// standard output as "[Level  :Source] message", the way BepInEx's console shows it.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private static readonly object Gate = new object();

        public string SourceName { get; private set; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) { Write("Info   ", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error  ", data); }
        public void LogMessage(object data) { Write("Message", data); }
        public void LogDebug(object data) { Write("Debug  ", data); }

        private void Write(string level, object data)
        {
            lock (Gate)
            {
                Console.Out.WriteLine("[" + level + ":" + SourceName + "] " + (data == null ? "" : data.ToString()));
                Console.Out.Flush();
            }
        }
    }
}
