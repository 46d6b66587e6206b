using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using BepInEx;
using BepInEx.Logging;

namespace VelleLix;

public static partial class GameBridge
{
    /*
    ================================================================
        Actions
    ================================================================
    */

    private static void runAction(JsonElement msg)
    {
        string action = msg.TryGetProperty("action", out JsonElement aa) && aa.ValueKind == JsonValueKind.String
            ? aa.GetString() : "";
        int count = msg.TryGetProperty("count", out JsonElement cc) && cc.ValueKind == JsonValueKind.Number
            ? cc.GetInt32() : 1;
        // Clamped to 1..20: a count of 0 or -3 becomes 1, and 50 becomes 20.
        count = Math.Max(1, Math.Min(20, count));

        string name = cleanName(msg);
        // The name, avatar and value are kept in statics so the effects can read them; secs and
        // times read g_actionValue.
        g_actionName = name;

        // Only an https avatar URL of sane length is kept
        string? avatar = msg.TryGetProperty("avatar", out JsonElement av) && av.ValueKind == JsonValueKind.String
            ? av.GetString()
            : (msg.TryGetProperty("meta", out JsonElement meta) && meta.ValueKind == JsonValueKind.Object
                && meta.TryGetProperty("avatar", out JsonElement ma) && ma.ValueKind == JsonValueKind.String
                ? ma.GetString() : null);
        // Anything not kept becomes an empty string rather than null.
        g_actionAvatar = avatar is not null && avatar.StartsWith("https://") && avatar.Length < 1024 ? avatar : "";

        // A paid action's value, kept only when finite and in range
        double value = msg.TryGetProperty("value", out JsonElement vv) && vv.ValueKind == JsonValueKind.Number
            ? vv.GetDouble() : 0;
        // Zero means "no amount", and secs and times then use their fallbacks; 1500 or NaN also
        // ends up 0.
        g_actionValue = double.IsFinite(value) && value > 0 && value <= 1000000 ? value : 0;

        readWheelWeights(msg);

        ld_log($"action {action} x{count}");

        // A box drop returns before the catalog is read, so it is never relayed, announced or
        // counted on the board.
        if (action == "box")
        {
            dropBox(count);
            return;
        }

        var catalog = actionCatalog();

        // The catalog says how to do each thing, the dispatcher below says which call to make for each way
        if (catalog is not null && catalog.TryGetValue(action, out var entry) && entry.ValueKind == JsonValueKind.Object)
        {
            // An fx-only client or a replayed co-op event acts as if outside co-op
            int coopRole = g_fxOnly || g_coopReplay ? 0 : g_coopRoleNow;

            // A guest hands shared events to the host and stops there; its personal events run here and are announced after
            JsonElement? guestEvent = null;
            // Role 2 is the guest and role 1 the host; fx-only clients and replays were already
            // forced to 0 above.
            if (coopRole == 2)
            {
                bool personal = coopPersonal(catalog, action);
                var ge = coopEntry(msg, coopNewId(), coopMyActor(), personal);
                // A shared event sent by a guest never runs or counts on the board here; it runs
                // only when the host's copy comes back.
                if (!personal)
                {
                    string? cam = myCamera();
                    if (cam is not null) { ge = withExtras(ge, new Dictionary<string, object?> { ["cam"] = cam }); }
                    coopRequest(ge);
                    ld_log("coop: " + action + " sent to the host");
                    return;
                }
                guestEvent = ge;
                // A fresh extras map lets the personal run record its outcome, which is attached
                // when the event is announced below.
                g_coopExtra = new Dictionary<string, object?>();
            }

            // Events whose outcome the other machines need are announced after they run
            bool wheelResult = JsonString(entry, "builtin") == "wheel";
            bool announceEvent = wheelResult || JsonString(entry, "builtin") == "restock"
                || JsonString(entry, "builtin") == "custom_box" || JsonString(entry, "builtin") == "bankrupt"
                || coopPersonal(catalog, action);

            // The host's camera goes out with its events that are not personal
            bool ownPersonal = coopPersonal(catalog, action);
            string? ownCam = coopRole == 1 && !ownPersonal ? myCamera() : null;
            JsonElement myEvent()
            {
                var ev = coopEntry(msg, coopNewId(), coopMyActor(), ownPersonal);
                return ownCam is null ? ev : withExtras(ev, new Dictionary<string, object?> { ["cam"] = ownCam });
            }

            // A host event that needs no outcome reported is published before it runs; announced
            // events are published afterwards with what they collected.
            if (coopRole == 1 && !announceEvent) { coopPublish(myEvent()); }

            // An announced host event collects its extras while it runs
            if (coopRole == 1 && announceEvent && !wheelResult) { g_coopExtra = new Dictionary<string, object?>(); }

            // The wheel records its pick while it runs
            if (wheelResult) { g_wheelLastPick = null; }

            // The event's sign, from the message or else the catalogue, counts on the board
            string? hostSign = msg.TryGetProperty("sign", out JsonElement hsv) && hsv.ValueKind == JsonValueKind.String
                ? hsv.GetString() : JsonString(entry, "sign");
            if (hostSign is not null) { boardCount(hostSign, name, g_actionAvatar, count); }

            // The host's camera is swapped in only for this run and put back in a finally block,
            // so an action that throws still leaves the prior camera in place; floorUnder treats a
            // null g_coopCam as "use the player's position".
            string? priorCam = g_coopCam;
            if (ownCam is not null) { g_coopCam = ownCam; }
            try
            {
                if (!runCatalogAction(entry, count, name)) { ld_log("action " + action + ": not done (see above)"); }
            }
            finally { g_coopCam = priorCam; }

            // The wheel's pick, and the extras an announced event collected
            if (wheelResult && coopRole == 1 && g_wheelLastPick != null) { coopPublish(withPick(myEvent(), g_wheelLastPick)); }
            if (coopRole == 1 && announceEvent && !wheelResult)
            {
                var finalExtras = g_coopExtra ?? new Dictionary<string, object?>();
                // Reset to null after use, so later actions stop adding extras to an event that
                // has already gone out.
                g_coopExtra = null;
                coopPublish(withExtras(myEvent(), finalExtras));
            }
            if (guestEvent.HasValue)
            {
                var next = g_coopExtra ?? new Dictionary<string, object?>();
                g_coopExtra = null;
                coopRequest(withExtras(guestEvent.Value, next));
                ld_log("coop: " + action + " announced to the host");
            }
            return;
        }

        // An action missing from the catalog only shows a banner; "test" shows just the sender's
        // name.
        string detail = action == "test" ? "" : $"{action} x{count}";
        if (name.Length > 0) { detail = detail.Length > 0 ? detail + " · " + name : name; }
        showBanner("evronia test", detail, 6.0f);
    }

