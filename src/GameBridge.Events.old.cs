using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BepInEx.Logging;

namespace VelleLix
{
    public static partial class GameBridge
    {
        // Copie d'une entrée avec des champs en plus (nombres, booléens, textes, listes de lignes), et un champ retiré au besoin.
        static JsonElement withExtras(JsonElement e, Dictionary<string, object> extra, string drop)
        {
            JsonObject o = JsonNode.Parse(e.GetRawText())!.AsObject();
            // The field is removed before the extras are written, so an extra with the same key is
            // still set.
            if (drop != null) o.Remove(drop);
            foreach (KeyValuePair<string, object> kv in extra)
            {
                switch (kv.Value)
                {
                    case List<int[]> rows:
                        JsonArray arr = new JsonArray();
                        foreach (int[] row in rows)
                        {
                            JsonArray line = new JsonArray();
                            foreach (int n in row) line.Add(n);
                            arr.Add(line);
                        }
                        o[kv.Key] = arr;
                        break;
                    // Only int, double, bool, string and List<int[]> values are written; extras of
                    // any other type are skipped.
                    case int iv: o[kv.Key] = iv; break;
                    case double dv: o[kv.Key] = dv; break;
                    case bool bv: o[kv.Key] = bv; break;
                    case string sv: o[kv.Key] = sv; break;
                }
            }
            return toElement(o);
        }

        // Coordonnées d'un endroit dans un message : "x,y,z" ; sans coordonnées valides, le point de
        // l'avatar d'origine (sauf pour la destination "tt").
        static bool coopPoint(JsonElement e, string key, out Vec3 pos)
        {
            pos = default(Vec3);
            string raw = jstr(e, key);
            // Exactly three comma-separated parts are required, parsed with the invariant culture
            // so that "." is always the decimal separator.
            string[] xyz = raw == null ? null : raw.Split(',');
            CultureInfo inv = CultureInfo.InvariantCulture;
            float x, y, z;
            if (xyz != null && xyz.Length == 3
                && float.TryParse(xyz[0], NumberStyles.Float, inv, out x)
                && float.TryParse(xyz[1], NumberStyles.Float, inv, out y)
                && float.TryParse(xyz[2], NumberStyles.Float, inv, out z)
                && float.IsFinite(x + y + z)) { pos = new Vec3(x, y, z); return true; }
            // Without valid coordinates, the originating account's avatar position is used. The
            // "tt" destination gets no fallback, so no arrival effect is shown for it.
            return key != "tt" && avatarPos(coopInt(e, "o"), out pos);
        }

        // Effets locaux d'une action personnelle d'un autre compte : copie de la prison, levée de prison,
        // effets de téléportation au départ et à l'arrivée.
        static void coopShowPersonal(JsonElement e)
        {
            Dictionary<string, JsonElement> cat = actionCatalog();
            JsonElement info;
            string b = cat != null && cat.TryGetValue(jstr(e, "a") ?? "", out info) && info.ValueKind == JsonValueKind.Object
                ? jstr(info, "builtin") ?? "" : "";
            int o = coopInt(e, "o");
            Vec3 pos;
            if (b == "jail" && coopPoint(e, "jp", out pos))
            {
                double js;
                JsonElement sev;
                // The severity defaults to 60 when it is missing, not a number, or not finite. It
                // is then held between 1 and 600, for example 0.2 → 1 and 900 → 600.
                js = e.TryGetProperty("js", out sev) && sev.ValueKind == JsonValueKind.Number && sev.TryGetDouble(out js) && double.IsFinite(js) ? js : 60;
                jailCopy(o, pos, Math.Max(1.0, Math.Min(js, 600.0)));
            }
            else if (b == "cancel_jail") jailCopyRemove(o);
            else if (b == "teleport")
            {
                Vec3 from, to;
                if (coopPoint(e, "tf", out from)) teleportFx(from);
                if (coopPoint(e, "tt", out to)) teleportFx(to);
            }
            // The failure flag is reset so a failed effect here does not mark later calls as
            // failed.
            g_failed = false;
        }

