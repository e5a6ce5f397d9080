// Stand-in for BepInEx's log source: each line goes to the console and to LineWritten.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        // Raised with every formatted line (tests read the log through it).
        public static event Action<string> LineWritten;

        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        void Write(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            Console.Out.WriteLine(line);
            LineWritten?.Invoke(line);
        }
    }
}
