// Stand-in for BepInEx's ManualLogSource: writes "[Level  :    source] text" lines to the console.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        public void LogDebug(object data) => Write("Debug", data);

        // One WriteLine per message, so lines from several threads do not interleave.
        private void Write(string level, object data)
            => Console.Out.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}