        // Co-op : fin du redémarrage. Les actions mises en attente pendant celui-ci sont rejouées.
        static void coopResetFinish()
        {
            // A snapshot is taken first because the queue is cleared before the replay starts.
            List<JsonElement> q = g_coopResetQueue.ToList();
            // The reset phase must be back at 0 before the held actions are replayed.
            // enqueueAction checks g_coopResetPhase, so replaying while it is still set would only
            // queue them again.
            g_coopResetQueue.Clear(); g_coopResetPhase = 0; g_coopRejoinAsked = false; g_bankrupting = false;
            if (q.Count > 0) ld_log($"bankrupt-mp: {q.Count} held action(s) run now");
            foreach (JsonElement e in q) enqueueAction(e);
        }
        // Trace de l'argent du compte dans le log.
        static void coopMoneyLog(string when)
        {
            ld_log("bankrupt-mp: money " + when + ":");
            // The flag is cleared because this call is only made for its log output.
            gameCall("MoneyManager", "get_Money"); g_failed = false;
        }
        static void coopResetFailed(string why)
        {
            ld_log("bankrupt-mp: FAILED – " + why);
            showBanner(Localize("Koop-Neustart fehlgeschlagen"), why, 8f);
        }

        // Copie d'une entrée avec le choix de la roue ("wp").
        static JsonElement withPick(JsonElement e, string pick)
        {
            JsonObject o = JsonNode.Parse(e.GetRawText())!.AsObject();
            o["wp"] = pick;
            return toElement(o);
        }

        // Identifiant d'une entrée : acteur local + 32 bits aléatoires.
        static string coopNewId() { return coopMyActor() + "-" + BitConverter.ToUInt32(RandomNumberGenerator.GetBytes(4), 0).ToString("x8"); }

        // Mémoire JsonElement locale, bien clonée (le document source est libéré).
        static JsonElement toElement(JsonObject o)
        {
            JsonDocument doc = JsonDocument.Parse(o.ToJsonString());
            // Clone is needed here: the document is disposed when the using block ends, and an
            // element that is not cloned would point into freed memory.
            using (doc) return doc.RootElement.Clone();
        }

