using System;
using System.Collections.Generic;
namespace VelleLix;

public static partial class GameBridge
{
    // Fades the screen out, runs the given step while it is black, then fades back in.
    static void blackout(Action mid)
    {
        // Fades out over 0.35 s, holds black for 0.35 s, then fades in over 0.45 s, so the whole
        // transition takes about 1.15 s.
        every(0.02, 0.35, t => fade((float)(t / 0.35)), () =>
        {
            // Forces full black, because the last stepped fade value can land just under 1.
            fade(1f);
            // A throwing step is only logged, so the fade-in is still scheduled and the screen
            // never stays black.
            try
            {
                mid();
            }
            catch (Exception ex)
            {
                ld_log("police: " + ex.Message);
            }
            after(0.35, () =>
                every(0.02, 0.45, t => fade(1f - (float)(t / 0.45)), () => fade(0f)));
        });
    }

    // A black veil over the whole screen at the given opacity, on a canvas above everything else;
    // 0 takes it away.
    static void fade(float a)
    {
        nint img = live(g_fadeImg);
        if (a <= 0f)
        {
            if (img != IntPtr.Zero)
                destroyNamed("evronia-fade");
            freeHandle(ref g_fadeImg, false);
            return;
        }
        if (img == IntPtr.Zero)
        {
            freeHandle(ref g_fadeImg, false);
            nint root = screenCanvas("evronia-fade", 32767);
            if (root == IntPtr.Zero)
                return;
            // Centred and larger than any screen, so it covers every aspect ratio.
            img = overlayOn(goTransform(root), "veil", new Vec2(20000f, 20000f));
            if (img == IntPtr.Zero)
                return;
            g_fadeImg = keep(img);
        }
        graphicColor(img, 0f, 0f, 0f, Math.Min(1f, a));
    }

    /// <summary>
    /// Sizes the card from its text: the wider of the two lines plus 96 px of padding, at least 480
    /// px wide and a fixed 169 px tall after rounding up.
    /// </summary>
    static byte[] policeHintPNG(string title, string line, out int W, out int H)
    {
        double w = Math.Max(ldWidth(line, true, 42d), ldWidth(title, true, 26d)) + 96d;
        w = Math.Max(w, 480d);
        double h = 168.6;
        int iw = (int)Math.Ceiling(w);
        int ih = (int)Math.Ceiling(h);
        W = iw;
        H = ih;
        return drawPNG(iw, ih, o =>
        {
            using (CanvasGraphics g = new CanvasGraphics(o, ih))
            {
                ldRound(g, 0d, 0d, iw, ih, 28d, 0x0A0A0AFFu, 0x1D3A8AFFu, 4d);
                double y = ih - 36d - 26d;
                ldText(g, title, true, 26d, 0x93B4FFFFu, iw / 2d, y, 1, 0d);
                y -= 64.1;
                // The line is limited to the card width minus the same 96 px padding.
                ldText(g, line, true, 42d, 0xFFFFFFFFu, iw / 2d, y, 1, iw - 96d);
            }
        });
    }

    /// <summary>
    /// Returns true when the arrest is handled, whether by the cruiser, by the cage fallback, or by
    /// adding time to an arrest already running.
    /// </summary>
    static bool police(double cellSeconds)
    {
        // An arrest in any phase other than none or WalkBack gets extra time instead of a second
        // cruiser.
        if (g_arrest != default(Arrest) && g_arrest != Arrest.WalkBack)
        {
            // Cell already runs on a deadline, so the time is added to it, capped at 600 s from
            // now; earlier phases still hold a duration, capped at 600 s.
            if (g_arrest == Arrest.Cell)
                g_cellUntil = Math.Min(g_cellUntil + cellSeconds, now() + 600d);
            else
                g_cellSecs = Math.Min(g_cellSecs + cellSeconds, 600d);
            ld_log("police: already on it, +" + fixed0(cellSeconds) + " s");
            return true;
        }
        Plan plan = makePlan();
        // Without a plan or a station, the cage gets 15 s extra, capped at 600 s; for example, 30
        // s becomes 45 s and 590 s becomes 600 s.
        if (plan == null || stationRoot() == IntPtr.Zero)
        {
            ld_log("police: the cage stands in");
            return SpawnJail(Math.Min(cellSeconds + 15d, 600d));
        }
        PoliceCar car = spawnCar(plan.approach, "evronia-police-car");
        if (car == null)
            return SpawnJail(Math.Min(cellSeconds + 15d, 600d));
        policeHint("");
        g_plan = plan;
        g_car = car;
        // at holds cumulative distances along the path, so the last entry is the full path length
        // and the car halts at the end of the approach.
        g_car.stopAt = car.at[car.at.Length - 1];
        g_cellSecs = cellSeconds;
        g_arrest = Arrest.Approach;
        g_phaseAt = now();
        // The serial is shared with remote arrests, and each new arrest takes the next number.
        g_arrestSerial++;
        if (g_coopExtra != null)
            g_coopExtra["ps"] = cellSeconds;
        policeHint(Localize("Die Polizei kommt!"));
        policeTickStart();
        ld_log($"police: on the way ({fixed0(car.at[car.at.Length - 1])} m), cell {fixed0(cellSeconds)} s");
        return true;
    }

    /// <summary>
    /// What bail does depends on the phase. During Approach the car is simply released; once the
    /// player is in the car they are set down beside it; in Drop or Cell only the release time
    /// changes.
    /// </summary>
    static void policeBail()
    {
        switch (g_arrest)
        {
            case Arrest.Approach:
                if (g_car != null)
                    g_car.stopAt = -1f;
                endArrest(false);
                return;
            case Arrest.Pickup:
            case Arrest.Ride:
                blackout(() =>
                {
                    PoliceCar car = g_car;
                    if (car != null)
                    {
                        // The drop spot is offset (2, 0, 1.2) in the car's yaw frame. A ray cast
                        // from 3 m above it over 8 m puts the feet 0.05 m above the ground, and
                        // with no hit the spot keeps the car's height.
                        eulerRotation(MakeVec(0f, car.yaw, 0f), out Quat rot);
                        Vec3 spot = AddVec(car.lastP, qrot(rot, MakeVec(2f, 0f, 1.2f)));
                        if (rayHit(MakeVec(spot.x, spot.y + 3f, spot.z), MakeVec(0f, -1f, 0f), 8f, out Vec3 ground))
                            spot = MakeVec(spot.x, ground.y + 0.05f, spot.z);
                        putPlayer(spot, car.yaw);
                        car.stopAt = -1f;
                        // Speed is capped at 2 before the car is released.
                        car.v = Math.Min(car.v, 2f);
                    }
                    playerControls(true);
                    startWalkBack();
                });
                // The phase is set now, before the fade finishes, so a second bail during the fade
                // reaches the default case and does nothing.
                g_arrest = Arrest.WalkBack;
                return;
            case Arrest.Drop:
            case Arrest.Cell:
                // Moving the release time to now ends the cell stay without touching the other
                // arrest state.
                g_cellUntil = now();
                return;
            default:
                return;
        }
    }

    /// <summary>
    /// The player's own walking and looking: off takes the FirstPersonController and its
    /// CharacterController out (kept in g_fpcOff and g_ccOff), on puts exactly those back.
    /// </summary>
    static unsafe void playerControls(bool on)
    {
        nint behaviour = klassOf("UnityEngine.CoreModule.dll", "UnityEngine", "Behaviour");
        nint collider = klassOf("UnityEngine.PhysicsModule.dll", "UnityEngine", "Collider");
        bool enabled = on;
        if (on)
        {
            nint fpcOn = live(g_fpcOff), ccOn = live(g_ccOff);
            if (fpcOn != IntPtr.Zero)
                call(behaviour, fpcOn, "set_enabled", 1, "System.Boolean", (IntPtr)(&enabled));
            if (ccOn != IntPtr.Zero)
                call(collider, ccOn, "set_enabled", 1, "System.Boolean", (IntPtr)(&enabled));
            freeHandle(ref g_fpcOff, false);
            freeHandle(ref g_ccOff, false);
            g_failed = false;
            return;
        }
        // Already off.
        if (g_fpcOff != IntPtr.Zero)
            return;
        nint fpcK = gameClass("FirstPersonController");
        nint fpc = fpcK == IntPtr.Zero ? IntPtr.Zero : instanceOf(fpcK);
        g_failed = false;
        if (fpc == IntPtr.Zero)
            return;
        nint cc = componentOf(call(ClassHandles.Component, fpc, "get_gameObject", 0, null),
                              klassOf("UnityEngine.PhysicsModule.dll", "UnityEngine", "CharacterController"));
        call(behaviour, fpc, "set_enabled", 1, "System.Boolean", (IntPtr)(&enabled));
        g_fpcOff = keep(fpc);
        if (cc != IntPtr.Zero)
        {
            call(collider, cc, "set_enabled", 1, "System.Boolean", (IntPtr)(&enabled));
            g_ccOff = keep(cc);
        }
        g_failed = false;
    }

    static void startWalkBack()
    {
        g_arrest = Arrest.WalkBack;
        // The car is handed to g_leaving and g_car is cleared, so the arrest no longer owns it.
        g_walkUntil = now() + 300.0;
        if (g_car != null)
        {
            g_car.stopAt = -1f;
            g_leaving.Add(g_car);
            g_car = null;
        }
    }

    static void policeTickStart()
    {
        // Only one tick loop runs; the flag is cleared only when the loop stops.
        if (g_policeTick)
            return;
        g_policeTick = true;
        after(0d, policeTick);
    }

    /// <summary>
    /// Reschedules itself for the next step while policeStep reports more work and g_ready holds.
    /// </summary>
    static void policeTick()
    {
        double t = now();
        bool more = false;
        try
        {
            more = policeStep(t);
        }
        catch (Exception ex)
        {
            ld_log("police tick: " + ex.Message);
            // A throwing step resets the police state, and since more stays false, the loop ends.
            policeReset();
        }
        if (more && g_ready)
        {
            after(0d, policeTick);
            return;
        }
        g_policeTick = false;
    }

