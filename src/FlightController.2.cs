using System;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Linq;
using System.Web.Script.Serialization;
using System.Threading;
using Microsoft.FlightSimulator.SimConnect;

namespace MSFS.AutoPilot
{
    public sealed partial class FlightController : IDisposable
    {
        // The internal ground status mapped onto the short, steady stage names
        // the application shows for the flight.
        public string GroundPhase
        {
            get
            {
                var s = (GroundStatus ?? "").Trim().ToLowerInvariant();
                var r = Taxi?.Runway;
                var taxiIn = string.IsNullOrEmpty(r) ? "Taxi to gate" : "Taxi to " + r;
                if (s.StartsWith("powering up")) return "Powering up";
                if (s.StartsWith("before start")) return "Before start";
                if (s.StartsWith("starting the engines")) return "Starting engines";
                if (s.StartsWith("engines running")) return "Engines running";
                if (s.StartsWith("holding short")) return string.IsNullOrEmpty(r) ? "Holding short" : "Holding short " + r;
                if (s.StartsWith("lining up")) return "Lining up";
                if (s.StartsWith("on the ") && s.Contains("centerline")) return "On the runway";
                if (s.StartsWith("shutting down")) return "Shutting down";
                if (s.StartsWith("parked")) return "Parked";
                if (s.StartsWith("taxi in") || s.StartsWith("to gate")) return "Taxi to gate";
                if (s.StartsWith("taxi to ") || s.StartsWith("taxi:")) return taxiIn;
                if (PushbackRunning || s.Contains("tug") || s.StartsWith("pushing back")
                    || s.StartsWith("at the taxilane") || s.StartsWith("on the heading")
                    || s.StartsWith("done:")) return "Pushback";
                if (_lineUpRunning) return "Lining up";
                if (TaxiRunning) return taxiIn;
                return null;   // idle
            }
        }

        public bool PushbackRunning { get; private set; }

        // Push the aircraft back off the gate to face the taxi direction.
        public string StartPushback()
        {
            if (State == AppState.Disconnected) return "Not connected to MSFS.";
            var refusal = NotFlyableRefusal();
            if (refusal != null) { Log("Refused: " + refusal); return refusal; }
            if (PushbackRunning) return "The pushback is already under way.";
            // Pushback needs the taxilane point from a planned route that starts at a gate.
            if ((Taxi?.PushbackTo) == null) return "Plan the taxi from your gate first.";   // where the tug takes it, and the heading it tows it to
            if (State == AppState.Flying || Sim.Latest.SimOnGround == 0) return "Pushback is for the gate.";
            PushbackRunning = true;
            _pushbackCancel = false;
            _groundStarted = true;
            StartGround(RunPushback, "Pushback");
            return null;
        }
        public void StopPushback() => _pushbackCancel = true;
        // Developer builds only.
        public string ForceGoAround() => Updater.SourceBuild ? (_brain != null ? _brain.ForceGoAround() : "Not flying.") : "Only in developer builds.";
        public string ForceStall() => Updater.SourceBuild ? (_brain != null ? _brain.ForceStall() : "Not flying.") : "Only in developer builds.";

        // ---- ground: pushback, taxi to the runway, take off ----
        void Ground(string status)
        {
            if (OldFlight) { Log("Ground (the flight before the reload): " + status); return; }
            GroundStatus = status;
            Log("Ground: " + status);
            // the checklist item currently under way carries the latest status as its detail
            lock (_checklist) if (_activeCheck != null) _checklist.First(c => c.Id == _activeCheck).Detail = status;
        }

        // ATC menu option n (1-based) is the n-th of the consecutive ATC menu events.
        void Atc(int option) => Sim.SendValue((ControlEvent)(39 + (option - 1)), 0);