        // Une entrée co-op tirée d'un message du serveur, avec le compte d'origine et, le cas échéant, le
        // témoin « personnelle ».
        static JsonElement coopEntry(JsonElement msg, string eid, int origin, bool personal)
        {
            string action = msg.TryGetProperty("action", out var pa) && pa.ValueKind == JsonValueKind.String ? pa.GetString()! : "";
            // Count is clamped to 1..20 and then truncated, so 2.7 → 2, 0 → 1 and 50 → 20.
            int count = msg.TryGetProperty("count", out var pc) && pc.ValueKind == JsonValueKind.Number && pc.TryGetDouble(out double cd) && double.IsFinite(cd)
                ? (int)Math.Max(1, Math.Min(20, cd)) : 1;
            var o = new JsonObject { ["id"] = eid, ["a"] = action, ["c"] = count, ["o"] = origin };
            if (msg.TryGetProperty("name", out var pn) && pn.ValueKind == JsonValueKind.String) o["n"] = pn.GetString();
            string? av = msg.TryGetProperty("avatar", out var pv) && pv.ValueKind == JsonValueKind.String ? pv.GetString()
                : msg.TryGetProperty("meta", out var pm2) && pm2.ValueKind == JsonValueKind.Object
                  && pm2.TryGetProperty("avatar", out var pa2) && pa2.ValueKind == JsonValueKind.String ? pa2.GetString() : null;
            // Only avatars shorter than 600 characters travel in a co-op entry.
            if (av != null && av.Length < 600) o["av"] = av;
            if (msg.TryGetProperty("value", out var pv2) && pv2.ValueKind == JsonValueKind.Number && pv2.TryGetDouble(out double vd) && double.IsFinite(vd)) o["v"] = vd;
            if (personal) o["p"] = true;
            return toElement(o);
        }
        // Retour : le message serveur rebâti depuis une entrée co-op.
        static JsonElement coopMsg(JsonElement e)
        {
            var o = new JsonObject { ["type"] = "action", ["action"] = jstr(e, "a") ?? "" };
            o["count"] = e.TryGetProperty("c", out var pc) && pc.ValueKind == JsonValueKind.Number && pc.TryGetDouble(out double cd) && double.IsFinite(cd)
                ? (int)Math.Max(1, Math.Min(20, cd)) : 1;
            string? n = jstr(e, "n"); if (n != null) o["name"] = n;
            string? av = jstr(e, "av"); if (av != null) o["avatar"] = av;
            if (e.TryGetProperty("v", out var pv) && pv.ValueKind == JsonValueKind.Number && pv.TryGetDouble(out double vd)) o["value"] = vd;
            return toElement(o);
        }
        static bool coopPersonal(Dictionary<string, JsonElement>? catalog, string action)
        {
            JsonElement info;
            if (catalog == null || !catalog.TryGetValue(action ?? "", out info) || info.ValueKind != JsonValueKind.Object) return false;
            string b = jstr(info, "builtin") ?? "";
            return b == "teleport" || b == "jail" || b == "cancel_jail";
        }
        static bool coopFlag(JsonElement e, string key)
        {
            JsonElement v; return e.TryGetProperty(key, out v) && v.ValueKind == JsonValueKind.True;
        }
        // Nombre optionnel : absent ou non numérique donne 0.
        static int coopInt(JsonElement e, string key)
        {
            JsonElement v; double d;
            // The value is truncated toward zero, for example 2.9 → 2.
            return e.TryGetProperty(key, out v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out d) && double.IsFinite(d) ? (int)d : 0;
        }

        // Hôte : publie une entrée jouée (les 8 dernières), marquée comme vue.
        static void coopPublish(JsonElement entry)
        {
            g_coopOut.Add(entry);
            while (g_coopOut.Count > 8) g_coopOut.RemoveAt(0);
            string id = jstr(entry, "id"); if (id != null) g_coopSeen.Add(id);
            coopSet(true, "ldfx", g_coopOut);
        }
        // Invité : demande à l'hôte (les 8 dernières). Une entrée personnelle a déjà été jouée ici, elle est
        // donc marquée comme vue.
        static void coopRequest(JsonElement entry)
        {
            g_coopReq.Add(entry);
            while (g_coopReq.Count > 8) g_coopReq.RemoveAt(0);
            string id = jstr(entry, "id"); bool pers; JsonElement pv;
            // A personal entry has already been played on this guest. Marking its id as seen means
            // it is not played a second time when the host republishes it.
            pers = entry.TryGetProperty("p", out pv) && pv.ValueKind == JsonValueKind.True; if (id != null && pers) g_coopSeen.Add(id);
            coopSet(false, "ldq", g_coopReq);
        }
        // Action d'un autre compte : seulement le bandeau d'annonce, avec son avatar.
        static void coopNoticeOnly(JsonElement e)
        {
            Dictionary<string, JsonElement> cat = actionCatalog();
            string notice = null;
            JsonElement info;
            if (cat != null && cat.TryGetValue(jstr(e, "a") ?? "", out info) && info.ValueKind == JsonValueKind.Object)
            {
                string s = jstr(info, "notice");
                if (!string.IsNullOrEmpty(s)) notice = Localize(s);
            }
            string savedAvatar = g_actionAvatar; g_actionAvatar = jstr(e, "av") ?? "";
            try { if (!string.IsNullOrEmpty(notice)) showBanner(notice, cleanNameText(jstr(e, "n")), 3f); }
            finally { g_actionAvatar = savedAvatar; }
        }

