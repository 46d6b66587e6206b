// Stand-in for the mod loader's API (BepInEx 6, IL2CPP): the plug-in base class. Its constructor
// names the plug-in's log after its BepInPlugin attribute, as the mod loader does.
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(meta?.Name ?? GetType().Name);
        }

        public ManualLogSource Log { get; }

        public abstract void Load();
    }
}
