/*
 * Runs the ground phase of a flight: starts the engines if they aren't running, decides whether
 * there is anything to taxi, gets any ATC taxi clearance, and then drives a TaxiDriver from a 50
 * ms timer while the calling thread watches for a cancel, stalls, chocks and blockage. When a taxi
 * stops blocked near its start, RunEmergencyPushback backs the aircraft straight back and
 * RunTaxiLeg calls itself to taxi out again. _pushbackCancel is the shared stop flag polled at
 * every wait, and _blockedForward with _blockedLat/_blockedLon records where the aircraft got
 * stuck. The public Start methods check state in order and return a refusal message, or null once
 * the ground job is handed to StartGround.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace MSFS.AutoPilot
{
    public sealed partial class FlightController : IDisposable
    {
        // While the aircraft won't go anywhere under its own power, back it away from the blocking spot
        // rather than letting it sit.
        private bool RunEmergencyPushback()
        {
            var cfg = AircraftProfile.Current.GroundOrDefault;
            // A zero or negative profile distance falls back to 80 ft, so a profile that leaves
            // EmergencyPushbackFt at 0 still gets an 80 ft push.
            double wanted = cfg.EmergencyPushbackFt > 0 ? cfg.EmergencyPushbackFt : 80;
            // Position and heading are captured once here; both the distance check and the swing
            // check later measure against this snapshot.
            AircraftState a0 = Sim.Latest;
            double lat0 = a0.PlaneLatitude, lon0 = a0.PlaneLongitude;
            double gateHeading = a0.PlaneHeadingDegreesTrue;              // straight back keeps this heading

            Log(string.Format("Emergency pushback: blocked at {0:F5},{1:F5}, nose {2:000}; calling the tug for {3:F0} ft straight back.",
                lat0, lon0, gateHeading, wanted));
            Ground("blocked -- calling for an emergency pushback");

            // With ATC on at a towered field the pushback call is spoken first; the lambda lets it
            // see a cancel, which is checked on the next line.
            if (AtcService.Enabled && AtcController.Towered(Departure))
                AtcService.SayPushback(Departure, () => _pushbackCancel);
            if (_pushbackCancel) return AbandonEmergencyPushback("emergency pushback stopped");

            // The brake has to be off before the tug can move the aircraft; a failed release ends
            // the attempt with the brake set again.
            if (ParkingBrakeOn() && !SetParkingBrake(false))
                return AbandonEmergencyPushback("couldn't release the parking brake for the tug");
            // The tug is toggled only while the state reads 3, and every later loop treats a
            // return to 3 as the tug having let go.
            if (Sim.Latest.PushbackState == 3) Sim.SendDiscrete(ControlEvent.TogglePushback);   // call the tug

            // Up to 10 s for the pushback state to change; if it never leaves 3 the attempt is
            // given up.
            if (!WaitFor(() => Sim.Latest.PushbackState != 3, 10))   // the tug takes a little while to come alongside
                return AbandonEmergencyPushback("the tug didn't come");

            var armed = Stopwatch.StartNew();                              // time the tug is attached
            // Waits in 500 ms steps until the aircraft rolls faster than 0.3 kt, the tug lets go,
            // a cancel arrives, or 180 s pass, showing the hook-up time as m:ss.
            while (!(Sim.Latest.GroundVelocity > 0.3) && Sim.Latest.PushbackState != 3 && !_pushbackCancel && armed.Elapsed.TotalSeconds < 180)
            { Thread.Sleep(500); Ground($"the tug is hooking up ({armed.Elapsed:m\\:ss})"); }
            if (_pushbackCancel) { StopTug(); return AbandonEmergencyPushback("emergency pushback stopped"); }
            // Still not rolling: the tug is stopped only if it is still attached, then the attempt
            // is abandoned.
            if (Sim.Latest.GroundVelocity <= 0.3) { if (Sim.Latest.PushbackState != 3) StopTug(); return AbandonEmergencyPushback("the tug never pushed"); }

            // Push straight back far enough to clear the blocker -- but bail if the aircraft swings more than
            // 35 deg off the gate heading, and give up on a time cap.
            var clock = Stopwatch.StartNew();
            // A separate stopwatch limits the progress message to one every 2 s while the loop
            // itself polls every 100 ms.
            var status = Stopwatch.StartNew();
            // The push ends on a cancel, the tug letting go, 120 s, or reaching the wanted
            // distance; with 80 ft wanted, 0.0132 nm moved is 0.0132 × 6076 ≈ 80 ft and ends it.
            while (!_pushbackCancel && Sim.Latest.PushbackState != 3 && clock.Elapsed.TotalSeconds < 120 && MovedBack(lat0, lon0) < wanted)
            {
                // The swing is measured against the heading captured at the start, so a slow drift
                // adds up until it passes 35 degrees.
                if (Math.Abs(GeoMath.AngleDiffDeg(Sim.Latest.PlaneHeadingDegreesTrue, gateHeading)) > 35)
                { Log("Emergency pushback: swinging off the straight line -- stopping the tug."); break; }
                if (status.Elapsed.TotalSeconds >= 2)
                { status.Restart(); Ground($"emergency pushback: {MovedBack(lat0, lon0):F0} of {wanted:F0} ft, nose {Sim.Latest.PlaneHeadingDegreesTrue:000}, {Sim.Latest.GroundVelocity:F1} kt"); }
                Thread.Sleep(100);
            }
            // Whatever ended the loop, an attached tug is stopped before the brake is set.
            if (Sim.Latest.PushbackState != 3) StopTug();
            // The 1.5 s pause comes before the parking brake is set again.
            Thread.Sleep(1500); SetParkingBrake(true);

            double moved = MovedBack(lat0, lon0);
            Log($"Emergency pushback: ended {moved:F0} ft back, nose {Sim.Latest.PlaneHeadingDegreesTrue:000}.");
            // Less than 30 ft counts as failure even without a cancel: a push that ended at 25 ft
            // returns false and the caller reports the aircraft still blocked.
            if (_pushbackCancel || moved < 30) return false;   // stopped by you, or the tug couldn't actually shift it
            // Success clears the blocked flag so the next taxi leg starts without the old blocked
            // position.
            _pushedBack = true;
            _blockedForward = false;
            return true;
        }

        // Gives the emergency pushback up: says why, leaves the aircraft held on the parking brake.
        private bool AbandonEmergencyPushback(string why)
        {
            // Sets the brake without checking the result and always returns false, so callers can
            // return its value directly.
            Log("Emergency pushback: " + why + " -- parking brake set.");
            SetParkingBrake(true);
            return false;
        }

        // Feet the aircraft has moved from where it stood.
        private double MovedBack(double lat0, double lon0)
            => GeoMath.DistanceNm(lat0, lon0, Sim.Latest.PlaneLatitude, Sim.Latest.PlaneLongitude) * 6076;

        /// <summary>
        /// Resets the per-taxi flags only here; the recursive call after a pushback goes straight
        /// to RunTaxiLeg, so _emergencyPushUsed stays true and the automatic offer happens at most
        /// once per RunTaxi, though an explicit request through _emergencyPushAsked can still
        /// trigger another.
        /// </summary>
        private void RunTaxi() { _emergencyPushUsed = false; _emergencyPushAsked = false; _blockedForward = false; RunTaxiLeg(); }

        private void RunTaxiLeg()
        {
            // Every early return below leaves through the finally, which also clears TaxiRunning.
            System.Threading.Timer timer = null;   // declared out here so the finally below can dispose it on every path
            try
            {
                WalkAround();
                UnlockControls();

                // If the engines aren't running, start them now -- so "Taxi" is a complete one-button ground
                // operation (engine start -> taxi -> hold short).
                if (!EnginesStable(2d))
                {
                    // From here each failure marks the engines check Failed and returns without
                    // taxiing.
                    Check("engines", CheckState.Active);
                    string noFuel = NoFuelMessage();
                    if (noFuel != null)
                    {
                        Ground(noFuel);
                        Check("engines", CheckState.Failed);
                        return;
                    }
                    string beached = PowerUpForStart();
                    if (beached != null)
                    {
                        Ground(beached);
                        Check("engines", CheckState.Failed);
                        return;
                    }
                    // jet only changes the messages: the 3-4 minute estimate and whether the
                    // flat-battery hint can be shown.
                    bool jet = AircraftProfile.Current?.GroundOrDefault.Category == "Jet";
                    if (AircraftProfile.Current?.GroundOrDefault.StartFlow != null && !_startFlowDone)
                        Ground("before start: APU and start switches");

                    // RunStartFlow returns an error message or null; a message stops the whole
                    // taxi.
                    string cooperationError = RunStartFlow();
                    if (cooperationError != null)
                    {
                        Ground(cooperationError);
                        Check("engines", CheckState.Failed);
                        return;
                    }
                    if (_pushbackCancel) { Ground("stopped"); return; }

                    StartThrottle();
                    Ground("starting the engines (" + StartEngines() + ")" + (jet ? " -- about 3-4 minutes" : ""));

                    // Wait for the engines to come up: no own-power taxi until they're running.
                    var startW = Stopwatch.StartNew();
                    bool nowRunning = false;
                    // The walkaround set is shared with other threads, so it is read under its
                    // lock; coversOn is true when the engine-cover event has not been removed yet.
                    bool coversOn; lock (_walkAroundRemoved) coversOn = !_walkAroundRemoved.Contains(EngineCoverEvent);
                    double crankRpm = 0;       // the most the engine ever turned -- so a dead starter can be told
                                               // from covers on an engine that never tries to fire
                    bool fired = HasEngineCovers && coversOn && WaitFor(() =>
                    {
                        // Records the highest RPM seen during the crank window so the checks below
                        // can tell a starter that never turned from an engine that turned but
                        // never fired.
                        crankRpm = Math.Max(crankRpm, Sim.Latest.GeneralEngRpm1);
                        return Sim.Latest.EngineCombustion1 != 0 || _pushbackCancel;
                    }, CrankWithoutFireSec);
                    // Example: no combustion within CrankWithoutFireSec and a peak of 90 rpm gives
                    // only this log line, because the covers can't explain an engine that never
                    // cranked.
                    if (HasEngineCovers && coversOn && !fired && !_pushbackCancel && crankRpm < 150)
                        Log($"Engine start: no fire in {CrankWithoutFireSec} s, but it never cranked (max {crankRpm:F0} rpm) -- not the covers, leaving them alone.");
                    // At 150 rpm or more without fire, and when Com1Status isn't 2 and the cover
                    // event clicks off, the covers are removed and the start is repeated.
                    if (HasEngineCovers && coversOn && !fired && !_pushbackCancel
                        && crankRpm >= 150 && Sim.Latest.Com1Status != 2 && ClickOff(EngineCoverEvent))
                    {
                        Log("Engine start: cranked " + CrankWithoutFireSec + " s without firing -- the engine covers were probably on. Removed them; starting again.");
                        Ground("the engine won't fire -- removed the engine covers, starting again");
                        Check("walkaround", CheckState.Done, "engine covers removed (the engine wouldn't fire with them on)");
                        // Let the first crank run down before starting again.
                        WaitFor(() => Sim.Latest.GeneralEngRpm1 < 50, ChocksStuckSec);
                        // One more second after the RPM drops below 50 (or ChocksStuckSec runs
                        // out) before the throttle is set and the starter runs again.
                        Thread.Sleep(1000);
                        StartThrottle();
                        StartEngines();
                    }
                    // Each pass waits only for what is left of 300 s; running but not stable for 5
                    // s fails the pass, so an engine running at 40 s that is still unsteady gets
                    // another wait of about 260 s.
                    while (!nowRunning && !_pushbackCancel && startW.Elapsed.TotalSeconds < 300)
                        nowRunning = WaitFor(() => EnginesRunning || _pushbackCancel, 300 - startW.Elapsed.TotalSeconds) && EnginesStable(5d);

                    if (!nowRunning && _pushbackCancel) { Ground("stopped while the engines were starting"); Check("engines", CheckState.Failed, "stopped while starting"); return; }
                    if (!nowRunning)
                    {
                        AircraftState ae = Sim.Latest;
                        // No crank and no fire: likely a flat battery.
                        if (!jet && ae.TurbineN1Pct <= 0.1 && crankRpm < 150 && ae.GeneralEngRpm1 < 150)
                            Ground("the starter didn't turn the engine -- the battery may be flat. Reload the flight (or use ground power), then press Fly it all again");
                        else
                            Ground($"the engines didn't start (N1 {ae.TurbineN1Pct:F0}%, burning fuel: {(ae.EngineCombustion1 != 0 ? "yes" : "no")}) -- start them yourself (Ctrl+E or by hand), then press Taxi again");
                        Check("engines", CheckState.Failed);
                        return;
                    }
                    Ground("engines running");

                    // The profile can ask for a warm-up at a raised throttle once the engine is running.
                    var gStart = AircraftProfile.Current?.GroundOrDefault;
                    // The warm-up runs only when the profile asks for it here; the throttle is set
                    // back to 0 even if a cancel skipped the wait.
                    if (gStart != null && StartThrottleHere())
                    {
                        if (!_pushbackCancel)
                        {
                            Ground($"engine running -- holding {gStart.StartThrottlePct:F0}% throttle for {gStart.StartThrottleSec:F0} s while it warms up");
                            WaitFor(() => _pushbackCancel, gStart.StartThrottleSec);
                        }
                        Sim.SetAxis(ControlEvent.ThrottleSet, 0);
                    }
                }
                // Turbines report N1 in the detail; an engine with N1 at 0.1% or less reports RPM
                // instead.
                Check("engines", CheckState.Done, Sim.Latest.TurbineN1Pct > 0.1 ? $"running, N1 {Sim.Latest.TurbineN1Pct:F0}%" : $"running, {Sim.Latest.GeneralEngRpm1:F0} rpm");
                // Without a profile a default GroundConfig is resolved so the settle time still
                // has a value; 0 skips the wait.
                double settle = (AircraftProfile.Current?.GroundOrDefault
                    ?? new GroundConfig().Resolve()).AfterStartSettleSec;
                if (settle > 0 && !_pushbackCancel)
                {
                    Ground($"engine running -- letting its start procedure finish ({settle:F0} s)");
                    WaitFor(() => _pushbackCancel, settle);   // a cancel wins over the rest of the countdown
                }
                if (_pushbackCancel) { Ground("stopped"); return; }

                // A departure from water or a field strip with no taxi route has nothing to taxi.
                if (Taxi == null && (Departure?.Surface == 2 || IsFieldStrip(Departure)))
                {
                    // Only two cases reach here: a field strip, or a departure surface of 2, which
                    // is reported as water.
                    string where = IsFieldStrip(Departure) ? "in the field" : "on the water";
                    Check("clearance", CheckState.Skipped, where);
                    Check("taxi", CheckState.Skipped, where);
                    Check("hold", CheckState.Done, where);
                    Ground($"{where} -- no taxi");
                    return;
                }
                // The empty lambda discards any messages the runway lookup produces.
                var onRwy = RunwayDatabase.FindCurrentRunway(Sim.Latest, m => { });
                // On this runway already and with too little of it ahead to take off? Taxi it to its start
                // rather than reporting "started on the runway".
                bool taxiBackToStart = false;
                if (onRwy != null && onRwy.AirportIcao == Taxi.Icao && onRwy.Name == Taxi.Runway)
                {
                    // A value means the aircraft sits on the departure runway with too little
                    // ahead; it is then taxied to the runway's start instead of being treated as
                    // lined up.
                    double? justLanded = ShortRunwayAheadFt(onRwy);
                    if (justLanded.HasValue)
                    {
                        Ground($"on runway {onRwy.Name} with only {justLanded.Value:N0} ft ahead -- taxiing back to its start");
                        taxiBackToStart = true;   // the taxi below runs to the start of the runway
                    }
                }
                // On the departure runway with enough ahead, every ground check is closed and the
                // taxi is skipped.
                if (!taxiBackToStart && onRwy != null && onRwy.AirportIcao == Taxi.Icao && onRwy.Name == Taxi.Runway)
                {
                    Check("clearance", CheckState.Skipped, "started on the runway");
                    Check("taxi", CheckState.Skipped, "started on the runway");
                    Check("hold", CheckState.Done, $"on runway {onRwy.Name}");
                    Ground($"on runway {onRwy.Name} already -- no taxi");
                    return;
                }

                // Same fallback as above, so the taxi settings never depend on a profile being
                // loaded.
                GroundConfig g = AircraftProfile.Current?.GroundOrDefault ?? new GroundConfig().Resolve();

                // Three clearance paths: the built-in ATC service (handled after planning),
                // following the sim's ATC when no runway is selected yet, or taxiing with no
                // clearance.
                if (AtcService.Enabled)
                {
                    if (!AtcController.Towered(Departure)) Check("clearance", CheckState.Skipped, "no tower here");
                }
                else if (FollowAtc && Sim.Latest.AtcRunwaySelected == 0)
                {
                    if (!EnsureRadioPower("Taxi")) return;
                    // The request is tried with the argument 2; failing leaves the brake as it is
                    // and asks for a new Taxi press.
                    if (!RequestTaxiClearance(2)) { Ground("ground didn't give a taxi clearance -- check the ATC window, then press Taxi again"); return; }
                }
                else if (!FollowAtc && Sim.Latest.AtcRunwaySelected == 0)
                {
                    Check("clearance", CheckState.Skipped, "ATC is off -- taxiing without one");
                }

                Check("taxi", CheckState.Active);
                // The second argument is the negation of the profile's Pushback setting; an unset
                // value counts as false, so true is passed.
                string why = PlanTaxi(Taxi.Runway, !g.Pushback.GetValueOrDefault());
                if (why != null) { Ground(why); return; }   // parking brake still set; a human should look
                // Read after planning so the route reflects what PlanTaxi left in Taxi.
                TaxiRoute route = Taxi;
                Ground(route.Describe());

                // With ATC on at a towered departure, Ground clears the taxi before the brakes release.
                if (AtcService.Enabled && AtcController.Towered(Departure) && Departure.AirportIcao == route.Icao)
                {
                    // Outside "auto" mode the clearance waits for the user's request; the lambda
                    // lets a cancel end that wait.
                    if (AtcService.Mode != "auto") Ground("waiting for your taxi request");
                    if (!AtcService.RunTaxiClearance(Departure, route, () => _pushbackCancel)) { Ground("stopped by you"); return; }
                    Check("clearance", CheckState.Done, "Ground: " + route.Describe());
                    Ground(route.Describe());
                }

                // The brake is released only after the clearance, so the aircraft can't move
                // before Ground has cleared the taxi.
                if (ParkingBrakeOn() && !SetParkingBrake(false)) { Ground("couldn't release the parking brake"); return; }
                // The driver computes steering and braking; throttle for each state is delegated
                // through this callback.
                var driver = new TaxiDriver(Sim, route.Points, g,
                    (st, frac, dt) => _brain.GroundThrottle(st, frac, dt));

                var clock = Stopwatch.StartNew();
                double last = 0;
                int tickErrors = 0;   // consecutive failures on the 50 ms timer thread (see TickFailed)
                // System.Threading.Timer runs the tick on pool threads with no initial delay, so
                // driver.Tick runs beside the watch loop below and receives the real seconds since
                // the previous tick.
                timer = new Timer(_ =>
                {
                    double n = clock.Elapsed.TotalSeconds;
                    double elapsedSec = n - last;
                    last = n;
                    // A good tick resets the count, so tickErrors counts only consecutive failures
                    // handed to TickFailed.
                    try { driver.Tick(Sim.Latest, elapsedSec); tickErrors = 0; }
                    catch (Exception ex) { TickFailed(driver, ref tickErrors, "Taxi tick error", ex); }
                }, null, 0, 50);

                var status = Stopwatch.StartNew();
                var startStall = Stopwatch.StartNew();
                // The chocks fix is tried at most once per leg, whether or not the click works.
                bool chocksRemovedOnStall = false;           // the stuck-on-chocks remedy: one event, once
                var stopped = Stopwatch.StartNew();          // reset on any movement
                // Never updated in the loop, so this is the position at the start of the leg, used
                // to see whether the aircraft is still close to where it began.
                double lastLat = Sim.Latest.PlaneLatitude, lastLon = Sim.Latest.PlaneLongitude;
                bool offerEmergencyPush = false;             // set once a blocked taxi is stopped for an emergency pushback
                while (!driver.Done)
                {
                    // The brake request is sent once; ParkingBrakeSent stops it being repeated
                    // every 100 ms.
                    if (driver.WantsParkingBrake && !driver.ParkingBrakeSent)
                    {
                        driver.ParkingBrakeSent = true;
                        SetParkingBrake(true);
                    }
                    if (driver.WantsBrakeTap)
                        TapParkingBrake(driver);

                    // A cancel goes through driver.Stop so the loop ends through driver.Done like
                    // any other finish.
                    if (_pushbackCancel) driver.Stop("stopped by you");
                    if (Sim.Latest.GroundVelocity > 0.2) stopped.Restart();
                    // nowForward turns true once the aircraft has been stopped longer than
                    // EmergencyOfferSec; the position is recorded only on that first change, and
                    // both freeze once an offer is made.
                    bool nowForward = g.EmergencyPushback && !_pushbackCancel && !offerEmergencyPush && stopped.Elapsed.TotalSeconds > EmergencyOfferSec;
                    if (nowForward && !_blockedForward)
                    { _blockedLat = Sim.Latest.PlaneLatitude; _blockedLon = Sim.Latest.PlaneLongitude; }
                    if (!offerEmergencyPush) _blockedForward = nowForward;
                    // Stopped near the start for long enough, or asked for: stop the taxi for an emergency pushback.
                    if (!offerEmergencyPush && !_pushbackCancel && !driver.Failed && g.EmergencyPushback)
                    {
                        // Triggers on an explicit request, or, only if no emergency push was used
                        // this taxi, after being stopped past EmergencyPushbackAfterSec while
                        // still within CustomMaxLegNm of the leg's start when the feet travelled
                        // are compared with it; the request flag is consumed here.
                        if (_emergencyPushAsked
                            || !_emergencyPushUsed
                               && stopped.Elapsed.TotalSeconds > g.EmergencyPushbackAfterSec
                               && GeoMath.DistanceNm(lastLat, lastLon, Sim.Latest.PlaneLatitude, Sim.Latest.PlaneLongitude) * 6076 < CustomMaxLegNm)
                        { offerEmergencyPush = true; _emergencyPushAsked = false; driver.Stop("blocked -- stopping for an emergency pushback"); }
                    }

                    // A hard turn counts as expected slow movement and resets the stall timer,
                    // unless the walkaround settings mark the chocks toggle as blind.
                    bool turning = Math.Abs(driver.Steer) > 0.5 && (WalkAroundCfg == null || !WalkAroundCfg.ChocksBlindToggle);
                    // The stall timer runs only while the aircraft sits below 0.2 kt, isn't
                    // turning, and the driver is at full taxi thrust.
                    if (Sim.Latest.GroundVelocity > 0.2 || turning || !driver.AtFullTaxiThrust) startStall.Restart();
                    // Not moving at full taxi power for a while: the wheel chocks are probably still in.
                    if (!chocksRemovedOnStall && startStall.Elapsed.TotalSeconds > ChocksStuckSec)
                    {
                        // Set before the click so a failed click isn't retried; the timer is
                        // restarted either way.
                        chocksRemovedOnStall = true;
                        if (ClickOff(ChocksEvent))
                            Log($"Taxi: not moving after {ChocksStuckSec:F0} s with taxi power -- the wheel chocks were probably in. Removed them.");
                        startStall.Restart();
                    }

                    if (status.Elapsed.TotalSeconds >= 2)
                    {
                        status.Restart();
                        GroundStatus = $"Taxi: {driver.Status}";
                        // The checklist is shared with other threads, so its taxi entry is updated
                        // under its lock.
                        lock (_checklist) _checklist.First(c => c.Id == "taxi").Detail = driver.Status;
                        AircraftState w = Sim.Latest;
                        Log($"Taxi: {driver.Status} | hdg {w.PlaneHeadingDegreesTrue:000} N1 {w.TurbineN1Pct:F0}% | pos {w.PlaneLatitude:F5},{w.PlaneLongitude:F5}");
                    }

                    Thread.Sleep(100);
                }
                // Nulling the timer leaves nothing for the finally to dispose.
                timer.Dispose(); timer = null;
                // The rudder is centred and the brake set before any pushback or reporting.
                Sim.SetAxis(ControlEvent.RudderSetLegacy, 0);
                SetParkingBrake(true);   // hold here; ready for the takeoff ATC sequence
                // && binds tighter than ||: blocked means an offer was made, or the driver failed
                // with a status starting "not moved", and only if the profile allows emergency
                // pushbacks.
                _blockedForward = g.EmergencyPushback && (offerEmergencyPush || driver.Failed && driver.Status.StartsWith("not moved"));
                // After an offer the position was already recorded in the loop; a "not moved"
                // failure records it here.
                if (_blockedForward && !offerEmergencyPush)
                { _blockedLat = Sim.Latest.PlaneLatitude; _blockedLon = Sim.Latest.PlaneLongitude; }
                // A completed pushback starts a fresh leg through recursion; RunTaxiLeg's own
                // finally clears TaxiRunning when that leg ends.
                if (offerEmergencyPush && !driver.Failed && !_pushbackCancel)
                {
                    _emergencyPushUsed = true;
                    if (RunEmergencyPushback())
                    {
                        Check("taxi", CheckState.Active);
                        RunTaxiLeg();   // the pushback backed us off clear; taxi out now
                        return;
                    }
                    Ground("blocked, and the emergency pushback didn't get clear -- parking brake set, you have control");
                    Check("taxi", CheckState.Failed);
                    return;
                }
                // Only a failed or cancelled taxi goes through CutEngineIfBrakeWontHold; a normal
                // hold-short doesn't.
                if (driver.Failed || _pushbackCancel) { CutEngineIfBrakeWontHold(); }   // stopped mid-taxi: shut down if the brake won't hold (see there)
                Ground(driver.Failed ? $"{driver.Status}, parking brake set -- you have control"
                    : _pushbackCancel ? "stopped, parking brake set"
                    : $"holding short of {route.Runway}, parking brake set");
                if (driver.Failed || _pushbackCancel) Check("taxi", CheckState.Failed);
                else
                {
                    // Length is converted from feet to nm: a 9114 ft route shows as 1.5 nm.
                    Check("taxi", CheckState.Done, $"{route.LengthFt / 6076:F1} nm" + (route.Via.Count > 0 ? " via " + string.Join(", ", route.Via) : ""));
                    Check("hold", CheckState.Done, "parking brake set -- ready for the takeoff clearance");
                }
            }
            catch (Exception ex)
            {
                Ground("taxi failed: " + ex.Message);
                // _activeCheck names whichever check was in progress when the exception came, so
                // that item is marked Failed.
                if (_activeCheck != null) Check(_activeCheck, CheckState.Failed);
            }
            finally
            {
                timer?.Dispose();
                // Cleared on every exit, including returns and exceptions, so Taxi and Fly it all
                // can start again.
                TaxiRunning = false;
            }
        }

        public int ArrivalPick { get; private set; }
        /// <summary>
        /// Returns a message on a bad state or index; a valid index is stored and the last plan
        /// source is planned again, returning Plan's result.
        /// </summary>
        public string PickArrival(int index)
        {
            if (_lastPlanSource == null || ArrivalOptionLabels.Count == 0) return "Plan a trip first.";
            if (index < 0 || index >= ArrivalOptionLabels.Count) return "No such arrival.";
            ArrivalPick = index;
            return Plan(_lastPlanSource);
        }
        // The departure runway for the plan last shown, so Taxi can taxi to it.
        public string PlanDepartureRunway { get { return _planDepartureRunway; } }
        /// <summary>
        /// Exposes the plan's flag that the departure was assumed rather than given.
        /// </summary>
        public bool DepartureAssumed { get { return _departureAssumed; } }

        public bool FullAutoRunning { get; private set; }
        // Fly it all: on the ground with a plan chosen, run the whole leg from the ground.
        public string StartFullAuto()
        {
            // Checks run in order and the first one that fails returns its message; null means the
            // job has started.
            if (State == AppState.Disconnected) return "Not connected to MSFS.";
            string grounded = NotFlyableRefusal();
            if (grounded != null) { Log("Refused: " + grounded); return grounded; }
            if (FullAutoRunning || TaxiRunning || PushbackRunning) return "Misavia is already on it.";
            if (State == AppState.Flying || Sim.Latest.SimOnGround == 0) return "Fly it all starts on the ground.";
            if (_lastPlanSource == null) return "Choose where to first (Pattern, Direct, your MSFS plan or SimBrief), then press Fly it all.";
            string noFuel = FuelRefusal();
            if (noFuel != null) return noFuel;
            string beached = BeachedRefusal();
            if (beached != null) return beached;
            // The flags are set before StartGround so a second press is refused by the busy check
            // above.
            FullAutoRunning = true;
            _pushbackCancel = false;
            _groundStarted = true;
            StartGround(RunFullAuto, "FullAuto");
            return null;
        }

        private static double TaxiInHandoffKt
            => (AircraftProfile.Current?.GroundOrDefault ?? new GroundConfig().Resolve()).TaxiInHandoffKt;

        // After landing: taxi to a gate.
        public string StartTaxiIn()
        {
            // Unlike Fly it all, taxi-in needs running engines instead of fuel and beached checks,
            // and marks TaxiRunning rather than FullAutoRunning.
            if (State == AppState.Disconnected) return "Not connected to MSFS.";
            if (TaxiRunning || PushbackRunning || FullAutoRunning) return "Misavia is already moving the aircraft.";
            if (State == AppState.Flying || Sim.Latest.SimOnGround == 0) return "Taxi to a gate is for after landing.";
            if (!EnginesRunning) return "The engines need to be running to taxi.";
            TaxiRunning = true;
            // The cancel flag is cleared before the job starts so a stop left over from an earlier
            // job doesn't end this one at once.
            _pushbackCancel = false;
            _groundStarted = true;
            StartGround(RunTaxiIn, "TaxiIn");
            return null;
        }
    }
}