    /// <summary>
    /// One step of everything the police does: the local arrest through its phases, other
    /// players' arrests and the cars driving off. True while any of them still needs steps.
    /// </summary>
    static bool policeStep(double t)
    {
        deskOfficerLater();
        foreach (int actor in new List<int>(g_remoteArrests.Keys))
            remoteArrestStep(actor, t);
        for (int i = g_leaving.Count - 1; i >= 0; i--)
        {
            // A car that ran out of road is gone.
            PoliceCar car = g_leaving[i];
            if (driveCar(car, t))
                continue;
            dropCar(ref car);
            g_leaving.RemoveAt(i);
        }
        switch (g_arrest)
        {
            case Arrest.Approach:
                if (!driveCar(g_car, t))
                {
                    endArrest(false);
                    break;
                }
                // Stopped at the kerb: the screen goes black and the player sits in the car.
                if (g_car.v < 0.05f && g_car.s >= g_car.stopAt - 0.1f)
                {
                    g_arrest = Arrest.Pickup;
                    g_phaseAt = t;
                    blackout(() =>
                    {
                        if (g_car == null || g_arrest != Arrest.Pickup)
                            return;
                        playerControls(false);
                        g_seated = true;
                        g_lookOff = 0f;
                        g_lookSet = float.NaN;
                        seatPlayer(g_car);
                    });
                    policeHint(Localize("Du bist verhaftet!", "You are under arrest!"));
                    ld_log("police: picked up");
                }
                break;
            case Arrest.Pickup:
                driveCar(g_car, t);
                if (g_seated)
                    seatPlayer(g_car);
                // Once the fade is over, the car takes the road to the station.
                if (t - g_phaseAt >= 1.6)
                {
                    g_car.path = g_plan.ride;
                    g_car.at = new float[g_car.path.Count];
                    for (int i = 1; i < g_car.path.Count; i++)
                        g_car.at[i] = g_car.at[i - 1] + FlatDistance(g_car.path[i], g_car.path[i - 1]);
                    g_car.s = 0f;
                    g_car.v = 0f;
                    g_car.stopAt = g_plan.rideStop;
                    g_arrest = Arrest.Ride;
                    g_phaseAt = t;
                    policeHint(Localize("Auf dem Weg zur Wache", "On the way to the station"));
                }
                break;
            case Arrest.Ride:
                if (!driveCar(g_car, t))
                {
                    endArrest(false);
                    break;
                }
                if (g_seated)
                    seatPlayer(g_car);
                // At the station: black again, and the player stands in the cell behind a shut door.
                if (g_car.v < 0.05f && g_car.s >= g_car.stopAt - 0.1f)
                {
                    g_arrest = Arrest.Drop;
                    g_phaseAt = t;
                    blackout(() =>
                    {
                        if (g_arrest != Arrest.Drop)
                            return;
                        g_seated = false;
                        putPlayer(stCellSpot(), ShellYaw(0f));
                        cellDoor(false, false);
                        playerControls(true);
                        g_cellUntil = now() + g_cellSecs;
                        g_arrest = Arrest.Cell;
                        // Set down once more while the screen is still black, should the
                        // controller have held its old place.
                        after(0.35, DelegateCache.Instance.RespawnAtCell);
                        policeHint(Localize("In der Zelle", "In the cell") + " · " + fixed0(g_cellSecs) + " s");
                        ld_log($"police: in the cell for {fixed0(g_cellSecs)} s");
                    });
                }
                break;
            case Arrest.Drop:
                driveCar(g_car, t);
                if (g_seated)
                    seatPlayer(g_car);
                break;
            case Arrest.Cell:
                // The car is no longer needed.
                if (g_car != null)
                {
                    g_car.stopAt = -1f;
                    g_leaving.Add(g_car);
                    g_car = null;
                }
                if (t >= g_cellUntil)
                    endArrest(true);
                break;
            case Arrest.WalkBack:
                // Over once the player is back in the store, or after the walk's time.
                if (inStore() || t >= g_walkUntil)
                {
                    g_arrest = Arrest.None;
                    policeHint("");
                    ld_log("police: over");
                }
                break;
        }
        return g_arrest != Arrest.None || g_leaving.Count > 0 || g_remoteArrests.Count > 0;
    }

    /// <summary>
    /// Ends the local arrest and gives the player the controls back. After a served cell stay the
    /// door opens and the way back to the store begins; otherwise the car drives off and the arrest
    /// is simply over.
    /// </summary>
    static void endArrest(bool served)
    {
        if (g_seated)
        {
            g_seated = false;
            playerControls(true);
        }
        g_plan = null;
        if (served)
        {
            cellDoor(true, true);
            startWalkBack();
            policeHint(Localize("Frei! Zurück in den Laden.", "Free! Back to the store."));
            ld_log("police: out of the cell");
            return;
        }
        if (g_car != null)
        {
            g_car.stopAt = -1f;
            g_leaving.Add(g_car);
            g_car = null;
        }
        g_arrest = Arrest.None;
        policeHint("");
        ld_log("police: arrest ended");
    }

    /// <summary>
    /// Drops every police car, local and remote, gives the player the controls back, and clears
    /// the fade and the hint.
    /// </summary>
    static void policeReset()
    {
        dropCar(ref g_car);
        foreach (PoliceCar leaving in g_leaving)
        {
            PoliceCar car = leaving;
            dropCar(ref car);
        }
        g_leaving.Clear();
        foreach (var arrest in g_remoteArrests.Values)
        {
            PoliceCar car = arrest.car;
            dropCar(ref car);
        }
        g_remoteArrests.Clear();
        g_remotePlans.Clear();
        g_seated = false;
        playerControls(true);
        g_arrest = Arrest.None;
        g_plan = null;
        fade(0f);
        policeHint("");
    }

    /// <summary>
    /// The police card at the top of the screen: the line under a POLICE title, on a canvas of its
    /// own. An empty line takes the card away; the same line is not drawn twice.
    /// </summary>
    static unsafe void policeHint(string line)
    {
        if (line == g_hintText)
            return;
        g_hintText = line;
        if (string.IsNullOrEmpty(line))
        {
            overlaySet(live(g_hintRaw), null);
            freeHandle(ref g_hintRaw, false);
            freeHandle(ref g_hintRoot, true);
            return;
        }
        byte[] png = policeHintPNG(Localize("POLIZEI", "POLICE"), line, out int w, out int h);
        if (png == null)
            return;
        nint root = live(g_hintRoot);
        if (root == IntPtr.Zero)
        {
            freeHandle(ref g_hintRaw, false);
            freeHandle(ref g_hintRoot, true);
            root = screenCanvas("evronia-police-hint", 32100);
            if (root == IntPtr.Zero)
                return;
            g_hintRoot = keep(root);
        }
        // Drawn at twice its size, 90 px below the top of the 1080-high canvas.
        var size = new Vec2(w / 2f, h / 2f);
        nint raw = overlayOn(goTransform(root), "card", size);
        if (raw == IntPtr.Zero)
            return;
        if (g_hintRaw == IntPtr.Zero)
            g_hintRaw = keep(raw);
        var at = new Vec2(0f, 540f - 90f - size.y / 2f);
        call(ClassHandles.RectTransform, transformOf(raw), "set_anchoredPosition", 1, "UnityEngine.Vector2", (IntPtr)(&at));
        overlaySet(raw, png);
        g_failed = false;
    }

    static void remoteArrest(int actor, double cellSeconds)
    {
        Plan plan = makePlan();
        if (plan == null || stationRoot() == IntPtr.Zero)
        {
            // The fallback jail copy goes at the actor's avatar, or at the local player when no
            // avatar position is found. Its time gets +15 s with no cap.
            jailCopy(actor, avatarPos(actor, out Vec3 at) ? at : playerPos(), cellSeconds + 15d);
            return;
        }
        PoliceCar car = spawnCar(plan.approach, $"evronia-police-car-{actor}");
        if (car == null)
            return;
        car.stopAt = car.at[car.at.Length - 1];
        // Any car still held for the same actor is dropped before it is replaced.
        if (g_remoteArrests.TryGetValue(actor, out var previous))
        {
            PoliceCar old = previous.Item1;
            dropCar(ref old);
        }
        int serial = ++g_arrestSerial;
        // The arrest tuple is (car, wait-until time, serial); -1 means no wait yet.
        g_remoteArrests[actor] = (car, -1d, serial);
        // The plan tuple is (plan, cell seconds, stage), and the stage starts at 0.
        g_remotePlans[actor] = (plan, cellSeconds, 0);
        policeTickStart();
        ld_log($"coop: police for player {actor}");
    }

    /// <summary>
    /// Stages: 0 approach, 1 pause at the pickup, 2 ride, 3 in the cell, 4 done. Each stage moves
    /// forward at most once per call.
    /// </summary>
    static void remoteArrestStep(int actor, double t)
    {
        if (!g_remoteArrests.TryGetValue(actor, out var arrest) || !g_remotePlans.TryGetValue(actor, out var plan))
            return;
        PoliceCar car = arrest.Item1;
        // When driveCar reports false, the car and both entries for the actor are removed.
        if (!driveCar(car, t))
        {
            dropCar(ref car);
            g_remoteArrests.Remove(actor);
            g_remotePlans.Remove(actor);
            return;
        }
        // Counts as arrived when nearly stopped (under 0.05) and within 0.1 of stopAt. A 1.6 s
        // pause then follows.
        if (plan.Item3 == 0 && car.v < 0.05f && car.s >= car.stopAt - 0.1f)
        {
            g_remotePlans[actor] = (plan.Item1, plan.Item2, 1);
            g_remoteArrests[actor] = (car, t + 1.6, arrest.Item3);
            return;
        }
        if (plan.Item3 == 1 && t >= arrest.Item2)
        {
            car.path = plan.Item1.ride;
            // A new float array starts zero-filled, so at[0] is 0; for example, flat gaps of 3 and
            // 4 between points give {0, 3, 7}.
            car.at = new float[car.path.Count];
            for (int i = 1; i < car.path.Count; i++)
                car.at[i] = car.at[i - 1] + FlatDistance(car.path[i], car.path[i - 1]);
            car.s = 0f;
            car.v = 0f;
            car.stopAt = plan.Item1.rideStop;
            g_remotePlans[actor] = (plan.Item1, plan.Item2, 2);
            return;
        }
        if (plan.Item3 == 2 && car.v < 0.05f && car.s >= car.stopAt - 0.1f)
        {
            cellDoor(false, false);
            g_remotePlans[actor] = (plan.Item1, plan.Item2, 3);
            // The wait runs until 0.8 s plus the cell seconds after arrival. The car is released
            // at the same time.
            g_remoteArrests[actor] = (car, t + 0.8 + plan.Item2, arrest.Item3);
            car.stopAt = -1f;
            return;
        }
        if (plan.Item3 == 3 && t >= arrest.Item2)
        {
            cellDoor(true, true);
            g_remotePlans[actor] = (plan.Item1, plan.Item2, 4);
        }
    }