        public static void startCoop()
        {
            // Repeated calls do nothing after the first, so only one coopTick chain is started.
            if (g_coopStarted) return;
            g_coopStarted = true;
            coopTick();
        }

        static void runAction(JsonElement msg)
        {
            string action = msg.TryGetProperty("action", out var pa) && pa.ValueKind == JsonValueKind.String ? pa.GetString()! : "";
            // Count is held to 1..20 whatever the message says.
            int count = msg.TryGetProperty("count", out var pc) && pc.ValueKind == JsonValueKind.Number && pc.TryGetDouble(out double cd) && double.IsFinite(cd) ? (int)Math.Max(1, Math.Min(20, cd)) : 1;
            string name = cleanName(msg);
            g_actionName = name;
            string? av = msg.TryGetProperty("avatar", out var pv) && pv.ValueKind == JsonValueKind.String ? pv.GetString()
                : msg.TryGetProperty("meta", out var pm2) && pm2.ValueKind == JsonValueKind.Object
                  && pm2.TryGetProperty("avatar", out var pa2) && pa2.ValueKind == JsonValueKind.String ? pa2.GetString() : null;
            g_actionAvatar = av != null && av.StartsWith("https://", StringComparison.Ordinal) && av.Length < 1024 ? av : "";
            double value = msg.TryGetProperty("value", out var pv2) && pv2.ValueKind == JsonValueKind.Number ? pv2.GetDouble() : 0;
            // Value is kept only when it is finite and within (0, 1e6]; otherwise it is 0.
            g_actionValue = double.IsFinite(value) && value > 0 && value <= 1e6 ? value : 0;
            readWheelWeights(msg);
            ld_log($"action {action} x{count}");
            if (action == "box") { dropBox(count); return; }
            Dictionary<string, JsonElement>? cat = actionCatalog();
            JsonElement entry;
            if (cat != null && cat.TryGetValue(action, out entry) && entry.ValueKind == JsonValueKind.Object)
            {
            // Rôle co-op : l'invité (2) envoie ses actions à l'hôte avec sa caméra ; seules les personnelles
            // sont jouées ici puis annoncées. Rejeu ou effets seuls : aucun rôle.
            int role = g_fxOnly || g_coopReplay ? 0 : g_coopRoleNow;
            JsonElement outE = default;
            if (role == 2)
            {
                bool personal = coopPersonal(cat, action);
                JsonElement req = coopEntry(msg, coopNewId(), coopMyActor(), personal);
                // A non-personal action on a guest is not played locally. It is sent to the host
                // along with the guest's camera, and the method returns.
                if (!personal)
                {
                    string cam = myCamera();
                    if (cam != null) req = withExtras(req, new Dictionary<string, object> { ["cam"] = cam }, null);
                    coopRequest(req); ld_log("coop: " + action + " sent to the host"); return;
                }
                outE = req;
                // A fresh dictionary lets the personal action record extras that are attached to
                // the announcement sent to the host afterwards.
                g_coopExtra = new Dictionary<string, object>();     // extras posés par l'action, joints à l'annonce
            }
            bool wheel = jstr(entry, "builtin") == "wheel";
            bool ownAnn = wheel || jstr(entry, "builtin") == "restock" || jstr(entry, "builtin") == "custom_box"
                || jstr(entry, "builtin") == "bankrupt" || coopPersonal(cat, action);
            // L'hôte (1) publie ses actions jouées ; la caméra locale part avec les non personnelles.
            bool ownPersonal = coopPersonal(cat, action);
            string ownCam = role == 1 && !ownPersonal ? myCamera() : null;
            JsonElement ownEntry()
            {
                JsonElement cx = coopEntry(msg, coopNewId(), coopMyActor(), ownPersonal);
                return ownCam == null ? cx : withExtras(cx, new Dictionary<string, object> { ["cam"] = ownCam }, null);
            }
            // Actions without their own announcement are published before running. Announced ones
            // are published afterwards so that they carry the extras set during the run.
            if (role == 1 && !ownAnn) coopPublish(ownEntry());
            if (role == 1 && ownAnn && !wheel) g_coopExtra = new Dictionary<string, object>();   // extras posés par l'action, joints à la publication
            // The previous pick is cleared so a stale wheel result is never published.
            if (wheel) g_wheelLastPick = null;
            string sign = msg.TryGetProperty("sign", out var sg) && sg.ValueKind == JsonValueKind.String ? sg.GetString() : jstr(entry, "sign");
            if (sign != null) boardCount(sign, name, g_actionAvatar, count);
            // Caméra de l'hôte pendant l'action, puis celle d'avant.
            string savedCam = g_coopCam;
            if (ownCam != null) g_coopCam = ownCam;
            // The camera is restored in finally, so it is restored even if the action throws.
            try { if (!runCatalogAction(entry, count, name)) ld_log("action " + action + ": not done (see above)"); }
            finally { g_coopCam = savedCam; }
            // The wheel is published only once its pick is known, carrying the chosen result in
            // "wp".
            if (wheel && role == 1 && g_wheelLastPick != null) coopPublish(withPick(ownEntry(), g_wheelLastPick));
            // Publication avec les extras posés par l'action.
            if (role == 1 && ownAnn && !wheel) { Dictionary<string, object> extras = g_coopExtra ?? new Dictionary<string, object>(); g_coopExtra = null; coopPublish(withExtras(ownEntry(), extras, null)); }
            if (outE.ValueKind == JsonValueKind.Object)
            {
                // Annonce à l'hôte avec les extras posés par l'action.
                Dictionary<string, object> extras = g_coopExtra ?? new Dictionary<string, object>();
                // Extras are reset to null after use so they do not leak into the next action.
                g_coopExtra = null; coopRequest(withExtras(outE, extras, null)); ld_log("coop: " + action + " announced to the host");
            }
            return; }
            string desc = action == "test" ? "" : $"{action} x{count}";
            if (name.Length > 0) desc = desc.Length > 0 ? desc + " · " + name : name;
            showBanner("evronia test", desc, 6f);
        }

