using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.Http;
using System.IO;
using System.IO.Compression;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Hook;
using BepInEx.Unity.IL2CPP.Utils;


namespace VelleLix {
    public static partial class GameBridge {
        static readonly List<JsonElement> g_pending = new List<JsonElement>();
        static readonly string[] CoopVisual;
        static readonly List<JsonElement> g_coopOut = new List<JsonElement>();
        static readonly List<JsonElement> g_coopReq = new List<JsonElement>();
        static readonly HashSet<string> g_coopSeen = new HashSet<string>();
        static readonly HashSet<int> g_coopSynced = new HashSet<int>();
        static bool g_coopReplay;
        static bool g_coopRoomSynced;
        static bool g_coopStarted;
        static int g_coopRoleNow;
        static int g_coopOrigin;
        static int g_coopCleanupTicks;
        static nint s_stringK;
        static Dictionary<string, List<(string, double, string)>> g_boardShared;
        static string g_boardSharedJson;
        static bool s_avatarLogged;
        static int g_coopResetPhase;
        static readonly List<JsonElement> g_coopResetQueue = new List<JsonElement>();
        static bool g_coopRejoinAsked;
        static JsonElement? g_coopEvent;
        const string StoreScenePath = "Assets/- Project -/Scenes/BuildedScenes/Multiplayer";

        public const string kCustomization = "__Project__.Scripts.Managers.CustomizationManager";

        private static bool s_slotNetWarned;

        // Only non-null while a coop action applies a restock.
        public static List<int[]> g_restockLog;

        private static Dictionary<string, double> g_tempUntil;
        private static Dictionary<string, object> g_tempOriginal;

        private static double? g_payUntil;
        private static bool g_payCard;

        public const string Version = "0.2.0";
        private static string g_logPath;
        private static readonly object g_logLock = new object();

        public static BepInEx.Logging.ManualLogSource BepLog;
        public static string g_url, g_key, g_slug;
        public static bool g_localTest, g_autoContinue, g_dump, g_upperFloor, g_true;
        public static bool g_ready;
        public static double g_actionValue;
        public static string g_actionName, g_actionAvatar;
        public static bool g_fxOnly;
        public static string g_wheelForced, g_wheelLastPick;
        public static string g_dir;

        static readonly ConcurrentDictionary<string, nint> s_imageCache =
            new ConcurrentDictionary<string, nint>();
        static readonly ConcurrentDictionary<string, nint> s_classCache =
            new ConcurrentDictionary<string, nint>();
        static readonly ConcurrentDictionary<(nint, string, int, string), nint> s_methodCache =
            new ConcurrentDictionary<(nint, string, int, string), nint>();

        public static bool g_failed;

        // Il2CppTypeEnum values from the metadata headers
        public const int T_VOID = 1, T_BOOL = 2, T_CHAR = 3, T_I1 = 4, T_U1 = 5, T_I2 = 6, T_U2 = 7,
                         T_I4 = 8, T_U4 = 9, T_I8 = 10, T_U8 = 11, T_R4 = 12, T_R8 = 13,
                         T_STRING = 14, T_VALUETYPE = 17;

        static readonly Dictionary<nint, nint> s_instances = new Dictionary<nint, nint>();
        static nint s_playerInstanceK, s_cachedPtrField;

        public static string g_coopCam = "third";

        public static Dictionary<string, object> g_coopExtra;

        static readonly System.Random g_rand = new System.Random();

        static readonly Dictionary<string, nint> g_rootHits = new Dictionary<string, nint>();
        static readonly Dictionary<string, double> g_rootMisses = new Dictionary<string, double>();
        static readonly object g_qLock = new object();
        static readonly List<(double, Action)> g_queue = new List<(double, Action)>();
        static readonly Stopwatch g_clock = Stopwatch.StartNew();

        static Dictionary<int, Color[]> g_discoMats;
        static bool g_discoWasOn;
        static bool g_discoOn;
        /// <summary>
        /// Five fully opaque colours, set in the static constructor.
        /// </summary>
        static readonly Color[] g_discoPalette;

        static bool g_anomaly;
        static bool g_blackHole;

        static int s_looseLimit;
        static bool s_looseLogged;
        static bool g_bankrupting;

        static double g_bigHeadUntil;
        static int g_teleportFxCount;
        static int g_jailSerial;
        static readonly Dictionary<int, int> g_jailCopySerial = new Dictionary<int, int>();
        static int g_jailCopyCounter;
        static int g_boxSerial;
        static bool g_roofIgnored;

        /// <summary>
        /// 3145728 is 3 × 1024 × 1024.
        /// </summary>
        const int kMaxPicture = 3145728;
        /// <summary>
        /// Shared by all picture downloads; the static constructor makes it.
        /// </summary>
        static readonly HttpClient g_pictureHttp;
        static readonly Uri s_tiktokReferer = new Uri("https://www.tiktok.com/");

        static List<LDNode> g_walk;

        static readonly List<(nint, nint)> g_dialogBtns = new List<(nint, nint)>();

        static bool s_enterWas;
        static nint g_objRaw;
        static string g_objKey;
        static double g_objNext;

        static nint g_ldFont;
        static bool s_fontTried;

        static readonly HashSet<nint> g_fontFallbacks = new HashSet<nint>();

        static readonly List<Knock> g_knocks = new List<Knock>();
        static readonly Dictionary<int, double> g_knockCool = new Dictionary<int, double>();

        static readonly List<nint> g_custHandles = new List<nint>();
        static double g_custAt;

        private static double s_nextDiag;

        static readonly List<string> g_knockOut = new List<string>();
        static readonly HashSet<string> g_knockSeen = new HashSet<string>();
        static bool g_knockSynced;

        const int kSmoke = 0, kDrop = 1, kFlame = 2, kSpark = 3;
        /// <summary>
        /// Indexed by the kSmoke..kSpark constants above, so the order of entries must match those
        /// values.
        /// </summary>
        static readonly int[] kPartCap;

        static readonly List<Part> g_parts = new List<Part>();
        /// <summary>
        /// One counter per particle kind. Its length must stay equal to the number of kinds and to
        /// kPartCap.
        /// </summary>
        static readonly int[] g_partCount = new int[4];
        static readonly List<(nint pool, nint raw)>[] g_partPool;
        static nint g_partRoot;
        static nint g_dropTex, g_glowTex;
        public const int LocalPort = 47811;
        static UpdateFn g_hook, g_orig;
        static INativeDetour g_detour;
        static double g_lastTick;
        static bool g_gaveUp;
        static int g_acTicks;
        static int g_acPhase;
        static readonly string[] DevCommands;
        static Road g_road;
        static nint g_roadOwner;
        static Arrest g_arrest;
        static PoliceCar g_car;
        static Plan g_plan;
        static double g_cellUntil;
        static double g_phaseAt;
        static double g_walkUntil;
        static int g_arrestSerial;
        static nint g_fpcOff, g_ccOff;
        static nint g_fadeImg;
        static nint g_hintRoot;
        static nint g_hintRaw;
        static string g_hintText;

        static readonly Dictionary<int, (PoliceCar car, double waitUntil, int serial)> g_remoteArrests =
            new Dictionary<int, (PoliceCar, double, int)>();

        const float kCarMax = 11f, kCarAccel = 3.2f, kCarBrake = 4.5f;
        const float kAxleToMid = 1.4f;
        static nint g_matConcrete;
        static nint g_matRoof;
        static nint g_matBars;
        static nint g_matBlue;
        static nint g_matWhite;
        static nint g_matDark;
        static nint g_matFloor;
        static nint g_matWood;
        static nint g_sedanH;
        static readonly HashSet<string> s_loggedMats = new HashSet<string>();
        const float kSeatHipY = 0.52f, kFrontRow = 0.95f;
        const float kLookYaw = 110f,
                    kLookUp = 35f, kLookDown = 40f;
        static float g_lookOff;
        static float g_lookSet;
        static float g_topClamp;
        static float g_bottomClamp;
        static bool g_seated;

        static readonly Dictionary<string, nint> g_policeClips = new Dictionary<string, nint>();
        static double g_cellSecs;

        static readonly List<PoliceCar> g_leaving = new List<PoliceCar>();
        static bool g_policeTick;

        static readonly Dictionary<int, (Plan plan, double cellSecs, int stage)> g_remotePlans =
            new Dictionary<int, (Plan plan, double cellSecs, int stage)>();
        static readonly HashSet<string> s_driverLogged = new HashSet<string>();

        static nint g_deskSeat;
        static double g_deskTry;
        static int g_deskMiss;

        static readonly Dictionary<string, nint> g_pbr = new Dictionary<string, nint>();
        static nint g_twillTex;

