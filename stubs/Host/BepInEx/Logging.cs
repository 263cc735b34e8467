// Stand-in for BepInEx's log source (not the mod loader): every line goes to the console and to
// ManualLogSource.Lines, which the example and tests read.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public static readonly List<string> Lines = new();

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        void Write(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}
