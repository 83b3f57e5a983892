/*
 * Connects to the flight simulator, picks an aircraft profile and wires the autopilot brain and
 * the input-event reader to the connection, then starts periodic timers that keep side readings
 * current. It also works out where a takeoff starts: the runway under the aircraft, a helipad,
 * open water, a level field, a planned runway, or the aircraft's own position as a last resort. It
 * plans taxi routes from the nearest airport's taxi network and builds checklist snapshots that
 * merge the stored items with live sim readings. Connect must succeed first, since the departure,
 * taxi and checklist code reads Sim.Latest. The checklist list is shared under one lock, and
 * ground threads carry a load-generation stamp so late updates from a reloaded flight are dropped.
 */
namespace MSFS.AutoPilot
{
    using Microsoft.FlightSimulator.SimConnect;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    public sealed partial class FlightController : IDisposable
    {
        /// <summary>
        /// Opened in Connect, reopened lazily by the Inputs getter, and read directly by
        /// FlapsVarTick.
        /// </summary>
        InputEvents _inputs;
        /// <summary>
        /// Earliest UTC time the getter may try another open; MinValue lets the next read try at
        /// once.
        /// </summary>
        DateTime _inputsRetry = DateTime.MinValue;
        AutoPilotBrain _brain;

        /// <summary>
        /// Returns a live reader or null, and opens at most one new reader every 10 seconds while a
        /// connection exists.
        /// </summary>
        internal InputEvents Inputs
        {
            get
            {
                // A lost connection's InputEvents is dead (every memory read throws);
                // drop it so the next clause reopens against the sim's new instance.
                if (_inputs != null && _inputs.Broken) { var dead = _inputs; _inputs = null; _inputsRetry = DateTime.MinValue; try { dead.Dispose(); } catch { } Log("Input events: the sim closed the connection -- opening a new one."); }
                // Because the drop above resets the retry time to MinValue, a broken reader is
                // replaced within the same call rather than after a wait.
                if (_inputs == null && Sim != null && DateTime.UtcNow > _inputsRetry)
                {
                    _inputsRetry = DateTime.UtcNow.AddSeconds(10);   // sim still loading the aircraft: don't scan every second
                    // A shorter limit than the 10000 Connect passes for its first open.
                    _inputs = InputEvents.Open(Log, 5000);
                    if (_inputs != null)
                    {
                        // Re-points the brain at the new reader so it stops calling into the
                        // disposed one.
                        _brain.SetInputEvent = _inputs.SetAny;
                        _brain.GetVar       = _inputs.GetVar;               // read the actuator value out of the sim's memory
                        Log("Input events: read the aircraft's controls.");
                    }
                }
                return _inputs;
            }
        }

        /// <summary>
        /// Null until Connect has both a first aircraft state and a profile; failed connects never
        /// assign it.
        /// </summary>
        public SimInterface Sim { get; private set; }

        // A handle's real position, read off the aircraft's own variable. Kept off the
        // poll loop: the read scans the sim's memory.
        Timer _flapsVarTimer;
        /// <summary>
        /// 0 when idle, 1 while a tick runs; swapped atomically because timer callbacks can overlap
        /// on pool threads.
        /// </summary>
        int _flapsVarBusy;
        /// <summary>
        /// Runs every 300 ms after a 2000 ms start (see Connect). NaN in an override tells the sim
        /// layer to use its own SimConnect value; a number replaces it.
        /// </summary>
        void FlapsVarTick()
        {
            // Exchange returns the old flag, so a tick that finds 1 leaves at once instead of
            // running alongside a slower one.
            if (Interlocked.Exchange(ref _flapsVarBusy, 1) == 1) return;
            try
            {
                var sim = Sim; if (sim == null) return;
                var fv = AircraftProfile.Current?.FlapsHandleVar;
                if (string.IsNullOrEmpty(fv)) sim.FlapsHandleOverrideF = float.NaN;   // the default variable: SimConnect's own FLAPS HANDLE INDEX is used as-is
                else
                {
                    // Reads the field, not the Inputs property, so this tick never opens a reader;
                    // with no reader the result is null and the last override stays.
                    var v = _inputs?.GetVar(fv);
                    if (v != null) sim.FlapsHandleOverrideF = (float)v.Value;
                }   // a failed read keeps the last good value rather than flickering back to the SimVar
                // The parking brake the same way: SimConnect's own value when the profile
                // names no variable for it.
                var pbv = AircraftProfile.Current?.Ground?.ParkingBrakeVar;
                if (string.IsNullOrEmpty(pbv)) sim.ParkingBrakeOverrideF = float.NaN;
                else
                {
                    var v = _inputs?.GetVar(pbv);
                    if (v != null) sim.ParkingBrakeOverrideF = (float)v.Value;
                }
            }
            catch { }
            finally { Interlocked.Exchange(ref _flapsVarBusy, 0); }
        }

        Timer _controlTimer;
        Thread _monitor;
        volatile bool _stopRequested;
        volatile string _loadedFolder;

        public AppState State { get; private set; }
        public string AircraftTitle { get; private set; }
        public string AircraftFolderName { get; private set; }
        /// <summary>The aircraft's name for the network: the profile's name when the
        /// profile matches by folder, otherwise the sim's own title.</summary>
        public string NetworkAircraftName
        {
            get
            {
                var p = AircraftProfile.Current;
                // The profile name is used only for a profile that is not borrowed, has a name,
                // and has at least one non-blank folder match; every other case gives the sim
                // title.
                if (p == null || p.Borrowed || string.IsNullOrEmpty(p.Name)
                    || p.FolderMatches == null
                    || !p.FolderMatches.Any(f => !string.IsNullOrWhiteSpace(f)))
                    return AircraftTitle;
                return p.Name;
            }
        }
        /// <summary>
        /// Returns null without scanning when no profile matches by folder; the empty lambda
        /// discards AnyUseFolders' log output.
        /// </summary>
        string ReadAircraftFolder()
        {
            if (!AircraftProfile.AnyUseFolders(_ => { })) return null;
            return AircraftFolder.Read(Log, 2000);   // memory scan; only when a profile uses folders
        }
        private int _folderReading;   // 1 while a pre-flight folder read is in flight
        public RunwayInfo Departure { get; private set; }
        bool _fuelDiverted; string _divertTo; bool _vesselsThisLanding, _jobVesselThisLanding;
        public RunwayInfo Landing { get; private set; }
        public List<Waypoint> Route { get; private set; }
        public FlightPhase Phase => _brain?.Phase ?? FlightPhase.Idle;
        /// <summary>
        /// -1 until Connect has built a brain.
        /// </summary>
        public int NextWaypoint => _brain?.NextWaypointIn(Route) ?? -1;
        public string PhaseDescription => _brain?.LastTargetDescription ?? "";

        static void Log(string m) => FlightLog.Write(m);

        /// <summary>
        /// Returns null on success, and also when already connected, since nothing is done unless
        /// State is Disconnected; otherwise it returns a message for the user. Steps: connect, poll
        /// every 50, wait for a first state, select a profile, then publish Sim and start the rest.
        /// </summary>
        public string Connect()
        {
            if (State != AppState.Disconnected) return null;
            var sim = new SimInterface();
            try { sim.Connect("Misavia"); }
            catch (Exception ex)
            {
                // Each failure path disposes the new SimInterface before returning, so Sim and
                // State keep their earlier values.
                sim.Dispose();
                return "Couldn't connect to MSFS. Is it running with a flight loaded? (" + ex.Message + ")";
            }
            sim.Note += Log;
            sim.StartPolling(50);
            var wait = Stopwatch.StartNew();
            while (!sim.HaveState && wait.Elapsed.TotalSeconds < 10) Thread.Sleep(100);
            if (!sim.HaveState)
            {
                sim.Dispose();
                return "Connected, but no aircraft data yet -- load into a flight (not the main menu).";
            }
            AircraftTitle = sim.Latest.Title;
            // Read before SelectFor so a profile that matches by aircraft folder can be chosen.
            AircraftFolderName = ReadAircraftFolder();
            if (!AircraftProfile.SelectFor(AircraftTitle, Log, sim.Latest.EngineType, sim.Latest.MaxGrossWeight, sim.Latest.Category, AircraftFolderName))
            {
                sim.Dispose();
                return "No aircraft profile available -- check the aircraft folder next to the exe.";
            }
            Sim = sim;
            // On a lost connection this flags a stop and disposes the five side timers; it leaves
            // State and Sim as they are.
            sim.Lost += () =>
            {
                Log("Lost the connection to MSFS -- the sim closed or crashed. Misavia has stopped; restart it once the sim is back.");
                _stopRequested = true;
                _lightsTimer?.Dispose();
                _boardTimer?.Dispose();
                _atcIdTimer?.Dispose();
                _fuelTimer?.Dispose();
                _flapsVarTimer?.Dispose();
            };
            _brain = new AutoPilotBrain(sim);
            // Opened directly rather than through Inputs and leaves _inputsRetry at its value; if
            // this returns null, the getter's first call may try again straight away.
            _inputs = InputEvents.Open(Log, 10000);
            if (_inputs != null)
            {
                _brain.SetInputEvent = _inputs.SetAny;
                _brain.GetVar = _inputs.GetVar;
            }
            State = AppState.Ready;
            // Timer arguments are start delay and period in milliseconds, e.g. the board tick
            // starts after 2 s and repeats every 0.5 s.
            _atcIdTimer = new Timer(_ => SyncAtcId(), null, 3000, 5000);
            _boardTimer = new Timer(_ => BoardTick(), null, 2000, 500);
            _lightsTimer = new Timer(_ => LightsTick(), null, 3000, 1000);
            _fuelTimer = new Timer(_ => FuelSelectorTick(), null, 6000, 5000);
            _flapsVarTimer = new Timer(_ => FlapsVarTick(), null, 2000, 300);
            // These delegates read the Sim property at call time, not the local sim.
            AtcRadio.SetCom1Hz = hz => Sim.SendValue(ControlEvent.ComRadioSetHz, hz);
            AtcRadio.ReadCom1Mhz = () => Sim.Latest.Com1ActiveMhz;
            Log("Connected to MSFS.");
            return null;
        }

        /// <summary>
        /// Tries, in order: a runway or helipad found under the aircraft, open water, a field, the
        /// runway the taxi will use, then a made-up runway at the aircraft's own position. Needs
        /// Sim to be set.
        /// </summary>
        public void RefreshDeparture()
        {
            var found = AircraftProfile.Current?.Helicopter != null
                ? RunwayDatabase.FindHelicopterDeparture(Sim.Latest, Log)
                : RunwayDatabase.FindCurrentRunway(Sim.Latest, Log);
            if (found != null)
            {
                Departure = found;
                // A runway actually under the aircraft, so it is not an assumed departure.
                _departureAssumed = false;
                Log((found.IsHelipad ? "Departure helipad: " : "Departure runway: ") + found);
                return;
            }
            var s = Sim.Latest;
            // Surface 2 is water; this branch needs the aircraft on the ground and a profile that
            // can use water.
            if (s.SimOnGround != 0 && s.SurfaceType == 2 && CanLandOnWater) { OpenWaterDeparture(s); return; }
            if (s.SimOnGround != 0 && (AircraftProfile.Current?.FieldTakeoff ?? false) && IsFieldSurface(s.SurfaceType)) { FieldDeparture(s); return; }
            // Not on a runway: plan from the runway the taxi will go to.
            var icao = RunwayDatabase.NearestAirport(s.PlaneLatitude, s.PlaneLongitude, Log);
            var ends = icao == null ? null : RunwayDatabase.GetRunwayEnds(icao, Log);
            // Preference: the plan's own runway (case-insensitive), then the current taxi route's
            // runway (exact name), then TaxiPlanner's pick from the wind.
            var planned = ends?.FirstOrDefault(e => _planDepartureRunway != null && string.Equals(e.Name, _planDepartureRunway, StringComparison.OrdinalIgnoreCase))
                ?? ends?.FirstOrDefault(e => Taxi?.Runway != null && e.Name == Taxi.Runway)
                ?? TaxiPlanner.DepartureRunway(ends, s.AmbientWindDirection, s.AmbientWindVelocity);
            if (planned != null)
            {
                Departure = planned;
                // Marked assumed because the aircraft isn't on this runway yet.
                _departureAssumed = true;
                Log("Not on a runway yet -- planning from " + planned.AirportIcao + " " + planned.Name + ", the runway Misavia will taxi to.");
                return;
            }
            _departureAssumed = false;
            var here = Sim.Latest;
            Log("WARNING: runway lookup failed -- using the aircraft's own position and heading as the runway.");
            // Last resort: the aircraft's position, heading and altitude stand in for the
            // threshold, with a fixed 5000 by 100 ft size.
            Departure = new RunwayInfo { AirportIcao = "????", Name = "??", ThresholdLat = here.PlaneLatitude, ThresholdLon = here.PlaneLongitude,
                HeadingTrue = here.PlaneHeadingDegreesTrue, ElevationFt = here.PlaneAltitude, LengthFt = 5000, WidthFt = 100 };
        }

        public string OpenWaterNearIcao { get; private set; }   // airport the open-water or field position is nearest to (informational)

        /// <summary>
        /// Rounds first, so 1.6 becomes 2 and counts as water, not field; only codes outside the
        /// listed set qualify.
        /// </summary>
        static bool IsFieldSurface(double surface)
        {
            int s = (int)Math.Round(surface);
            return s != 2 /*water*/ && s != 0 && s != 4 && s != 10 && s != 15
                && s != 16 && s != 17 && s != 18 && s != 19 && s != 23;
        }

        void FieldDeparture(AircraftState s)
        {
            _departureAssumed = false;
            double hdg = s.PlaneHeadingDegreesTrue;
            double hdgRad = GeoMath.ToRad(hdg);
            // Terrain data first; without it, ground height is altitude minus radio height.
            double groundFt = TerrainData.ElevationFt(s.PlaneLatitude, s.PlaneLongitude, false) ?? (s.PlaneAltitude - s.RadioHeight);
            // How far ahead the ground stays level, in 50 ft steps.
            double levelFt = 0;
            // Probes 80 points, 50 ft apart, up to 4000 ft along the heading. The first probe more
            // than 5 ft off the start height stops the search, and a probe with no terrain data
            // counts as level.
            for (double ahead = 50; ahead <= 4000; ahead += 50)
            {
                // Feet to nm at 6076.12 ft per nm, then nm/60 gives degrees; longitude is
                // stretched by 1/cos(latitude). E.g. 600 ft is about 0.0987 nm, about 0.00165
                // degrees north when heading 0.
                double nm = ahead / 6076.12;
                double lat = s.PlaneLatitude + nm / 60 * Math.Cos(hdgRad);
                double lon = s.PlaneLongitude + nm / 60 * Math.Sin(hdgRad) / Math.Cos(GeoMath.ToRad(s.PlaneLatitude));
                var elev = TerrainData.ElevationFt(lat, lon, false);
                if (elev != null && Math.Abs(elev.Value - groundFt) > 5) break;
                levelFt = ahead;
            }
            // The profile's takeoff run when positive, otherwise 5000 ft.
            double neededFt = AircraftProfile.Current?.TakeoffRunwayFt > 0 ? AircraftProfile.Current.TakeoffRunwayFt : 5000;
            // This only logs the comparison; the level distance itself goes into the runway's
            // LengthFt.
            Log(string.Format("In a field (surface {0}) -- taking off from here on the aircraft's own heading {1:F0} deg true; ", (int)s.SurfaceType, hdg)
                + string.Format("the ground stays level (within 5 ft) for {0:N0} ft ahead", levelFt)
                + (levelFt < neededFt ? string.Format(" -- LESS than the {0:N0} ft this aircraft needs: the takeoff will be refused.", neededFt) : "."));
            // The lookup's log is discarded, and any exception leaves no nearby airport.
            try { OpenWaterNearIcao = RunwayDatabase.NearestAirport(s.PlaneLatitude, s.PlaneLongitude, _ => { }); }
            catch { OpenWaterNearIcao = null; }
            // "????" with the FIELD name is what IsFieldStrip recognises later.
            Departure = new RunwayInfo { AirportIcao = "????", Name = FieldHomeIcao, ThresholdLat = s.PlaneLatitude, ThresholdLon = s.PlaneLongitude,
                HeadingTrue = hdg, ElevationFt = groundFt, LengthFt = levelFt, WidthFt = 150, Surface = (int)Math.Round(s.SurfaceType) };
        }

        void OpenWaterDeparture(AircraftState s)
        {
            _departureAssumed = false;
            // Into the wind only when the profile asks for it and the wind is at least 5; e.g. 270
            // at 4 keeps the aircraft's own heading.
            bool intoWind = (AircraftProfile.Current?.WaterTakeoffLineUp ?? false) && s.AmbientWindVelocity >= 5;
            Log(intoWind
                ? string.Format("On open water -- taking off from here into the wind ({0:F0} deg true at {1:F0} kt).", s.AmbientWindDirection, s.AmbientWindVelocity)
                : "On open water -- taking off from here, on the aircraft's own heading.");
            try { OpenWaterNearIcao = RunwayDatabase.NearestAirport(s.PlaneLatitude, s.PlaneLongitude, _ => { }); }
            catch { OpenWaterNearIcao = null; }
            if (OpenWaterNearIcao != null) Log("Open water near " + OpenWaterNearIcao + ": the flight is recorded from there.");
            // The water "runway" starts where the aircraft floats, 5000 by 300 ft, surface code 2.
            Departure = new RunwayInfo { AirportIcao = "????", Name = "WATER", ThresholdLat = s.PlaneLatitude, ThresholdLon = s.PlaneLongitude,
                HeadingTrue = intoWind ? GeoMath.NormalizeDeg(s.AmbientWindDirection) : s.PlaneHeadingDegreesTrue,
                ElevationFt = s.PlaneAltitude, LengthFt = 5000, WidthFt = 300, Surface = 2 };
        }

        public TaxiRoute Taxi { get; private set; }
        public string DepartureGate { get; private set; }
        public string ArrivalGate { get; private set; }

        /// <summary>
        /// The public call always allows a start from a gate; the private overload decides whether
        /// it really applies.
        /// </summary>
        public string PlanTaxi(string runwayName) => PlanTaxi(runwayName, true);

        /// <summary>
        /// Returns null once a route is stored in Taxi, otherwise the reason none was.
        /// </summary>
        string PlanTaxi(string runwayName, bool fromGate)
        {
            if (State == AppState.Disconnected) return "Not connected to MSFS.";
            if (State == AppState.Flying || IsAirborne) return "Taxi planning is for the ground.";
            var s = Sim.Latest;
            var icao = RunwayDatabase.NearestAirport(s.PlaneLatitude, s.PlaneLongitude, Log);
            if (icao == null) return "You're not at an airport Misavia can find.";
            // The taxi network is cached per airport and reloaded only when the nearest airport
            // changes; a failed load leaves null, so the next call loads again.
            if (_taxiNet?.Icao != icao) _taxiNet = TaxiDatabase.Load(icao, Log);
            if (_taxiNet == null || _taxiNet.Points.Count == 0) return icao + " has no taxiway data in the sim.";
            var ends = RunwayDatabase.GetRunwayEnds(icao, Log);
            if (ends == null) return "Couldn't read " + icao + "'s runways.";
            // Normalised so " 9l" becomes "9L", which then matches "9L" or "09L".
            runwayName = (runwayName ?? "").Trim().ToUpperInvariant();
            // With no name given: the plan's runway first, then TaxiPlanner's choice from the
            // wind.
            var runway = runwayName.Length > 0
                ? ends.FirstOrDefault(e => e.Name == runwayName || e.Name == "0" + runwayName)
                : ends.FirstOrDefault(e => _planDepartureRunway != null && string.Equals(e.Name, _planDepartureRunway, StringComparison.OrdinalIgnoreCase))
                  ?? TaxiPlanner.DepartureRunway(ends, s.AmbientWindDirection, s.AmbientWindVelocity);
            if (runway == null)
                return icao + " has no runway " + runwayName + ". It has " + string.Join(", ", ends.Select(e => e.Name)) + ".";
            // At a stand: within 150 ft of a parking spot, lined up with it either way round.
            bool atStand = _taxiNet.Parkings.Any(p =>
            {
                double diff = Math.Abs(GeoMath.AngleDiffDeg(s.PlaneHeadingDegreesTrue, p.HeadingTrue));
                return GeoMath.DistanceNm(s.PlaneLatitude, s.PlaneLongitude, p.Lat, p.Lon) * 6076 < 150 && Math.Min(diff, 180 - diff) < 25;
            });
            // With StandFromTaxiIn, being within 150 ft of the gate taxied into also counts, at
            // any heading.
            if (!atStand && (AircraftProfile.Current?.GroundOrDefault.StandFromTaxiIn ?? false) && ArrivalGate != null)
                atStand = _taxiNet.Parkings.Any(p => p.Label == ArrivalGate && GeoMath.DistanceNm(s.PlaneLatitude, s.PlaneLongitude, p.Lat, p.Lon) * 6076 < 150);
            // A gate start needs all three: the caller allows it, no pushback has happened yet,
            // and the aircraft is at a stand.
            fromGate = fromGate && !_pushedBack && atStand;
            bool canPush = AircraftProfile.Current?.GroundOrDefault.Pushback ?? false;
            var route = TaxiPlanner.Plan(_taxiNet, s.PlaneLatitude, s.PlaneLongitude, s.PlaneHeadingDegreesTrue, runway, Log, fromGate, canPush);
            if (route == null) return "Couldn't find a taxi route to " + runway.Name + ".";
            // The route is still stored with its warning; the text goes to Warning and the log.
            if (route.AtGate && !(AircraftProfile.Current?.GroundOrDefault.Pushback ?? false))
            {
                route.Warning = "This aircraft can't be pushed back, and at " + route.Gate + " its nose faces the terminal -- it can't start from a gate. Load it at a ramp or parking spot, or on a runway.";
                Log("Taxi: WARNING -- " + route.Warning);
            }
            Taxi = route;
            // A route that leaves from a gate makes that gate the departure gate and clears the
            // arrival gate.
            if (route.Gate != null) { DepartureGate = route.Gate; ArrivalGate = null; }
            return null;
        }

        private InputEvents _loadsFrom; bool _aircraftChangedLoad; int _loadsSeen;
        private InputEvents _stopsFrom; int _stopsSeen;

        /// <summary>Set by MainForm when the sim has changed aircraft while the app
        /// stays open, so the next connect reloads everything.</summary>
        public volatile bool ProfileReloadPending;
        /// <summary>
        /// StartGround stamps each ground thread with _loadGen; OldFlight compares that stamp with
        /// the current value.
        /// </summary>
        TaxiNetwork _taxiNet; string _activeCheck; volatile int _loadGen;
        /// <summary>
        /// ThreadStatic gives every thread its own copy; threads not started by StartGround keep
        /// the defaults, so OldFlight is false on them.
        /// </summary>
        [ThreadStatic] static int _threadLoadGen;      // the load generation the CURRENT thread's ground work started in
        [ThreadStatic] static bool _threadIsGround;    // true while the current thread runs ground work
        volatile bool _pushbackCancel;
        const double PushbackStopLeadDeg = 14;

        bool _emergencyPushUsed;        // a committed pushback happens once per flight

        private double _lastLat, _lastLon;
        volatile bool _emergencyPushAsked;
        const double EmergencyOfferSec = 15;

        const double ChocksStuckSec = 20;

        volatile bool _blockedForward;            // obstacle reported ahead while pushing back: stop and ask
        double _blockedLat, _blockedLon;          // where the nose was when the aircraft refused
        bool _freshStart;
        bool _walkAroundDone;             // one walk-around per aircraft
        bool _walkAroundHintLogged, _chocksToggled;
        int _walkAroundTries;
        volatile bool _pushedBack;
        bool _controlsUnlockLogged;

        Func<(ExternalFlightPlan plan, string source)> _lastPlanSource;
        string _arrivalPickKey;           // which plan the landing was auto-picked for
        bool _departureAssumed;           // planned from its departure airport, before taxi
        string _planDepartureRunway;      // the plan's own takeoff runway, kept for the taxi
        bool _gateToGate;
        const double MaxStraightInFtPerNm = 500;
        string _circuitRefusedIcao;   // a pilot's NO on a pattern-loop warning
        bool _overrode;
        bool _patternPlan;  // the live plan is a circuit
        double _tripFuelGal;       // this leg's estimated burn (0 = assumed tank)
        double _neededFuelGal;     // burn + reserve + alternate at takeoff -- the uplift check
        double _tankCapacityGal;   // what FULL actually tops up to, at takeoff
        volatile bool _holdCancelled;
        string _startRefusal;     // why the takeoff wouldn't begin
        HoverTest _hover;
        double _refusalLat, _refusalLon;   // where the refusal happened
        List<double[]> _heliPathCache;
        (RunwayInfo, bool, double, double, double) _heliPathKey;       // what the cached path was built for
        Timer _atcIdTimer; int _atcIdBusy;       // the aircraft's id in the sim's ATC panel, kept current
        Timer _fuelTimer;
        bool _fuelSelectorLogged;     // each refusal reason once -- the tick repeats

        Timer _lightsTimer; bool _runwayLights;      // runway lights, turned on while aligned/departing
        bool _lineUpRunning;                          // the taxi is currently lining up
        bool _groundStarted;
        Timer _boardTimer; int _boardBusy; int _boardTries;
        bool _boardedThisFlight, _boardHintLogged;   // one walk-aboard per flight
        int _tickBusy;
        volatile bool _startFlowDone;

        /// <summary>
        /// Takes the same lock as Checklist and Check so a reset never interleaves with a snapshot
        /// or an update.
        /// </summary>
        void ResetChecklist() { lock (_checklist) foreach (var c in _checklist) { c.State = CheckState.Pending; c.Detail = ""; } }

        private double _designMaxWeightLb;
        private string _designLoggedFor; volatile string _designMaxWeightTitle;

        public const string WaterSpotIcao = "SPOT";
        RunwayInfo _waterSpot;
        // The custom route's limits: no leg past 250 nm, the whole run within 600 nm,
        // never below 1000 ft AGL.
        public const int CustomMaxPoints = 30;
        const double CustomMaxLegNm = 250, CustomMaxTotalNm = 600, CustomMinAglFt = 1000;
        const double CustomFloorAboveFt = 200;
        /// <summary>
        /// Matches only the made-up runway built by FieldDeparture.
        /// </summary>
        public static bool IsFieldStrip(RunwayInfo r) => r != null && r.AirportIcao == "????" && r.Name == FieldHomeIcao;
        public const string FieldHomeIcao = "FIELD";
        RunwayInfo _fieldHome;
        DateTime _autoSimPlanTried;

        bool _departureStale;
        string _jobArrivalIcao;
        (int jobId, string icao) _jobFuelStop;
        bool _gateToGateForStop;

        /// <summary>Fresh copies for the UI and the bridge, with the live sim state
        /// folded in.</summary>
        public System.Collections.Generic.List<CheckItem> Checklist()
        {
            // Copies are made under the lock; the live readings below change only the copies,
            // never the stored items.
            lock (_checklist)
            {
                var snap = _checklist.Select(c => new CheckItem {
                    Id = c.Id,
                    Title = c.Title,
                    Explain = c.Explain,
                    Detail = c.Detail,
                    State = c.State
                }).ToList();

                if (Sim == null) return snap;
                var a = Sim.Latest;
                // Every id passed must exist, since First throws otherwise. A done item keeps a
                // user's skip unless forced; an item that isn't done always goes back to Pending.
                void cfromsim(string id, bool done, string detail, bool force = false)
                {
                    var c = snap.First(x => x.Id == id);
                    // E.g. "power" skipped and COM1 working stays Skipped; if COM1 stops working,
                    // it turns Pending, because done is false.
                    if (done && !force && c.State == CheckState.Skipped) return;   // a skip outlives the poll
                    c.State = done ? CheckState.Done : CheckState.Pending;
                    c.Detail = done ? detail : "";
                }
                // Forced, so sitting in the cockpit marks this done even over a skip.
                cfromsim("board", a.IsAvatar == 0, "in the cockpit", force: true);
                var wcfg = WalkAroundCfg;

                // "covers and chocks off" is checked on the live reading, and names
                // what's still on when it's not done.
                if (wcfg?.CoverOffIndexes?.Length > 0 && !(wcfg.ManualItems?.Length > 0) && a.SimOnGround != 0
                    && (Math.Abs(a.PlaneLatitude) >= 0.01 || Math.Abs(a.PlaneLongitude) >= 0.01)) // no fix yet: every code reads unavailable
                {
                    // Keeps each cover whose slot is within CoverOffIndexes and whose reading is
                    // neither 0 nor 2; with two indexes, only chocks and engine covers are looked
                    // at.
                    var onItems = new[] { (0, a.CoverOnChocks, "chocks"), (1, a.CoverOnEngines, "engine covers"),
                        (2, a.CoverOnPitot, "pitot cover"), (3, a.CoverOnStatic, "static port covers") }
                        .Where(x => x.Item1 < wcfg.CoverOffIndexes.Length && x.Item2 != 0 && x.Item2 != 2).ToList();
                    var chk = snap.First(x => x.Id == "walkaround");
                    if (onItems.Count == 0) cfromsim("walkaround", true, "covers and chocks off", force: true);
                    else if (chk.State == CheckState.Pending)   // a skipped/failed walk-around keeps its own message
                        chk.Detail = "on: " + string.Join(", ", onItems.Select(x => x.Item3)) + " -- Misavia takes them off before the aircraft moves";
                }
                cfromsim("power", a.Com1Status == 0, "COM1 working");
                cfromsim("clearance", a.AtcRunwaySelected != 0, "runway assigned by ground");
                cfromsim("engines", EnginesRunning, "running");
                var fy = snap.First(x => x.Id == "fly");
                // Flying or holding shows Active; landed shows Done; a disengage turns an Active
                // item Failed and leaves other states alone.
                if (State == AppState.Flying || State == AppState.Holding)
                { fy.State = CheckState.Active; fy.Detail = State == AppState.Holding ? "waiting for the takeoff clearance" : $"{Phase}: {PhaseDescription}"; }
                else if (State == AppState.Landed)
                { fy.State = CheckState.Done; fy.Detail = "landed and stopped, parking brake set"; }
                else if (State == AppState.Disengaged && fy.State == CheckState.Active)
                { fy.State = CheckState.Failed; fy.Detail = "disengaged -- you have control"; }
                var tc = snap.First(x => x.Id == "taxi");
                var hs = snap.First(x => x.Id == "hold");
                if (Taxi != null)
                {
                    tc.Title = "Taxi to " + Taxi.Runway;
                    hs.Title = "Hold short of " + Taxi.Runway;
                    var ls = snap.First(x => x.Id == "lineup"); ls.Title = "Line up on " + Taxi.Runway;
                    // Filled only while pending with an empty detail; e.g. LengthFt 9114 reads
                    // "1.5 nm".
                    if (tc.State == CheckState.Pending && tc.Detail == "")     // don't clobber in-flight status
                        tc.Detail = (Taxi.Via.Count > 0 ? "via " + string.Join(", ", Taxi.Via) + " · " : "")
                                  + $"{Taxi.LengthFt / 6076:F1} nm";
                    var pb = snap.First(x => x.Id == "pushback");
                    // No pushback target skips the item, and the reason depends on whether the
                    // profile can push and whether the route carries a warning.
                    if (Taxi.PushbackTo == null && pb.State == CheckState.Pending)
                    { pb.State = CheckState.Skipped; pb.Detail = (AircraftProfile.Current?.GroundOrDefault.Pushback ?? false) ? "not at a gate" : Taxi.Warning != null ? "can't push back -- it can't leave a gate" : "not needed -- this aircraft taxis out forward"; }
                }
                return snap;
            }
        }
        public string GroundStatus { get; private set; }
        /// <summary>
        /// Runs the work on a background thread, stamped with the load generation read when the
        /// thread was started.
        /// </summary>
        void StartGround(ThreadStart run, string name)
        {
            // Generation-stamped, so ground work can tell when its flight was reloaded.
            int gen = _loadGen;
            new Thread(() => { _threadIsGround = true; _threadLoadGen = gen; run(); }) { IsBackground = true, Name = name }.Start();
        }
        /// <summary>
        /// True only on a ground thread whose stamped generation no longer equals the current one.
        /// </summary>
        bool OldFlight => _threadIsGround && _threadLoadGen != _loadGen;   // ground work whose flight was reloaded out from under it
        void Check(string id, CheckState state, string detail = null)
        {
            if (OldFlight) return;    // a ground thread that outlived its flight's reload
            lock (_checklist)
            {
                var c = _checklist.First(x => x.Id == id);
                c.State = state;
                if (detail != null) c.Detail = detail;
                // _activeCheck names the one Active item: it is set when an id turns Active,
                // cleared when that same id turns anything else, and kept when another id changes.
                _activeCheck = state == CheckState.Active ? id : (_activeCheck == id ? null : _activeCheck);
            }
        }
    }
}