        const string kStation = "evronia-station";
        static readonly Vec3 kStationHint;
        static bool g_stFound;
        static double g_stTried;
        static Vec3 StationOrigin;
        static Vec3 StationForward;
        static float g_stL;
        static float g_stR;
        static float g_stD;
        const float kPartZ = 2.3f;
        const float kDoor0 = 1.15f;
        const float kDoor1 = 2.05f;
        const float kDeskX = 2.2f;
        const float kStair0 = 0.25f;
        const float kSlope = 0.75f;
        const float kDown = 3.3f;
        const float kStair1 = -4.15f;
        const float kLand = -5.2f;
        const float RoomMinX = -16.3f;
        const float kRoomZ0 = -3f;
        const float kRoomZ1 = 6f;
        const float kRoomH = 2.85f;
        const float kCellA = -6.9f;
        const float kCellW = 2.35f;
        const float kCellSouth = -0.4f;
        const float kCellNorth = 3.4f;
        static readonly Dictionary<uint, nint> g_stMats = new Dictionary<uint, nint>();
        static readonly Dictionary<string, nint> g_stTiled = new Dictionary<string, nint>();
        static Surf g_sPaint;
        static Surf g_sBlock;
        static Surf g_sFloorC;
        static Surf g_sTerrazzo;
        static Surf g_sGranite;
        static Surf g_sSteel;
        static Surf g_sBars;
        static Surf g_sVinyl;
        static Surf g_sWool;
        static Surf g_sWood;
        static Surf g_sCeiling;
        static Surf g_sNavy;
        static Surf g_sLocker;
        static Surf g_sSteelDesk;
        static Surf g_sRubber;
        static nint g_stGlassH;
        static nint g_stPosterTex;
        static nint g_stCorkTex;
        const float SignTrimTint = 0.16f;
        const float kFloorH = 3.05f;
        static readonly List<(Vec3, Vec3, Vec3, Vec3)> g_stOtherEntrances = new List<(Vec3, Vec3, Vec3, Vec3)>();
        const int RagPointCount = 15;
        static readonly int[] kBoneFrom;
        static readonly int[] kBoneTo;
        static readonly int[,] kEdges;
        static readonly string[][] s_boneNames;
        static readonly Dictionary<int, bool> s_humanKnown = new Dictionary<int, bool>();
        static readonly HashSet<nint> s_clipSeen = new HashSet<nint>();
        static readonly nint[] g_scream;
        static double g_screamNext;
        static readonly System.Random s_screamRnd = new System.Random();
        static Dictionary<string, string> s_genders;
        static bool s_gendersTried;
        static List<nint> s_screamF;
        static List<nint> s_screamM;
        static int s_lastF;
        static int s_lastM;
        static int g_screamForce;
        static int g_screamPicked;
        static nint s_physicsK;
        static nint s_raycastM;
        static nint s_linecastM;
        static nint s_overlapBoxM;
        const float SCAN_CELL = 0.5f;
        const int SCAN_NU = 80;
        const int SCAN_NV = 160;
        const byte C_OUT = 0;
        const byte C_INSIDE = 1;
        const byte C_OPEN = 2;
        const byte C_REACHED = 3;
        const byte C_USED = 4;
        const byte C_CLEAR = 5;
        const float kFace = 1f;
        static List<(nint, Vec3, Quat)> g_pendingDisplays;
        static bool g_restocking;
        /// <summary>
        /// Each thread sees its own copy, which starts false on every thread. A value set on one
        /// thread is never seen by another.
        /// </summary>
        [ThreadStatic]
        static bool t_noMips;
        static readonly Dictionary<(int, int), List<nint>> g_texPool = new Dictionary<(int, int), List<nint>>();
        static int g_siteSerial;
        static int g_storageSerial;
        static int g_logSending;
        static Guid IID_IDWriteFactory;
        static Guid IID_ID2D1Factory;
        static Guid CLSID_WICImagingFactory;
        static Guid IID_IWICImagingFactory;
        static Guid GUID_WICPixelFormat32bppPBGRA;
        static Guid GUID_WICPixelFormat32bppBGRA;
        static nint g_uiSprite;
        static readonly List<nint> g_themeRoots = new List<nint>();
        static readonly Dictionary<int, bool> g_themeOn = new Dictionary<int, bool>();
        static double g_themeNext;
        static double g_themeScan;
        static readonly Regex s_counter;
        static readonly HashSet<int> g_themedOnce = new HashSet<int>();
        static double g_preThemeAt;
        static readonly List<ViewerTag> g_viewerTags = new List<ViewerTag>();
        const int kTagFrames = 10;
        static bool g_viewerTagTick;
        static int g_viewerTagSerial;
        static readonly BlockingCollection<Action> s_drawJobs = new BlockingCollection<Action>();
        static Thread s_drawThread;
        static readonly object s_drawLock = new object();
        const double kSpawnGap = 1.3;
        static double g_nextSpawn;
        static readonly Dictionary<int, bool> g_wheelVis = new Dictionary<int, bool>();
        static readonly List<nint> g_wheels = new List<nint>();
        static nint g_circleSprite;
        static double g_wheelScan;
        static readonly Dictionary<string, nint> g_wheelIcons = new Dictionary<string, nint>();
        static readonly (string, string)[] s_iconMap;
        static bool g_wheelPre;
        static double g_wheelAnimT0;
        static int g_wheelAnimDir;
        static nint g_wheelT;
        static Vec3 g_wheelScale0;
        static bool g_wheelOpen;
        static readonly List<(nint, float)> g_wheelKeep = new List<(nint, float)>();
        static readonly List<nint> g_wheelScaleKeep = new List<nint>();
        static bool g_navRebuild;
        static JsonObject g_board;
        static Dictionary<string, byte[]> g_boardPics;
        static nint g_boardTex;
        static nint g_boardMat;
        static bool g_boardDirty;
        static string g_lang;
        static nint s_localizationK;
        static nint s_localeK;
        static bool s_localizationTried;
        static Dictionary<string, JsonElement> s_actionTexts;
        static double s_actionTextsAt;
        static readonly List<Toast> g_toasts = new List<Toast>();
        static bool g_toastTicking;
        const int kToastFrames = 10;
        const float kToastH = 104f;
        const float kToastTextW = 620f;
        const float kToastGap = 10f;
        const float kToastPx = 1.5f;
        static nint s_rawImageK;
        static nint s_graphicK;
        static readonly float[] kEvroniaMark;
        static readonly float[] kEvroniaWord;
        static JsonObject g_floor;
        static readonly List<nint> g_floorHidden = new List<nint>();
        static int g_stairBlocked;
        static nint s_paintRefH;
        static readonly List<nint> g_roofColliders = new List<nint>();
        static FRect g_towerRect;
        static FRect g_roomRect;
        static StoreFrame g_roofFrame;
        static float g_roofLevel;
        static nint g_playerT;
        static bool g_roofTick;
        static nint s_roofOverlapM;
        static readonly int[,] kStairSides;
        static bool g_wheelOn;
        static readonly double[,] kWheelPal;
        static nint s_inStoreK;
        static nint s_inStoreP;
        static nint s_inStoreA;
        static nint s_inStoreB;
        static int g_worldInside;

        const float kFlowLps = 9f;
        /// <summary>
        /// Evaluates to 0.15.
        /// </summary>
        const float kPricePerLitre = (float)(1.5 / 10.0);
        const float kPutOutRate = 0.29f;
        const float kGrowRate = 0.03f;
        const float kWetLitresPerItem = 45f;
        const float kHoseMax = 90f;

        const double kFireMaxLife = 300.0;
        const int kMaxFires = 3;

        static readonly List<FireSpot> g_fires = new List<FireSpot>();
        static readonly HoseState g_hose = new HoseState();
        static readonly Dictionary<int, HoseState> g_remoteHoses = new Dictionary<int, HoseState>();
        static readonly Dictionary<int, HoseView> g_hoseViews = new Dictionary<int, HoseView>();
        static readonly Dictionary<long, float> g_wet = new Dictionary<long, float>();

        static nint g_hydrant;
        static Vec3 g_hydrantPos;
        static Vec3 g_hydrantOutlet;
        static Vec3 g_hydrantFwd;
        static bool g_hydrantTried;
        static double g_hydrantNextTry;

        static double g_fireLast, g_fireNextPub, g_fireNextRead, g_hoseNextPub;
        static double g_chargeAcc, g_nextCharge, g_hudNext;
        static string g_firePubJson, g_hosePubJson, g_hudText;
        static double g_litres, g_cost;
        static bool g_fireTickOn, s_fWas, s_rWas, s_mWas, s_armed;
        static bool s_holdArmed;
        static int s_holdTarget;
        static double s_holdT;

        static nint g_flameTex, g_puffTex, g_hudRoot, g_hudRaw, g_hoseMat;
        static int g_fireSerial;
        static bool g_stoppedGame, g_stoppedWas;
        static nint s_camField;

        static List<(long key, Vec3 pos)> g_displays;
        static double g_displaysAt;

        static readonly List<nint> g_slotHandles = new List<nint>();
        static double g_slotsAt;
        static Dictionary<string, double> g_wheelWeights;
        static nint g_playerCol, g_colliderK;
        static Vec3 g_playerAt, g_prevFeet;

        static float s_shownMoney;
        static double s_moneyAt;
        static double s_tickSum;
        static double s_tickWorst;
        static double s_tickSince;
        static int s_tickN;

        const int FX_FLAME = 0;
        const int FX_GLOW = 1;
        const int FX_EMBER = 2;
        const int FX_SMOKE = 3;
        const int FX_STEAM = 4;
        const int FX_DROP = 5;
        const int FX_MIST = 6;
        const int kFxAddMax = 480;
        const int kFxSmokeMax = 360;
        static readonly FxParticle[] g_fxA = new FxParticle[kFxAddMax];
        static readonly FxParticle[] g_fxS = new FxParticle[kFxSmokeMax];
        static int g_fxAN;
        static int g_fxSN;
        static nint g_fxAGo;
        static nint g_fxAMesh;
        static nint g_fxSGo;
        static nint g_fxSMesh;
        static nint g_fxAMat;
        static nint g_fxSMat;
        static nint g_flameSheet;
        static nint g_smokeSheet;
        static nint g_fxBGo;
        static nint g_fxBMesh;
        static nint g_fxBMat;
        static readonly FxParticle[] s_body;
        static readonly System.Random s_fx = new System.Random();

