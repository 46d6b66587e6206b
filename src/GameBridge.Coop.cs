using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelleLix {
public static partial class GameBridge {

  // Parst ein 'wheel'-Paket.
  static void readWheelWeights(JsonElement msg) {
    JsonElement w; if(!msg.TryGetProperty("weights",out w)||w.ValueKind!=JsonValueKind.Object) return;
    var d=new Dictionary<string,double>();
    foreach(var p in w.EnumerateObject()){
      if(p.Value.ValueKind!=JsonValueKind.Number) continue; double v;
      // Skip non-finite and negative weights; 0 is kept and excludes that key from the pick.
      if(!p.Value.TryGetDouble(out v)||!double.IsFinite(v)||v<0) continue;
      d[p.Name]=v;
    }
    // Replaces the previous weights as a whole. A packet without a "weights" object leaves the old
    // ones in force.
    g_wheelWeights=d;
  }

  // Wählt einen Index anhand der Gewichte (ohne Treffer: Rest gleichmäßig auf 100%).
  static int wheelPick(IList<string> keys) {
    int n=keys.Count; if(n<=0) return 0;
    var ws=new double?[n]; double sum=0;
    // Read the reference once. readWheelWeights swaps in a whole new dictionary, so both loops see
    // the same set.
    var W=g_wheelWeights;
    int unset=0;
    for(int i=0;i<n;i++){
      double v;
      if(W!=null && keys[i]!=null && W.TryGetValue(keys[i],out v)){ ws[i]=v; sum+=v; }
      else { ws[i]=null; unset++; }
    }
    // Keys with no weight split whatever is left of 100 evenly; with 3 keys and one set to 40, the
    // other two get 30 each. Once the set weights reach 100 or more, the unset keys get 0.
    double fill = unset>0 ? Math.Max(0,100-sum)/unset : 0; // unbelegte Orte teilen den Rest
    double total=0;
    for(int i=0;i<n;i++){ if(ws[i]==null) ws[i]=fill; total+=ws[i].Value; }
    if(total>0){
      double r=(rnd(1000000)/1e6)*total;
      int pick=0;
      // Zero-weight keys are skipped, so they can never be picked. If rounding leaves r at or
      // above 0 after the loop, the last positive key wins.
      for(int i=0;i<n;i++){ if(ws[i].Value<=0) continue; pick=i; if((r-=ws[i].Value)<0) break; }
      return pick;
    }
    // Everything weighs 0, whether all weights are 0 or there are more than 100 of set weights and
    // no unset keys, so pick evenly instead.
    return rnd(n);
  }

  // --- Koop-Modus: gemeinsamer Strom über die Lobby-Eigenschaften eines Streams ---
  static nint photonK() { return gameClass("Photon.Pun.PhotonNetwork"); }
  // A Photon call. Outside a network room these fail as a matter of course, so they leave no
  // failure behind; zero means no answer.
  static nint photonCall(nint klass, nint obj, string method, int argc, string sig, nint[] args = null) {
    if (klass == IntPtr.Zero) return IntPtr.Zero;
    nint r = call(klass, obj, method, argc, sig, args ?? Array.Empty<nint>());
    g_failed = false;
    return r;
  }
  // Actor number of a Photon player; 0 without one.
  static int photonActor(nint player) {
    if (player == IntPtr.Zero) return 0;
    nint n = photonCall(Il2CppNative.il2cpp_object_get_class(player), player, "get_ActorNumber", 0, null);
    return n == IntPtr.Zero ? 0 : Unbox<int>(n);
  }
  static int coopMyActor() {
    nint me = photonCall(photonK(), IntPtr.Zero, "get_LocalPlayer", 0, null);
    return photonActor(me);
  }
  // Wert in die Lobby-Hashtable schreiben: room==true → CurrentRoom, sonst LocalPlayer.
  static void coopSet(bool room, string key, List<JsonElement> list) {
    coopSetJson(room, key, JsonSerializer.Serialize(list));
  }
  static void coopSetJson(bool room, string key, string json) {
    nint ht = gameClass("ExitGames.Client.Photon.Hashtable");
    nint target = photonCall(photonK(), IntPtr.Zero, room ? "get_CurrentRoom" : "get_LocalPlayer", 0, null);
    if (ht == IntPtr.Zero || target == IntPtr.Zero) return;
    nint props = Il2CppNative.il2cpp_object_new(ht);
    if (props == IntPtr.Zero) return;
    photonCall(ht, props, ".ctor", 0, null);
    // A fresh Hashtable holds just this one key, so only that property is sent.
    photonCall(ht, props, "set_Item", 2, "System.Object,System.Object", new nint[]{ ToIl2CppString(key), ToIl2CppString(json) });
    photonCall(Il2CppNative.il2cpp_object_get_class(target), target, "SetCustomProperties", 3, null, new nint[]{ props, IntPtr.Zero, IntPtr.Zero });
  }
  // One text of a room's or a player's custom properties; null when it is not set.
  static string coopGetString(nint target, string key) {
    if (target == IntPtr.Zero) return null;
    nint props = photonCall(Il2CppNative.il2cpp_object_get_class(target), target, "get_CustomProperties", 0, null);
    if (props == IntPtr.Zero) return null;
    nint v = photonCall(Il2CppNative.il2cpp_object_get_class(props), props, "get_Item", 1, "System.Object", new nint[]{ ToIl2CppString(key) });
    // Only strings are ours; anything else under the key is not read.
    if (s_stringK == IntPtr.Zero) s_stringK = Il2CppNative.il2cpp_object_get_class(ToIl2CppString(""));
    if (v == IntPtr.Zero || Il2CppNative.il2cpp_object_get_class(v) != s_stringK) return null;
    return il2str(v);
  }
  // Den Chart des Evronias in die Lobby legen: {"help":[[name,score,pic],…],"nerv":[…]}.
  // Nur der Anlauf-Spieler veröffentlicht.
  static void coopPublishBoard() {
    // Only role 1 publishes; the others only read.
    if(g_coopRoleNow!=1) return;
    var root=new JsonObject();
    foreach(var ch in new[]{"help","nerv"}){
      var arr=new JsonArray();
      foreach(var en in boardTop(ch,5)){
        // das Bild mitschicken, sonst sehen andere Spieler es nie
        arr.Add(new JsonArray(en.name,en.score,en.pic??""));
      }
      root[ch]=arr;
    }
    coopSetJson(true,"ldboard",root.ToJsonString());
  }
  // Bestenliste von einem anderen Spieler lesen.
  static void coopReadBoard(nint room) {
    string raw=coopGetString(room,"ldboard");
    // Raw is stored before parsing, so the same string, even a malformed one, isn't parsed again
    // and boardChanged fires only on change.
    if(string.IsNullOrEmpty(raw)||raw==g_boardSharedJson) return;
    g_boardSharedJson=raw;
    var b=new Dictionary<string,List<(string name,double score,string pic)>>();
    try {
      using var doc=JsonDocument.Parse(raw);
      foreach(var ch in new[]{"help","nerv"}){
        var list=new List<(string,double,string)>();
        if(doc.RootElement.ValueKind==JsonValueKind.Object && doc.RootElement.TryGetProperty(ch,out var a) && a.ValueKind==JsonValueKind.Array)
          foreach(var e in a.EnumerateArray())
            if(e.ValueKind==JsonValueKind.Array && e.GetArrayLength()>=2 && e[0].ValueKind==JsonValueKind.String){
              // Entries need a string name. A missing or non-number score counts as 0.
              double sc=e[1].ValueKind==JsonValueKind.Number?e[1].GetDouble():0;
              // das dritte Element ist das Bild
              string pic=e.GetArrayLength()>2 && e[2].ValueKind==JsonValueKind.String?e[2].GetString():"";
              list.Add((e[0].GetString()!,sc,pic));
              boardPicture(pic);
            }
        b[ch]=list;
      }
    } catch { return; }
    g_boardShared=b;
    boardChanged();
  }

  static void coopPublishField(string key, string who, string avatar, string cam, Dictionary<string,object> extra) {
    var m = new JsonObject { ["action"] = key ?? "", ["count"] = 1 };
    if (!string.IsNullOrEmpty(who)) m["name"] = who;
    if (!string.IsNullOrEmpty(avatar)) m["avatar"] = avatar;
    bool personal = coopPersonal(actionCatalog(), key);
    var ex = new Dictionary<string, object>(extra ?? new Dictionary<string, object>());
    // Personal actions never carry a camera.
    if (cam != null && !personal) ex["cam"] = cam;
    coopPublish(withExtras(coopEntry(toElement(m), coopNewId(), coopMyActor(), personal), ex, null));
  }
  // Persönliche Aktion für einen bestimmten Spieler veröffentlichen.
  static void coopPublishPersonalFor(string key, int actor, string who, string avatar) {
    var m = new JsonObject { ["action"]=key??"", ["count"]=1 };
    if(!string.IsNullOrEmpty(who)) m["name"]=who;
    if(!string.IsNullOrEmpty(avatar)) m["avatar"]=avatar;
    // Origin is the target actor, not this client, and the entry is flagged "do".
    coopPublish(withExtras(coopEntry(toElement(m),coopNewId(),actor,true),
      new Dictionary<string,object>{ ["do"]=true }, null));
  }

  // Zusatzfelder an einen Eintrag anhängen (cam, Zielpunkt, Jail-Sitz …); drop entfernt ein Feld.
  static JsonElement withExtras(JsonElement e, Dictionary<string,object> extra, string drop = null) {
    var o=JsonNode.Parse(e.GetRawText()).AsObject();
    // Drop runs first, so an extra with the same key puts it back. Values of other types are
    // skipped silently.
    if(drop!=null) o.Remove(drop);
    foreach(var kv in extra){
      switch(kv.Value){
        case int i: o[kv.Key]=i; break;
        case double d: o[kv.Key]=d; break;
        case bool bo: o[kv.Key]=bo; break;
        case string s: o[kv.Key]=s; break;
        case List<int[]> pts:
          var row=new JsonArray(); foreach(var p in pts){ var pa=new JsonArray(); foreach(var v in p) pa.Add(v); row.Add(pa); }
          o[kv.Key]=row; break;
      }
    }
    return toElement(o);
  }

  // Einen Punkt lesen: "x,y,z" (tf/tt/jp); ohne Punkt der Ort des Absenders (nicht bei tt).
  static bool coopPoint(JsonElement e, string key, out Vec3 pos) {
    pos = default;
    var s = JsonString(e, key);
    if (s != null) {
      var pp = s.Split(',');
      if (pp.Length == 3 && float.TryParse(pp[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var px)
                        && float.TryParse(pp[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var py)
                        && float.TryParse(pp[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var pz)
                        && float.IsFinite(px + py + pz)) { pos = new Vec3(px, py, pz); return true; }
    }
    // Without a parsable point, fall back to the sender's avatar position. This is never done for
    // "tt", so a teleport with no target shows only one effect.
    return key != "tt" && avatarPos(coopInt(e, "o"), out pos);
  }
  // Where a player's avatar stands: the character whose PhotonView the actor owns.
  static bool avatarPos(int actor, out Vec3 pos) {
    pos = default;
    if (actor == 0) return false;
    if (actor == coopMyActor()) { pos = playerPos(); return true; }
    nint pvK = gameClass("Photon.Pun.PhotonView");
    nint ccK = klassOf("UnityEngine.PhysicsModule.dll", "UnityEngine", "CharacterController");
    if (pvK == IntPtr.Zero) return false;
    foreach (var pv in objectsOf("Photon.Pun.PhotonView")) {
      nint owner = photonCall(pvK, pv, "get_OwnerActorNr", 0, null);
      if (owner == IntPtr.Zero || Unbox<int>(owner) != actor) continue;
      // Boxes and carts carry the owner's view too; only the character has a controller.
      nint go = call(ClassHandles.Component, pv, "get_gameObject", 0, null, Array.Empty<nint>());
      if (componentOf(go, ccK) == IntPtr.Zero) continue;
      pos = posOf(pv); g_failed = false;
      return true;
    }
    g_failed = false;
    return false;
  }

  // Eine persönliche Aktion eines Mitspielers zeigen.
  static void coopShowPersonal(JsonElement e) {
    var cat = actionCatalog(); string builtin="";
    if (cat != null && cat.TryGetValue(JsonString(e,"a")??"", out var j) && j.ValueKind==JsonValueKind.Object)
      builtin = JsonString(j,"builtin")??"";
    int origin = coopInt(e, "o");
    if ((builtin=="jail" || (builtin=="police" && e.TryGetProperty("jp",out _))) && coopPoint(e,"jp", out var jpos))
      jailCopy(origin, jpos, Math.Max(1d, Math.Min(e.TryGetProperty("js",out var js) && js.ValueKind==JsonValueKind.Number && js.TryGetDouble(out var sd) && double.IsFinite(sd)?sd:60, 600d)));
    else if (builtin=="police")
      remoteArrest(origin, Math.Max(1d, Math.Min(e.TryGetProperty("ps",out var ps) && ps.ValueKind==JsonValueKind.Number && ps.TryGetDouble(out var pd) && double.IsFinite(pd)?pd:45, 600d)));
    else if (builtin=="cancel_jail") { jailCopyRemove(origin); remoteBail(origin); }
    else if (builtin=="teleport") {
      // Effektblink an der Startposition des Absenders, bei Punkt-Ziel auch an einem zweiten
      var from=coopPoint(e,"tf", out var p1); if(from) teleportFx(p1);
      var to=coopPoint(e,"tt", out var p2); if(to) teleportFx(p2);
    }
    g_failed=false;
  }

  // --- gemeinsamer Kassen-Neustart (MP, bankrupt-mp) ----
  static void coopMoneyLog(string when){
    ld_log("bankrupt-mp: money "+when+":"); gameCall(new[]{"MoneyManager","get_Money"});
    g_failed=false;
  }
  // Nachdem die Bankrott-Sperre gefallen ist: die zurückgestellten Folger-Einsätze ausführen.
  static void coopResetFinish(){
    // Copy and clear before replaying, so anything enqueueAction puts back in the queue isn't
    // wiped.
    var q=g_coopResetQueue.ToList(); g_coopResetQueue.Clear();
    // Reset the phase and flags before the replay, so the held actions run with the reset state.
    g_coopResetPhase=0; g_coopRejoinAsked=false; g_bankrupting=false;
    if(q.Count>0) ld_log("bankrupt-mp: "+q.Count+" held action(s) run now");
    foreach(var e in q) enqueueAction(e);
  }
  static void coopResetFailed(string why){
    ld_log("bankrupt-mp: FAILED – "+why);
    showBanner(Localize("Koop-Neustart fehlgeschlagen"),why,8);
  }

  static JsonElement withPick(JsonElement e, string pick) {
    var o=JsonNode.Parse(e.GetRawText()).AsObject(); o["wp"]=pick;
    return toElement(o);
  }

  static JsonElement toElement(JsonObject o){
    // Clone, because the document is disposed on return.
    using var d=JsonDocument.Parse(o.ToJsonString()); return d.RootElement.Clone();
  }
  static string coopNewId() {
    // Actor number plus 32 random bits as 8 hex digits, such as "3-0a1b2c3d".
    return $"{coopMyActor()}-{BitConverter.ToUInt32(RandomNumberGenerator.GetBytes(4),0):x8}";
  }
  static JsonElement coopEntry(JsonElement msg, string eid, int origin, bool personal) {
    string a = msg.TryGetProperty("action",out var ja)&&ja.ValueKind==JsonValueKind.String?ja.GetString():"";
    // Count is clamped to 1..20 and truncated: 35 becomes 20, 2.7 becomes 2.
    int cnt = msg.TryGetProperty("count",out var jc)&&jc.ValueKind==JsonValueKind.Number&&jc.TryGetDouble(out var cd)&&double.IsFinite(cd)?(int)Math.Max(1,Math.Min(20,cd)):1;
    var o=new JsonObject{["id"]=eid,["a"]=a,["c"]=cnt,["o"]=origin};
    if(msg.TryGetProperty("name",out var jn)&&jn.ValueKind==JsonValueKind.String) o["n"]=jn.GetString();
    // Uses the top-level "avatar" if present, otherwise meta.avatar.
    string av=msg.TryGetProperty("avatar",out var jav)&&jav.ValueKind==JsonValueKind.String?jav.GetString()
             :msg.TryGetProperty("meta",out var jm)&&jm.ValueKind==JsonValueKind.Object&&jm.TryGetProperty("avatar",out var java2)&&java2.ValueKind==JsonValueKind.String?java2.GetString():null;
    // Avatars of 600 characters or more are left out of the entry.
    if(av!=null&&av.Length<600) o["av"]=av;
    if(msg.TryGetProperty("value",out var vv)&&vv.ValueKind==JsonValueKind.Number&&vv.TryGetDouble(out var vd)&&double.IsFinite(vd)) o["v"]=vd;
    if(personal) o["p"]=true;
    return toElement(o);
  }
  // Koop-Eintrag → Aktionsmeldung
  static JsonElement coopMsg(JsonElement e) {
    // Clamp again: entries read back from the lobby may come from other clients.
    var o=new JsonObject{["type"]="action", ["action"]=JsonString(e,"a")??"", ["count"]= e.TryGetProperty("c",out var c)&&c.ValueKind==JsonValueKind.Number&&c.TryGetDouble(out var cd)&&double.IsFinite(cd)?(int)Math.Max(1,Math.Min(20,cd)):1};
    var nm=JsonString(e,"n"); if(nm!=null) o["name"]=nm;
    var av=JsonString(e,"av"); if(av!=null) o["avatar"]=av;
    if(e.TryGetProperty("v",out var vv)&&vv.ValueKind==JsonValueKind.Number&&vv.TryGetDouble(out var vd)) o["value"]=vd;
    return toElement(o);
  }
  // Persönliche Aktion: wirkt (nur oder vor allem) beim Ausführenden.
  static bool coopPersonal(Dictionary<string,JsonElement> catalog, string action) {
    if(catalog==null||!catalog.TryGetValue(action??"",out var e)||e.ValueKind!=JsonValueKind.Object) return false;
    var builtin=JsonString(e,"builtin")??"";
    return builtin=="teleport"||builtin=="jail"||builtin=="police"||builtin=="cancel_jail";
  }
  static bool coopFlag(JsonElement e, string key) {
    return e.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.True;
  }
  static int coopInt(JsonElement e, string key) {
    return e.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.Number&&v.TryGetDouble(out var d)&&double.IsFinite(d)?(int)d:0;
  }

  static void coopPublish(JsonElement entry) {
    // Only the newest 8 entries are kept. The whole list is rewritten into the room property
    // "ldfx".
    g_coopOut.Add(entry); while (g_coopOut.Count > 8) g_coopOut.RemoveAt(0);
    // The id goes into g_coopSeen before it is published.
    string id = JsonString(entry, "id"); if (id != null) g_coopSeen.Add(id);
    coopSet(room:true, "ldfx", g_coopOut);
  }
  static void coopRequest(JsonElement entry) {
    g_coopReq.Add(entry); while (g_coopReq.Count > 8) g_coopReq.RemoveAt(0);
    string id=JsonString(entry,"id"); bool personal=entry.TryGetProperty("p",out var jp)&&jp.ValueKind==JsonValueKind.True;
    // Only personal requests are put in g_coopSeen here. Requests go to this player's own "ldq"
    // property, not the room.
    if (id!=null&&personal) g_coopSeen.Add(id);
    coopSet(room:false, "ldq", g_coopReq);
  }

  // Startaufruf aus dem Plugin; einmal pro Koop-Sitzung.
  public static void startCoop() {
    // The guard makes later calls no-ops; coopTick is started only once.
    if (g_coopStarted) return;
    g_coopStarted = true;
    coopTick();
  }
  // The co-op beat, four times a second: the role in the room (master client: host 1, else
  // guest 2), the guests' requests on the host, the host's published actions, board and fires on
  // a guest, and everyone's hoses and knockdowns. What stands in the room when it is first seen
  // counts as seen and is not played again.
  static void coopTick() {
    after(0.25, coopTick);
    if (!g_ready) return;
    nint room = photonCall(photonK(), IntPtr.Zero, "get_CurrentRoom", 0, null);
    if (room == IntPtr.Zero) {
      if (g_coopRoleNow == 0) return;
      ld_log("coop: left the room");
      foreach (var a in g_coopSynced) { hose(a, null); jailCopyRemove(a); }
      g_coopSynced.Clear(); g_coopRoleNow = 0; g_coopRoomSynced = false; g_knockSynced = false;
      return;
    }
    nint master = photonCall(photonK(), IntPtr.Zero, "get_IsMasterClient", 0, null);
    int role = master != IntPtr.Zero && Unbox<byte>(master) != 0 ? 1 : 2;
    if (role != g_coopRoleNow) {
      ld_log($"coop: {(role == 1 ? "host" : "guest")} as player {coopMyActor()}");
      g_coopRoleNow = role; g_coopRoomSynced = false; g_knockSynced = false; g_coopSynced.Clear();
    }
    var here = new HashSet<int>();
    foreach (var p in arrayObjects(photonCall(photonK(), IntPtr.Zero, "get_PlayerListOthers", 0, null))) {
      int actor = photonActor(p);
      if (actor == 0) continue;
      here.Add(actor);
      // A player seen for the first time gets the host's fires and board again.
      if (g_coopSynced.Add(actor)) { ld_log($"coop: player {actor} is here"); if (role == 1) { g_firePubJson = null; coopPublishBoard(); } }
      hose(actor, coopGetString(p, "ldhose"));
      if (role == 1) foreach (var e in entries(coopGetString(p, "ldq"))) play(e, true);
    }
    foreach (var a in g_coopSynced.Where(x => !here.Contains(x)).ToList()) {
      ld_log($"coop: player {a} left"); g_coopSynced.Remove(a); hose(a, null); jailCopyRemove(a);
    }
    if (role == 2) {
      foreach (var e in entries(coopGetString(room, "ldfx"))) play(e, false);
      coopReadBoard(room);
      readFires();
    }
    knocks(coopGetString(room, "ldknock"));
    g_coopRoomSynced = true;

    List<JsonElement> entries(string json) {
      var l = new List<JsonElement>();
      if (string.IsNullOrEmpty(json)) return l;
      try { using var d = JsonDocument.Parse(json); if (d.RootElement.ValueKind == JsonValueKind.Array) foreach (var e in d.RootElement.EnumerateArray()) l.Add(e.Clone()); }
      catch { }
      return l;
    }
    // One entry: a request on the host, a published action on a guest.
    void play(JsonElement e, bool request) {
      string id = JsonString(e, "id");
      if (id == null || !g_coopSeen.Add(id) || !g_coopRoomSynced) return;
      bool personal = coopFlag(e, "p");
      // Someone else's personal action is only shown here; the host passes it on to the room.
      if (personal && !(coopFlag(e, "do") && coopInt(e, "o") == coopMyActor())) {
        coopShowPersonal(e); coopNoticeOnly(e);
        if (request) coopPublish(e);
        return;
      }
      // Shared actions of the host run as effects only on a guest, with the host's camera and
      // wheel pick, and then take on what the host's run left; the host replays a guest's request
      // for real with the guest's camera, and runAction publishes it under the guest's id and origin.
      string cam = g_coopCam, wheel = g_wheelForced; bool fx = g_fxOnly;
      g_coopCam = JsonString(e, "cam");
      g_wheelForced = JsonString(e, "wp") ?? wheel;
      g_fxOnly = !request && !personal;
      if (request) { g_coopReplay = true; g_coopEvent = e; g_coopOrigin = coopInt(e, "o"); }
      try { runAction(coopMsg(e)); if (!request) coopResults(e); }
      finally { g_coopCam = cam; g_wheelForced = wheel; g_fxOnly = fx; g_coopReplay = false; g_coopEvent = null; g_coopOrigin = 0; }
    }
    // Another player's hose ("ldhose" of that player); null takes it away.
    void hose(int actor, string json) {
      HoseState h = null;
      try {
        if (json != null) {
          using var d = JsonDocument.Parse(json); var r = d.RootElement;
          if (coopFlag(r, "a")) {
            h = g_remoteHoses.TryGetValue(actor, out var had) ? had : new HoseState();
            h.attached = true; h.spray = coopFlag(r, "s"); h.dropped = coopFlag(r, "l");
            h.hand = vread(r.GetProperty("h")); h.dir = vread(r.GetProperty("d")); h.feet = vread(r.GetProperty("f"));
            h.pts.Clear(); foreach (var q in r.GetProperty("p").EnumerateArray()) h.pts.Add(vread(q));
            h.seen = now();
          }
        }
      } catch { return; }
      if (h == null) { if (g_remoteHoses.Remove(actor)) dropHoseView(actor); return; }
      if (g_remoteHoses.TryAdd(actor, h)) startFireTick();
    }
    // Knockdowns of the other players ("ldknock"): the same customer, found by its view, falls here too.
    void knocks(string json) {
      foreach (var k in entries(json)) {
        string id = JsonString(k, "id");
        if (id == null || !g_knockSeen.Add(id) || !g_knockSynced) continue;
        int view = coopInt(k, "v");
        if (view == 0 || !k.TryGetProperty("d", out var d)) continue;
        foreach (var c in customersNow()) {
          if (viewIdOf(call(ClassHandles.Component, c, "get_gameObject", 0, null, Array.Empty<nint>())) != view) continue;
          g_coopReplay = true; g_screamForce = coopInt(k, "s");
          try { knockOver(c, vread(d), coopFlag(k, "f")); } finally { g_coopReplay = false; }
          break;
        }
      }
      g_knockSynced = true;
    }
  }

  // On a guest, what the host's run of a published action left that an effects-only run cannot
  // make: the label of the host's custom box ("bv", "bn") and its restock ("rs").
  static void coopResults(JsonElement e) {
    int box = coopInt(e, "bv");
    if (box != 0) labelNetworkBox(box, JsonString(e, "bn") ?? "", g_actionAvatar, 10);
    if (e.TryGetProperty("rs", out var rs) && rs.ValueKind == JsonValueKind.Array) coopRestock(rs);
  }
  // The host's restock, each entry a slot's position in centimetres and its product id: the
  // nearest slot here within 5 cm gets one product of that id. The slots are looked up again
  // after 20 s; one not found is reported once.
  static unsafe void coopRestock(JsonElement rs) {
    nint slotK = gameClass("DisplaySlot");
    if (slotK == IntPtr.Zero) return;
    if (now() - g_slotsAt > 20) {
      for (int i = 0; i < g_slotHandles.Count; i++) { nint h = g_slotHandles[i]; freeHandle(ref h, false); }
      g_slotHandles.Clear();
      foreach (nint s in objectsOf("DisplaySlot")) g_slotHandles.Add(keep(s));
      g_slotsAt = now();
    }
    int placed = 0;
    foreach (var r in rs.EnumerateArray()) {
      if (r.ValueKind != JsonValueKind.Array || r.GetArrayLength() != 4 || r.EnumerateArray().Any(v => v.ValueKind != JsonValueKind.Number)) continue;
      Vec3 at = MakeVec(r[0].GetSingle() / 100f, r[1].GetSingle() / 100f, r[2].GetSingle() / 100f);
      int pid = (int)r[3].GetDouble(), one = 1;
      nint slot = IntPtr.Zero; float best = 0.05f;
      foreach (nint h in g_slotHandles) {
        nint s = live(h);
        float d = s == IntPtr.Zero ? 1f : VecLength(SubtractVec(posOf(s), at));
        if (d < best) { best = d; slot = s; }
      }
      if (slot == IntPtr.Zero) {
        if (!s_slotNetWarned) { s_slotNetWarned = true; ld_log("coop: a slot of the host's restock is not here"); }
        continue;
      }
      g_failed = false;
      call(slotK, slot, "SpawnProduct", 2, "System.Int32,System.Int32", (nint)(&pid), (nint)(&one));
      if (!g_failed) placed++;
      g_failed = false;
    }
    if (placed > 0) ld_log($"coop: the host's restock, {placed} product(s)");
  }

  // Nur die Meldung einer Aktion zeigen.
  static void coopNoticeOnly(JsonElement e) {
    var cat2=actionCatalog(); string note=null;
    if(cat2!=null&&cat2.TryGetValue(JsonString(e,"a")??"",out var j2)&&j2.ValueKind==JsonValueKind.Object){
      var nt2=JsonString(j2,"notice"); if(!string.IsNullOrEmpty(nt2)) note=Localize(nt2);
    }
    string prevAv=g_actionAvatar;
    g_actionAvatar = JsonString(e,"av")??"";
    // The avatar is swapped in only for this banner. The finally block restores it even if
    // showBanner throws.
    try { if(!string.IsNullOrEmpty(note)) showBanner(note, cleanNameText(JsonString(e,"n")), 3f); }
    finally { g_actionAvatar = prevAv; }
  }

  static unsafe bool runCatalogAction(JsonElement def, int count, string name) {
    string valueAs = JsonString(def,"valueAs") ?? "";
    double amount = (g_actionValue > 0 && JsonHasValue(def,"amount")) ? g_actionValue : JsonNumber(def,"amount");
    amount *= count;
    // Text of the action (its arg, call arguments, notice): {amount}, {count} and {name} stand for this event's values.
    string fillIn(string t) => t?.Replace("{amount}", fmt(amount)).Replace("{count}", count.ToString()).Replace("{name}", name ?? "");
    // Bedingung: nur ausführen, wenn eine Spiel-Property eines Wertes passt.
    if (def.TryGetProperty("when",out var wh) && wh.ValueKind==JsonValueKind.Array && wh.GetArrayLength()==3) {
      if (!gameCallEx(new[]{ jtext(wh[0]), jtext(wh[1]) }, out nint v) || v == IntPtr.Zero) return false;   // Ziel noch nicht erreichbar
      nint wt = Il2CppNative.il2cpp_class_get_type(Il2CppNative.il2cpp_object_get_class(v));
      string have = fmtValue(wt, (void*)Il2CppNative.il2cpp_object_unbox(v));
      // A value mismatch counts as done (true), not as a failure. Only an unreachable target
      // returns false.
      if (have != jtext(wh[2])) { ld_log($"skipped: {jtext(wh[0])}.{jtext(wh[1])} is {have}"); return true; }
    }
    if (g_fxOnly) {
      // Folger-Rolle: nur die sichtbaren Effekte ausführen.
      var fxBuiltin = JsonString(def,"builtin");
      // Only builtins in CoopVisual run on this side. The notice is shown either way.
      if (fxBuiltin != null && Array.IndexOf(CoopVisual,fxBuiltin) >= 0) {
        object farg=null;
        if (def.TryGetProperty("arg",out var fa)) farg = fa.ValueKind==JsonValueKind.String? fa.GetString() : fa.ValueKind==JsonValueKind.Number? fa.GetDouble() : fa.Clone();
        runBuiltin(fxBuiltin, count, farg);
      }
      var cn=JsonString(def,"notice");
      if (!string.IsNullOrEmpty(cn)) { var fv=fillIn(Localize(cn)); if(fv.Length>0) showBanner(fv, name, 3f); }
      return true;
    }
    string builtin = JsonString(def,"builtin");
    if (builtin != null) {
      object arg = null;
      if (def.TryGetProperty("arg",out var a)) arg = a.ValueKind==JsonValueKind.String? fillIn(a.GetString()) : a.ValueKind==JsonValueKind.Number? a.GetDouble() : a.Clone();
      // value: a multiplier for percentUp/percentDown/steps actions, replaces arg
      if (g_actionValue>0 && valueAs=="percentUp") arg = 1.0 + g_actionValue/100.0;
      // Examples: value 25 gives 0.75; value 150 would go negative, so it is floored to 0.01.
      if (g_actionValue>0 && valueAs=="percentDown") arg = Math.Max(0.01, 1.0 - g_actionValue/100.0);
      // Keeps the sign of the catalog arg. Arg -1 with value 3 becomes -3.
      if (g_actionValue>0 && valueAs=="steps") arg = (double)((argNum(arg)<0?-1:1) * (int)g_actionValue);
      if (!runBuiltin(builtin, count, arg)) return false;
      string nt = JsonString(def,"notice");
      if (!string.IsNullOrEmpty(nt)) showBanner(fillIn(Localize(nt)), name, 3f);
      return true;
    }
    // times: the number comes from the request, not per action — base × 1..50
    int n = def.TryGetProperty("repeat",out var rp) && rp.ValueKind==JsonValueKind.True ? count : 1;
    // Passes = (repeat ? count : 1) × clamp(value or "times", 1, 50). With repeat, count 2 and
    // value 10, that is 20 passes.
    if (valueAs=="times") n *= Math.Max(1, Math.Min(50,(int)(g_actionValue>0?g_actionValue:JsonNumber(def,"times"))));
    for (int i=0;i<n;i++) {
      if (!def.TryGetProperty("calls",out var calls) || calls.ValueKind!=JsonValueKind.Array) break;
      foreach (var c in calls.EnumerateArray()) {
        // A failing call returns at once. Calls that already ran in this or earlier passes are not
        // undone.
        if (c.ValueKind==JsonValueKind.Array && !gameCall(c.EnumerateArray().Select(p => fillIn(jtext(p))).ToList()))
          return false;
      }
    }
    string note = JsonString(def,"notice");
    if (!string.IsNullOrEmpty(note)) showBanner(fillIn(Localize(note)), name, 3f);
    return true;
  }

  // Kurzname des Absenders.
  static string cleanName(JsonElement msg) {
    string s = msg.TryGetProperty("name",out var n)&&n.ValueKind==JsonValueKind.String ? n.GetString() ?? "" : "";
    return cleanNameText(s);
  }
  // Namen auf druckbaren Umfang begrenzen (Zeichen, nicht Bytes: Emoji bleiben als Ganzes erhalten)
  static string cleanNameText(string s) {
    s ??= "";
    var el = System.Globalization.StringInfo.GetTextElementEnumerator(s);
    var b = new StringBuilder();
    int n=0;
    while (el.MoveNext()) {
      string e = el.GetTextElement();
      // A text element with any control character is dropped and not counted.
      if (!e.Any(char.IsControl)) { b.Append(e); n++; }
      // The stop is checked after appending, so the element that crosses 120 UTF-16 units is still
      // kept. At most 24 elements are kept.
      if (n>=24 || b.Length>=120) break;
    }
    return b.ToString().Trim();
  }

}}
