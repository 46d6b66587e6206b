/*
 * Sets up the shared static state of GameBridge and holds a set of small helpers. The static
 * constructor gives the collections, caches, palettes and lookup tables their starting values
 * before any static member is used. The glTF helpers share one GlbContext passed by ref.
 * CollectNodeMeshes walks the node tree and calls ReadAccessorFloats, ReadIndices,
 * ReadBaseColorImage and ReadBaseColor for each triangle primitive. It then bakes the node's world
 * transform into the vertices and appends the result as a GlbPart to o.parts. The other helpers
 * measure label and toast widths, compute a sway offset and step a 48-bit linear congruential
 * generator.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VelleLix
{
    public static partial class GameBridge
    {
        /// <summary>
        /// C# runs this once, before the first access to any static member, so later code can rely
        /// on the collections, caches and tables assigned below being non-null.
        /// </summary>
        static GameBridge()
        {
            g_pending = new List<JsonElement>();
            CoopVisual = new string[] { "disco", "fire_fx", "tornado", "anomaly", "big_head", "blackhole", "bankrupt", "wheel" };
            g_coopOut = new List<JsonElement>();
            g_coopReq = new List<JsonElement>();
            g_coopSeen = new HashSet<string>();
            g_coopSynced = new HashSet<int>();
            g_coopResetQueue = new List<JsonElement>();
            g_logLock = new object();
            g_url = "https://app.deck-service.example";
            g_true = true;
            g_actionName = "";
            g_actionAvatar = "";
            // These three caches are concurrent dictionaries, so several threads can fill them
            // without an outside lock. s_methodCache is keyed by a handle, a name, an int and a
            // second string together, so the same name with a different int or string gets its own
            // entry.
            s_imageCache = new ConcurrentDictionary<string, nint>();
            s_classCache = new ConcurrentDictionary<string, nint>();
            s_methodCache = new ConcurrentDictionary<(nint, string, int, string), nint>();
            s_instances = new Dictionary<nint, nint>();
            g_rand = new Random();
            g_rootHits = new Dictionary<string, nint>();
            g_rootMisses = new Dictionary<string, double>();
            g_qLock = new object();
            g_queue = new List<(double, Action)>();
            // The stopwatch starts here, so its elapsed time counts from type initialization, not
            // from the first call that reads it.
            g_clock = Stopwatch.StartNew();
            // Five fully opaque colours, with every channel a float in the 0..1 range.
            g_discoPalette = new Color[]
            {
                new Color(1f, 0.1f, 0.4f, 1f), new Color(0.1f, 0.6f, 1f, 1f), new Color(0.2f, 1f, 0.3f, 1f),
                new Color(1f, 0.9f, 0.1f, 1f), new Color(0.7f, 0.2f, 1f, 1f)
            };
            s_looseLimit = -1;
            g_jailCopySerial = new Dictionary<int, int>();
            // picture downloads: no cookies, short timeout
            var http = new HttpClient(new HttpClientHandler { UseCookies = false });
            http.Timeout = TimeSpan.FromSeconds(9);
            // One HttpClient is created and kept, so the disabled cookies and the 9 second timeout
            // apply to every request sent through g_pictureHttp. A request still running after 9
            // seconds is cancelled with an exception.
            g_pictureHttp = http;
            s_tiktokReferer = new Uri("https://www.tiktok.com/");
            g_fires = new List<FireSpot>();
            g_hose = new HoseState();
            g_remoteHoses = new Dictionary<int, HoseState>();
            g_hoseViews = new Dictionary<int, HoseView>();
            g_wet = new Dictionary<long, float>();
            s_holdArmed = true;
            g_displays = new List<(long, Vec3)>();
            g_displaysAt = -10;
            g_slotHandles = new List<nint>();
            g_slotsAt = -100;
            // g_fxA and s_body share the kFxAddMax length, while g_fxS uses kFxSmokeMax. These are
            // fixed-size arrays, so their capacity cannot grow after this point.
            g_fxA = new FxParticle[kFxAddMax];
            g_fxS = new FxParticle[kFxSmokeMax];
            s_body = new FxParticle[kFxAddMax];
            s_fx = new Random();
            g_cleanWas = -1;
            g_hydrantSize = new Vec3(0.3f, 0.85f, 0.3f);
            g_hydrantOutDir = new Vec3(0f, 0f, 1f);
            g_groundCells = new Dictionary<long, float>();
            g_doorCells = new Dictionary<long, float>();
            s_wr = new Random();
            s_sndNames = new string[] { "fire_loop.wav", "water_loop.wav", "hiss.wav" };
            s_hudMissing = new HashSet<string>();
            g_pcLook = -100;
            g_lastHour = -1;
            g_dialogBtns = new List<(nint, nint)>();
            g_fontFallbacks = new HashSet<nint>();
            g_knocks = new List<Knock>();
            g_knockCool = new Dictionary<int, double>();
            g_custHandles = new List<nint>();
            g_custAt = -100;
            g_knockOut = new List<string>();
            g_knockSeen = new HashSet<string>();
            // kPartCap holds four caps and g_partCount four counters of the same length, for
            // example kPartCap[1] is 260. g_partPool is built with three lists of handle pairs.
            kPartCap = new int[] { 120, 260, 150, 60 };
            g_parts = new List<Part>();
            g_partCount = new int[4];
            g_partPool = new List<(nint, nint)>[] { new List<(nint, nint)>(), new List<(nint, nint)>(), new List<(nint, nint)>() };
            g_lastTick = -1;
            DevCommands = new string[] { "call", "fields", "methods", "set", "texts", "near", "list", "furnitures", "scan", "ray", "at", "nav", "walk", "replace", "objs", "roads", "cols", "tree", "tp" };
            g_arrest = Arrest.None;
            g_remoteArrests = new Dictionary<int, (PoliceCar, double, int)>();
            s_loggedMats = new HashSet<string>();
            // Symmetric limits of plus and minus 89, one short of 90.
            g_topClamp = 89f;
            g_bottomClamp = -89f;
            g_policeClips = new Dictionary<string, nint>();
            g_cellSecs = 45;
            g_leaving = new List<PoliceCar>();
            g_remotePlans = new Dictionary<int, (Plan, double, int)>();
            s_driverLogged = new HashSet<string>();
            g_pbr = new Dictionary<string, nint>();
            kStationHint = new Vec3(120.41f, 0f, 159.31f);
            g_stMats = new Dictionary<uint, nint>();
            g_stTiled = new Dictionary<string, nint>();
            g_stOtherEntrances = new List<(Vec3, Vec3, Vec3, Vec3)>();
            // kBoneFrom and kBoneTo are read in parallel, so entry i joins kBoneFrom[i] to
            // kBoneTo[i]. In each of the nine pairs the second index is the first plus one, for
            // example 3 to 4 and 12 to 13.
            kBoneFrom = new int[] { 1, 3, 4, 6, 7, 9, 10, 12, 13 };
            kBoneTo = new int[] { 2, 4, 5, 7, 8, 10, 11, 13, 14 };
            // Twenty-seven index pairs. Every index here, as in kBoneFrom and kBoneTo, lies in
            // 0..14, the positions of the fifteen groups in s_boneNames.
            kEdges = new int[,]
            {
                { 0, 1 }, { 1, 2 }, { 1, 3 }, { 3, 4 }, { 4, 5 }, { 1, 6 }, { 6, 7 }, { 7, 8 }, { 0, 9 }, { 9, 10 },
                { 10, 11 }, { 0, 12 }, { 12, 13 }, { 13, 14 }, { 3, 6 }, { 9, 12 }, { 3, 9 },
                { 6, 12 }, { 3, 12 }, { 6, 9 }, { 0, 3 }, { 0, 6 }, { 1, 9 }, { 1, 12 }, { 2, 3 }, { 2, 6 }, { 2, 0 }
            };
            // Each inner array lists alternative lowercase names for one bone slot, and the slot
            // is the group's position: group 2 holds head names and group 14 right foot names.
            s_boneNames = new string[][]
            {
                new string[] { "hips", "pelvis", "root_m" },
                new string[] { "spine2", "spine_03", "chest", "upperchest", "spine1", "spine_02", "spine", "chest_m", "spine1_m" },
                new string[] { "head", "head_m", "head1_m" },
                new string[] { "leftarm", "upperarm_l", "l_upperarm", "leftupperarm", "arm_l", "upperarm.l", "shoulder_l" },
                new string[] { "leftforearm", "lowerarm_l", "forearm_l", "l_forearm", "leftlowerarm", "forearm.l", "elbow_l" },
                new string[] { "lefthand", "hand_l", "l_hand", "hand.l", "wrist_l" },
                new string[] { "rightarm", "upperarm_r", "r_upperarm", "rightupperarm", "arm_r", "upperarm.r", "shoulder_r" },
                new string[] { "rightforearm", "lowerarm_r", "forearm_r", "r_forearm", "rightlowerarm", "forearm.r", "elbow_r" },
                new string[] { "righthand", "hand_r", "r_hand", "hand.r", "wrist_r" },
                new string[] { "leftupleg", "thigh_l", "upperleg_l", "l_thigh", "leftupperleg", "thigh.l", "hip_l" },
                new string[] { "leftleg", "calf_l", "lowerleg_l", "l_calf", "leftlowerleg", "shin_l", "shin.l", "knee_l" },
                new string[] { "leftfoot", "foot_l", "l_foot", "ankle_l", "foot.l", "ankle_l" },
                new string[] { "rightupleg", "thigh_r", "upperleg_r", "r_thigh", "rightupperleg", "thigh.r", "hip_r" },
                new string[] { "rightleg", "calf_r", "lowerleg_r", "r_calf", "rightlowerleg", "shin_r", "shin.r", "knee_r" },
                new string[] { "rightfoot", "foot_r", "r_foot", "ankle_r", "foot.r", "ankle_r" }
            };
            s_humanKnown = new Dictionary<int, bool>();
            s_clipSeen = new HashSet<nint>();
            // Four handle slots, all zero until something fills them.
            g_scream = new nint[4];
            s_screamRnd = new Random();
            s_lastF = -1;
            s_lastM = -1;
            g_screamForce = -1;
            g_screamPicked = -1;
            g_texPool = new Dictionary<(int, int), List<nint>>();
            // COM identifiers named after DirectWrite, Direct2D and WIC interfaces, the WIC
            // factory class and two pixel formats. The two pixel-format GUIDs differ only in their
            // final byte.
            IID_IDWriteFactory = new Guid("b859ee5a-d838-4b5b-a2e8-1adc7d93db48");
            IID_ID2D1Factory = new Guid("06152247-6f50-465a-9245-118bfd3b6007");
            CLSID_WICImagingFactory = new Guid("cacaf262-9370-4615-a13b-9f5539da4c0a");
            IID_IWICImagingFactory = new Guid("ec5ec8a9-c395-4314-9c77-54d7a935ff70");
            GUID_WICPixelFormat32bppPBGRA = new Guid("6fddc324-4e03-4bfe-b185-3d77768dc910");
            GUID_WICPixelFormat32bppBGRA = new Guid("6fddc324-4e03-4bfe-b185-3d77768dc90f");
            g_themeRoots = new List<nint>();
            g_themeOn = new Dictionary<int, bool>();
            g_themeScan = -100;
            // Matches a whole string made only of two whole numbers joined by a slash, with
            // optional whitespace around each part. "3/10" and " 12 / 40 " match, while "3/" and
            // "3 of 10" do not.
            s_counter = new Regex(@"^\s*\d+\s*/\s*\d+\s*$");
            g_themedOnce = new HashSet<int>();
            g_preThemeAt = -1;
            g_viewerTags = new List<ViewerTag>();
            // With no backing collection given, BlockingCollection uses a ConcurrentQueue, so draw
            // jobs are taken out in the order they were added.
            s_drawJobs = new BlockingCollection<Action>();
            s_drawLock = new object();
            g_wheelVis = new Dictionary<int, bool>();
            g_wheels = new List<nint>();
            g_wheelScan = -100;
            g_wheelIcons = new Dictionary<string, nint>();
            // Pairs of keyword and icon name, where several keywords share one icon. For example
            // "baseball" and "bat" both give "bat", and "crate", "tub" and "box" all give
            // "basket".
            s_iconMap = new (string, string)[]
            {
                ("sponge", "sponge"), ("mop", "mop"), ("bat", "bat"), ("baseball", "bat"),
                ("tablet", "tablet_scanner"), ("scanner", "tablet_scanner"), ("paper", "paper_bin"), ("bin", "paper_bin"),
                ("trash", "trash_bag"), ("garbage", "trash_bag"), ("bag", "trash_bag"), ("crate", "basket"),
                ("basket", "basket"), ("tub", "basket"), ("box", "basket"), ("none", "none"),
                ("empty", "none"), ("hand", "none"), ("cancel", "none")
            };
            g_wheelAnimT0 = -1;
            g_wheelKeep = new List<(nint, float)>();
            g_wheelScaleKeep = new List<nint>();
            g_lang = "en";
            s_actionTextsAt = -100;
            g_toasts = new List<Toast>();
            kEvroniaMark = new float[]
            {
                0f, 63.06f, 174.26f, 1f, 158.87f, 117.7f, 1f, 115.01f, 92.33f, 1f, 88.54f, 77.01f, 1f, 88.52f, 138.02f, 1f,
                62.21f, 154.09f, 1f, 62.17f, 62.79f, 2f, 62.75f, 57.06f, 64.66f, 52f, 69.72f, 48.91f, 2f, 74.78f, 45.82f,
                82.53f, 44.61f, 88.36f, 47.93f, 1f, 157.71f, 87.44f, 1f, 186.03f, 103.43f, 2f, 191.06f, 106.27f, 194.71f,
                110.25f, 195.27f, 115.76f, 2f, 195.83f, 121.27f, 194.11f, 127.56f, 189.08f, 130.44f, 1f, 135.99f, 160.8f,
                1f, 95.23f, 184.67f, 2f, 72.53f, 197.96f, 50.62f, 211.81f, 29.19f, 227f, 1f, 6.49f, 243.08f, 2f, 3.11f,
                240.57f, 0f, 237.12f, 0f, 232.44f, 1f, 0.1f, 42.59f, 2f, 0.11f, 19.82f, 22.72f, -0.04f, 43.88f, 0f, 1f,
                134.56f, 0.16f, 2f, 160.13f, 0.2f, 183.89f, 10.04f, 204.11f, 25.18f, 2f, 243.77f, 54.89f, 261.37f,
                105.69f, 248.76f, 153.79f, 2f, 238.59f, 192.59f, 209.54f, 223.94f, 171.89f, 237.51f, 2f, 160.07f, 241.77f,
                147.94f, 244.46f, 135.16f, 244.46f, 1f, 36.75f, 244.51f, 1f, 75.94f, 219.74f, 1f, 81.86f, 218.93f, 1f,
                132.34f, 218.76f, 2f, 183.71f, 218.59f, 228.03f, 173.7f, 226.34f, 119.15f, 2f, 224.79f, 69.3f, 182.42f,
                26.04f, 133.24f, 25.96f, 1f, 47.3f, 25.82f, 2f, 36.2f, 25.8f, 26.69f, 34.62f, 26.68f, 46f, 1f, 26.63f,
                197.24f, 1f, 63.03f, 174.24f, 3f
            };
            kEvroniaWord = new float[]
            {
                0f, 644.93f, 168.99f, 2f, 637.89f, 153.19f, 638.13f, 135.98f, 644.04f, 120.24f, 2f, 652.86f, 96.75f,
                678.34f, 84.56f, 702.05f, 92.23f, 2f, 708.82f, 94.42f, 713.91f, 98.56f, 719.17f, 103.33f, 1f, 719.12f,
                54.85f, 1f, 749.59f, 49.69f, 1f, 749.67f, 194.12f, 1f, 720.34f, 194.44f, 1f, 719.69f, 182.7f, 2f, 712.06f,
                191.69f, 702.51f, 196.48f, 690.77f, 196.93f, 2f, 671.26f, 197.67f, 653.24f, 187.68f, 644.92f, 168.99f, 3f,
                0f, 715.68f, 160.32f, 2f, 721f, 151.03f, 721.01f, 140.43f, 717.64f, 131.04f, 2f, 714.54f, 122.41f,
                707.31f, 116.33f, 698.82f, 115.13f, 2f, 690.11f, 113.9f, 680.85f, 117.1f, 675.81f, 124.76f, 2f, 668.86f,
                135.32f, 668.45f, 148.89f, 674.61f, 159.96f, 2f, 678.77f, 167.44f, 686.86f, 171.46f, 695.18f, 171.67f, 2f,
                702.82f, 171.86f, 711.29f, 168f, 715.69f, 160.33f, 3f, 0f, 1088.37f, 194.23f, 1f, 1053.24f, 194.33f, 1f,
                1026.98f, 155.41f, 1f, 1016.3f, 166.76f, 1f, 1015.99f, 194.4f, 1f, 986.01f, 194.24f, 1f, 985.96f, 54.93f,
                1f, 1016f, 49.93f, 1f, 1016.25f, 130.53f, 1f, 1051.23f, 92.26f, 1f, 1086.8f, 92.74f, 1f, 1048.16f,
                135.46f, 1f, 1081.41f, 184.18f, 1f, 1088.37f, 194.23f, 3f, 0f, 608.12f, 162.73f, 1f, 623.42f, 181.83f,
                2f, 619.74f, 184.8f, 615.81f, 188.35f, 611.23f, 190.43f, 2f, 585.49f, 202.14f, 548.48f, 199.25f, 532.9f,
                172.62f, 2f, 526.43f, 161.56f, 524.75f, 148.86f, 526.01f, 136.49f, 2f, 529.05f, 106.68f, 554.01f, 87.45f,
                583.43f, 90.03f, 2f, 607.13f, 92.11f, 625.7f, 108.4f, 628.3f, 132.63f, 2f, 629f, 139.15f, 628.95f,
                145.42f, 628.73f, 152.77f, 1f, 556.02f, 153f, 2f, 557.27f, 161.75f, 562.86f, 167.51f, 570.42f, 170.23f,
                2f, 583.19f, 174.82f, 596.9f, 172.33f, 608.12f, 162.73f, 3f, 0f, 599.64f, 133.2f, 2f, 599.3f, 127.04f,
                597.39f, 121.6f, 592.47f, 118.04f, 2f, 583.71f, 111.7f, 571.36f, 111.96f, 562.93f, 118.95f, 2f, 558.66f,
                122.49f, 556.65f, 127.85f, 556.04f, 133.27f, 1f, 599.65f, 133.2f, 3f, 0f, 846.99f, 162.8f, 1f, 862.17f,
                181.91f, 2f, 838.37f, 203.8f, 789.03f, 202.87f, 771.88f, 172.53f, 2f, 761.03f, 153.33f, 761.92f, 128.81f,
                774.53f, 110.74f, 2f, 786f, 94.32f, 805.8f, 88.03f, 825.13f, 90.44f, 2f, 846.83f, 93.15f, 863.36f,
                108.42f, 866.61f, 130.14f, 2f, 867.74f, 137.66f, 867.72f, 145.12f, 867.04f, 152.83f, 1f, 795f, 152.94f,
                2f, 796.33f, 161.91f, 802.07f, 167.82f, 809.94f, 170.49f, 2f, 822.5f, 174.74f, 836.17f, 172.19f, 846.98f,
                162.78f, 3f, 0f, 838.32f, 133.19f, 2f, 838.36f, 121.18f, 829.66f, 114.25f, 819.18f, 113.56f, 2f, 806.77f,
                112.74f, 796.07f, 120.27f, 794.91f, 133.23f, 1f, 838.32f, 133.19f, 3f, 0f, 525.81f, 92.39f, 1f, 507.91f,
                136.93f, 1f, 484.08f, 194.26f, 1f, 454.87f, 194.32f, 1f, 412.91f, 92.65f, 1f, 445.02f, 92.41f, 1f,
                469.7f, 159.62f, 1f, 494.46f, 92.39f, 1f, 525.81f, 92.39f, 3f, 0f, 957.49f, 160.02f, 1f, 974.04f,
                179.36f, 2f, 952.98f, 204.8f, 905.07f, 202.76f, 886.2f, 173.43f, 2f, 877.69f, 160.22f, 876.25f, 144.05f,
                879.8f, 128.97f, 2f, 884.32f, 109.77f, 898.65f, 96.32f, 917.64f, 91.67f, 2f, 937.63f, 86.78f, 958.65f,
                91.59f, 973.04f, 106.7f, 1f, 957.48f, 126.35f, 2f, 947.31f, 114.28f, 928.9f, 110.89f, 917.05f, 122.21f,
                2f, 905.52f, 133.22f, 906.09f, 152.47f, 916.31f, 164.06f, 2f, 928.61f, 175.08f, 946.24f, 173.14f, 957.5f,
                160.02f, 3f, 0f, 351.29f, 194.19f, 1f, 321.04f, 194.34f, 1f, 320.96f, 54.91f, 1f, 351.13f, 49.79f, 1f,
                351.29f, 194.19f, 3f, 0f, 402.47f, 193.86f, 1f, 372.21f, 194.31f, 1f, 372.21f, 92.55f, 1f, 402.5f,
                92.28f, 1f, 402.47f, 193.86f, 3f, 0f, 386.76f, 81.28f, 2f, 376.22f, 81.01f, 369.62f, 72.85f, 369.89f,
                63.83f, 2f, 370.17f, 54.2f, 378f, 47.01f, 388.17f, 47.51f, 2f, 398.34f, 48.01f, 404.63f, 55.65f, 404.51f,
                64.88f, 2f, 404.39f, 74.11f, 396.95f, 81.54f, 386.76f, 81.28f, 3f
            };
            g_floorHidden = new List<nint>();
            g_roofColliders = new List<nint>();
            kStairSides = new int[,] { { 0, -1, 1, 0 }, { 0, 1, -1, 0 }, { 1, 0, 0, 1 } };
            // Eight RGB rows with every channel between 0 and 1, stored in a rectangular array, so
            // one colour is read as kWheelPal[i, 0], [i, 1] and [i, 2].
            kWheelPal = new double[,]
            {
                { 0.8, 0.26, 0.22 }, { 0.93, 0.55, 0.2 }, { 0.95, 0.76, 0.3 }, { 0.38, 0.62, 0.36 },
                { 0.18, 0.55, 0.54 }, { 0.27, 0.42, 0.7 }, { 0.55, 0.3, 0.56 }, { 0.92, 0.44, 0.52 }
            };
        }

        /// <summary>
        /// Worked value: at x = 0 the first sine is 0 and the second is sin(1.3), about 0.964, so
        /// the result is about 338.7.
        /// </summary>
        internal static double SwayOffset(double x)
        {
            // Two sine waves with periods of about 299 and 110 units of x, so the result stays
            // between 307 and 353 (330 ± 23). The 1.3 only shifts the phase of the second wave.
            return 330 + 14 * Math.Sin(x * 0.021) + 9 * Math.Sin(x * 0.057 + 1.3);
        }

        /// <summary>
        /// Narrows both coordinates from double to float, so digits beyond float precision are
        /// dropped.
        /// </summary>
        internal static PointF ToPointF(double px, double py)
        {
            return new PointF((float)px, (float)py);
        }

        // ---- glTF / .glb reader ----
        // resolves an accessor to its float components, given the owning view
        static float[] ReadAccessorFloats(int acc, int comps, ref GlbContext o)
        {
            // The start byte is binStart plus the bufferView's byteOffset plus the accessor's
            // byteOffset, with a missing offset counting as 0. Elements sit stride bytes apart and
            // components 4 bytes apart, so every component is read as a 4-byte float. Without
            // byteStride the data is taken as packed at comps*4 bytes per element. Example: with
            // comps 3 and no stride, element 2 component 1 is read at off + 2*12 + 4 = off + 28.
            var ac = o.accessors[acc];
            var count = ac.GetProperty("count").GetInt32();
            var view = o.views[ac.GetProperty("bufferView").GetInt32()];
            var off = o.binStart + (view.TryGetProperty("byteOffset", out var vo) ? vo.GetInt32() : 0)
                      + (ac.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0);
            var stride = view.TryGetProperty("byteStride", out var st) ? st.GetInt32() : comps * 4;
            // A new array is allocated on each call, so callers can change the result in place
            // without touching the source buffer or another caller's copy.
            var r = new float[count * comps];
            for (var i = 0; i < count; i++)
            {
                for (var k = 0; k < comps; k++)
                {
                    r[i * comps + k] = BitConverter.ToSingle(o.b, off + i * stride + k * 4);
                }
            }
            return r;
        }

        static int[] ReadIndices(int acc, ref GlbContext o)
        {
            // Index width follows the glTF componentType. 5125 reads 4-byte unsigned ints, 5123
            // reads 2-byte unsigned shorts, and any other value reads one byte per index. Indices
            // are taken as packed, since no byteStride is read, and the offset is built the same
            // way as in ReadAccessorFloats.
            var ac = o.accessors[acc];
            var count = ac.GetProperty("count").GetInt32();
            var ct = ac.GetProperty("componentType").GetInt32();
            var view = o.views[ac.GetProperty("bufferView").GetInt32()];
            var off = o.binStart + (view.TryGetProperty("byteOffset", out var vo) ? vo.GetInt32() : 0)
                      + (ac.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0);
            var r = new int[count];
            for (var i = 0; i < count; i++)
            {
                r[i] = ct == 5125 ? (int)BitConverter.ToUInt32(o.b, off + i * 4)
                     : ct == 5123 ? BitConverter.ToUInt16(o.b, off + i * 2)
                     : o.b[off + i];
            }
            return r;
        }

        // baseColorTexture -> raw embedded image bytes (png/jpg)
        static byte[] ReadBaseColorImage(int material, ref GlbContext o)
        {
            // Returns null when the material index is negative, the file has no materials, the
            // material has no baseColorTexture, or the image has no bufferView. Otherwise it
            // follows the texture index to texture.source, then to the images entry and its
            // bufferView, and copies byteLength bytes from binStart plus the view's byteOffset.
            // The image format is not checked.
            if (material < 0 || !o.j.TryGetProperty("materials", out var ms))
            {
                return null;
            }
            var m = ms[material];
            if (!m.TryGetProperty("pbrMetallicRoughness", out var pbr) || !pbr.TryGetProperty("baseColorTexture", out var tex))
            {
                return null;
            }
            var ti = tex.GetProperty("index").GetInt32();
            var si = o.j.GetProperty("textures")[ti].GetProperty("source").GetInt32();
            var img = o.j.GetProperty("images")[si];
            if (!img.TryGetProperty("bufferView", out var bvIdx))
            {
                return null;
            }
            var iv = o.views[bvIdx.GetInt32()];
            var off = o.binStart + (iv.TryGetProperty("byteOffset", out var bo) ? bo.GetInt32() : 0);
            var len = iv.GetProperty("byteLength").GetInt32();
            var data = new byte[len];
            Buffer.BlockCopy(o.b, off, data, 0, len);
            return data;
        }

        static float[] ReadBaseColor(int material, ref GlbContext o)
        {
            // Falls back to opaque white {1, 1, 1, 1} when there is no material, no
            // baseColorFactor, or a factor whose length is not 4. Every return path gives a fresh
            // four-element array.
            if (material < 0 || !o.j.TryGetProperty("materials", out var ms))
            {
                return new[] { 1f, 1f, 1f, 1f };
            }
            var m = ms[material];
            if (m.TryGetProperty("pbrMetallicRoughness", out var pbr) && pbr.TryGetProperty("baseColorFactor", out var cf) && cf.GetArrayLength() == 4)
            {
                return new[] { cf[0].GetSingle(), cf[1].GetSingle(), cf[2].GetSingle(), cf[3].GetSingle() };
            }
            return new[] { 1f, 1f, 1f, 1f };
        }

        // the node hierarchy is NOT always flat — meshes may be nested under
        // scale/rotate nodes, so accumulate the world transform down the tree.
        static void CollectNodeMeshes(int node, double[] parent, ref GlbContext o)
        {
            // Each call combines the parent matrix with this node's own matrix. It uses the result
            // both for this node's mesh and as the parent of every child, so transforms compound
            // down the tree. Parts are added to o.parts depth first, with a node's primitives
            // before those of its children.
            var n = o.nodes[node];
            var world = MultiplyMatrix(parent, nodeMatrix(n));
            if (n.TryGetProperty("mesh", out var mIdx))
            {
                var mesh = o.meshes[mIdx.GetInt32()];
                foreach (var prim in mesh.GetProperty("primitives").EnumerateArray())
                {
                    // A primitive with no mode is kept, since an absent mode means triangles in
                    // glTF. Any explicit mode other than 4 is skipped.
                    if (prim.TryGetProperty("mode", out var md) && md.GetInt32() != 4)
                    {
                        continue;
                    } // triangles only
                    var attr = prim.GetProperty("attributes");
                    var pp = new GlbPart { pos = ReadAccessorFloats(attr.GetProperty("POSITION").GetInt32(), 3, ref o) };
                    if (attr.TryGetProperty("NORMAL", out var ni))
                    {
                        pp.nrm = ReadAccessorFloats(ni.GetInt32(), 3, ref o);
                    }
                    if (attr.TryGetProperty("TEXCOORD_0", out var ti))
                    {
                        // The loop starts at 1 and steps by 2, so only the second component of
                        // each UV pair is flipped to 1 - v, for example 0.25 becomes 0.75.
                        pp.uv = ReadAccessorFloats(ti.GetInt32(), 2, ref o);
                        for (var q = 1; q < pp.uv.Length; q += 2)
                        {
                            pp.uv[q] = 1 - pp.uv[q];
                        }
                    }
                    var vc = pp.pos.Length / 3;
                    // Without an indices accessor the vertices are used in order 0..vc-1, so each
                    // run of three consecutive vertices forms a triangle. vc is the position count
                    // divided by 3.
                    pp.idx = prim.TryGetProperty("indices", out var ii) ? ReadIndices(ii.GetInt32(), ref o) : Enumerable.Range(0, vc).ToArray();
                    var mat = prim.TryGetProperty("material", out var pm) ? pm.GetInt32() : -1;
                    // The image may be null while the colour is always set, so a part can carry a
                    // colour with no texture.
                    pp.image = ReadBaseColorImage(mat, ref o);
                    pp.color = ReadBaseColor(mat, ref o);
                    // bake world transform into vertices
                    for (var v = 0; v < vc; v++)
                    {
                        // x, y and z are copied out before any slot is overwritten, because each
                        // new coordinate needs all three old ones. The matrix is read
                        // column-major: elements 0, 4 and 8 weight x, y and z for the new x, and
                        // 12, 13 and 14 add the translation.
                        double x = pp.pos[v * 3], y = pp.pos[v * 3 + 1], z = pp.pos[v * 3 + 2];
                        pp.pos[v * 3] = (float)(world[0] * x + world[4] * y + world[8] * z + world[12]);
                        pp.pos[v * 3 + 1] = (float)(world[1] * x + world[5] * y + world[9] * z + world[13]);
                        pp.pos[v * 3 + 2] = (float)(world[2] * x + world[6] * y + world[10] * z + world[14]);
                        if (pp.nrm != null)
                        {
                            x = pp.nrm[v * 3]; y = pp.nrm[v * 3 + 1]; z = pp.nrm[v * 3 + 2];
                            // Normals use the same upper 3×3 without the translation and are then
                            // scaled to length 1. A length below 1e-9 is replaced by 1, which
                            // avoids dividing by zero and leaves a near-zero normal unchanged.
                            double nx = world[0] * x + world[4] * y + world[8] * z;
                            double ny = world[1] * x + world[5] * y + world[9] * z;
                            double nz = world[2] * x + world[6] * y + world[10] * z;
                            var mag = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                            if (mag < 1e-9)
                            {
                                mag = 1;
                            }
                            pp.nrm[v * 3] = (float)(nx / mag);
                            pp.nrm[v * 3 + 1] = (float)(ny / mag);
                            pp.nrm[v * 3 + 2] = (float)(nz / mag);
                        }
                    }
                    o.parts.Add(pp);
                }
            }
            if (n.TryGetProperty("children", out var ch))
            {
                foreach (var c in ch.EnumerateArray())
                {
                    // Children receive this node's world matrix, not the parent's, which is how
                    // nested offsets accumulate.
                    CollectNodeMeshes(c.GetInt32(), world, ref o);
                }
            }
        }

        // labels wider than 140 at 28 pt are wrapped onto several lines
        internal static List<string> WrapLabel(string k)
        {
            // Text measuring 140 or less at size 28 stays as a single line, and only wider text
            // goes through ldWrap with the same size and limit.
            if (!(ldWidth(k, true, 28) > 140))
            {
                return new List<string> { k };
            }
            return ldWrap(k, true, 28, 140);
        }

        // widest wrapped line plus padding, never below 60
        internal static double MeasureLabelWidth(string k)
        {
            // Takes the widest wrapped line, adds 40 and keeps at least 60. A widest line of 15
            // gives 60, and one of 130 gives 170.
            return Math.Max(60, WrapLabel(k).Max(l => ldWidth(l, true, 28)) + 40);
        }

        /// <summary>
        /// Keeps a 48-bit state: multiply by 25214903917, add 11, then mask with 2^48 - 1. The
        /// ulong product may wrap, but the masked low 48 bits are unaffected. Dividing by 2^48 maps
        /// the state into [0, 1). Example: from a state of 0 the next state is 11 and the result is
        /// 11 / 2^48, about 3.9e-14.
        /// </summary>
        static double NextRandom(ref LcgState a)
        {
            a.x48 = (25214903917ul * a.x48 + 11) & 281474976710655;
            return a.x48 / 281474976710656.0;
        }

        // a toast needs enough width for the message, scaled with its text size
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static float MeasureToastWidth(ref ToastItem a)
        {
            // With a name, the name is the first line and the title the second; without one, the
            // title alone is the first line. The first line is measured at 44 × kToastPx and the
            // second at 30 × kToastPx, each capped at 906. The widest plus 8 is then divided by
            // kToastPx. Empty lines are skipped, so with neither name nor title the width is 8 /
            // kToastPx.
            var line1 = string.IsNullOrEmpty(a.name) ? a.title : a.name;
            var line2 = string.IsNullOrEmpty(a.name) ? null : a.title;
            var maxW = 906.0;
            var widest = 0.0;
            for (var q = 0; q < 2; q++)
            {
                var line = q == 0 ? line1 : line2;
                if (string.IsNullOrEmpty(line))
                {
                    continue;
                }
                widest = Math.Max(widest, Math.Min(maxW, toastMeasure(line, (q == 0 ? 44 : 30) * kToastPx)));
            }
            return (float)((widest + 8) / kToastPx);
        }

        /// <summary>
        /// A mutable per-object record: a handle plus its start position, rise, phase and gravity
        /// flag, all starting at zero or false.
        /// </summary>
        sealed class AnomalyBody
        {
            public nint Handle;
            public Vec3 start;
            public float rise;
            public float phase;
            public bool gravity;
        }

        /// <summary>
        /// Per-object record with separate game-object and rigid-body handles. eatAt starts at -1
        /// instead of 0, while startAt, started, product and pid keep their type defaults.
        /// </summary>
        sealed class BlackHoleBody
        {
            public nint GameObject;
            public nint RigidBody;
            public Vec3 StartPos;
            public double eatAt = -1;
            public bool product;
            public double startAt;
            public bool started;
            public int pid;
        }

        sealed partial class BkPiece
        {
            public nint transform;
            public nint raw;
            public bool hidden;
        }
    }
}
