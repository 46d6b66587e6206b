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
                         T_I4 = 8, T_U4 = 9, T_I8 = 10, HourWrap = 11, T_R4 = 12, HashShift = 13,
                         T_STRING = 14, T_VALUETYPE = 17;
        public const int LiquidSeed = 11;
        public const int RingCount = 12;
        public const int T_R8 = 13;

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
        /// Eight fully opaque colours.
        /// </summary>
        static readonly Color[] g_discoPalette = {
            new Color(1f, 0.1f, 0.55f, 1f), new Color(1f, 0.85f, 0f, 1f),
            new Color(0.2f, 1f, 0.1f, 1f), new Color(0f, 0.8f, 1f, 1f),
            new Color(0.7f, 0.1f, 1f, 1f), new Color(1f, 0.35f, 0f, 1f),
            new Color(0.05f, 0.9f, 0.8f, 1f), new Color(1f, 0.05f, 0.05f, 1f) };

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
        /// Shared by all picture downloads. A request slower than eight seconds is cancelled by
        /// HttpClient with a TaskCanceledException.
        /// </summary>
        static readonly HttpClient g_pictureHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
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
        static readonly int[] kPartCap = { 180, 160, 96, 96 };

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
        static readonly string[] DevCommands = {
            "/supermarket_level 60", "/supermarket_level -5",
            "/supermarket_hire 1", "/supermarket_fire 1", "/supermarket_hire_power 1",
            "/supermarket_prices_all 1", "/supermarket_prices_all -0.10", "/supermarket_prices_all 0.25",
            "/supermarket_license all", "/supermarket_restock",
            "/supermarket_clean", "/supermarket_clean dirt", "/supermarket_clean garbage",
            "/supermarket_destroy_product 3",
            "/supermarket_temp rate_mult x2.0 60",
            "/supermarket_wheel", "/supermarket_wheel double_level",
            "/supermarket_cars 5", "/supermarket_card_only 60", "/supermarket_store_upgrade 1",
            "/supermarket_all_licenses", "/supermarket_furnish 20",
            "/supermarket_closed_storage 60", "/supermarket_disco 30", "/supermarket_raincloud 20",
            "/supermarket_anomaly 8", "/supermarket_blackhole 10", "/supermarket_bankrupt",
            "/supermarket_big_head 30", "/supermarket_teleport", "/supermarket_jail 120", "/supermarket_police 120", "/supermarket_cancel_jail",
            "/supermarket_floor_box", "/supermarket_paint 4", "/supermarket_furniture_box 2",
            "/supermarket_clear_boxes", "/supermarket_custom_text hello",
            "/supermarket_customer 3", "/supermarket_customer_rush 12",
        };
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

        static readonly Dictionary<int, (PoliceCar car, double age, int gen)> g_remoteArrests =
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

        static readonly Dictionary<int, (Plan plan, double age, int gen)> g_remotePlans =
            new Dictionary<int, (Plan plan, double age, int gen)>();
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
        /// Rereads and reparses the file on every call, so edits to the catalog take effect the
        /// next time it is loaded. Nothing is cached here.
        /// </summary>
        static Dictionary<string, JsonElement> actionCatalog() {
            try {
                // With g_dir null this becomes the bare file name, which resolves against the
                // process working directory.
                string path = Path.Combine(g_dir ?? "", "supermarket-actions.json");
                JsonElement actions;
                // A file with no "actions" property, or one whose "actions" is not an object,
                // gives null just as a read or parse failure does. Callers must handle null rather
                // than an empty catalog.
                if (!JsonDocument.Parse(File.ReadAllText(path)).RootElement.TryGetProperty("actions", out actions)
                    || actions.ValueKind != JsonValueKind.Object) return null;
                // Each value is cloned so it stays valid apart from the parsed document, which is
                // not kept. If "actions" contains the same name twice, ToDictionary throws, and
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
