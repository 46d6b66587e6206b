/*
 * Helpers for a plugin that runs inside an IL2CPP Unity game and reaches the game's engine through
 * class handles, method lookups and raw argument pointers. storeFrame anchors a flat frame on the
 * shop-name text, with u running forward, v to the side and a floor height. scanStore uses that
 * frame to probe a grid of cells with raycasts, box overlaps and linecasts, then flood-fills the
 * cells that can be reached. The resulting StoreScan is read and edited by logScan, keepClear,
 * rectIs, rectSet, openAt and siteFree. Other paths draw GDI+ pictures into PNG bytes, turn them
 * into Texture2D objects and lit materials, and build cubes, signs and barriers from them. Native
 * calls report failure through the shared g_failed flag, which callers clear before or after the
 * calls they mean to check.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.Json;

namespace VelleLix
{
    public static partial class GameBridge
    {
        /* Logs every mesh from outside the plugin that reaches into the
           cell block box. */
        private static void roomIntruders()
        {
            var lo = stPoint(RoomMinX,-kDown,kRoomZ0); var hi = stPoint(kLand,kRoomH-kDown,kRoomZ1);
            // The mapped corners can come out swapped on any axis, so the box is rebuilt from the
            // per-axis minimum and maximum.
            var mn = MakeVec(MathF.Min(lo.x,hi.x),MathF.Min(lo.y,hi.y),MathF.Min(lo.z,hi.z));
            var mx = MakeVec(MathF.Max(lo.x,hi.x),MathF.Max(lo.y,hi.y),MathF.Max(lo.z,hi.z));
            int n=0;
            foreach (var m in objectsOf("UnityEngine.MeshRenderer")) {
                // Renderers with no bounds are skipped, and so are those whose half width along x
                // is over 100.
                if(!boundsOf(ClassHandles.Renderer,m,out var c, out var e) || e.x>100f) continue;
                // This is a box overlap test: a mesh is skipped when its bounds lie wholly on one
                // side of the box on any axis. For example, with c.x=5, e.x=1 and mx.x=3, the left
                // edge 4 is past 3, so the mesh is skipped.
                if(c.x+e.x<mn.x||c.x-e.x>mx.x||c.y+e.y<mn.y||c.y-e.y>mx.y||c.z+e.z<mn.z||c.z-e.z>mx.z) continue;
                string nm=goName(m);
                // Meshes with these names are not counted as foreign.
                if(nm=="Cube"||nm=="Cylinder"||nm=="Sphere"||nm=="Capsule"||nm=="Quad"||nm=="text"||nm.StartsWith("evronia")) continue;
                // n counts every foreign mesh, but only the first 12 are logged, so the total on
                // the closing line can be larger than the number of lines shown.
                if(n++<12) ld_log($"station: in the cell block: '{nm}' bottom {fixed2(c.y-e.y)} centre ({fixed2(c.x)}, {fixed2(c.z)}) half ({fixed2(e.x)}, {fixed2(e.z)})");
            }
            ld_log($"station: {n} foreign meshes reach into the cell block");
        }

        private static nint animatorK() { return klassOf("UnityEngine.AnimationModule.dll","UnityEngine","Animator"); }

        /// <summary>
        /// Reduces a bone name to a key for matching. It lowercases the name, keeps only the part
        /// after the last colon, strips the listed prefixes in array order (more than one can go),
        /// then removes spaces. For example, "Bip01 L UpperArm" becomes "lupperarm".
        /// </summary>
        private static string boneKey(string n)
        {
            var k = n.ToLowerInvariant();
            int c = k.LastIndexOf(':'); if (c >= 0) k = k.Substring(c + 1);
            foreach (var p in new[] { "mixamorig", "bip001 ", "bip01 ", "def-", "b_" })
                { if (k.StartsWith(p)) k = k.Substring(p.Length); }
            return k.Replace(" ", "");
        }
        /// <summary>
        /// The conjugate, which is the inverse rotation for a unit quaternion.
        /// </summary>
        private static Quat qconj(Quat a) { return new Quat(-a.x, -a.y, -a.z, a.w); }

        /// <summary>
        /// Spherical interpolation from a (u=0) to b (u=1), always normalised on return.
        /// </summary>
        private static Quat qslerp(Quat a, Quat b, float u)
        {
            float d = a.x*b.x+a.y*b.y+a.z*b.z+a.w*b.w;
            // q and -q are the same rotation, so b is flipped when needed to take the shorter arc.
            if (d < 0) { d = -d; b = new Quat(-b.x, -b.y, -b.z, -b.w); }
            float wa, wb;
            // When the quaternions are almost parallel, sin(th) is near zero, so a linear blend is
            // used instead; the normalisation below corrects its length.
            if (d < 0.9995f) {
                float th = MathF.Acos(d), so = MathF.Sin(th);
                wa = MathF.Sin((1 - u) * th) / so; wb = MathF.Sin(u * th) / so;
            } else { wa = 1 - u; wb = u; }
            var r = new Quat(wa*a.x+wb*b.x, wa*a.y+wb*b.y, wa*a.z+wb*b.z, wa*a.w+wb*b.w);
            float m = MathF.Sqrt(r.x*r.x+r.y*r.y+r.z*r.z+r.w*r.w);
            // This keeps a near-zero result from being divided by zero.
            if (m < 1e-6f) m = 1;
            return new Quat(r.x/m, r.y/m, r.z/m, r.w/m);
        }

        /// <summary>
        /// Rotates v by the product q·v·q*. This is correct only for a unit q.
        /// </summary>
        private static Vec3 qrot(Quat q, Vec3 v)
        {
            var r = QuatMultiply(QuatMultiply(q, new Quat(v.x, v.y, v.z, 0)), qconj(q));
            return new Vec3(r.x, r.y, r.z);
        }

        /// <summary>
        /// Shortest-arc rotation from direction a to direction b. Normalising (a×b, 1+a·b) gives
        /// the half-angle quaternion directly, with no trigonometry.
        /// </summary>
        private static Quat qFromTo(Vec3 a, Vec3 b)
        {
            a = NormalizeVec(a); b = NormalizeVec(b);
            float d = a.x*b.x + a.y*b.y + a.z*b.z;
            if (d < -0.9999f) {                                   // opposite, so pick any axis
                // The axis must be perpendicular to a. Crossing with the x axis fails when a is
                // nearly along x, so the y axis is used then. For example, a=(1,0,0) gives axis
                // (0,0,1), a half turn with w=0.
                var ax = NormalizeVec(MathF.Abs(a.x) < 0.9f ? cross(a, new Vec3(1,0,0)) : cross(a, new Vec3(0,1,0)));
                return new Quat(ax.x, ax.y, ax.z, 0);
            }
            var c = cross(a, b);
            float w = 1 + d, n = MathF.Sqrt(c.x*c.x + c.y*c.y + c.z*c.z + w*w);
            return new Quat(c.x/n, c.y/n, c.z/n, w/n);
        }

        /* Turns 'up0' onto 'up1', then twists about 'up1' so that the part of
           'side0' across 'up1' lines up with the part of 'side1' across it. */
        private static Quat qFrame(Vec3 up0, Vec3 side0, Vec3 up1, Vec3 side1)
        {
            var tw = qFromTo(up0, up1);
            var t = qrot(tw, side0);
            var uh = NormalizeVec(up1);
            // Removes from t its component along up1, leaving its projection on the plane across
            // up1. b does the same for side1.
            var a = SubtractVec(t, ScaleVec(uh, t.x*uh.x+t.y*uh.y+t.z*uh.z));
            var b = SubtractVec(side1, ScaleVec(uh, side1.x*uh.x+side1.y*uh.y+side1.z*uh.z));
            // The twist about up1 is composed after tw, so tw is applied first, as the product
            // order in qrot implies.
            return QuatMultiply(qFromTo(a, b), tw);
        }

        /// <summary>
        /// One step of a Verlet particle rag: inertia plus gravity, then repeated passes that
        /// restore edge lengths and keep points above the floor.
        /// </summary>
        private static void ragStep(RagState r, float dt)
        {
            int n = kEdges.GetLength(0);
            for (int k=0; k<RagPointCount; k++) {
                // The velocity is implied by the last step's motion and damped to 98.5% each step.
                var v = ScaleVec(SubtractVec(r.points[k], r.prevPoints[k]), 0.985f);
                r.prevPoints[k] = r.points[k];
                // Gravity enters as acceleration times dt squared, the Verlet position term.
                r.points[k] = AddVec(AddVec(r.points[k], v), MakeVec(0,-9.8f*dt*dt,0));
            }
            // Ten relaxation passes. More passes make the edges stiffer; fewer let them stretch.
            for (int it=0; it<10; it++) {
                for (int i=0; i<n; i++) {
                    int a=kEdges[i,0], b=kEdges[i,1];
                    // Near-coincident points are skipped, because l is a divisor below.
                    var d=SubtractVec(r.points[b], r.points[a]); float l=VecLength(d); if (l<1e-5f) continue;
                    // Each end moves half of the error. For example, with length 1.2 and rest
                    // length 1.0, each end moves 0.1 toward the other.
                    var c=ScaleVec(d,0.5f*(l-r.len[i])/l);
                    r.points[a]=AddVec(r.points[a],c); r.points[b]=SubtractVec(r.points[b],c);
                }
                for (int k=0; k<RagPointCount; k++) {
                    // Height above the floor that each point keeps: 0.11 for point 2, 0.10 for
                    // points 0 and 1, 0.05 for the rest.
                    float m = k==2 ? 0.11f : (k==0||k==1 ? 0.10f : 0.05f);
                    float z = r.floor + m;
                    if (r.points[k].y < z) {
                        r.points[k].y = z;
                        // Rewriting prevPoints makes the next implied velocity 55% of the
                        // horizontal motion with no vertical part, so points that touch the floor
                        // slide and slow down.
                        var v=SubtractVec(r.points[k],r.prevPoints[k]); r.prevPoints[k]=SubtractVec(r.points[k],MakeVec(v.x*0.55f,0,v.z*0.55f));
                    }
                }
            }
        }

        // Looks the figure up in screams/gender.json (read once); without an
        // entry the name itself decides.
        private static bool isFemaleFigure(string name)
        {
            // The flag is set before the read, so a missing or unreadable file is not tried again;
            // s_genders then stays null and only the name test applies.
            if (!s_gendersTried) {
                s_gendersTried = true;
                try {
                    s_genders = JsonSerializer.Deserialize<Dictionary<string,string>>(File.ReadAllText(Path.Combine(g_dir ?? "", "screams", "gender.json")));
                } catch { s_genders = null; }
            }
            // Normalises the name. For example, "NPC Old_Woman Variant(Clone)" becomes "old
            // woman", with runs of spaces collapsed.
            var k = (name ?? "").ToLowerInvariant().Trim();
            if (k.StartsWith("npc ")) k = k.Substring(4);
            k = k.Replace("variant","").Replace("(clone)","").Replace('_',' ');
            k = string.Join(" ", k.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            // A file entry overrides the name test, and only the value "F" counts as female.
            if (s_genders != null && s_genders.TryGetValue(k, out var g)) return g == "F";
            return k.Contains("woman") || k.Contains("female") || k.Contains("girl");
        }

        public static void logScan()
        {
            var sc = scanStore(); if (sc == null) return;
            // Finds the bounds of all cells that are not C_OUT. If every cell is C_OUT, maxI stays
            // -1 and nothing is printed.
            int loJ = SCAN_NV, hiJ = -1, maxI = -1;
            for (int i=0;i<SCAN_NU;i++) for (int j=0;j<SCAN_NV;j++) {
                if (sc.cell[i,j] == C_OUT) continue; if (i>maxI) maxI=i; if (j<loJ) loJ=j; if (j>hiJ) hiJ=j; }
            for (int i=0;i<=maxI;i++) {
                var sb = new StringBuilder(SCAN_NV);
                // Each cell's status byte indexes this six-character legend, so status values must
                // stay below 6.
                for (int j=loJ;j<=hiJ;j++) sb.Append(" #o.uc"[sc.cell[i,j]]);
                ld_log(FormattableString.Invariant($"  scan {scanU(i),4:F1} |{sb}|"));
            }
        }

        private static void keepClear(StoreScan sc, Vec3 p, float radius)
        {
            // Cells are compared by the distance from their centre to p, in frame coordinates.
            // Only C_REACHED cells change; openAt still counts C_CLEAR as open, while rectIs
            // asking for C_REACHED fails there.
            float u,v; frameCoords(in sc.frame, p, out u, out v);
            for (int i=0;i<SCAN_NU;i++) for (int j=0;j<SCAN_NV;j++) {
                float du = scanU(i)-u, dv=scanV(j)-v;
                if (sc.cell[i,j]==C_REACHED && du*du+dv*dv < radius*radius) sc.cell[i,j]=C_CLEAR;
            }
        }

        private static bool rectIs(StoreScan sc, float u0, float u1, float v0, float v1, byte want)
        {
            // Both corners must lie on the grid, otherwise the answer is false.
            if (!scanCellOf(u0,v0,out var i0,out var j0) || !scanCellOf(u1,v1,out var i1,out var j1)) return false;
            for (int i=i0;i<=i1;i++) for (int j=j0;j<=j1;j++) {
                float u=scanU(i), v=scanV(j);
                // Only cells whose centres fall inside the rectangle are checked. A rectangle that
                // contains no cell centre passes.
                if (u>=u0 && u<=u1 && v>=v0 && v<=v1 && sc.cell[i,j]!=want) return false;
            }
            return true;
        }
        private static void rectSet(StoreScan sc, float u0, float u1, float v0, float v1, byte to)
        {
            // The whole grid is walked, so a rectangle that runs partly off the grid still sets
            // the cells it covers.
            for (int i=0;i<SCAN_NU;i++) for (int j=0;j<SCAN_NV;j++) {
                float u=scanU(i), v=scanV(j);
                if (u>=u0 && u<=u1 && v>=v0 && v<=v1) sc.cell[i,j]=to;
            }
        }

        private static void settlePendingDisplays(Action done)
        {
            var batch = new PendingDisplayBatch();
            batch.done = done;
            // The batch takes the current pending list and the global is cleared, so displays
            // queued later go to a new list.
            batch.pending = g_pendingDisplays ?? new List<(nint, Vec3, Quat)>();
            g_pendingDisplays = null;
            batch.round = 0;
            every(0.5, 1.4, batch.Step, batch.ReleasePending);
        }

        // -- restocking -------------------------------------------------------

        // Restocks in rounds of up to 40 until two rounds in a row place nothing.
        private static void restockInRounds()
        {
            // The flag stops a second run from starting until the closing callback clears it.
            if (g_restocking) return;
            g_restocking = true;
            int idle = 0;
            every(0.4, 120, _ => {
                // After two idle rounds in a row, the rest of the ticks do nothing; the flag is
                // cleared only when every calls the closing callback.
                if (idle >= 2) return;
                // Any round that places something resets the idle count.
                idle = restockShelves(40) > 0 ? 0 : idle + 1;
            }, () => { g_restocking = false; });
        }

        private static int ColorToArgb(double r, double g, double b, double a)
        {
            // Clamps each channel to the range 0 to 1 and scales it to 0–255. For example, (0.6,
            // 0.42, 0.24, 1) gives 0xFF996B3D. With alpha 255 the int is negative, which is the
            // form Color.FromArgb accepts.
            int c(double x) => (int)Math.Round(Math.Clamp(x,0,1)*255);
            return c(a)<<24 | c(r)<<16 | c(g)<<8 | c(b);
        }

        // -- drawing ---------------------------------------------

        private static byte[] drawPNG(int w, int h, Action<object> draw)
        {
            // Any exception from drawing or encoding is logged and null is returned, which
            // textureFromPNG treats as no data.
            try { return renderPNG(w, h, draw); }
            catch (Exception e) { ld_log("drawPNG: " + e.GetType().Name + ": " + e.Message); return null; }
        }

        // GDI+ draws on a clear 32-bit ARGB bitmap, saved as PNG.
        private static byte[] renderPNG(int w, int h, Action<object> draw)
        {
            using (var bmp=new Bitmap(w,h,System.Drawing.Imaging.PixelFormat.Format32bppArgb)) {
                using (var g=Graphics.FromImage(bmp)) {
                    g.Clear(System.Drawing.Color.Transparent);
                    g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    // The callback receives the Graphics as an object, and each caller casts it
                    // back.
                    draw(g);
                }
                // The bytes are copied out before the bitmap is disposed.
                using (var ms=new MemoryStream()) { bmp.Save(ms,System.Drawing.Imaging.ImageFormat.Png); return ms.ToArray(); }
            }
        }

        // "LDRW" header, width and height, then w*h*4 bytes of pixels.
        private static bool isRawPixels(byte[] png, out int w, out int h)
        {
            w = h = 0;
            if (png == null || png.Length <= 12 || png[0] != 'L' || png[1] != 'D' || png[2] != 'R' || png[3] != 'W') return false;
            // Width and height are read in the machine's byte order, unlike a PNG's big-endian
            // header.
            w = BitConverter.ToInt32(png, 4); h = BitConverter.ToInt32(png, 8);
            // long arithmetic keeps w*h*4 from overflowing int. For example, 100×50 needs at least
            // 20012 bytes.
            return w > 0 && h > 0 && png.Length >= 12L + (long)w * h * 4;
        }

        static nint texture2DClass()
        {
            return klassOf("UnityEngine.CoreModule.dll","UnityEngine","Texture2D");
        }

        // A Texture2D from PNG bytes (ImageConversion.LoadImage) or from the raw "LDRW" form
        // (RGBA32, rows from the bottom); with mipmaps unless t_noMips. A PNG of a size the pool
        // holds reuses a pooled texture. Zero for no data or a failed load.
        static unsafe nint textureFromPNG(byte[] png)
        {
            if (png == null || png.Length == 0) return IntPtr.Zero;
            nint k = texture2DClass(), tex = IntPtr.Zero;
            bool raw = isRawPixels(png, out int w, out int h);
            // A PNG's width and height stand big-endian at bytes 16 and 20, in its IHDR chunk.
            // Only this load's own calls may count as its failure.
            g_failed = false;
            // The pool is keyed by the (width, height) read from the header. For example, bytes 00
            // 00 02 00 give 512.
            if (!raw && png.Length > 24 && g_texPool.TryGetValue((png[16]<<24|png[17]<<16|png[18]<<8|png[19], png[20]<<24|png[21]<<16|png[22]<<8|png[23]), out var pool))
                while (tex == IntPtr.Zero && pool.Count > 0) {
                    // Handles are popped from the end. One whose object is no longer live gives
                    // zero and the next is tried; each popped handle is freed either way.
                    nint ph = pool[pool.Count-1]; pool.RemoveAt(pool.Count-1);
                    tex = live(ph); freeHandle(ref ph, false);
                }
            if (tex == IntPtr.Zero) {
                // 4 is TextureFormat.RGBA32; LoadImage sizes a PNG's texture itself.
                int tw = raw ? w : 2, th = raw ? h : 2, fmt = 4; bool mips = !t_noMips;
                tex = Il2CppNative.il2cpp_object_new(k);
                call(k, tex, ".ctor", 4, "System.Int32,System.Int32,UnityEngine.TextureFormat,System.Boolean",
                     (IntPtr)(&tw), (IntPtr)(&th), (IntPtr)(&fmt), (IntPtr)(&mips));
                // If the constructor fails, zero is returned.
                if (g_failed) return IntPtr.Zero;
            }
            if (raw) {
                // The raw bytes are Color32s as they stand; Apply makes the mipmaps from them.
                nint px = Il2CppNative.il2cpp_array_new(klassOf("UnityEngine.CoreModule.dll","UnityEngine","Color32"), (nuint)(w*h));
                System.Runtime.InteropServices.Marshal.Copy(png, 12, (IntPtr)arrayData(px), w*h*4);
                bool mipsToo = true, noLongerReadable = false;
                call(k, tex, "SetPixels32", 1, "UnityEngine.Color32[]", px);
                call(k, tex, "Apply", 2, "System.Boolean,System.Boolean", (IntPtr)(&mipsToo), (IntPtr)(&noLongerReadable));
                if (!g_failed) return tex;
            } else {
                nint bytes = Il2CppNative.il2cpp_array_new(klassOf("mscorlib.dll","System","Byte"), (nuint)png.Length);
                System.Runtime.InteropServices.Marshal.Copy(png, 0, (IntPtr)arrayData(bytes), png.Length);
                bool markNonReadable = false;
                // The managed bytes are copied into an IL2CPP byte array first. LoadImage returns
                // a boxed bool, and a null or false result counts as failure.
                nint ok = call(klassOf("UnityEngine.ImageConversionModule.dll","UnityEngine","ImageConversion"), IntPtr.Zero,
                               "LoadImage", 3, "UnityEngine.Texture2D,System.Byte[],System.Boolean", tex, bytes, (IntPtr)(&markNonReadable));
                if (ok != IntPtr.Zero && Unbox<bool>(ok)) return tex;
            }
            // On any failed load the texture is destroyed, whether it came from the pool or was
            // newly made.
            ld_log("texture: the picture did not load");
            unityDestroy(tex);
            return IntPtr.Zero;
        }

        // A new material on the first of these shaders the game has; zero, logged once, when none.
        static nint shaderMaterial(params string[] names)
        {
            nint shK = klassOf("UnityEngine.CoreModule.dll","UnityEngine","Shader");
            foreach (var n in names) {
                nint sh = call(shK, IntPtr.Zero, "Find", 1, "System.String", ToIl2CppString(n));
                // g_failed is cleared after each Find, so a lookup that misses does not count
                // against the constructor check below.
                g_failed = false;
                if (sh == IntPtr.Zero) continue;
                nint m = Il2CppNative.il2cpp_object_new(ClassHandles.Material);
                call(ClassHandles.Material, m, ".ctor", 1, "UnityEngine.Shader", sh);
                return g_failed ? IntPtr.Zero : m;
            }
            // The log set is keyed by the first name, so each list of shaders is reported once.
            if (s_loggedMats.Add(names[0])) ld_log("material: no shader " + string.Join(" / ", names));
            return IntPtr.Zero;
        }

        // A lit material of a colour; with a texture, repeated `tiling` times across each face.
        static unsafe nint litMaterial(Color c, nint tex, float tiling)
        {
            // The URP Lit shader is tried first, then Standard.
            nint m = shaderMaterial("Universal Render Pipeline/Lit", "Standard");
            if (m == IntPtr.Zero) return IntPtr.Zero;
            call(ClassHandles.Material, m, "set_color", 1, "UnityEngine.Color", (IntPtr)(&c));
            if (tex != IntPtr.Zero) {
                // The same tiling is used on both axes.
                var s = new Vec2(tiling, tiling);
                call(ClassHandles.Material, m, "set_mainTexture", 1, "UnityEngine.Texture", tex);
                call(ClassHandles.Material, m, "set_mainTextureScale", 1, "UnityEngine.Vector2", (IntPtr)(&s));
            }
            return m;
        }

        static nint woodTexture()
        {
            return textureFromPNG(drawPNG(512,64,o=>{
                var g=(Graphics)o;
                using(var bg=new SolidBrush(System.Drawing.Color.FromArgb(ColorToArgb(0.60,0.42,0.24,1))))
                    g.FillRectangle(bg,0,0,512,64);
                // The fixed seed makes every call draw the same grain and knots.
                var k=new LcgState{ x48=471822UL }; Func<double> r=()=>NextRandom(ref k);
                for(int i=0;i<46;i++){                       // grain lines, running with a sine drift
                    double y0=r()*64, amp=0.6+r()*2.2, phase=r()*6.3;
                    double shade=0.55+r()*0.35;
                    using(var pen=new Pen(System.Drawing.Color.FromArgb(ColorToArgb(0.60*shade,0.42*shade,0.24*shade,0.55)),(float)(0.6+r()*1.6))){
                        var pts=new List<PointF>();
                        // Heights are measured from the bottom of the picture and converted with
                        // 64 - y.
                        pts.Add(new PointF(0,(float)(64-y0)));
                        // Each line is a polyline with a point every 8 px, 65 points in all
                        // including the start.
                        for(int x=8;x<=512;x+=8) pts.Add(new PointF(x,(float)(64-(y0+amp*Math.Sin(x/37.0+phase)))));
                        g.DrawLines(pen,pts.ToArray());
                    }
                }
                using(var dark=new SolidBrush(System.Drawing.Color.FromArgb(ColorToArgb(0.33,0.21,0.11,0.85))))             // knots
                    for(int i=0;i<3;i++){
                        double cx=60+r()*390, cy=12+r()*40, rr=3+r()*4;
                        // Each knot is an ellipse 3.2r wide and 2r tall, centred on (cx, cy).
                        g.FillEllipse(dark,(float)(cx-rr*1.6),(float)(64-(cy+rr)),(float)(rr*3.2),(float)(rr*2));
                    }
                using(var dark=new SolidBrush(System.Drawing.Color.FromArgb(ColorToArgb(0.25,0.16,0.08,0.6))))
                    { g.FillRectangle(dark,0,62,512,2); g.FillRectangle(dark,0,0,512,2); }
            }));
        }

        // Red diagonal stripes on white.
        static nint stripeTexture()
        {
            return textureFromPNG(drawPNG(128,32,o=>{
                var g=(Graphics)o;
                using(var bg=new SolidBrush(System.Drawing.Color.FromArgb(ColorToArgb(0.96,0.96,0.96,1))))
                    g.FillRectangle(bg,0,0,128,32);
                using(var red=new SolidBrush(System.Drawing.Color.FromArgb(ColorToArgb(0.82,0.07,0.05,1))))
                    for(int x=-64;x<128;x+=64)
                        g.FillPolygon(red,new[]{new PointF(x,32),new PointF(x+32,32),new PointF(x+64,0),new PointF(x+32,0)});
            }));
        }

        static nint physicsK() {
            if (s_physicsK == IntPtr.Zero)
                s_physicsK = klassOf("UnityEngine.PhysicsModule.dll","UnityEngine","Physics");
            return s_physicsK;
        }

        static Vec3 framePoint(in StoreFrame s, float u, float v, float up) {
            // u runs along the forward axis, v along the right axis, and up is measured from
            // floorY. The anchor's own height is not used.
            return new Vec3(s.a.x + s.f.x*u + s.r.x*v, s.floorY + up, s.a.z + s.f.z*u + s.r.z*v);
        }

        /// <summary>
        /// The inverse of framePoint on the horizontal plane. It holds because f and r are unit
        /// length and perpendicular; height is dropped.
        /// </summary>
        static void frameCoords(in StoreFrame s, Vec3 p, out float u, out float v) {
            float dx = p.x - s.a.x, dz = p.z - s.a.z;
            u = dx*s.f.x + dz*s.f.z;
            v = dx*s.r.x + dz*s.r.z;
        }

        // The host's own Physics.Raycast.
        static unsafe bool rayHit(Vec3 from, Vec3 dir, float dist, out Vec3 point) {
            point=default;
            // 64 zeroed bytes receive the RaycastHit written through the out parameter.
            var h = stackalloc byte[64]; for (int i=0;i<64;i++) h[i]=0;
            // mask -1 means every layer; 1 is QueryTriggerInteraction.Ignore.
            int mask=-1, q=1;
            var pa = stackalloc void*[6] { &from, &dir, h, &dist, &mask, &q };
            var r = physicsQuery(ref s_raycastM, "Raycast", 6, "UnityEngine.Vector3,UnityEngine.Vector3,UnityEngine.RaycastHit&,System.Single,System.Int32,UnityEngine.QueryTriggerInteraction", pa);
            if(r==IntPtr.Zero || Unbox<byte>(r)==0) return false;
            // The first 12 bytes of the hit are read as the hit point.
            point=*(Vec3*)h; return true;
        }

        /* One static Physics method, looked up once into m and invoked with raw
           argument pointers: its boxed result, or zero when it is missing or throws. */
        static unsafe nint physicsQuery(ref nint m, string name, int argc, string sig, void** args) {
            // The handle is cached through the ref, so each query keeps its own static slot and is
            // looked up once.
            if (m == IntPtr.Zero) m = findMethod(physicsK(), name, argc, sig);
            if (m == IntPtr.Zero) { g_failed = true; return IntPtr.Zero; }
            nint exc = IntPtr.Zero;
            var r = Il2CppNative.il2cpp_runtime_invoke(m, IntPtr.Zero, args, ref exc);
            if (exc != IntPtr.Zero) { g_failed = true; return IntPtr.Zero; }
            return r;
        }

        // Anything solid on the straight line from a to b; triggers do not count.
        static unsafe bool lineBlocked(Vec3 a, Vec3 b) {
            int mask=-1, q=1;
            var pa = stackalloc void*[4] { &a, &b, &mask, &q };
            var r = physicsQuery(ref s_linecastM, "Linecast", 4, "UnityEngine.Vector3,UnityEngine.Vector3,System.Int32,UnityEngine.QueryTriggerInteraction", pa);
            // A missing method or an exception gives zero, which counts as not blocked.
            return r!=IntPtr.Zero && Unbox<byte>(r)!=0;
        }

        static nint colliderK() {
            if (g_colliderK == IntPtr.Zero)
                g_colliderK = klassOf("UnityEngine.PhysicsModule.dll","UnityEngine","Collider");
            return g_colliderK;
        }

        /* How many solid colliders reach into a box (centre, half size, turn);
           counting stops at 16. Triggers do not count. */
        static unsafe int overlapCount(Vec3 c, Vec3 half, Quat rot) {
            if (colliderK() == IntPtr.Zero) return 0;
            // A fresh 16-slot array is made on each call; the count returned cannot exceed its
            // size.
            var buf = Il2CppNative.il2cpp_array_new(colliderK(), 16);
            int mask=-1, q=1;
            var pa = stackalloc void*[6] { &c, &half, (void*)buf, &rot, &mask, &q };
            var r = physicsQuery(ref s_overlapBoxM, "OverlapBoxNonAlloc", 6, "UnityEngine.Vector3,UnityEngine.Vector3,UnityEngine.Collider[],UnityEngine.Quaternion,System.Int32,UnityEngine.QueryTriggerInteraction", pa);
            // If the query fails, the result is 0, which callers read as a free box.
            return r==IntPtr.Zero ? 0 : Unbox<int>(r);
        }

        static void syncPhysics() {
            // Pushes moved transforms into the physics scene, so later raycasts see them. g_failed
            // is cleared whatever happens.
            call(physicsK(), IntPtr.Zero, "SyncTransforms", 0, null, Array.Empty<nint>()); g_failed=false;
        }

        static bool storeFrame(out StoreFrame s) {
            s = default;
            var p=LookupFirst(new[]{"=%__Project__.Scripts.Managers.CustomizationManager.m_ShopNameText.get_transform","get_position"});
            var fw=LookupFirst(new[]{"=%__Project__.Scripts.Managers.CustomizationManager.m_ShopNameText.get_transform","get_forward"});
            if(p==IntPtr.Zero||fw==IntPtr.Zero) return false;
            // The frame's origin is the shop-name text's position, and its heading comes from that
            // text's forward vector.
            s.a=Unbox<Vec3>(p);
            // flat. Pitch is not part of a heading.
            var t=Unbox<Vec3>(fw); var m=MathF.Sqrt(t.x*t.x+t.z*t.z);
            if(m<0.01f) return false;
            s.f=new Vec3(t.x/m,0,t.z/m);
            // r is f turned a quarter turn about the vertical. For example, f=(0,0,1) gives
            // r=(1,0,0).
            s.r=new Vec3(s.f.z,0,-s.f.x);
            var ys=new List<float>();
            // Floor height comes from Display objects. Heights are sorted, the highest are dropped
            // while more than 1 m above the lowest, and the median of the rest is used. For
            // example, 0, 0.02, 0.05, 2.3 gives 0.02.
            foreach (var d in objectsOf("Display")) ys.Add(posOf(d).y);
            ys.Sort();
            while(ys.Count>1 && ys[ys.Count-1] > ys[0]+1f) ys.RemoveAt(ys.Count-1);
            if(ys.Count>0)
                s.floorY=ys[ys.Count/2];
            else {
                // Without displays, a ray is cast 4 m down from a point 3 m ahead of the anchor
                // and 1.5 m above the player; if it misses, the player's height is used.
                var t0=new Vec3(s.a.x+s.f.x*3,playerPos().y+1.5f,s.a.z+s.f.z*3);
                s.floorY=rayHit(t0,MakeVec(0,-1,0),4,out var o)?o.y:playerPos().y;
            }
            // The yaw rotation turns the overlap boxes in scanStore to match the store.
            s.q=YawRotation(s.f);
            return true;
        }

        /// <summary>
        /// Cell centres. Column j=SCAN_NU sits half a cell to the positive side of v=0, so lower
        /// columns have negative v.
        /// </summary>
        private static float scanU(int i) { return (i + 0.5f)*SCAN_CELL; }
        private static float scanV(int j) { return (j - SCAN_NU + 0.5f)*SCAN_CELL; }

        private static bool scanCellOf(float u, float v, out int i, out int j) {
            // The inverse of scanU and scanV: a cell's own centre maps back to that cell. It
            // returns false off the grid.
            i = (int)MathF.Floor(u / SCAN_CELL); j = (int)MathF.Floor(v / SCAN_CELL) + SCAN_NU;
            return i >= 0 && i < SCAN_NU && j >= 0 && j < SCAN_NV;
        }

        private static StoreScan scanStore() {
            var sc = new StoreScan();
            if (!storeFrame(out sc.frame)) return null;
            var s = sc.frame;
            var up = new Vec3(0,1,0); var down = new Vec3(0,-1,0);
            // Probe half-extents. Centred 1.07 m up, the box spans 0.14 m to 2.0 m above the floor
            // and 0.5 m across.
            var probe = new Vec3(0.25f,0.93f,0.25f);
            int inside = 0, open = 0;
            for (int i = 0; i < SCAN_NU; i++) for (int j = 0; j < SCAN_NV; j++) {
                var top = framePoint(in s, scanU(i), scanV(j), 1f);
                // Status 1 needs a hit overhead within 12 m and ground within 1.6 m below, at most
                // 0.25 m from the floor height. Status 2 also needs the box check at 1.07 m to
                // find nothing.
                if(rayHit(top,up,12,out var cap) && rayHit(top,down,1.6f,out var ground)
                   && MathF.Abs(ground.y-s.floorY) <= 0.25f) {
                    sc.cell[i,j] = C_INSIDE; inside++;
                    var pos = framePoint(in s,scanU(i),scanV(j),1.07f);
                    if(overlapCount(pos, probe, s.q) == 0) { sc.cell[i,j] = C_OPEN; open++; }
                }
            }
            // Pick near the middle of the open region, so the first neighbour is into the store rather than into a wall
            int si = -1, sj = -1; float best = 1e9f;
            for (int i = 0; i < SCAN_NU; i++) for (int j = 0; j < SCAN_NV; j++)
                if (sc.cell[i,j] == C_OPEN) { float du = scanU(i) - 2.5f, dv = scanV(j) - 0.97f; float d = du*du+dv*dv; if (d < best) { best = d; si = i; sj = j; } }
            if (si < 0) { ld_log($"scan: no open floor ({inside} inside)"); return null; }
            // Cells are marked before they are queued, so each is queued at most once and a queue
            // as large as the grid is enough. Entries hold i*SCAN_NV+j.
            var queue = new int[SCAN_NU * SCAN_NV]; int h = 0, n = 0; sc.cell[si,sj] = C_REACHED; queue[n++] = si * SCAN_NV + sj;
            // 4-connected reach over open cells, never through a blocked line
            var off = new int[,] { {1,0},{-1,0},{0,1},{0,-1} };
            while (h < n) {
                int ci = queue[h] / SCAN_NV, cj = queue[h] % SCAN_NV; h++;
                for (int k = 0; k < 4; k++) {
                    int i2 = ci + off[k,0], j2 = cj + off[k,1];
                    if (i2 < 0 || i2 >= SCAN_NU || j2 < 0 || j2 >= SCAN_NV || sc.cell[i2,j2] != C_OPEN) continue;
                    // The linecast runs between the two cell centres 1 m above the floor.
                    if (lineBlocked(framePoint(in s,scanU(ci),scanV(cj),1), framePoint(in s,scanU(i2),scanV(j2),1))) continue;
                    sc.cell[i2,j2] = C_REACHED; queue[n++] = i2*SCAN_NV+j2;
                }
            }
            // n counts every cell ever queued, which is the number reached.
            sc.reached = n;
            int maxI=0, loJ=SCAN_NV, hiJ=0;
            for (int i=0;i<SCAN_NU;i++) for (int j=0;j<SCAN_NV;j++) if (sc.cell[i,j]==C_REACHED) { maxI=Math.Max(maxI,i); loJ=Math.Min(loJ,j); hiJ=Math.Max(hiJ,j); }
            ld_log(FormattableString.Invariant($"scan: {inside} inside, {open} open, {n} reached; floor {s.floorY:F2}, reached depth to {scanU(maxI):F1} m, side {scanV(loJ):F1} … {scanV(hiJ):F1} m"));
            return sc;
        }

        static nint signTexture(string title, string line) {
            return textureFromPNG(drawPNG(1024,384,o=>{
                var g=(Graphics)o;
                var ink=System.Drawing.Color.FromArgb(ColorToArgb(0.08,0.08,0.08,1));
                using(var bg=new SolidBrush(ink))
                    g.FillRectangle(bg,0,0,1024,384);
                using(var face=new SolidBrush(System.Drawing.Color.FromArgb(ColorToArgb(1,0.8,0.06,1))))
                    g.FillRectangle(face,14f,14f,996f,356f);
                using(var blk=new SolidBrush(ink))
                    for(int side=0;side<2;side++){
                        // Two hazard bands, near the top and bottom. cy is measured from the
                        // bottom and flipped with 384 - cy.
                        float cy = side!=0 ? 318 : 22;
                        var st=g.Save();
                        // The clip keeps the slanted bars inside a band 980 px wide and 44 px
                        // tall.
                        g.SetClip(new RectangleF(22,384-cy-44,980,44));
                        for(int x=-60;x<1040;x+=60)
                            g.FillPolygon(blk,new[]{new PointF(x,384-cy),
                                new PointF(x+30,384-cy),new PointF(x+74,384-(cy+44)),new PointF(x+44,384-(cy+44))});
                        g.Restore(st);
                    }
                bool two = !string.IsNullOrEmpty(line);
                string[] parts = two ? new[]{title,line} : new[]{title};
                // Font sizes are px and vertical positions are py, both from the bottom. The title
                // is set at 110 with a second line and at 130 without; the second line uses 54.
                double[] px = {two ? 110 : 130, 54.0}, py = {two ? 178 : 150, 96.0};
                using (var art = new SolidBrush(ink))
                    for(int i=0;i<parts.Length;i++){
                        double raw=textWidth(parts[i],kFont,true,px[i]);
                        // Text is shrunk to at most 940 px wide. For example, a raw width of 1880
                        // gives a gain of 0.5.
                        double gain=Math.Min(1.0,940.0/Math.Max(raw,1));    // each part fits the sign
                        var im=textImg(parts[i], kFont, true, px[i]*gain, 2); if (im==null) continue;
                        // The text is centred on x=512 using its scaled width.
                        using(var t=tinted(im.mask,im.width,im.height,art,0)) placeDown(g,t,im,512-raw*gain/2,384-py[i]);
                        if (im.emoji != null)
                            using(var ec=emojiBitmap(im)) placeDown(g,ec,im,512-raw*gain/2,384-py[i]);
                    }
            }));
        }

        static nint propCube(nint parentT, Vec3 lp, Vec3 ls, nint mat) {
            return primitive(3, parentT, lp, ls, mat, false);
        }

        static nint solidCube(nint parentT, Vec3 lp, Vec3 ls, nint mat) {
            return primitive(3, parentT, lp, ls, mat, true);
        }

        static void signBoard(nint parentT, Vec3 lp, float w, float h, nint tex) {
            // The trim board is 4 cm wider and taller than the face and 2 cm thick, offset 1.2 cm
            // along z from it.
            solidCube(parentT,MakeVec(lp.x,lp.y,lp.z+0.012f),MakeVec(w+0.040f,h+0.040f,0.020f),litMaterial(new Color(0.15f,0.15f,SignTrimTint,1f),IntPtr.Zero,1));
            var m=litMaterial(new Color(1,1,1,1),tex,1); primitive(5,parentT,lp,MakeVec(w,h,1),m,false);
        }

        static void barrier(nint parentT, float x, float z, float len, nint postMat, nint footMat, nint stripeTex) {
            // There are two posts, each 8 cm in from its end, and each stands on a foot.
            for(int s=-1;s<=1;s+=2) {
                var px=x+s*(len/2f-.08f);
                solidCube(parentT,new Vec3(px,.50f,z),new Vec3(.050f,1,.050f),postMat);
                solidCube(parentT,new Vec3(px,0.03f,z),new Vec3(.12f,0.06f,.50f),footMat);
            }
            // The striped rail repeats its texture once every 0.6 m. For example, a length of 1.8
            // gives 3 repeats.
            solidCube(parentT,new Vec3(x,.82f,z-0.03f),new Vec3(len,.24f,.025f),
                      litMaterial(new Color(1,1,1,1),stripeTex,len/.60f));
        }

        // Beacon lamps of one of our sites on or off: every renderer under the root whose object
        // name starts with the prefix. The lamps stay active, so they are found again to turn on.
        static unsafe void flashBeacons(string root, string prefix, bool on) {
            var go = findRootUncached(root); if (go == IntPtr.Zero) return;
            foreach (var r in compsDeep(go, ClassHandles.Renderer)) {
                if (il2str(call(ClassHandles.Object, r, "get_name", 0, null)).StartsWith(prefix))
                    call(ClassHandles.Renderer, r, "set_enabled", 1, "System.Boolean", (IntPtr)(&on));
            }
            // Failures from the name and enable calls are cleared, so they do not carry into later
            // checks.
            g_failed = false;
        }

        static void movePlayer(Vec3 p) {
            // The position is passed as invariant text with six significant digits. For example,
            // 1234.5678 becomes 1234.57.
            gameCall(new[]{"=FirstPersonController.get_transform","set_position",
                     FormattableString.Invariant($"{p.x:G6},{p.y:G6},{p.z:G6}")});
        }

        static bool openAt(StoreScan sc, float u, float v) {
            if (!scanCellOf(u,v,out var i,out var j)) return false;
            byte c = sc.cell[i,j]; return c==C_REACHED || c==C_CLEAR;     // reached, protected
        }

        static bool rectOpen(StoreScan sc, float u0, float u1, float v0, float v1) {
            // Samples every 0.25 m, and the 1e-3 slack keeps the far edges in.
            for (float u=u0; u<=u1+1e-3f; u+=0.25f)
                for (float v=v0; v<=v1+1e-3f; v+=0.25f)
                    if (!openAt(sc,u,v)) return false;
            return true;
        }

        static bool siteFree(StoreScan sc, float u, float v, float w, float d) {
            // d runs along u (depth) and w along v (width).
            float u0=u-d/2, u1=u+d/2, v0=v-w/2, v1=v+w/2;
            // The step keeps samples along the longer side no more than 0.25 m apart; both pairs
            // of sides are walked together.
            for (float f=0; f<=1.0001f; f+=0.25f/MathF.Max(w,d)) {
                float pu=u0+(u1-u0)*f, pv=v0+(v1-v0)*f;
                // Each side is checked only while its own parameter is still within range.
                if (pu<=u1 && (!openAt(sc,pu,v0)||!openAt(sc,pu,v1))) return false;
                if (pv<=v1 && (!openAt(sc,u0,pv)||!openAt(sc,u1,pv))) return false;
            }
            return rectOpen(sc, u0-kFace, u0-0.15f, v0,v1);    // and a clear run in to the plinth
        }

        static string fileTail(string path, int max) {
            try {
                if (path == null || !System.IO.File.Exists(path)) return "";
                // The sharing flags allow reading while another process keeps the file open for
                // writing.
                using (var f = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read,
                                                        System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete)) {
                    // Reads only the last max bytes.
                    long start = Math.Max(0, f.Length - max); f.Seek(start, System.IO.SeekOrigin.Begin);
                    var buf = new byte[f.Length - start]; int n = 0, k;
                    while (n < buf.Length && (k = f.Read(buf, n, buf.Length - n)) > 0) n += k;
                    string s = Encoding.UTF8.GetString(buf, 0, n);
                    // When the read starts mid-file, the partial first line is dropped. A missing
                    // or null path gives an empty string; a read error gives a short note instead
                    // of an exception.
                    if (start > 0) { int j = s.IndexOf('\n'); if (j >= 0) s = s.Substring(j+1); }
                    return s;
                }
            } catch (Exception e) { return "(" + System.IO.Path.GetFileName(path) + " not readable: " + e.GetType().Name + ")\n"; }
        }
    }
}