    static void remoteBail(int actor)
    {
        // Runs first, so a cage-only arrest with no car is cleared too.
        jailCopyRemove(actor);
        if (!g_remoteArrests.TryGetValue(actor, out var arrest) || !g_remotePlans.TryGetValue(actor, out var plan))
            return;
        arrest.Item1.stopAt = -1f;
        if (plan.Item3 == 3)
        {
            cellDoor(true, true);
            g_remotePlans[actor] = (plan.Item1, plan.Item2, 4);
            return;
        }
        // An actor not yet in the ride is marked 4, which no stage handles, so the car only keeps
        // driving until driveCar fails. Stage 2 is left as it is.
        if (plan.Item3 < 2)
            g_remotePlans[actor] = (plan.Item1, plan.Item2, 4);
    }

    /// <summary>
    /// A police car of our own at the start of a path: a root named name, with its pivot
    /// kSeatHipY + 0.28 m above the road so the seat offset of seatOf lands at hip height, and a
    /// body of primitives without colliders. The red and blue lenses and lamps of its light bar
    /// go into lenses and lamps, red first. Null for a path of fewer than two points.
    /// </summary>
    static PoliceCar spawnCar(List<Vec3> path, string name)
    {
        if (path == null || path.Count < 2)
            return null;
        nint go = newGameObject(name);
        if (go == IntPtr.Zero)
            return null;
        var car = new PoliceCar { root = keep(go), path = path, at = new float[path.Count] };
        for (int i = 1; i < path.Count; i++)
            car.at[i] = car.at[i - 1] + FlatDistance(path[i], path[i - 1]);
        nint t = goTransform(go);
        float y0 = -(kSeatHipY + 0.28f);
        nint white = M(0.95f, 0.95f, 0.95f), navy = M(0.05f, 0.07f, 0.14f), tyre = M(0.06f, 0.06f, 0.06f);
        // Lower body, white doors, tinted cabin and roof, 4.5 m long with the nose at +z.
        primitive(3, t, MakeVec(0f, y0 + 0.55f, 0f), MakeVec(1.8f, 0.7f, 4.5f), navy, false);
        primitive(3, t, MakeVec(0f, y0 + 0.6f, -0.1f), MakeVec(1.82f, 0.36f, 2.1f), white, false);
        primitive(3, t, MakeVec(0f, y0 + 1.175f, -0.2f), MakeVec(1.6f, 0.55f, 2.3f), M(0.08f, 0.10f, 0.13f), false);
        primitive(3, t, MakeVec(0f, y0 + 1.47f, -0.2f), MakeVec(1.5f, 0.05f, 2.0f), white, false);
        foreach (float wx in new[] { -0.85f, 0.85f })
            foreach (float wz in new[] { -1.4f, 1.4f })
                turn(primitive(2, t, MakeVec(wx, y0 + 0.33f, wz), MakeVec(0.66f, 0.12f, 0.66f), tyre, false), 0f, 0f, 90f);
        foreach (float hx in new[] { -0.6f, 0.6f })
            primitive(3, t, MakeVec(hx, y0 + 0.7f, 2.26f), MakeVec(0.35f, 0.12f, 0.03f), Glow(1f, 0.97f, 0.85f), false);
        // Light bar on the roof.
        primitive(3, t, MakeVec(0f, y0 + 1.54f, -0.1f), MakeVec(1.1f, 0.1f, 0.25f), navy, false);
        foreach ((float lx, Color c) in new[] { (-0.3f, new Color(1f, 0.08f, 0.05f, 1f)), (0.3f, new Color(0.1f, 0.3f, 1f, 1f)) })
        {
            car.lenses.Add(keep(primitive(3, t, MakeVec(lx, y0 + 1.56f, -0.1f), MakeVec(0.45f, 0.1f, 0.22f), Glow(c.r, c.g, c.b), false)));
            car.lamps.Add(keep(pointLight(t, MakeVec(lx, y0 + 1.8f, -0.1f), c, 2f, 8f)));
        }
        driveCar(car, now());
        g_failed = false;
        return car;
    }

    /// <summary>
    /// Moves a car on along its path for the time since the last call: up to kCarMax, speeding up
    /// at kCarAccel and slowing so it halts exactly at stopAt. Released (stopAt below 0), it
    /// drives on at full speed and is done at the path's end. Faces along the path over the axles,
    /// kAxleToMid either side, and flashes its beacons in turn. False when the car is gone or done.
    /// </summary>
    static unsafe bool driveCar(PoliceCar c, double t)
    {
        nint go = c == null ? IntPtr.Zero : live(c.root);
        if (go == IntPtr.Zero)
            return false;
        float end = c.at[c.at.Length - 1];
        if (c.stopAt < 0f && c.s >= end)
            return false;
        // The first call only places the car; later gaps are held to 0.1 s.
        float dt = c.lastT > 0d ? (float)Math.Clamp(t - c.lastT, 0d, 0.1) : 0f;
        c.lastT = t;
        // The fastest speed that can still brake to a halt in the distance left.
        float left = c.stopAt >= 0f ? Math.Max(0f, Math.Min(c.stopAt, end) - c.s) : float.MaxValue;
        c.v = Math.Min(Math.Min(c.v + kCarAccel * dt, kCarMax), MathF.Sqrt(2f * kCarBrake * left));
        c.s = Math.Min(c.s + c.v * dt, c.stopAt >= 0f ? Math.Min(c.stopAt, end) : end);
        Vec3 mid = pathAt(c, c.s), ahead = pathAt(c, c.s + kAxleToMid), behind = pathAt(c, c.s - kAxleToMid);
        if (FlatDistance(ahead, behind) > 1e-3f)
        {
            c.yaw = MathF.Atan2(ahead.x - behind.x, ahead.z - behind.z) * 180f / MathF.PI;
            c.yawSet = true;
        }
        c.lastP = MakeVec(mid.x, mid.y + kSeatHipY + 0.28f, mid.z);
        eulerRotation(MakeVec(0f, c.yaw, 0f), out Quat q);
        poseAt(goTransform(go), c.lastP, q);
        // Red and blue take turns four times a second.
        bool red = (int)(t * 4d) % 2 == 0;
        nint lightK = klassOf("UnityEngine.CoreModule.dll", "UnityEngine", "Light");
        for (int i = 0; i < c.lamps.Count; i++)
        {
            bool on = (i == 0) == red;
            nint lamp = live(c.lamps[i]), lens = live(c.lenses[i]);
            if (lamp != IntPtr.Zero)
                call(lightK, lamp, "set_enabled", 1, "System.Boolean", (IntPtr)(&on));
            showGo(lens, on);
        }
        g_failed = false;
        return true;
    }

    /// <summary>
    /// The people around: every Customer, street people included as its subclasses. The scan is
    /// kept as GC handles for 2 s; people gone since then are left out.
    /// </summary>
    static List<nint> customersNow()
    {
        if (now() - g_custAt > 2d)
        {
            g_custAt = now();
            foreach (nint h in g_custHandles)
                Il2CppNative.il2cpp_gchandle_free(h);
            g_custHandles.Clear();
            foreach (nint c in objectsOf("Customer"))
                g_custHandles.Add(keep(c));
            g_failed = false;
        }
        var people = new List<nint>();
        foreach (nint h in g_custHandles)
        {
            nint c = live(h);
            if (c != IntPtr.Zero)
                people.Add(c);
        }
        return people;
    }

    /// <summary>
    /// Every component of a class on an object and anywhere below it, inactive ones included.
    /// </summary>
    static unsafe List<nint> compsDeep(nint go, nint klass)
    {
        if (go == IntPtr.Zero || klass == IntPtr.Zero)
            return new List<nint>();
        bool inactive = true;
        nint arr = call(ClassHandles.GameObject, go, "GetComponentsInChildren", 2, "System.Type,System.Boolean",
                        typeOf(klass), (IntPtr)(&inactive));
        g_failed = false;
        return arrayObjects(arr);
    }

    // A transform's world position; NaN when it cannot be read.
    static Vec3 tpos(nint t)
    {
        nint r = call(ClassHandles.Transform, t, "get_position", 0, null);
        g_failed = false;
        return r == IntPtr.Zero ? MakeVec(float.NaN, float.NaN, float.NaN) : Unbox<Vec3>(r);
    }

    // A component's world position, through its transform.
    static Vec3 posOf(nint c)
    {
        return tpos(transformOf(c));
    }

    // Picks an adult street person near the player whose model can be copied as an officer.
    static nint driverTemplate()
    {
        Vec3 me = playerPos();
        nint best = IntPtr.Zero;
        float bestScore = 1e9f;
        // The lowest score wins: distance in metres, minus 1000 for a "Business Man" name, minus
        // 100 per metre of height. For example, someone 10 m away and 1.8 m tall scores -170.
        foreach (nint person in customersNow())
        {
            // Objects whose class is exactly Customer are skipped.
            if (className(Il2CppNative.il2cpp_object_get_class(person)) == "Customer")
                continue;
            nint go = call(ClassHandles.Component, person, "get_gameObject", 0, null, Array.Empty<nint>());
            // The failure flag is cleared after each call; a zero result is handled right here.
            g_failed = false;
            if (go == IntPtr.Zero)
                continue;
            List<nint> animators = compsDeep(go, animatorK());
            // Only models with exactly one animator are used.
            nint[] bones = animators.Count == 1 ? findBones(animators[0]) : null;
            if (bones == null)
                continue;
            float height = tpos(bones[2]).y - MathF.Min(tpos(bones[11]).y, tpos(bones[14]).y);
            string name = il2str(call(ClassHandles.Object, go, "get_name", 0, null, Array.Empty<nint>()));
            g_failed = false;
            // Each name is logged only once.
            if (s_driverLogged.Add("h:" + name))
                ld_log($"police: street person '{name}' head {fixed2(height)} m over the feet");
            if (height < 1.3f || height > 2.1f)
                continue;
            string lower = name.ToLowerInvariant();
            if (lower.Contains("kid") || lower.Contains("child") || lower.Contains("girl") || lower.Contains("boy"))
                continue;
            float score = FlatDistance(posOf(person), me) - (name.Contains("Business Man") ? 1000 : 0) - height * 100f;
            if (score < bestScore)
            {
                bestScore = score;
                best = go;
            }
        }
        // Returns the gameObject, not the person, or zero when nobody fits.
        return best;
    }