        // Radio 1 needs power before ATC can be called. Connect ground power if it is
        // available, run the aircraft's power-up steps or start flow, then check COM1.
        bool EnsureRadioPower(string retryButton)
        {
            var gpu = AircraftProfile.Current?.GroundOrDefault.GroundPowerEvent;
            if (Sim.Latest.Com1Status != 0 && Sim.Latest.ExternalPowerAvailable != 0
                && Sim.Latest.ExternalPowerOn == 0 && !string.IsNullOrEmpty(gpu) && Inputs != null
                && Inputs.Find(gpu).Any())
            {
                Check("power", CheckState.Active);
                Ground("connecting ground power");
                // The ground power event is driven to 0 and then 1, so the end state is on
                // whatever it was.
                Inputs.Set(gpu, 0); Thread.Sleep(600);
                Inputs.Set(gpu, 1); Thread.Sleep(2500);
                Ground("radio powered -- giving ATC a moment");
                Thread.Sleep(6000);
            }
            if (Sim.Latest.Com1Status != 0 && (AircraftProfile.Current?.GroundOrDefault.PowerUp?.Length ?? 0) > 0)
            {
                Check("power", CheckState.Active);
                Ground("powering up: battery");
                PowerUpForStart();
                // The wait ends early on a cancel. ChocksStuckSec bounds it.
                WaitFor(() => Sim.Latest.Com1Status == 0 || _pushbackCancel, ChocksStuckSec);
            }
            // Still no radio: run the aircraft's start flow (batteries and APU) once this session.
            if (Sim.Latest.Com1Status != 0 && !_startFlowDone && AircraftProfile.Current?.GroundOrDefault.StartFlow != null)
            {
                Check("power", CheckState.Active);
                Ground("powering up: batteries and APU");
                // The start flow returns null on success or on a cancel, and a message when it
                // stops.
                var stuck = RunStartFlow();
                if (stuck != null) { Ground(stuck); Check("power", CheckState.Failed); return false; }
                WaitFor(() => Sim.Latest.Com1Status == 0 || _pushbackCancel, 30);
                Thread.Sleep(3000);   // the bus and the avionics coming up behind the batteries
            }
            // Every path that still lacks COM1 ends here with the button named for a retry.
            if (Sim.Latest.Com1Status != 0) { Check("power", CheckState.Active); Ground("radio 1 has no power -- turn on the battery and ground power (or APU), then press " + retryButton + " again"); Check("power", CheckState.Failed); return false; }
            Check("power", CheckState.Done, Sim.Latest.ExternalPowerOn != 0 ? "ground power on, COM1 working" : "COM1 working");
            return true;
        }

        // Calls ground for the departure runway and waits for the actual assignment
        // (a heading or an altitude), retrying up to the given number of attempts.
        bool RequestTaxiClearance(int attempts)
        {
            for (int attempt = 1; attempt <= attempts && !_pushbackCancel; attempt++)
            {
                Check("clearance", CheckState.Active);
                double groundMhz = Sim.Latest.Com1ActiveMhz;   // whichever channel radio 1 is on right now
                Ground("calling ground");
                Atc(1);
                Thread.Sleep(4500);
                // A changed frequency means the menu only re-tuned the radio: ask again on the new one.
                if (Sim.Latest.Com1ActiveMhz != groundMhz)
                {
                    Ground(string.Format("tuned away ({0:F3}) -- back to ground", Sim.Latest.Com1ActiveMhz));
                    Atc(1);
                    Thread.Sleep(4500);
                    groundMhz = Sim.Latest.Com1ActiveMhz;
                }
                bool hadRunway = Sim.Latest.AtcRunwaySelected != 0;
                Ground("requesting taxi");
                Atc(4);
                // On a new frequency this only counts when a runway was already selected before
                // the request. A heading of any size, or a cleared altitude above 1000 ft, shows
                // that ground actually answered.
                bool got = WaitFor(() => (Sim.Latest.Com1ActiveMhz == groundMhz || hadRunway)
                    && Sim.Latest.AtcRunwaySelected != 0
                    && (Math.Abs(Sim.Latest.AtcHeadingDegrees) > 0 || Math.Abs(Sim.Latest.AtcClearedAltitude) > 1000), EmergencyOfferSec);
                // If radio 1 moved off the ground channel, this attempt is discarded. A timeout
                // still counts when a runway was already assigned.
                if (Sim.Latest.Com1ActiveMhz != groundMhz || (!got && !hadRunway))
                { Ground("no clearance yet"); continue; }
                Check("clearance", CheckState.Done, "runway assigned by ground");
                Ground("taxi clearance received -- waiting for ground to finish");
                // The fixed pause lets ground finish its readback before the tug or the taxi acts
                // on the clearance.
                Thread.Sleep(25000);
                return true;
            }
            Check("clearance", CheckState.Failed);
            return false;
        }

