// Stand-in for the mod loader's API (BepInEx 6, IL2CPP): the plug-in attributes.
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { }
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    // The plug-in imports this namespace; the stand-in has nothing in it that the plug-in calls.
    internal static class Empty { }
}