    /// <summary>
    /// The 15 bones of a figure in s_boneNames order (hips, chest, head, arms, legs), found by name
    /// anywhere under the animator; null when one is missing. A figure without them is remembered,
    /// so it is searched only once.
    /// </summary>
    static nint[] findBones(nint animator)
    {
        int id = instanceId(animator);
        if (s_humanKnown.TryGetValue(id, out bool human) && !human)
            return null;
        nint go = call(ClassHandles.Component, animator, "get_gameObject", 0, null, Array.Empty<nint>());
        g_failed = false;
        // The first transform of a name wins, which is the one nearest the top.
        var byKey = new Dictionary<string, nint>();
        foreach (nint t in compsDeep(go, ClassHandles.Transform))
            byKey.TryAdd(boneKey(goName(t)), t);
        var bones = new nint[RagPointCount];
        for (int i = 0; i < RagPointCount; i++)
        {
            foreach (string name in s_boneNames[i])
                if (byKey.TryGetValue(name, out bones[i]))
                    break;
            if (bones[i] == IntPtr.Zero)
            {
                s_humanKnown[id] = false;
                ld_log($"bones: '{goName(go)}' has no '{s_boneNames[i][0]}'");
                return null;
            }
        }
        s_humanKnown[id] = true;
        return bones;
    }

    // A GC handle that keeps an object from being collected; zero for none.
    static nint keep(nint o)
    {
        return o == IntPtr.Zero ? IntPtr.Zero : Il2CppNative.il2cpp_gchandle_new(o, false);
    }

    // The object a handle keeps, or zero once the engine has destroyed it.
    static nint live(nint h)
    {
        if (h == IntPtr.Zero)
            return IntPtr.Zero;
        nint o = Il2CppNative.il2cpp_gchandle_get_target(h);
        return unityAlive(o) ? o : IntPtr.Zero;
    }

    /// <summary>
    /// An empty child of parent at a local point, turned yaw degrees about the up axis; its
    /// transform, to hang other parts on.
    /// </summary>
    static unsafe nint holder(nint parent, string name, Vec3 lp, float yaw)
    {
        // newGameObject reads g_failed, so an earlier failure must not count against it.
        g_failed = false;
        nint go = newGameObject(name);
        if (go == IntPtr.Zero)
            return IntPtr.Zero;
        nint t = goTransform(go);
        bool stay = false;
        call(ClassHandles.Transform, t, "SetParent", 2, "UnityEngine.Transform,System.Boolean", parent, (IntPtr)(&stay));
        eulerRotation(MakeVec(0f, yaw, 0f), out Quat q);
        place(go, lp, q, MakeVec(1f, 1f, 1f));
        g_failed = false;
        return t;
    }

    static void addDeskOfficer(nint parent, Vec3 seat, float yaw)
    {
        nint seatHolder = holder(parent, "desk-officer", seat, yaw);
        if (seatHolder == IntPtr.Zero)
            return;
        if (driverTemplate() == IntPtr.Zero)
        {
            // With no template yet, the seat is kept so deskOfficerLater can fill it.
            g_deskSeat = keep(seatHolder);
            return;
        }
        addDriver(seatHolder, MakeVec(0f, 0f, 0f));
    }

    static void deskOfficerLater()
    {
        // Tries at most once every 5 s.
        if (g_deskSeat == IntPtr.Zero || now() - g_deskTry < 5d)
            return;
        g_deskTry = now();
        nint seatHolder = live(g_deskSeat);
        if (seatHolder == IntPtr.Zero)
        {
            g_deskSeat = IntPtr.Zero;
            return;
        }
        if (driverTemplate() == IntPtr.Zero)
        {
            // Logs on the 1st, 7th, 13th and later misses, so waiting does not flood the log.
            if (++g_deskMiss % 6 == 1)
                ld_log($"police: desk officer waits ({customersNow().Count} people around)");
            return;
        }
        g_deskSeat = IntPtr.Zero;
        addDriver(seatHolder, MakeVec(0f, 0f, 0f));
    }

    /// <summary>
    /// A copy of a street person (driverTemplate) sitting on a seat holder with the hips at the
    /// offset in its frame. The copy is made under an inactive parent, so none of its scripts
    /// wake; scripts, agent, colliders and body are destroyed, then it is bent to sit with its
    /// animator off: chest up, thighs forward, shins down.
    /// </summary>
    static unsafe void addDriver(nint seat, Vec3 offset)
    {
        nint template = driverTemplate();
        nint tmp = seat == IntPtr.Zero || template == IntPtr.Zero ? IntPtr.Zero : newGameObject("evronia-driver-tmp");
        if (tmp == IntPtr.Zero)
            return;
        bool off = false, stay = false;
        call(ClassHandles.GameObject, tmp, "SetActive", 1, "System.Boolean", (IntPtr)(&off));
        nint copy = call(ClassHandles.Object, IntPtr.Zero, "Instantiate", 2, "UnityEngine.Object,UnityEngine.Transform",
                         template, goTransform(tmp));
        if (copy != IntPtr.Zero)
        {
            // Scripts go first, before the agent and body they may require.
            foreach (nint k in new[] { klassOf("UnityEngine.CoreModule.dll", "UnityEngine", "MonoBehaviour"),
                                       klassOf("UnityEngine.AIModule.dll", "UnityEngine.AI", "NavMeshAgent"),
                                       klassOf("UnityEngine.PhysicsModule.dll", "UnityEngine", "Collider"),
                                       klassOf("UnityEngine.PhysicsModule.dll", "UnityEngine", "Rigidbody") })
                foreach (nint comp in compsDeep(copy, k))
                    call(ClassHandles.Object, IntPtr.Zero, "DestroyImmediate", 1, "UnityEngine.Object", comp);
            call(ClassHandles.Object, copy, "set_name", 1, "System.String", ToIl2CppString("evronia-officer"));
            call(ClassHandles.Transform, goTransform(copy), "SetParent", 2, "UnityEngine.Transform,System.Boolean", seat, (IntPtr)(&stay));
            place(copy, MakeVec(0f, 0f, 0f), new Quat(0f, 0f, 0f, 1f), MakeVec(1f, 1f, 1f));
            List<nint> animators = compsDeep(copy, animatorK());
            nint[] bones = animators.Count == 1 ? findBones(animators[0]) : null;
            if (bones != null)
            {
                call(animatorK(), animators[0], "set_enabled", 1, "System.Boolean", (IntPtr)(&off));
                nint fb = call(ClassHandles.Transform, seat, "get_forward", 0, null);
                Vec3 fwd = fb == IntPtr.Zero ? MakeVec(0f, 0f, 1f) : Unbox<Vec3>(fb);
                // Turns a bone so the way to its child points along dir.
                void aim(nint bone, nint child, Vec3 dir)
                {
                    nint rb = call(ClassHandles.Transform, bone, "get_rotation", 0, null);
                    if (rb == IntPtr.Zero)
                        return;
                    Quat q = QuatMultiply(qFromTo(NormalizeVec(SubtractVec(tpos(child), tpos(bone))), dir), Unbox<Quat>(rb));
                    call(ClassHandles.Transform, bone, "set_rotation", 1, "UnityEngine.Quaternion", (IntPtr)(&q));
                }
                aim(bones[1], bones[2], MakeVec(0f, 1f, 0f));
                // Thigh, knee, foot: 9 to 11 on the left, 12 to 14 on the right.
                for (int leg = 9; leg <= 12; leg += 3)
                {
                    aim(bones[leg], bones[leg + 1], fwd);
                    aim(bones[leg + 1], bones[leg + 2], MakeVec(0f, -1f, 0f));
                }
                // The whole figure moves so its hips come to the seat point.
                nint sp = call(ClassHandles.Transform, seat, "TransformPoint", 1, "UnityEngine.Vector3", (IntPtr)(&offset));
                nint ct = goTransform(copy);
                if (sp != IntPtr.Zero)
                {
                    Vec3 p = AddVec(tpos(ct), SubtractVec(Unbox<Vec3>(sp), tpos(bones[0])));
                    call(ClassHandles.Transform, ct, "set_position", 1, "UnityEngine.Vector3", (IntPtr)(&p));
                }
            }
            else
            {
                place(copy, offset, new Quat(0f, 0f, 0f, 1f), MakeVec(1f, 1f, 1f));
            }
        }
        unityDestroy(tmp);
        g_failed = false;
    }

    /// <summary>
    /// The rotation turns +Z onto f and +Y onto u with its part along f removed. u must not be
    /// parallel to f.
    /// </summary>
    static Quat frameRot(Vec3 f, Vec3 u)
    {
        f = NormalizeVec(f);
        Quat toForward = qFromTo(MakeVec(0f, 0f, 1f), f);
        Vec3 up = qrot(toForward, MakeVec(0f, 1f, 0f));
        Vec3 wantUp = NormalizeVec(SubtractVec(u, ScaleVec(f, dot(u, f))));
        return QuatMultiply(qFromTo(up, wantUp), toForward);
    }

    /// <summary>
    /// Station-local to world: x along the station's right, z along StationForward, and y straight
    /// up, unrotated.
    /// </summary>
    static Vec3 stPoint(float x, float y, float z)
    {
        return AddVec(AddVec(StationOrigin, ScaleVec(rightOf(StationForward), x)),
                      AddVec(ScaleVec(StationForward, z), MakeVec(0f, y, 0f)));
    }

    static float ShellYaw(float localYaw)
    {
        // atan2(x, z) makes +Z 0° and +X 90°, matching a yaw about the up axis.
        return MathF.Atan2(StationForward.x, StationForward.z) * 180f / MathF.PI + localYaw;
    }

    static Vec3 stCellSpot()
    {
        return stPoint(-7.85f, -3.2f, -1.7f);
    }