        static nint g_missionRoot;
        static double g_missionNext;
        static double g_missionFind;
        static nint g_missionRaw;
        static nint g_missionGo;
        static string g_missionKey;
        static nint g_wheelCenter;
        static string g_wheelCenterText;
        static nint g_dirtFill;
        static double g_dirtFind;
        static double g_cleanAt;
        static int g_cleanWas;
        static int g_cleanTrend;

        const float kHoseR = 0.036f;
        const int kHoseSides = 12;
        const int kHoseMaxPts = 900;
        const int kJetPts = 34;
        const int kJetSides = 10;
        const int kRingPool = 6;
        const float kSillLift = 0.06f;
        static Vec3 g_hydrantSize;
        static Vec3 g_hydrantOutDir;
        static Vec3 g_camPos;
        static nint g_hoseTex;
        static nint g_hoseNrm;
        static nint g_metalTex;
        static nint g_jetTex;
        static nint g_ringTex;
        static nint g_aluMat;
        static nint g_couplingMat;
        static nint g_rubberMat;
        static nint g_leverMat;
        static readonly Dictionary<long, float> g_groundCells = new Dictionary<long, float>();
        static readonly Dictionary<long, float> g_doorCells = new Dictionary<long, float>();
        static nint s_meshK;
        static nint s_mfK;
        static nint s_mrK;
        static nint s_v3K;
        static nint s_v2K;
        static nint s_intK;
        static nint s_colK;
        static readonly System.Random s_wr = new System.Random();
        static nint g_hydrantOutline;
        static nint g_sndFire;
        static nint g_sndWater;
        static nint g_sndHiss;
        static nint g_waterSrc;
        static nint g_waterGo;
        static float g_waterVol;
        static readonly string[] s_sndNames;

        static nint g_hudCardsRoot;
        static nint g_hudCardsRaw;
        static string g_hudCardsKey;
        static double g_hudCardsNext;
        static double g_hudHideNext;
        static double g_staffNext;
        static int g_staffCount;
        static int s_hudSaid;
        static readonly HashSet<string> s_hudMissing = new HashSet<string>();
        public static bool g_quietCalls;
        static float g_staffCost;
        static nint g_pcCam;
        static double g_pcLook;
        static bool g_pcWas;
        static int g_lastHour;
        static nint g_pcCashRoot;
        static nint g_pcCashRaw;
        static string g_pcCashKey;
        static nint g_pcHintBox;
        static nint g_pcHintLayout;
        static Vec3 g_pcHintHome;
        static bool g_pcHintMoved;
        const string kFont = "Arial";

        [DllImport("user32.dll")]
        static extern short GetAsyncKeyState(int vk);

        [DllImport("user32.dll")]
        static extern nint GetForegroundWindow();

        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);

        [DllImport("dwrite.dll")]
        static extern int DWriteCreateFactory(int type, ref Guid iid, out nint factory);

        [DllImport("d2d1.dll")]
        static extern int D2D1CreateFactory(int type, ref Guid iid, nint options, out nint factory);

        [DllImport("ole32.dll")]
        static extern int CoInitializeEx(nint reserved, int coinit);

        [DllImport("ole32.dll")]
        static extern int CoCreateInstance(ref Guid clsid, nint outer, int ctx, ref Guid iid, out nint obj);

        /// <summary>
        /// Runs one catalog builtin by name. It returns true when the action had an effect; for
        /// count-returning helpers, that means a result above zero. Unknown names are logged and
        /// return false.
        /// </summary>
        static bool runBuiltin(string name, int count, object arg) {
            switch (name) {
                case "level":
                    // The argument is scaled by count before the call. For example, arg 5 with
                    // count 3 requests changeLevel(15).
                    return changeLevel(argInt(arg) * count) > 0;
                case "hire":
                    return staff(argStr(arg), true, count) > 0;
                case "fire":
                    return staff(argStr(arg), false, count) > 0;
                case "prices_all":
                    return changePrices(argFloat(arg), true) > 0;
                case "prices_random": {
                    int changed = 0;
                    // Each pass uses the same factor, and the per-pass results are summed. For
                    // example, count 3 calls changePrices three times.
                    for (int i = 0; i < count; i++) changed += changePrices(argFloat(arg), false);
                    return changed > 0;
                }
                case "license":
                    return unlockLicenses(argStr(arg) == "all") > 0;
                case "clean": {
                    string what = argStr(arg);
                    // The first two flags are each false for one value of the argument. "dirt"
                    // gives (false, true), "garbage" gives (true, false), and anything else gives
                    // (true, true). Only "all" passes 0 as the third argument; every other value
                    // passes count.
                    return cleanUp(what != "dirt", what != "garbage", what == "all" ? 0 : count) > 0;
                }
                case "destroy_product":
                    return destroyProducts(count) > 0;
                case "restock": {
                    // A fresh log is created only while coop extras are being collected. It must
                    // exist before restockShelves runs so the restock can append to it.
                    if (g_coopExtra != null) g_restockLog = new List<int[]>();
                    int restocked = restockShelves(60);
                    // The log is only attached under "rs" when the restock recorded something, so
                    // an empty restock adds no key to the coop payload.
                    if (g_coopExtra != null && g_restockLog.Count > 0) g_coopExtra["rs"] = g_restockLog;
                    // Cleared whether or not a coop action is running, so a later restock outside
                    // a coop action finds it null and records nothing.
                    g_restockLog = null;
                    return restocked > 0;
                }
                case "store_name":
                    return setStoreName(argStr(arg));
                case "floor_box":
                    return floorBoxes(count) > 0;
                case "paint_box":
                    return paintBoxes(count) > 0;
                case "furniture_box":
                    return furnitureBoxes(count) > 0;
                case "clear_boxes":
                    return clearEmptyBoxes() > 0;
                case "temp":
                    // Only a JSON object argument is accepted. Any other argument, including a
                    // string or number, makes the action fail without calling tempStatic.
                    if (arg is JsonElement temp && temp.ValueKind == JsonValueKind.Object) return tempStatic(temp);
                    return false;
                case "cars":
                    return carsAtDoor(count) > 0;
                case "card_only":
                    return paymentMode(true, secs(60d));
                case "store_upgrade":
                    return expandStore(times(count)) > 0;
                case "storage_upgrade":
                    return expandStorage(times(count)) > 0;
                case "max_store":
                    // All four calls always run, because the results are added rather than joined
                    // with ||. The action counts as applied if any one of them reports a positive
                    // result.
                    return expandStore(100) + expandStorage(100) + changeLevel(1000) + unlockLicenses(true) > 0;
                case "furnish":
                    // g_actionValue is truncated toward zero and capped at 20. Zero or negative
                    // falls back to 20. For example, 7.9 gives 7 and 35 gives 20.
                    return furnishStore(Math.Min(20, g_actionValue > 0d ? (int)g_actionValue : 20)) > 0;
                case "site":
                    return constructionSite(secs(60d));
                case "storage_closed":
                    return storageClosed(secs(60d));
                case "disco":
                    return disco(secs(30d));
                case "fire_fx":
                    return fireAction();
                case "tornado":
                    return tornado(secs(12d));
                case "anomaly":
                    return anomaly(secs(6d));
                case "blackhole":
                    return blackHole(secs(9d));
                case "bankrupt":
                    return bankruptReset();
                case "big_head":
                    return bigHeads(secs(30d));
                case "teleport":
                    return teleport();
                case "jail":
                    return SpawnJail(secs(60d));
                case "police":
                    return police(secs(45d));
                // Both release steps run unconditionally, and the action always reports success
                // even if nothing was jailed.
                case "cancel_jail":
                    releaseJail();
                    policeBail();
                    return true;
                case "custom_box":
                    return customBox(argStr(arg), g_actionAvatar);
                case "viewer_customer":
                    // Capped at 60 customers however large count gets.
                    return viewerCustomers(Math.Min(60, times(count)), g_actionName, g_actionAvatar) > 0;
                case "viewer_rush":
                    // The per-unit size comes from g_actionValue, truncated, falling back to 6
                    // when it is zero or negative. It is multiplied by count and capped at 60. For
                    // example, value 0 and count 4 give 24; value 25 and count 3 give 75, capped
                    // to 60.
                    return viewerRush(Math.Min(60, (g_actionValue > 0d ? (int)g_actionValue : 6) * count)) > 0;
                case "cash_only":
                    return paymentMode(false, secs(60d));
                case "wheel":
                    return wheelOfFortune(arg, g_actionName, g_actionAvatar);
                case "board_reset":
                    return boardReset();
                // When g_upperFloor is off, the && short-circuits, so upperFloor is never called
                // and the action reports failure.
                case "upper_floor":
                    return g_upperFloor && upperFloor(true);
                case "upper_floor_remove":
                    return g_upperFloor && upperFloor(false);
                default:
                    ld_log("unknown builtin " + name);
                    return false;
            }
        }

        /// <summary>
        /// Ids the game knows for one kind of goods: IDManager.&lt;kind&gt;(id) answers for them. Gaps are
        /// skipped, as in unlockLicenses.
        /// </summary>
        static List<int> knownIds(string kind, int most) {
            var ids = new List<int>();
            for (int id = 1; id <= most; id++)
                if (LookupFirst("IDManager", kind, id.ToString()) != IntPtr.Zero) ids.Add(id);
            g_failed = false;
            return ids;
        }

