// Stand-in for BepInEx.Logging (the mod loader's logging, which cannot be had here): each line goes to
// the console as the loader's console shows it.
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

        public void LogInfo(object data) => Write("Info   ", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error  ", data);

        private void Write(string level, object data) => Console.Out.WriteLine("[" + level + ": " + SourceName + "] " + data);
    }
}