        void RunPushback()
        {
            // Taxi is read once so a plan replaced mid-push can't mix two routes.
            TaxiRoute route = Taxi;   // one read, internally consistent
            try
            {
                WalkAround();
                if (!EnsureRadioPower("Push back")) return;
                // a runway already assigned: ground is asked again if the tug is slow to push
                bool haveClearance = Sim.Latest.AtcRunwaySelected != 0;
                // The cancel is checked again after the power steps, which can run well over a
                // minute.
                if (_pushbackCancel) { Ground("stopped"); return; }   // (re)connecting the radios can take over a minute
                Check("pushback", CheckState.Active);
                double startLat = Sim.Latest.PlaneLatitude, startLon = Sim.Latest.PlaneLongitude;
                double target = route.PushbackHeadingTrue;            // the heading to finish the tow on

                // The tug can't push against a set brake, so a brake that won't release aborts the
                // push.
                if (ParkingBrakeOn() && !SetParkingBrake(false)) { Ground("couldn't release the parking brake -- release it and press Push back again"); Check("pushback", CheckState.Failed); return; }
                // Pushback state 3 is read throughout as "no tug attached", so the toggle here
                // calls one.
                if (Sim.Latest.PushbackState == 3) Sim.SendDiscrete(ControlEvent.TogglePushback);   // no tug yet: call one

                // The tug must leave state 3 within ten seconds, or the pushback is abandoned.
                if (!WaitFor(() => Sim.Latest.PushbackState != 3 || _pushbackCancel, 10)) { Ground("the tug didn't come -- press Push back again"); Check("pushback", CheckState.Failed); return; }

                // PushbackTo is where the tow reaches the taxilane.
                double laneDist = route.PushbackTo != null ? GeoMath.DistanceNm(startLat, startLon, route.PushbackTo.Value.Item1, route.PushbackTo.Value.Item2) * 6076 : 0;
                // The turn starts this many feet short of the taxilane point, and never before 40
                // ft. For example, 150 ft to the lane with the default 60 ft gives a mark at 90
                // ft; 80 ft to the lane gives 40.
                double stageDist = Math.Max(40, laneDist - (AircraftProfile.Current?.GroundOrDefault.PushbackTurnBeforeLaneFt ?? 60));
                Ground(string.Format("tug on its way -- straight back {0:F0} ft to the taxilane, then round to face {1:000}",
                    laneDist, target));
                // Wait for the tug to hook up and start moving, for up to five minutes.
                var hooked = Stopwatch.StartNew();
                bool askedGround = false;   // ground has been asked once while waiting
                // Ground speed above 0.3 kt means the tug is pushing. A return to state 3 means
                // the tug left, so the wait ends on either, on a cancel, or after five minutes.
                while (Sim.Latest.GroundVelocity <= 0.3 && Sim.Latest.PushbackState != 3 && !_pushbackCancel && hooked.Elapsed.TotalMinutes < 5)
                {
                    Thread.Sleep(1000);
                    // with a runway assigned, a tug still waiting after 45 s asks ground once
                    if (haveClearance && !askedGround && hooked.Elapsed.TotalSeconds > 45)
                    {
                        askedGround = true;
                        Ground("the tug is waiting for ground -- requesting pushback");
                        Atc(3);
                        Thread.Sleep(4000);
                        Atc(1);
                        Thread.Sleep(3000);    // it moves on once ground clears it
                        // Ground's clearance may have released the tug, so it is called again if
                        // it dropped back to state 3.
                        if (Sim.Latest.PushbackState == 3) Sim.SendDiscrete(ControlEvent.TogglePushback);   // call the tug again
                    }
                    // The loop sleeps about a second per pass, so this posts the hooking-up status
                    // roughly every ten seconds.
                    if ((int)hooked.Elapsed.TotalSeconds % 10 == 0)
                        Ground(string.Format("the tug is hooking up ({0:m\\:ss}) -- the ground crew can take a few minutes", hooked.Elapsed));
                }
                if (_pushbackCancel) { StopTug(); SetParkingBrake(true); Ground("stopped, parking brake set"); Check("pushback", CheckState.Failed); return; }
                // Still stationary with a tug attached after the wait means it timed out. A tug
                // that left (state 3) instead falls through to the tow loop, which then exits at
                // once.
                if (Sim.Latest.GroundVelocity <= 0.3 && Sim.Latest.PushbackState != 3)
                { Ground("the tug never pushed (5 minutes)"); Check("pushback", CheckState.Failed); StopTug(); return; }

                // Straight back to the mark, then turn toward the target heading in stages.
                bool staged = false;   // past the mark: straight back no longer, turning to the target heading now
                double stageHdg = 0;   // the current stage's heading, at most 60 deg from the nose
                // Each stage turns at most 60 degrees toward the target, signed by the shorter way
                // round. For example, nose 090 and target 200 give a stage heading of 150. The
                // heading is sent as a fraction of a full 32-bit turn, so 180 degrees becomes
                // 2147483648.
                void NextStage(double hdg) { double a = GeoMath.AngleDiffDeg(hdg, target); stageHdg = GeoMath.NormalizeDeg(hdg + Math.Sign(a) * Math.Min(Math.Abs(a), 60)); Sim.SendValue(ControlEvent.TugHeading, (uint)(stageHdg / 360.0 * 4294967296.0)); }
                var limit = Stopwatch.StartNew();
                var slice = Stopwatch.StartNew();   // the status clock, reset every two seconds
                // The tow is limited to five minutes. It also ends on a cancel, when the tug lets
                // go, on the heading, or well past the lane.
                while (!_pushbackCancel && Sim.Latest.PushbackState != 3 && limit.Elapsed.TotalSeconds < 300)
                {
                    Thread.Sleep(200);
                    var now = Sim.Latest;
                    double movedFt = GeoMath.DistanceNm(startLat, startLon, now.PlaneLatitude, now.PlaneLongitude) * 6076;
                    // past the mark: the turn begins
                    if (!staged && movedFt >= stageDist)
                    { staged = true; Ground(string.Format("at the taxilane ({0:F0} ft back) -- turning to face {1:000}", movedFt, target)); NextStage(now.PlaneHeadingDegreesTrue); }
                    // Within 5 degrees of the target counts as done. The tug is stopped after the
                    // loop.
                    if (staged && Math.Abs(GeoMath.AngleDiffDeg(now.PlaneHeadingDegreesTrue, target)) <= 5) { Ground(string.Format("on the heading ({0:000}), {1:F0} ft back -- stopping the tug", now.PlaneHeadingDegreesTrue, movedFt)); break; }
                    // the current stage is reached: steer the next one
                    if (staged && Math.Abs(GeoMath.AngleDiffDeg(now.PlaneHeadingDegreesTrue, stageHdg)) <= 10) NextStage(now.PlaneHeadingDegreesTrue);
                    // well past the taxilane: stop, the taxi retakes the heading
                    if (movedFt > laneDist + 150) { Ground(string.Format("{0:F0} ft back, past the taxilane -- stopping the tug", movedFt)); break; }
                    if (slice.Elapsed.TotalSeconds >= 2) { slice.Restart(); var s = Sim.Latest; double mv = GeoMath.DistanceNm(startLat, startLon, s.PlaneLatitude, s.PlaneLongitude) * 6076; Ground(string.Format("pushing back: {0:F0} ft, nose {1:000} (to {2:000}), tug state {3}, {4:F1} kt, wind {5:000}/{6:F0}",
                        mv, s.PlaneHeadingDegreesTrue, target, s.PushbackState, s.GroundVelocity, s.AmbientWindDirection, s.AmbientWindVelocity)); }
                }
                // The tug is only toggled while attached, because the toggle would call a new tug
                // from state 3.
                if (Sim.Latest.PushbackState != 3) StopTug();   // release the tug before setting the brake

                // The aircraft is given a moment to roll to a stop before the brake is set.
                Thread.Sleep(1500);
                SetParkingBrake(true);
                var now2 = Sim.Latest;
                double endOff = Math.Abs(GeoMath.AngleDiffDeg(now2.PlaneHeadingDegreesTrue, target));
                Ground(_pushbackCancel ? "stopped, parking brake set"
                    : string.Format("done: {0:F0} ft back, nose {1:000} (wanted {2:000}), parking brake set",
                        GeoMath.DistanceNm(startLat, startLon, now2.PlaneLatitude, now2.PlaneLongitude) * 6076, now2.PlaneHeadingDegreesTrue, target));
                // a push of at least 40 ft counts as backed out
                double movedFinal = GeoMath.DistanceNm(startLat, startLon, now2.PlaneLatitude, now2.PlaneLongitude) * 6076;
                // A cancelled push never counts, however far it went.
                bool pushed = !_pushbackCancel && movedFinal >= 40;
                if (pushed) _pushedBack = true;
                // More than 30 degrees off only goes to the log. The pushback still counts as
                // done.
                if (pushed && endOff > 30) Log(string.Format("Pushback: ended {0:F0} deg short of the planned heading -- taxiing from here.", endOff));
                Check("pushback", pushed ? CheckState.Done : CheckState.Failed);
            }
            catch (Exception ex) { Ground("failed: " + ex.Message); if (_activeCheck != null) Check(_activeCheck, CheckState.Failed); }
            finally { PushbackRunning = false; }
        }