        /// <summary>
        /// Multiplies selling prices by factor through the game's PriceManager, rounded to cents and
        /// never below 0.01. Only products that have a price take part. With all false each call
        /// draws its own random third of them, at least one. Returns how many prices changed.
        /// </summary>
        static unsafe int changePrices(float factor, bool all) {
            nint mgrK = gameClass("PriceManager"), pricingK = gameClass("Pricing");
            nint mgr = instanceOf(mgrK);
            if (!(factor > 0f) || mgr == IntPtr.Zero || pricingK == IntPtr.Zero) return 0;
            var priced = new List<(int id, float price)>();
            foreach (int id in knownIds("ProductSO", 400)) {
                float price = getFloat(new[] { "PriceManager", "SellingPrice", id.ToString() }, 0f);
                if (price > 0f) priced.Add((id, price));
            }
            g_failed = false;
            var pick = all ? priced : shuffled(priced).Take(Math.Max(1, priced.Count / 3)).ToList();
            int changed = 0;
            foreach (var item in pick) {
                int id = item.id;
                float to = Math.Max(0.01f, MathF.Round(item.price * factor, 2));
                // The game takes a new price as a Pricing(productID, price).
                nint pricing = Il2CppNative.il2cpp_object_new(pricingK);
                call(pricingK, pricing, ".ctor", 2, "System.Int32,System.Single", (nint)(&id), (nint)(&to));
                if (!g_failed) call(mgrK, mgr, "PriceSet", 1, null, pricing);
                if (!g_failed) changed++;
                g_failed = false;
            }
            ld_log($"prices x{fmt(factor)}: {changed} of {priced.Count} changed");
            return changed;
        }

        /// <summary>
        /// Cleans the store through each mess object's own Clean method: garbage, dirt or both. most
        /// caps the pieces of each kind; 0 cleans them all. Returns the pieces cleaned.
        /// </summary>
        static int cleanUp(bool garbage, bool dirt, int most) {
            int cleaned = 0;
            foreach (string kind in new[] { garbage ? "Garbage" : null, dirt ? "Dirt" : null }) {
                if (kind == null) continue;
                nint k = gameClass(kind);
                int n = 0;
                foreach (nint o in objectsOf(kind)) {
                    if (most > 0 && n >= most) break;
                    g_failed = false;
                    call(k, o, "Clean", 0, null);
                    if (!g_failed) n++;
                }
                cleaned += n;
            }
            g_failed = false;
            ld_log($"clean: {cleaned} piece(s)");
            return cleaned;
        }

        /// <summary>
        /// Breaks up to count products, one on each of as many displays, taken in random order.
        /// </summary>
        static int destroyProducts(int count) {
            int broken = 0;
            foreach (var d in shuffled(displays())) {
                if (broken >= count) break;
                if (breakProductNear(d.p, 1.2f)) broken++;
            }
            g_failed = false;
            ld_log($"products destroyed: {broken}");
            return broken;
        }

        /// <summary>
        /// Puts one product into each display slot that has a product and room left, up to most in
        /// all, through the slot's own SpawnProduct. While g_restockLog is not null each filled slot
        /// is recorded as its position in centimetres and the product id, so a co-op peer can find
        /// the same slot. Returns the products placed.
        /// </summary>
        static unsafe int restockShelves(int most) {
            nint slotK = gameClass("DisplaySlot");
            if (slotK == IntPtr.Zero) return 0;
            int placed = 0;
            foreach (nint slot in shuffled(objectsOf("DisplaySlot"))) {
                if (placed >= most) break;
                g_failed = false;
                nint idO = call(slotK, slot, "get_ProductID", 0, null);
                nint fullO = call(slotK, slot, "get_Full", 0, null);
                if (idO == IntPtr.Zero || fullO == IntPtr.Zero || Unbox<bool>(fullO)) continue;
                int pid = Unbox<int>(idO), one = 1;
                // An empty slot without a label has no product to take.
                if (pid <= 0) continue;
                call(slotK, slot, "SpawnProduct", 2, "System.Int32,System.Int32", (nint)(&pid), (nint)(&one));
                if (g_failed) continue;
                placed++;
                if (g_restockLog != null) {
                    Vec3 p = posOf(slot);
                    g_restockLog.Add(new[] { (int)MathF.Round(p.x * 100f), (int)MathF.Round(p.y * 100f), (int)MathF.Round(p.z * 100f), pid });
                }
            }
            g_failed = false;
            if (placed > 0) ld_log($"restock: {placed} product(s)");
            return placed;
        }

        /// <summary>
        /// One of the game's own boxes with the goods of that id, made by its BoxGenerator at a point.
        /// Zero when the game has no such goods or the spawn fails.
        /// </summary>
        static unsafe nint spawnBox(string kind, int id, Vec3 at) {
            nint item = LookupFirst("IDManager", kind, id.ToString());
            nint genK = gameClass("BoxGenerator");
            nint gen = instanceOf(genK);
            if (item == IntPtr.Zero || gen == IntPtr.Zero) { g_failed = false; return IntPtr.Zero; }
            var q = new Quat(0f, 0f, 0f, 1f);
            nint box = call(genK, gen, "SpawnBox", 4, null, item, (nint)(&at), (nint)(&q), IntPtr.Zero);
            g_failed = false;
            return box;
        }

        /// <summary>
        /// count boxes of random goods of one kind, dropped in a row in front of the player; a seventh
        /// box starts the row again. Returns the boxes made.
        /// </summary>
        static int giftBoxes(string kind, int count) {
            var ids = knownIds(kind, 400);
            int made = 0;
            for (int i = 0; i < count && ids.Count > 0; i++)
                if (spawnBox(kind, ids[rnd(ids.Count)], vecOf(frontOfCamera(1.4f + 0.5f * (i % 6)))) != IntPtr.Zero) made++;
            ld_log($"{kind} boxes: {made}");
            return made;
        }

        static int floorBoxes(int count) { return giftBoxes("FloorSO", count); }

        static int paintBoxes(int count) { return giftBoxes("PaintSO", count); }

        static int furnitureBoxes(int count) { return giftBoxes("FurnitureSO", count); }

        /// <summary>
        /// Every box in the world with no products left goes, through PhotonNetwork.Destroy so co-op
        /// peers lose it too. Returns how many were sent away.
        /// </summary>
        static int clearEmptyBoxes() {
            nint boxK = gameClass("Box");
            int gone = 0;
            foreach (nint box in objectsOf("Box")) {
                g_failed = false;
                nint has = call(boxK, box, "get_HasProducts", 0, null);
                if (has == IntPtr.Zero || Unbox<bool>(has)) continue;
                nint go = call(ClassHandles.Component, box, "get_gameObject", 0, null);
                if (go == IntPtr.Zero) continue;
                photonCall(photonK(), IntPtr.Zero, "Destroy", 1, "UnityEngine.GameObject", new[] { go });
                gone++;
            }
            g_failed = false;
            ld_log($"empty boxes cleared: {gone}");
            return gone;
        }

        /// <summary>
        /// Sets a static game field for a while: {"class", "field", "value", "seconds"}. A float field
        /// takes the value as a number (true 1, false 0), or written "x2" as a multiple of its own
        /// value; a reference field is cleared by a null value. The original stays in g_tempOriginal
        /// until restoreTemp puts it back. A second call on the same field keeps that original and only
        /// moves the end, which TempEntry checks when its timer fires.
        /// </summary>
        static unsafe bool tempStatic(JsonElement def) {
            string cls = JsonString(def, "class"), name = JsonString(def, "field");
            if (cls == null || name == null) return false;
            string key = cls + "|" + name;
            nint field = staticField(cls, name);
            void* p = staticSlot(field);
            if (p == null) { ld_log("temp: " + key + " not found"); return false; }
            g_tempUntil ??= new Dictionary<string, double>();
            g_tempOriginal ??= new Dictionary<string, object>();
            bool fresh = !g_tempOriginal.ContainsKey(key);
            def.TryGetProperty("value", out JsonElement value);
            // Il2CppTypeEnum: 14 string, 18 class, 28 object and 29 array are references.
            int type = Il2CppNative.il2cpp_type_get_type(Il2CppNative.il2cpp_field_get_type(field));
            if (type == T_R4) {
                if (fresh) g_tempOriginal[key] = *(float*)p;
                float orig = (float)g_tempOriginal[key];
                string s = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
                *(float*)p = s != null && s.StartsWith("x") ? orig * argFloat(s.Substring(1)) : tempFloat(value);
            } else if ((type == T_STRING || type == 18 || type == 28 || type == 29) && value.ValueKind == JsonValueKind.Null) {
                if (fresh) g_tempOriginal[key] = Il2CppNative.il2cpp_gchandle_new(*(nint*)p, false);
                *(nint*)p = IntPtr.Zero;
            } else {
                ld_log("temp: " + key + " cannot take that value");
                return false;
            }
            double seconds = secs(JsonNumber(def, "seconds") > 0d ? JsonNumber(def, "seconds") : 60d);
            g_tempUntil[key] = now() + seconds;
            after(seconds, new TempEntry { key = key }.RestoreIfExpired);
            ld_log($"temp: {key} for {fixed0(seconds)} s");
            return true;
        }

