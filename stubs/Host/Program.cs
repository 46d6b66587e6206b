// Stand-in for the host: the mod loader (BepInEx 6, IL2CPP) and the game around it, no more.
// At start it does the mod loader's part: it creates the plug-in (its base constructor makes its
// Log) and calls Load. Then it plays the game's frame loop at about 60 frames a second: every frame
// it calls the scene's EventSystem.Update in the il2cpp runtime stand-in (libGameAssembly.so) the
// way the game does, through INativeDetour.Invoke, so the frame runs the detour that installHook
// applied. It stops on Ctrl+C or when standard input closes.
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using BepInEx.Unity.IL2CPP.Hook;

namespace VelleLix.Host;

static class Program
{
    // The native signature of a parameterless instance method: this, then its MethodInfo.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void UpdateFn(nint self, nint method);

    const double Fps = 60;

    static int Main()
    {
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        new Thread(() => { while (Console.In.ReadLine() is not null) { } stop.Set(); }) { IsBackground = true, Name = "host-stdin" }.Start();

        // The mod loader's start
        var plugin = new Plugin();
        plugin.Load();

        // The game's part: the scene's EventSystem, updated once a frame
        nint klass = findClass("UnityEngine.UI.dll", "UnityEngine.EventSystems", "EventSystem");
        nint update = IntPtr.Zero, iter = IntPtr.Zero;
        for (nint m; klass != IntPtr.Zero && (m = Il2CppNative.il2cpp_class_get_methods(klass, ref iter)) != IntPtr.Zero;)
            if (Il2CppNative.Str(Il2CppNative.il2cpp_method_get_name(m)) == "Update") update = m;
        if (update == IntPtr.Zero) { Console.Error.WriteLine("host: EventSystem.Update not found in GameAssembly"); return 1; }
        nint self = Il2CppNative.il2cpp_object_new(klass);
        nint code = Marshal.ReadIntPtr(update); // a MethodInfo starts with its method pointer

        var clock = Stopwatch.StartNew();
        long n = 0;
        while (!stop.IsSet)
        {
            INativeDetour.Invoke<UpdateFn>(code, self, update);
            n++;
            var wait = TimeSpan.FromSeconds(n / Fps) - clock.Elapsed;
            if (wait > TimeSpan.Zero) stop.Wait(wait);
        }
        Console.WriteLine($"host: stopped after {n} frames");
        return 0;
    }

    // A class by image, namespace and name, as the game's own code knows it
    static unsafe nint findClass(string image, string ns, string name)
    {
        nint* asms = Il2CppNative.il2cpp_domain_get_assemblies(Il2CppNative.il2cpp_domain_get(), out UIntPtr count);
        for (ulong i = 0; i < (ulong)count; i++)
        {
            nint img = Il2CppNative.il2cpp_assembly_get_image(asms[i]);
            if (Il2CppNative.Str(Il2CppNative.il2cpp_image_get_name(img)) == image)
                return Il2CppNative.il2cpp_class_from_name(img, ns, name);
        }
        return IntPtr.Zero;
    }
}
