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

    /// <summary>The stream's own "box" event: count boxes of random products dropped in front of the player.</summary>
    private static void dropBox(int count) => giftBoxes("ProductSO", count);

    private static void runAction(JsonElement msg)
    {
        string action = msg.TryGetProperty("action", out JsonElement aa) && aa.ValueKind == JsonValueKind.String
            ? aa.GetString() : "";
        // Clamped to 1..20: a count of 0 or -3 becomes 1, 2.5 becomes 2, and 50 becomes 20.
        int count = msg.TryGetProperty("count", out JsonElement cc) && cc.ValueKind == JsonValueKind.Number
            && cc.TryGetDouble(out double cd) && double.IsFinite(cd) ? (int)Math.Max(1, Math.Min(20, cd)) : 1;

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

            // A guest's request replayed here collects its extras while it runs
            bool replay = g_coopReplay && g_coopEvent.HasValue;
            if (replay) { g_coopExtra = new Dictionary<string, object?>(); }

            // The wheel records its pick while it runs
            if (wheelResult) { g_wheelLastPick = null; }

            // The event's sign, from the message or else the catalogue, counts on the board
            string? sign = msg.TryGetProperty("sign", out JsonElement hsv) && hsv.ValueKind == JsonValueKind.String
                ? hsv.GetString() : JsonString(entry, "sign");
            if (sign is not null) { boardCount(sign, name, g_actionAvatar, count); }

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
            // The replayed request goes out under the guest's own id and origin, with what it
            // collected and its wheel pick
            if (replay)
            {
                var replayed = withExtras(g_coopEvent.Value, g_coopExtra ?? new Dictionary<string, object?>());
                g_coopExtra = null;
                if (!wheelResult || g_wheelLastPick != null)
                {
                    coopPublish(wheelResult ? withPick(replayed, g_wheelLastPick) : replayed);
                    ld_log("coop: " + action + " of player " + g_coopOrigin + " run for the room");
                }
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

    /// <summary>
    /// This machine's view for the other players: the main camera's position and forward as
    /// "x,y,z,fx,fy,fz" (invariant numbers), or null without a camera.
    /// </summary>
    private static string? myCamera()
    {
        nint cam = call(ClassHandles.Camera, nint.Zero, "get_main", 0, null);
        g_failed = false;
        if (cam == nint.Zero) { return null; }
        nint t = transformOf(cam);
        nint fw = call(ClassHandles.Transform, t, "get_forward", 0, null);
        Vec3 p = tpos(t);
        g_failed = false;
        if (fw == nint.Zero || float.IsNaN(p.x)) { return null; }
        Vec3 f = Unbox<Vec3>(fw);
        return string.Join(",", new[] { p.x, p.y, p.z, f.x, f.y, f.z }.Select(v => fmt(v)));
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
        // The list is iterated as a copy and each action leaves it as it starts, so a throw
        // leaves only the actions not yet run for the next call.
        foreach (var msg in g_pending.ToList()) { g_pending.RemoveAt(0); runAction(msg); }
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
                    if (!done && wage > 0) { gameCall("MoneyManager", "MoneyTransition", num(-wage), "NONE", "true"); }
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
            ld_log($"  furniture {i} {className(Il2CppNative.il2cpp_object_get_class(o))} {il2str(nameObj)}");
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

    /// <summary>Our own sign with the name where the game's sign stands, 3 m wide, its face to the street</summary>
    internal static bool ownStoreSign(string name)
    {
        if (!storeFrame(out StoreFrame s)) { return false; }
        nint root = effectRoot("evronia-store-sign", s.a);
        if (root == nint.Zero) { return false; }
        // The frame's rotation turns +Z into the store, so the quad's face looks out onto the street.
        place(root, s.a, s.q, MakeVec(1f, 1f, 1f));
        signBoard(goTransform(root), MakeVec(0f, 0f, 0f), 3f, 1.125f, signTexture(name, null));
        bool ok = !g_failed;
        g_failed = false;
        ld_log("store name via our own sign");
        return ok;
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
        else if (orig is nint h)
        {
            if (p != null) { *(nint*)p = Il2CppNative.il2cpp_gchandle_get_target(h); }
            Il2CppNative.il2cpp_gchandle_free(h);
        }

        // The entry is dropped, and a held object's handle freed, even when the slot could not be resolved.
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

        float depth = 11f;
        // Odd indices go right and even ones go left, moving outward by 8 every two: index 0 gives
        // -40, 1 gives +40, 2 gives -48.
        float side = (index % 2 != 0 ? 1f : -1f) * (40f + (index / 2) * 8f);
        // Set back 11 against the sign's forward direction, at height 0.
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

    /// <summary>
    /// Once a second while a payment mode is on: every customer is set to pay by card (or in
    /// cash). When the time is up the mode ends and customers choose for themselves again.
    /// </summary>
    private static unsafe void paymentTick()
    {
        if (g_payUntil is null) { return; }
        if (now() >= g_payUntil.Value)
        {
            g_payUntil = null;
            ld_log("payment mode over");
            return;
        }
        // Not ready (a scene change): the tick keeps going and only skips the customers.
        nint k = g_ready ? gameClass("Customer") : nint.Zero;
        nint field = k == nint.Zero ? nint.Zero : Il2CppNative.il2cpp_class_get_field_from_name(k, "m_PayWithCard");
        if (field != nint.Zero)
        {
            bool card = g_payCard;
            foreach (nint c in objectsOf("Customer")) { Il2CppNative.il2cpp_field_set_value(c, field, &card); }
        }
        g_failed = false;
        after(1.0, paymentTick);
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

    public static string className(IntPtr klass) => klass == IntPtr.Zero ? "?" : Il2CppNative.Str(Il2CppNative.il2cpp_class_get_name(klass));

    public static string classNamespace(IntPtr klass) => klass == IntPtr.Zero ? "?" : Il2CppNative.Str(Il2CppNative.il2cpp_class_get_namespace(klass));

    public static string methodName(IntPtr m) => Il2CppNative.Str(Il2CppNative.il2cpp_method_get_name(m));

    /// <summary>
    /// Whether a found method's parameter types match a comma-separated signature.
    /// </summary>
    private static bool paramsMatch(IntPtr m, string sig, int argc)
    {
        bool multi = sig.Contains(',');
        var got = new System.Collections.Generic.List<string>();
        // A signature with no comma compares only the first parameter, whatever argc is.
        for (int p = 0; p < (multi ? argc : 1); p++) { got.Add(typeName(Il2CppNative.il2cpp_method_get_param(m, (uint)p))); }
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

    /// <summary>
    /// The first method of the class or of a parent with this name and parameter count; a signature,
    /// when given, must also match (see paramsMatch).
    /// </summary>
    public static IntPtr findMethodUncached(IntPtr klass, string name, int argc, string sig)
    {
        foreach (IntPtr m in methodsOf(klass))
        {
            if (methodName(m) != name || Il2CppNative.il2cpp_method_get_param_count(m) != argc) { continue; }
            if (string.IsNullOrEmpty(sig) || paramsMatch(m, sig, argc)) { return m; }
        }
        // Logged once per key, since findMethod caches the miss.
        ld_log($"il2cpp: no method {className(klass)}.{name} with {argc} parameter(s) {sig}");
        return IntPtr.Zero;
    }

    /// <summary>The methods of a class, then those of each parent in turn.</summary>
    private static IEnumerable<IntPtr> methodsOf(IntPtr klass)
    {
        for (IntPtr k = klass; k != IntPtr.Zero; k = Il2CppNative.il2cpp_class_get_parent(k))
        {
            // A fresh iterator per class.
            IntPtr iter = IntPtr.Zero, m;
            while ((m = Il2CppNative.il2cpp_class_get_methods(k, ref iter)) != IntPtr.Zero) { yield return m; }
        }
    }

    /// <summary>
    /// Calls a method of klass, found by name, parameter count and signature, on obj (zero for a
    /// static method). args holds one pointer per parameter: the object itself for a reference type,
    /// the value's address for a value type. Gives what il2cpp_runtime_invoke returns, a value type
    /// boxed; a missing method, a missing object or a managed exception sets g_failed and gives zero.
    /// </summary>
    public static unsafe IntPtr call(IntPtr klass, IntPtr obj, string name, int argc = 0, string sig = null, params IntPtr[] args)
    {
        IntPtr m = findMethod(klass, name, argc, sig);
        // 0x10 is METHOD_ATTRIBUTE_STATIC: anything else needs an object to run on.
        if (m == IntPtr.Zero || (obj == IntPtr.Zero && (Il2CppNative.il2cpp_method_get_flags(m, out _) & 0x10) == 0))
        {
            g_failed = true;
            return IntPtr.Zero;
        }
        // The override of the object's own class runs, as a managed call would.
        if (obj != IntPtr.Zero)
        {
            IntPtr own = Il2CppNative.il2cpp_object_get_virtual_method(obj, m);
            if (own != IntPtr.Zero) { m = own; }
        }
        IntPtr exc = IntPtr.Zero, ret;
        fixed (IntPtr* a = args) { ret = Il2CppNative.il2cpp_runtime_invoke(m, obj, (void**)a, ref exc); }
        if (exc == IntPtr.Zero) { return ret; }
        g_failed = true;
        callLog($"call {className(klass)}.{name}: {il2str(call(Il2CppNative.il2cpp_object_get_class(exc), exc, "get_Message"))}");
        return IntPtr.Zero;
    }

    /// <summary>A game call's log line; polls that run every few frames (g_quietCalls) go without.</summary>
    private static void callLog(string line)
    {
        if (!g_quietCalls) { ld_log(line); }
    }

    /// <summary>Calls a method without arguments on each object, through the object's own class.</summary>
    public static void call(List<IntPtr> objs, string name)
    {
        foreach (IntPtr o in objs) { call(Il2CppNative.il2cpp_object_get_class(o), o, name); }
    }

    /// <summary>The System.Type object of a class, as methods taking a Type want it.</summary>
    public static IntPtr typeOf(IntPtr klass)
        => klass == IntPtr.Zero ? IntPtr.Zero : Il2CppNative.il2cpp_type_get_object(Il2CppNative.il2cpp_class_get_type(klass));

    /// <summary>A type's full name, such as "System.String" or "UnityEngine.Collider[]".</summary>
    public static string typeName(IntPtr type)
    {
        // The runtime hands out a copy that the caller frees.
        IntPtr s = Il2CppNative.il2cpp_type_get_name(type);
        string name = Il2CppNative.Str(s);
        if (s != IntPtr.Zero) { Il2CppNative.il2cpp_free(s); }
        return name;
    }

    public static bool isEnumType(IntPtr type) => Il2CppNative.il2cpp_class_is_enum(Il2CppNative.il2cpp_class_from_type(type));

    /// <summary>The images of all the domain's assemblies, each also recorded in s_imageCache under its file name.</summary>
    private static unsafe List<IntPtr> images()
    {
        var list = new List<IntPtr>();
        IntPtr* asm = Il2CppNative.il2cpp_domain_get_assemblies(Il2CppNative.il2cpp_domain_get(), out UIntPtr size);
        for (ulong i = 0; i < (ulong)size; i++)
        {
            IntPtr image = Il2CppNative.il2cpp_assembly_get_image(asm[i]);
            if (image == IntPtr.Zero) { continue; }
            s_imageCache[Il2CppNative.Str(Il2CppNative.il2cpp_image_get_name(image)) ?? ""] = image;
            list.Add(image);
        }
        return list;
    }

    /// <summary>A class by its image's file ("UnityEngine.CoreModule.dll"), namespace and name; zero when not there.</summary>
    public static IntPtr findClass(string file, string ns, string name)
    {
        string key = file + ":" + ns + "." + name;
        if (s_classCache.TryGetValue(key, out IntPtr cached)) { return cached; }
        if (!s_imageCache.TryGetValue(file, out IntPtr image)) { images(); s_imageCache.TryGetValue(file, out image); }
        IntPtr k = image == IntPtr.Zero ? IntPtr.Zero : Il2CppNative.il2cpp_class_from_name(image, ns, name);
        // Misses are cached too: the loaded images do not change.
        s_classCache[key] = k;
        return k;
    }

    /// <summary>A class by "Namespace.Name" (a bare name for the global namespace), looked up in every image.</summary>
    public static IntPtr gameClass(string name)
    {
        if (s_classCache.TryGetValue(name, out IntPtr cached)) { return cached; }
        // A name without a dot is in the global namespace.
        List<string>? parts = splitTarget(name);
        string ns = parts?[0] ?? "", cls = parts?[1] ?? name;
        IntPtr k = IntPtr.Zero;
        foreach (IntPtr image in images())
        {
            k = Il2CppNative.il2cpp_class_from_name(image, ns, cls);
            if (k != IntPtr.Zero) { break; }
        }
        s_classCache[name] = k;
        return k;
    }

    /// <summary>
    /// The object of a class in the scene (a manager such as MoneyManager), kept in s_instances by
    /// GC handle while it lives; zero when there is none or the class is no Unity object.
    /// </summary>
    public static IntPtr instanceOf(IntPtr klass)
    {
        if (klass == IntPtr.Zero || ClassHandles.Object == IntPtr.Zero) { return IntPtr.Zero; }
        if (s_instances.TryGetValue(klass, out IntPtr h))
        {
            IntPtr kept = live(h);
            if (kept != IntPtr.Zero) { return kept; }
            freeHandle(ref h, false);
            s_instances.Remove(klass);
        }
        // A static class such as an API has no object to find.
        if (!Il2CppNative.il2cpp_class_is_assignable_from(ClassHandles.Object, klass)) { return IntPtr.Zero; }
        IntPtr o = call(ClassHandles.Object, IntPtr.Zero, "FindObjectOfType", 1, "System.Type", typeOf(klass));
        if (o != IntPtr.Zero) { s_instances[klass] = keep(o); }
        return o;
    }

    /// <summary>Every active object of a class in the scene; empty when the class is unknown.</summary>
    public static List<IntPtr> objectsOf(string name)
    {
        IntPtr k = gameClass(name);
        if (k == IntPtr.Zero) { return new List<IntPtr>(); }
        return arrayObjects(call(ClassHandles.Object, IntPtr.Zero, "FindObjectsOfType", 1, "System.Type", typeOf(k)));
    }

    /// <summary>A Unity object's instance id, 0 when it cannot be read.</summary>
    public static int instanceId(IntPtr obj)
    {
        IntPtr id = call(ClassHandles.Object, obj, "GetInstanceID");
        return id == IntPtr.Zero ? 0 : Unbox<int>(id);
    }

    /// <summary>
    /// A field of obj (of class klass, or a parent), read as T; a static field needs no object. The
    /// fallback when the field or the object is missing.
    /// </summary>
    public static unsafe T fieldValue<T>(IntPtr obj, IntPtr klass, string name, T fallback) where T : unmanaged
    {
        IntPtr f = klass == IntPtr.Zero ? IntPtr.Zero : Il2CppNative.il2cpp_class_get_field_from_name(klass, name);
        if (f == IntPtr.Zero) { return fallback; }
        T v = fallback;
        // 0x10 is FIELD_ATTRIBUTE_STATIC.
        if ((Il2CppNative.il2cpp_field_get_flags(f) & 0x10) != 0)
        {
            Il2CppNative.il2cpp_runtime_class_init(Il2CppNative.il2cpp_field_get_parent(f));
            Il2CppNative.il2cpp_field_static_get_value(f, &v);
        }
        else if (obj != IntPtr.Zero) { Il2CppNative.il2cpp_field_get_value(obj, f, &v); }
        return v;
    }

    /// <summary>A static field of a class given by name ("Namespace.Name"), zero when not there.</summary>
    public static IntPtr staticField(string cls, string field)
    {
        IntPtr k = gameClass(cls);
        return k == IntPtr.Zero ? IntPtr.Zero : Il2CppNative.il2cpp_class_get_field_from_name(k, field);
    }

    /// <summary>
    /// Where a static field's value is stored, to read or write in place: the class's static data plus
    /// the field's offset. Null for a missing field, an instance field or a constant.
    /// </summary>
    public static unsafe void* staticSlot(IntPtr field)
    {
        // 0x10 is FIELD_ATTRIBUTE_STATIC, 0x40 FIELD_ATTRIBUTE_LITERAL (no storage).
        if (field == IntPtr.Zero || (Il2CppNative.il2cpp_field_get_flags(field) & 0x50) != 0x10) { return null; }
        IntPtr k = Il2CppNative.il2cpp_field_get_parent(field);
        Il2CppNative.il2cpp_runtime_class_init(k);
        IntPtr data = Il2CppNative.il2cpp_class_get_static_field_data(k);
        return data == IntPtr.Zero ? null : (byte*)data + (ulong)Il2CppNative.il2cpp_field_get_offset(field);
    }

    public static IntPtr ToIl2CppString(string s) => Il2CppNative.il2cpp_string_new(s);

    public static unsafe T Unbox<T>(IntPtr boxed) where T : unmanaged
    {
        return *(T*)(void*)Il2CppNative.il2cpp_object_unbox(boxed);
    }

    /*
    ================================================================
        Scene building
    ================================================================
    */
    public static IntPtr newGameObject(string name)
    {
        g_rootMisses.Clear();
        IntPtr go = Il2CppNative.il2cpp_object_new(ClassHandles.GameObject);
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
        return new string(Il2CppNative.il2cpp_string_chars(s), 0, Math.Max(0, Il2CppNative.il2cpp_string_length(s)));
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
        if (Il2CppNative.il2cpp_type_get_type(type) != T_VALUETYPE) { return true; } // not a value type at all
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

    /// <summary>
    /// Where the view of an action starts and where it looks: a co-op partner's camera while one of
    /// its actions runs here (g_coopCam as "x,y,z,fx,fy,fz"), else the main camera. Without a camera
    /// the player's head and heading stand in and the result is false; without a player the eye is
    /// NaN as well.
    /// </summary>
    public static bool originView(out Vec3 eye, out Vec3 fwd)
    {
        string[] c = g_coopCam?.Split(',');
        if (c is { Length: 6 })
        {
            var v = new float[6];
            bool ok = true;
            for (int i = 0; i < 6 && ok; i++) { ok = float.TryParse(c[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]) && float.IsFinite(v[i]); }
            if (ok)
            {
                eye = new Vec3(v[0], v[1], v[2]);
                fwd = NormalizeVec(new Vec3(v[3], v[4], v[5]));
                return true;
            }
        }
        IntPtr cam = call(ClassHandles.Camera, IntPtr.Zero, "get_main", 0, null);
        IntPtr f = cam == IntPtr.Zero ? IntPtr.Zero : call(ClassHandles.Transform, transformOf(cam), "get_forward", 0, null);
        g_failed = false;
        if (f != IntPtr.Zero)
        {
            eye = posOf(cam);
            fwd = Unbox<Vec3>(f);
            return true;
        }
        Vec3 p = playerPos();
        float yaw = playerYaw() * MathF.PI / 180f;
        g_failed = false;
        eye = float.IsNaN(p.x) ? new Vec3(float.NaN, float.NaN, float.NaN) : new Vec3(p.x, p.y + 1.6f, p.z);
        fwd = float.IsNaN(yaw) ? new Vec3(0, 0, 1) : new Vec3(MathF.Sin(yaw), 0, MathF.Cos(yaw));
        return false;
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

    /// <summary>
    /// Runs a game call written as text: argv[0] is the target, argv[1] the method, the rest its
    /// arguments, each read as its parameter's type (see putText). A target is a class
    /// ("MoneyManager", "Gley.TrafficSystem.API"), called on its object in the scene when it has one;
    /// "%target.field" is the object the field holds, "=target.method" what that method returns when
    /// called without arguments. The first method with that name and argument count whose parameters
    /// can all be given as text is called. The call and its result are logged (callLog); false when the target,
    /// the method or the call fails, and g_failed is then set.
    /// </summary>
    public static unsafe bool gameCallEx(IList<string> argv, out IntPtr result)
    {
        result = IntPtr.Zero;
        if (argv.Count < 2) { callLog("call: a target and a method are needed"); return false; }
        string what = argv[0] + "." + argv[1];
        int argc = argv.Count - 2;
        bool before = g_failed;
        if (!targetOf(argv[0], out IntPtr klass, out IntPtr obj))
        {
            callLog($"call {what}: {argv[0]} not found");
            g_failed = true;
            return false;
        }
        IntPtr m = IntPtr.Zero;
        foreach (IntPtr c in methodsOf(klass))
        {
            if (methodName(c) != argv[1] || Il2CppNative.il2cpp_method_get_param_count(c) != argc) { continue; }
            bool ok = true;
            for (int i = 0; i < argc && ok; i++) { ok = readable(Il2CppNative.il2cpp_method_get_param(c, (uint)i)); }
            if (ok) { m = c; break; }
        }
        if (m == IntPtr.Zero)
        {
            callLog($"call {what}: no method taking {argc} argument(s) as text");
            g_failed = true;
            return false;
        }
        var slots = new Slot[argc];
        var args = new IntPtr[argc];
        var types = new string[argc];
        g_failed = false;
        fixed (Slot* s = slots)
        {
            for (int i = 0; i < argc; i++)
            {
                IntPtr t = Il2CppNative.il2cpp_method_get_param(m, (uint)i);
                types[i] = typeName(t);
                args[i] = putText(t, argv[i + 2], s + i);
            }
            // The full signature picks this very overload again.
            result = call(klass, obj, argv[1], argc, argc == 0 ? null : string.Join(",", types), args);
        }
        bool failed = g_failed;
        g_failed = before || failed;
        if (failed) { callLog($"call {what}: failed"); return false; }
        string shown = "done";
        if (Il2CppNative.il2cpp_type_get_type(Il2CppNative.il2cpp_method_get_return_type(m)) != T_VOID)
        {
            // A value type comes back boxed and is read inside its box; a reference is the object.
            IntPtr r = result, rk = r == IntPtr.Zero ? IntPtr.Zero : Il2CppNative.il2cpp_object_get_class(r);
            shown = r == IntPtr.Zero ? "null" : fmtValue(Il2CppNative.il2cpp_class_get_type(rk),
                Il2CppNative.il2cpp_class_is_assignable_from(gameClass("System.ValueType"), rk) ? (void*)Il2CppNative.il2cpp_object_unbox(r) : &r);
        }
        callLog($"call {what}: {shown}");
        return true;
    }

    /// <summary>
    /// Reads a call target (see gameCallEx) as the class to look its members up in and the object they
    /// act on, zero for a class without an object in the scene.
    /// </summary>
    private static bool targetOf(string spec, out IntPtr klass, out IntPtr obj)
    {
        klass = obj = IntPtr.Zero;
        if (spec.StartsWith("%") || spec.StartsWith("="))
        {
            // The member is what follows the last dot: "%A.B.Manager.m_Label", "=Player.get_transform".
            int dot = spec.LastIndexOf('.');
            if (dot < 2 || !targetOf(spec[1..dot], out IntPtr k, out IntPtr o)) { return false; }
            string member = spec[(dot + 1)..];
            obj = spec[0] == '%' ? fieldValue(o, k, member, IntPtr.Zero) : call(k, o, member);
            if (obj == IntPtr.Zero) { return false; }
            klass = Il2CppNative.il2cpp_object_get_class(obj);
            return true;
        }
        klass = gameClass(spec);
        obj = instanceOf(klass);
        return klass != IntPtr.Zero;
    }

    /// <summary>
    /// Writes text as a value of the type at dest (the exact width of that type, through Slot's field
    /// of that type where it has one) and gives what il2cpp_runtime_invoke and il2cpp_field_set_value
    /// take for it: dest for a value type, the object for a reference. Bools are true/1, enums a
    /// constant's name or a number, a Vector3 "x,y,z"; another reference is a target as gameCallEx
    /// reads it, or "null".
    /// </summary>
    private static unsafe IntPtr putText(IntPtr type, string text, void* dest)
    {
        switch (Il2CppNative.il2cpp_type_get_type(type))
        {
            case T_BOOL: *(byte*)dest = (byte)(text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1 : 0); return (IntPtr)dest;
            case T_CHAR: *(char*)dest = text.Length > 0 ? text[0] : '\0'; return (IntPtr)dest;
            case T_I1: case T_U1: ((Slot*)dest)->Byte = (byte)toInt(text); return (IntPtr)dest;
            case T_I2: case T_U2: *(short*)dest = (short)toInt(text); return (IntPtr)dest;
            case T_I4: case T_U4: ((Slot*)dest)->Int = toInt(text); return (IntPtr)dest;
            case T_I8: case T_U8: ((Slot*)dest)->Long = (long)argNum(text); return (IntPtr)dest;
            case T_R4: ((Slot*)dest)->Float = toFloat(text); return (IntPtr)dest;
            case T_R8: ((Slot*)dest)->Double = argNum(text); return (IntPtr)dest;
            case T_STRING: { IntPtr s = ToIl2CppString(text); *(IntPtr*)dest = s; return s; }
        }
        IntPtr k = Il2CppNative.il2cpp_class_from_type(type);
        if (Il2CppNative.il2cpp_class_is_enum(k))
        {
            // A constant's name becomes its number, written with the width of the enum's value__.
            IntPtr under = Il2CppNative.il2cpp_field_get_type(Il2CppNative.il2cpp_class_get_field_from_name(k, "value__"));
            IntPtr named = Il2CppNative.il2cpp_class_get_field_from_name(k, text);
            if (named != IntPtr.Zero) { Slot v = default; Il2CppNative.il2cpp_field_static_get_value(named, &v); text = fmtValue(under, &v); }
            return putText(under, text, dest);
        }
        if (typeName(type) == "UnityEngine.Vector3") { ((Slot*)dest)->Vector = vecOf(text); return (IntPtr)dest; }
        IntPtr o = text != "null" && targetOf(text, out _, out IntPtr found) ? found : IntPtr.Zero;
        *(IntPtr*)dest = o;
        return o;
    }

    /// <summary>
    /// A value of an il2cpp type stored at data, as text: bools true/false, numbers invariant, an enum
    /// by its constant's name, a Vector3 as "x,y,z" (as vecOf reads it), a string as it is, another
    /// struct by its type name and any other object by its class name.
    /// </summary>
    public static unsafe string fmtValue(IntPtr type, void* data)
    {
        var inv = CultureInfo.InvariantCulture;
        switch (Il2CppNative.il2cpp_type_get_type(type))
        {
            case T_BOOL: return *(byte*)data != 0 ? "true" : "false";
            case T_CHAR: return (*(char*)data).ToString();
            case T_I1: return (*(sbyte*)data).ToString(inv);
            case T_U1: return (*(byte*)data).ToString(inv);
            case T_I2: return (*(short*)data).ToString(inv);
            case T_U2: return (*(ushort*)data).ToString(inv);
            case T_I4: return (*(int*)data).ToString(inv);
            case T_U4: return (*(uint*)data).ToString(inv);
            case T_I8: return (*(long*)data).ToString(inv);
            case T_U8: return (*(ulong*)data).ToString(inv);
            case T_R4: return (*(float*)data).ToString(inv);
            case T_R8: return (*(double*)data).ToString(inv);
            case T_STRING: return il2str(*(IntPtr*)data);
        }
        IntPtr k = Il2CppNative.il2cpp_class_from_type(type);
        if (Il2CppNative.il2cpp_class_is_enum(k))
        {
            // The constants are the enum's static fields; value__ holds the number.
            IntPtr under = Il2CppNative.il2cpp_field_get_type(Il2CppNative.il2cpp_class_get_field_from_name(k, "value__"));
            string number = fmtValue(under, data);
            IntPtr iter = IntPtr.Zero, f;
            while ((f = Il2CppNative.il2cpp_class_get_fields(k, ref iter)) != IntPtr.Zero)
            {
                if ((Il2CppNative.il2cpp_field_get_flags(f) & 0x10) == 0) { continue; }
                Slot v = default;
                Il2CppNative.il2cpp_field_static_get_value(f, &v);
                if (fmtValue(under, &v) == number) { return Il2CppNative.Str(Il2CppNative.il2cpp_field_get_name(f)); }
            }
            return number;
        }
        if (Il2CppNative.il2cpp_class_is_assignable_from(gameClass("System.ValueType"), k))
        {
            if (typeName(type) != "UnityEngine.Vector3") { return typeName(type); }
            Vec3 p = *(Vec3*)data;
            return p.x.ToString(inv) + "," + p.y.ToString(inv) + "," + p.z.ToString(inv);
        }
        IntPtr o = *(IntPtr*)data;
        return o == IntPtr.Zero ? "null" : className(Il2CppNative.il2cpp_object_get_class(o));
    }

    /// <summary>A game call's bool result (see gameCallEx); false when the call fails.</summary>
    public static bool getBool(params string[] argv) => gameCallEx(argv, out IntPtr r) && r != IntPtr.Zero && Unbox<bool>(r);

    /// <summary>A game call's int result (see gameCallEx), or the fallback when the call fails.</summary>
    public static int getInt(string[] argv, int fallback) => gameCallEx(argv, out IntPtr r) && r != IntPtr.Zero ? Unbox<int>(r) : fallback;

    /// <summary>A game call's float result (see gameCallEx), or the fallback when the call fails.</summary>
    public static float getFloat(string[] argv, float fallback) => gameCallEx(argv, out IntPtr r) && r != IntPtr.Zero ? Unbox<float>(r) : fallback;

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