        /// <summary>
        /// Up to n of the game's displays stood on open store floor that scanStore reached, each facing
        /// the entrance with a clear run in front of it (siteFree) and an aisle kept around it. Room
        /// is kept around the player and the checkouts. The products go in once the displays have
        /// settled. Returns how many stand.
        /// </summary>
        static int furnishStore(int n) {
            var sc = scanStore();
            var sizes = displaySizes();
            if (sc == null || sizes.Count == 0 || n <= 0) return 0;
            var s = sc.frame;
            keepClear(sc, playerPos(), 1.6f);
            foreach (nint c in objectsOf("Checkout")) keepClear(sc, posOf(c), 2.5f);
            g_failed = false;
            var spots = new List<(float u, float v)>();
            for (int i = 0; i < SCAN_NU; i++)
                for (int j = 0; j < SCAN_NV; j++)
                    if (sc.cell[i, j] == C_REACHED) spots.Add((scanU(i), scanV(j)));
            var kinds = sizes.Keys.ToList();
            var facing = new Vec3(-s.f.x, 0f, -s.f.z);
            int placed = 0;
            foreach (var (u, v) in shuffled(spots)) {
                if (placed >= n) break;
                // A size is width along the face and depth, then the offsets spawnDisplay takes back out.
                int pick = kinds[rnd(kinds.Count)];
                float w = sizes[pick][0], d = sizes[pick][1];
                if (!rectIs(sc, u - d / 2f, u + d / 2f, v - w / 2f, v + w / 2f, C_REACHED) || !siteFree(sc, u, v, w, d)) continue;
                if (spawnDisplay(pick, framePoint(in s, u, v, 0f), facing, sizes[pick][2], sizes[pick][3]) == IntPtr.Zero) break;
                // The display and the aisle in front of it are taken.
                rectSet(sc, u - d / 2f - 1.2f, u + d / 2f + 0.3f, v - w / 2f - 0.3f, v + w / 2f + 0.3f, C_USED);
                placed++;
            }
            ld_log($"furnish: {placed} display(s)");
            if (placed > 0) {
                settlePendingDisplays(Callbacks.Instance.RestockRounds);
                navRebuildSoon();
            }
            return placed;
        }

        /// <summary>
        /// A fenced construction site on open store floor for a while: striped barriers round it, a
        /// warning sign on the side facing the entrance, two flashing beacons and a stack of planks,
        /// solid so nobody walks through. A newer site replaces an older one, whose timer then does
        /// nothing (g_siteSerial).
        /// </summary>
        static bool constructionSite(double seconds) {
            var sc = scanStore();
            if (sc == null) return false;
            var s = sc.frame;
            const float w = 3.2f, d = 2.4f;
            keepClear(sc, playerPos(), 1.5f);
            var free = new List<(float u, float v)>();
            for (float u = 2f; u <= 16f; u += 0.5f)
                for (float v = -8f; v <= 8f; v += 0.5f)
                    if (rectIs(sc, u - d / 2f, u + d / 2f, v - w / 2f, v + w / 2f, C_REACHED) && siteFree(sc, u, v, w, d)) free.Add((u, v));
            if (free.Count == 0) { ld_log("site: no free floor"); return false; }
            var spot = free[rnd(free.Count)];
            Vec3 at = framePoint(in s, spot.u, spot.v, 0f);
            nint root = effectRoot("evronia-site", at);
            if (root == IntPtr.Zero) return false;
            // Local x runs along the store's right, z into the store.
            place(root, at, s.q, MakeVec(1f, 1f, 1f));
            nint rt = goTransform(root);
            nint post = litMaterial(new Color(0.92f, 0.92f, 0.9f, 1f), IntPtr.Zero, 1f);
            nint foot = litMaterial(new Color(0.12f, 0.12f, 0.12f, 1f), IntPtr.Zero, 1f);
            nint stripes = stripeTexture();
            barrier(rt, 0f, -d / 2f, w, post, foot, stripes);
            barrier(rt, 0f, d / 2f, w, post, foot, stripes);
            for (int side = -1; side <= 1; side += 2) barrier(holder(rt, "side", MakeVec(side * w / 2f, 0f, 0f), 90f), 0f, 0f, d, post, foot, stripes);
            signBoard(rt, MakeVec(0f, 1.3f, -d / 2f - 0.06f), 1.2f, 0.45f, signTexture(Localize("Baustelle"), Localize("Betreten verboten")));
            nint amber = unlitMaterial(new Color(1f, 0.55f, 0f, 1f));
            for (int side = -1; side <= 1; side += 2) {
                nint beacon = primitive(0, rt, MakeVec(side * (w / 2f - 0.08f), 1.1f, -d / 2f), MakeVec(0.13f, 0.13f, 0.13f), amber, false);
                // flashBeacons finds them by this name.
                call(ClassHandles.Object, beacon, "set_name", 1, "System.String", ToIl2CppString("beacon"));
            }
            nint wood = litMaterial(new Color(1f, 1f, 1f, 1f), woodTexture(), 1f);
            for (int k = 0; k < 4; k++) propCube(rt, MakeVec(0.2f, 0.04f + 0.07f * k, 0.3f - 0.05f * k), MakeVec(2.1f, 0.06f, 0.22f), wood);
            invisibleWall(rt, MakeVec(0f, 1f, 0f), MakeVec(w, 2f, d));
            g_failed = false;
            var beacons = new SiteBeacon { serial = ++g_siteSerial };
            every(0.1, seconds, beacons.FlashSite, beacons.DestroySite);
            navRebuildSoon();
            ld_log($"site for {fixed0(seconds)} s");
            return true;
        }

        /// <summary>
        /// The storage is closed for a while: a barrier with a sign and two flashing beacons, and a
        /// wall nobody passes, across the storage section's front. A newer closing replaces an older
        /// one (g_storageSerial). Without a bought storage there is nothing to close.
        /// </summary>
        static bool storageClosed(double seconds) {
            if (!getBool("StorageSectionManager", "get_PurcasedStorage")) { ld_log("storage closed: no storage"); return false; }
            nint posO = LookupFirst("=StorageSectionManager.get_transform", "get_position");
            nint fwO = LookupFirst("=StorageSectionManager.get_transform", "get_forward");
            if (posO == IntPtr.Zero || fwO == IntPtr.Zero) return false;
            Vec3 at = Unbox<Vec3>(posO), fw = Unbox<Vec3>(fwO);
            at.y = floorUnder(at, at.y + 1.5f);
            nint root = effectRoot("evronia-storage-closed", at);
            if (root == IntPtr.Zero) return false;
            place(root, at, YawRotation(fw), MakeVec(1f, 1f, 1f));
            nint rt = goTransform(root);
            const float w = 2.6f;
            barrier(rt, 0f, 0f, w, litMaterial(new Color(0.92f, 0.92f, 0.9f, 1f), IntPtr.Zero, 1f),
                litMaterial(new Color(0.12f, 0.12f, 0.12f, 1f), IntPtr.Zero, 1f), stripeTexture());
            // The sign is shown on both faces, so either side of the storage front can read it.
            nint tex = signTexture(Localize("Lager geschlossen"), Localize("Bitte später wiederkommen"));
            signBoard(rt, MakeVec(0f, 1.35f, -0.06f), 1.2f, 0.45f, tex);
            signBoard(holder(rt, "back", MakeVec(0f, 0f, 0f), 180f), MakeVec(0f, 1.35f, -0.06f), 1.2f, 0.45f, tex);
            nint amber = unlitMaterial(new Color(1f, 0.55f, 0f, 1f));
            for (int side = -1; side <= 1; side += 2) {
                nint beacon = primitive(0, rt, MakeVec(side * (w / 2f - 0.08f), 1.1f, 0f), MakeVec(0.13f, 0.13f, 0.13f), amber, false);
                call(ClassHandles.Object, beacon, "set_name", 1, "System.String", ToIl2CppString("beacon"));
            }
            invisibleWall(rt, MakeVec(0f, 1.5f, 0f), MakeVec(w + 0.6f, 3f, 0.3f));
            g_failed = false;
            var beacons = new StorageBeacon { serial = ++g_storageSerial };
            every(0.1, seconds, beacons.FlashStorage, beacons.DestroyStorage);
            navRebuildSoon();
            ld_log($"storage closed for {fixed0(seconds)} s");
            return true;
        }

        /// <summary>
        /// The scene's lights change colour through g_discoPalette every 0.25 s for a while, each a
        /// step further along it than the one before. Their own colours are kept in g_discoMats by
        /// instance id and put back at the end. A disco that is already on just goes on.
        /// </summary>
        static unsafe bool disco(double seconds) {
            if (g_discoOn) return true;
            nint lightK = klassOf("UnityEngine.CoreModule.dll", "UnityEngine", "Light");
            var lights = objectsOf("UnityEngine.Light").Select(keep).ToList();
            if (lightK == IntPtr.Zero || lights.Count == 0) { ld_log("disco: no lights"); return false; }
            g_discoOn = true;
            g_discoMats ??= new Dictionary<int, Color[]>();
            int step = 0;
            every(0.25, seconds, _ => {
                step++;
                for (int i = 0; i < lights.Count; i++) {
                    nint l = live(lights[i]);
                    if (l == IntPtr.Zero) continue;
                    int id = instanceId(l);
                    if (!g_discoMats.ContainsKey(id)) {
                        nint was = call(lightK, l, "get_color", 0, null);
                        if (was == IntPtr.Zero) { g_failed = false; continue; }
                        g_discoMats[id] = new[] { Unbox<Color>(was) };
                    }
                    Color c = g_discoPalette[(i + step) % g_discoPalette.Length];
                    call(lightK, l, "set_color", 1, "UnityEngine.Color", (nint)(&c));
                }
                g_failed = false;
            }, () => {
                for (int i = 0; i < lights.Count; i++) {
                    nint l = live(lights[i]);
                    if (l != IntPtr.Zero && g_discoMats.TryGetValue(instanceId(l), out Color[] own)) {
                        Color c = own[0];
                        call(lightK, l, "set_color", 1, "UnityEngine.Color", (nint)(&c));
                    }
                    nint h = lights[i];
                    freeHandle(ref h, false);
                }
                g_discoMats.Clear();
                g_discoOn = false;
                g_failed = false;
                ld_log("disco over");
            });
            ld_log($"disco for {fixed0(seconds)} s");
            return true;
        }

