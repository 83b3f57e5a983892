/*
 * Handles the ground end of a flight and the checks before pushback. RunTaxiIn plans a route to a
 * stand through a fixed fallback order, drives it with a 50 ms timer while the calling thread
 * polls the driver, and calls ShutDown only once parking succeeds. ShutDown escalates through
 * several ways of stopping the engines until they stay off. WalkAround takes covers and chocks off
 * in one of three ways: COVER ON:n variables, timed pulses, or ClickOff. _walkAroundRemoved and
 * _checklist are shared with other threads and are always touched under their own locks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.FlightSimulator.SimConnect;

namespace MSFS.AutoPilot
{
    public sealed partial class FlightController : IDisposable
    {
        // ------------------------------------------------------------------ Taxi in / shut down / walk-around

        void RunTaxiIn()
        {
            // Declared outside the try so the finally block can dispose the timer on every exit,
            // including a thrown exception.
            System.Threading.Timer tapper = null;
            try
            {
                // Where are we? Not at an airport → stop here rather than guess; otherwise load its taxi network.
                Check("taxiin", CheckState.Active);
                // Every planning call below uses this single snapshot of position and heading, not
                // a fresh read per attempt.
                AircraftState s0 = Sim.Latest;
                string airport = RunwayDatabase.NearestAirport(s0.PlaneLatitude, s0.PlaneLongitude, Log);
                // With no airport nearby, nothing is planned: the aircraft is braked to a stop and
                // the taxi-in item fails.
                if (airport == null)
                {
                    Ground("taxi in: not at an airport Misavia can find"); StopHere(); Check("taxiin", CheckState.Failed);
                    return;
                }
                // The taxi network is reloaded only when none is loaded or the nearest airport has
                // changed; otherwise the cached one is reused.
                if (_taxiNet == null || _taxiNet.Icao != airport)
                {
                    _taxiNet = TaxiDatabase.Load(airport, Log);
                }
                // AI traffic positions are fetched once and passed to every PlanToParking call
                // below, so all candidate stands are judged against the same traffic.
                List<(double Latitude, double Longitude)> traffic = AiTraffic.Around(5000d, Log);
                // Without a profile, a freshly resolved default GroundConfig supplies the ground
                // settings.
                GroundConfig gc_in = AircraftProfile.Current?.GroundOrDefault ?? new GroundConfig().Resolve();
                // Example: a 36 ft span gives 17.1, raised to the 20 ft floor; a 118 ft span gives
                // 56.05.
                double needFt_in   = Math.Max(20d, s0.WingSpanFt / 2d * 0.95);     // half the wingspan, at least 20 ft
                // The profile's Pushback setting serves as the airliner flag here: it keeps the
                // full size requirement for fuel spots, rules out tie-downs, and puts gates first
                // in the largest-stand search.
                bool   airliner_in = gc_in.Pushback ?? false;
                TaxiRoute route    = null;
                bool   viaExit     = AircraftProfile.Current?.TaxiInViaRunwayExit ?? false;
                // With no profile this is 0; the value goes unchanged to every planning call.
                double maxTurnDeg  = AircraftProfile.Current?.TaxiInMaxTurnDeg ?? 0d;
                // The stand the sim's flight names is tried first; only when it can't be reached does the rest of the order below take over.
                TaxiNode wanted = SimFlightFile.ArrivalStand(_taxiNet.Icao);
                // The stand from the sim's flight is tried only when it names one; a null skips
                // straight to the fuel and profile orders.
                if (wanted != null)
                {
                    route = TaxiPlanner.PlanToParking(_taxiNet, s0.PlaneLatitude, s0.PlaneLongitude, s0.PlaneHeadingDegreesTrue, p => SamePlace(p, wanted), traffic, Log, viaExit, maxTurnDeg);
                    Log(route != null ? "Taxi in: to " + wanted + ", the stand the sim's flight names."
                                      : "Taxi in: the sim's flight names " + wanted + ", but it can't be reached (or is taken) -- picking a stand.");
                }
                // Fuel spots are considered only when the user setting is on and no route has been
                // found yet.
                if (route == null && (License.Current?.Settings?.ParkAtFuel ?? false))
                {
                    // Non-airliners accept a spot 20% smaller. The check compares the spot's
                    // diameter with this figure: a 118 ft span airliner needs 56.05, so a 30 ft
                    // radius spot (60 across) qualifies.
                    double fuelNeed = airliner_in ? needFt_in : needFt_in * 0.8;
                    route = TaxiPlanner.PlanToParking(_taxiNet, s0.PlaneLatitude, s0.PlaneLongitude, s0.PlaneHeadingDegreesTrue, p => IsFuel(p) && p.RadiusFt * 2d >= fuelNeed, traffic, Log, viaExit, maxTurnDeg);
                    // The count only chooses the wording of the log line and ground message: no
                    // fuel spots at all versus none usable.
                    int nFuel = _taxiNet.Parkings.Count(p => p.Type == ParkingType.Fuel);
                    Log(route != null ? "Taxi in: to " + route.Gate + ", a fuel spot (setting Park at a fuel spot)."
                                      : nFuel == 0 ? "Taxi in: " + airport + " has no fuel spot in the sim -- parking at a stand."
                                                   : string.Format("Taxi in: none of {0}'s {1} fuel spot(s) is free, reachable and big enough for the {2:F0} ft wingspan -- parking at a stand.", airport, nFuel, s0.WingSpanFt));
                    if (route == null) Ground(nFuel == 0 ? "no fuel spot here -- parking at a stand" : "the fuel spot can't be used -- parking at a stand");
                }
                // Once a route exists, the empty array makes this loop run zero times. A profile
                // without ParkingTypes also yields no passes. Types are tried in the listed order,
                // and the first reachable one wins.
                foreach (int type in route == null ? gc_in.ParkingTypes ?? new int[0] : new int[0])     // the stand types the aircraft's profile lists, in order
                {
                    route = TaxiPlanner.PlanToParking(_taxiNet, s0.PlaneLatitude, s0.PlaneLongitude, s0.PlaneHeadingDegreesTrue, p => p.Type == type, traffic, Log, viaExit, maxTurnDeg);
                    if (route != null) break;
                }
                // The comparison on a null ParkingTypes is false, so only a profile that both sets
                // ParkingTypesOnly and lists at least one type is restricted.
                bool cargoOnly = gc_in.ParkingTypesOnly && (gc_in.ParkingTypes?.Length > 0);
                if (route == null && cargoOnly)
                {
                    Ground("taxi in: no free cargo stand that fits -- stopping here");
                    StopHere(); Check("taxiin", CheckState.Failed);   // only the listed stand types will do
                    return;
                }
                // The generic fallback tries gates first, then ramp or misc stands, and only when
                // every earlier step found nothing.
                route = route ?? TaxiPlanner.PlanToParking(_taxiNet, s0.PlaneLatitude, s0.PlaneLongitude, s0.PlaneHeadingDegreesTrue, p => p.Type == ParkingType.Gate, traffic, Log, viaExit, maxTurnDeg)
                                  ?? TaxiPlanner.PlanToParking(_taxiNet, s0.PlaneLatitude, s0.PlaneLongitude, s0.PlaneHeadingDegreesTrue, p => p.Type == ParkingType.Ramp || p.Type == ParkingType.Misc, traffic, Log, viaExit, maxTurnDeg);
                // Tie-downs are a last resort for non-airliners only, and the log warns that the
                // wingtips may be close.
                if (route == null && !airliner_in)
                {
                    route = TaxiPlanner.PlanToParking(_taxiNet, s0.PlaneLatitude, s0.PlaneLongitude, s0.PlaneHeadingDegreesTrue, p => p.Type == ParkingType.GaTieDown, traffic, Log, viaExit, maxTurnDeg);
                    if (route != null) Log(string.Format("Taxi in: no stand big enough for the {0:F0} ft wingspan -- taking a slightly small tie-down; watch the wingtips.", s0.WingSpanFt));
                }
                // This search runs only when the profile opts in with TaxiInLargestStand and every
                // earlier order has failed.
                if (route == null && (AircraftProfile.Current?.TaxiInLargestStand ?? false))
                {
                    // Still nothing big enough — try the largest stands the chart has, gates first for an airliner, and say so.
                    foreach (bool gatesOnly in airliner_in ? new[] { true, false } : new[] { false })
                    {
                        // Up to eight distinct radii are tried, largest first, and each serves as
                        // a minimum size. Example: radii 120, 120, 90 and 60 give tries of at
                        // least 120, then 90, then 60. The first success is therefore the biggest
                        // reachable stand. The predicate below accepts any non-fuel stand of that
                        // size, not just the type the radius came from.
                        foreach (double r in _taxiNet.Parkings.Where(p => gatesOnly ? p.Type == ParkingType.Gate
                                                : p.Type != ParkingType.FuelSelfServe && p.Type != ParkingType.FuelFullServe && p.Type != ParkingType.CargoTruckTarget && p.Type != ParkingType.MealTruckTarget)
                                                 .Select(p => p.RadiusFt).Distinct().OrderByDescending(x => x).Take(8))
                        {
                            route = TaxiPlanner.PlanToParking(_taxiNet, s0.PlaneLatitude, s0.PlaneLongitude, s0.PlaneHeadingDegreesTrue, p => !IsFuel(p) && p.RadiusFt >= r, traffic, Log, viaExit, maxTurnDeg);
                            if (route != null) break;
                        }
                        if (route != null) break;
                    }
                    if (route != null)
                    {
                        // DefaultIfEmpty(0) keeps Max from throwing when no stand reaches
                        // needFt_in; the message then shows 0 ft across.
                        double largest = _taxiNet.Parkings.Where(p => p.RadiusFt >= needFt_in).Select(p => p.RadiusFt).DefaultIfEmpty(0d).Max();   // for the line below: how big a stand was free to take
                        Log(string.Format("Taxi in: no stand at {0} fits the {1:F0} ft wingspan -- taking the largest free one, {2} ({3:F0} ft across); watch the wingtips.", airport, s0.WingSpanFt, route.Gate, largest * 2d));
                        Ground(string.Format("no stand here fits a {0:F0} ft wingspan -- going to the largest free one; watch the wingtips", s0.WingSpanFt));
                    }
                }
                // Reaching this point with no route means every fallback failed, so the aircraft
                // stops where it is and the item fails.
                if (route == null) { Ground("taxi in: no free stand found -- stopping here"); StopHere(); Check("taxiin", CheckState.Failed); return; }

                // Taxi and ArrivalGate are published before driving starts, and the checklist
                // title is renamed under the list's lock. First throws if no "taxiin" item exists.
                Taxi = route; ArrivalGate = route.Gate;
                lock (_checklist) _checklist.First(c => c.Id == "taxiin").Title = "Taxi to " + route.Gate;
                // The length is converted from feet to nautical miles: 12152 ft shows as 2.0 nm.
                Ground("to " + route.Gate + (route.Via.Count > 0 ? " via " + string.Join(", ", route.Via) : "") + string.Format(" ({0:F1} nm)", route.LengthFt / 6076d));
                // The parking brake is released before the driver starts steering and applying
                // throttle.
                if (ParkingBrakeOn()) SetParkingBrake(false);
                // The driver controls throttle only through this callback to the ground throttle,
                // and it receives the profile's gate speed and the stand name for its status text.
                TaxiDriver driver = new TaxiDriver(Sim, route.Points, gc_in, (st, frac, dt) => _brain.GroundThrottle(st, frac, dt)) { EndName = route.Gate, GateKt = gc_in.TaxiGateKt };
                // The stopwatch supplies the time step for each tick, and tickErrors limits how
                // many sim-read failures are logged.
                Stopwatch sw = Stopwatch.StartNew(); double last = 0; int tickErrors = 0;
                // The timer fires immediately and then every 50 ms on a thread-pool thread. All
                // steering happens there, while this thread only polls the driver.
                tapper = new Timer(_ =>
                {
                    double now = sw.Elapsed.TotalSeconds, dt = now - last; last = now;
                    // A tick that follows a gap longer than 0.5 s is skipped, so the driver never
                    // gets an oversized step. Because `last` has already been updated, the next
                    // tick resumes with a normal dt.
                    if (dt <= 0 || dt > 0.5) return;
                    AircraftState st;
                    // Only the first three sim-read failures are logged, so a dropped connection
                    // cannot flood the log.
                    try { st = Sim.Latest; }
                    catch (Exception x) { if (++tickErrors <= 3) Log("Taxi: the sim read failed (" + x.Message + ")."); return; }
                    // Steering exceptions are logged on every tick and never escape, because an
                    // exception thrown in a timer callback would otherwise go unhandled.
                    try { driver.Tick(st, dt); }
                    catch (Exception x) { Log("Taxi: the steering math failed (" + x.Message + ") -- the brakes will stop the aircraft."); }
                }, null, 0, 50);
                Stopwatch elog = Stopwatch.StartNew();
                // This polling loop, every 100 ms, sends the driver's brake requests from this
                // thread and ends when the driver reports Done.
                while (!driver.Done)
                {
                    // ParkingBrakeSent makes the parking-brake request go to the sim only once,
                    // even though WantsParkingBrake stays true.
                    if (driver.WantsParkingBrake && !driver.ParkingBrakeSent) { driver.ParkingBrakeSent = true; SetParkingBrake(true); }
                    if (driver.WantsBrakeTap) TapParkingBrake(driver);
                    // A user cancel reuses the pushback cancel flag and stops the driver with a
                    // reason that shows in its status.
                    if (_pushbackCancel) driver.Stop("stopped by you");
                    AtcService.Tick(FlightPhase.Done, Sim.Latest, Landing);
                    // Status, checklist detail and the log line are refreshed at most every 2 s.
                    // Example: "taxiing to the hold short" becomes "taxiing to B12" when the
                    // route's stand is B12.
                    if (elog.Elapsed.TotalSeconds >= 2)
                    {
                        elog.Restart(); string st = driver.Status.Replace("to the hold short", "to " + route.Gate);
                        GroundStatus = "Taxi in: " + st;
                        lock (_checklist) _checklist.First(c => c.Id == "taxiin").Detail = st;
                        Log(string.Format("Taxi in: {0} | hdg {1:000} | pos {2:F5},{3:F5}", st, Sim.Latest.PlaneHeadingDegreesTrue, Sim.Latest.PlaneLatitude, Sim.Latest.PlaneLongitude));
                    }
                    Thread.Sleep(100);
                }
                // The timer is stopped and cleared first, so the finally block has nothing left to
                // dispose. The rudder is centred and the parking brake set whether or not the taxi
                // succeeded.
                tapper.Dispose(); tapper = null; Sim.SetAxis(ControlEvent.RudderSetLegacy, 0);
                SetParkingBrake(true);
                // A failed or cancelled taxi leaves the engines running unless the parking brake
                // won't hold, and shutdown is skipped so the pilot takes over.
                if (driver.Failed || _pushbackCancel) { CutEngineIfBrakeWontHold(); Ground(driver.Status + ", parking brake set -- you have control"); Check("taxiin", CheckState.Failed); return; }
                Check("taxiin", CheckState.Done, "parked at " + route.Gate);
                // Shutdown runs only after a completed taxi-in, on this same thread.
                ShutDown();
            }
            catch (Exception e)
            {
                Ground("taxi in failed: " + e.Message); StopHere();
                // Whichever checklist item was active when the exception was thrown is the one
                // marked failed, which may not be taxi-in.
                if (_activeCheck != null) Check(_activeCheck, CheckState.Failed);
            }
            finally { tapper?.Dispose(); TaxiRunning = false; }
        }

        /// <summary>Centre the rudder, idle, brake to a stop and set the parking brake.</summary>
        void StopHere()
        {
            // Sequence: centre the rudder, set idle, then keep braking until stopped.
            Sim.SetAxis(ControlEvent.RudderSetLegacy, 0);
            _brain.GroundThrottle(Sim.Latest, 0, 0.05);
            // Each poll of the wait sends another brake event and then checks speed. The wait ends
            // below 0.5 ground velocity or at the 30 limit.
            WaitFor(() => { Sim.SendDiscrete(ControlEvent.Brakes); return Sim.Latest.GroundVelocity < 0.5; }, 30);
            // The parking brake is set even if the wait timed out with the aircraft still moving.
            SetParkingBrake(true);
        }

        /// <summary>
        /// Park and shut down — ground power on if it is available and the profile names its event (GroundConfig.GroundPowerEvent), the profile's engine-stop lines,
        /// then the sim's auto-shutdown (tried twice) and finally the start procedure switch, until the engines stay down.
        /// </summary>
        void ShutDown()
        {
            Check("shutdown", CheckState.Active);
            // Ground power is switched only when the sim reports it available and not already on.
            if (Sim.Latest.ExternalPowerAvailable != 0 && Sim.Latest.ExternalPowerOn == 0)
            {
                string ground_power = AircraftProfile.Current?.GroundOrDefault.GroundPowerEvent;
                // The event must be named in the profile and present among the aircraft's input
                // events; otherwise this step is silently skipped.
                if (!string.IsNullOrEmpty(ground_power) && Inputs != null && Inputs.Find(ground_power).Any())
                {
                    Ground("ground power on");
                    // The switch is moved to 0 and then to 1, with pauses, so it sees an off-to-on
                    // change whatever its previous state.
                    Inputs.Set(ground_power, 0); Thread.Sleep(600); Inputs.Set(ground_power, 1); Thread.Sleep(2000);
                }
            }
            Ground("shutting down the engines");
            // This flag is cleared so that the next flight runs its start flow again.
            _startFlowDone = false;
            string[] stop = AircraftProfile.Current?.GroundOrDefault.EngineStopEvents;
            if (stop != null && Inputs != null)
            {
                // An equals sign at index 0 is not treated as a separator, so that line is sent
                // whole. Example: "K:MIXTURE1_SET=0" sends the sim event MIXTURE1_SET with 0;
                // "FUEL_VALVE=1" sets that input event to 1. An unparsable value becomes 0.
                foreach (string line in stop)          // "K:" lines go to the sim as named events, the rest to the input events; an optional "=value" is sent with them
                {
                    int eq = line.IndexOf('=');
                    string ev = eq > 0 ? line.Substring(0, eq) : line;
                    double val = eq > 0 && double.TryParse(line.Substring(eq + 1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : 0;
                    if (ev.StartsWith("K:", StringComparison.OrdinalIgnoreCase)) Sim.SendNamed(ev.Substring(2), val); else Inputs.SetAny(ev, val);
                    // A 200 ms pause follows each line, so the aircraft handles the steps one at a
                    // time.
                    Thread.Sleep(200);
                }
            }
            Sim.SendDiscrete(ControlEvent.EngineAutoShutdown);
            // StaysDown is true only if the engines go off within the given seconds and then do
            // not restart within the next 5 s. An auto-restart therefore counts as still running.
            Func<double, bool> StaysDown = secs => WaitFor(() => !EnginesRunning, secs) && !WaitFor(() => EnginesRunning, 5);
            // The escalation runs in three stages: auto-shutdown, then auto-shutdown again, then
            // the start procedure switch, each judged with StaysDown.
            bool down = StaysDown(45);
            if (!down)
            {
                Log("Shutdown: the engines are still running -- trying the sim's auto-shutdown again.");
                Sim.SendDiscrete(ControlEvent.EngineAutoShutdown);
                down = StaysDown(45);
            }
            if (!down)
            {
                // With no profile event, the default name is tried. If the aircraft lacks that
                // input, nothing is set and the wait below simply gives the engines another 60 s.
                string start_toggle = AircraftProfile.Current?.GroundOrDefault.StartProcedureEvent ?? "PROCEDURE_AUTO_START_SHUTDOWN";
                if (Inputs != null && Inputs.Find(start_toggle).Any()) Inputs.Set(start_toggle, 1);
                down = StaysDown(60);
            }
            if (!down)
            {
                Ground("the engines are still running -- shut them down yourself");
                // On failure the shutdown item fails and the pushback flag is left as it was.
                Check("shutdown", CheckState.Failed); return;
            }
            Ground("parked, engines off, ready for the next flight");
            // Clearing the pushback flag marks the aircraft as parked for the next flight.
            _pushedBack = false;
            Check("shutdown", CheckState.Done, "engines off, parking brake set" + (Sim.Latest.ExternalPowerOn != 0 ? ", on ground power" : "") + " -- ready for the next flight");
        }
        /// <summary>
        /// The checklist is read under its lock; First throws if the id is not in the list.
        /// </summary>
        CheckState StateOf(string id) { lock (_checklist) return _checklist.First(c => c.Id == id).State; }
        /// <summary>The profile's cranking time in seconds (GroundConfig.CoversCrankSec).</summary>
        static double CrankWithoutFireSec => (AircraftProfile.Current?.GroundOrDefault ?? new GroundConfig().Resolve()).CoversCrankSec;

        /// <summary>This aircraft's walk-around switches from its profile; null for an aircraft with none.</summary>
        static WalkAroundConfig WalkAroundCfg => AircraftProfile.Current?.WalkAround;
        /// <summary>
        /// These three return null when the profile has no walk-around section or the event is not
        /// set.
        /// </summary>
        static string EngineCoverEvent => WalkAroundCfg?.EngineCovers;
        static string ChocksEvent      => WalkAroundCfg?.Chocks;
        static string PitotCoverEvent  => WalkAroundCfg?.PitotCover;
        /// <summary>
        /// Items are yielded in a fixed order, and empty events are left out. The first engine
        /// cover is labelled "left" only when a second one exists. Only engine covers, pitot cover
        /// and chocks carry a COVER ON index; the rest are null.
        /// </summary>
        static IEnumerable<(string Event, string Item, int? CoverIndex)> WalkAroundItems
        {
            get
            {
                var w = WalkAroundCfg;
                if (w == null) yield break;
                if (!string.IsNullOrEmpty(w.EngineCovers))  yield return (w.EngineCovers,  w.EngineCovers2 != null ? "left engine cover" : "engine covers", w.EngineCoversIndex);
                if (!string.IsNullOrEmpty(w.EngineCovers2)) yield return (w.EngineCovers2, "right engine cover", null);
                if (!string.IsNullOrEmpty(w.CanopyCover))   yield return (w.CanopyCover,   "canopy cover", null);
                if (!string.IsNullOrEmpty(w.PitotCover))   yield return (w.PitotCover,   "pitot cover", w.PitotCoverIndex);
                if (!string.IsNullOrEmpty(w.StaticCover))   yield return (w.StaticCover,   "static port cover", null);
                if (!string.IsNullOrEmpty(w.Chocks))        yield return (w.Chocks,        "wheel chocks", w.ChocksIndex);
                if (!string.IsNullOrEmpty(w.TieDowns))      yield return (w.TieDowns,      "tie-downs", null);
            }
        }
        /// Press a walk-around switch as a timed pulse: 1, wait WalkAroundConfig.PulseMs (1 s by default), then 0.
        void PulseOnce(string ev)
        {
            // Inputs is read once into a local, so the 1 and the 0 go to the same provider.
            var inputs = Inputs; if (inputs == null) return;
            inputs.Set(ev, 1); Thread.Sleep(WalkAroundCfg?.PulseMs ?? 1000); inputs.Set(ev, 0);
        }
        /// <summary>Take one walk-around item off — through its COVER ON:n variable where the profile lists it, else a timed pulse (WalkAroundConfig.PulseMs) or a single set to its off value; an event the aircraft doesn't have reads as not done.</summary>
        bool ClickOff(string ev)
        {
            var inputs = Inputs; var w = WalkAroundCfg;
            // The fixed mapping is chocks 0, engine covers 1, pitot 2, static 3; any other event
            // gets -1 and skips the variable path. The equality checks use the same fields the
            // profile sets.
            int coverIdx = string.IsNullOrEmpty(ev) || w == null ? -1
                : ev == w.Chocks ? 0 : ev == w.EngineCovers ? 1 : ev == w.PitotCover ? 2 : ev == w.StaticCover ? 3 : -1;
            // A cover taken off by its "COVER ON:n" variable: 1 on, 0 off; a variable the sim won't give back reads as unknown, not as off.
            if (coverIdx >= 0 && w.CoverOffIndexes != null && w.CoverOffIndexes.Contains(coverIdx))
            {
                if (inputs == null) return false;
                string cvar = "COVER ON:" + coverIdx;
                // A null read fails the comparison, so an untracked variable returns false here,
                // just like a cover that is already off.
                if (!(inputs.GetVarUnit(cvar, "bool") >= 0.5)) return false;                // already off, or the sim doesn't track it
                inputs.SetVarUnit(cvar, 0, "bool"); Thread.Sleep(800);
                // The 800 ms pause lets the sim apply the write before the read-back. Only a
                // confirmed off value counts as done.
                return inputs.GetVarUnit(cvar, "bool") < 0.5;
            }
            // An event missing from the aircraft's input list is reported as not done, with no
            // press sent.
            if (string.IsNullOrEmpty(ev) || inputs == null || !inputs.All().Contains(ev)) return false;
            // Press each switch only once: a second press may put the item back.
            lock (_walkAroundRemoved) { if (!_walkAroundRemoved.Add(ev)) return false; }
            // Here a missing PulseMs means 0 and selects the single-set path, whereas PulseOnce
            // falls back to 1000 ms.
            int pulseMs = WalkAroundCfg?.PulseMs ?? 0;
            if (pulseMs > 0)
            {
                // The 3.5 s wait after releasing gives the cover animation time. The result is
                // true only if both the press and the release were accepted.
                bool opened = inputs.Set(ev, 1); Thread.Sleep(pulseMs);
                bool closed = inputs.Set(ev, 0); Thread.Sleep(3500);
                return closed && opened;
            }
            // Without pulses, the switch is set once to the profile's OffValue, or 1 when that is
            // missing.
            return inputs.Set(ev, WalkAroundCfg?.OffValue ?? 1);
        }
        bool HasEngineCovers
        {
            get
            {
                // With no profile, the category counts as "Piston". Only piston and tailwheel
                // aircraft can report engine covers, and only when the cover event exists on the
                // aircraft.
                string category = AircraftProfile.Current?.GroundOrDefault.Category ?? "Piston";
                return (category.Equals("Piston", StringComparison.OrdinalIgnoreCase)
                     || category.Equals("Tailwheel", StringComparison.OrdinalIgnoreCase))
                    && !string.IsNullOrEmpty(EngineCoverEvent) && Inputs != null && Inputs.All().Contains(EngineCoverEvent);
            }
        }
        /// <summary>Take the profile's control lock off (WalkAroundConfig.ControlsUnlockEvent, set to ControlsUnlockValue or 1), logged the first time.</summary>
        void UnlockControls()
        {
            var w = WalkAroundCfg; var inputs = Inputs;
            if (w == null || string.IsNullOrEmpty(w.ControlsUnlockEvent) || inputs == null) return;
            // The log line appears only on the first successful unlock, but the 300 ms pause
            // follows every success.
            if (inputs.SetAny(w.ControlsUnlockEvent, w.ControlsUnlockValue ?? 1))
            {
                if (!_controlsUnlockLogged) { Log(string.Format("Controls: stick lock off ({0} = {1}).", w.ControlsUnlockEvent, w.ControlsUnlockValue ?? 1)); _controlsUnlockLogged = true; }
                Thread.Sleep(300);
            }
        }
        /// <summary>Optional stage: take off the covers and remove the chocks before pushback, as far as this aircraft's profile (AircraftProfile.WalkAround) lists them.</summary>
        void WalkAround()
        {
            // The flag is set before any work, so a re-entrant or repeated call returns at once.
            // Only the retry branch below clears it again.
            if (_walkAroundDone) return;
            _walkAroundDone = true;
            var inputs = Inputs;
            UnlockControls();     // the stick lock comes off whatever covers this aircraft has
            var w = WalkAroundCfg;
            // The variable path runs before the fresh-start and item checks, so it clears covers
            // even on a flight that was not freshly loaded.
            if (w?.CoverOffIndexes != null && w.CoverOffIndexes.Length > 0 && inputs != null)
            {
                // Each listed cover is cleared through its COVER ON:n variable, up to three shots, and the variable read back decides whether it is off.
                var tried = new[] { "wheel chocks", "engine covers", "pitot cover", "static port covers", "rotor covers", "landing gear pins", "propeller covers", "windshield cover" };
                var removedIdx = new List<string>(); var still = new List<string>();
                foreach (int idx in w.CoverOffIndexes)
                    if (idx >= 0 && idx <= 7)
                    {
                        string cvar = "COVER ON:" + idx;
                        double? now = inputs.GetVarUnit(cvar, "bool");
                        // A variable the sim doesn't answer goes on the still-on list, so it also
                        // triggers the retry.
                        if (!now.HasValue) { still.Add(tried[idx] + " (no answer)"); continue; }      // an unknown is never reported as off
                        // A cover that already reads off is added to neither list and goes
                        // unreported.
                        if (now >= 0.5)
                        {
                            for (int shot = 0; shot < 3; shot++)
                            {
                                inputs.SetVarUnit(cvar, 0, "bool"); Thread.Sleep(800);
                                double? after = inputs.GetVarUnit(cvar, "bool");
                                if (after.HasValue && after < 0.5) break;
                            }
                            // The final read-back, not the loop's last read, decides which list
                            // the cover joins.
                            double? after2 = inputs.GetVarUnit(cvar, "bool");
                            (after2.HasValue && after2 < 0.5 ? removedIdx : still).Add(tried[idx]);
                        }
                    }
                string manual = w.ManualItems != null && w.ManualItems.Length > 0 ? "; check " + string.Join(" and ", w.ManualItems) + " yourself" : "";
                string err = (still.Count > 0 ? "; STILL ON: " + string.Join(", ", still) : "") + manual;
                // Because of the post-increment, tries 0, 1 and 2 retry and the fourth pass
                // reports. _walkAroundRetryAt records when the retry is due.
                if (still.Count > 0 && _walkAroundTries++ < 3)
                {
                    _walkAroundDone = false;    // try again in 10 s, at most three more times
                    _walkAroundRetryAt = DateTime.UtcNow.AddSeconds(10);
                    Log("Walk-around: " + string.Join(", ", still) + " still on -- trying again in 10 s.");
                    return;
                }
                Log("Walk-around: " + (removedIdx.Count > 0 ? string.Join(", ", removedIdx) + " off" : "nothing to remove") + err + ".");
                Check("walkaround", still.Count > 0 ? CheckState.Warning : CheckState.Done, (removedIdx.Count > 0 ? string.Join(", ", removedIdx) + " off" : "nothing needed removing") + err); return;
            }
            // Only items whose event the aircraft actually has are kept. With no input provider
            // the list is empty, so the stage is skipped.
            var items = inputs == null ? new List<(string Event, string Item, int? CoverIndex)>() : WalkAroundItems.Where(x => inputs.All().Contains(x.Event)).ToList();
            if (items.Count == 0) { Check("walkaround", CheckState.Skipped, "not set up for this aircraft -- check its covers and chocks yourself"); return; }
            // When the flight was not freshly loaded or the engines are running, the covers are
            // left untouched and the stage is skipped.
            if (!_freshStart || EnginesRunning) { Check("walkaround", CheckState.Skipped, "not a fresh start -- check the covers and chocks yourself (Misavia still removes the engine covers, chocks or pitot cover if they turn out to be on)"); Log("Walk-around: not a freshly loaded flight -- leaving the covers and chocks as they are."); return; }
            if ((WalkAroundCfg?.PulseMs ?? 0) > 0)      // pulsed switches: each item is pulsed until its COVER ON:n variable reads off; items without an index are left to the pilot
            {
                var removedIdx = new List<string>(); var still = new List<string>(); var manual = new List<string>();
                foreach ((string ev, string item, int? idx) in items)
                {
                    if (idx == null) { manual.Add(item); continue; }   // no variable to check — called out to take off by hand
                    string cvar = "COVER ON:" + idx;                 // 1 when a cover is in place, 0 when it's off
                    bool off = false;
                    // Up to three pulses are sent, 2 s apart. A null read stops the attempts, and
                    // the check below then leaves the item listed as still on.
                    for (int attempt = 0; attempt < 3 && !off; attempt++)
                    {
                        double? now0 = inputs.GetVar(cvar);
                        if (now0 == null) break;
                        if (now0 < 0.5) { off = true; break; }       // already off: leave the switch alone
                        PulseOnce(ev); Thread.Sleep(2000);
                    }
                    if (!off) { double? n = inputs.GetVar(cvar); off = n != null && n < 0.5; }
                    // The event is recorded as tried even when the cover stayed on, so ClickOff
                    // will not press it again later.
                    lock (_walkAroundRemoved) _walkAroundRemoved.Add(ev);   // already tried — a second press could put a cover back
                    (off ? removedIdx : still).Add(item);
                }
                string err = (still.Count > 0 ? "; STILL ON: " + string.Join(", ", still) : "") + (manual.Count > 0 ? "; check " + string.Join(" and ", manual) + " yourself" : "");
                Log("Walk-around: " + (removedIdx.Count > 0 ? string.Join(", ", removedIdx) + " off" : "nothing to remove") + err + ".");
                Check("walkaround", still.Count > 0 ? CheckState.Warning : CheckState.Done, (removedIdx.Count > 0 ? string.Join(", ", removedIdx) + " off" : "nothing needed removing") + err); return;
            }
            // ClickOff decides each item, and only those it confirms are named. The item is marked
            // Done whatever the result.
            var removed = items.Where(x => ClickOff(x.Event)).Select(x => x.Item).ToList();
            Log("Walk-around: " + string.Join(", ", removed) + " off.");
            Check("walkaround", CheckState.Done, string.Join(", ", removed) + " off");
            // The 1 s pause lets the covers fall off before taxiing starts.
            Thread.Sleep(1000);                                          // let the covers actually fall off before starting to taxi
        }
        void RefreshInputs()
        {
            // Drop the stale provider and its retry time, then dispose it
            var old = _inputs; _inputs = null; _inputsRetry = DateTime.MinValue;
            // The field is cleared before the old provider is disposed, so no reader of _inputs
            // gets the disposed one. The retry time of DateTime.MinValue is already in the past,
            // and errors from Dispose are ignored.
            try { old?.Dispose(); } catch { }
            // Reading Inputs here is what reports whether a working provider can be had now.
            if (Inputs == null) Log("Input events: couldn't read the aircraft's controls -- switches won't work this time.");
        }
    }
}
