/*
 * Turns named stream actions into game effects and shares some of them over Photon co-op.
 * runCatalogAction reads an action definition from the pack's JSON catalogue and may first check a
 * "when" guard against a live game value. It then runs either a builtin through runBuiltin or a
 * list of raw game calls, and shows the definition's notice as a banner. The globals
 * g_actionValue, g_actionName, g_actionAvatar and g_fxOnly act as hidden inputs, so callers must
 * set them before each action. The co-op helpers write JSON strings into Photon custom properties;
 * the board summary published under "ldboard" is parsed back by coopReadBoard into g_boardShared.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Hook;

namespace VelleLix;

public static partial class GameBridge
{
    public const string Version = "0.2.0";
    private static string g_logPath;
    private static readonly object g_logLock;
    public static ManualLogSource BepLog;
    private static readonly List<JsonElement> g_pending;
    /// <summary>
    /// Replaced as a whole by readWheelWeights and read by wheelPick; while null, every wheel key
    /// counts as unweighted.
    /// </summary>
    private static Dictionary<string, double> g_wheelWeights;
    public static string g_url;
    public static string g_key;
    public static string g_slug;
    public static bool g_localTest;
    public static bool g_autoContinue;
    public static bool g_dump;
    public static bool g_upperFloor;
    public static bool g_true;
    public static bool g_ready;
    /// <summary>
    /// A value above zero overrides catalogue defaults (amounts, percent and step arguments, times,
    /// furnish and rush sizes); zero or less keeps the catalogue's own numbers.
    /// </summary>
    public static double g_actionValue;
    public static string g_actionName;
    // Sender's avatar, so something spawned by the button can show whose it is.
    public static string g_actionAvatar;
    // Watching is not co-op's host: render the game's side effects, never
    // the game's own world action, which the host already ran.
    public static bool g_fxOnly;
    // The game's own fx set, minus what changes game state.
    private static readonly string[] CoopVisual;
    private static readonly List<JsonElement> g_coopOut;
    private static readonly List<JsonElement> g_coopReq;
    private static readonly HashSet<string> g_coopSeen;
    private static readonly HashSet<int> g_coopSynced;
    private static bool g_coopReplay;
    private static bool g_coopRoomSynced;
    private static bool g_coopStarted;
    private static int g_coopRoleNow;
    private static int g_coopOrigin;
    private static int g_coopCleanupTicks;
    private static nint s_stringK;
    /// <summary>
    /// Per board category, the (name, value, picture source) entries parsed from the room's
    /// "ldboard" property.
    /// </summary>
    private static Dictionary<string, List<(string, double, string)>> g_boardShared;
    /// <summary>
    /// Last raw "ldboard" string taken by coopReadBoard, so an unchanged property is not parsed
    /// again.
    /// </summary>
    private static string g_boardSharedJson;
    private static bool s_avatarLogged;
    private const string StoreScenePath = "Assets/- Project -/Scenes/BuildedScenes/Multiplayer";
    /// <summary>
    /// Non-null only while a restock runs with co-op extras present; it collects the restock
    /// records that get attached under "rs".
    /// </summary>
    public static List<int[]> g_restockLog;
    private static int g_coopResetPhase;
    private static readonly List<JsonElement> g_coopResetQueue;
    private static bool g_coopRejoinAsked;
    private static JsonElement? g_coopEvent;
    public const string kCustomization = "__Project__.Scripts.Managers.CustomizationManager";
    private static bool s_slotNetWarned;
    private static Dictionary<string, double> g_tempUntil;
    private static Dictionary<string, object> g_tempOriginal;
    private static double? g_payUntil;
    private static bool g_payCard;
    public static string g_wheelForced;
    public static string g_wheelLastPick;
    public static string g_dir;
    private static readonly ConcurrentDictionary<string, nint> s_imageCache;
    private static readonly ConcurrentDictionary<string, nint> s_classCache;
    private static readonly ConcurrentDictionary<(nint, string, int, string), nint> s_methodCache;
    public static bool g_failed;
    public const int T_VOID = 1;
    public const int T_BOOL = 2;
    public const int T_CHAR = 3;
    public const int T_I1 = 4;
    public const int T_U1 = 5;
    public const int T_I2 = 6;
    public const int T_U2 = 7;
    public const int T_I4 = 8;
    public const int T_U4 = 9;
    public const int T_I8 = 10;
    public const int LiquidSeed = 11;
    public const int RingCount = 12;
    public const int T_STRING = 14;
    public const int T_VALUETYPE = 17;
    private static readonly Dictionary<nint, nint> s_instances;
    private static nint s_playerInstanceK;
    private static nint s_cachedPtrField;
    public static string g_coopCam;
    public static Dictionary<string, object> g_coopExtra;
    private static readonly Random g_rand;
    private static readonly Dictionary<string, nint> g_rootHits;
    private static readonly Dictionary<string, double> g_rootMisses;
    private static readonly object g_qLock;
    private static readonly List<(double, Action)> g_queue;
    private static readonly Stopwatch g_clock;
    private static Dictionary<int, Color[]> g_discoMats;
    private static bool g_discoWasOn;
    private static bool g_discoOn;
    private static readonly Color[] g_discoPalette;
    private static bool g_anomaly;
    private static bool g_blackHole;
    private static int s_looseLimit;
    private static bool s_looseLogged;
    private static bool g_bankrupting;
    private static double g_bigHeadUntil;
    private static int g_teleportFxCount;
    private static int g_jailSerial;
    private static readonly Dictionary<int, int> g_jailCopySerial;
    private static int g_jailCopyCounter;
    private static int g_boxSerial;
    /// <summary>
    /// That is 3 × 1024 × 1024 bytes.
    /// </summary>
    private const int kMaxPicture = 3145728;
    private static readonly HttpClient g_pictureHttp;
    private static readonly Uri s_tiktokReferer;
    public const int LocalPort = 47811;
    private static UpdateFn g_hook;
    private static UpdateFn g_orig;
    private static INativeDetour g_detour;
    private static double g_lastTick;
    private static bool g_gaveUp;
    private static int g_acTicks;
    private static int g_acPhase;
    private static readonly string[] DevCommands;
    private static nint s_physicsK;
    private static nint s_raycastM;
    private static nint s_linecastM;
    private static nint s_overlapBoxM;
    private const float SCAN_CELL = 0.5f;
    private const int SCAN_NU = 80;
    private const int SCAN_NV = 160;
    private const byte C_OUT = 0;
    private const byte C_INSIDE = 1;
    private const byte C_OPEN = 2;
    private const byte C_REACHED = 3;
    private const byte C_USED = 4;
    private const byte C_CLEAR = 5;
    private const float kFace = 1f;
    private static List<(nint, Vec3, Quat)> g_pendingDisplays;
    private static bool g_restocking;
    /// <summary>
    /// ThreadStatic gives each thread its own copy, which starts false on every thread.
    /// </summary>
    [ThreadStatic]
    private static bool t_noMips;
    private static readonly Dictionary<(int, int), List<nint>> g_texPool;
    private static int g_siteSerial;
    private static int g_storageSerial;
    private static readonly List<ViewerTag> g_viewerTags;
    private const int kTagFrames = 10;
    private static bool g_viewerTagTick;
    private static int g_viewerTagSerial;
    private static readonly BlockingCollection<Action> s_drawJobs;
    private static Thread s_drawThread;
    private static readonly object s_drawLock;
    private const double kSpawnGap = 1.3;
    private static double g_nextSpawn;
    private static bool g_navRebuild;
    private static JsonObject g_board;
    private static Dictionary<string, byte[]> g_boardPics;
    private static nint g_boardTex;
    private static nint g_boardMat;
    private static bool g_boardDirty;
    private static string g_lang;
    private static nint s_localizationK;
    private static nint s_localeK;
    private static bool s_localizationTried;
    private static Dictionary<string, JsonElement> s_actionTexts;
    private static double s_actionTextsAt;
    private static readonly List<Toast> g_toasts;
    private static bool g_toastTicking;
    private const int kToastFrames = 10;
    private const float kToastH = 104f;
    private const float kToastTextW = 620f;
    private const float kToastGap = 10f;
    private const float kToastPx = 1.5f;
    private static nint s_rawImageK;
    private static nint s_graphicK;
    private static readonly float[] kEvroniaMark;
    private static readonly float[] kEvroniaWord;
    private static JsonObject g_floor;
    private static readonly List<nint> g_floorHidden;
    private static int g_stairBlocked;
    private static nint s_paintRefH;
    private static readonly List<nint> g_roofColliders;
    private static FRect g_towerRect;
    private static FRect g_roomRect;
    private static StoreFrame g_roofFrame;
    private static float g_roofLevel;
    private static nint g_playerT;
    private static bool g_roofTick;
    private static bool g_roofIgnored;
    private static nint s_roofOverlapM;
    private static readonly int[,] kStairSides;
    private static bool g_wheelOn;
    private static readonly double[,] kWheelPal;
    private static nint s_inStoreK;
    private static nint s_inStoreP;
    private static nint s_inStoreA;
    private static nint s_inStoreB;
    private static int g_worldInside;

    /// <summary>
    /// Maps a builtin name to its game routine and returns true when that routine reports any
    /// effect, either a positive count or true. count scales most of the routines, and arg is the
    /// catalogue argument as runCatalogAction converted it: a string, a double or a cloned
    /// JsonElement. Several timed effects take a clamped duration with a default of their own.
    /// Unknown names are logged and return false.
    /// </summary>
    private static bool runBuiltin(string b, int count, object arg)
    {
        switch (b)
        {
            case "level": return changeLevel(argInt(arg) * count) > 0;
            case "hire": return staff(argStr(arg), true, count) > 0;
            case "fire": return staff(argStr(arg), false, count) > 0;
            case "prices_all": return changePrices(argFloat(arg), true) > 0;
            // Runs changePrices count times and sums the results, while prices_all runs it once
            // whatever count is.
            case "prices_random": { int n = 0; for (int i = 0; i < count; i++) n += changePrices(argFloat(arg), false); return n > 0; }
            case "license": return unlockLicenses(argStr(arg) == "all") > 0;
            // "dirt" gives cleanUp(false, true, count), "garbage" gives (true, false, count), and
            // "all" gives (true, true, 0); any other text passes true for both flags with count.
            case "clean": { string what = argStr(arg); return cleanUp(what != "dirt", what != "garbage", what == "all" ? 0 : count) > 0; }
            case "destroy_product": return destroyProducts(count) > 0;
            case "restock":
                // The log exists only during this call. Its entries are attached under "rs" when
                // there are any, and it is set back to null so restocks from other paths record
                // nothing.
                if (g_coopExtra != null) g_restockLog = new List<int[]>();
                int rn = restockShelves(60);
                if (g_coopExtra != null && g_restockLog.Count > 0) g_coopExtra["rs"] = g_restockLog;
                g_restockLog = null;
                return rn > 0;
            case "store_name": return setStoreName(argStr(arg));
            case "floor_box": return floorBoxes(count) > 0;
            case "paint_box": return paintBoxes(count) > 0;
            case "furniture_box": return furnitureBoxes(count) > 0;
            case "clear_boxes": return clearEmptyBoxes() > 0;
            case "temp":
                // Only a JSON object argument reaches tempStatic; a string or number argument
                // fails without calling it.
                return arg is JsonElement te && te.ValueKind == JsonValueKind.Object && tempStatic(te);
            case "cars": return carsAtDoor(count) > 0;
            case "card_only": return paymentMode(true, ClampedSeconds(60));
            case "store_upgrade": return expandStore(times(count)) > 0;
            case "storage_upgrade": return expandStorage(times(count)) > 0;
            // Plain + is used, so all four routines always run, and the action succeeds if any one
            // of them changed something.
            case "max_store": return (expandStore(100) + expandStorage(100) + changeLevel(1000) + unlockLicenses(true)) > 0;
            // g_actionValue 7 gives 7 and 35 gives 20; 0 falls back to 20.
            case "furnish": return furnishStore(Math.Min(20, g_actionValue > 0 ? (int)g_actionValue : 20)) > 0;
            case "site": return constructionSite(ClampedSeconds(60));
            case "storage_closed": return storageClosed(ClampedSeconds(60));
            case "disco": return disco(ClampedSeconds(30));
            case "fire_fx": return fire(ClampedSeconds(15));
            case "tornado": return tornado(ClampedSeconds(12));
            case "anomaly": return anomaly(ClampedSeconds(6));
            case "blackhole": return blackHole(ClampedSeconds(9));
            case "bankrupt": return bankruptReset();
            case "big_head": return bigHeads(ClampedSeconds(30));
            case "teleport": return teleport();
            case "jail": return jail(ClampedSeconds(60));
            case "cancel_jail": releaseJail(); return true;
            case "custom_box": return customBox(argStr(arg), g_actionAvatar);
            case "viewer_customer": return viewerCustomers(Math.Min(60, times(count)), g_actionName, g_actionAvatar) > 0;
            // With no value and count 3 this gives 18; value 10 and count 3 give 30; the result is
            // capped at 60.
            case "viewer_rush": return viewerRush(Math.Min(60, (g_actionValue > 0 ? (int)g_actionValue : 6) * count)) > 0;
            case "cash_only": return paymentMode(false, ClampedSeconds(60));
            case "wheel": return wheelOfFortune(arg, g_actionName, g_actionAvatar);
            case "board_reset": return boardReset();
            // When g_upperFloor is off this fails without calling upperFloor.
            case "upper_floor": return g_upperFloor && upperFloor(true);
            case "upper_floor_remove": return g_upperFloor && upperFloor(false);
            default: ld_log("unknown builtin " + b); return false;
        }
    }

    // Parse the pack's catalogue of every action.
    private static Dictionary<string, JsonElement> actionCatalog()
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(g_dir ?? "", "supermarket-actions.json")));
            if (!doc.RootElement
                .TryGetProperty("actions", out var acts) || acts.ValueKind != JsonValueKind.Object) return null;
            // Clone detaches each value from the JsonDocument, which is disposed on return, so
            // entries stay valid after it.
            return acts.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Clone());
        }
        catch (Exception e) { ld_log("catalog: " + e.Message); return null; }
    }

    /// <summary>
    /// A property whose value is JSON null counts as absent.
    /// </summary>
    private static bool jhas(JsonElement def, string key) { return def.TryGetProperty(key, out var v) && v.ValueKind != JsonValueKind.Null; }

    /// <summary>
    /// A missing property or any non-number, including a numeric string such as "5", yields 0.
    /// </summary>
    private static double jnum(JsonElement def, string key)
    {
        return def.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
    }

    // Compare a game value to the catalogue's: whatever the game calls it.
    private static string jtext(JsonElement v)
    {
        return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind == JsonValueKind.Number
            ? v.GetRawText() : v.ValueKind == JsonValueKind.True ? "true" : v.ValueKind == JsonValueKind.False ? "false" : v.GetRawText();
    }

    /// <summary>
    /// Steps run in a fixed order: guard check, visual-only branch, builtin branch, then the call
    /// list. It returns false only when the guard lookup fails, the builtin reports no effect, or a
    /// game call fails. A guard mismatch returns true, so the action counts as handled although
    /// nothing ran.
    /// </summary>
    private static unsafe bool runCatalogAction(JsonElement def, int count, string name)
    {
        // Guard: do something only while the game is in the expected state.
        if (def.TryGetProperty("when", out var when) && when.ValueKind == JsonValueKind.Array && when.GetArrayLength() == 3)
        {
            // "when" is [class, member, expected]. The first two go to gameCallEx, and a failed
            // call or a null result fails the whole action.
            if (!gameCallEx(new[] { jtext(when[0]), jtext(when[1]) }, out var wv) || wv == nint.Zero) return false;
            // The returned object is unboxed and formatted by its runtime type so that it can be
            // compared as text with the jtext form of the expected value.
            var state = fmtValue(Il2CppNative.il2cpp_class_get_type(Il2CppNative.il2cpp_object_get_class(wv)), (void*)Il2CppNative.il2cpp_object_unbox(wv));
            if (state != jtext(when[2])) { ld_log($"skipped: {jtext(when[0])}.{jtext(when[1])} is {state}"); return true; }
        }
        string valueAs = jstr(def, "valueAs") ?? "";
        double amount = g_actionValue > 0 && jhas(def, "amount") ? g_actionValue : jnum(def, "amount");
        amount *= count;

        // A visual-only replica runs the game's fx and nothing else.
        if (g_fxOnly)
        {
            // Only builtins listed in CoopVisual run here, and the builtin's result is ignored.
            // String arguments are not localized on this path, and "calls" lists never run.
            string vb = jstr(def, "builtin");
            if (vb != null && Array.IndexOf(CoopVisual, vb) >= 0)
            {
                object fa = null;
                if (def.TryGetProperty("arg", out var faj))
                    fa = faj.ValueKind == JsonValueKind.String ? faj.GetString() : faj.ValueKind == JsonValueKind.Number ? faj.GetDouble() : faj.Clone();
                runBuiltin(vb, count, fa);
            }
            string fn = jstr(def, "notice");
            if (!string.IsNullOrEmpty(fn))
            {
                var shown = Lg(Localize(fn));
                // Unlike the other paths, the banner is skipped when the localized text comes out
                // empty.
                if (shown.Length > 0) showBanner(shown, name, 3);
            }
            return true;
        }

        // Localizes text for the current g_lang; C# allows a local function to be used before its
        // declaration, as the fx branch above does.
        string Lg(string s) { return ldl(s, g_lang); }

        if (jstr(def, "builtin") is string builtin)
        {
            object arg = null;
            if (def.TryGetProperty("arg", out var argJ))
                arg = argJ.ValueKind == JsonValueKind.String ? Lg(argJ.GetString())
                    : argJ.ValueKind == JsonValueKind.Number ? argJ.GetDouble() : argJ.Clone();
            // Value 20 gives a factor of 1.2.
            if (g_actionValue > 0 && valueAs == "percentUp") arg = 1.0 + g_actionValue / 100;
            // Value 20 gives 0.8; any value of 99 or more gives 0.01 rather than zero or a
            // negative factor.
            if (g_actionValue > 0 && valueAs == "percentDown") arg = Math.Max(0.01, 1.0 - g_actionValue / 100);
            // Sign from the catalogue arg, size from the value: arg -1 with value 3 gives -3.0. It
            // is stored as a double like other numeric args.
            if (g_actionValue > 0 && valueAs == "steps") arg = (double)((argNum(arg) < 0 ? -1 : 1) * (int)g_actionValue);
            // A builtin that reports no effect fails the action and skips its notice.
            if (!runBuiltin(builtin, count, arg)) return false;
            string notice = jstr(def, "notice");
            if (!string.IsNullOrEmpty(notice)) showBanner(Lg(Localize(notice)), name, 3);
            return true;
        }

        // Only with "repeat": true does count multiply the call list; otherwise it runs once.
        int n = def.TryGetProperty("repeat", out var rep) && rep.ValueKind == JsonValueKind.True ? count : 1;
        if (valueAs == "times")
        {
            double tv = g_actionValue > 0 ? g_actionValue : jnum(def, "times");
            // Clamped to 1..50: with repeat, count 2 and times 7 there are 14 passes; a zero value
            // with no catalogue "times" still gives one pass.
            n *= Math.Max(1, Math.Min(50, (int)tv));
        }
        for (int i = 0; i < n; i++)
        {
            // When "calls" is missing or not an array, nothing runs, but the notice still shows
            // and the action returns true.
            if (!def.TryGetProperty("calls", out var calls) || calls.ValueKind != JsonValueKind.Array) break;
            foreach (var call in calls.EnumerateArray())
                if (call.ValueKind == JsonValueKind.Array
                    && !gameCall(call.EnumerateArray().Select(jtext).ToList())) return false;
        }
        string notice2 = jstr(def, "notice");
        if (!string.IsNullOrEmpty(notice2)) showBanner(Lg(Localize(notice2)), name, 3);
        return true;
    }

    // Present display copy only: remove control bytes, not control-like Unicode.
    private static string cleanName(JsonElement msg)
    {
        // A missing or non-string "name" becomes an empty string.
        string s = msg.TryGetProperty("name", out var j) && j.ValueKind == JsonValueKind.String ? j.GetString() ?? "" : "";
        return cleanNameText(s);
    }

    /// <summary>
    /// Walks text elements (grapheme clusters) so that a combined character or emoji is kept or
    /// dropped whole, and drops any element that holds a control char. It stops at 24 kept elements
    /// or 120 UTF-16 chars; the check runs after appending, so the last element can push past 120.
    /// Example: 30 plain letters give the first 24. Null input gives "".
    /// </summary>
    private static string cleanNameText(string s)
    {
        if (s == null) s = "";
        var b = new StringBuilder();
        int elements = 0;
        var it = StringInfo.GetTextElementEnumerator(s);
        while (it.MoveNext())
        {
            string e = it.GetTextElement();
            if (!e.Any(char.IsControl)) { b.Append(e); elements++; }
            if (elements >= 24 || b.Length >= 120) break;
        }
        return b.ToString().Trim();
    }

    private static void readWheelWeights(JsonElement msg)
    {
        // An absent object leaves the weights as they were. Nested/non-finite values are silently skipped.
        if (!msg.TryGetProperty("weights", out var j) || j.ValueKind != JsonValueKind.Object) return;
        // The new map replaces the old one, so keys absent from this message lose their weights;
        // an empty object makes every key unweighted. Negative weights are dropped.
        var d = new Dictionary<string, double>();
        foreach (var p in j.EnumerateObject())
        {
            if (p.Value.ValueKind != JsonValueKind.Number) continue;
            if (p.Value.TryGetDouble(out var w) && double.IsFinite(w) && w >= 0) d[p.Name] = w;
        }
        g_wheelWeights = d;
    }

    // Weighted pick; keys without a weight share what is left of 100 evenly.
    private static int wheelPick(IList<string> keys)
    {
        // Returns an index into keys, and 0 for an empty list.
        int n = keys.Count;
        if (n <= 0) return 0;
        var w = new double[n];
        double sum = 0;
        double sum0 = 0;
        int zero = 0;
        var wt = g_wheelWeights;
        for (int i = 0; i < n; i++)
        {
            if (wt != null && keys[i] != null && wt.TryGetValue(keys[i], out double s))
            { w[i] = s; sum += s; }
            else { w[i] = -1; zero++; }
        }
        // Keys A, B, C with only A=50: fill = (100 − 50) / 2 = 25, giving weights 50, 25, 25. If
        // the given weights reach 100 or more, fill is 0 and unweighted keys are never picked.
        double fill = zero > 0 ? Math.Max(0, 100.0 - sum) / zero : 0;
        for (int i = 0; i < n; i++) { if (w[i] < 0) w[i] = fill; sum0 += w[i]; }
        // When every weight is zero the pick is uniform over all keys.
        if (!(sum0 > 0)) return RandomInt(n);
        // r lies in [0, sum0) in steps of sum0 / 1,000,000.
        double r = (RandomInt(1000000) / 1e+06) * sum0;
        int pick = 0;
        for (int i = 0; i < n; i++)
        {
            if (w[i] <= 0) continue;
            pick = i;
            // Zero-weight keys are passed over; if rounding leaves r non-negative after the loop,
            // the last positive-weight key is kept.
            if ((r -= w[i]) < 0) break;
        }
        return pick;
    }

    private static nint photonK() { return gameClass("Photon.Pun.PhotonNetwork"); }

    /// <summary>
    /// Reads the static LocalPlayer through PhotonNetwork and returns its actor number through
    /// photonActor.
    /// </summary>
    private static int coopMyActor()
    {
        var p = photonCall(photonK(), nint.Zero, "get_LocalPlayer", 0, null, Array.Empty<nint>()); return photonActor(p);
    }

    private static void coopSet(bool room, string key, List<JsonElement> list)
    {
        // Stores the list as one JSON array string.
        coopSetJson(room, key, System.Text.Json.JsonSerializer.Serialize(list));
    }

    // One CustomProperties write for an already-serialised value.
    private static void coopSetJson(bool room, string key, string json)
    {
        nint table = gameClass("ExitGames.Client.Photon.Hashtable");
        nint target = photonCall(photonK(), nint.Zero, room ? "get_CurrentRoom" : "get_LocalPlayer", 0, null, Array.Empty<nint>());
        if (table == nint.Zero || target == nint.Zero) return;
        nint props = Il2CppNative.il2cpp_object_new(table);
        if (props == nint.Zero) return;
        // il2cpp_object_new only allocates, so the constructor has to run before set_Item touches
        // the table.
        photonCall(table, props, ".ctor", 0, null, Array.Empty<nint>());
        // Both key and value are passed as managed strings, matching the (Object, Object)
        // overload.
        photonCall(table, props, "set_Item", 2, "System.Object,System.Object", new nint[] { StringHandle(key), StringHandle(json) });
        // The two trailing zero pointers pass null for the remaining SetCustomProperties
        // parameters.
        photonCall(Il2CppNative.il2cpp_object_get_class(target), target, "SetCustomProperties", 3, null, new nint[] { props, nint.Zero, nint.Zero });
    }

    private static void coopPublishBoard()
    {
        // Only a client whose g_coopRoleNow is 1 writes the shared board.
        if (g_coopRoleNow != 1) return;
        var o = new JsonObject();
        foreach (var cat in new[] { "help", "nerv" })
        {
            var arr = new JsonArray();
            // Takes the top five entries of the "help" and "nerv" categories; each becomes [name,
            // value, source], with a null source written as "".
            var items = boardTop(cat, 5);
            foreach ((string name, double value, string src) in items)
            {
                arr.Add(new JsonArray(new JsonNode[] { name, value, src ?? "" }));
            }
            o[cat] = arr;
        }
        coopSetJson(true, "ldboard", o.ToJsonString());
    }

    private static void coopReadBoard(nint room)
    {
        string s = coopGetString(room, "ldboard");
        if (string.IsNullOrEmpty(s) || s == g_boardSharedJson) return;
        // The string is remembered before parsing, so a malformed value is not parsed again until
        // it changes.
        g_boardSharedJson = s;
        var parsed = new Dictionary<string, List<(string, double, string)>>();
        try
        {
            using (JsonDocument doc = JsonDocument.Parse(s))
            {
                foreach (var cat in new[] { "help", "nerv" })
                {
                    var items = new List<(string, double, string)>();
                    if (doc.RootElement.ValueKind == JsonValueKind.Object)
                        if (doc.RootElement.TryGetProperty(cat, out var arr) && arr.ValueKind == JsonValueKind.Array)
                            foreach (var e in arr.EnumerateArray())
                                if (e.ValueKind == JsonValueKind.Array && e.GetArrayLength() >= 2)
                                    if (e[0].ValueKind == JsonValueKind.String)
                                    {
                                        // An entry needs a string name and at least two items; a
                                        // non-number value becomes 0 and a missing source becomes
                                        // "".
                                        double v = e[1].ValueKind == JsonValueKind.Number ? e[1].GetDouble() : 0;
                                        string src = e.GetArrayLength() > 2 && e[2].ValueKind == JsonValueKind.String ? e[2].GetString() : "";
                                        items.Add((e[0].GetString(), v, src));
                                        // Called for every parsed entry, even when its source is
                                        // empty.
                                        boardPicture(src);
                                    }
                    parsed[cat] = items;
                }
            }
        }
        catch { return; }
        g_boardShared = parsed;
        boardChanged();
    }

    private static void coopPublishField(string key, string who, string avatar, string cam, Dictionary<string, object> extra)
    {
        // Published actions always carry count 1; name and avatar are included only when
        // non-empty.
        var msg = new JsonObject { ["action"] = key ?? "", ["count"] = 1 };
        if (!string.IsNullOrEmpty(who)) msg["name"] = who;
        if (!string.IsNullOrEmpty(avatar)) msg["avatar"] = avatar;
        // The catalogue is read from disk again on each publish to decide whether the action is
        // personal.
        bool personal = coopPersonal(actionCatalog(), key);
        // The caller's extra dictionary is copied, so adding "cam" never changes it.
        var ex = new Dictionary<string, object>(extra ?? new Dictionary<string, object>());
        // A camera hint is attached only to actions that are not personal.
        if (cam != null && !personal) ex["cam"] = cam;
        coopPublish(withExtras(coopEntry(toElement(msg), coopNewId(), coopMyActor(), personal), ex, null));
    }

    // A personal action addressed to the given actor.
    private static void coopPublishPersonalFor(string key, int actor, string who, string avatar)
    {
        var msg = new JsonObject { ["action"] = key ?? "", ["count"] = 1 };
        if (!string.IsNullOrEmpty(who)) msg["name"] = who;
        if (!string.IsNullOrEmpty(avatar)) msg["avatar"] = avatar;
        // Stamped with the target actor instead of the local one, always marked personal, with
        // "do" set to true and no camera hint.
        coopPublish(withExtras(coopEntry(toElement(msg), coopNewId(), actor, true),
            new Dictionary<string, object> { ["do"] = true }, null));
    }
}
