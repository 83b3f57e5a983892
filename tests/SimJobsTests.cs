using System.IO;
using System.Linq;
using Xunit;

namespace MSFS.AutoPilot.Tests
{
    /// <summary>The jobs that read the sim, run on the stand-in's world (stubs/SimConnect/world.json: KSEA and KBFI).</summary>
    public class SimJobsTests
    {
        /// <summary>Runs a job with its output file right after the flag and returns the file's lines.</summary>
        static string[] Job(params string[] args)
        {
            string outFile = Path.Combine(Exe.TempDir(), "out.txt");
            // The exit code is ignored; the process output is shown only if no output file
            // appears.
            var (_, output) = Exe.Run(new[] { args[0], outFile }.Concat(args.Skip(1)).ToArray());
            Assert.True(File.Exists(outFile), output);
            return File.ReadAllLines(outFile);
        }

        static string Text(params string[] args) => string.Join("\n", Job(args));

        [Fact]
        public void AirportListsEveryRunwayEndItsTowerAndTheFrequencies()
        {
            // The airport code is given in lower case.
            var t = Text("--airport", "ksea");
            // The sim stores runway centres; the ends lie half the length either way.
            Assert.Contains("KSEA RWY 16L: hdg 180.0, 11900x150 ft, elev 433 ft, threshold 47.463809,-122.308000, surface 0, ILS none, tower 119.900 [SEATTLE TOWER]", t);
            Assert.Contains("KSEA RWY 34R: hdg 0.0, 11900x150 ft, elev 433 ft, threshold 47.431191,-122.308000", t);
            // KSEA's output must hold exactly six runway-end lines.
            Assert.Equal(6, t.Split('\n').Count(l => l.Contains(" RWY ")));
            // The frequencies must appear in this order, one per line.
            Assert.Contains("freq type  1  118.000  SEATTLE ATIS\nfreq type  5  121.700  SEATTLE GROUND\nfreq type  6  119.900  SEATTLE TOWER", t);
            // An unknown airport yields a single explanatory line.
            Assert.Equal("Runway lookup: KXXX has no runways (unknown airport code?).", Text("--airport", "KXXX"));
        }

        [Fact]
        public void TaxiDumpsTheGroundNetworkAndWhatIsNearAPosition()
        {
            var t = Text("--taxi", "KSEA", "47.446934", "-122.302127");
            // The counts the header announces are compared with the counts actually received.
            Assert.Contains("header says 16 points, 5 parkings, 25 paths, 9 names; received 16/5/25/9.", t);
            Assert.Contains("point types: 1x13, 5x3", t);
            Assert.Contains("runway paths: 16L", t);
            Assert.Contains("  path t4 7->10", t);
            // The query position is E parking 1's own, hence a distance of 0 ft.
            Assert.Contains("  #2 type 1 E parking 1 hdg 90 at 47.446934,-122.302127, 0 ft", t);
            Assert.Contains("  parking path 14->parking 2 'RAMP'", t);
        }

        [Fact]
        public void StandsListsEveryParking()
        {
            var lines = Job("--stands", "KSEA");
            Assert.Equal(6, lines.Length);   // the load's log line, then the five stands
            Assert.Contains("Gate A 2       47.449449,-122.301861 hdg 90 radius 105 ft type 10", lines);
            Assert.Contains("E parking 1    47.446934,-122.302127 hdg 90 radius 30 ft type 1", lines);
            Assert.Contains("Fuel 1         47.444958,-122.302127 hdg 90 radius 39 ft type 12", lines);
        }

        [Fact]
        public void TaxiPlanGoesFromTheGateToTheHoldShortOfTheRunway()
        {
            // The start is Gate A 2's position, at heading 90, bound for 34R.
            var lines = Job("--taxi-plan", "KSEA", "47.449449", "-122.301861", "90", "34R");
            Assert.Contains("Taxi plan: Taxi to 34R via RAMP, B, D, A14 (1.1 nm), after pushback", lines);
            // Only the start of the pushback point is matched, to four decimals.
            Assert.Contains(lines, l => l.StartsWith("gate Gate A 2, pushback to (47.44944"));
            Assert.Equal("47.431663,-122.307002", lines.Last());   // the hold-short point of 34R
        }

        [Fact]
        public void TaxiInFindsAFreeStandAroundTheOtherAircraft()
        {
            // An airliner rolling out on 34R: Gate A 1 holds another airliner, Gate A 2 is free.
            var t = Text("--taxi-in", "KSEA", "47.44", "-122.308", "0", "117", "1", "exit");
            Assert.Contains("2 other aircraft within 5 km", t);
            Assert.Contains("Taxi in: 1 free stands that fit (1 taken).", t);
            Assert.Contains("stand Gate A 2 heading 90, 7 points, first 47.447500,-122.307998", t);
            // A light aircraft on taxiway A: E parking 2 is taken, E parking 1 free.
            t = Text("--taxi-in", "KSEA", "47.44", "-122.305846", "0", "36", "0");
            // A longitude of -122.305846 puts the light aircraft on taxiway A, per the test's
            // comment.
            Assert.Contains("Taxi in: to E parking 1 via RAMP", t);
        }

