using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace MSFS.AutoPilot.Tests
{
    /// <summary>The SimBrief stand-in (stubs/SimBrief/simbrief.py) serving the plans of a folder, for the tests of one class.</summary>
    public sealed class SimBriefStandIn : IDisposable
    {
        /// <summary>
        /// Plans is a new temporary folder created with the fixture; Url is filled in by the
        /// constructor.
        /// </summary>
        public readonly string Plans = Exe.TempDir(), Url;
        readonly Process _server;

        public SimBriefStandIn()
        {
            string script = Path.Combine(Exe.Dir, "..", "..", "..", "stubs", "SimBrief", "simbrief.py");
            _server = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" \"" + Plans + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // ReadLine blocks until the script prints its first line, so no test starts before the
            // address is known.
            Url = _server.StandardOutput.ReadLine();
        }

        /// <summary>Stores a plan for a user, as generating one on SimBrief does.</summary>
        public void Add(string user, string dep, string depRwy, string arr, string arrRwy, string fixes)
        {
            Directory.CreateDirectory(Path.Combine(Plans, user));
            // Every plan cruises at 4500 ft and ends with a navlog fix named after the arrival
            // airport at 47.5,-122.3. The fixes text is raw XML inserted before that fix.
            File.WriteAllText(Path.Combine(Plans, user, "ofp.xml"), "<?xml version=\"1.0\"?><OFP><general><initial_altitude>4500</initial_altitude></general>" +
                $"<origin><icao_code>{dep}</icao_code><plan_rwy>{depRwy}</plan_rwy></origin><destination><icao_code>{arr}</icao_code><plan_rwy>{arrRwy}</plan_rwy></destination>" +
                $"<navlog>{fixes}<fix><ident>{arr}</ident><type>apt</type><pos_lat>47.5</pos_lat><pos_long>-122.3</pos_long></fix></navlog></OFP>");
        }

        public void Dispose() => _server.Kill();
    }

    /// <summary>Profiles, terrain and planning, each user in a home of its own (its caches, plans and settings).</summary>
    public class PlanningTests : IClassFixture<SimBriefStandIn>
    {
        readonly SimBriefStandIn _simBrief;
        public PlanningTests(SimBriefStandIn simBrief) { _simBrief = simBrief; }

        (string, string)[] Env(string home) => new[] { ("HOME", home), ("XDG_DATA_HOME", Path.Combine(home, "share")),
            ("XDG_CONFIG_HOME", Path.Combine(home, "config")), ("MISAVIA_SIMBRIEF", _simBrief.Url) };

        string[] Job(string home, params string[] args)
        {
            string outFile = Path.Combine(home, "out.txt");
            // The exit code is ignored. The process output only serves as the failure message when
            // no output file was written.
            var (_, output) = Exe.Run(new[] { args[0], outFile }.Concat(args.Skip(1)).ToArray(), null, Env(home));
            Assert.True(File.Exists(outFile), output);
            return File.ReadAllLines(outFile);
        }

        // A terrarium elevation tile (metres = R * 256 + G + B / 256 - 32768) in the terrain cache.
        static void Tile(string home, int x, int y, Func<int, int, int> metres)
        {
            // Tiles live in a folder named 10 and are named x_y.png. The tests' coordinates divide
            // by 1024 = 2^10 tiles across.
            string dir = Path.Combine(home, "share", "Misavia", "terrain", "10");
            Directory.CreateDirectory(dir);
            using (var bmp = new Bitmap(256, 256))
            {
                for (int py = 0; py < 256; py++) for (int px = 0; px < 256; px++)
                {
                    // Height is encoded as v = metres + 32768, with R = v >> 8, G = v & 255 and B
                    // = 0. For 30 m, v = 32798, R = 128 and G = 30, which decodes to 128 × 256 +
                    // 30 − 32768 = 30. Heights must stay within −32768..32767, or a channel leaves
                    // 0..255.
                    int v = metres(px, py) + 32768;
                    bmp.SetPixel(px, py, Color.FromArgb(v >> 8, v & 255, 0));
                }
                bmp.Save(Path.Combine(dir, x + "_" + y + ".png"), ImageFormat.Png);
            }
        }

        // The tiles around KSEA and KBFI, all one height.
        static string Flat(int metres)
        {
            string home = Exe.TempDir();
            // Six tiles are written: x 163–164 by y 357–359.
            for (int x = 163; x <= 164; x++) for (int y = 357; y <= 359; y++) Tile(home, x, y, (px, py) => metres);
            return home;
        }

        // The sim's world-map plan, where the sim under Mono's LocalApplicationData keeps it.
        static void WorldMapPlan(string home, string body)
        {
            string dir = Path.Combine(home, "share", "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalState", "MISSIONS", "Custom", "CustomFlight");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "CUSTOMFLIGHT.PLN"), "<?xml version=\"1.0\" encoding=\"UTF-8\"?><SimBase.Document><FlightPlan.FlightPlan>" + body + "</FlightPlan.FlightPlan></SimBase.Document>");
        }

        /// <summary>
        /// Each waypoint carries region K1; the type defaults to Intersection, and the airports
        /// pass "Airport".
        /// </summary>
        static string Waypoint(string ident, string type = "Intersection") =>
            $"<ATCWaypoint id=\"{ident}\"><ATCWaypointType>{type}</ATCWaypointType><ICAO><ICAORegion>K1</ICAORegion><ICAOIdent>{ident}</ICAOIdent></ICAO></ATCWaypoint>";

        [Fact]
        public void TerrainReadsTheCachedTile()
        {
            // Tile 164/358 at 30 m, with a 500 m block 20 pixels (about 1.1 nm) east of its centre.
            string home = Exe.TempDir();
            // The block covers pixels 148–159 across and 122–133 down. 30 m is reported as 98 ft
            // and 500 m as 1640 ft (× 3.2808).
            Tile(home, 164, 358, (px, py) => px >= 148 && px < 160 && py >= 122 && py < 134 ? 500 : 30);
            // These are the centre of tile 164/358 in Web Mercator. Longitude is 164.5/1024 × 360
            // − 180 ≈ −122.168, and latitude is the inverse Mercator of y 358.5, near 47.4.
            double lon = Math.Round(164.5 / 1024 * 360 - 180, 6), lat = Math.Round(Math.Atan(Math.Sinh(Math.PI * (1 - 2 * 358.5 / 1024))) * 180 / Math.PI, 6);
            // The invariant culture keeps a decimal point whatever the machine's locale. The query
            // is sent with six decimals, and the answer is expected with four.
            string at = FormattableString.Invariant($"{lat:F6},{lon:F6}");
            // Single also requires the output file to hold exactly one line.
            Assert.Equal(FormattableString.Invariant($"{lat:F4},{lon:F4}: ground 98 ft, highest within 3 nm 1640 ft"), Job(home, "--terrain", at).Single());
        }

        [Fact]
        public void BorrowTestMatchesByTitleThenBorrowsByTypeThenFallsBack()
        {
            string home = Exe.TempDir();
            // The result is the last line. An exact title match borrows nothing, while an unknown
            // piston single is borrowed by type from the 172.
            Assert.Equal("-> Cessna 172 (borrowed False, by type False)", Job(home, "--borrow-test", "Cessna Skyhawk G1000 Asobo", "0", "2550").Last());
            Assert.Equal("-> Cessna 172 (borrowed True, by type True)", Job(home, "--borrow-test", "Piper Cherokee", "0", "2400").Last());
            // No flight-tested jet to borrow, and a helicopter is never borrowed by type: the fallback.
            Assert.Equal("-> Generic single (borrowed True, by type False)", Job(home, "--borrow-test", "Airbus A320 Neo Asobo", "1", "170000").Last());
            Assert.Equal("-> Generic single (borrowed True, by type False)", Job(home, "--borrow-test", "Robinson R44", "3", "2400", "Helicopter").Last());
            // A helicopter with a matching title of its own is used as is.
            Assert.Equal("-> Bell 407 (borrowed False, by type False)", Job(home, "--borrow-test", "Bell 407 Asobo", "3", "5000", "Helicopter").Last());
        }

        [Fact]
        public void PlanDirectBuildsARouteOverLowGroundAndRefusesAnArrivalAmongMountains()
        {
            // With Flat(30), the ground is 98 ft everywhere around both airports.
            var t = string.Join("\n", Job(Flat(30), "--plan-direct", "Cessna Skyhawk", "KSEA", "16L", "KBFI", "32L"));
            Assert.Contains("dep KSEA 16L: threshold 47.463809,-122.308000 hdg 180.0 true, elev 433 ft, 11900x150 ft", t);
            Assert.Contains("Highest ground within 4 nm of the route: 98 ft", t);
            // Without Multiline, $ is the end of the whole output: the FINAL leg must be the last
            // line and must report 98 ft within 3 nm.
            Assert.Matches(@"\nCLIMBOUT .*\n(.*\n)*FINAL .* ground<=3nm 98$", t);

            // The same route over 1500 m (about 4921 ft) of ground is refused before any leg is
            // printed.
            t = string.Join("\n", Job(Flat(1500), "--plan-direct", "Cessna Skyhawk", "KSEA", "16L", "KBFI", "32L"));
            Assert.Contains("REFUSED: No safe arrival at KBFI for this aircraft", t);
            Assert.DoesNotContain("CLIMBOUT", t);
        }

        [Fact]
        public void PlanTestBuildsTheWorldMapPlanAndTheSimBriefPlan()
        {
            // HAWKZ has no position in the file: the sim is asked where it is.
            string home = Exe.TempDir();
            // Runway number 16 with designator LEFT is expected to show as 16L.
            WorldMapPlan(home, "<CruisingAlt>6000</CruisingAlt><DepartureID>KBFI</DepartureID><DestinationID>KSEA</DestinationID>" +
                "<ArrivalDetails><ArrivalFP>HAWKZ7</ArrivalFP><RunwayNumberFP>16</RunwayNumberFP><RunwayDesignatorFP>LEFT</RunwayDesignatorFP></ArrivalDetails>" +
                "<ApproachDetails><ApproachTypeFP>ILS</ApproachTypeFP><RunwayNumberFP>16</RunwayNumberFP><RunwayDesignatorFP>LEFT</RunwayDesignatorFP></ApproachDetails>" +
                Waypoint("KBFI", "Airport") + Waypoint("HAWKZ") + Waypoint("KSEA", "Airport"));
            var t = string.Join("\n", Job(home, "--plan-test", "Cessna Skyhawk"));
            Assert.Contains(": KBFI -> KSEA, 1 enroute fixes, cruise 6000 ft, arrival runway 16L, arrival HAWKZ7, approach ILS 16L", t);
            // HAWKZ must come out at 46.95,-122.5, taken from the sim since the file gives none.
            // It is followed by PAULS on the arrival and a final at JUGBA on the approach.
            Assert.Matches(@"\nHAWKZ +46\.9500, -122\.5000 .*\n(.*\n)*PAULS .* ARRIVAL\n(.*\n)*FINAL \(JUGBA\) .* APPROACH$", t);

            // SimBrief names no approach: the RNAV onto its runway is chosen.
            _simBrief.Add("pilot1", "KBFI", "14R", "KSEA", "34R", "<fix><ident>HAWKZ</ident><type>wpt</type><pos_lat>46.95</pos_lat><pos_long>-122.5</pos_long></fix>");
            t = string.Join("\n", Job(home, "--plan-test", "Cessna Skyhawk", "simbrief:pilot1"));
            Assert.Contains("The plan names no approach: flying the RNAV 34R straight in.", t);
            Assert.Contains("SimBrief: KBFI -> KSEA, 1 enroute fixes, cruise 4500 ft, departure runway 14R, arrival runway 34R, approach RNAV 34R", t);
            Assert.Matches(@"\nFINAL \(KORDE\) .* APPROACH$", t);

            // For an unknown user, the web error's own message is printed as the last line.
            Assert.Equal("Couldn't load the SimBrief plan: The remote server returned an error: (400) Bad Request.",
                Job(home, "--plan-test", "Cessna Skyhawk", "simbrief:nobody").Last());
        }

        /// <summary>The console with these lines typed.</summary>
        string Console(string home, string typed) => Exe.Run(new[] { "--console" }, typed, Env(home)).output;

        [Fact]
        public void ConsolePlansEachWayThenStartIsRefusedByTheLicence()
        {
            // One home serves all four console runs, so the world-map plan written after the first
            // run is read by the second.
            string home = Flat(30);
            // The diagnostic is skipped with ENTER; an airport the sim doesn't know asks again.
            var t = Console(home, "\nKZZZ\nKBFI\n");
            Assert.Matches(@"Couldn't find runways for KZZZ\.\s+Where to\? Enter one of:", t);
            Assert.Contains("Plan: KSEA 16L → KBFI", t);
            Assert.Contains("Press ENTER to start.", t);
            // The expected text holds a bare "\n" between the two lines.
            Assert.Contains("Enter your Misavia key first.\nPress ENTER to try again.", t);

            WorldMapPlan(home, "<CruisingAlt>4500</CruisingAlt><DepartureID>KSEA</DepartureID><DestinationID>KBFI</DestinationID>" +
                "<ArrivalDetails><RunwayNumberFP>32</RunwayNumberFP><RunwayDesignatorFP>LEFT</RunwayDesignatorFP></ArrivalDetails>" +
                Waypoint("KSEA", "Airport") + Waypoint("PAULS") + Waypoint("KBFI", "Airport"));
            // "sim" takes the world-map plan written just above.
            t = Console(home, "\nsim\n");
            Assert.Contains(": KSEA -> KBFI, 1 enroute fixes, cruise 4500 ft, arrival runway 32L", t);
            Assert.Matches(@"Route: CLIMBOUT\(4500ft\) -> .*PAULS.* -> FINAL", t);
            Assert.Contains("Enter your Misavia key first.", t);

            _simBrief.Add("pilot2", "KSEA", "16L", "KBFI", "32L", "<fix><ident>PAULS</ident><type>wpt</type><pos_lat>47.2</pos_lat><pos_long>-122.308</pos_long></fix>");
            // The first "sb" names a user with no plan and fails; the second loads pilot2's plan.
            t = Console(home, "\nsb nobody\nsb pilot2\n");
            Assert.Contains("Couldn't load the SimBrief plan.", t);
            Assert.Contains("Plan: Loaded SimBrief: KSEA -> KBFI, 1 enroute fixes, cruise 4500 ft, departure runway 16L, arrival runway 32L", t);
            Assert.Contains("Enter your Misavia key first.", t);

            // An empty destination gives a traffic pattern back onto the departure runway.
            t = Console(home, "\n\n");
            Assert.Contains("Plan: Traffic pattern, landing back on KSEA RWY 16L.", t);
            Assert.Contains("Enter your Misavia key first.", t);
        }
    }
}