    public static void enqueueAction(JsonElement msg)
    {
        post(() =>
        {
            // While a co-op reset is running, actions are kept (at most 40) to be handled after
            // it; any beyond that are dropped.
            if (g_coopResetPhase != 0)
            {
                if (g_coopResetQueue.Count < 40) { g_coopResetQueue.Add(msg.Clone()); }
                ld_log("bankrupt-mp: " + JsonString(msg, "action") + " held until the reset is done");
                return;
            }
            if (g_ready) { runAction(msg); return; }
            // Before the game is ready, up to 20 actions wait for runPending; any beyond that are
            // dropped.
            if (g_pending.Count < 20) { g_pending.Add(msg); }
        });
    }

    public static void handleMessage(JsonElement msg)
    {
        string type = msg.TryGetProperty("type", out JsonElement tt) && tt.ValueKind == JsonValueKind.String
            ? tt.GetString() : "";

        if (type == "hello") { ld_log("evronia: connected"); return; }
        if (type == "live")
        {
            ld_log("evronia: live " + (msg.TryGetProperty("status", out JsonElement ls) ? jtext(ls) : "?"));
            return;
        }

        string? slug = msg.TryGetProperty("slug", out JsonElement sv) && sv.ValueKind == JsonValueKind.String
            ? sv.GetString() : null;

        if (type == "send_log")
        {
            if (g_key is null) { return; }
            // When a slug is set, messages for any other slug are ignored.
            if (g_slug is not null && g_slug != slug) { return; }
            sendSupportLog();
            return;
        }

        if (type != "action") { return; }
        if (g_slug is not null && g_slug != slug) { return; }

        // Clone so the message outlives the document it came in
        enqueueAction(msg.Clone());
    }

    public static void runPending()
    {
        // The list is iterated as a copy and cleared only after every action has run, so a throw
        // leaves all of them in place for the next call.
        foreach (var msg in g_pending.ToList()) { runAction(msg); }
        g_pending.Clear();
    }

