/*
 * Exercises the program's autopilot brain, airspeed guard, crash check, AI pilots and vessels, the
 * helicopter hover test and connection loss against the sim the tests connect to, observing it
 * through the lines in simconnect-events.log and through FlightLog. Stand holds what the tests
 * share: one input-events client for setting the user aircraft's variables, a mark on the log's
 * length so a test reads only what it caused, and a profile installed by reflection. Brain tests
 * build AircraftState snapshots along a runway centreline and feed them to AutoPilotBrain.Tick by
 * hand; controller tests let the program poll and wait with Stand.Until. Dispose parks the
 * aircraft after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using World = Microsoft.FlightSimulator.SimConnect.World;

namespace MSFS.AutoPilot.Tests
{
    /// <summary>The stand-in sim as these tests drive it: its event log, its user aircraft's variables, the profile in use.</summary>
    static class Stand
    {
        /// <summary>
        /// The sim appends a line per event it receives; here the file is only read.
        /// </summary>
        static readonly string EventLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "simconnect-events.log");
        /// <summary>
        /// One client shared by every test, opened by the first Init and never replaced.
        /// </summary>
        static InputEvents _vars;

        /// <summary>Call before anything connects.</summary>
        public static void Init() { lock (EventLog) if (_vars == null) _vars = InputEvents.Open(_ => { }); }

        /// <summary>Where the event log ends now; Events(mark) reads what came after.</summary>
        public static long Mark() => File.Exists(EventLog) ? new FileInfo(EventLog).Length : 0;

        /// <summary>
        /// Reads the bytes from mark up to end, with end capped at the file's current length. The
        /// file is opened for reading with ReadWrite sharing, so the sim can keep appending. Lines
        /// are split on both \n and \r with empty entries dropped, so LF and CRLF endings give the
        /// same list.
        /// </summary>
        public static List<string> Events(long mark, long end = long.MaxValue)
        {
            if (!File.Exists(EventLog)) return new List<string>();
            using (var f = new FileStream(EventLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Math.Max stops the size going negative when the file is shorter than the mark:
                // mark 100 with a length of 80 gives an empty buffer.
                var bytes = new byte[Math.Max(0, Math.Min(end, f.Length) - mark)];
                f.Seek(mark, SeekOrigin.Begin);
                // Read may return fewer bytes than were asked for, so only n are decoded.
                int n = f.Read(bytes, 0, bytes.Length);
                return System.Text.Encoding.UTF8.GetString(bytes, 0, n).Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
        }

        /// <summary>Values sent for one event since the mark.</summary>
        public static List<double> Sent(long mark, string evt) =>
            Events(mark).Where(l => l.StartsWith(evt + " ")).Select(l => double.Parse(l.Substring(evt.Length + 1), System.Globalization.CultureInfo.InvariantCulture)).ToList();

        /// <summary>Sets a variable of the user aircraft in the stand-in's world, through the program's own input-events client.</summary>
        public static void Set(string simVar, double value) => _vars.SetVarUnit(simVar, value, "number");

        /// <summary>
        /// Sets the pairs in the order given, one call per variable.
        /// </summary>
        public static void Set(params (string simVar, double value)[] vars) { foreach (var (v, x) in vars) Set(v, x); }

        /// <summary>The user aircraft as world.json has it: parked at KSEA, nose east, brake set.</summary>
        public static void Park() => Set(("PLANE LATITUDE", 47.446934), ("PLANE LONGITUDE", -122.302127), ("PLANE ALTITUDE", 437),
            ("PLANE ALT ABOVE GROUND", 4), ("PLANE HEADING DEGREES TRUE", 90), ("SIM ON GROUND", 1), ("GROUND VELOCITY", 0),
            ("AIRSPEED INDICATED", 0), ("AIRSPEED TRUE", 0), ("VERTICAL SPEED", 0), ("PITOT ICE PCT", 0), ("BRAKE PARKING POSITION", 1),
            ("PUSHBACK STATE", 3), ("GENERAL ENG COMBUSTION:1", 0), ("GENERAL ENG RPM:1", 0), ("AI CONTROLS", 0), ("ROTOR RPM PCT:1", 0));

        /// <summary>Makes this the profile in use, as SelectFor would.</summary>
        public static void Use(AircraftProfile p) => typeof(AircraftProfile).GetProperty(nameof(AircraftProfile.Current)).SetValue(null, p);

        /// <summary>A light single's flying numbers.</summary>
        public static AircraftProfile Single() => new AircraftProfile
        {
            Name = "Test single", RotateIas = 55, ClimbIas = 75, CruiseIas = 110, PatternIas = 90, DownwindDescentIas = 80,
            BaseLegIas = 75, ApproachIas = 65, RotatePitchDeg = 8, FlarePitchIncreaseDeg = 4, ThrottleBaseline = 8000,
            DownwindFlaps = 1, BaseFlaps = 2, LandingFlaps = 3, RolloutStopHoldSec = 1,
        };

        /// <summary>
        /// Connects a new SimInterface and starts polling; the test fails if HaveState isn't true
        /// within 5 s, so no assert runs on an empty state. The caller owns the returned object and
        /// disposes it.
        /// </summary>
        public static SimInterface Connect()
        {
            var sim = new SimInterface();
            sim.Connect("Tests");
            sim.StartPolling(50);
            Assert.True(Until(() => sim.HaveState, 5), "no data from the stand-in");
            return sim;
        }

        /// <summary>
        /// Checks done, then sleeps 50 ms between checks until it holds or the time runs out. A
        /// condition that is already true returns at once. On timeout it returns false instead of
        /// throwing, so callers can assert with their own message.
        /// </summary>
        public static bool Until(Func<bool> done, double seconds)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done()) { if (DateTime.UtcNow > end) return false; Thread.Sleep(50); }
            return true;
        }
    }

    public class FlyingTests : IDisposable
    {
        /// <summary>
        /// Init runs in every test's constructor but opens the client only once; Dispose parks the
        /// aircraft so variables a test has set don't carry over into the next test.
        /// </summary>
        public FlyingTests() { Stand.Init(); }
        public void Dispose() => Stand.Park();

        /// <summary>
        /// Single throws unless KSEA has exactly one runway end with that name.
        /// </summary>
        static RunwayInfo Runway(string name) => RunwayDatabase.GetRunwayEnds("KSEA", _ => { }).Single(r => r.Name == name);

        /// <summary>A snapshot at a point so far along the runway's centreline (nm, + past the threshold), so high above it.</summary>
        static AircraftState On(RunwayInfo r, double alongNm, double radioFt, double ias, double vs = 0)
        {
            // A negative distance follows the reciprocal heading, so the point is before the
            // threshold: -3 is 3 nm out on final.
            var (lat, lon) = GeoMath.Destination(r.ThresholdLat, r.ThresholdLon, alongNm >= 0 ? r.HeadingTrue : GeoMath.NormalizeDeg(r.HeadingTrue + 180), Math.Abs(alongNm));
            // Altitude is runway elevation plus radio height, and the heading is the runway's own.
            return At(lat, lon, r.ElevationFt + radioFt, radioFt, r.HeadingTrue, ias, vs);
        }

        /// <summary>
        /// The one speed is used for indicated, true and ground speed. The snapshot counts as on
        /// the ground only at a radio height of 0 or less. It has one engine burning at 2300 rpm
        /// and MagVar 15, which the pilot-heading test relies on.
        /// </summary>
        static AircraftState At(double lat, double lon, double alt, double radioFt, double hdg, double ias, double vs = 0) => new AircraftState
        {
            PlaneLatitude = lat, PlaneLongitude = lon, PlaneAltitude = alt, RadioHeight = radioFt, PlaneHeadingDegreesTrue = hdg,
            AirspeedIndicated = ias, AirspeedTrue = ias, GroundVelocity = ias, VerticalSpeed = vs, SimOnGround = radioFt <= 0 ? 1 : 0,
            SimulationRate = 1, EngineCombustion1 = 1, GeneralEngRpm1 = 2300, EngineCount = 1, GearPercentExtended = 1, MagVar = 15,
        };

        /// <summary>
        /// Installs a fresh light-single profile before the brain is built, so each test starts
        /// from the same numbers.
        /// </summary>
        static AutoPilotBrain Brain(SimInterface sim)
        {
            Stand.Use(Stand.Single());
            return new AutoPilotBrain(sim);
        }

        /// <summary>Ticks the aircraft onto each leg's point in turn, so each is captured.</summary>
        static void FlyLegs(AutoPilotBrain brain, RunwayInfo rw, IEnumerable<Waypoint> legs)
        {
            // Each snapshot sits exactly on the waypoint at its target altitude and speed, facing
            // the runway's heading. Radio height is the target altitude minus runway elevation. A
            // single 0.1 s tick per waypoint is all the later asserts need for the leg to be
            // captured.
            foreach (var wp in legs)
                brain.Tick(At(wp.Lat, wp.Lon, wp.TargetAltitudeMsl, wp.TargetAltitudeMsl - rw.ElevationFt, rw.HeadingTrue, wp.TargetIas), 0.1);
        }

        /// <summary>
        /// Moves the snapshot to the right of its heading for a positive distance and returns the
        /// same object, changed in place.
        /// </summary>
        static AircraftState Beside(AircraftState s, double rightNm)
        {
            var (lat, lon) = GeoMath.Destination(s.PlaneLatitude, s.PlaneLongitude, GeoMath.NormalizeDeg(s.PlaneHeadingDegreesTrue + 90), rightNm);
            s.PlaneLatitude = lat; s.PlaneLongitude = lon;
            return s;
        }

        [Fact]
        public void GoAroundsFlyANewCircuitUntilTheLimitThenHoldOverTheField()
        {
            using (var sim = Stand.Connect())
            {
                var p = Stand.Single();
                // Two go-arounds are allowed, so the third brings the hold over the field.
                p.MaxGoArounds = 2;
                Stand.Use(p);
                var brain = new AutoPilotBrain(sim);
                var rw = Runway("16L");
                var circuit = FlightPlanBuilder.BuildPattern(rw.ThresholdLat, rw.ThresholdLon, rw.HeadingTrue, rw.ElevationFt, rw.LengthFt);
                // Armed in the air 3 nm out at 1000 ft with an empty route. Before its first tick
                // the brain is still Enroute, so a forced go-around is refused.
                brain.ArmAirborne(On(rw, -3, 1000, 90), rw, new List<Waypoint>());
                Assert.Equal("Not on final (phase Enroute).", brain.ForceGoAround());
                // One tick at that point is enough to reach final approach.
                brain.Tick(On(rw, -3, 1000, 90), 0.1);
                Assert.Equal(FlightPhase.FinalApproach, brain.Phase);

                // 1: asked for (developer builds).
                Assert.Null(brain.ForceGoAround());
                // The tick after the request carries out the go-around and puts the brain back to
                // Enroute for a new circuit.
                brain.Tick(On(rw, -2, 700, 65), 0.1);
                Assert.Equal(FlightPhase.Enroute, brain.Phase);
                FlyLegs(brain, rw, circuit);                  // a fresh circuit back to final
                Assert.Equal(FlightPhase.FinalApproach, brain.Phase);

                // 2: not stable at the gate -- 0.2 nm off the centreline at 250 ft.
                brain.Tick(Beside(On(rw, -1, 250, 65, -500), 0.2), 0.1);
                Assert.Equal(FlightPhase.Enroute, brain.Phase);
                FlyLegs(brain, rw, circuit);

                // 3: over the limit (past the threshold still 150 ft up): a racetrack over the field.
                brain.Tick(On(rw, 0.5, 150, 65), 0.1);
                // The next tick, climbing away, shows the hold being flown instead of another
                // circuit.
                brain.Tick(On(rw, 0.6, 200, 70, 500), 0.1);
                Assert.Equal(FlightPhase.Enroute, brain.Phase);
                Assert.StartsWith("Enroute to HOLD", brain.LastTargetDescription);

                var log = FlightLog.RecentMessages(200);
                Assert.Contains(log, l => l.Contains("GO-AROUND (1): forced for a test"));
                // The offset is reported in feet: 0.2 nm × about 6076 ft per nm is 1215 ft.
                Assert.Contains(log, l => l.Contains("GO-AROUND (2): not stabilized at 500 ft (1215 ft off the centerline)"));
                Assert.Contains(log, l => l.Contains("GO-AROUND (3): passed the runway threshold still 150 ft up") && l.Contains("limit 2"));
            }
        }

        [Fact]
        public void BrainRejectsTheTakeoffOrHandsOverWhatItCannotFly()
        {
            using (var sim = Stand.Connect())
            {
                var p = Stand.Single();
                // This profile turns on HoldOnStaleData for the cases below.
                p.HoldOnStaleData = true;
                Stand.Use(p);
                var brain = new AutoPilotBrain(sim);
                var rw = Runway("16L");
                double clock = 0;
                // T stamps each snapshot 0.1 s later than the previous one, so the brain sees the
                // sim clock running; a snapshot that doesn't pass through T keeps whatever time it
                // was given.
                AircraftState T(AircraftState s) { s.SimulationTime = clock += 0.1; return s; }

                // Rolling 40 deg off the runway heading: rejected, braked to a stop.
                brain.Arm(rw, rw, new List<Waypoint>());
                // Just past the threshold at 20 kt. Adding 40 degrees gives the 220 shown in the
                // abort reason.
                var off = On(rw, 0.05, 0, 20);
                off.PlaneHeadingDegreesTrue += 40;
                // The mark is taken just before this case's first tick, so only its events are
                // read.
                long mark = Stand.Mark();
                brain.Tick(T(off), 0.1);
                Assert.StartsWith("takeoff rejected: heading 220", brain.AbortReason);
                // Slowed to 2 kt, the rejected takeoff ends in Done, with brakes sent and no
                // hand-over.
                brain.Tick(T(On(rw, 0.1, 0, 2)), 0.1);
                Assert.Equal(FlightPhase.Done, brain.Phase);
                Assert.NotEmpty(Stand.Sent(mark, "BRAKES"));
                Assert.False(brain.HandOverNow);

                // Airborne with the airspeed near zero: the pitot is blocked, the pilot gets it.
                brain.Arm(rw, rw, new List<Waypoint>());
                // At 40 ft the aircraft is off the ground, yet it shows only 10 kt.
                brain.Tick(T(On(rw, 0.3, 40, 10)), 0.1);
                Assert.True(brain.HandOverNow);
                Assert.Contains("pitot tube is blocked", brain.AbortReason);

                // Slew mode on.
                brain.Arm(rw, rw, new List<Waypoint>());
                var slew = On(rw, 0.01, 0, 0);
                slew.IsSlewActive = 1;
                brain.Tick(T(slew), 0.1);
                Assert.True(brain.HandOverNow);
                Assert.Contains("slew mode is on", brain.AbortReason);

                // The sim's clock stops (paused or frozen): the controls are left alone until it runs again.
                brain.Arm(rw, rw, new List<Waypoint>());
                // One running tick first, so the brain has a time to compare the frozen ones with.
                brain.Tick(T(On(rw, 0.01, 0, 0)), 0.1);
                // frozen repeats the last time stamp, and three ticks let the brain notice the
                // stop before the mark is taken.
                var frozen = On(rw, 0.01, 0, 0);
                frozen.SimulationTime = clock;
                for (int i = 0; i < 3; i++) brain.Tick(frozen, 0.1);
                mark = Stand.Mark();
                for (int i = 0; i < 5; i++) brain.Tick(frozen, 0.1);
                // Five more frozen ticks must send no events at all.
                Assert.Empty(Stand.Events(mark));
                // With the clock moving again the next tick sends throttle; the mark was taken
                // before the frozen ticks, so its events are included.
                brain.Tick(T(On(rw, 0.01, 0, 0)), 0.1);
                Assert.NotEmpty(Stand.Sent(mark, "THROTTLE_SET"));
                Assert.Contains(FlightLog.RecentMessages(20), l => l.Contains("Sim running again after"));
            }
        }

        [Fact]
        public void PilotHeadingAltitudeAndSpeedHoldEnRouteAndEndAtTheCircuit()
        {
            // Outside a flight the controller refuses a pilot heading with a message.
            Assert.Equal("Misavia isn't flying.", new FlightController().SetHeadingOverride(200));
            using (var sim = Stand.Connect())
            {
                var brain = Brain(sim);
                var rw = Runway("16L");
                // WP1 is 20 nm before the threshold on the reciprocal heading, 1400 ft above the
                // field at 110 kt, and the circuit follows it.
                var (lat, lon) = GeoMath.Destination(rw.ThresholdLat, rw.ThresholdLon, GeoMath.NormalizeDeg(rw.HeadingTrue + 180), 20);
                var route = new List<Waypoint> { new Waypoint("WP1", lat, lon, rw.ElevationFt + 1400, 110) };
                route.AddRange(FlightPlanBuilder.BuildPattern(rw.ThresholdLat, rw.ThresholdLon, rw.HeadingTrue, rw.ElevationFt, rw.LengthFt));
                // The aircraft starts 10 nm north of WP1, heading 180 toward it.
                var (lat0, lon0) = GeoMath.Destination(lat, lon, 0, 10);
                var cruise = At(lat0, lon0, rw.ElevationFt + 1400, 1400, 180, 110);   // under 1500 ft: no terrain look-ahead (no tiles here)
                brain.ArmAirborne(cruise, rw, route);

                brain.Tick(cruise, 0.1);
                Assert.InRange(Math.Abs(brain.LastAileronCmd), 0, 100);      // on course to WP1, wings level
                // All three overrides take effect on the next tick.
                brain.HeadingOverrideMag = 200;
                brain.AltitudeOverrideFt = 4500;
                brain.SpeedOverrideKt = 100;
                brain.Tick(cruise, 0.1);
                Assert.Contains("brg 215", brain.LastTargetDescription);      // 200 magnetic, 15 deg east variation
                Assert.Contains("alt 4500, 100 kt, flying your heading 200, your altitude 4500 ft, your speed 100 kt", brain.LastTargetDescription);
                Assert.True(Math.Abs(brain.LastAileronCmd) > 1000, "not turning to the pilot's heading");

                // Capturing WP1 ends every override; NaN marks each one as unset.
                FlyLegs(brain, rw, route.Take(1));                                 // WP1 reached: next is the circuit
                brain.Tick(cruise, 0.1);
                Assert.True(double.IsNaN(brain.HeadingOverrideMag) && double.IsNaN(brain.AltitudeOverrideFt) && double.IsNaN(brain.SpeedOverrideKt));
                Assert.StartsWith("Enroute to UPWIND", brain.LastTargetDescription);
            }
        }

        [Fact]
        public void EverySnapshotGoesThroughTheAirspeedGuardAndTheCrashCheck()
        {
            var p = Stand.Single();
            // AirspeedFromTasWhenIced is turned on so the guard may replace the iced indicator.
            p.AirspeedFromTasWhenIced = true;
            Stand.Use(p);
            // Parked first, so the iced values below change a known state.
            Stand.Park();
            using (var sim = Stand.Connect())
            {
                // Iced pitot in the air: the indicator's 40 kt is replaced by true airspeed's 120 kt at 3000 ft.
                Stand.Set(("SIM ON GROUND", 0), ("PLANE ALT ABOVE GROUND", 2563), ("PLANE ALTITUDE", 3000), ("AIRSPEED TRUE", 120),
                    ("AIRSPEED INDICATED", 40), ("PITOT ICE PCT", 60));
                // The replacement is true airspeed divided by 1.06: 120 / 1.06 is about 113.2 kt,
                // the 113 the log reports.
                Assert.True(Stand.Until(() => Math.Abs(sim.Latest.AirspeedIndicated - 120 / 1.06) < 0.1, 3), "the iced indicator wasn't replaced");
                Assert.Contains(FlightLog.RecentMessages(50), l => l.StartsWith("[") && l.Contains("Airspeed: the indicator reads 40 kt, true airspeed says 113 kt"));
                // Back on the ground the indicator is believed again.
                Stand.Set(("SIM ON GROUND", 1), ("PLANE ALT ABOVE GROUND", 4), ("PLANE ALTITUDE", 437));
                // Exactly 40 shows the raw reading is passed through unchanged on the ground.
                Assert.True(Stand.Until(() => sim.Latest.AirspeedIndicated == 40, 3), "the indicator wasn't restored");

                // Rolling at 80 kt, then stopped dead: a crash, called once it has held 5 s.
                Assert.True(Stand.Until(() => !CrashDetector.Quiet, 25));
                Stand.Set("GROUND VELOCITY", 80);
                // Half a second at 80 kt lets the polled state record the speed before it drops.
                Thread.Sleep(500);
                Stand.Set("GROUND VELOCITY", 0);
                // Just after the stop nothing has been called yet, because the stop must hold
                // first.
                Assert.False(CrashDetector.DetectedWithin(3));
                // The call comes within 8 s of waiting, and its reason reports 80 kt as 60+.
                Assert.True(Stand.Until(() => CrashDetector.DetectedWithin(10), 8), "no crash called");
                Assert.StartsWith("stopped dead: from 60+ kt to 0 kt", CrashDetector.LastReason);
            }
        }

        /// <summary>Whether the stand-in's world still has this object (asked as the sim's own client would).</summary>
        static bool Exists(uint objectId)
        {
            // Opens a separate SimConnect client, asks once for the object's latitude, and takes
            // data as the object existing and an exception as it being gone.
            var handle = new AutoResetEvent(false);
            using (var sc = new Microsoft.FlightSimulator.SimConnect.SimConnect("Tests.Look", IntPtr.Zero, 0, handle, 0))
            {
                bool? found = null;
                sc.OnRecvSimobjectData += (_, d) => found = true;
                sc.OnRecvException += (_, e) => found = false;
                sc.AddToDataDefinition(Look.Pos, "PLANE LATITUDE", "degrees", Microsoft.FlightSimulator.SimConnect.SIMCONNECT_DATATYPE.FLOAT64, 0, Microsoft.FlightSimulator.SimConnect.SimConnect.SIMCONNECT_UNUSED);
                sc.RegisterDataDefineStruct<Lat>(Look.Pos);
                sc.RequestDataOnSimObject(Look.Pos, Look.Pos, objectId, Microsoft.FlightSimulator.SimConnect.SIMCONNECT_PERIOD.ONCE, 0, 0, 0, 0);
                // WaitOne(10) waits for the handle the client signals, then ReceiveMessage
                // dispatches to the handlers above; the test fails if neither handler fires within
                // 2 s.
                Assert.True(Stand.Until(() => { if (handle.WaitOne(10)) sc.ReceiveMessage(); return found != null; }, 2));
                return found.Value;
            }
        }
        /// <summary>
        /// Pos serves as both the definition id and the request id.
        /// </summary>
        enum Look { Pos = 1 }
        /// <summary>
        /// Matches the single FLOAT64 field in the definition.
        /// </summary>
        struct Lat { public double Value; }

        [Fact]
        public void AiPilotsPlaceTheTestPilotAndNetworkTrafficAndTakeThemAway()
        {
            // The test pilot is read once, when the class is first used.
            Environment.SetEnvironmentVariable("MISAVIA_TEST_PILOT", "1");
            // Running the static constructor now, while the variable is set, makes AiPilots read
            // it; clearing the variable afterwards doesn't undo that.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(AiPilots).TypeHandle);
            Environment.SetEnvironmentVariable("MISAVIA_TEST_PILOT", null);
            Stand.Park();
            // Counts the traffic already nearby, so the test pilot and NET1 are measured as
            // additions.
            int before = AiTraffic.Around(10000, _ => { }).Count;
            var (lat, lon) = GeoMath.Destination(47.446934, -122.302127, 0, 1);
            // NET1 is 1 nm north of the parked aircraft, at 2000 ft.
            var flights = new List<TrafficFlight> { new TrafficFlight { Id = "n1", Callsign = "NET1", Aircraft = "Cessna 152 Asobo", Lat = lat, Lon = lon, Alt = 2000, Gs = 100, Hdg = 90 } };
            bool on = true;
            // AiPilots calls these as it runs: its own position, the network flights, and whether
            // the setting is on, which the test turns off later.
            AiPilots.Start(() => (47.446934, -122.302127), () => flights, () => on);

            // Two pilots: the test pilot and NET1.
            Assert.True(Stand.Until(() => AiPilots.Count == 2, 10), "placed: " + AiPilots.Count);
            var around = AiTraffic.Around(10000, _ => { });
            Assert.Equal(before + 2, around.Count);
            Assert.Contains(around, a => GeoMath.DistanceNm(a.Lat, a.Lon, 47.446934, -122.302127) > 1.9);   // the test pilot's 2 nm circle
            var log = FlightLog.RecentMessages(100);
            Assert.Contains(log, l => l.Contains("Pilots in sim: TEST1 placed"));
            Assert.Contains(log, l => l.Contains("Pilots in sim: NET1 placed (Cessna 152 Asobo)"));

            on = false;                                        // the setting turned off
            // Both pilots go, and the traffic count returns to its starting value.
            Assert.True(Stand.Until(() => AiPilots.Count == 0, 5));
            Assert.True(Stand.Until(() => AiTraffic.Around(10000, _ => { }).Count == before, 5));
            Assert.Contains(FlightLog.RecentMessages(50), l => l.Contains("Pilots in sim: 2 removed (setting turned off)"));
        }

        [Fact]
        public void AiVesselsAreCreatedBesideTheLaneAndRemoved()
        {
            var rw = Runway("16L");
            var log = new List<string>();
            // A non-zero id means the sim created the ship, and Exists then finds it.
            uint one = AiVessels.Spawn("Microsoft_Ships_Elcano_1", rw.ThresholdLat, rw.ThresholdLon, 90, log.Add);
            Assert.NotEqual(0u, one);
            Assert.True(Exists(one));
            // An unknown model gives id 0 and a log line with the SimConnect exception number.
            Assert.Equal(0u, AiVessels.Spawn("No such ship", rw.ThresholdLat, rw.ThresholdLon, 90, log.Add));
            Assert.Contains("Vessels: the sim didn't create No such ship (SimConnect exception 19).", log);

            // Three more beside the lane plus the first makes four, and RemoveAll takes every one,
            // including the ship spawned by hand.
            AiVessels.SpawnBesideLane(rw, 3, log.Add);
            Assert.Contains("Vessels: 3 on the water beside KSEA 16L (profile WaterLandingVessels).", log);
            Assert.Equal(4, AiVessels.Count);
            AiVessels.RemoveAll(log.Add);
            Assert.Contains("Vessels: 4 removed.", log);
            Assert.False(Exists(one));
        }

        static AircraftProfile Helicopter()
        {
            // The light single's numbers with a helicopter section added; the single without that
            // section is refused by the hover test.
            var p = Stand.Single();
            p.Name = "Test helicopter";
            p.Helicopter = new HelicopterConfig
            {
                CollectiveEvent = "AXIS_COLLECTIVE_SET", MinRotorRpmPct = 90, LiftFastTo = 0.3, LiftRampPerSec = 0.05, CollectiveMax = 0.9,
                CollectiveRatePerSec = 0.5, HoverHeightFt = 5, HoverHoldSec = 1, MaxAttitudeDeg = 8, AttitudePerKt = 1, DriftKi = 0.1,
                PitchKp = 500, RollKp = 500, YawKp = 500, CyclicMax = 6000, PedalMax = 8000,
            };
            return p;
        }

        /// <summary>Connected to the stand-in the way the window connects, then flying this profile.</summary>
        static FlightController Connected(AircraftProfile p)
        {
            var fc = new FlightController();
            // Connect returns null on success, like the other controller calls that answer with a
            // message.
            Assert.Null(fc.Connect());
            Stand.Use(p);
            return fc;
        }

        [Fact]
        public void HoverTestLiftsHoversAndSetsDown()
        {
            // Without a connection, the hover test is refused before anything else is checked.
            Assert.Equal("Not connected to MSFS.", new FlightController().StartHoverTest());
            Stand.Park();
            using (var fc = Connected(Stand.Single()))
            {
                // The plain single has no helicopter section, so it is refused.
                Assert.Equal("The hover test is for helicopters with a profile.", fc.StartHoverTest());
                Stand.Use(Helicopter());
                // With the sim's AI flying, the start is refused; AI CONTROLS is set back to 0
                // before going on.
                Stand.Set("AI CONTROLS", 1);
                Assert.StartsWith("The sim's AI is flying this aircraft", fc.StartHoverTest());
                Stand.Set("AI CONTROLS", 0);

                // The rotor isn't at flying speed: stopped before anything moves.
                Stand.Set("ROTOR RPM PCT:1", 50);
                // Waits until the polled state shows 50%, so the rotor check reads the new value.
                Assert.True(Stand.Until(() => fc.Sim.Latest.RotorRpmPct == 50, 2));
                // The start is accepted, and the rotor check stops the test before anything moves.
                Assert.Null(fc.StartHoverTest());
                Assert.True(Stand.Until(() => fc.HoverPhase == "stopped", 3), "still " + fc.HoverPhase);
                Assert.Contains(FlightLog.RecentMessages(20), l => l.Contains("HOVER TEST STOPPED: rotor at 50% -- start the engine"));

                Stand.Set("ROTOR RPM PCT:1", 100);
                Assert.True(Stand.Until(() => fc.Sim.Latest.RotorRpmPct == 100, 2));
                // Marked before the start, so every collective value sent by this run is read.
                long mark = Stand.Mark();
                Assert.Null(fc.StartHoverTest());
                // A second start while the test is running is refused.
                Assert.Equal("The hover test is already running.", fc.StartHoverTest());
                Assert.True(Stand.Until(() => fc.HoverPhase == "lift", 3), "still " + fc.HoverPhase);
                Thread.Sleep(1000);                                                        // the collective comes up
                Stand.Set(("SIM ON GROUND", 0), ("PLANE ALT ABOVE GROUND", 6));             // and it leaves the ground
                Assert.True(Stand.Until(() => fc.HoverPhase == "hover", 3), "still " + fc.HoverPhase);
                Stand.Set("PLANE ALT ABOVE GROUND", 9);                                    // at the hover height
                Assert.True(Stand.Until(() => fc.HoverPhase == "descend", 10), "still " + fc.HoverPhase);
                Stand.Set(("SIM ON GROUND", 1), ("PLANE ALT ABOVE GROUND", 4));             // down
                Assert.True(Stand.Until(() => fc.HoverPhase == "done", 10), "still " + fc.HoverPhase);

                var collective = Stand.Sent(mark, "AXIS_COLLECTIVE_SET");
                // -16383 is the bottom of the axis and 32766 is its span, so the highest value
                // sent must be more than 5% of the span above fully down.
                Assert.True(collective.Max() > -16383 + 0.05 * 32766, "the collective never came up");
                Assert.Equal(-16383, collective.Last());                                   // fully down at the end
                Assert.NotEmpty(Stand.Sent(mark, "ELEVATOR_SET"));
                var log = FlightLog.RecentMessages(100);
                Assert.Contains(log, l => l.Contains("Hover test: off the ground at"));
                Assert.Contains(log, l => l.Contains("Hover test: held 1 s -- setting down."));
                Assert.Contains(log, l => l.Contains("Hover test: done -- collective down, controls centred."));
            }
        }

        [Fact]
        public void DisengageStopsTheHoverTestAndDisengageStuckLetsGoOfEverything()
        {
            Stand.Park();
            // Rotor at 100%, so the test gets past its checks into the lift.
            Stand.Set("ROTOR RPM PCT:1", 100);
            using (var fc = Connected(Helicopter()))
            {
                Assert.Null(fc.StartHoverTest());
                Assert.True(Stand.Until(() => fc.HoverPhase == "lift", 3), "still " + fc.HoverPhase);
                // Disengage pressed during the lift stops the test.
                fc.Disengage();
                Assert.True(Stand.Until(() => fc.HoverPhase == "stopped", 3), "still " + fc.HoverPhase);
                Assert.Contains(FlightLog.RecentMessages(20), l => l.Contains("HOVER TEST STOPPED: Disengage pressed"));

                long mark = Stand.Mark();
                fc.DisengageStuck();
                // The test waits up to 10 s for the done line among the last five log messages.
                Assert.True(Stand.Until(() => FlightLog.RecentMessages(5).Any(l => l.Contains("Disengage (stuck): done")), 10));
                var sent = Stand.Events(mark);
                // Events are compared as whole lines: the event name, a space, then the value.
                Assert.Contains("AUTOPILOT_OFF 0", sent);
                Assert.Contains("AILERON_SET 0", sent);
                Assert.Contains("ELEVATOR_SET 0", sent);
                Assert.Contains("RUDDER_SET 0", sent);
            }
        }

        [Fact]
        public void TheSimClosingIsReportedAsALostConnection()
        {
            using (var fc = Connected(Stand.Single()))
            {
                bool lost = false;
                // Subscribed before the world closes, so the event can't be missed.
                fc.Sim.Lost += () => lost = true;
                // Shuts the sim the client is talking to; finally restarts it so later tests can
                // connect.
                World.Close();
                try
                {
                    Assert.True(Stand.Until(() => lost, 3), "Lost not raised");
                    var log = FlightLog.RecentMessages(20);
                    Assert.Contains(log, l => l.Contains("Sim: the sim closed the connection."));
                    Assert.Contains(log, l => l.Contains("Lost the connection to MSFS -- the sim closed or crashed."));
                    Assert.False(fc.Sim.Stalled);                                          // lost, not waiting for data
                    // While the world is closed, a new controller can't connect.
                    Assert.StartsWith("Couldn't connect to MSFS.", new FlightController().Connect());
                }
                finally { World.Start(); }
            }
        }

        [Fact]
        public void BrainFliesAPlannedCircuitFromTakeoffRollToAStop()
        {
            using (var sim = Stand.Connect())
            {
                var brain = Brain(sim);
                var rw = Runway("16L");
                var route = FlightPlanBuilder.BuildPattern(rw.ThresholdLat, rw.ThresholdLon, rw.HeadingTrue, rw.ElevationFt, rw.LengthFt);
                long mark = Stand.Mark();
                brain.Arm(rw, rw, route);
                var phases = new List<FlightPhase>();
                // Records a phase only when it differs from the last one recorded, so phases holds
                // the sequence without repeats.
                void Tick(AircraftState s) { brain.Tick(s, 0.1); if (phases.LastOrDefault() != brain.Phase) phases.Add(brain.Phase); }

                Tick(On(rw, 0.01, 0, 0));                  // held on the runway: takeoff power
                Tick(On(rw, 0.1, 0, 40));
                Tick(On(rw, 0.2, 0, 56));                  // rotate speed
                Tick(On(rw, 0.3, 100, 70, 700));            // off the ground and climbing
                FlyLegs(brain, rw, route);                 // each leg captured as the aircraft reaches its point
                // FlyLegs ticks the brain directly and skips Tick, so the phase after the circuit
                // is added by hand.
                phases.Add(brain.Phase);
                Tick(On(rw, -0.05, 15, 65, -500));          // short final, low: the flare
                Tick(On(rw, 0.1, 5, 60, -200));
                Tick(On(rw, 0.15, 0, 55));                 // touchdown: the rollout
                // Twelve 0.1 s ticks at 2 kt make 1.2 s below 3 kt, longer than the profile's
                // RolloutStopHoldSec of 1.
                for (int i = 0; i < 12; i++) Tick(On(rw, 0.5, 0, 2));   // slowed below 3 kt for a second
                Tick(On(rw, 0.5, 0, 0));

                Assert.Equal(new[] { FlightPhase.TakeoffRoll, FlightPhase.Rotate, FlightPhase.Enroute, FlightPhase.FinalApproach,
                    FlightPhase.Flare, FlightPhase.Rollout, FlightPhase.Done }, phases.ToArray());
                // 16383 is the top of the throttle axis.
                Assert.Contains(16383.0, Stand.Sent(mark, "THROTTLE_SET"));                 // takeoff power
                Assert.Contains(Stand.Sent(mark, "ELEVATOR_SET"), v => v < -1000);         // the rotation pulls the nose up
                Assert.NotEmpty(Stand.Sent(mark, "AILERON_SET"));
                Assert.NotEmpty(Stand.Sent(mark, "BRAKES"));                                // braking in the rollout
                // The last four events sent set throttle, elevator, aileron and rudder to 0, in
                // that order, when the flight ends.
                Assert.Equal(new[] { "THROTTLE_SET 0", "ELEVATOR_SET 0", "AILERON_SET 0", "RUDDER_SET 0" }, Stand.Events(mark).Skip(Stand.Events(mark).Count - 4));
            }
        }
    }
}