        [Fact]
        public void ProceduresListsArrivalsApproachesAndAWaypoint()
        {
            // The waypoint KORDE is looked up in region K1 after KSEA's procedures.
            var t = Text("--procedures", "KSEA", "KORDE", "K1");
            Assert.Contains("AIRPORT KSEA 47.44900,-122.30930 elev 433 ft\nARRIVAL HAWKZ7\n  transition BTG", t);
            Assert.Contains("  runway transition RW34R\n      leg 18 PAULS  K1  47.20000,-122.30800  alt 6000A\n      leg 18 KORDE  K1  47.33000,-122.30800  alt 4000", t);
            Assert.Contains("APPROACH type 4 suffix 0 RW16L\n      leg 15 FOURT  K1  47.80000,-122.30800  alt 5000A", t);
            Assert.Contains("APPROACH type 10 suffix 0 RW34R", t);
            // The waypoint line must be the last line of the file.
            Assert.EndsWith("WAYPOINT KORDE 47.33000,-122.30800", t);
            // An unknown airport and fix get only the end of their data.
            Assert.Empty(Job("--procedures", "KXXX", "NOPE"));
        }

        [Fact]
        public void SetAtcIdSetsAndReadsBack()
        {
            Assert.Equal(new[] { "before: N172SP", "after setting N123AB: N123AB" }, Job("--set-atc-id", "N123AB"));
            Assert.Equal(new[] { "before: N172SP" }, Job("--set-atc-id"));
        }

        [Fact]
        public void AtcVarReadsAndSetsAStringVariable()
        {
            // The flight number starts empty, so the first line ends after "before: ".
            Assert.Equal(new[] { "before: ", "after setting 4711: 4711" }, Job("--atc-var", "ATC FLIGHT NUMBER", "4711"));
            Assert.Equal(new[] { "before: Cessna Skyhawk G1000 Asobo" }, Job("--atc-var", "TITLE"));
        }

        [Fact]
        public void DumpEventsListsTheInputEventsOrSaysItCouldNot()
        {
            var lines = Job("--dump-events");
            Assert.Equal(8, lines.Length);
            Assert.Equal("AUTOPILOT_AP_MASTER", lines[0]);
            Assert.Contains("ENGINE_THROTTLE_1", lines);

            string outFile = Path.Combine(Exe.TempDir(), "out.txt");
            // A world file that doesn't exist stands for a sim that can't be read. The job still
            // writes its file, with one line.
            Exe.Run(new[] { "--dump-events", outFile }, null, ("SIMCONNECT_WORLD", outFile + ".none"));
            Assert.Equal(new[] { "(could not enumerate)" }, File.ReadAllLines(outFile));
        }

        [Fact]
        public void ConsoleConnectsAndRunsTheControlDiagnostic()
        {
            // A world of its own, so the event log it names is this test's alone.
            string dir = Exe.TempDir(), world = Path.Combine(dir, "world.json");
            File.Copy(Path.Combine(Exe.Dir, "world.json"), world);
            // Three menu choices are typed, then an empty line; one of the choices is rejected as
            // not valid.
            var (_, output) = Exe.Run(new[] { "--console" }, "1\n9\n11\n\n", ("SIMCONNECT_WORLD", world));
            Assert.Contains("Connected to MSFS.", output);
            Assert.Contains("Pulsing AxisThrottleSet for 4 seconds...", output);
            Assert.Contains("Parking brake BEFORE: 1", output);
            Assert.Contains("Parking brake AFTER toggle:", output);
            Assert.Contains("Not a valid choice.", output);
            var sent = File.ReadAllLines(Path.Combine(dir, "simconnect-events.log"));
            // The 4-second pulse must send the value 16383 at least ten times, and the last
            // throttle send must be 0.
            Assert.True(sent.Count(l => l == "AXIS_THROTTLE_SET 16383") >= 10, string.Join("\n", sent));
            Assert.Equal("AXIS_THROTTLE_SET 0", sent.Last(l => l.StartsWith("AXIS_THROTTLE_SET")));
            // Exactly two PARKING_BRAKES 0 sends are expected.
            Assert.Equal(2, sent.Count(l => l == "PARKING_BRAKES 0"));

            (_, output) = Exe.Run(new[] { "--console" }, "", ("SIMCONNECT_WORLD", Path.Combine(dir, "none.json")));
            Assert.Contains("Couldn't connect to MSFS. Is it running with a flight loaded? (No simulator: the world", output);
        }
    }
}
