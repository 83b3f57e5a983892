/*
 * Tests ground handling (taxi routing, the taxi driver's failure checks, pushback, line-up,
 * taxi-in and parking) against the Stand harness, which has no physics. Hands runs a 100 ms
 * background loop that reads the events the code under test sends and writes sim variables back,
 * so a controller sees the aircraft move, turn or shut down. Each test gets a fresh Stand from the
 * GroundTests constructor and is parked on dispose. Controller tests first call Connected to reset
 * position and engine state, then poll with Stand.Until, passing GroundStatus so a timeout shows
 * the last status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace MSFS.AutoPilot.Tests
{
    /// <summary>
    /// The sim's part on the ground, which the stand-in (no physics) leaves to the test: moves the aircraft along a
    /// path, brings the tug when called and swings it to the heading asked for, and stops the engine when shut down.
    /// </summary>
    sealed class Hands : IDisposable
    {
        /// <summary>
        /// Background worker, so a test that never disposes Hands still lets the test process exit.
        /// </summary>
        readonly Thread _thread;
        volatile bool _stop;
        /// <summary>
        /// Starts at construction, so only events sent after Hands exists are answered.
        /// </summary>
        long _mark = Stand.Mark();
        /// <summary>
        /// Set by Drive and read by Roll on the worker thread; both touch it under lock(this), and
        /// Roll clears it once the end is reached.
        /// </summary>
        List<(double lat, double lon)> _path;
        /// <summary>
        /// _alongFt is feet covered since Drive, and _ftPerSec is the speed; Roll adds one 100 ms
        /// step each tick.
        /// </summary>
        double _alongFt, _ftPerSec;
        /// <summary>
        /// True while the tug is attached: flipped by each TOGGLE_PUSHBACK event, and while it is
        /// true every tick pushes the aircraft backwards.
        /// </summary>
        bool _tug;
        /// <summary>
        /// Tug position and heading, taken from the sim when the tug arrives and then moved by this
        /// class rather than reread.
        /// </summary>
        double _lat, _lon, _hdg;

        public Hands() { _thread = new Thread(Run) { IsBackground = true }; _thread.Start(); }

        /// <summary>Rolls along the path at this speed (reporting a taxi speed), then stops at its end.</summary>
        public void Drive(List<(double lat, double lon)> path, double ftPerSec) { lock (this) { _path = path; _alongFt = 0; _ftPerSec = ftPerSec; } }

        /// <summary>
        /// Each pass takes the events sent since the last pass, answers them in order, then moves
        /// the aircraft for the tug and for any driven path.
        /// </summary>
        void Run()
        {
            while (!_stop)
            {
                // The tick length fixes the speeds: 3 ft per tick for the tug and _ftPerSec * 0.1
                // in Roll both assume 100 ms.
                Thread.Sleep(100);
                lock (this)
                {
                    // Reading up to a fresh mark and storing it makes each event handled exactly
                    // once, even when several arrive in one tick.
                    long end = Stand.Mark();
                    var events = Stand.Events(_mark, end);
                    _mark = end;
                    foreach (var e in events)
                    {
                        // Zeroing combustion and RPM is the only thing that makes a shutdown
                        // visible to the controller under test.
                        if (e.StartsWith("ENGINE_AUTO_SHUTDOWN")) Stand.Set(("GENERAL ENG COMBUSTION:1", 0), ("GENERAL ENG RPM:1", 0));
                        else if (e.StartsWith("TOGGLE_PUSHBACK"))
                        {
                            _tug = !_tug;
                            // A new connection's Latest gives the position and heading the tug
                            // starts pushing from.
                            if (_tug) using (var sim = Stand.Connect()) { var s = sim.Latest; (_lat, _lon, _hdg) = (s.PlaneLatitude, s.PlaneLongitude, s.PlaneHeadingDegreesTrue); }
                            // PUSHBACK STATE is 0 with the tug attached and 3 after release; the
                            // ground velocity of 2 is only reported while attached, not used to
                            // move the aircraft.
                            Stand.Set(("PUSHBACK STATE", _tug ? 0 : 3), ("GROUND VELOCITY", _tug ? 2 : 0));
                        }
                        else if (e.StartsWith("KEY_TUG_HEADING"))
                        {
                            // The event's second token is read as a signed int and reinterpreted
                            // as unsigned, then taken as a fraction of 2^32 of a full turn:
                            // 1073741824 gives 90 degrees, and -2147483648 becomes 2147483648,
                            // giving 180.
                            _hdg = unchecked((uint)int.Parse(e.Split(' ')[1])) / 4294967296.0 * 360;
                            Stand.Set("PLANE HEADING DEGREES TRUE", _hdg);
                        }
                    }
                    // 3 / 6076 nm is 3 ft per 100 ms tick, along the reciprocal of the tug
                    // heading.
                    if (_tug)           // the tug pushes it straight back, 30 ft a second
                    {
                        (_lat, _lon) = GeoMath.Destination(_lat, _lon, GeoMath.NormalizeDeg(_hdg + 180), 3 / 6076.0);
                        Stand.Set(("PLANE LATITUDE", _lat), ("PLANE LONGITUDE", _lon));
                    }
                    if (_path != null) Roll();
                }
            }
        }

        /// <summary>
        /// Walks the legs, subtracting each full leg from the distance covered until the point
        /// falls inside one. At 60 ft/s (6 ft a tick) on legs of 200 and 400 ft, after 40 ticks 240
        /// ft leaves 40 ft into the second leg. At 600 ft the last leg is used up and the aircraft
        /// stops there.
        /// </summary>
        void Roll()
        {
            _alongFt += _ftPerSec * 0.1;
            double left = _alongFt;
            for (int i = 1; i < _path.Count; i++)
            {
                // 6076 converts nautical miles to feet, here and in the Destination distance
                // below.
                double leg = GeoMath.DistanceNm(_path[i - 1].lat, _path[i - 1].lon, _path[i].lat, _path[i].lon) * 6076;
                double brg = GeoMath.InitialBearingDeg(_path[i - 1].lat, _path[i - 1].lon, _path[i].lat, _path[i].lon);
                // The last leg is never skipped, so distance past the end lands on the final point
                // instead of running off the path.
                if (left > leg && i < _path.Count - 1) { left -= leg; continue; }
                // Math.Min clamps an overshoot on the last leg to the leg's length.
                var (lat, lon) = GeoMath.Destination(_path[i - 1].lat, _path[i - 1].lon, brg, Math.Min(left, leg) / 6076);
                bool end = left >= leg;
                // Heading is the leg's initial bearing; ground velocity reads 8 while rolling and
                // 0 at the end, which is what the controller sees as stopped.
                Stand.Set(("PLANE LATITUDE", lat), ("PLANE LONGITUDE", lon), ("PLANE HEADING DEGREES TRUE", brg), ("GROUND VELOCITY", end ? 0 : 8));
                if (end) _path = null;
                return;
            }
        }

        /// <summary>
        /// Waits at most two seconds for the loop to see _stop; the thread is background in any
        /// case.
        /// </summary>
        public void Dispose() { _stop = true; _thread.Join(2000); }
    }

    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own Stand.Init and Stand.Park.
    /// </summary>
    public class GroundTests : IDisposable
    {
        public GroundTests() { Stand.Init(); }
        public void Dispose() => Stand.Park();

        /// <summary>A light single that taxis, is pushed back, and sets its parking brake through the sim variable.</summary>
        static AircraftProfile Taxier()
        {
            var p = Stand.Single();
            // The one-second emergency-pushback delay lets the blocked-taxi test reach the tug
            // call well inside its 40 s wait.
            p.Ground = new GroundConfig { Category = "Piston", Pushback = true, ParkingBrakeVar = "BRAKE PARKING POSITION", EmergencyPushback = true, EmergencyPushbackAfterSec = 1 };
            return p;
        }

        static FlightController Connected(double lat, double lon, double hdg, bool engine = true)
        {
            // Parking first clears whatever an earlier connection left, so the position and engine
            // values set next are the ones seen on connect.
            Stand.Park();
            Stand.Set(("PLANE LATITUDE", lat), ("PLANE LONGITUDE", lon), ("PLANE HEADING DEGREES TRUE", hdg),
                ("GENERAL ENG COMBUSTION:1", engine ? 1 : 0), ("GENERAL ENG RPM:1", engine ? 1000 : 0));
            // Turns off boarding, lights and the in-sim callsign so none of them act during a
            // ground test.
            License.Start(new NetworkSettings { AutoBoard = false, HandleLights = false, CallsignInSim = false });
            var fc = new FlightController();
            // Connect returns null on success and otherwise a message, which this assertion would
            // print.
            Assert.Null(fc.Connect());
            Stand.Use(Taxier());
            return fc;
        }

        /// <summary>
        /// Single throws if the checklist has no item with this id or more than one.
        /// </summary>
        static FlightController.CheckItem Item(FlightController fc, string id) => fc.Checklist().Single(c => c.Id == id);

        // A taxi point on the ramp's taxilane at KSEA, and the stands of world.json.
        const double LaneLat = 47.446754, LaneLon = -122.302924;

        /// <summary>
        /// Plans from the taxilane point toward 16L, then feeds the driver positions 50 ft apart
        /// along the route at 6 kt with dt 3, stopping early if the driver finishes.
        /// </summary>
        [Fact]
        public void TaxiDriverFollowsAPlannedRouteToTheHoldShortLine()
        {
            Stand.Use(Taxier());
            var net = TaxiDatabase.Load("KSEA", _ => { });
            var rw = RunwayDatabase.GetRunwayEnds("KSEA", _ => { }).Single(r => r.Name == "16L");
            var route = TaxiPlanner.Plan(net, LaneLat, LaneLon, 0, rw, _ => { }, false, false);
            Assert.Equal(new[] { "RAMP", "C", "A3" }, route.Via);
            using (var sim = Stand.Connect())
            {
                var brain = new AutoPilotBrain(sim);
                var driver = new TaxiDriver(sim, route.Points, AircraftProfile.Current.GroundOrDefault, (s, frac, dt) => brain.GroundThrottle(s, frac, dt));
                long mark = Stand.Mark();
                // Rolled along the route 50 ft a tick, as if the controls worked.
                var pts = route.Points;
                for (int i = 1; i < pts.Count && !driver.Done; i++)
                {
                    double brg = GeoMath.InitialBearingDeg(pts[i - 1].lat, pts[i - 1].lon, pts[i].lat, pts[i].lon);
                    double leg = GeoMath.DistanceNm(pts[i - 1].lat, pts[i - 1].lon, pts[i].lat, pts[i].lon) * 6076;
                    for (double ft = 0; ft < leg && !driver.Done; ft += 50)
                    {
                        var (lat, lon) = GeoMath.Destination(pts[i - 1].lat, pts[i - 1].lon, brg, ft / 6076);
                        driver.Tick(Ground(lat, lon, brg, 6), 3);
                    }
                }
                var end = pts.Last();
                // At the end the driver must first report the hold-short line while still moving
                // at 10 kt, and only finish once speed reads 0.
                driver.Tick(Ground(end.lat, end.lon, rw.HeadingTrue, 10), 0.1);
                Assert.Equal("at the hold-short line", driver.Status);
                Assert.False(driver.Done);                 // still rolling: braking to a stop
                driver.Tick(Ground(end.lat, end.lon, rw.HeadingTrue, 0), 0.1);
                Assert.True(driver.Done && !driver.Failed);
                // Stand.Sent returns the values of commands since the mark; the asserts require
                // some positive throttle, a rudder swing past 1000 and at least one brake command.
                Assert.Contains(Stand.Sent(mark, "THROTTLE_SET"), v => v > 0);
                Assert.Contains(Stand.Sent(mark, "RUDDER_SET"), v => Math.Abs(v) > 1000);   // steered round the bends
                Assert.NotEmpty(Stand.Sent(mark, "BRAKES"));
            }
        }

        static AircraftState Ground(double lat, double lon, double hdg, double kt) =>
            new AircraftState { PlaneLatitude = lat, PlaneLongitude = lon, PlaneHeadingDegreesTrue = hdg, GroundVelocity = kt, SimOnGround = 1 };

        /// <summary>
        /// Each case builds a new driver on a path running 0.5 nm north, so a failure from one case
        /// does not carry into the next.
        /// </summary>
        [Fact]
        public void TaxiDriverStopsWhenItLiftsOffLeavesTheLineIsStuckRunsAwayOrCircles()
        {
            Stand.Use(Taxier());
            var g = AircraftProfile.Current.GroundOrDefault;
            var path = new List<(double lat, double lon)> { (LaneLat, LaneLon), GeoMath.Destination(LaneLat, LaneLon, 0, 0.5) };
            using (var sim = Stand.Connect())
            {
                TaxiDriver New() => new TaxiDriver(sim, path, g, (s, f, dt) => { });
                var start = Ground(LaneLat, LaneLon, 0, 5);

                var d = New();
                var air = start; air.SimOnGround = 0; air.RadioHeight = 20;
                d.Tick(air, 0.1);
                Assert.True(d.Done && d.Failed);
                Assert.Equal("off the ground -- the taxi stopped", d.Status);

                d = New();
                // A point 200 ft due east of a north-running line, reported as 200 ft off it.
                var (lat, lon) = GeoMath.Destination(LaneLat, LaneLon, 90, 200 / 6076.0);
                d.Tick(Ground(lat, lon, 0, 5), 0.1);
                Assert.True(d.Failed);
                Assert.Equal("200 ft off the taxi line -- stopping", d.Status);

                d = New();
                d.Tick(Ground(LaneLat, LaneLon, 0, 0), 0.1);
                // Two ticks at 0 kt adding up to 61.1 s count as a minute without moving.
                d.Tick(Ground(LaneLat, LaneLon, 0, 0), 61);
                Assert.True(d.Failed);
                Assert.StartsWith("not moved for a minute", d.Status);

                d = New();
                d.Tick(start, 0.1);
                d.Tick(Ground(LaneLat, LaneLon, 0, 30), 0.1);
                Assert.True(d.Failed);
                Assert.StartsWith("running away at 30 kt", d.Status);

                d = New();
                // The heading steps 40 degrees every half second at 3 kt, up to 400 degrees over
                // 11 ticks; the loop stops once the driver fails.
                for (int h = 0; h <= 400 && !d.Failed; h += 40) d.Tick(Ground(LaneLat, LaneLon, h % 360, 3), 0.5);
                Assert.StartsWith("going round in circles", d.Status);
            }
        }

        [Fact]
        public void PushbackTowsTheAircraftOffTheGateToFaceTheTaxiway()
        {
            // Engine off and nose in at the gate; Hands answers the tug events so the pushback can
            // end.
            using (var fc = Connected(47.449449, -122.301861, 90, engine: false))      // at Gate A 2, nose in
            using (var hands = new Hands())
            {
                Assert.Equal("Plan the taxi from your gate first.", fc.StartPushback());
                Assert.Null(fc.PlanTaxi("16L"));
                // Planning from a gate sets a pushback target, which StartPushback needs; before
                // it, StartPushback refuses.
                Assert.NotNull(fc.Taxi.PushbackTo);
                long mark = Stand.Mark();
                Assert.Null(fc.StartPushback());
                Assert.Equal("The pushback is already under way.", fc.StartPushback());
                Assert.True(Stand.Until(() => !fc.PushbackRunning, 30), fc.GroundStatus);

                Assert.StartsWith("done: ", fc.GroundStatus);
                Assert.Equal(FlightController.CheckState.Done, Item(fc, "pushback").State);
                // Two toggles mean the tug was called and then released once the heading was
                // reached.
                Assert.Equal(2, Stand.Events(mark).Count(e => e.StartsWith("TOGGLE_PUSHBACK")));   // called, then let go
                Assert.NotEmpty(Stand.Sent(mark, "KEY_TUG_HEADING"));
                Assert.Equal(1, fc.Sim.Latest.BrakeParkingPosition);
                // The final heading comes from the KEY_TUG_HEADING events that Hands applied, so
                // it must be within 5 degrees of the planned pushback heading.
                Assert.InRange(GeoMath.AngleDiffDeg(fc.Sim.Latest.PlaneHeadingDegreesTrue, fc.Taxi.PushbackHeadingTrue), -5, 5);
            }
        }

        [Fact]
        public void ABlockedTaxiCallsTheEmergencyTugAndGivesUpOnTheBrakeWhenNoneComes()
        {
            // No Hands here, so nothing moves the aircraft and the tug call is never answered.
            using (var fc = Connected(47.446934, -122.302127, 90))              // E parking 1, engine running
            {
                Assert.Equal("Plan the taxi first.", fc.StartTaxi());
                Assert.Null(fc.PlanTaxi("16L"));
                // The brake is set before the start, so the test's closing check shows the brake
                // set at the end.
                Stand.Set("BRAKE PARKING POSITION", 1);
                long mark = Stand.Mark();
                Assert.Null(fc.StartTaxi());
                // Nothing moves it (the stand-in has no wheels): blocked, the tug is called, and never comes.
                Assert.True(Stand.Until(() => !fc.TaxiRunning, 40), fc.GroundStatus);

                Assert.Equal("blocked, and the emergency pushback didn't get clear -- parking brake set, you have control", fc.GroundStatus);
                Assert.Equal(FlightController.CheckState.Failed, Item(fc, "taxi").State);
                Assert.Contains(FlightLog.RecentMessages(100), l => l.Contains("Emergency pushback: the tug didn't come -- parking brake set."));
                // Exactly one toggle: the tug is called and, with no answer, never released.
                Assert.Single(Stand.Events(mark), e => e.StartsWith("TOGGLE_PUSHBACK"));
                Assert.Equal(1, fc.Sim.Latest.BrakeParkingPosition);
            }
        }

        [Fact]
        public void LineUpDrivesOntoTheCenterlineAndSetsTheBrake()
        {
            var rw = RunwayDatabase.GetRunwayEnds("KSEA", _ => { }).Single(r => r.Name == "16L");
            // A point 200 ft from the threshold on the bearing 90 degrees right of the runway
            // heading.
            var (lat, lon) = GeoMath.Destination(rw.ThresholdLat, rw.ThresholdLon, GeoMath.NormalizeDeg(rw.HeadingTrue + 90), 200 / 6076.0);
            using (var fc = Connected(lat, lon, 270))                                // beside the threshold, facing the runway
            using (var hands = new Hands())
            {
                Assert.Equal("Plan the taxi first.", fc.StartLineUp());
                Assert.Null(fc.PlanTaxi("16L"));
                // The way the line-up drives: onto the centreline abeam, then 400 ft along it.
                hands.Drive(new List<(double, double)> { (lat, lon), (rw.ThresholdLat, rw.ThresholdLon),
                    GeoMath.Destination(rw.ThresholdLat, rw.ThresholdLon, rw.HeadingTrue, 400 / 6076.0) }, 60);
                Assert.Null(fc.StartLineUp());
                // A second start is refused while the first is still running.
                Assert.Equal("Misavia is already moving the aircraft.", fc.StartLineUp());
                Assert.True(Stand.Until(() => !fc.TaxiRunning, 30), fc.GroundStatus);

                Assert.Equal("on the 16L centerline, heading 180 (0 deg off), parking brake set", fc.GroundStatus);
                Assert.Equal(FlightController.CheckState.Done, Item(fc, "lineup").State);
                Assert.Equal(1, fc.Sim.Latest.BrakeParkingPosition);
            }
        }

        [Fact]
        public void TaxiInParksAtAFreeStandAndShutsDown()
        {
            using (var fc = Connected(LaneLat, LaneLon, 0))
            using (var hands = new Hands())
            {
                // Each Set is followed by a wait for Latest to show it, so the next refusal is
                // checked against the new state.
                Stand.Set(("SIM ON GROUND", 0));
                Assert.True(Stand.Until(() => fc.Sim.Latest.SimOnGround == 0, 2));
                Assert.Equal("Taxi to a gate is for after landing.", fc.StartTaxiIn());
                Stand.Set(("SIM ON GROUND", 1), ("GENERAL ENG COMBUSTION:1", 0));
                Assert.True(Stand.Until(() => fc.Sim.Latest.EngineCombustion1 == 0, 2));
                Assert.Equal("The engines need to be running to taxi.", fc.StartTaxiIn());
                Stand.Set("GENERAL ENG COMBUSTION:1", 1);
                Assert.True(Stand.Until(() => fc.Sim.Latest.EngineCombustion1 == 1, 2));

                // Gate A 1 has the A320 on it, so the nearest free stand for a light single is the ramp's E parking 1.
                Assert.Null(fc.StartTaxiIn());
                Assert.True(Stand.Until(() => fc.ArrivalGate != null, 10));
                Assert.Equal("E parking 1", fc.ArrivalGate);
                // Drives the controller's own planned points fast, 150 ft/s, so the taxi ends well
                // within the 40 s wait; Hands also answers the shutdown event.
                hands.Drive(fc.Taxi.Points, 150);
                Assert.True(Stand.Until(() => !fc.TaxiRunning, 40), fc.GroundStatus);

                Assert.Equal("parked, engines off, ready for the next flight", fc.GroundStatus);
                Assert.Equal("parked at E parking 1", Item(fc, "taxiin").Detail);
                Assert.Equal(FlightController.CheckState.Done, Item(fc, "shutdown").State);
                Assert.Equal(1, fc.Sim.Latest.BrakeParkingPosition);
            }
        }

        [Fact]
        public void TaxiInGoesToTheStandTheSimsFlightNamesOrToAFuelSpot()
        {
            // The flight file sits next to the sim plan path with a .FLT extension, and is deleted
            // after the test whatever the result.
            string flt = Path.ChangeExtension(ExternalFlightPlan.SimPlanPath, ".FLT");
            Directory.CreateDirectory(Path.GetDirectoryName(flt));
            try
            {
                // Writes (or, for null, deletes) the flight file, connects, starts the taxi-in and
                // returns the stand it chose once one is set.
                string Choice(string parking, bool fuel)
                {
                    if (parking == null) File.Delete(flt);
                    else File.WriteAllText(flt, "[Departure]\nICAO=KBFI\n[Arrival]\nICAO=KSEA\nParking=" + parking + "\n");
                    using (var fc = Connected(LaneLat, LaneLon, 0))
                    {
                        License.Current.Settings.ParkAtFuel = fuel;
                        Assert.Null(fc.StartTaxiIn());
                        Assert.True(Stand.Until(() => fc.ArrivalGate != null, 10));
                        fc.StopPushback();                                    // stop: only the choice matters here
                        Assert.True(Stand.Until(() => !fc.TaxiRunning, 10));
                        Assert.Equal("stopped by you, parking brake set -- you have control", fc.GroundStatus);
                        return fc.ArrivalGate;
                    }
                }
                Assert.Equal("Gate A 2", Choice("GATE A 2", false));           // the sim's stand, its label however written
                Assert.Equal("Fuel 1", Choice("GATE A 1", true));              // named but taken: the fuel spot, as set
                // With no flight file, the nearest free stand is chosen, as in the previous test.
                Assert.Equal("E parking 1", Choice(null, false));
            }
            finally { File.Delete(flt); }
        }
    }
}