        // Let the tug go, and confirm it actually let go. Toggles once and waits up to ten seconds
        // for state 3; where the profile asks for it, sets the brake and toggles again.
        void StopTug()
        {
            Sim.SendDiscrete(ControlEvent.TogglePushback);
            // State 3 within ten seconds confirms the tug released.
            if (WaitFor(() => Sim.Latest.PushbackState == 3, 10)) return;
            Ground(string.Format("the tug hasn't let go (state {0})", Sim.Latest.PushbackState));
            // The brake and the further toggles run only when the profile sets StopTugRetry to
            // true.
            if (AircraftProfile.Current?.GroundOrDefault.StopTugRetry != true) return;
            SetParkingBrake(true);
            Sim.SendDiscrete(ControlEvent.TogglePushback);
            // A second toggle that fails gets one more, because each toggle flips attach and
            // release.
            if (!WaitFor(() => Sim.Latest.PushbackState == 3, 10))
            { Sim.SendDiscrete(ControlEvent.TogglePushback); WaitFor(() => Sim.Latest.PushbackState == 3, 10); }
            Ground(Sim.Latest.PushbackState == 3 ? "tug gone after another toggle" : string.Format("the tug still hasn't let go (state {0})", Sim.Latest.PushbackState));
        }

        public bool TaxiRunning { get; private set; }
        // Load the current taxi route and move the aircraft along it.
        public string StartTaxi()
        {
            if (State == AppState.Disconnected) return "Not connected to MSFS.";
            var refusal = NotFlyableRefusal();
            if (refusal != null) { Log("Refused: " + refusal); return refusal; }
            // Taxi and pushback both move the aircraft, so neither may start while the other runs.
            if (TaxiRunning || PushbackRunning) return "Aerotto is already moving the aircraft.";
            if (Taxi == null) return "Plan the taxi first.";
            if (State == AppState.Flying || Sim.Latest.SimOnGround == 0) return "Taxi is for the ground.";
            TaxiRunning = true;
            _pushbackCancel = false;
            _groundStarted = true;
            StartGround(RunTaxi, "Taxi");
            return null;
        }