        /// <summary>
        /// For a while the loose things within 6 m of the player lose their weight, drift up and bob,
        /// while a violet veil lies over the edges of the screen; at the end their gravity comes back.
        /// Effects-only clients show the veil alone. One anomaly at a time.
        /// </summary>
        static unsafe bool anomaly(double seconds) {
            if (g_anomaly) return true;
            Vec3 me = playerPos();
            if (float.IsNaN(me.x)) return false;
            g_anomaly = true;
            var bodies = new List<AnomalyBody>();
            nint rbK = ClassHandles.Rigidbody;
            if (!g_fxOnly) {
                nint colK = klassOf("UnityEngine.PhysicsModule.dll", "UnityEngine", "Collider");
                nint found = Il2CppNative.il2cpp_array_new(colK, 64);
                Vec3 c = MakeVec(me.x, me.y + 1f, me.z);
                float radius = 6f;
                call(physicsK(), IntPtr.Zero, "OverlapSphereNonAlloc", 3, "UnityEngine.Vector3,System.Single,UnityEngine.Collider[]", (nint)(&c), (nint)(&radius), found);
                var seen = new HashSet<nint>();
                foreach (nint col in arrayObjects(found)) {
                    // The buffer fills from the front, so the first null ends it.
                    if (col == IntPtr.Zero) break;
                    nint rb = call(colK, col, "get_attachedRigidbody", 0, null);
                    if (rb == IntPtr.Zero || !seen.Add(rb)) continue;
                    nint kinematic = call(rbK, rb, "get_isKinematic", 0, null);
                    if (kinematic == IntPtr.Zero || Unbox<bool>(kinematic)) continue;
                    nint grav = call(rbK, rb, "get_useGravity", 0, null);
                    bool off = false;
                    call(rbK, rb, "set_useGravity", 1, "System.Boolean", (nint)(&off));
                    bodies.Add(new AnomalyBody { Handle = keep(rb), start = posOf(rb), rise = frand(0.5f, 1.6f), phase = frand(0f, 6.28f),
                        gravity = grav == IntPtr.Zero || Unbox<bool>(grav) });
                }
                g_failed = false;
            }
            onDrawThread(() => {
                byte[] png = anomalyVeilPNG();
                post(() => {
                    if (!g_ready || !g_anomaly) return;
                    nint canvas = screenCanvas("evronia-anomaly", 50);
                    if (canvas != IntPtr.Zero) overlaySet(overlayOn(goTransform(canvas), "veil", new Vec2(1920f, 1080f)), png);
                });
            });
            every(0.05, seconds, t => {
                foreach (var b in bodies) {
                    nint rb = live(b.Handle);
                    if (rb == IntPtr.Zero) continue;
                    // Up to its height over the first 1.5 s, then a slow bob around it.
                    float want = b.start.y + b.rise * (float)Math.Min(1d, t / 1.5) + 0.15f * MathF.Sin(b.phase + (float)t * 2.5f);
                    Vec3 v = MakeVec(0.25f * MathF.Sin(b.phase + (float)t), (want - posOf(rb).y) * 3f, 0.25f * MathF.Cos(b.phase + (float)t));
                    call(rbK, rb, "set_velocity", 1, "UnityEngine.Vector3", (nint)(&v));
                }
                g_failed = false;
            }, () => {
                foreach (var b in bodies) {
                    nint rb = live(b.Handle);
                    bool on = b.gravity;
                    if (rb != IntPtr.Zero) call(rbK, rb, "set_useGravity", 1, "System.Boolean", (nint)(&on));
                    freeHandle(ref b.Handle, false);
                }
                destroyNamed("evronia-anomaly");
                g_anomaly = false;
                g_failed = false;
                ld_log("anomaly over");
            });
            ld_log($"anomaly: {bodies.Count} thing(s) afloat for {fixed0(seconds)} s");
            return true;
        }

        /// <summary>
        /// The bankruptcy: the stamp-and-flood show plays (bankruptShow) and, once the screen is
        /// covered, the store is wiped by bankruptWipe and its scene loaded anew; the show ends once
        /// the player is in the store again. In co-op ("bankrupt-mp") actions are held meanwhile
        /// (g_coopResetPhase): the host loads the scene for the whole room and waits for the others
        /// (SyncTracker), a guest plays the show and finds back into the room (JoinWaiter). One at a
        /// time: g_bankrupting clears once the show's longest run is over, in co-op once the reset
        /// ends.
        /// </summary>
        static bool bankruptReset() {
            if (g_bankrupting) return true;
            g_bankrupting = true;
            bool fx = g_fxOnly;
            const double resetAt = 11.6, hardEnd = 45d;
            // An empty marker in the store as it stands: the new store is there once it is gone.
            destroyNamed(kOldStore);
            newGameObject(kOldStore);
            g_failed = false;
            nint room = g_coopRoleNow == 0 ? IntPtr.Zero : photonCall(photonK(), IntPtr.Zero, "get_CurrentRoom", 0, null);
            if (room != IntPtr.Zero) {
                g_coopResetPhase = 1;
                nint name = photonCall(Il2CppNative.il2cpp_object_get_class(room), room, "get_Name", 0, null);
                if (fx) {
                    var w = new JoinWaiter { NameHandle = keep(name) };
                    bankruptShow(g_actionName, null, resetAt, hardEnd, w.IsWaiterReady, w.StartWaiting);
                } else {
                    var s = new NetSession { NameHandle = keep(name), path = activeScenePath() ?? StoreScenePath,
                        others = arrayObjects(photonCall(photonK(), IntPtr.Zero, "get_PlayerListOthers", 0, null)).Select(photonActor).Where(a => a != 0).ToList() };
                    bankruptShow(g_actionName, null, resetAt, hardEnd, s.IsSessionReady, () => coopBankrupt(s));
                }
            } else {
                bankruptShow(g_actionName, null, resetAt, hardEnd, () => findRootUncached(kOldStore) == IntPtr.Zero && inStore(), () => {
                    if (fx) return;
                    bankruptWipe();
                    call(klassOf("UnityEngine.CoreModule.dll", "UnityEngine.SceneManagement", "SceneManager"), IntPtr.Zero, "LoadScene", 1, "System.String", ToIl2CppString(StoreScenePath));
                    ld_log("bankrupt: the store scene loads anew");
                });
                after(hardEnd + 1d, Callbacks.Instance.ClearBankrupting);
            }
            ld_log("bankrupt");
            return true;
        }

        const string kOldStore = "evronia-old-store";

        /// <summary>
        /// The host's co-op reset, once the screen is covered: the store is wiped and the scene loaded
        /// for every client of the room (PhotonNetwork.LoadLevel); a SyncTracker then waits, for up to
        /// 160 s as a guest does, until each of the others is back or gone.
        /// </summary>
        static void coopBankrupt(NetSession s) {
            coopMoneyLog("before");
            bankruptWipe();
            photonCall(photonK(), IntPtr.Zero, "LoadLevel", 1, "System.String", new nint[] { ToIl2CppString(s.path) });
            g_coopResetPhase = 2;
            var k = new SyncTracker { Session = s, owned = new HashSet<int>(), gone = new HashSet<int>(), tNew = -1d, lastReplay = -1d };
            every(0.25, 160d, k.Look, k.TimeOut);
            ld_log($"bankrupt-mp: store loaded anew for the room, {s.others.Count} other player(s)");
        }

        /// <summary>
        /// Starts the store over through the game's own managers: every cashier and restocker fired,
        /// the level back to the first and the money gone.
        /// </summary>
        static void bankruptWipe() {
            int fired = staff("Cashier", false, 30) + staff("Restocker", false, 30);
            changeLevel(-1000);
            float money = getFloat(new[] { "MoneyManager", "get_Money" }, 0f);
            // A negative transition charges the player, as the hose's water does.
            if (money > 0f) gameCall("MoneyManager", "MoneyTransition", num(-money), "NONE", "true");
            g_failed = false;
            ld_log($"bankrupt: store reset, {fired} fired, {num(Math.Max(0f, money))} gone");
        }

        /// <summary>
        /// Names a box "evronia-box-N" and labels it: the text on its front, the avatar (drawn off the
        /// game thread) on its lid. Returns the name.
        /// </summary>
        static string labelBox(nint go, string text, string avatar) {
            string label = "evronia-box-" + (++g_boxSerial);
            call(ClassHandles.Object, go, "set_name", 1, "System.String", ToIl2CppString(label));
            Vec3 at = tpos(goTransform(go));
            // The lid's size and height come from the box's renderer; a missing one gives a middle-sized box.
            float lidW = 0.5f, lidD = 0.4f, top = 0.35f, front = 0.2f;
            nint r = call(ClassHandles.GameObject, go, "GetComponentInChildren", 1, "System.Type", typeOf(ClassHandles.Renderer));
            if (r != IntPtr.Zero && boundsOf(ClassHandles.Renderer, r, out Vec3 c, out Vec3 e)) {
                lidW = 2f * e.x; lidD = 2f * e.z; top = c.y + e.y - at.y; front = e.z;
            }
            g_failed = false;
            PlaceSign(goTransform(go), MakeVec(0f, top * 0.5f, -front - 0.01f), 0f, lidW * 0.9f, top * 0.45f, text,
                litMaterial(new Color(0.96f, 0.94f, 0.88f, 1f), IntPtr.Zero, 1f), new Color(0.08f, 0.08f, 0.08f, 1f), 90f);
            if (!string.IsNullOrEmpty(avatar))
                onDrawThread(new CustomBoxLoader { avatar = avatar, labelName = label, LidWidth = lidW, LidDepth = lidD, top = top }.LoadPictureOntoBox);
            return label;
        }

