using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;

namespace VelleLix;

[BepInPlugin("de.evronia.supermarket-bridge", "vellelix", "0.2.0")]
[BepInProcess("Supermarket Simulator.exe")]
public class Plugin : BasePlugin
{
    public override void Load()
    {
        GameBridge.BepLog = Log;
        // Config and log files are placed next to the plugin DLL, not in the game folder.
        GameBridge.g_dir = System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
        GameBridge.loadConfig();
        // The stream is on exactly when a key was loaded; the same test gates startStream below.
        GameBridge.ld_log($"vellelix {GameBridge.Version} (windows), stream {(GameBridge.g_key is not null ? "on" : "off (no key)")}, local test {(GameBridge.g_localTest ? "on" : "off")}");
        // The hook is installed before either network start, so both see it already in place.
        GameBridge.installHook();
        // BepInEx's console window has no consumer; it can come back via a
        // config-file change on the next start if you want it
        quietConsole();

        if (GameBridge.g_key is not null) GameBridge.startStream();
        if (GameBridge.g_localTest) GameBridge.startLocalServer();
    }

    /// <summary>
    /// Sets Logging.Console.Enabled to false in BepInEx.cfg if it is on;
    /// takes effect from the next start.
    /// </summary>
    static void quietConsole()
    {
        try
        {
            // TryGetEntry finds only entries BepInEx has bound already, so a missing entry is left
            // untouched, not created.
            var entryEnabled = ConfigFile.CoreConfig.TryGetEntry(
                new ConfigDefinition("Logging.Console", "Enabled"), out ConfigEntry<bool> e);
            if (entryEnabled && e.Value)
            {
                // Setting the value writes BepInEx.cfg; the running console stays open.
                e.Value = false;
                GameBridge.ld_log("BepInEx console off from the next start");
            }
        }
        catch (System.Exception ex) { GameBridge.ld_log("console setting: " + ex.Message); }
    }
}