        // Engine 1 burning and above the running N1 (or, without N1, above 400 RPM); on a
        // turbine twin, engine 2 too unless it is electric.
        internal bool EnginesRunning => Sim.Latest.EngineCombustion1 != 0 && (Sim.Latest.TurbineN1Pct > AircraftProfile.Current.RunningN1PctOrDefault || (Sim.Latest.TurbineN1Pct <= 0.1 && Sim.Latest.GeneralEngRpm1 > 400)) && (Sim.Latest.EngineCount < 2 || !(Sim.Latest.TurbineN1Pct > 0.1) || AircraftProfile.Current.ElectricEngine2 || (Sim.Latest.EngineCombustion2 != 0 && Sim.Latest.TurbineN1Pct2 > AircraftProfile.Current.RunningN1PctOrDefault));

        // Starts the engines: the aircraft's own auto-start input event if it has one,
        // falling back to the sim's auto-start.
        string StartEngines()
        {
            // The profile's own event is tried first, then two common procedure events. Only the
            // first one the aircraft exposes is set, and the sim's auto-start runs only when none
            // exist.
            foreach (var ev in new[] { AircraftProfile.Current?.GroundOrDefault.StartProcedureEvent, "PROCEDURE_AUTO_START_SHUTDOWN", "PROCEDURE_AUTOSTART" }
                .Where(n => !string.IsNullOrEmpty(n)))
                if (Inputs != null && Inputs.Find(ev).Any()) { Log("Engine start: input event " + ev + " = 1."); Inputs.Set(ev, 1); return "the aircraft's own start procedure"; }
            Sim.SendDiscrete(ControlEvent.EngineAutoStart);
            return "the sim's auto-start";
        }