    /// <summary>
    /// The police station's root transform. Built where kStationHint stands, its front toward the
    /// nearest car lane and at that lane's height: the shell, lobby and corridor, then the stairs
    /// and the cell block below. Zero without a road network; a failed try waits 30 s.
    /// </summary>
    static unsafe nint stationRoot()
    {
        nint go = findRootUncached(kStation);
        if (go != IntPtr.Zero)
            return goTransform(go);
        if (g_stTried > 0d && now() - g_stTried < 30d)
            return IntPtr.Zero;
        g_stTried = now();
        Road r = roads();
        int lane = -1;
        for (int i = 0; r != null && i < r.p.Length; i++)
            if (r.car[i] && (lane < 0 || FlatDistance(r.p[i], kStationHint) < FlatDistance(r.p[lane], kStationHint)))
                lane = i;
        if (lane < 0)
            return IntPtr.Zero;
        StationOrigin = MakeVec(kStationHint.x, r.p[lane].y, kStationHint.z);
        StationForward = NormalizeVec(MakeVec(kStationHint.x - r.p[lane].x, 0f, kStationHint.z - r.p[lane].z));
        // The footprint takes the lobby's bench and desk and a corridor wide enough for the stairs.
        g_stL = -3.5f;
        g_stR = 4.1f;
        g_stD = 4.6f;
        g_stFound = true;
        go = newGameObject(kStation);
        if (go == IntPtr.Zero)
            return IntPtr.Zero;
        nint rt = goTransform(go);
        Vec3 at = StationOrigin;
        Quat q = YawRotation(StationForward);
        poseAt(rt, at, q);
        stationLooks();
        buildShell(rt);
        buildLobby(rt);
        buildCorridor(rt);
        buildCellBlock(rt);
        g_failed = false;
        ld_log($"station: built at ({fixed0(at.x)}, {fixed0(at.z)})");
        roomIntruders();
        return rt;
    }

    /// <summary>
    /// Slides the door of the first south cell shut or open; open, it stands in front of the
    /// cell's own bars. Slowly takes a second over it, otherwise it jumps.
    /// </summary>
    static unsafe void cellDoor(bool open, bool slowly)
    {
        nint root = stationRoot();
        nint door = root == IntPtr.Zero ? IntPtr.Zero
            : call(ClassHandles.Transform, root, "Find", 1, "System.String", ToIl2CppString("cell-block/cell-door"));
        g_failed = false;
        if (door == IntPtr.Zero)
            return;
        Vec3 to = MakeVec(open ? -8.8f : -7.85f, 0f, kCellSouth + 0.09f);
        nint cur = call(ClassHandles.Transform, door, "get_localPosition", 0, null);
        Vec3 from = cur == IntPtr.Zero ? to : Unbox<Vec3>(cur);
        nint h = keep(door);
        void slide(double f)
        {
            nint d = live(h);
            if (d == IntPtr.Zero)
                return;
            Vec3 p = AddVec(from, ScaleVec(SubtractVec(to, from), (float)f));
            call(ClassHandles.Transform, d, "set_localPosition", 1, "UnityEngine.Vector3", (IntPtr)(&p));
            g_failed = false;
        }
        if (!slowly)
        {
            slide(1d);
            Il2CppNative.il2cpp_gchandle_free(h);
            return;
        }
        every(0.02, 1d, slide, () =>
        {
            slide(1d);
            Il2CppNative.il2cpp_gchandle_free(h);
        });
    }

    static unsafe bool boundsOf(nint klass, nint comp, out Vec3 c, out Vec3 e)
    {
        c = default;
        e = default;
        nint boxed = call(klass, comp, "get_bounds", 0, null, Array.Empty<nint>());
        g_failed = false;
        if (boxed == IntPtr.Zero)
            return false;
        // A boxed Unity Bounds holds its centre and then its extents as six floats.
        float* f = (float*)Il2CppNative.il2cpp_object_unbox(boxed);
        c = MakeVec(f[0], f[1], f[2]);
        e = MakeVec(f[3], f[4], f[5]);
        return true;
    }

    static uint colKey(Color c)
    {
        // Packs 8-bit RGBA with red in the high byte; for example, (1, 0.5, 0, 1) becomes
        // 0xFF7F00FF.
        return (uint)(c.r * 255f) << 24 | (uint)(c.g * 255f) << 16 | (uint)(c.b * 255f) << 8 | (uint)(c.a * 255f);
    }

    static Surf MakeSurface(string key, byte[] raw, Color tint, float metal, float gloss, float size)
    {
        return new Surf
        {
            tex = raw != null ? keep(textureFromPNG(raw)) : IntPtr.Zero,
            tint = tint,
            metal = metal,
            gloss = gloss,
            size = size,
            key = key,
        };
    }

    // Box whose texture is tiled by its two largest extents.
    static nint SurfacedBox(nint parent, float x0, float y0, float z0, float x1, float y1, float z1, Surf s, bool solid)
    {
        // The smallest extent is dropped. A 4 × 0.2 × 3 box with size 2 tiles 2 by 1.5.
        float[] ext = { MathF.Abs(x1 - x0), MathF.Abs(y1 - y0), MathF.Abs(z1 - z0) };
        Array.Sort(ext);
        return PrimitiveBox(parent, x0, y0, z0, x1, y1, z1, surfMat(s, ext[2] / s.size, ext[1] / s.size), solid);
    }

    static nint PrimitiveBox(nint parent, float x0, float y0, float z0, float x1, float y1, float z1, nint mat, bool solid)
    {
        // Corners may be given in either order, because the centre and the absolute sizes come out
        // the same.
        return primitive(3, parent, MakeVec((x0 + x1) / 2f, (y0 + y1) / 2f, (z0 + z1) / 2f),
                         MakeVec(MathF.Abs(x1 - x0), MathF.Abs(y1 - y0), MathF.Abs(z1 - z0)), mat, solid);
    }

    static void solidAir(nint parent, float x0, float y0, float z0, float x1, float y1, float z1)
    {
        invisibleWall(parent, MakeVec((x0 + x1) / 2f, (y0 + y1) / 2f, (z0 + z1) / 2f),
                      MakeVec(MathF.Abs(x1 - x0), MathF.Abs(y1 - y0), MathF.Abs(z1 - z0)));
    }

    /// <summary>
    /// One of the engine's primitives (0 sphere, 1 capsule, 2 cylinder, 3 cube, 5 quad) under a
    /// parent transform at a local point and scale, drawn with mat; without solid its collider
    /// goes. Gives the GameObject.
    /// </summary>
    static unsafe nint primitive(int kind, nint parent, Vec3 lp, Vec3 ls, nint mat, bool solid)
    {
        nint go = call(ClassHandles.GameObject, IntPtr.Zero, "CreatePrimitive", 1, "UnityEngine.PrimitiveType", (IntPtr)(&kind));
        if (go == IntPtr.Zero)
            return IntPtr.Zero;
        bool stay = false;
        if (parent != IntPtr.Zero)
            call(ClassHandles.Transform, goTransform(go), "SetParent", 2, "UnityEngine.Transform,System.Boolean", parent, (IntPtr)(&stay));
        place(go, lp, new Quat(0f, 0f, 0f, 1f), ls);
        if (mat != IntPtr.Zero)
            call(ClassHandles.Renderer, componentOf(go, ClassHandles.Renderer), "set_sharedMaterial", 1, "UnityEngine.Material", mat);
        if (!solid)
            unityDestroy(componentOf(go, klassOf("UnityEngine.PhysicsModule.dll", "UnityEngine", "Collider")));
        return go;
    }

    // A box collider with nothing to see, so bars and rails block like walls.
    static unsafe void invisibleWall(nint parent, Vec3 c, Vec3 size)
    {
        nint t = holder(parent, "evronia-wall", c, 0f);
        if (t == IntPtr.Zero)
            return;
        call(ClassHandles.Transform, t, "set_localScale", 1, "UnityEngine.Vector3", (IntPtr)(&size));
        addComponent(call(ClassHandles.Component, t, "get_gameObject", 0, null),
                     klassOf("UnityEngine.PhysicsModule.dll", "UnityEngine", "BoxCollider"));
    }

    // A point light under a parent transform; gives the Light.
    static unsafe nint pointLight(nint parent, Vec3 lp, Color c, float intensity, float range)
    {
        nint lk = klassOf("UnityEngine.CoreModule.dll", "UnityEngine", "Light");
        nint t = holder(parent, "evronia-light", lp, 0f);
        nint l = t == IntPtr.Zero ? IntPtr.Zero : addComponent(call(ClassHandles.Component, t, "get_gameObject", 0, null), lk);
        if (l == IntPtr.Zero)
            return IntPtr.Zero;
        // LightType 2 is Point.
        int point = 2;
        call(lk, l, "set_type", 1, "UnityEngine.LightType", (IntPtr)(&point));
        call(lk, l, "set_color", 1, "UnityEngine.Color", (IntPtr)(&c));
        call(lk, l, "set_intensity", 1, "System.Single", (IntPtr)(&intensity));
        call(lk, l, "set_range", 1, "System.Single", (IntPtr)(&range));
        return l;
    }

    // A plain lit colour; one material per colour, kept for the whole station.
    static nint M(float r, float g, float b)
    {
        Color c = new Color(r, g, b, 1f);
        uint key = colKey(c);
        g_stMats.TryGetValue(key, out nint h);
        nint m = live(h);
        if (m != IntPtr.Zero)
            return m;
        freeHandle(ref h, false);
        m = litMaterial(c, IntPtr.Zero, 1f);
        g_stMats[key] = keep(m);
        return m;
    }

    // A colour that lights itself: unlit, so the scene's light does not dim it. Kept beside M's
    // materials under the colour's key with alpha 0, which M never uses.
    static nint Glow(float r, float g, float b)
    {
        uint key = colKey(new Color(r, g, b, 0f));
        g_stMats.TryGetValue(key, out nint h);
        nint m = live(h);
        if (m != IntPtr.Zero)
            return m;
        freeHandle(ref h, false);
        m = unlitMaterial(new Color(r, g, b, 1f));
        g_stMats[key] = keep(m);
        return m;
    }

    /// <summary>
    /// A surface's material tiled tu by tv times, shared by every box whose tiling rounds to the
    /// same tenth.
    /// </summary>
    static unsafe nint surfMat(Surf s, float tu, float tv)
    {
        string key = $"{s.key}|{MathF.Round(tu, 1)}|{MathF.Round(tv, 1)}";
        g_stTiled.TryGetValue(key, out nint h);
        nint m = live(h);
        if (m != IntPtr.Zero)
            return m;
        freeHandle(ref h, false);
        m = litMaterial(s.tint, live(s.tex), 1f);
        if (m == IntPtr.Zero)
            return IntPtr.Zero;
        Vec2 tiling = new Vec2(tu, tv);
        call(ClassHandles.Material, m, "set_mainTextureScale", 1, "UnityEngine.Vector2", (IntPtr)(&tiling));
        matFloat(m, "_Metallic", s.metal);
        matFloat(m, "_Smoothness", s.gloss);
        g_stTiled[key] = keep(m);
        return m;
    }