        // Entrée unique, sur le fil du jeu : file d'attente pendant un redémarrage co-op, sinon action jouée,
        // ou mise de côté tant que le jeu n'est pas prêt (runPending).
        public static void enqueueAction(JsonElement msg)
        {
            // All work runs through post, so runAction and the co-op queues are only touched from
            // the game thread.
            post(() => {
                // Redémarrage co-op en cours : l'action attend et sera jouée une fois la maison neuve prête.
                if (g_coopResetPhase != 0)
                {
                    // The element is cloned so it outlives its source document. At most 40 actions
                    // are held during a reset, and any beyond that are dropped with only the log
                    // line.
                    if (g_coopResetQueue.Count < 40) g_coopResetQueue.Add(msg.Clone());
                    ld_log("bankrupt-mp: " + jstr(msg, "action") + " held until the reset is done");
                    return;
                }
                // Before the game is ready, at most 20 messages are kept for runPending; later
                // ones are dropped.
                if (g_ready) runAction(msg);
                else if (g_pending.Count < 20) g_pending.Add(msg);
            });
        }

        public static void handleMessage(JsonElement msg)
        {
            string type = msg.TryGetProperty("type", out var pt) && pt.ValueKind == JsonValueKind.String ? pt.GetString()! : "";
            if (type == "hello") { ld_log("evronia: connected"); return; }
            if (type == "live") { ld_log("evronia: live " + (msg.TryGetProperty("status", out var ps) ? jtext(ps) : "?")); return; }
            if (type != "action") return;
            string? slug = msg.TryGetProperty("slug", out var pslug) && pslug.ValueKind == JsonValueKind.String ? pslug.GetString() : null;
            // When a slug is configured, only actions with the same slug are accepted.
            if (g_slug != null && g_slug != slug) return;
            enqueueAction(msg.Clone());
        }

