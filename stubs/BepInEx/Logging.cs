// Stand-in for BepInEx's logging: sources registered with the logger write to the console; a source
// made with new and never registered writes nothing.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) { Log("Info   ", data); }
        public void LogWarning(object data) { Log("Warning", data); }

        void Log(string level, object data)
        {
            if (Logger.IsRegistered(this)) Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
        }
    }

    public static class Logger
    {
        static readonly List<ManualLogSource> Sources = new List<ManualLogSource>();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            lock (Sources) Sources.Add(source);
            return source;
        }

        internal static bool IsRegistered(ManualLogSource source)
        {
            lock (Sources) return Sources.Contains(source);
        }
    }
}