    // The clear glass of the desk screen, made once: the lit material switched to alpha blending.
    static unsafe nint glassMat()
    {
        nint m = live(g_stGlassH);
        if (m != IntPtr.Zero)
            return m;
        freeHandle(ref g_stGlassH, false);
        m = litMaterial(new Color(0.80f, 0.90f, 0.95f, 0.25f), IntPtr.Zero, 1f);
        if (m == IntPtr.Zero)
            return IntPtr.Zero;
        // URP Lit's transparent surface: SrcAlpha (5) over OneMinusSrcAlpha (10), no depth
        // writes, drawn in the transparent queue.
        matFloat(m, "_Surface", 1f);
        matFloat(m, "_Blend", 0f);
        matFloat(m, "_SrcBlend", 5f);
        matFloat(m, "_DstBlend", 10f);
        matFloat(m, "_ZWrite", 0f);
        matFloat(m, "_Smoothness", 0.9f);
        call(ClassHandles.Material, m, "EnableKeyword", 1, "System.String", ToIl2CppString("_SURFACE_TYPE_TRANSPARENT"));
        int queue = 3000;
        call(ClassHandles.Material, m, "set_renderQueue", 1, "System.Int32", (IntPtr)(&queue));
        g_stGlassH = keep(m);
        return m;
    }

    static void PlaceSign(nint parent, Vec3 lp, float yaw, float w, float h, string text, nint plate, Color ink, float maxSize)
    {
        nint it = holder(parent, "sign", lp, yaw);
        if (it == IntPtr.Zero)
            return;
        primitive(3, it, MakeVec(0f, 0f, 0.02f), MakeVec(w, h, 0.04f), plate, false);
        boardText(it, MakeVec(0f, 0f, -0.005f), new Vec2(w * 0.88f, h * 0.78f), text, ink, maxSize);
    }

    /// <summary>
    /// One line of text on a quad of size metres, facing -Z like the sign's face: drawn white on
    /// clear at 128 px per area height, centred, at most maxSize area heights tall and shrunk to
    /// the width. The material tints it with ink; clear pixels are cut away.
    /// </summary>
    static unsafe void boardText(nint parent, Vec3 lp, Vec2 size, string text, Color ink, float maxSize)
    {
        const int H = 128;
        int W = Math.Min(2048, (int)Math.Ceiling(H * size.x / size.y));
        byte[] png = drawPNG(W, H, o =>
        {
            using (CanvasGraphics g = new CanvasGraphics(o, H))
            {
                double px = maxSize * H;
                px *= Math.Min(1d, W * 0.96 / Math.Max(1d, textWidth(text, kFont, true, px)));
                // 0.36 of the size below the middle puts the capitals' centre on it.
                cgText(g, text, px, 1d, 1d, 1d, W / 2d, H / 2d - px * 0.36, W, 1);
            }
        });
        nint tex = textureFromPNG(png);
        if (tex == IntPtr.Zero)
            return;
        nint m = litMaterial(ink, tex, 1f);
        if (m == IntPtr.Zero)
            return;
        // Alpha test, which both the URP Lit and the Standard shader know; 2450 is the AlphaTest queue.
        int queue = 2450;
        call(ClassHandles.Material, m, "EnableKeyword", 1, "System.String", ToIl2CppString("_ALPHATEST_ON"));
        call(ClassHandles.Material, m, "set_renderQueue", 1, "System.Int32", (IntPtr)(&queue));
        matFloat(m, "_AlphaClip", 1f);
        matFloat(m, "_Cutoff", 0.5f);
        g_failed = false;
        primitive(5, parent, lp, MakeVec(size.x, size.y, 1f), m, false);
    }

    // Sets an object's local rotation from Euler angles in degrees.
    static unsafe void turn(nint go, float x, float y, float z)
    {
        Vec3 e = MakeVec(x, y, z);
        call(ClassHandles.Transform, goTransform(go), "set_localEulerAngles", 1, "UnityEngine.Vector3", (IntPtr)(&e));
        g_failed = false;
    }

    // Tileable value noise with smoothstep interpolation.
    static float ValueNoise(float x, float y, int period, int seed)
    {
        // Wraps negatives too: with period 4, -1 becomes 3, so tiles repeat seamlessly.
        int wrap(int v) => (v % period + period) % period;
        int ix = (int)MathF.Floor(x);
        int iy = (int)MathF.Floor(y);
        float fx = x - ix;
        float fy = y - iy;
        // The smoothstep 3t² − 2t³ gives a zero slope at cell edges.
        fx = fx * fx * (3f - 2f * fx);
        fy = fy * fy * (3f - 2f * fy);
        float h00 = hash(wrap(ix), wrap(iy), seed);
        float h10 = hash(wrap(ix + 1), wrap(iy), seed);
        float h01 = hash(wrap(ix), wrap(iy + 1), seed);
        float h11 = hash(wrap(ix + 1), wrap(iy + 1), seed);
        return h00 + (h10 - h00) * fx + (h01 - h00) * fy + (h00 - h10 - h01 + h11) * fx * fy;
    }

    static float FractalNoise(int x, int y, int n, int cells, int seed, int octaves = 4)
    {
        float sum = 0f;
        float amp = 0.5f;
        float norm = 0f;
        for (int o = 0; o < octaves; o++)
        {
            // Octave o uses cells << o cells across n pixels and half the previous amplitude;
            // dividing by the summed amplitudes (0.9375 for 4 octaves) keeps the result in the
            // hash's range.
            int c = cells << o;
            sum += amp * ValueNoise((float)x * c / n, (float)y * c / n, c, seed + o * 31);
            norm += amp;
            amp *= 0.5f;
        }
        return sum / norm;
    }

    static (float, float, float, float) ClampedRgba(float r, float g, float b)
    {
        return (Math.Clamp(r, 0f, 1f), Math.Clamp(g, 0f, 1f), Math.Clamp(b, 0f, 1f), 1f);
    }

    /// <summary>
    /// Each inner face is 0.14 inside the outer footprint.
    /// </summary>
    static float InnerLeftX => g_stL + 0.14f;
    static float InnerRightX => g_stR - 0.14f;
    static float InnerFrontZ => g_stD - 0.14f;
    static float RoomBackZ => 2.42f;

    static void buildShell(nint rt)
    {
        float x0 = g_stL, x1 = g_stR, z1 = g_stD;
        // An invisible collider fills the whole footprint above kFloorH.
        solidAir(rt, x0, kFloorH, -0.12f, x1, 12.6f, z1);
        SurfacedBox(rt, x0, 0f, 0.12f, InnerLeftX, kFloorH, z1, g_sPaint, true);
        SurfacedBox(rt, InnerRightX, 0f, 0.12f, x1, kFloorH, z1, g_sPaint, true);
        SurfacedBox(rt, InnerLeftX, 0f, InnerFrontZ, InnerRightX, kFloorH, z1, g_sPaint, true);
        SurfacedBox(rt, InnerLeftX, -0.2f, -0.14f, InnerRightX, 0.02f, RoomBackZ, g_sTerrazzo, true);
        SurfacedBox(rt, kStair0, -0.2f, RoomBackZ, InnerRightX, 0.02f, InnerFrontZ, g_sTerrazzo, true);
        SurfacedBox(rt, InnerLeftX, 2.97f, 0.16f, InnerRightX, kFloorH, InnerFrontZ, g_sCeiling, false);
        // Ceiling light panels.
        foreach ((float cx, float cz) in new[] { (-2.4f, 1.2f), (0f, 1.2f), (2.6f, 1.2f),
                                                 (-1.6f, 3.1f), (2.2f, 3.1f) })
        {
            PrimitiveBox(rt, cx - 0.30f, 2.95f, cz - 0.30f, cx + 0.30f, 2.97f, cz + 0.30f,
                Glow(1f, 0.98f, 0.93f), false);
        }
        pointLight(rt, MakeVec(-2.0f, 2.7f, 1.2f), new Color(1f, 0.95f, 0.87f, 1f), 1.3f, 7f);
        pointLight(rt, MakeVec(2.4f,  2.7f, 1.2f), new Color(1f, 0.95f, 0.87f, 1f), 1.3f, 7f);
        pointLight(rt, MakeVec(1.6f,  2.7f, 3.1f), new Color(0.95f, 0.97f, 1f, 1f), 1.0f, 6f);
        // Partition between the lobby and the corridor, with its doorway.
        SurfacedBox(rt, InnerLeftX, 0f, kPartZ, kDoor0, kFloorH, RoomBackZ, g_sPaint, true);
        SurfacedBox(rt, kDoor1, 0f, kPartZ, InnerRightX, kFloorH, RoomBackZ, g_sPaint, true);
        SurfacedBox(rt, kDoor0, 2.2f, kPartZ, kDoor1, kFloorH, RoomBackZ, g_sPaint, true);
        nint dark = M(0.12f, 0.12f, 0.13f);
        PrimitiveBox(rt, 1.10f, 0f, 2.27f, kDoor0, 2.25f, RoomBackZ + 0.03f, dark, false);
        PrimitiveBox(rt, kDoor1, 0f, 2.27f, 2.10f, 2.25f, RoomBackZ + 0.03f, dark, false);
        PrimitiveBox(rt, 1.10f, 2.2f, 2.27f, 2.10f, 2.25f, RoomBackZ + 0.03f, dark, false);
        SurfacedBox(rt, 2.10f, 0.02f, RoomBackZ, 2.98f, 2.18f, RoomBackZ + 0.05f, g_sLocker, false);
        PlaceSign(rt, MakeVec(1.60f, 2.5f, 2.27f), 0f, 0.90f, 0.22f, "CELLS", navyMat(),
             new Color(1f, 1f, 1f, 1f), 1.2f);
        SurfacedBox(rt, InnerLeftX, 0.02f, 0.16f, InnerLeftX + 0.02f, 1.0f, kPartZ, g_sNavy, false);
        SurfacedBox(rt, InnerLeftX, 0.02f, 2.28f, 1.1f, 1.0f, kPartZ, g_sNavy, false);
        PrimitiveBox(rt, InnerLeftX, 1.0f, 0.16f, InnerLeftX + 0.03f, 1.05f, kPartZ, M(0.72f, 0.70f, 0.62f), false);
        PrimitiveBox(rt, InnerLeftX, 1.0f, 2.27f, 1.1f, 1.05f, kPartZ, M(0.72f, 0.70f, 0.62f), false);
        PrimitiveBox(rt, InnerLeftX, 0.02f, RoomBackZ, InnerLeftX + 0.02f, 0.12f, InnerFrontZ, M(0.20f, 0.20f, 0.22f), false);
    }