        // Quand le jeu est à l'écran, lance ce qui a été reçu pendant le chargement
        public static void runPending()
        {
            // The loop works on a copy and each message leaves the list as it starts, so a throw
            // leaves only those not yet run.
            foreach (var msg in g_pending.ToList()) { g_pending.RemoveAt(0); runAction(msg); }
        }

        static string fixed2(double d) { return d.ToString("F2", CultureInfo.InvariantCulture); }
        static string fixed0(double d) { return d.ToString("F0", CultureInfo.InvariantCulture); }

        // Changement de grade via les leviers du jeu.
        // - Monter : AddPoint d'assez de points pour dépasser le prochain seuil.
        // - Descendre : RemovePoint amène les points en dessous du grade courant.
        internal static int changeLevel(int steps)
        {
            int done = 0;
            for (int i = 0; i < Math.Abs(steps); i++)
            {
                int need;
                if (steps > 0)
                {
                    if (getBool("StoreLevelManager", "get_IsLastLevel")) break;
                    // Need is one point past the threshold. For example, with a requirement of 500
                    // and 480 current points, need is 21, which makes 501.
                    need = getInt(new[] { "StoreLevelManager", "get_NextLevelRequirement" }, 0) - getInt(new[] { "StoreLevelManager", "get_CurrentPoint" }, 0) + 1;
                    // A non-positive need stops the loop instead of adding nothing.
                    if (need <= 0) break;
                    if (!gameCall("StoreLevelManager", "AddPoint", need.ToString())) break;
                }
                else
                {
                    if (getBool("StoreLevelManager", "get_IsFirstLevel")) break;
                    // Removing current+1 points goes below the current grade, for example 120
                    // points → remove 121.
                    int today = getInt(new[] { "StoreLevelManager", "get_CurrentPoint" }, 0) + 1;  // il faut passer SOUS le grade courant
                    if (!gameCall("StoreLevelManager", "RemovePoint", today.ToString())) break;
                }
                done++;
            }
            ld_log($"level: {done} step(s), now level {getInt(new[] { "StoreLevelManager", "get_CurrentLevel" }, -1)}");
            return done;
        }

        // Embauche / licenciement de caissiers ou réassortisseurs, un slot par unité.
        internal static int staff(string kind, bool hire, int count)      // kind: "Cashier" / "Restocker"
        {
            string idKind = kind == "Cashier" ? "CashierSO" : "RestockerSO";
            string isHired = "Is" + kind + "Hired";
            int lot = 0;
            for (int i = 0; i < count; i++)
            {
                bool done = false;
                if (hire)
                {
                    // Premier slot libre, au salaire du jeu payé d'avance comme à l'embauche depuis l'écran.
                    for (int idx = 1; idx <= 30 && !done; idx++)
                    {
                        string slot = idx.ToString();
                        // Slot ids are contiguous, so the first missing id ends the search.
                        if (Query("IDManager", idKind, slot) == IntPtr.Zero) break;  // slots en continu
                        if (getBool("EmployeeManager", isHired, slot)) continue;
                        float w = getFloat(new[] { "EmployeeManager", "Wage", kind, slot, "0" }, 0f);
                        string wage = FormatG6(w);
                        // The wage is paid before hiring, and only when it is positive.
                        if (w > 0) gameCall("MoneyManager", "MoneyTransition", wage, "NONE", "true");  // embauche payée d'avance, comme l'écran
                        done = kind == "Cashier" ? gameCall("EmployeeManager", "HireCashier", slot, wage, "false")
                                                 : gameCall("EmployeeManager", "HireRestocker", slot, wage);
                        if (!done && w > 0) gameCall("MoneyManager", "MoneyTransition", FormatG6(-w), "NONE", "true");
                    }
                }
                else
                {
                    // Licencier : du slot le plus haut vers le bas.
                    for (int idx = 30; idx >= 1 && !done; idx--)
                    {
                        string slot = idx.ToString();
                        if (getBool("EmployeeManager", isHired, slot))
                            done = gameCall("EmployeeManager", "Fire" + kind, slot);
                    }
                }
                // Hiring stops at the first unit with no free slot, and firing at the first with
                // nobody left; the returned count is what was actually done.
                if (!done) break;
                lot++;
            }
            ld_log($"staff: {(hire ? "hired" : "fired")} {kind} x{lot}");
            return lot;
        }