    private static string fixed2(double d) => d.ToString("F2", CultureInfo.InvariantCulture);

    private static string fixed0(double d) => d.ToString("F0", CultureInfo.InvariantCulture);

    /*
    ================================================================
        Scenario controls
    ================================================================
    */

    /// <summary>Level points via the game's own methods, one level per step, and count up.</summary>
    internal static int changeLevel(int steps)
    {
        int done = 0;
        // done is incremented only when a step completes, because a break skips the loop's
        // increment clause.
        for (int i = 0; i < Math.Abs(steps); i++, done++)
        {
            if (steps > 0)
            {
                if (getBool("StoreLevelManager", "get_IsLastLevel")) { break; }
                // One point past the next threshold: with a requirement of 100 and 40 points, 61
                // are added.
                int need = getInt(new[] { "StoreLevelManager", "get_NextLevelRequirement" }, 0) - getInt(new[] { "StoreLevelManager", "get_CurrentPoint" }, 0) + 1;
                if (need <= 0) { break; }
                if (!gameCall("StoreLevelManager", "AddPoint", need.ToString())) { break; }
            }
            else
            {
                if (getBool("StoreLevelManager", "get_IsFirstLevel")) { break; }
                // Removing one more point than held drops below the current level's floor.
                int remove = getInt(new[] { "StoreLevelManager", "get_CurrentPoint" }, 0) + 1;
                if (!gameCall("StoreLevelManager", "RemovePoint", remove.ToString())) { break; }
            }
        }
        ld_log($"level: {done} step(s), now level {getInt(new[] { "StoreLevelManager", "get_CurrentLevel" }, -1)}");
        return done;
    }

    /// <summary>Hire or fire staff one at a time through the employee manager.</summary>
    internal static int staff(string kind, bool hire, int count)
    {
        string idClass = kind == "Cashier" ? "CashierSO" : "RestockerSO";
        string hiredBoolName = "Is" + kind + "Hired";
        int changed = 0;
        for (int n = 0; n < count; n++)
        {
            bool done = false;
            if (hire)
            {
                for (int id = 1; id <= 30 && !done; id++)
                {
                    string s = id.ToString();
                    // Ids are taken as contiguous, so the first missing id ends the search.
                    if (LookupFirst("IDManager", idClass, s) == nint.Zero) { break; }
                    if (getBool("EmployeeManager", hiredBoolName, s)) { continue; }
                    float wage = getFloat(new[] { "EmployeeManager", "Wage", kind, s, "0" }, 0f);
                    string wageText = num(wage);

                    // Pay the wage through the money manager before hiring
                    if (wage > 0) { gameCall("MoneyManager", "MoneyTransition", wageText, "NONE", "true"); }
                    done = kind == "Cashier"
                        ? gameCall("EmployeeManager", "HireCashier", s, wageText, "false")
                        : gameCall("EmployeeManager", "HireRestocker", s, wageText);
                }
            }
            else
            {
                // Firing goes from the highest id down.
                for (int id = 30; id >= 1 && !done; id--)
                {
                    string s = id.ToString();
                    if (getBool("EmployeeManager", hiredBoolName, s)) { done = gameCall("EmployeeManager", "Fire" + kind, s); }
                }
            }
            // A round that changes nobody stops the loop, so the result can be below count.
            if (!done) { break; }
            changed++;
        }
        ld_log($"staff: {(hire ? "hired" : "fired")} {kind} x{changed}");
        return changed;
    }

    internal static int unlockLicenses(bool all)
    {
        int bought = 0;
        for (int id = 1; id <= 200; id++)
        {
            string s = id.ToString();
            // Unlike staff, missing license ids are skipped and the scan goes on up to 200.
            if (LookupFirst("IDManager", "ProductLicenseSO", s) == nint.Zero) { continue; }
            if (getBool("ProductLicenseManager", "IsLicenseUnlocked", s)) { continue; }
            if (gameCall("ProductLicenseManager", "PurchaseLicense", s)) { bought++; }
            // With all false the scan stops after the first purchase, while a failed purchase lets
            // it keep scanning.
            if (!all && bought > 0) { break; }
        }

        ld_log($"licenses unlocked: {bought}");
        return bought;
    }