    // The navy used on police signage.
    static nint navyMat() { return M(0.06f, 0.12f, 0.32f); }

    static void buildLobby(nint rt)
    {
        nint dark = M(0.12f, 0.12f, 0.13f);
        float zn = kPartZ;

        // Front desk with its granite top.
        SurfacedBox(rt, kDeskX, 0f, 0.51f, 2.65f, 1.05f, zn, g_sWood, true);
        SurfacedBox(rt, 2.12f, 1.05f, 0.46f, 2.7f, 1.1f, zn, g_sGranite, false);
        SurfacedBox(rt, 2.65f, 0f, 0.51f, InnerRightX, 0.08f, 0.56f, g_sWood, false);
        // Glass screen on steel posts above the desk.
        for (int i = 0; i < 3; i++)
        {
            // Three posts spread evenly from z 0.56.
            float mz = 0.56f + i * (zn - 0.16f - 0.5f) / 2f;
            SurfacedBox(rt, 2.4f, 1.1f, mz - 0.02f, 2.44f, 1.85f, mz + 0.02f, g_sSteel, false);
        }
        PrimitiveBox(rt, 2.41f, 1.12f, 0.56f, 2.43f, 1.83f, zn - 0.1f, glassMat(), false);
        SurfacedBox(rt, 2.4f, 1.81f, 0.56f, 2.44f, 1.85f, zn - 0.1f, g_sSteel, false);
        // Back desk with a monitor.
        SurfacedBox(rt, 2.7f, 0.72f, 0.66f, 3.2f, 0.76f, zn - 0.1f, g_sWood, false);
        float mcz = (0.16f + zn) / 2f;
        PrimitiveBox(rt, 2.75f, 0.76f, mcz - 0.15f, 2.85f, 0.78f, mcz + 0.15f, dark, false);
        PrimitiveBox(rt, 2.78f, 0.78f, mcz - 0.03f, 2.82f, 0.98f, mcz + 0.03f, dark, false);
        PrimitiveBox(rt, 2.72f, 0.96f, mcz - 0.3f, 2.78f, 1.28f, mcz + 0.3f, dark, false);
        PrimitiveBox(rt, 2.78f, 0.98f, mcz - 0.28f, 2.785f, 1.26f, mcz + 0.28f, Glow(0.35f, 0.55f, 0.80f), false);
        PrimitiveBox(rt, 2.86f, 0.76f, mcz - 0.25f, 3f, 0.78f, mcz + 0.2f, M(0.20f, 0.20f, 0.22f), false);
        PrimitiveBox(rt, 2.9f, 0.76f, zn - 0.45f, 3.1f, 0.84f, zn - 0.25f, dark, false);
        PrimitiveBox(rt, 2.14f, 1.1f, 0.76f, 2.4f, 1.11f, 1.11f, M(0.97f, 0.97f, 0.95f), false);
        primitive(2, rt, MakeVec(2.25f, 1.13f, zn - 0.35f), MakeVec(0.09f, 0.03f, 0.09f),
                  M(0.85f, 0.68f, 0.20f), false);
        // Officer's chair.
        primitive(2, rt, MakeVec(3.55f, 0.22f, mcz), MakeVec(0.06f, 0.22f, 0.06f), dark, false);
        PrimitiveBox(rt, 3.33f, 0.44f, mcz - 0.22f, 3.77f, 0.52f, mcz + 0.22f, M(0.15f, 0.15f, 0.17f), false);
        PrimitiveBox(rt, 3.73f, 0.52f, mcz - 0.22f, 3.8f, 1.05f, mcz + 0.22f, M(0.15f, 0.15f, 0.17f), false);
        PlaceSign(rt, MakeVec(2.15f, 2.45f, (0.16f + zn) / 2f), 90f, 1.5f, 0.30f,
             "FRONT DESK", navyMat(), new Color(1f, 1f, 1f, 1f), 1.5f);

        // Waiting bench.
        float bx = InnerLeftX + 0.3f;
        SurfacedBox(rt, bx - 0.22f, 0.42f, 0.7f, bx + 0.22f, 0.47f, 2f, g_sWood, true);
        SurfacedBox(rt, InnerLeftX + 0.03f, 0.5f, 0.7f, InnerLeftX + 0.08f, 0.95f, 2f, g_sWood, false);
        foreach (float lz in new[] { 0.8f, 1.35f, 1.9f })
            SurfacedBox(rt, bx - 0.18f, 0f, lz - 0.03f, bx + 0.18f, 0.42f, lz + 0.03f, g_sSteelDesk, false);
        // Potted plant.
        primitive(2, rt, MakeVec(InnerLeftX + 0.3f, 0.22f, 0.46f), MakeVec(0.38f, 0.22f, 0.38f),
                  M(0.25f, 0.25f, 0.27f), true);
        foreach ((float dx, float y, float dz, float s) in new[] { (0f, 0.75f, 0f, 0.55f), (0.12f, 1f, 0.05f, 0.4f),
                                                                   (-0.08f, 1.15f, -0.06f, 0.35f) })
            primitive(0, rt, MakeVec(InnerLeftX + 0.3f + dx, y, 0.46f + dz), MakeVec(s, s * 1.2f, s),
                      M(0.16f, 0.42f, 0.18f), false);

        // Cork board with posters.
        PrimitiveBox(rt, -3f, 1.15f, zn - 0.04f, -1.3f, 2.05f, zn,
            litMaterial(new Color(1f, 1f, 1f, 1f), live(g_stCorkTex), 3f), false);
        PrimitiveBox(rt, -3.03f, 1.12f, zn - 0.05f, -1.27f, 2.08f, zn - 0.035f, M(0.4f, 0.28f, 0.17f), false);
        nint poster = litMaterial(new Color(1f, 1f, 1f, 1f), live(g_stPosterTex), 1f);
        foreach (float px in new[] { -2.7f, -2.15f, -1.6f })
            primitive(5, rt, MakeVec(px, 1.6f, zn - 0.065f), MakeVec(0.34f, 0.47f, 1f), poster, false);

        // Water cooler.
        SurfacedBox(rt, -0.95f, 0f, zn - 0.38f, -0.63f, 0.95f, zn - 0.06f, g_sPaint, true);
        primitive(2, rt, MakeVec(-0.79f, 1.15f, zn - 0.22f), MakeVec(0.24f, 0.2f, 0.24f),
                  M(0.35f, 0.60f, 0.90f), false);
        // Wall clock.
        turn(primitive(2, rt, MakeVec(0f, 2.75f, 0.2f), MakeVec(0.34f, 0.015f, 0.34f),
                       M(0.97f, 0.97f, 0.95f), false), 90f, 0f, 0f);
        PrimitiveBox(rt, -0.01f, 2.75f, 0.22f, 0.01f, 2.87f, 0.23f, dark, false);
        PrimitiveBox(rt, 0f, 2.74f, 0.22f, 0.09f, 2.76f, 0.23f, dark, false);
        // Bin.
        primitive(2, rt, MakeVec(-0.45f, 0.2f, zn - 0.25f), MakeVec(0.3f, 0.2f, 0.3f),
                  M(0.3f, 0.32f, 0.35f), false);
        addDeskOfficer(rt, MakeVec(3.45f, 0.5f, mcz), -90f);
    }

    static void buildCorridor(nint rt)
    {
        nint dark = M(0.12f, 0.12f, 0.13f);
        // Row of lockers along the corridor wall.
        for (int i = 0; i < 6; i++)
        {
            float lx = 2.2f + i * 0.5f;
            // Stops before a locker would pass the inner right wall, so fewer than 6 may be
            // placed.
            if (lx + 0.48f > InnerRightX)
                break;
            SurfacedBox(rt, lx, 0.02f, InnerFrontZ - 0.45f, lx + 0.48f, 1.9f, InnerFrontZ, g_sLocker, true);
            PrimitiveBox(rt, lx + 0.47f, 0.02f, InnerFrontZ - 0.45f, lx + 0.49f, 1.9f, InnerFrontZ, dark, false);
            SurfacedBox(rt, lx + 0.38f, 0.9f, InnerFrontZ - 0.47f, lx + 0.41f, 1.05f, InnerFrontZ - 0.45f, g_sSteel, false);
        }
        float midZ = (RoomBackZ + InnerFrontZ) / 2f;
        primitive(2, rt, MakeVec(InnerRightX - 0.12f, 0.75f, midZ), MakeVec(0.15f, 0.25f, 0.15f),
                  M(0.75f, 0.08f, 0.06f), false);
        PrimitiveBox(rt, InnerRightX - 0.05f, 0.9f, midZ - 0.05f, InnerRightX, 1.1f, midZ + 0.05f, dark, false);
        PlaceSign(rt, MakeVec(1.6f, 2.45f, RoomBackZ + 0.03f), 180f, 1.2f, 0.2f, "STAFF ONLY",
             M(0.75f, 0.1f, 0.08f), new Color(1f, 1f, 1f, 1f), 1f);
        PlaceSign(rt, MakeVec(-0.35f, 2.3f, InnerFrontZ - 0.03f), 180f, 0.9f, 0.22f, "B1  CELLS",
             navyMat(), new Color(1f, 1f, 1f, 1f), 1.2f);
    }