        /// <summary>
        /// A box of a random product with the text written on its front, dropped in front of the
        /// player; the avatar picture goes on its lid once downloaded (CustomBoxLoader). The box is
        /// named "evronia-box-N" so the picture finds it. Co-op peers get its view id under "bv" and
        /// the text under "bn" to label their copy.
        /// </summary>
        static bool customBox(string text, string avatar) {
            if (string.IsNullOrEmpty(text)) return false;
            var ids = knownIds("ProductSO", 400);
            nint box = ids.Count == 0 ? IntPtr.Zero : spawnBox("ProductSO", ids[rnd(ids.Count)], vecOf(frontOfCamera(1.4f)));
            // The generator hands back the box itself or its game object.
            nint go = box == IntPtr.Zero || Il2CppNative.il2cpp_object_get_class(box) == ClassHandles.GameObject ? box
                : call(ClassHandles.Component, box, "get_gameObject", 0, null);
            g_failed = false;
            if (go == IntPtr.Zero) { ld_log("custom box: no box"); return false; }
            string label = labelBox(go, text, avatar);
            if (g_coopExtra != null) {
                g_coopExtra["bv"] = viewIdOf(go);
                g_coopExtra["bn"] = text;
            }
            g_failed = false;
            ld_log("custom box " + label);
            return true;
        }

        /// <summary>
        /// The wheel of fortune. arg holds "fields", each a catalog definition of its own with a
        /// "label" and a "key" (or an "action" naming a catalog entry). The pick is g_wheelForced
        /// when that names a key (a dev verb, or the host's pick on a co-op peer), else a weighted
        /// draw (wheelPick); its key is left in g_wheelLastPick. The wheel is drawn off the game
        /// thread, stands in front of the player, spins for five seconds onto the pick, and then the
        /// picked field runs as a catalog action for the viewer.
        /// </summary>
        static bool wheelOfFortune(object arg, string name, string avatar) {
            if (!(arg is JsonElement def) || def.ValueKind != JsonValueKind.Object
                || !def.TryGetProperty("fields", out JsonElement list) || list.ValueKind != JsonValueKind.Array) return false;
            var fields = list.EnumerateArray().Where(f => f.ValueKind == JsonValueKind.Object).Select(f => f.Clone()).ToList();
            if (fields.Count == 0) return false;
            var keys = fields.Select(Callbacks.Instance.ReadKey).ToList();
            int pick = g_wheelForced != null ? keys.IndexOf(g_wheelForced) : -1;
            g_wheelForced = null;
            if (pick < 0) pick = wheelPick(keys);
            g_wheelLastPick = keys[pick];
            if (!originView(out Vec3 eye, out Vec3 fw) && float.IsNaN(eye.x)) return false;
            var flat = NormalizeVec(new Vec3(fw.x, 0f, fw.z));
            Vec3 at = MakeVec(eye.x + flat.x * 3f, floorUnder(MakeVec(eye.x + flat.x * 3f, eye.y, eye.z + flat.z * 3f), eye.y), eye.z + flat.z * 3f);
            JsonElement won = fields[pick];
            int n = fields.Count;
            // The pick runs in the mode and with the camera the wheel started with: effects only
            // on a guest, and at the guest's view when the host replays a guest's wheel.
            bool fx = g_fxOnly;
            string cam = g_coopCam;
            onDrawThread(() => {
                byte[] png = wheelPNG(fields);
                post(() => { if (g_ready) wheelSpin(png, at, flat, pick, n, won, name, avatar, fx, cam); });
            });
            ld_log($"wheel: {fieldLabel(won, "?")} ({pick + 1} of {n})");
            return true;
        }

        /// <summary>
        /// Shows a drawn wheel standing at a point and facing back along fw, spins it onto wedge pick
        /// of n, then runs that field. Wedge 0 starts at the top and the wedges go clockwise, so
        /// turning the disc anticlockwise by (pick + 0.5) wedges brings the middle of the pick under
        /// the pointer.
        /// </summary>
        static unsafe void wheelSpin(byte[] png, Vec3 at, Vec3 fw, int pick, int n, JsonElement won, string name, string avatar, bool fx, string cam) {
            nint root = effectRoot("evronia-wheel", at);
            nint tex = textureFromPNG(png);
            if (root == IntPtr.Zero || tex == IntPtr.Zero) { g_failed = false; return; }
            place(root, at, YawRotation(fw), MakeVec(1f, 1f, 1f));
            nint rt = goTransform(root);
            const float size = 1.6f, hub = 1.5f;
            nint disc = primitive(5, rt, MakeVec(0f, hub, 0f), MakeVec(size, size, 1f), litMaterial(new Color(1f, 1f, 1f, 1f), tex, 1f), false);
            primitive(3, rt, MakeVec(0f, hub + size / 2f + 0.02f, -0.03f), MakeVec(0.07f, 0.16f, 0.04f), unlitMaterial(new Color(0.86f, 0.1f, 0.12f, 1f)), false);
            primitive(2, rt, MakeVec(0f, hub / 2f, 0.05f), MakeVec(0.06f, hub / 2f, 0.06f), litMaterial(new Color(0.36f, 0.22f, 0.12f, 1f), IntPtr.Zero, 1f), false);
            g_failed = false;
            const double spin = 5d;
            float total = 360f * 5f + (pick + 0.5f) * 360f / n;
            void turn(double t) {
                // Fast at first, slowing to a stop at total.
                double k = 1d - Math.Pow(1d - Math.Min(1d, t / spin), 3d);
                float a = (float)(total * k) * MathF.PI / 360f;
                place(disc, MakeVec(0f, hub, 0f), new Quat(0f, 0f, MathF.Sin(a), MathF.Cos(a)), MakeVec(size, size, 1f));
                g_failed = false;
            }
            every(0.02, spin, turn, () => {
                turn(spin);
                after(0.6, () => wheelRunPick(won, name, avatar, fx, cam));
                after(4d, () => destroyNamed("evronia-wheel"));
            });
        }

        /// <summary>The wheel's pick runs as the viewer who turned the wheel, in the mode (fx) and with the camera the wheel started with.</summary>
        static void wheelRunPick(JsonElement won, string name, string avatar, bool fx, string cam) {
            var catalog = actionCatalog();
            JsonElement run = won;
            if (JsonString(won, "action") is string act && catalog != null && catalog.TryGetValue(act, out JsonElement entry)) run = entry;
            string prevName = g_actionName, prevAvatar = g_actionAvatar, prevCam = g_coopCam;
            bool prevFx = g_fxOnly;
            g_actionName = name; g_actionAvatar = avatar; g_fxOnly = fx; g_coopCam = cam;
            try { if (!runCatalogAction(run, 1, name)) ld_log("wheel: " + fieldLabel(won, "?") + " not done"); }
            finally { g_actionName = prevName; g_actionAvatar = prevAvatar; g_fxOnly = prevFx; g_coopCam = prevCam; }
        }