    /// <summary>Logs the class and name of each furniture id the game knows</summary>
    internal static void logFurnitures()
    {
        for (int i = 1; i <= 120; i++)
        {
            nint o = LookupFirst("IDManager", "FurnitureSO", i.ToString());
            if (o == nint.Zero) { continue; }
            nint nameObj = call(ClassHandles.Object, o, "get_name", 0, null);
            // Cleared so a failed get_name is not carried into the calls that follow.
            g_failed = false;
            ld_log($"  furniture {i} {className(Il2CppApi.il2cpp_object_get_class(o))} {il2str(nameObj)}");
        }
    }

    internal static bool setStoreName(string name)
    {
        if (string.IsNullOrEmpty(name)) { return false; }
        string mgr = kCustomization;
        string label = "%" + mgr + ".m_ShopNameText";

        // Through the game's own method while its sign is active
        if (getBool(label, "get_isActiveAndEnabled") && gameCall(mgr, "ChangeShopName", name, "true"))
        {
            ld_log("store name via the game's sign");
            return true;
        }

        // Otherwise our own sign
        return ownStoreSign(name);
    }

    /// <summary>Put a timed setting back where it was: a float is written back, a held object is restored from its GC handle
    /// and the handle freed.</summary>
    internal static unsafe void restoreTemp(string key)
    {
        // The key has the form "Class|field".
        string[] f = key.Split('|');
        nint slot = staticField(f[0], f[1]);
        void* p = staticSlot(slot);
        g_tempOriginal.TryGetValue(key, out object? orig);

        if (p != null && orig is float v) { *(float*)p = v; }
        else if (p != null && orig is nint h)
        {
            *(nint*)p = Il2CppApi.il2cpp_gchandle_get_target(h);
            Il2CppApi.il2cpp_gchandle_free(h);
        }

        // The entry is dropped even when the slot could not be resolved.
        g_tempOriginal.Remove(key);
        g_tempUntil.Remove(key);
        ld_log("temp: " + key + " restored");
    }

    /// <summary>A setting value as a number: true is 1, false is 0</summary>
    private static float tempFloat(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.True => 1f,
        JsonValueKind.False => 0f,
        _ => argFloat(e)
    };

    /// <summary>
    /// A spot on the street in front of the store's sign, alternating sides and spreading out with the index.
    /// </summary>
    internal static string streetInFront(int index)
    {
        const string mgr = "=%__Project__.Scripts.Managers.CustomizationManager.m_ShopNameText.get_transform";
        nint posObj = LookupFirst(mgr, "get_position");
        nint fwdObj = LookupFirst(mgr, "get_forward");
        nint rightObj = LookupFirst(mgr, "get_right");
        // A fixed spot is used when the sign's transform cannot be read.
        if (posObj == nint.Zero || fwdObj == nint.Zero || rightObj == nint.Zero) { return "12,0,4"; }

        Vec3 center = Unbox<Vec3>(posObj);
        Vec3 fwd = Unbox<Vec3>(fwdObj);
        Vec3 right = Unbox<Vec3>(rightObj);

        float depth = kCarMax;
        // Odd indices go right and even ones go left, moving outward by 8 every two: index 0 gives
        // -kLookDown, 1 gives +kLookDown, 2 gives -(kLookDown+8).
        float side = (index % 2 != 0 ? 1f : -1f) * (kLookDown + (index / 2) * 8f);
        // Set back kCarMax against the sign's forward direction, at height 0.
        return num(center.x - fwd.x * depth + right.x * side) + ",0," + num(center.z - fwd.z * depth + right.z * side);
    }

    /// <summary>Spawn cars on the street in front of the store.</summary>
    internal static int carsAtDoor(int count)
    {
        int spawned = 0;
        for (int i = 0; i < count; i++)
        {
            if (gameCall("Gley.TrafficSystem.API", "AddVehicle", streetInFront(i), "Car")) { spawned++; }
        }
        ld_log($"cars: {spawned}");
        return spawned;
    }

    internal static bool paymentMode(bool card, double seconds)
    {
        bool wasOn = g_payUntil.HasValue;
        g_payCard = card;
        // At least 5 seconds; a second call while the mode is on only moves the end time and
        // changes the kind.
        g_payUntil = now() + Math.Max(5, seconds);
        ld_log($"payment mode: {(card ? "card" : "cash")} for {fixed0(seconds)} s");
        // The tick starts only when the mode was off, so repeated calls never run two ticking
        // loops.
        if (!wasOn) { paymentTick(); }
        return true;
    }

