// Stand-in for the mod loader's API (BepInEx 6, IL2CPP): native detours. No machine code is
// patched here. A detour applied on a native function is recorded; the host, playing the game,
// calls the function through Invoke, which runs the detour, and the detour's "original" calls the
// native function itself.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BepInEx.Unity.IL2CPP.Hook
{
    public interface INativeDetour
    {
        static readonly Dictionary<nint, Delegate> s_applied = new Dictionary<nint, Delegate>();

        public static INativeDetour CreateAndApply<T>(nint from, T to, out T original) where T : Delegate
        {
            original = Marshal.GetDelegateForFunctionPointer<T>(from);
            lock (s_applied) s_applied[from] = to;
            return new Applied();
        }

        /// <summary>Calls the native function at target the way the game does: through its detour
        /// when one is applied, else directly.</summary>
        public static void Invoke<T>(nint target, params object[] args) where T : Delegate
        {
            Delegate d;
            lock (s_applied) s_applied.TryGetValue(target, out d);
            (d ?? Marshal.GetDelegateForFunctionPointer<T>(target)).DynamicInvoke(args);
        }

        sealed class Applied : INativeDetour { }
    }
}