        // Runs the aircraft's start flow once per session. Tokens: NAME=value sets an input event,
        // K:NAME=value fires an event with a param, L:VAR:unit=value sets a variable, "circuit on N" and
        // "ground power on" switch those on if they are off, "wait NAME=value [seconds]" polls an input
        // event until it reads that value, and "stop if NAME=value[: reason]" ends the flow with a message.
        // Returns null when done, or why it stopped.
        string RunStartFlow()
        {
            var flow = AircraftProfile.Current?.GroundOrDefault.StartFlow;
            if (flow == null || flow.Length == 0 || _startFlowDone) return null;
            if (Inputs == null) return "can't reach the cockpit switches (input events not connected) -- start the engines yourself, then press Fly it all again";
            var inv = CultureInfo.InvariantCulture;
            (string name, double num) ParseAssign(string token) { var i = token.LastIndexOf('='); return (token.Substring(0, i).Trim(), double.Parse(token.Substring(i + 1).Trim(), inv)); }   // NAME=value at the last '='
            foreach (var raw in flow)
            {
                if (_pushbackCancel) return null;
                var f = raw.Trim();
                // stop if NAME=value: [reason]  -- stop when the aircraft already reports that state
                if (f.StartsWith("stop if ", StringComparison.OrdinalIgnoreCase))
                {
                    // Eight characters skips "stop if ". The reason after ": " becomes the message
                    // returned.
                    var gate = f.Substring(8); int sep = gate.IndexOf(": ", StringComparison.Ordinal);
                    var (ln, lv) = ParseAssign((sep > 0 ? gate.Substring(0, sep) : gate).Trim());   // NAME=value, as the set tokens are written
                    var cur = Inputs.GetVar(ln);
                    // Values compare within 0.5, so a reading of 0.7 matches 1.
                    if (cur.HasValue && Math.Abs(cur.Value - lv) < 0.5) { if (sep > 0) return gate.Substring(sep + 2); else return string.Format("{0} is {1} -- not starting", ln, lv); }
                    continue;
                }
                // circuit on N  -- ELECTRICAL_CIRCUIT_TOGGLE(n), only when the circuit reads off
                if (f.StartsWith("circuit on ", StringComparison.OrdinalIgnoreCase))
                {
                    // Eleven characters skips "circuit on ". An unreadable number is logged and
                    // skipped rather than stopping the flow.
                    int cn; if (!int.TryParse(f.Substring(11).Trim(), out cn)) { Log("Start flow: can't read \"" + f + "\" (circuit on N)."); continue; }
                    var on = Inputs.GetVarUnit(string.Format("CIRCUIT SWITCH ON:{0}", cn), "bool");
                    if (on.HasValue && on.Value > 0.5) { Log(string.Format("Start flow: circuit {0} is on already.", cn)); continue; }
                    // ELECTRICAL_CIRCUIT_TOGGLE flips the circuit, so it is sent only after it
                    // reads off, and then read again.
                    Sim.SendNamed("ELECTRICAL_CIRCUIT_TOGGLE", cn); Thread.Sleep(500);
                    var now = Inputs.GetVarUnit(string.Format("CIRCUIT SWITCH ON:{0}", cn), "bool");
                    Log(string.Format("Start flow: circuit {0} switched on", cn) + (now.HasValue && now.Value > 0.5 ? "." : " -- it still reads " + (now.HasValue ? now.Value.ToString("0") : "nothing") + "."));
                    continue;
                }
                // ground power on: TOGGLE_EXTERNAL_POWER flips, so read the state first
                if (f.Equals("ground power on", StringComparison.OrdinalIgnoreCase))
                {
                    var avail = Inputs.GetVarUnit("EXTERNAL POWER AVAILABLE:1", "bool");
                    var onp = Inputs.GetVarUnit("EXTERNAL POWER ON:1", "bool");
                    if (onp.HasValue && onp.Value > 0.5) { Log("Start flow: ground power is on already."); continue; }
                    // An unreadable availability still tries the toggle; only a definite "not
                    // available" skips it.
                    if (avail.HasValue && avail.Value < 0.5) { Log("Start flow: no ground power at this stand."); continue; }
                    Sim.SendNamed("TOGGLE_EXTERNAL_POWER", 0); Thread.Sleep(1500);
                    onp = Inputs.GetVarUnit("EXTERNAL POWER ON:1", "bool");
                    Log("Start flow: ground power on" + (onp.HasValue && onp.Value > 0.5 ? "." : " -- it still reads " + (onp.HasValue ? onp.Value.ToString("0") : "nothing") + "."));
                    continue;
                }
                if (f.StartsWith("wait ", StringComparison.OrdinalIgnoreCase))   // wait NAME=value [seconds]
                {
                    // The token splits on single spaces, and the timeout defaults to 60 s. For
                    // example, "wait APU=1 90" polls every 2 s for up to 90 s.
                    var parts = f.Substring(5).Split(' '); var (an, av) = ParseAssign(parts[0]); double aw = parts.Length > 1 ? double.Parse(parts[1], inv) : 60;
                    Log(string.Format("Start flow: waiting for {0} = {1} (up to {2:F0} s).", an, av, aw));
                    var ats = Stopwatch.StartNew(); bool ok = false;
                    while (!ok && !_pushbackCancel && ats.Elapsed.TotalSeconds < aw) { var c = Inputs.GetVar(an); ok = c.HasValue && Math.Abs(c.Value - av) < 0.5; if (!ok) Thread.Sleep(2000); }
                    // A cancel during the wait moves on without an error. The cancel check at the
                    // top of the loop then ends the flow.
                    if (!ok && !_pushbackCancel) return string.Format("{0} didn't reach {1} in {2:F0} s -- check the overhead panel, then press Fly it all again", an, av, aw);
                    Log(string.Format("Start flow: {0} = {1} after {2:F0} s.", an, av, ats.Elapsed.TotalSeconds));
                    continue;
                }
                var (name, val) = ParseAssign(f);               // NAME=value
                // A "K:" prefix is stripped and the event sent. Any other colon means a variable,
                // and plain names are input events. An event the aircraft lacks is logged and the
                // flow continues.
                if (name.StartsWith("K:", StringComparison.OrdinalIgnoreCase)) Sim.SendNamed(name.Substring(2), val);   // an event with a param, e.g. K:ENGINE_AUTO_START=1
                else if (name.Contains(":")) Inputs.SetVar(name, val);           // already an "L:VAR:unit"
                else if (!Inputs.Set(name, val)) Log("Start flow: no input event " + name + " on this aircraft.");
                Log(string.Format("Start flow: {0} = {1}.", name, val));
                Thread.Sleep(1000);
            }
            // A cancelled flow isn't marked done, so the next press runs it again from the start.
            if (!_pushbackCancel) _startFlowDone = true;
            return null;
        }