    /*
    ================================================================
        Store expansion
    ================================================================
    */

    internal static int expandStore(int steps)
    {
        int done = 0;
        for (int i = 0; i < steps; i++)
        {
            if (getBool("SectionManager", "get_IsMaxStoreUpgradeLevel")) { break; }
            if (gameCall("SectionManager", "UpgradeStore")) { done++; }
        }
        // The upgrade is loaded once, after all steps.
        if (done > 0) { gameCall("SectionManager", "LoadUpgrade"); }
        ld_log($"store area +{done}, level {getInt(new[] { "SectionManager", "get_m_StoreUpgradeLevel" }, -1)}");
        return done;
    }

    internal static int expandStorage(int steps)
    {
        // Storage is opened first when it has not been bought.
        if (!getBool("StorageSectionManager", "get_PurcasedStorage")) { gameCall("StorageSectionManager", "OpenStorage"); }
        int done = 0;
        for (int i = 0; i < steps; i++)
        {
            int before = getInt(new[] { "StorageSectionManager", "get_m_StorageUpgradeLevel" }, -1);
            gameCall("StorageSectionManager", "UpgradeStore");
            // Success is judged by the level rising, since the result of UpgradeStore is not
            // checked.
            if (getInt(new[] { "StorageSectionManager", "get_m_StorageUpgradeLevel" }, -1) <= before) { break; }
            done++;
        }
        if (done > 0) { gameCall("StorageSectionManager", "LoadUpgrade"); }
        ld_log($"storage +{done}");
        return done;
    }

    /*
    ================================================================
        Logging
    ================================================================
    */

    public static void ld_log(string msg)
    {
        // The lock keeps lines from different threads from mixing; a failed file write is ignored
        // and the line still reaches the BepInEx log.
        lock (g_logLock)
        {
            BepLog?.LogInfo(msg);
            if (g_logPath is null) { return; }
            try { File.AppendAllText(g_logPath, DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz") + " " + msg + "\n"); }
            catch { }
        }
    }

    /*
    ================================================================
        Config
    ================================================================
    */
    private static string? env(string name)
    {
        string? v = Environment.GetEnvironmentVariable(name);
        // An empty variable counts as unset.
        return string.IsNullOrEmpty(v) ? null : v;
    }

    public static void loadConfig()
    {
        // Config lives in %APPDATA%\evronia
        string cfg_dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "evronia");
        string cfg = Path.Combine(cfg_dir, "supermarket-bridge.json");

        // Our log goes to LocalAppData\evronia\Logs; the folder is created up front
        string log_dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "evronia", "Logs");
        // If the folder cannot be created, g_logPath stays as it was.
        try { Directory.CreateDirectory(log_dir); g_logPath = Path.Combine(log_dir, "supermarket-bridge.log"); }
        catch { }

        JsonElement file = default; bool hasFile = false;

        string? str(string f)
        {
            // An empty string in the file counts as absent.
            return hasFile && file.TryGetProperty(f, out JsonElement v) && v.ValueKind == JsonValueKind.String && v.GetString()!.Length > 0
                ? v.GetString() : null;
        }

        bool flag(string name)
        {
            // Only a JSON true counts; the string "true" does not.
            return hasFile && file.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.True;
        }

        try
        {
            string text = File.ReadAllText(cfg);
            file = JsonDocument.Parse(text).RootElement;
            hasFile = file.ValueKind == JsonValueKind.Object;
        }
        catch { }

        // Environment variables win over the config file
        g_key = env("EVRONIA_KEY") ?? str("key");
        // With neither source set, the URL keeps its earlier value.
        g_url = env("EVRONIA_URL") ?? str("url") ?? g_url;
        g_slug = env("EVRONIA_SLUG") ?? str("slug") ?? "steamsupermarket";
        g_localTest = env("EVRONIA_LOCAL_TEST") is not null ? env("EVRONIA_LOCAL_TEST") == "1" : flag("localTest");
        // Auto-continue can only be turned on from the environment.
        g_autoContinue = env("EVRONIA_AUTO_CONTINUE") == "1";
        g_dump = env("EVRONIA_DUMP") is not null ? env("EVRONIA_DUMP") == "1" : flag("dump");

        // The upper floor stays off unless the dev file or the environment switches it on
        bool upperFloorDev = false;
        try
        {
            string devText = File.ReadAllText(Path.Combine(cfg_dir, "supermarket-dev.json"));
            var devFile = JsonDocument.Parse(devText).RootElement;
            upperFloorDev = devFile.ValueKind == JsonValueKind.Object
                && devFile.TryGetProperty("upperFloor", out JsonElement uv) && uv.ValueKind == JsonValueKind.True;
        }
        catch { }
        g_upperFloor = env("EVRONIA_UPPER_FLOOR") is not null ? env("EVRONIA_UPPER_FLOOR") == "1" : upperFloorDev;

        // Trailing slashes are stripped so paths can be appended with a single slash.
        g_url = g_url.TrimEnd('/');
    }

