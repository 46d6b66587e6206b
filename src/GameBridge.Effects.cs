namespace VelleLix;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.IO.Compression;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

public static partial class GameBridge {

// ---- tornado ----
static bool tornado(double seconds){
    // g_fxOnly is read once here, so the tornado keeps the mode it started with.
    var st=new TornadoState{ fxOnly=g_fxOnly };
    originView(out var o,out var v);        // the vortex stands in front of the player
    if(float.IsNaN(o.x))return false;
    var c=new Vec3(o.x+v.x*3,0,o.z+v.z*3); c.y=floorUnder(c,o.y);
    IntPtr go=effectRoot("evronia-tornado",c); if(go==IntPtr.Zero)return false;
    IntPtr tr=goTransform(go);
    // a column of slabs that widens toward the top, in two alternating greys
    IntPtr dust=unlitMaterial(new Color(0.55f,0.58f,0.62f,1f));
    IntPtr blade=unlitMaterial(new Color(0.35f,0.37f,0.4f,1f));
    for(int i=0;i<12;i++){
        // Over 12 slabs, widths run 0.25 to 1.68 and heights 0.25 to 3.33. Each slab sits 0.12
        // further along X, so the column leans.
        float w=0.25f+i*0.13f;
        primitive(2,tr,new Vec3(0.12f*i,0.25f+i*0.28f,0),new Vec3(w,0.08f,w),i%2==0?blade:dust,false);
    }
    st.physK=klassOf("UnityEngine.PhysicsModule.dll","UnityEngine","Physics");
    st.colK=klassOf("UnityEngine.PhysicsModule.dll","UnityEngine","Collider");
    st.Origin=c;
    // Ticks every 0.05 s, 20 times a second.
    every(0.05,seconds,st.tick,DelegateCache.Instance.DestroyTornado);
    ld_log("tornado");
    return true;
}
// child i of a transform: its new local position and scale
static unsafe void moveChild(IntPtr tr,int i,Vec3 pos,Vec3 scale){
    IntPtr c=call(ClassHandles.Transform,tr,"GetChild",1,"System.Int32",(IntPtr)(&i)); if(c==IntPtr.Zero)return;
    call(ClassHandles.Transform,c,"set_localPosition",1,"UnityEngine.Vector3",(IntPtr)(&pos));
    call(ClassHandles.Transform,c,"set_localScale",1,"UnityEngine.Vector3",(IntPtr)(&scale));
}

// anomaly: a violet veil at the edges of the screen, clear in the middle
static byte[] anomalyVeilPNG(){ return drawPNG(480,270,g=>{
    using(var gw=new CanvasGraphics(g,270)){
        using var gp=new GraphicsPath(); gp.AddEllipse(-50,-155,580,580);
        using(var b=new PathGradientBrush(gp){CenterPoint=new PointF(240,135)}){
            b.CenterColor=System.Drawing.Color.FromArgb(ColorToArgb(0.55,0.15,0.95,0));
            b.SurroundColors=new[]{System.Drawing.Color.FromArgb(ColorToArgb(0.40,0.05,0.75,0.85))};
            // Position 0 is the rim. Violet there fades to clear by 75 % of the way to the centre.
            b.InterpolationColors=new ColorBlend{ Colors=new[]{System.Drawing.Color.FromArgb(ColorToArgb(0.40,0.05,0.75,0.85)),System.Drawing.Color.FromArgb(ColorToArgb(0.55,0.15,0.95,0)),System.Drawing.Color.FromArgb(ColorToArgb(0.55,0.15,0.95,0))}, Positions=new[]{0f,0.75f,1f} };
            gw.g.FillPath(b,gp);
        }
    }
}); }

// ---- black hole textures ----
// star field inside a disc, with a black core fading out toward the edge
static byte[] blackHoleStarsPNG(){ return drawPNG(512,512,g=>{
    using(var k=new CanvasGraphics(g,512)){
        // SetClip copies the outline, so the path can be disposed at once while the clip stays.
        using(var clip=new GraphicsPath()){ clip.AddEllipse(16,16,480,480); k.g.SetClip(clip); }
        k.SetFill(0.01,0,0.03,1); k.FillRect(0,0,512,512);
        // A fixed seed gives the same star field every time.
        var rnd=new Drand48(23);
        for(int i=0;i<420;i++){
            double x=rnd.Next()*512, y=rnd.Next()*512;
            // 92 % of stars get radius 0.6–1.8, the rest 1.8–3.4.
            double r=rnd.Next()<0.92?0.6+rnd.Next()*1.2:1.8+rnd.Next()*1.6;   // mostly small stars, a few bright ones
            double red=0.85+rnd.Next()*0.15, green=0.85+rnd.Next()*0.15, alpha=0.5+rnd.Next()*0.5;
            k.SetFill(red,green,1,alpha); k.FillEllipse(x-r,y-r,2*r,2*r);
        }
        using(var core=new GraphicsPath()){
            core.AddEllipse(106,106,300,300);
            using(var b=new PathGradientBrush(core){CenterPoint=new PointF(256,256)}){
                // In a path gradient, position 0 is the outline and 1 the centre. This is clear at
                // the rim and fully black from 55 % of the way in.
                b.InterpolationColors=new ColorBlend{ Colors=new[]{System.Drawing.Color.FromArgb(0,0,0,0),System.Drawing.Color.FromArgb(255,0,0,0),System.Drawing.Color.FromArgb(255,0,0,0)}, Positions=new[]{0f,0.55f,1f} };
                k.g.FillPath(b,core);
            }
        }
    }
}); }

static Pen roundPen(){ return new Pen(System.Drawing.Color.Black,1f){StartCap=LineCap.Round,EndCap=LineCap.Round}; }

// dark arcs swirling around the horizon, closed by a black ring
static byte[] blackHoleRingPNG(){ return drawPNG(512,512,g=>{
    using(var k=new CanvasGraphics(g,512)){
        using(var pen=roundPen()){
            var rnd=new Drand48(5);
            for(int i=0;i<70;i++){
                double r=150+rnd.Next()*95, start=rnd.Next()*2*Math.PI, sweep=0.4+rnd.Next()*1.4;
                double shade=0.04+rnd.Next()*0.1, alpha=0.45+rnd.Next()*0.5;
                pen.Color=System.Drawing.Color.FromArgb(ColorToArgb(shade,shade,shade,alpha));
                pen.Width=(float)(2+rnd.Next()*7);
                // DrawArc takes degrees, hence the conversion from radians.
                k.g.DrawArc(pen,(float)(256-r),(float)(256-r),(float)(2*r),(float)(2*r),(float)(start*180/Math.PI),(float)(sweep*180/Math.PI));
            }
            pen.Color=System.Drawing.Color.Black; pen.Width=10f;
            k.g.DrawEllipse(pen,108,108,296,296);
        }
    }
}); }

// a dark halo around the core
static byte[] blackHoleGlowPNG(){ return drawPNG(256,256,g=>{
    using(var k=new CanvasGraphics(g,256)){
        using(var p=new GraphicsPath()){
            p.AddEllipse(0,0,256,256);
            using(var b=new PathGradientBrush(p){CenterPoint=new PointF(128,128)}){
                // Position 0 is the rim and 1 the centre. It is dark only in a band from 45 % to
                // 65 % inward and clear at both rim and centre, so it shades a ring.
                b.InterpolationColors=new ColorBlend{ Colors=new[]{System.Drawing.Color.FromArgb(0,0,0,0),System.Drawing.Color.FromArgb(ColorToArgb(0,0,0,0.85)),System.Drawing.Color.FromArgb(0,0,0,0),System.Drawing.Color.FromArgb(0,0,0,0)}, Positions=new[]{0f,0.45f,0.65f,1f} };
                k.g.FillPath(b,p);
            }
        }
    }
}); }

// streaks falling inward and loose specks around the horizon
static byte[] blackHoleStreaksPNG(){ return drawPNG(512,512,g=>{
    using(var k=new CanvasGraphics(g,512)){
        using(var pen=roundPen()){
            var rnd=new Drand48(41);
            for(int i=0;i<150;i++){
                double a=rnd.Next()*2*Math.PI, r=150+rnd.Next()*80, l=20+rnd.Next()*60;
                double shade=0.02+rnd.Next()*0.2, w=1.5+rnd.Next()*4, alpha=0.35+rnd.Next()*0.55;
                pen.Color=System.Drawing.Color.FromArgb(ColorToArgb(shade,shade,shade,alpha));
                pen.Width=(float)w;
                // Each streak runs from radius r+l down to r while turning 0.12 rad (about 7°), so
                // it curls as it falls in.
                k.g.DrawLine(pen,(float)(256+Math.Cos(a)*(r+l)),(float)(256+Math.Sin(a)*(r+l)),(float)(256+Math.Cos(a+0.12)*r),(float)(256+Math.Sin(a+0.12)*r));
            }
            for(int i=0;i<120;i++){
                double a=rnd.Next()*2*Math.PI, r=140+rnd.Next()*110, d=1+rnd.Next()*3;
                double shade=0.15+rnd.Next()*0.5;
                k.SetFill(shade,shade,shade,0.6);
                k.FillEllipse(256+Math.Cos(a)*r-d,256+Math.Sin(a)*r-d,2*d,2*d);
            }
        }
    }
}); }

// a flat colour that ignores the scene's light
static unsafe IntPtr unlitMaterial(Color c){
    IntPtr m=shaderMaterial("Universal Render Pipeline/Unlit","Unlit/Color"); if(m==IntPtr.Zero)return IntPtr.Zero;
    call(ClassHandles.Material,m,"set_color",1,"UnityEngine.Color",(IntPtr)(&c)); return m;
}

static IntPtr componentOf(IntPtr go,IntPtr klass){
    if(go==IntPtr.Zero||klass==IntPtr.Zero)return IntPtr.Zero;
    g_failed=false;
    // g_failed is cleared on both sides of the call, so a missing component returns zero without
    // marking the effect failed.
    var got=call(ClassHandles.GameObject,go,"GetComponent",1,"System.Type",new[]{typeOf(klass)}); g_failed=false; return got;
}

// black hole: the textures are drawn off the game thread, then the hole opens in front of the player.
static bool blackHole(double seconds){
    // While a hole is active this returns true, so a repeat request counts as done without opening
    // a second one.
    if(g_blackHole)return true;                                   // one at a time, no stacking
    // fx is read now, so a later change of g_fxOnly does not affect this hole.
    bool fx=g_fxOnly; seconds=Math.Max(6,Math.Min(seconds,14));   // lasts between 6 and 14 seconds
    originView(out var o,out var v); if(float.IsNaN(o.x))return false;
    // This is set before drawing starts, so a request arriving meanwhile is turned away. Each
    // failure path below clears it again.
    g_blackHole=true;
    var at=new Vec3(o.x+v.x*4.5f,o.y+0.2f,o.z+v.z*4.5f);
    onDrawThread(()=>{
        byte[] png=blackHoleStarsPNG();
        byte[] ring=blackHoleRingPNG();
        byte[] glow=blackHoleGlowPNG();
        byte[] streaks=blackHoleStreaksPNG();
        post(()=>{
            if(!g_ready){ g_blackHole=false; return; }
            try{ blackHoleOpen(at,seconds,glow,png,ring,streaks,fx); }
            catch(Exception e){ ld_log("black hole: "+e.Message); g_blackHole=false; }
        });
    });
    return true;
}

// The hole opens: a world-space canvas of four layers (glow, stars, ring, streaks) turned to the camera.
// Unless it only shows (fx), loose bodies within 6 m are pulled in, and the shelves within 7 m give up
// their products, which come loose and are swallowed. After `seconds` it lets go and shrinks away.
static unsafe void blackHoleOpen(Vec3 at,double seconds,byte[] glow,byte[] stars,byte[] ring,byte[] streaks,bool fx){
    IntPtr go=effectRoot("evronia-blackhole",at); if(go==IntPtr.Zero){ g_blackHole=false; return; }
    var st=new BlackHoleState{ Position=at, fx=fx, physK=physicsK(), colK=colliderK(),
        seen=new HashSet<nint>(), pulled=new List<BlackHoleBody>(), slots=new List<nint>(), slotK=gameClass("DisplaySlot"),
        looseQueue=new Queue<ValueTuple<int,Vec3>>(), texH=new List<nint>(), imgT=new nint[4], imgRaw=new nint[4], closeAt=seconds, lastScan=-1 };
    IntPtr canvas=addComponent(go,ClassHandles.Canvas), tr=goTransform(go);
    int worldSpace=2; var px=new Vec3(0.006f,0.006f,0.006f);           // 1 px = 6 mm: a 512 px layer is about 3 m across
    call(ClassHandles.Canvas,canvas,"set_renderMode",1,"UnityEngine.RenderMode",(IntPtr)(&worldSpace));
    call(ClassHandles.Transform,tr,"set_localScale",1,"UnityEngine.Vector3",(IntPtr)(&px));
    byte[][] png={glow,stars,ring,streaks}; float[] size={620,512,512,560};   // drawn in this order, the streaks on top
    for(int i=0;i<4;i++){
        IntPtr tex=textureFromPNG(png[i]); st.texH.Add(keep(tex));
        IntPtr raw=overlayOn(tr,"layer"+i,new Vec2(size[i],size[i]));
        call(rawImageClass(),raw,"set_texture",1,"UnityEngine.Texture",tex);
        st.imgRaw[i]=keep(raw); st.imgT[i]=keep(transformOf(raw));
    }
    st.rootH=keep(go); g_failed=false;
    if(!fx) foreach(IntPtr s in objectsOf("DisplaySlot")) if(VecLength(SubtractVec(posOf(s),at))<7f) st.slots.Add(keep(s));
    g_failed=false;
    // the last 0.6 s after closing are the shrink
    every(0.02,seconds+0.6,t=>blackHoleStep(st,t),()=>blackHoleClose(st));
    ld_log($"black hole for {seconds:0} s, {st.slots.Count} shelf slot(s) in reach");
}

// one frame of the hole
static unsafe void blackHoleStep(BlackHoleState st,double t){
    st.tNow=t; st.lastTick=t;
    IntPtr root=live(st.rootH); if(root==IntPtr.Zero)return;
    // opens over 0.6 s with a small overshoot, shrinks over the 0.6 s after closeAt
    float size=easeBack((float)(t/0.6))*(float)Math.Clamp(1-(t-st.closeAt)/0.6,0,1);
    IntPtr cam=call(ClassHandles.Camera,IntPtr.Zero,"get_main",0,null);
    IntPtr rot=cam!=IntPtr.Zero?call(ClassHandles.Transform,transformOf(cam),"get_rotation",0,null):IntPtr.Zero;
    if(rot!=IntPtr.Zero){ Quat q=Unbox<Quat>(rot); call(ClassHandles.Transform,goTransform(root),"set_rotation",1,"UnityEngine.Quaternion",(IntPtr)(&q)); }
    for(int i=0;i<4;i++){
        IntPtr rt=live(st.imgT[i]); if(rt==IntPtr.Zero)continue;
        // the glow breathes, the stars turn slowly, ring and streaks spin against each other (rad/s)
        float a=(float)t*(i==0?0f:i==1?0.3f:i==2?-1.2f:2.4f)*0.5f, k=size*(i==0?1f+0.08f*MathF.Sin((float)t*3f):1f);
        var q=new Quat(0,0,MathF.Sin(a),MathF.Cos(a)); var sc=new Vec3(k,k,1);
        call(ClassHandles.Transform,rt,"set_localRotation",1,"UnityEngine.Quaternion",(IntPtr)(&q));
        call(ClassHandles.Transform,rt,"set_localScale",1,"UnityEngine.Vector3",(IntPtr)(&sc));
    }
    g_failed=false;
    if(st.fx)return;                                                  // only shows: the host does the pulling
    if(t>=st.closeAt){                                                // let go once: what is left falls again
        if(st.dropped)return; st.dropped=true;
        foreach(var b in st.pulled){ IntPtr rb=live(b.RigidBody); if(b.eatAt>=0||!b.started||rb==IntPtr.Zero)continue; bool grav=true; call(ClassHandles.Rigidbody,rb,"set_useGravity",1,"System.Boolean",(IntPtr)(&grav)); }
        g_failed=false; return;
    }
    if(t-st.lastScan>=0.25){                                          // every 0.25 s: new loose bodies within 6 m join
        st.lastScan=t; Vec3 c=st.Position; float r=6f;
        IntPtr found=call(st.physK,IntPtr.Zero,"OverlapSphere",2,"UnityEngine.Vector3,System.Single",(IntPtr)(&c),(IntPtr)(&r));
        foreach(IntPtr col in arrayObjects(found)){
            IntPtr rb=col!=IntPtr.Zero?call(st.colK,col,"get_attachedRigidbody",0,null):IntPtr.Zero;
            // each body joins once; kinematic ones (people, fixed things) stay put
            if(rb==IntPtr.Zero||!st.seen.Add(rb))continue;
            IntPtr kin=call(ClassHandles.Rigidbody,rb,"get_isKinematic",0,null); if(kin==IntPtr.Zero||Unbox<bool>(kin))continue;
            IntPtr obj=call(ClassHandles.Component,rb,"get_gameObject",0,null);
            string nm=il2str(call(ClassHandles.Object,obj,"get_name",0,null));
            int pid=0; bool product=nm.StartsWith("evronia-loose-")&&int.TryParse(nm.Substring(14),out pid);
            st.pulled.Add(new BlackHoleBody{ GameObject=keep(obj), RigidBody=keep(rb), StartPos=posOf(rb), product=product, pid=pid, startAt=t+rnd(40)/100.0 });
        }
        g_failed=false;
    }
    if(st.slots.Count>0 && st.taken<24 && t-st.lastTake>=0.35){      // a product off a shelf every 0.35 s, 24 at most
        st.lastTake=t; IntPtr slot=live(st.slots[rnd(st.slots.Count)]);
        IntPtr has=slot!=IntPtr.Zero?call(st.slotK,slot,"get_HasProduct",0,null):IntPtr.Zero;
        IntPtr id=has!=IntPtr.Zero&&Unbox<bool>(has)?call(st.slotK,slot,"get_ProductID",0,null):IntPtr.Zero;
        IntPtr prod=id!=IntPtr.Zero?call(st.slotK,slot,"TakeProductFromDisplay",0,null):IntPtr.Zero;
        if(prod!=IntPtr.Zero){ st.looseQueue.Enqueue((Unbox<int>(id),posOf(prod))); unityDestroy(call(ClassHandles.Component,prod,"get_gameObject",0,null)); st.taken++; }
        g_failed=false;
    }
    st.SpawnLooseBatch(2);
    foreach(var b in st.pulled){
        if(b.eatAt>=0||t<b.startAt)continue;
        IntPtr rb=live(b.RigidBody); if(rb==IntPtr.Zero){ b.eatAt=t; continue; }       // gone by other means
        if(!b.started){ b.started=true; bool grav=false; call(ClassHandles.Rigidbody,rb,"set_useGravity",1,"System.Boolean",(IntPtr)(&grav)); }
        Vec3 d=SubtractVec(st.Position,posOf(rb)); float dist=VecLength(d);
        if(b.product&&dist<0.5f){ b.eatAt=t; st.eaten++; unityDestroy(live(b.GameObject)); continue; }   // swallowed
        // toward the middle, faster the closer it gets (14 m/s at most), swirling about the vertical
        Vec3 n=ScaleVec(d,1f/Math.Max(dist,0.01f)); float speed=Math.Min(14f,1.5f+8f/Math.Max(dist,0.3f));
        Vec3 v=AddVec(ScaleVec(n,speed),ScaleVec(new Vec3(-n.z,0,n.x),speed*0.45f));
        call(ClassHandles.Rigidbody,rb,"set_velocity",1,"UnityEngine.Vector3",(IntPtr)(&v));
    }
    g_failed=false;
}

// the hole is gone: its handles are freed, its objects and textures destroyed, and the next one may open
static void blackHoleClose(BlackHoleState st){
    foreach(var b in st.pulled){ freeHandle(ref b.GameObject,false); freeHandle(ref b.RigidBody,false); }
    for(int i=0;i<st.slots.Count;i++){ nint h=st.slots[i]; freeHandle(ref h,false); }
    for(int i=0;i<4;i++){ freeHandle(ref st.imgT[i],false); freeHandle(ref st.imgRaw[i],false); }
    for(int i=0;i<st.texH.Count;i++){ nint h=st.texH[i]; freeHandle(ref h,true); }
    freeHandle(ref st.rootH,true);
    g_failed=false; g_blackHole=false;
    ld_log($"black hole closed: {st.eaten} swallowed, {st.taken} taken off the shelves");
}

// A product off a shelf comes loose: a copy of its model with a body of its own, named so that the
// hole's next scan takes it for a product to swallow.
static unsafe void blackHoleSpawnLoose(int index,Vec3 spot){
    IntPtr so=LookupFirst("IDManager","ProductSO",index.ToString());
    IntPtr model=so!=IntPtr.Zero?call(Il2CppNative.il2cpp_object_get_class(so),so,"get_ProductPrefab",0,null):IntPtr.Zero;
    if(model==IntPtr.Zero){ g_failed=false; if(!s_looseLogged){ s_looseLogged=true; ld_log($"black hole: product {index} has no model to come loose"); } return; }
    var q=new Quat(0,0,0,1);
    IntPtr copy=call(ClassHandles.Object,IntPtr.Zero,"Instantiate",3,"UnityEngine.Object,UnityEngine.Vector3,UnityEngine.Quaternion",model,(IntPtr)(&spot),(IntPtr)(&q));
    if(copy==IntPtr.Zero)return;
    IntPtr go=Il2CppNative.il2cpp_object_get_class(copy)==ClassHandles.GameObject?copy:call(ClassHandles.Component,copy,"get_gameObject",0,null);
    call(ClassHandles.Object,go,"set_name",1,"System.String",ToIl2CppString($"evronia-loose-{index}"));
    IntPtr rb=componentOf(go,ClassHandles.Rigidbody); if(rb==IntPtr.Zero)rb=addComponent(go,ClassHandles.Rigidbody);
    bool kin=false; var hop=new Vec3(frand(-0.5f,0.5f),1.5f,frand(-0.5f,0.5f));   // a small hop off the shelf
    call(ClassHandles.Rigidbody,rb,"set_isKinematic",1,"System.Boolean",(IntPtr)(&kin));
    call(ClassHandles.Rigidbody,rb,"set_velocity",1,"UnityEngine.Vector3",(IntPtr)(&hop));
}

// bankruptcy: a red stamp with the given word
static byte[] bankruptStampPNG(string word){ return drawPNG(1400,440,g=>{
    using(var k=new CanvasGraphics(g,440)){
        double red=.86, green=.10, blue=.12;                                // #db1a1f
        k.SetStroke(red,green,blue,1);
        using(var o=bkRoundRect(24,24,1352,392,46)){ using(var p=new Pen(k.StrokeColor,22f){LineJoin=LineJoin.Round}) k.g.DrawPath(p,o); }   // stroke stays inside the canvas
        using(var i=bkRoundRect(58,58,1284,324,30)){ using(var p=new Pen(k.StrokeColor,8f){LineJoin=LineJoin.Round}) k.g.DrawPath(p,i); }
        cgText(k,word,230,red,green,blue,700,138,1180,1);
        // worn ink: small clear specks punched into the stamp, seeded so they are the same every time
        var rnd=new Drand48(7);
        var oldComp=k.g.CompositingMode; var oldSmooth=k.g.SmoothingMode;
        // SourceCopy writes the alpha-0 brush straight into the pixels, so each speck erases ink.
        // With normal blending an alpha-0 brush would leave no mark. Smoothing is off so speck
        // edges are not half erased.
        k.g.CompositingMode=CompositingMode.SourceCopy; k.g.SmoothingMode=SmoothingMode.None;
        using(var dot=new SolidBrush(System.Drawing.Color.FromArgb(0,219,26,31))){   // #db1a1f at alpha 0
            for(int i=0;i<900;i++){
                double r=1.5+rnd.Next()*7, x=rnd.Next()*1400, y=rnd.Next()*440, rx=r, ry=r*(0.6+rnd.Next()*0.8);
                k.g.FillEllipse(dot,(float)x,(float)y,(float)rx,(float)ry);
            }
        }
        k.g.CompositingMode=oldComp; k.g.SmoothingMode=oldSmooth;
    }
}); }

static GraphicsPath bkRoundRect(double x,double y,double w,double h,double r){ var p=new GraphicsPath(); float d=(float)(2*r);
    float fx=(float)x,fy=(float)y,fw=(float)w,fh=(float)h;
    p.AddArc(fx,fy,d,d,180,90); p.AddArc(fx+fw-d,fy,d,d,270,90); p.AddArc(fx+fw-d,fy+fh-d,d,d,0,90); p.AddArc(fx,fy+fh-d,d,d,90,90); p.CloseFigure(); return p; }

// ---- dark red vignette the bankruptcy lays over whatever is on screen ----
static byte[] bankruptVignettePNG(){ return drawPNG(480,270,g=>{
    using(var k=new CanvasGraphics(g,270)){
        // Radius 300 about (240,135). Corner (0,0) lies at about 0.92 of that radius, inside the
        // path.
        using var p=new GraphicsPath(); p.AddEllipse(-60,-165,600,600);
        using(var b=new PathGradientBrush(p){CenterPoint=new PointF(240,135)}){
            b.CenterColor=System.Drawing.Color.FromArgb(ColorToArgb(0.30,0,0.02,0.55)); b.SurroundColors=new[]{System.Drawing.Color.FromArgb(ColorToArgb(0.05,0,0,0.96))};
            k.g.FillRectangle(b,0,0,480,270);
        }
    }
}); }

// one centred line of text
static byte[] bankruptTextPNG(string text,double size,double r,double g,double b,int w,int h){ return drawPNG(w,h,gg=>{
    using(var k=new CanvasGraphics(gg,h)) cgText(k,text,size,r,g,b,w/2.0,h*0.28,w-40,1);
}); }

// progress bar: an empty track and its fill
static byte[] bankruptBarPNG(bool fill){ return drawPNG(880,16,g=>{
    using(var k=new CanvasGraphics(g,16)){
        using(var o=bkRoundRect(0,0,880,16,8)){
            // The gradient ends lie one pixel past the bar and TileFlipX mirrors it, so the edge
            // columns don't pick up the opposite end's colour.
            if(fill){ k.g.SetClip(o); using(var b=new LinearGradientBrush(new PointF(-1,0),new PointF(881,0),System.Drawing.Color.FromArgb(ColorToArgb(0.086,0.639,0.29,1)),System.Drawing.Color.FromArgb(ColorToArgb(0.29,0.871,0.502,1))){WrapMode=WrapMode.TileFlipX}) k.g.FillRectangle(b,0,0,880,16); k.g.ResetClip(); }
            else { k.SetFill(.153,.153,.165,1); k.g.FillPath(k.FillBrush,o); }
        }
    }
}); }

// a dark card with a thin grey border
static byte[] bankruptCardPNG(){ return drawPNG(1120,340,g=>{
    using(var k=new CanvasGraphics(g,340)){
        using(var o=bkRoundRect(2,2,1116,336,36)){   // half-stroke inside the canvas
            k.SetFill(.035,.035,.043,1); k.g.FillPath(k.FillBrush,o);     // #09090b
            k.SetStroke(.153,.153,.165,1);
            using(var p=new Pen(k.StrokeColor,3f)) k.g.DrawPath(p,o);
        }
    }
}); }

// dark liquid: a wavy edge with drops hanging from it and a small highlight on each
static byte[] bankruptLiquidPNG(){ return drawPNG(1000,900,g=>{
    using(var k=new CanvasGraphics(g,900)){
        k.SetFill(.02,.025,.022,1);
        var pts=new System.Collections.Generic.List<PointF> // outline: bottom corners, then the wavy edge
    { new PointF(0,900), new PointF(1000,900) };
        // The edge runs from x=1000 back to 0 in steps of 10 (101 points), so the outline closes
        // without crossing itself.
        for(int x=1000;x>=0;x-=10) pts.Add(new PointF(x,(float)SwayOffset(x)));
        k.FillPolygon(pts.ToArray());
        var rnd=new Drand48(11);
        for(int i=0;i<18;i++){                                      // drops
            double x=20+rnd.Next()*960, r=14+rnd.Next()*34, h=40+rnd.Next()*250; double y=SwayOffset(x);
            using(var o=new GraphicsPath()){                        // a drop is a round end on a pointed root
                o.AddBezier(ToPointF(x-r*1.1,y+6),ToPointF(x-r*0.45,y-20),ToPointF(x-r*0.42,h+r),ToPointF(x-r*0.42,h+r*0.4));
                // The tip is a half circle of radius 0.62 r joining the two curves.
                double rr=r*0.62; o.AddArc((float)(x-rr),(float)(h+r*0.4-rr),(float)(2*rr),(float)(2*rr),180,180);
                o.AddBezier(ToPointF(x+rr,h+r*0.4),ToPointF(x+r*0.42,h+r),ToPointF(x+r*0.45,y-20),ToPointF(x+r*1.1,y+6)); o.CloseFigure();
                k.g.FillPath(k.FillBrush,o);
            }
            k.SetFill(1,1,1,.10); k.FillEllipse(x-r*0.32,h+r*0.15,r*0.22,r*0.34);   // specular
            k.SetFill(.02,.025,.022,1);
        }
    }
}); }

// ease-out with a small overshoot
static float easeBack(float x){x=Math.Min(1,Math.Max(0,x));return 1+2.70158f*MathF.Pow(x-1,3)+1.70158f*MathF.Pow(x-1,2); }

// bankruptcy screen: all textures are drawn off the game thread, then shown until the reset.
static void bankruptShow(string name,byte[] pic,double resetAt,double hardEnd,Func<bool> ready,Action reset){
    string word=Localize("Bankrott!").ToUpperInvariant(), title=Localize("Laden wird zurückgesetzt …");
    string[] steps={Localize("Steuerschulden werden eingetrieben …"),Localize("Regale werden gepfändet …"),Localize("Kasse wird versiegelt …"),Localize("Neuer Laden wird aufgebaut …")};
    onDrawThread(()=>{
        // The drawing side relies on this order: vignette, stamp, card, liquid, title, empty bar
        // and full bar at 0–6, then one image per step, then the swatch. With four steps these are
        // 7–10 and the swatch is 11.
        var png=new System.Collections.Generic.List<byte[]>{ bankruptVignettePNG(), bankruptStampPNG(word), bankruptCardPNG(),
            bankruptLiquidPNG(), bankruptTextPNG(title,52,0.98,0.98,0.98,1040,96), bankruptBarPNG(false), bankruptBarPNG(true) };
        foreach(var s in steps) png.Add(bankruptTextPNG(s,38,0.631,0.631,0.667,1040,72));   // #a1a1aa, translated
        // a small dark swatch last
        png.Add(drawPNG(16,16,o=>{using(var k=new CanvasGraphics(o,16)){k.SetFill(.02,.025,.022,1);k.FillRect(0,0,16,16);}}));
        post(()=>{ if(g_ready)bankruptShowDrawn(png,steps.Length,resetAt,hardEnd,ready,reset); });   // shown on the game thread
    });
}
// The pictures become pieces of a canvas of its own, drawn at twice the size they show at on the 1920 × 1080
// canvas; later pieces lie on top. BankruptShow.Animate poses them every frame until the show is over.
static unsafe void bankruptShowDrawn(System.Collections.Generic.List<byte[]> png,int nSteps,double resetAt,double hardEnd,Func<bool> ready,Action reset){
    IntPtr root=screenCanvas("evronia-bankrupt",32700);
    // Without a screen the reset still runs; the bankruptcy is the point.
    if(root==IntPtr.Zero){ ld_log("bankrupt: no screen"); bankruptRunReset(reset); return; }
    // The root outlives the reset's scene change; the show ends only once the store is back.
    call(ClassHandles.Object,IntPtr.Zero,"DontDestroyOnLoad",1,"UnityEngine.Object",root); g_failed=false;
    var show=new BankruptShow{ rootH=keep(root), texs=new System.Collections.Generic.List<nint>(), gStep=new BkPiece[nSteps], nSteps=nSteps,
        reset=reset, ready=ready, start=now(), total=hardEnd, resetAt=resetAt, gone=-1, welcome=-1, lastLook=-1 };
    IntPtr rt=goTransform(root);
    // full: stretched over the whole screen, whatever its shape
    BkPiece piece(int i,string name,Vec2 size,bool full){
        IntPtr tex=png[i]==null?IntPtr.Zero:textureFromPNG(png[i]); if(tex==IntPtr.Zero){ g_failed=false; return null; }
        show.texs.Add(keep(tex));
        IntPtr raw=overlayOn(rt,name,size); if(raw==IntPtr.Zero)return null;
        call(rawImageClass(),raw,"set_texture",1,"UnityEngine.Texture",tex);
        IntPtr t=transformOf(raw);
        if(full){ Vec2 lo=new Vec2(0,0), hi=new Vec2(1,1), none=new Vec2(0,0);
            call(ClassHandles.RectTransform,t,"set_anchorMin",1,"UnityEngine.Vector2",(IntPtr)(&lo));
            call(ClassHandles.RectTransform,t,"set_anchorMax",1,"UnityEngine.Vector2",(IntPtr)(&hi));
            call(ClassHandles.RectTransform,t,"set_sizeDelta",1,"UnityEngine.Vector2",(IntPtr)(&none)); }
        g_failed=false;
        var p=new BkPiece{ transform=keep(t), raw=keep(raw) };
        bkPose(p,new Vec2(0,0),1,0,0);                              // hidden until its time comes
        return p;
    }
    // png: vignette, stamp, card, liquid, title, empty bar, full bar, the steps, the swatch
    show.gVignette=piece(0,"vignette",default,true);
    show.gStamp=piece(1,"stamp",new Vec2(700,220),false);
    // The liquid is far taller than the screen: from y 1700 it starts out of sight, at y -400 its solid part covers it.
    show.gLiquid=piece(3,"liquid",new Vec2(2600,2000),false);
    show.gSolid=piece(7+nSteps,"solid",default,true);
    show.gCard=piece(2,"card",new Vec2(560,170),false);
    show.gTitle=piece(4,"title",new Vec2(520,48),false);
    show.gTrack=piece(5,"track",new Vec2(440,8),false);
    show.gFill=piece(6,"fill",new Vec2(0,8),false);
    for(int i=0;i<nSteps;i++) show.gStep[i]=piece(7+i,"step"+i,new Vec2(520,36),false);
    ld_log("bankrupt show");
    show.Animate();
}
/// <summary>
/// A failing reset is logged, not rethrown, and g_failed is cleared either way.
/// </summary>
static void bankruptRunReset(Action reset){ try{ reset(); } catch(Exception e){ ld_log("bankrupt: reset: "+e.Message); } g_failed=false; }
// After the reset the fresh store may come up with its pause menu open and phone messages showing: both
// are shut so the show fades out onto the plain store. True when the menu was open.
static unsafe bool bankruptCloseWindows(){
    IntPtr menu=findRootUncached("Escape Menu");                      // Find sees only an open (active) menu
    bool off=false, closed=menu!=IntPtr.Zero;
    if(closed) call(ClassHandles.GameObject,menu,"SetActive",1,"System.Boolean",(IntPtr)(&off));
    call(objectsOf("MessageAppManager"),"CloseMessage");
    g_failed=false;
    if(closed) ld_log("bankrupt: closed the menu over the new store");
    return closed;
}
// the show fades: the game runs again and the mouse steers the view again
static unsafe void bankruptUnpause(){
    float run=1f; int locked=1; bool shown=false;                      // CursorLockMode.Locked
    IntPtr cursor=klassOf("UnityEngine.CoreModule.dll","UnityEngine","Cursor");
    call(klassOf("UnityEngine.CoreModule.dll","UnityEngine","Time"),IntPtr.Zero,"set_timeScale",1,"System.Single",(IntPtr)(&run));
    call(cursor,IntPtr.Zero,"set_lockState",1,"UnityEngine.CursorLockMode",(IntPtr)(&locked));
    call(cursor,IntPtr.Zero,"set_visible",1,"System.Boolean",(IntPtr)(&shown));
    g_failed=false; ld_log("bankrupt: game resumed");
}

// big heads: heads grow for a while; a later call moves the end instead of starting a second timer.
static bool bigHeads(double seconds){
    void check(){ if(now()>=g_bigHeadUntil){ setHeads(1f); ld_log("big heads over"); return; }   // the earlier call's check must not restore
        setHeads(2.6f); after(1.0,check); }
    // A call while heads are still big only moves the deadline, and the running check sees it on
    // its next tick about a second later. On a first call with seconds <= 0, the check restores
    // size 1 at once.
    bool firstCall=g_bigHeadUntil<=now(); g_bigHeadUntil=now()+seconds;
    if(!firstCall) return true;
    check();
    ld_log("big heads");
    return true;
}
// every person's head bone at the given size (1 is normal); people who came since get theirs on the next call
static unsafe void setHeads(float scale){
    var s=new Vec3(scale,scale,scale);
    foreach(IntPtr person in customersNow()){
        IntPtr go=call(ClassHandles.Component,person,"get_gameObject",0,null); g_failed=false; if(go==IntPtr.Zero)continue;
        foreach(IntPtr anim in compsDeep(go,animatorK())){
            var bones=findBones(anim); if(bones==null||bones[2]==IntPtr.Zero)continue;   // 2 is the head
            call(ClassHandles.Transform,bones[2],"set_localScale",1,"UnityEngine.Vector3",(IntPtr)(&s));
        }
        g_failed=false;
    }
}

// ---------- teleport ----------
static bool teleport(){
    IntPtr posP=LookupFirst(new[]{"=%__Project__.Scripts.Managers.CustomizationManager.m_ShopNameText.get_transform","get_position"});   // the shop's name sign
    if(posP==IntPtr.Zero)return false; Vec3 sign=Unbox<Vec3>(posP); Vec3 from=playerPos();
    // candidates in rings around the sign, tried in random order, first open street spot wins
    var spots=new List<Vec3>();
    // Four rings at radii 50, 65, 80 and 95 with 16 angles each give 64 candidates at the player's
    // height.
    for(int ring=0;ring<4;ring++){ float r=50+ring*15.0f; for(int i=0;i<16;i++){ float a=i/16.0f*2*MathF.PI; spots.Add(new Vec3(sign.x+MathF.Cos(a)*r,from.y,sign.z+MathF.Sin(a)*r)); } }
    foreach(var t in shuffled(spots)){
        // The ray is cast from 45 above the player's height over 90, so down to 45 below. A floor
        // is taken only from 3.5 below to 1.5 above the player.
        if(rayHit(new Vec3(t.x,from.y+45,t.z),new Vec3(0,-1,0),90,out var floor) && floor.y<=from.y+1.5f && floor.y>=from.y-3.5f){
            var to=$"{fmt(t.x)},{fmt(floor.y+0.1f)},{fmt(t.z)}";
            bool ok=gameCall(new[]{"=FirstPersonController.get_transform","set_position",to});
            ld_log($"teleport {MathF.Sqrt((t.x-sign.x)*(t.x-sign.x)+(t.z-sign.z)*(t.z-sign.z)):0} m away");
            if(ok && g_coopExtra!=null){                                  // co-op: tell the host where the player came from and went to
                var inv=CultureInfo.InvariantCulture;
                g_coopExtra["tf"]=$"{from.x.ToString("0.00",inv)},{from.y.ToString("0.00",inv)},{from.z.ToString("0.00",inv)}";
                g_coopExtra["tt"]=to;
            }
            if(ok) teleportFx(new Vec3(t.x,floor.y+0.1f,t.z));              // effect at the arrival spot
            // The first spot with a fitting floor ends the search even when set_position fails. No
            // further candidate is tried.
            return ok;
        }
    }
    g_failed=false; ld_log("teleport: no open street spot found"); return false;
}
// a flash where a player appears or leaves: a bright column and a ring on the floor, shrinking away in 0.7 s
static void teleportFx(Vec3 at){
    string name=$"evronia-teleport-{++g_teleportFxCount}";            // each flash its own root, so two can overlap
    IntPtr go=effectRoot(name,at); if(go==IntPtr.Zero)return;
    IntPtr tr=goTransform(go);
    IntPtr glow=unlitMaterial(new Color(0.55f,0.9f,1f,1f)), core=unlitMaterial(new Color(1f,1f,1f,1f));
    primitive(2,tr,new Vec3(0,1.1f,0),new Vec3(0.9f,1.1f,0.9f),glow,false);
    primitive(2,tr,new Vec3(0,1.15f,0),new Vec3(0.35f,1.15f,0.35f),core,false);
    primitive(2,tr,new Vec3(0,0.02f,0),new Vec3(1.6f,0.01f,1.6f),glow,false);
    nint h=keep(tr); g_failed=false;
    every(0.03,0.7,t=>{
        IntPtr r=live(h); if(r==IntPtr.Zero)return;
        float k=1f-(float)(t/0.7), w=2f-k;                               // the column thins and sinks, the ring spreads
        moveChild(r,0,new Vec3(0,1.1f*k,0),new Vec3(0.9f*k,1.1f*k,0.9f*k));
        moveChild(r,1,new Vec3(0,1.15f*k,0),new Vec3(0.35f*k,1.15f*k,0.35f*k));
        moveChild(r,2,new Vec3(0,0.02f,0),new Vec3(1.6f*w,0.01f,1.6f*w));
        g_failed=false;
    },()=>{ freeHandle(ref h,false); destroyNamed(name); });
}

/// <summary>
/// Bumping the serial voids any pending release timer.
/// </summary>
static void releaseJail(){ g_jailSerial++; destroyNamed("evronia-jail"); }
// the cage itself, under a root's transform: four sides of bars, each with its invisible wall, and a roof plate
static void buildCage(IntPtr tr){
    if(live(g_matBars)==IntPtr.Zero){ freeHandle(ref g_matBars,false); g_matBars=keep(metalMaterial(new Color(0.22f,0.22f,0.24f,1f),0.8f,0.45f,IntPtr.Zero)); }
    // 1.6 m square and 2.3 m high; jailCopy steps a player out who stands within 0.9 m of the centre.
    const float r=0.8f,h=2.3f;
    barRow(tr,-r,r,-r,h,true); barRow(tr,-r,r,r,h,true);
    barRowZ(tr,-r,r,-r,h); barRowZ(tr,-r,r,r,h);
    primitive(3,tr,new Vec3(0,h+0.03f,0),new Vec3(2*r+0.1f,0.06f,2*r+0.1f),live(g_matBars),true);
}
static bool SpawnJail(double seconds){            // a cage around the player, removed when the time runs out
    Vec3 at=playerPos();
    IntPtr go=effectRoot("evronia-jail",at); if(go==IntPtr.Zero)return false;
    buildCage(goTransform(go));
    if(g_coopExtra!=null){                                          // co-op: the host places the same cage
        var inv=CultureInfo.InvariantCulture;
        g_coopExtra["jp"]=$"{at.x.ToString("0.00",inv)},{at.y.ToString("0.00",inv)},{at.z.ToString("0.00",inv)}";
        g_coopExtra["js"]=seconds;
    }
    int serial=++g_jailSerial;
    // Each new cage takes a fresh serial, and releaseJail bumps it too. A timer from an earlier or
    // already released cage then finds a newer serial and does nothing.
    after(seconds,()=>{ if(serial==g_jailSerial)releaseJail(); });
    ld_log("jail"); return !g_failed;
}
// one participant's own cage in a shared session; each cage owns its serial, so the release only fires for the last one placed
static void jailCopyRemove(int actor){ g_jailCopySerial.Remove(actor); g_failed=false; destroyNamed($"evronia-jail-{actor}"); g_failed=false; }
static void jailCopy(int actor,Vec3 pos,double seconds){
    Vec3 here=playerPos(); float dx=here.x-pos.x, dz=here.z-pos.z, dist=MathF.Sqrt(dx*dx+dz*dz);   // XZ only
    if(dist<0.9f && MathF.Abs(here.y-pos.y)<2.4f){                    // standing inside the other player's cage: step out of it
        // Right at the centre there is no direction to push along, so +X is used.
        if(dist<0.05f){ dx=1f; dz=0f; dist=1f; }
        // The player lands 1.4 m from the cage centre along the flat line through their
        // position, keeping their height.
        gameCall(new[]{"=FirstPersonController.get_transform","set_position",$"{fmt(pos.x+dx/dist*1.4f)},{fmt(here.y)},{fmt(pos.z+dz/dist*1.4f)}"});
        g_failed=false; ld_log($"coop: stepped out of player {actor}'s cage");
    }
    IntPtr parent=effectRoot($"evronia-jail-{actor}",pos);
    if(parent==IntPtr.Zero)return;
    buildCage(goTransform(parent));
    g_failed=false;                                                // a failed cage part must not fail the effect
    int serial=++g_jailCopyCounter; g_jailCopySerial[actor]=serial;
    // All actors share one counter. A newer cage for the same actor replaces its entry, so only
    // the newest timer removes it.
    after(seconds,()=>{ if(g_jailCopySerial.TryGetValue(actor,out int cur)&&cur==serial)jailCopyRemove(actor); });
    ld_log($"coop: cage of player {actor} for {seconds:0} s");
}

// ---- roots of our effects, and the player ----
// The player's feet: the first-person controller's own position. NaN when there is no player.
static Vec3 playerPos(){
    IntPtr p=LookupFirst("=FirstPersonController.get_transform","get_position"); g_failed=false;
    return p==IntPtr.Zero?new Vec3(float.NaN,float.NaN,float.NaN):Unbox<Vec3>(p);
}
// A fresh root object for an effect, standing at the given point; an older root of the same name goes first.
static unsafe IntPtr effectRoot(string name,Vec3 at){
    destroyNamed(name);
    IntPtr go=newGameObject(name); if(go==IntPtr.Zero)return IntPtr.Zero;
    call(ClassHandles.Transform,goTransform(go),"set_position",1,"UnityEngine.Vector3",(IntPtr)(&at));
    return go;
}
// Every active object of that name goes. Each is switched off first: Destroy only takes effect at the
// frame's end, and Find no longer sees an inactive object, so the loop moves on to the next one.
static unsafe void destroyNamed(string name){
    bool off=false;
    for(IntPtr go;(go=findRootUncached(name))!=IntPtr.Zero;){
        call(ClassHandles.GameObject,go,"SetActive",1,"System.Boolean",(IntPtr)(&off));
        if(g_failed){ g_failed=false; break; }
        unityDestroy(go);
    }
    g_failed=false;
}
static void unityDestroy(IntPtr o){ if(o!=IntPtr.Zero) call(ClassHandles.Object,IntPtr.Zero,"Destroy",1,"UnityEngine.Object",o); }
// local position, rotation and scale of an object in one go
static unsafe void place(IntPtr go,Vec3 p,Quat q,Vec3 s){
    IntPtr t=goTransform(go); if(t==IntPtr.Zero)return;
    call(ClassHandles.Transform,t,"set_localPosition",1,"UnityEngine.Vector3",(IntPtr)(&p));
    call(ClassHandles.Transform,t,"set_localRotation",1,"UnityEngine.Quaternion",(IntPtr)(&q));
    call(ClassHandles.Transform,t,"set_localScale",1,"UnityEngine.Vector3",(IntPtr)(&s));
}

// Download a preview picture of the targeted/random viewer. The host relays the URL
// and this fetches it: https only, at most 3 MB, and the body must be a readable picture.
static byte[] downloadPicture(string url,out int status){
    // status stays 0 when the URL is refused before any request is sent.
    status=0; if(!Uri.TryCreate(url,UriKind.Absolute,out var uri)||uri.Scheme!=Uri.UriSchemeHttps)return null;
    using var request=new HttpRequestMessage(HttpMethod.Get,uri);
    request.Headers.Referrer=s_tiktokReferer;   // TikTok image CDNs refuse hotlinking (HTTP 403) without their own origin
    request.Headers.TryAddWithoutValidation("Accept","image/png,image/jpeg,image/*;q=0.8");
    // ResponseHeadersRead returns once headers arrive, so the body is not buffered before the size
    // checks.
    using var response=g_pictureHttp.Send(request,HttpCompletionOption.ResponseHeadersRead);
    status=(int)response.StatusCode; if(response.StatusCode!=HttpStatusCode.OK){ ld_log($"picture failed: HTTP {status}"); return null; }
    // kMaxPicture is 3,145,728 bytes. A declared length over that is refused before reading.
    if(response.Content.Headers.ContentLength is long length && length>kMaxPicture)return null;
    using var source=response.Content.ReadAsStream();
    using var raw=new MemoryStream(); var buffer=new byte[81920]; int count;
    // Content-Length may be absent, so the count is also checked while reading. Reading stops at
    // most one 80 KB chunk past the limit.
    while((count=source.Read(buffer,0,buffer.Length))>0){ raw.Write(buffer,0,count); if(raw.Length>kMaxPicture)return null; }
    // An empty body yields null like the other failures.
    return raw.Length==0?null:readablePicture(raw.ToArray());
}

// ---- small vector helpers ----
static Vec3 MakeVec(float x,float y,float z)=>new Vec3(x,y,z);
static Vec3 AddVec(Vec3 a,Vec3 b)=>new Vec3(a.x+b.x,a.y+b.y,a.z+b.z);
static Vec3 SubtractVec(Vec3 a,Vec3 b)=>new Vec3(a.x-b.x,a.y-b.y,a.z-b.z);
static Vec3 ScaleVec(Vec3 a,float k)=>new Vec3(a.x*k,a.y*k,a.z*k);
static float VecLength(Vec3 a)=>MathF.Sqrt(a.x*a.x+a.y*a.y+a.z*a.z);
static float FlatDistance(Vec3 a,Vec3 b)=>MathF.Sqrt((a.x-b.x)*(a.x-b.x)+(a.z-b.z)*(a.z-b.z));
/// <summary>
/// A vector shorter than 1e-6 normalises to +Y instead of dividing by zero, which gives the
/// identity rotation.
/// </summary>
static Vec3 NormalizeVec(Vec3 a){ float l=VecLength(a); return l>1e-6f?ScaleVec(a,1/l):MakeVec(0,1,0); }

// rotation from +Y to the given direction
static Quat RotationUpTo(Vec3 d){ d=NormalizeVec(d);
    // Within about 0.8° of straight up or down, the axis length below nears zero and dividing by
    // it would blow up. Both poles are handled apart.
    if(d.y>0.9999f) return new Quat(0,0,0,1);
    if(d.y<-0.9999f) return new Quat(1,0,0,0);     // 180 degrees about X: the rotation axis would be the zero vector
    // The axis is up × d, which has no Y part. Its length equals the sine of the angle to +Y, so
    // dividing by it normalises the axis.
    float ax=d.z, az=-d.x, l=MathF.Sqrt(ax*ax+az*az);
    float ang=MathF.Acos(Math.Clamp(d.y,-1,1))*0.5f; float s=MathF.Sin(ang)/l;
    return new Quat(ax*s,0,az*s,MathF.Cos(ang));
}
// rotation about Y that turns +Z toward the flat forward direction
static Quat YawRotation(Vec3 fwd){ float a=MathF.Atan2(fwd.x,fwd.z)*0.5f; return new Quat(0,MathF.Sin(a),0,MathF.Cos(a)); }

// place a unit cube into a segment between two points: position at the midpoint, scale along the segment
static void segment(IntPtr go,Vec3 a,Vec3 b,float d){ var p=ScaleVec(AddVec(a,b),0.5f); var dir=SubtractVec(b,a); float L=Math.Max(0.001f,VecLength(dir)); place(go,p,RotationUpTo(dir),MakeVec(d,L/2,d)); }
}