        /// <summary>
        /// Builds or takes away an upper floor over the store. Building lays a floor slab at the
        /// height of the store's ceiling over the floor scanStore reached, with a stairwell along a
        /// side wall, stairs and railings round the opening, walls and a roof round the new room, and
        /// a sign at the foot of the stairs. The game's ceiling parts above the stairwell are hidden
        /// (g_floorHidden) and their colliders switched off (g_roofColliders) while the floor stands;
        /// the roof tick is started, and the room is kept in supermarket-floor.json, from which
        /// shelves are then stood upstairs.
        /// </summary>
        static unsafe bool upperFloor(bool on) {
            nint renderK = ClassHandles.Renderer, colK = klassOf("UnityEngine.PhysicsModule.dll", "UnityEngine", "Collider");
            if (!on) {
                destroyNamed("evronia-floor");
                for (int i = 0; i < g_floorHidden.Count; i++) {
                    nint h = g_floorHidden[i], r = live(h);
                    bool shown = true;
                    if (r != IntPtr.Zero) call(renderK, r, "set_enabled", 1, "System.Boolean", (nint)(&shown));
                    freeHandle(ref h, false);
                }
                for (int i = 0; i < g_roofColliders.Count; i++) {
                    nint h = g_roofColliders[i], c = live(h);
                    bool solid = true;
                    if (c != IntPtr.Zero) call(colK, c, "set_enabled", 1, "System.Boolean", (nint)(&solid));
                    freeHandle(ref h, false);
                }
                g_floorHidden.Clear();
                g_roofColliders.Clear();
                g_roofTick = false;
                if (floorData().Remove("room")) floorSave();
                g_failed = false;
                navRebuildSoon();
                ld_log("floor: removed");
                return true;
            }
            if (findRootUncached("evronia-floor") != IntPtr.Zero) { ld_log("floor: already there"); return true; }
            var sc = scanStore();
            if (sc == null) return false;
            var s = sc.frame;
            int maxI = -1, loJ = SCAN_NV, hiJ = -1;
            for (int i = 0; i < SCAN_NU; i++)
                for (int j = 0; j < SCAN_NV; j++)
                    if (sc.cell[i, j] == C_REACHED) { maxI = Math.Max(maxI, i); loJ = Math.Min(loJ, j); hiJ = Math.Max(hiJ, j); }
            // The room reaches half a cell past the centres of the outermost reached cells.
            var room = new FRect(0.5f, scanU(Math.Max(0, maxI)) + SCAN_CELL / 2f, scanV(loJ) - SCAN_CELL / 2f, scanV(Math.Max(0, hiJ)) + SCAN_CELL / 2f);
            if (room.u1 - room.u0 < 8f || room.v1 - room.v0 < 6f) { ld_log("floor: the store is too small"); return false; }
            if (!rayHit(framePoint(in s, (room.u0 + room.u1) / 2f, (room.v0 + room.v1) / 2f, 1f), MakeVec(0f, 1f, 0f), 12f, out Vec3 ceiling)) {
                ld_log("floor: no ceiling");
                return false;
            }
            float T = ceiling.y - s.floorY, slab = 0.2f, top = T + slab;
            // The stairs rise 0.75 m per metre from their foot, toward the back, along a side wall
            // with open floor in front of their foot; the landing is at least 1.5 m deep.
            const float stairW = 1.2f;
            float run = top / 0.75f, ua = room.u1 - 1.5f - run, ub = room.u1 - 1.5f;
            FRect tower = default;
            bool found = false;
            for (int side = 0; side < 2 && !found; side++) {
                // 0.1 m to stairW + 0.1 m off the side wall, from ua to ub along it.
                tower = wRect(new WallFrame { face = side == 0 ? room.v0 : room.v1, nv = side == 0 ? 1 : -1, tu = 1 }, 0.1f, 0.1f + stairW, ua, ub);
                found = ua > room.u0 + 2f && rectOpen(sc, ua - 1f, ub, tower.v0, tower.v1);
            }
            if (!found) { ld_log("floor: no room for the stairs"); return false; }
            var origin = MakeVec(s.a.x, s.floorY, s.a.z);
            // The game's ceiling over the stairwell: its colliders switched off and its renderers hidden.
            nint hits = Il2CppNative.il2cpp_array_new(colK, 32);
            Vec3 cut = framePoint(in s, (tower.u0 + tower.u1) / 2f, (tower.v0 + tower.v1) / 2f, T);
            Vec3 half = MakeVec(stairW / 2f, 0.6f, run / 2f);
            Quat rot = s.q;
            var pa = stackalloc void*[4] { &cut, &half, (void*)hits, &rot };
            physicsQuery(ref s_roofOverlapM, "OverlapBoxNonAlloc", 4, "UnityEngine.Vector3,UnityEngine.Vector3,UnityEngine.Collider[],UnityEngine.Quaternion", pa);
            foreach (nint col in arrayObjects(hits)) {
                if (col == IntPtr.Zero) break;
                bool hidden = false;
                call(colK, col, "set_enabled", 1, "System.Boolean", (nint)(&hidden));
                g_roofColliders.Add(keep(col));
                nint r = call(ClassHandles.Component, col, "GetComponent", 1, "System.Type", typeOf(renderK));
                if (r != IntPtr.Zero) { call(renderK, r, "set_enabled", 1, "System.Boolean", (nint)(&hidden)); g_floorHidden.Add(keep(r)); }
            }
            g_failed = false;
            nint root = effectRoot("evronia-floor", origin);
            if (root == IntPtr.Zero) return false;
            // Local x is the store's v, z its u, y the height over the store floor (see fBox).
            place(root, origin, s.q, MakeVec(1f, 1f, 1f));
            nint rt = goTransform(root);
            nint floorMat = litMaterial(new Color(1f, 1f, 1f, 1f), noiseTexture(0.72, 0.7, 0.66, 0.06, 3), 4f);
            nint wallMat = litMaterial(new Color(1f, 1f, 1f, 1f), noiseTexture(0.9, 0.89, 0.85, 0.03, 7), 3f);
            nint steel = litMaterial(new Color(0.55f, 0.57f, 0.6f, 1f), IntPtr.Zero, 1f);
            var pieces = new FRect[16];
            int np = frMinusAll(room, new[] { tower }, 1, pieces, pieces.Length);
            for (int i = 0; i < np; i++) fBox(rt, pieces[i], T, top, floorMat, true);
            // One block per step, each reaching from the floor to its tread.
            int steps = (int)MathF.Ceiling(top / 0.19f);
            for (int i = 0; i < steps; i++)
                fBox(rt, new FRect(ua + run * i / steps, ua + run * (i + 1) / steps, tower.v0, tower.v1), 0f, top * (i + 1) / steps, floorMat, true);
            // Railings on the open long side and across the drop above the foot of the stairs.
            bool leftWall = tower.v0 < (room.v0 + room.v1) / 2f;
            float openV = leftWall ? tower.v1 : tower.v0 - 0.05f;
            railEdgeEx(rt, new FRect(ua, ub, openV, openV + 0.05f), top, steel, true, true);
            railEdgeEx(rt, new FRect(ua - 0.05f, ua, tower.v0, tower.v1), top, steel, true, false);
            // The room upstairs: four walls 2.8 m high and a roof.
            const float wallH = 2.8f, wt = 0.15f;
            fBox(rt, wRect(new WallFrame { face = room.u0, nu = 1, tv = 1 }, 0f, wt, room.v0, room.v1), top, top + wallH, wallMat, true);
            fBox(rt, wRect(new WallFrame { face = room.u1, nu = -1, tv = 1 }, 0f, wt, room.v0, room.v1), top, top + wallH, wallMat, true);
            fBox(rt, wRect(new WallFrame { face = room.v0, nv = 1, tu = 1 }, 0f, wt, room.u0, room.u1), top, top + wallH, wallMat, true);
            fBox(rt, wRect(new WallFrame { face = room.v1, nv = -1, tu = 1 }, 0f, wt, room.u0, room.u1), top, top + wallH, wallMat, true);
            fBox(rt, room, top + wallH, top + wallH + slab, wallMat, true);
            pointLight(rt, MakeVec((room.v0 + room.v1) / 2f, top + wallH - 0.3f, (room.u0 + room.u1) / 2f), new Color(1f, 0.96f, 0.9f, 1f), 1.4f, 14f);
            signBoard(rt, MakeVec((tower.v0 + tower.v1) / 2f, 2.1f, ua - 0.08f), 1f, 0.25f,
                textureFromPNG(drawPNG(512, 128, Callbacks.Instance.DrawOpenSign)));
            g_failed = false;
            var data = floorData();
            data["room"] = new JsonObject { ["u0"] = room.u0, ["u1"] = room.u1, ["v0"] = room.v0, ["v1"] = room.v1, ["T"] = top };
            floorSave();
            g_roomRect = room; g_towerRect = tower; g_roofFrame = s; g_roofLevel = s.floorY + T;
            if (!g_roofTick) { g_roofTick = true; after(0d, Callbacks.Instance.RoofTickIfReady); }
            navRebuildSoon();
            after(2d, Callbacks.Instance.FurnishUpstairsIfReady);
            ld_log(FormattableString.Invariant($"floor: built at {T:F2} m over {room.u1 - room.u0:F1} x {room.v1 - room.v0:F1} m"));
            return true;
        }

        /// <summary>
        /// Rereads and reparses the file on every call, so edits to the catalog take effect the
        /// next time it is loaded. Nothing is cached here.
        /// </summary>
        static Dictionary<string, JsonElement> actionCatalog() {
            try {
                // With g_dir null this becomes the bare file name, which resolves against the
                // process working directory.
                string path = Path.Combine(g_dir ?? "", "supermarket-actions.json");
                JsonElement actions;
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                // A file with no "actions" property, or one whose "actions" is not an object,
                // gives null just as a read or parse failure does. Callers must handle null rather
                // than an empty catalog.
                if (!doc.RootElement.TryGetProperty("actions", out actions)
                    || actions.ValueKind != JsonValueKind.Object) return null;
                // Each value is cloned so it stays valid apart from the parsed document, which is
                // disposed on return. If "actions" contains the same name twice, ToDictionary throws, and
                // the catch below makes the whole catalog null.
                return actions.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Clone());
            } catch (Exception e) {
                ld_log("catalog: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns null when the key is absent or holds any non-string kind, including numbers and
        /// booleans.
        /// </summary>
        static string JsonString(JsonElement def, string key) {
            JsonElement value;
            if (!def.TryGetProperty(key, out value) || value.ValueKind != JsonValueKind.String) return null;
            return value.GetString();
        }

        /// <summary>
        /// True for any present value other than JSON null, including "", 0, false and empty arrays
        /// or objects.
        /// </summary>
        static bool JsonHasValue(JsonElement def, string key) {
            JsonElement value;
            return def.TryGetProperty(key, out value) && value.ValueKind != JsonValueKind.Null;
        }

        /// <summary>
        /// Returns 0 for a missing key, null, or a non-number such as the string "5". An explicit 0
        /// cannot be told apart from an absent value this way.
        /// </summary>
        static double JsonNumber(JsonElement def, string key) {
            JsonElement value;
            if (!def.TryGetProperty(key, out value) || value.ValueKind != JsonValueKind.Number) return 0d;
            return value.GetDouble();
        }

        /// <summary>
        /// Turns any JSON value into text. Strings come back unescaped. Everything else keeps its
        /// JSON form, so an object or array is returned as raw JSON and null as "null".
        /// </summary>
        static string jtext(JsonElement v) {
            switch (v.ValueKind) {
                case JsonValueKind.String: return v.GetString();
                // Raw text keeps the number exactly as written. For example, 1.50 stays "1.50" and
                // 1e3 stays "1e3" instead of being reformatted.
                case JsonValueKind.Number: return v.GetRawText();
                case JsonValueKind.True: return "true";
                case JsonValueKind.False: return "false";
                // Also reached for a default (Undefined) JsonElement, on which GetRawText throws
                // InvalidOperationException.
                default: return v.GetRawText();
            }
        }
    }
}