        // Achète les licences produit non encore acquises : toutes, ou une seule.
        internal static int unlockLicenses(bool all)
        {
            int lot = 0;
            for (int idx = 1; idx <= 200; idx++)
            {
                string i = idx.ToString();
                // Ids may have gaps, so missing ones are skipped rather than ending the scan.
                if (Query("IDManager", "ProductLicenseSO", i) == IntPtr.Zero) continue;
                if (getBool("ProductLicenseManager", "IsLicenseUnlocked", i)) continue;
                if (gameCall("ProductLicenseManager", "PurchaseLicense", i)) lot++;
                // With all false, the loop stops after the first successful purchase.
                if (!all && lot > 0) break;                                                 // une seule
            }
            ld_log($"licenses unlocked: {lot}");
            return lot;
        }

        // Aide au repérage : toutes les décos connues (id + nom).
        internal static void logFurnitures()
        {
            for (int i = 1; i <= 120; i++)
            {
                IntPtr f = Query("IDManager", "FurnitureSO", i.ToString());
                if (f == IntPtr.Zero) continue;
                IntPtr nm = call(ClassHandles.Object, f, "get_name", 0);
                // The failure flag is cleared so a failed get_name does not affect later calls.
                g_failed = false;
                ld_log($"  furniture {i} {className(Il2CppNative.il2cpp_object_get_class(f))} {Il2CppToString(nm)}");
            }
        }

        // Nom du magasin : par le panneau du jeu (ChangeShopName) quand il est affiché, sinon notre
        // propre enseigne.
        internal static bool setStoreName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string board = kCustomization, txt = "%" + kCustomization + ".m_ShopNameText";
            if (getBool(txt, "get_isActiveAndEnabled") && gameCall(board, "ChangeShopName", name, "true"))
            { ld_log("store name via the game's sign"); return true; }
            return ownStoreSign(name);
        }

        // Remet la valeur d'origine capturée au moment de la pose temporaire.
        internal static unsafe void restoreTemp(string key)
        {
            string[] p = key.Split('|');
            void* s = staticSlot(staticField(p[0], p[1]));
            g_tempOriginal.TryGetValue(key, out object? orig);
            // The stored gchandle is read back into the slot, when it resolves, and then freed, so
            // each handle is released once.
            if (s != null && orig is float of) *(float*)s = of;
            else if (orig is IntPtr h) { if (s != null) *(IntPtr*)s = Il2CppNative.il2cpp_gchandle_get_target(h); Il2CppNative.il2cpp_gchandle_free(h); }
            g_tempOriginal.Remove(key); g_tempUntil.Remove(key);
            ld_log("temp: " + key + " restored");
        }