    // Bunk, toilet, basin and shelf for one cell; dir is the direction away from its back wall.
    static void cellFurniture(nint bt, float xa, float xb, float back, float dir)
    {
        // lo and hi make the order of xa and xb irrelevant. dir of +1 or -1 mirrors the furniture
        // along z.
        float lo = Math.Min(xa, xb);
        float hi = Math.Max(xa, xb);
        float bunkZ = back - dir * 0.42f;
        float bunk0 = hi - 1.85f;
        float bunk1 = hi - 0.15f;
        SurfacedBox(bt, bunk0, 0.4f, bunkZ - 0.38f, bunk1, 0.44f, bunkZ + 0.38f, g_sSteelDesk, true);
        PrimitiveBox(bt, bunk0, 0.36f, bunkZ - dir * 0.37f - 0.02f, bunk1, 0.44f, bunkZ - dir * 0.37f + 0.02f,
            live(g_matBars), false);
        foreach (float lx in new[] { bunk0 + 0.2f, bunk1 - 0.2f })
        {
            SurfacedBox(bt, lx - 0.02f, 0.08f, back - dir * 0.03f - 0.02f, lx + 0.02f, 0.4f,
                 back - dir * 0.03f + 0.02f, g_sSteelDesk, false);
            SurfacedBox(bt, lx - 0.02f, 0.38f, MathF.Min(back, bunkZ), lx + 0.02f, 0.4f, MathF.Max(back, bunkZ),
                 g_sSteelDesk, false);
        }
        SurfacedBox(bt, bunk0 + 0.03f, 0.44f, bunkZ - 0.35f, bunk1 - 0.03f, 0.52f, bunkZ + 0.35f, g_sVinyl, false);
        primitive(1, bt, MakeVec(hi - 0.42f, 0.58f, bunkZ), MakeVec(0.24f, 0.28f, 0.52f), surfMat(g_sWool, 1f, 1f), false);
        turn(primitive(1, bt, MakeVec(hi - 0.42f, 0.565f, bunkZ), MakeVec(0.14f, 0.24f, 0.5f),
                       M(0.88f, 0.88f, 0.86f), false), 0f, 0f, 90f);
        SurfacedBox(bt, bunk0 + 0.12f, 0.52f, bunkZ - 0.3f, bunk0 + 0.55f, 0.6f, bunkZ + 0.3f, g_sWool, false);

        float tx = lo + 0.35f;
        float tz = back - dir * 0.3f;
        SurfacedBox(bt, tx - 0.25f, 0f, back - dir * 0.02f - 0.2f * (dir > 0f ? 1 : 0), tx + 0.25f, 1.05f,
             back - dir * 0.22f, g_sSteel, true);
        primitive(2, bt, MakeVec(tx, 0.38f, tz - dir * 0.18f), MakeVec(0.4f, 0.03f, 0.42f), surfMat(g_sSteel, 1f, 1f), false);
        primitive(2, bt, MakeVec(tx, 0.19f, tz - dir * 0.18f), MakeVec(0.3f, 0.19f, 0.32f), surfMat(g_sSteel, 1f, 1f), true);
        primitive(2, bt, MakeVec(tx, 0.4f, tz - dir * 0.18f), MakeVec(0.3f, 0.005f, 0.32f), M(0.1f, 0.1f, 0.1f), false);
        primitive(2, bt, MakeVec(tx, 0.9f, tz - dir * 0.02f), MakeVec(0.3f, 0.04f, 0.22f), surfMat(g_sSteel, 1f, 1f), false);
        primitive(2, bt, MakeVec(tx, 0.92f, tz - dir * 0.02f), MakeVec(0.22f, 0.005f, 0.15f),
                  M(0.12f, 0.12f, 0.13f), false);
        SurfacedBox(bt, bunk0, 1.45f, back - dir * 0.02f, bunk0 + 0.5f, 1.48f, back - dir * 0.27f, g_sSteelDesk, false);
    }

    // The station's surfaces, pictures and bar metal, made for each build.
    static void stationLooks()
    {
        Color white = new Color(1f, 1f, 1f, 1f);
        g_sPaint = MakeSurface("paint", rawPixels(128, 128, DelegateCache.Instance.SampleWallPlaster), white, 0f, 0.1f, 2f);
        g_sBlock = MakeSurface("block", rawPixels(256, 256, DelegateCache.Instance.SampleBrickTexture), white, 0f, 0.05f, 0.8f);
        g_sFloorC = MakeSurface("floor", rawPixels(256, 256, DelegateCache.Instance.SampleTileGridTexture), white, 0f, 0.3f, 1.2f);
        g_sTerrazzo = MakeSurface("terrazzo", rawPixels(256, 256, DelegateCache.Instance.SampleStairTexture), white, 0f, 0.5f, 1.5f);
        g_sGranite = MakeSurface("granite", rawPixels(256, 256, DelegateCache.Instance.SampleGraniteTexture), white, 0.1f, 0.7f, 0.6f);
        g_sVinyl = MakeSurface("vinyl", rawPixels(256, 256, DelegateCache.Instance.SampleSeatTexture), new Color(0.30f, 0.36f, 0.55f, 1f), 0f, 0.4f, 1f);
        g_sWool = MakeSurface("wool", rawPixels(256, 256, DelegateCache.Instance.SampleSeatTexture), new Color(0.50f, 0.46f, 0.40f, 1f), 0f, 0.05f, 0.5f);
        // The metals share one brushed texture; wood and ceiling tiles come as textures already.
        nint brushed = keep(brushedTexture(0.72, 0.73, 0.75));
        g_sSteel = MakeSurface("steel", null, white, 0.9f, 0.6f, 1f);
        g_sSteelDesk = MakeSurface("steeldesk", null, new Color(0.45f, 0.46f, 0.48f, 1f), 0.7f, 0.4f, 1f);
        g_sLocker = MakeSurface("locker", null, new Color(0.42f, 0.50f, 0.60f, 1f), 0.6f, 0.45f, 1f);
        g_sSteel.tex = g_sSteelDesk.tex = g_sLocker.tex = brushed;
        g_sWood = MakeSurface("wood", null, white, 0f, 0.35f, 1.2f);
        g_sWood.tex = keep(woodTexture());
        g_sCeiling = MakeSurface("ceiling", null, white, 0f, 0.1f, 2.4f);
        g_sCeiling.tex = keep(ceilingTexture());
        g_sNavy = MakeSurface("navy", null, new Color(0.06f, 0.12f, 0.32f, 1f), 0f, 0.3f, 1f);
        g_stCorkTex = keep(noiseTexture(0.62, 0.45, 0.27, 0.12, 9));
        g_stPosterTex = keep(textureFromPNG(rawPixels(64, 128, DelegateCache.Instance.SamplePosterTexture)));
        if (live(g_matBars) == IntPtr.Zero)
        {
            freeHandle(ref g_matBars, false);
            g_matBars = keep(metalMaterial(new Color(0.22f, 0.22f, 0.24f, 1f), 0.8f, 0.45f, IntPtr.Zero));
        }
    }

    /// <summary>
    /// Below the corridor: steps down kDown from kStair0 to kStair1 at kSlope, the landing to
    /// kLand, and the cell block on to RoomMinX, kRoomH high. Four cells of kCellW on each side of
    /// its aisle from kCellA, each with a barred front and its furniture; the first south cell
    /// keeps a gap, centred on stCellSpot, for the sliding "cell-door" (cellDoor).
    /// </summary>
    static void buildCellBlock(nint rt)
    {
        float z0 = RoomBackZ, z1 = InnerFrontZ, h = kRoomH, run = (kStair0 - kStair1) / 15f;
        for (int i = 0; i < 15; i++)
            SurfacedBox(rt, kStair0 - (i + 1) * run, -kDown - 0.2f, z0, kStair0 - i * run, -(i + 1) * kDown / 15f, z1, g_sTerrazzo, true);
        SurfacedBox(rt, kLand, -kDown, z0 - 0.14f, kStair0, 0f, z0, g_sBlock, true);
        SurfacedBox(rt, kLand, -kDown, z1, kStair0, 0f, z1 + 0.14f, g_sBlock, true);
        nint bt = holder(rt, "cell-block", MakeVec(0f, -kDown, 0f), 0f);
        if (bt == IntPtr.Zero)
            return;
        SurfacedBox(bt, RoomMinX, -0.2f, kRoomZ0, kStair1, 0f, kRoomZ1, g_sFloorC, true);
        SurfacedBox(bt, RoomMinX, h, kRoomZ0, InnerLeftX, h + 0.2f, kRoomZ1, g_sCeiling, true);
        SurfacedBox(bt, RoomMinX - 0.2f, 0f, kRoomZ0, RoomMinX, h, kRoomZ1, g_sBlock, true);
        SurfacedBox(bt, RoomMinX, 0f, kRoomZ0 - 0.2f, kLand, h, kRoomZ0, g_sBlock, true);
        SurfacedBox(bt, RoomMinX, 0f, kRoomZ1, kLand, h, kRoomZ1 + 0.2f, g_sBlock, true);
        // The end wall by the landing, open where the stairs come down.
        SurfacedBox(bt, kLand, 0f, kRoomZ0, kLand + 0.2f, h, z0 - 0.14f, g_sBlock, true);
        SurfacedBox(bt, kLand, 0f, z1 + 0.14f, kLand + 0.2f, h, kRoomZ1, g_sBlock, true);
        for (int k = 0; k < 4; k++)
        {
            float xa = kCellA - k * kCellW, xb = xa - kCellW;
            // South cells have their back wall at kRoomZ0, north cells at kRoomZ1.
            cellFurniture(bt, xa, xb, kRoomZ0, -1f);
            cellFurniture(bt, xa, xb, kRoomZ1, 1f);
            barRow(bt, xb, xa, kCellNorth, h, true);
            if (k == 0)
                continue;
            barRow(bt, xb, xa, kCellSouth, h, true);
            SurfacedBox(bt, xa - 0.08f, 0f, kRoomZ0, xa + 0.08f, h, kCellSouth, g_sBlock, true);
            SurfacedBox(bt, xa - 0.08f, 0f, kCellNorth, xa + 0.08f, h, kRoomZ1, g_sBlock, true);
        }
        barRow(bt, kCellA - kCellW, -8.3f, kCellSouth, h, true);
        barRow(bt, -7.4f, kCellA, kCellSouth, h, true);
        barRowZ(bt, kRoomZ0, kCellSouth, kCellA, h);
        barRowZ(bt, kCellNorth, kRoomZ1, kCellA, h);
        nint door = holder(bt, "cell-door", MakeVec(-7.85f, 0f, kCellSouth + 0.09f), 0f);
        if (door != IntPtr.Zero)
            barRow(door, -0.45f, 0.45f, 0f, h, true);
        // Light panels down the aisle.
        foreach (float lx in new[] { -6.2f, -9.6f, -13.2f })
        {
            PrimitiveBox(bt, lx - 0.5f, h - 0.02f, 1.2f, lx + 0.5f, h, 1.8f, Glow(1f, 0.98f, 0.93f), false);
            pointLight(bt, MakeVec(lx, h - 0.3f, 1.5f), new Color(1f, 0.97f, 0.9f, 1f), 1.2f, 7f);
        }
    }
}