        // With no electrical power (COM1 status 2), sets the profile's power-up input events and
        // waits for the bus. Returns null when powered or when the start itself will power the
        // aircraft, otherwise why it can't start.
        string PowerUpForStart()
        {
            // Only status 2 means no power. Any other status returns at once.
            if (Sim.Latest.Com1Status != 2) return null;
            var g = AircraftProfile.Current?.GroundOrDefault;
            var inv = CultureInfo.InvariantCulture;
            if (g?.PowerUp != null && Inputs != null)
            {
                // Entries that don't split into exactly NAME and value, or whose number won't
                // parse, are skipped silently.
                foreach (var ev in g.PowerUp) { var kv = ev.Split('='); if (kv.Length == 2 && double.TryParse(kv[1], NumberStyles.Float, inv, out var v) && Inputs.Set(kv[0].Trim(), v)) Log("Power: no electrical power -- set " + kv[0].Trim() + " = " + kv[1].Trim() + "."); }
                WaitFor(() => Sim.Latest.Com1Status != 2, 5);
                if (Sim.Latest.Com1Status != 2) { Log("Power: on."); return null; }
            }
            string cat = g?.Category ?? "Piston";
            // Jets and turboprops return null without power. A profile without a category counts
            // as Piston.
            if (cat.Equals("Jet", StringComparison.OrdinalIgnoreCase) || cat.Equals("Turboprop", StringComparison.OrdinalIgnoreCase)) return null;
            if (g != null && g.StartPowersUp) { Log("Power: none yet -- the aircraft's start procedure powers it up."); return null; }
            return "no electrical power -- check the battery/master and standby battery switches, then press Fly it all again";
        }