    /*
    ================================================================
        Reflection
    ================================================================
    */

    /// <summary>
    /// The class in an image's metadata, by file, namespace and name.
    /// </summary>
    public static IntPtr klassOf(string file, string ns, string name) => findClass(file, ns, name);

    public static string className(IntPtr klass) => klass == IntPtr.Zero ? "?" : Il2CppApi.Str(Il2CppApi.il2cpp_class_get_name(klass));

    public static string classNamespace(IntPtr klass) => klass == IntPtr.Zero ? "?" : Il2CppApi.Str(Il2CppApi.il2cpp_class_get_namespace(klass));

    public static string methodName(IntPtr m) => Il2CppApi.Str(Il2CppApi.il2cpp_method_get_name(m));

    /// <summary>
    /// Whether a found method's parameter types match a comma-separated signature.
    /// </summary>
    private static bool paramsMatch(IntPtr m, string sig, int argc)
    {
        bool multi = sig.Contains(',');
        var got = new System.Collections.Generic.List<string>();
        // A signature with no comma compares only the first parameter, whatever argc is.
        for (int p = 0; p < (multi ? argc : 1); p++) { got.Add(typeName(Il2CppApi.il2cpp_method_get_param(m, (uint)p))); }
        return string.Join(",", got) == sig;
    }

    public static IntPtr findMethod(IntPtr klass, string name, int argc, string sig)
    {
        if (klass == IntPtr.Zero) { return IntPtr.Zero; }

        // A null signature shares a key with an empty one.
        var key = (klass, name, argc, sig ?? "");
        if (s_methodCache.TryGetValue(key, out IntPtr cached)) { return cached; }

        IntPtr hit = findMethodUncached(klass, name, argc, sig);
        // Misses are cached too, so a method that is not found is not searched for again.
        s_methodCache[key] = hit;
        return hit;
    }

    public static IntPtr ToIl2CppString(string s) => Il2CppApi.il2cpp_string_new(s);

    public static unsafe T Unbox<T>(IntPtr boxed) where T : unmanaged
    {
        return *(T*)(void*)Il2CppApi.il2cpp_object_unbox(boxed);
    }

    /*
    ================================================================
        Scene building
    ================================================================
    */
    public static IntPtr newGameObject(string name)
    {
        g_rootMisses.Clear();
        IntPtr go = Il2CppApi.il2cpp_object_new(ClassHandles.GameObject);
        call(ClassHandles.GameObject, go, ".ctor", 1, "System.String", ToIl2CppString(name));
        // Zero when the constructor call failed.
        return g_failed ? IntPtr.Zero : go;
    }

    public static IntPtr addComponent(IntPtr go, IntPtr klass)
        => call(ClassHandles.GameObject, go, "AddComponent", 1, "System.Type", typeOf(klass));

    public static IntPtr transformOf(IntPtr component) => call(ClassHandles.Component, component, "get_transform", 0, null);

    public static IntPtr goTransform(IntPtr go) => call(ClassHandles.GameObject, go, "get_transform", 0, null);

    public static unsafe string il2str(IntPtr s)
    {
        // A zero pointer is shown as the text "null".
        if (s == IntPtr.Zero) { return "null"; }
        return new string(Il2CppApi.il2cpp_string_chars(s), 0, Math.Max(0, Il2CppApi.il2cpp_string_length(s)));
    }

    /*
    ================================================================
        Parsing and formatting
    ================================================================
    */
    private static string num(double d) => d.ToString("G6", CultureInfo.InvariantCulture);