        // Valeur d'une pose temporaire : booléen en 1/0, sinon nombre.
        static float tempFloat(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.True: return 1f;
                case JsonValueKind.False: return 0f;
                default: return argFloat(e);
            }
        }

        // Point de rue à 11 m devant l'enseigne du magasin, alterné à gauche et à droite et de plus en
        // plus loin selon l'index.
        internal static string streetInFront(int index)
        {
            string m = "=%" + kCustomization + ".m_ShopNameText.get_transform";
            IntPtr pp = Query(m, "get_position"), pf = Query(m, "get_forward"), pr = Query(m, "get_right");
            // Enseigne introuvable : point de repli fixe.
            if (pp == IntPtr.Zero || pf == IntPtr.Zero || pr == IntPtr.Zero) return "12,0,4";
            Vec3 p = Unbox<Vec3>(pp), f = Unbox<Vec3>(pf), right = Unbox<Vec3>(pr);
            // Side alternates and grows every two indexes: 0 → -40, 1 → +40, 2 → -48, 3 → +48.
            float side = (index % 2 != 0 ? 1f : -1f) * (40f + (index / 2) * 8f);
            // Y is always 0, and the point is 11 m against the sign's forward direction.
            return FormatG6(p.x - f.x * 11f + right.x * side) + ",0," + FormatG6(p.z - f.z * 11f + right.z * side);
        }

        // Voitures ajoutées par le système de trafic, chacune à un point de rue devant le magasin.
        internal static int carsAtDoor(int count)
        {
            int ok = 0;
            for (int i = 0; i < count; i++)
            {
                if (gameCall("Gley.TrafficSystem.API", "AddVehicle", streetInFront((i)), "Car")) ok++;
            }
            ld_log($"cars: {ok}");
            return ok;
        }

        // Mode de paiement imposé (carte ou espèces) pour au moins 5 s ; le suivi démarre s'il n'était
        // pas déjà actif.
        internal static bool paymentMode(bool card, double seconds)
        {
            bool on = g_payUntil != null;
            // The mode lasts at least 5 s even if fewer seconds are requested; the log shows the
            // requested value.
            g_payCard = card; g_payUntil = now() + Math.Max(5, seconds);
            ld_log($"payment mode: {(card ? "card" : "cash")} for {fixed0(seconds)} s");
            // The tick is started only when no mode was already running, so only one tick loop
            // runs.
            if (!on) paymentTick();
            return true;
        }

        // Extension du magasin, niveau par niveau jusqu'au maximum, puis un seul chargement.
        internal static int expandStore(int steps)
        {
            int done = 0;
            for (int s = 0; s < steps; s++)
            {
                if (getBool("SectionManager", "get_IsMaxStoreUpgradeLevel")) break;
                if (gameCall("SectionManager", "UpgradeStore")) done++;
            }
            // LoadUpgrade runs only once, after all successful upgrades, and not at all if none
            // succeeded.
            if (done > 0) gameCall("SectionManager", "LoadUpgrade");   // une fois en fin de boucle
            ld_log($"store area +{done}, level {getInt(new[] { "SectionManager", "get_m_StoreUpgradeLevel" }, -1)}");
            return done;
        }

        // Réserve : ouverte si besoin, puis agrandie niveau par niveau tant que le niveau monte.
        internal static int expandStorage(int steps)
        {
            if (!getBool("StorageSectionManager", "get_PurcasedStorage")) gameCall("StorageSectionManager", "OpenStorage");
            int done = 0;
            for (int s = 0; s < steps; s++)
            {
                int level = getInt(new[] { "StorageSectionManager", "get_m_StorageUpgradeLevel" }, -1);
                gameCall("StorageSectionManager", "UpgradeStore");
                // The loop stops as soon as an upgrade does not raise the level, for example when
                // the maximum is reached.
                if (getInt(new[] { "StorageSectionManager", "get_m_StorageUpgradeLevel" }, -1) <= level) break;
                done++;
            }
            if (done > 0) gameCall("StorageSectionManager", "LoadUpgrade");    // une fois à la fin
            ld_log($"storage +{done}");
            return done;
        }

        // ---------------------------------------------------------------- utilitaires
        // Journal : log BepInEx et, si un chemin est configuré, fichier horodaté.
        public static void ld_log(string msg)
        {
            lock (g_logLock)
            {
                BepLog?.LogInfo(msg);
                if (g_logPath == null) return;
                // Write errors to the file are swallowed; the BepInEx log has already received the
                // message.
                try { File.AppendAllText(g_logPath, DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz") + " " + msg + "\n"); }
                catch { }
            }
        }

        /// <summary>
        /// An empty variable is treated the same as an unset one.
        /// </summary>
        static string? env(string name) { string? v = Environment.GetEnvironmentVariable(name); return string.IsNullOrEmpty(v) ? null : v; }
    }
}