        // Says why when the tanks are dry: no engine can light. Null when
        // there is fuel aboard -- and when the quantity isn't being read at all
        // (a negative reading): "unknown" never refuses a start.
        string NoFuelMessage()
        {
            double gallons = Sim.Latest.FuelTotalQuantity;
            // A negative reading means the quantity isn't read, so it never refuses. Only 0 to
            // just under 1 gallon counts as empty.
            return gallons >= 0 && gallons < 1
                ? string.Format("the tanks are empty ({0:F1} gal) -- add fuel in the sim (EFB or Fuel & Payload), then press Fly it all again", gallons)
                : null;
        }

        // True when the profile configures a start throttle and the aircraft is above
        // the altitude where it applies.
        bool StartThrottleHere()
        {
            var g = AircraftProfile.Current?.GroundOrDefault;
            return g != null && g.StartThrottlePct > 0 && Sim.Latest.PlaneAltitude > g.StartThrottleAboveFt;
        }

        void StartThrottle()
        {
            if (!StartThrottleHere()) return;
            double pct = AircraftProfile.Current.GroundOrDefault.StartThrottlePct;   // guarded by StartThrottleHere
            // The percentage is clamped to 0 to 100 and scaled to the 0 to 16383 axis range. For
            // example, 25% gives about 4096.
            Sim.SetAxis(ControlEvent.ThrottleSet, GeoMath.Clamp(pct, 0, 100) / 100.0 * 16383);
        }

        // Have the engines stayed running for the whole period, not just at this instant?
        bool EnginesStable(double seconds)
        {
            var held = Stopwatch.StartNew();
            // Any reading of not running during the period fails at once. Readings are taken every
            // 250 ms.
            while (held.Elapsed.TotalSeconds < seconds) { if (!EnginesRunning) return false; Thread.Sleep(250); }
            return true;
        }

        // ---- emergency pushback: backing out when the aircraft can't move forward ----
        public bool EmergencyPushbackAvailable => AircraftProfile.Current?.GroundOrDefault.EmergencyPushback == true;

        // True while a forward move was refused and the aircraft is still within 30 ft of where that happened.
        public bool EmergencyPushOffered =>
            EmergencyPushbackAvailable && _blockedForward && Sim.Latest.SimOnGround != 0
            && GeoMath.DistanceNm(_blockedLat, _blockedLon, Sim.Latest.PlaneLatitude, Sim.Latest.PlaneLongitude) * 6076 < 30;

        // Starts the emergency pushback; while the taxi is running it only asks the taxi to break out.
        public string StartEmergencyPushback()
        {
            if (State == AppState.Disconnected) return "Not connected to MSFS.";
            if (!EmergencyPushbackAvailable) return "Emergency pushback isn't set up for this aircraft yet.";
            if (!EmergencyPushOffered) return "Emergency pushback is only for when the aircraft is stuck going forward.";
            if (State == AppState.Flying || Sim.Latest.SimOnGround == 0) return "Pushback is for the ground.";
            if (PushbackRunning) return "The pushback is already under way.";
            // While a taxi is running, this only raises a flag for the taxi to act on. No pushback
            // is started here.
            if (TaxiRunning) { if (_lineUpRunning) return "Not while lining up."; _emergencyPushAsked = true; return null; }
            // FullAutoRunning is checked after the taxi test, so a request between automated steps
            // is refused rather than run over them.
            if (FullAutoRunning) return "Aerotto is between steps -- try again in a moment.";
            PushbackRunning = true;
            _pushbackCancel = false;
            _groundStarted = true;
            StartGround(() =>
            {
                try { Ground(RunEmergencyPushback() ? "pushed clear, parking brake set -- press Fly it all or Taxi" : "the emergency pushback didn't get clear, parking brake set -- you have control"); }
                catch (Exception ex) { Ground("emergency pushback failed: " + ex.Message); SetParkingBrake(true); }
                finally { PushbackRunning = false; }
            }, "EmergencyPushback");
            return null;
        }
    }
}