    public static string fmt(double d) => d.ToString("G", CultureInfo.InvariantCulture);

    /// <summary>Whether a type can be passed as text: anything but a value type, plus enums and Vector3.</summary>
    public static bool readable(IntPtr type)
    {
        if (Il2CppApi.il2cpp_type_get_type(type) != T_VALUETYPE) { return true; } // not a value type at all
        if (isEnumType(type)) { return true; }
        return typeName(type) == "UnityEngine.Vector3";
    }

    private static bool isNumber(string s)
    {
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
    }

    private static int toInt(string s)
    {
        // Parsed as a double and truncated: "2.9" gives 2, "-2.9" gives -2, and bad input gives 0.
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? (int)d : 0;
    }

    public static float toFloat(string s)
    {
        return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0f;
    }

    /// <summary>"Namespace.Class:method:arg1:arg2" split at every colon, the namespace and class taken apart.</summary>
    private static List<string>? splitTarget(string spec)
    {
        var parts = spec.Split(':').ToList();
        int dot = parts[0].LastIndexOf('.');
        if (dot < 0) { return null; }
        // "A.B.C:m:1" becomes ["A.B", "C", "m", "1"]; a first part with no dot gives null.
        string ns = parts[0]; parts[0] = ns[(dot + 1)..];
        parts.Insert(0, ns[..dot]);
        return parts;
    }

    public static bool gameCall(params string[] argv)
    {
        return gameCallEx(argv, out _);
    }

    public static bool gameCall(IList<string> argv)
    {
        return gameCallEx(argv, out _);
    }

    // System.Array on the IL2CPP side: max_length, then the elements
    public static unsafe ulong arrayLength(IntPtr arr) => *(ulong*)(arr + 3 * IntPtr.Size);

    // The elements start after the four-pointer header
    public static unsafe void* arrayData(IntPtr arr) => (void*)(arr + 4 * IntPtr.Size);

    /// <summary>An array's elements, as object pointers</summary>
    public static unsafe List<IntPtr> arrayObjects(IntPtr arr)
    {
        var list = new List<IntPtr>();
        if (arr == IntPtr.Zero) { return list; }
        ulong len = arrayLength(arr);
        byte* data = (byte*)arrayData(arr);
        for (ulong i = 0; i < len; i++) { list.Add(((IntPtr*)(data + i * (ulong)IntPtr.Size))[0]); }
        return list;
    }

    public static string frontOfCamera(float dist)
    {
        // The fallback is used only when the view is unknown and its origin is NaN.
        if (!originView(out Vec3 from, out Vec3 dir) && float.IsNaN(from.x)) { return "0,1,0"; }
        // The point is 0.3 below eye level; dir.y is ignored, so it moves only across the ground.
        return fmt(from.x + dir.x * dist) + "," + fmt(from.y - 0.3f) + "," + fmt(from.z + dir.z * dist);
    }

    /// <summary>The floor's height under a point, or a fallback when no floor is hit.</summary>
    public static float floorUnder(Vec3 p, float eyeY)
    {
        // A downward ray up to 4 units long from eye height.
        if (rayHit(new Vec3(p.x, eyeY, p.z), new Vec3(0, -1, 0), 4f, out Vec3 hit)) { return hit.y; }
        // Without a hit, a borrowed co-op camera sits 1.6 below the eye, and otherwise the
        // player's own height is used.
        return g_coopCam is null ? playerPos().y : eyeY - 1.6f;
    }

    /// <summary>The object a game call returns, or zero when the call fails</summary>
    public static IntPtr LookupFirst(params string[] argv)
    {
        return gameCallEx(argv, out IntPtr raw) ? raw : IntPtr.Zero;
    }

    /*
    ================================================================
        Random
    ================================================================
    */
    public static int rnd(int n) => n > 0 ? g_rand.Next(n) : 0;

    public static List<T> shuffled<T>(IEnumerable<T> a)
    {
        var b = a.ToList();
        // A Fisher–Yates shuffle on a copy; the input is left untouched.
        for (int i = b.Count; i > 1; i--) { int j = rnd(i); (b[j], b[i - 1]) = (b[i - 1], b[j]); }
        return b;
    }

    /// <summary>
    /// 10000 steps, so b itself is never returned: the most is a + (b - a) * 0.9999.
    /// </summary>
    public static float frand(float a, float b) => a + (b - a) * rnd(10000) / 10000f;

