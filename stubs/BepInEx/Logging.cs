// Stand-in for the mod loader's API (BepInEx 6, IL2CPP): a log source that writes its lines to the
// host's console, as the mod loader's console and LogOutput.log would.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
    }
}