    private static IntPtr findRootUncached(string name)
    {
        g_failed = false;
        // g_failed is cleared on both sides so a root that is not found is not reported as a
        // failed call.
        IntPtr o = call(ClassHandles.GameObject, IntPtr.Zero, "Find", 1, "System.String", ToIl2CppString(name));
        g_failed = false;
        return o;
    }

    public static Vec3 vecOf(string s)
    {
        string[] p = s.Split(',');
        // Anything other than three parts gives the origin, and a part that does not parse gives
        // 0.
        return p.Length == 3 ? new Vec3(toFloat(p[0]), toFloat(p[1]), toFloat(p[2])) : new Vec3(0, 0, 0);
    }

    public static double now() => g_clock.Elapsed.TotalSeconds;

    public static void post(Action run)
    {
        lock (g_qLock) { g_queue.Add((now(), run)); }
    }

    public static void after(double seconds, Action run)
    {
        lock (g_qLock) { g_queue.Add((now() + seconds, run)); }
    }

    /*
    ================================================================
        Event loop
    ================================================================
    */
    public static void drain()
    {
        List<Action>? due = null;
        double t = now();
        lock (g_qLock)
        {
            // Due actions are taken out under the lock (i-- makes up for the removal) and run
            // after it is released, so other threads can keep posting.
            for (int i = 0; i < g_queue.Count; i++)
            {
                if (g_queue[i].Item1 <= t)
                {
                    (due ??= new List<Action>()).Add(g_queue[i].Item2);
                    g_queue.RemoveAt(i--);
                }
            }
        }
        if (due is null) { return; }
        foreach (var a in due)
        {
            // Anything posted while these run waits for the next drain; one action throwing is
            // logged and the rest still run.
            try { g_failed = false; a(); }
            catch (Exception e) { ld_log("error: " + e.Message); }
        }
    }

    /// <summary>Runs tick at the given interval for the given number of seconds, then calls done</summary>
    public static void every(double interval, double duration, Action<double> tick, Action done)
    {
        var task = new RepeatingTask();
        task.duration = duration;
        task.done = done;
        task.tick = tick;
        task.interval = interval;
        task.start = now();
        task.RunTimer();
    }

    /*
    ================================================================
        Action arguments
    ================================================================
    */

    // Action fields arrive as a number, a string or a JSON value
    public static double argNum(object? a)
        => a is double d ? d
         : a is string s ? (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double x) ? x : 0)
         : a is JsonElement j ? (j.ValueKind == JsonValueKind.String
                                   ? (double.TryParse(j.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double y) ? y : 0)
                                   : (j.ValueKind == JsonValueKind.Number ? j.GetDouble() : 0))
         : 0;

    public static int argInt(object? a) => (int)argNum(a);

    public static float argFloat(object? a) => (float)argNum(a);

    public static string argStr(object? a)
        => a is string s ? s
         : a is double d ? fmt(d)
         : a is JsonElement j ? (j.ValueKind == JsonValueKind.String ? j.GetString()! : j.ToString())
         : "";

    /// <summary>How long a timed effect lasts: the event's amount in seconds, capped at 600, or the given fallback</summary>
    public static double secs(double fallback) => g_actionValue > 0 ? Math.Min(g_actionValue, 600) : fallback;

    /// <summary>How many of something to do: the event's amount taken as a multiplier of the count</summary>
    public static int times(int count) => (g_actionValue > 0 ? (int)g_actionValue : 1) * count;

    private static bool storePoint(float depth, float side, float up, out Vec3 outv)
    {
        outv = default;
        const string mgr = "=%__Project__.Scripts.Managers.CustomizationManager.m_ShopNameText.get_transform";
        nint posO = LookupFirst(mgr, "get_position"), fwO = LookupFirst(mgr, "get_forward"), rgO = LookupFirst(mgr, "get_right");
        if (posO == nint.Zero || fwO == nint.Zero || rgO == nint.Zero) { return false; }
        Vec3 pos = Unbox<Vec3>(posO), fw = Unbox<Vec3>(fwO), rg = Unbox<Vec3>(rgO);
        // The height comes from the player, not the sign, raised by up.
        outv = new Vec3(pos.x + fw.x * depth + rg.x * side, playerPos().y + up, pos.z + fw.z * depth + rg.z * side);
        return true;
    }
}
