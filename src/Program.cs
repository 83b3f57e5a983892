/*
 * Entry point that either runs one headless tool mode chosen from the command line or starts the
 * interactive application. Each tool mode scans args for its switch and reads the positional
 * values after it. Most then write a report to the file named right after the switch; a few set
 * the exit code instead. Every mode returns, and the first switch in the order below that has
 * enough values wins. Only when no mode matches does it take the single-instance mutex, open the
 * flight log and run the console loop or the main window, with closing, logging and upload in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace MSFS.AutoPilot
{
    static class Program
    {
        /// <summary>
        /// Kept in a static field for the whole process, so the named mutex stays owned and stays
        /// alive while the first instance runs.
        /// </summary>
        static Mutex _singleInstance;

        // A WinExe has no console until one is allocated.
        [DllImport("kernel32.dll")]
        static extern bool AllocConsole();

        /// <summary>
        /// These two imports are used by BringExistingWindowForward to raise the window of an
        /// instance that is already running.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Looks for another process with this executable's process name that already has a main
        /// window, then restores it and puts it in front. It stops at the first such process. If
        /// none has a window yet, for example while the other instance is still starting, it does
        /// nothing.
        /// </summary>
        static void BringExistingWindowForward()
        {
            var current = System.Diagnostics.Process.GetCurrentProcess();
            foreach (var p in System.Diagnostics.Process.GetProcessesByName(current.ProcessName))
            {
                if (p.Id != current.Id && p.MainWindowHandle != IntPtr.Zero)
                {
                    // The window is restored before it is brought forward, so a minimised window
                    // comes back at its normal size instead of being activated while still an
                    // icon.
                    ShowWindow(p.MainWindowHandle, 9);  // SW_RESTORE
                    SetForegroundWindow(p.MainWindowHandle);
                    return;
                }
            }
        }

        /// <summary>
        /// Windows Forms needs the main thread to be a single-threaded apartment for its windows,
        /// clipboard and common dialogs.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Headless ATC test, written to a file.
            int t = Array.FindIndex(args, a => a.Equals("--atc-test", StringComparison.OrdinalIgnoreCase));
            // At least one value must follow the switch; the second is optional and becomes null,
            // e.g. --atc-test a.txt calls Run("a.txt", null). With too few values the check falls
            // through to the later switches and, if none matches, to a normal start.
            if (t >= 0 && t + 1 < args.Length)
            {
                AtcTest.Run(args[t + 1], t + 2 < args.Length ? args[t + 2] : null);
                return;
            }

            // Headless microphone test; its result becomes the exit code.
            int m = Array.FindIndex(args, a => a.Equals("--mic-test", StringComparison.OrdinalIgnoreCase));
            if (m >= 0 && m + 1 < args.Length)
            {
                // Everything after the switch is handed over as one array, so this mode uses up
                // the rest of the command line.
                Environment.ExitCode = AtcMic.FileTest(args.Skip(m + 1).ToArray());
                return;
            }

            // Headless clearance-delivery test.
            int d = Array.FindIndex(args, a => a.Equals("--atc-delivery", StringComparison.OrdinalIgnoreCase));
            if (d >= 0 && d + 1 < args.Length)
            {
                AtcTest.RunDelivery(args[d + 1]);
                return;
            }

            // Write every input event that can be enumerated to a file.
            int de = Array.FindIndex(args, a => a.Equals("--dump-events", StringComparison.OrdinalIgnoreCase));
            if (de >= 0 && de + 1 < args.Length)
            {
                // When Open returns null, the ?. and ?? write a single placeholder line instead of
                // the event list; using also copes with a null and disposes a real event source
                // after writing.
                using (var ev = InputEvents.Open(_ => { }, 10000))
                    System.IO.File.WriteAllLines(args[de + 1], ev?.All() ?? new[] { "(could not enumerate)" });
                return;
            }

            // Printable runway database for one airport: every runway end,
            // its tower, and that airport's radio frequencies.
            int ai = Array.FindIndex(args, a => a.Equals("--airport", StringComparison.OrdinalIgnoreCase));
            // Needs the output file and an ICAO code, e.g. --airport out.txt ABCD; the runway
            // lines follow any lines the database logged while loading.
            if (ai >= 0 && ai + 2 < args.Length)
            {
                var log = new System.Collections.Generic.List<string>();
                var ends = RunwayDatabase.GetRunwayEnds(args[ai + 2], s => log.Add(s));
                if (ends != null)
                {
                    log.AddRange(ends.Select(e => e.ToString() + " [" + e.TowerName + "]"));
                }
                // Frequencies are taken from the first runway end only, sorted by type and then by
                // MHz, and only when at least one end was found.
                if (ends != null && ends.Count > 0)
                {
                    log.AddRange(ends[0].Frequencies.OrderBy(f => f.Type).ThenBy(f => f.Mhz)
                        .Select(f => string.Format("freq type {0,2}  {1:F3}  {2}", f.Type, f.Mhz, f.Name)));
                }
                System.IO.File.WriteAllLines(args[ai + 1], log);
                return;
            }

            // Set (or read back) the ATC identity.
            int si = Array.FindIndex(args, a => a.Equals("--set-atc-id", StringComparison.OrdinalIgnoreCase));
            if (si >= 0 && si + 1 < args.Length)
            {
                var log = new System.Collections.Generic.List<string>();
                // The read before setting passes a logger that discards, so only the messages from
                // the set call reach the report; a null result prints as unreadable.
                log.Add("before: " + (AtcIdentity.Read((string l) => { }) ?? "(unreadable)"));
                // A third value is the identity to set; without it the mode only reads.
                if (si + 2 < args.Length)
                    log.Add("after setting " + args[si + 2] + ": " + (AtcIdentity.Set(args[si + 2], log.Add) ?? "(unreadable)"));
                System.IO.File.WriteAllLines(args[si + 1], log);
                return;
            }

            // Printable ground network for one airport: every point, edge and
            // parking, so taxi routing can be checked without the sim running.
            int ti = Array.FindIndex(args, a => a.Equals("--taxi", StringComparison.OrdinalIgnoreCase));
            if (ti >= 0 && ti + 2 < args.Length)
            {
                var log = new System.Collections.Generic.List<string>();
                var net = TaxiDatabase.Load(args[ti + 2], s => log.Add(s));
                var inv0 = System.Globalization.CultureInfo.InvariantCulture;
                if (net != null)
                {
                    var inv = System.Globalization.CultureInfo.InvariantCulture;
                    log.Add(string.Format("reference {0:F6},{1:F6}", net.RefLat, net.RefLon));
                    log.Add("names: " + string.Join(" ", net.Names.Select((n, i) => string.Format("{0}={1}", i, n))));
                    log.Add("point types: " + string.Join(", ", net.Points.GroupBy(p => p.Type).Select(g => string.Format("{0}x{1}", g.Key, g.Count()))));
                    log.Add("path types: " + string.Join(", ", net.Paths.GroupBy(p => p.Type).Select(g => string.Format("{0}x{1}", g.Key, g.Count()))));
                    log.Add("runway paths: " + string.Join(" ", net.Paths.Where(p => p.Runway != null).Select(p => p.Runway).Distinct()));
                    // Full point and path listings are written only for small networks (at most 60
                    // points or 80 paths); larger ones get just the summaries and the sample of 15
                    // paths.
                    if (net.Points.Count <= 60)
                        log.AddRange(net.Points.Select(p => string.Format("  point {0} type {1} at {2},{3}",
                            p.Index, p.Type, p.Lat.ToString("F6", inv0), p.Lon.ToString("F6", inv0))));
                    if (net.Paths.Count <= 80)
                        log.AddRange(net.Paths.Select(e => string.Format("  path t{0} {1}->{2}{3}",
                            e.Type, e.Start, e.End, e.Runway != null ? " rwy " + e.Runway : "")));
                    // Two more values, latitude then longitude, parsed with invariant culture so a
                    // dot is the decimal separator, ask what lies around that position.
                    if (ti + 4 < args.Length)
                    {
                        double lat = double.Parse(args[ti + 3], inv);
                        double lon = double.Parse(args[ti + 4], inv);
                        log.Add(string.Format("nearest parkings to {0},{1}:", lat, lon));
                        // The four nearest parkings; DistanceNm times 6076 turns nautical miles
                        // into feet, e.g. 0.05 nm prints as about 304 ft.
                        foreach (var p in net.Parkings.OrderBy(k => GeoMath.DistanceNm(lat, lon, k.Lat, k.Lon)).Take(4))
                            log.Add(string.Format("  #{0} type {1} {2} hdg {3:F0} at {4:F6},{5:F6}, {6:F0} ft",
                                p.Index, p.Type, p.Label, p.HeadingTrue, p.Lat, p.Lon,
                                GeoMath.DistanceNm(lat, lon, p.Lat, p.Lon) * 6076));
                        // Indexes of the three points nearest the position; non-type-3 paths that
                        // start or end at any of them are listed. Type 3 paths are handled apart
                        // because their End is used as a parking index.
                        var near = net.Points.OrderBy(p => GeoMath.DistanceNm(lat, lon, p.Lat, p.Lon)).Take(3).Select(p => p.Index).ToHashSet();
                        foreach (var e in net.Paths.Where(x => x.Type != 3 && (near.Contains(x.Start) || near.Contains(x.End))))
                            log.Add(string.Format("  path type {0} '{1}' {2}->{3} width {4:F0} ft", e.Type, e.Name, e.Start, e.End, e.WidthFt));
                        // Math.Min caps End at the last parking so the lookup stays inside the
                        // list; the two type 3 paths whose parking lies nearest are printed.
                        foreach (var e in net.Paths.Where(x => x.Type == 3).OrderBy(x => GeoMath.DistanceNm(lat, lon, net.Parkings[Math.Min(x.End, net.Parkings.Count - 1)].Lat, net.Parkings[Math.Min(x.End, net.Parkings.Count - 1)].Lon)).Take(2))
                            log.Add(string.Format("  parking path {0}->parking {1} '{2}'", e.Start, e.End, e.Name));
                    }
                    // Written whenever the network loaded, whether or not the full path list above
                    // was.
                    log.Add("sample paths: " + string.Join(" | ", net.Paths.Take(15).Select(e =>
                        string.Format("t{0} {1}->{2} '{3}'{4}", e.Type, e.Start, e.End, e.Name,
                            e.Runway != null ? " rwy " + e.Runway : ""))));
                }
                System.IO.File.WriteAllLines(args[ti + 1], log);
                return;
            }

            // Stands for one airport: every parking with position, heading,
            // radius and type.
            int sfi = Array.FindIndex(args, a => a.Equals("--stands", StringComparison.OrdinalIgnoreCase));
            if (sfi >= 0 && sfi + 2 < args.Length)
            {
                var log = new System.Collections.Generic.List<string>();
                var net = TaxiDatabase.Load(args[sfi + 2], s => log.Add(s));
                // Invariant culture keeps a dot as the decimal separator in coordinates, whatever
                // the system culture.
                if (net != null)
                    log.AddRange(net.Parkings.Select(p =>
                        string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "{0,-14} {1:F6},{2:F6} hdg {3:F0} radius {4:F0} ft type {5}",
                            p.Label, p.Lat, p.Lon, p.HeadingTrue, p.RadiusFt, p.Type)));
                System.IO.File.WriteAllLines(args[sfi + 1], log);
                return;
            }

            // Route from a position to a runway end, written to a file.
            int tpi = Array.FindIndex(args, a => a.Equals("--taxi-plan", StringComparison.OrdinalIgnoreCase));
            // Needs the file, the ICAO code, three numbers and a runway end name. A seventh value
            // selects an aircraft profile first. An eighth value equal to nogate (case-sensitive)
            // clears the gate flag passed to Plan.
            if (tpi >= 0 && tpi + 6 < args.Length)
            {
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                var log = new System.Collections.Generic.List<string>();
                if (tpi + 7 < args.Length)
                    AircraftProfile.SelectFor(args[tpi + 7], s => log.Add(s), -1, 0, null, null);
                var net = TaxiDatabase.Load(args[tpi + 2], s => log.Add(s));
                // The runway end is matched by name ignoring case. A null list or a missing name
                // leaves end null, which is handed to Plan as is.
                var end = RunwayDatabase.GetRunwayEnds(args[tpi + 2], s => log.Add(s))?.FirstOrDefault(e => e.Name.Equals(args[tpi + 6], StringComparison.OrdinalIgnoreCase));
                var route = TaxiPlanner.Plan(net, double.Parse(args[tpi + 3], inv), double.Parse(args[tpi + 4], inv),
                    double.Parse(args[tpi + 5], inv), end, s => log.Add(s), tpi + 8 >= args.Length || args[tpi + 8] != "nogate", true);
                if (route != null)
                {
                    // Gate and pushback details come first, then one latitude,longitude line per
                    // route point.
                    log.Add(string.Format("gate {0}, pushback to {1}, facing {2:F0}", route.Gate, route.PushbackTo, route.PushbackHeadingTrue));
                    log.AddRange(route.Points.Select(p => string.Format("{0:F6},{1:F6}", p.Item1, p.Item2)));
                }
                System.IO.File.WriteAllLines(args[tpi + 1], log);
                return;
            }

            // Bundled-terrain test: ground elevation for given coordinates.
            int ti2 = Array.FindIndex(args, a => a.Equals("--terrain", StringComparison.OrdinalIgnoreCase));
            if (ti2 >= 0 && ti2 + 2 < args.Length)
            {
                var inv2 = System.Globalization.CultureInfo.InvariantCulture;
                var log2 = new System.Collections.Generic.List<string>();
                foreach (var pos in args.Skip(ti2 + 2))
                {
                    // Each value has the form lat,lon. Invariant parsing leaves the comma free to
                    // separate the two, e.g. 46.5,7.9 gives latitude 46.5 and longitude 7.9.
                    var p = pos.Split(',');
                    double lat = double.Parse(p[0], inv2), lon = double.Parse(p[1], inv2);
                    log2.Add(string.Format("{0:F4},{1:F4}: ground {2:F0} ft, highest within 3 nm {3:F0} ft",
                        lat, lon, TerrainData.ElevationFt(lat, lon, false), TerrainData.HighestAroundFt(lat, lon, 3)));
                }
                System.IO.File.WriteAllLines(args[ti2 + 1], log2);
                return;
            }

            // Profile-selection test that takes the file, a profile, two numbers and an optional
            // category that defaults to Airplane. It reports the profile that
            // AircraftProfile.Current holds after selection, together with its two borrow flags.
            int ub = Array.FindIndex(args, a => a.Equals("--borrow-test", StringComparison.OrdinalIgnoreCase));
            if (ub >= 0 && ub + 4 < args.Length)
            {
                var log = new System.Collections.Generic.List<string>();
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                AircraftProfile.SelectFor(args[ub + 2], s => log.Add(s),
                    double.Parse(args[ub + 3], inv), double.Parse(args[ub + 4], inv), ub + 5 < args.Length ? args[ub + 5] : "Airplane", null);
                log.Add(string.Format("-> {0} (borrowed {1}, by type {2})", AircraftProfile.Current?.Name,
                    AircraftProfile.Current?.Borrowed, AircraftProfile.Current?.BorrowedByType));
                System.IO.File.WriteAllLines(args[ub + 1], log);
                return;
            }

            // Offline route: profile, departure ICAO and runway, arrival ICAO
            // and runway -> write the resulting route to a file, without a
            // sim connection.
            int pdi = Array.FindIndex(args, a => a.Equals("--plan-direct", StringComparison.OrdinalIgnoreCase));
            if (pdi >= 0 && pdi + 6 < args.Length)
            {
                var log = new System.Collections.Generic.List<string>();
                AircraftProfile.SelectFor(args[pdi + 2], s => log.Add(s), -1, 0, null, null);
                // Runway ends are matched by exact, case-sensitive name here. If either end is
                // missing, only the database log lines are written.
                var dep = RunwayDatabase.GetRunwayEnds(args[pdi + 3], s => log.Add(s))?.FirstOrDefault(e => e.Name == args[pdi + 4]);
                var dst = RunwayDatabase.GetRunwayEnds(args[pdi + 5], s => log.Add(s))?.FirstOrDefault(e => e.Name == args[pdi + 6]);
                if (dep != null && dst != null)
                {
                    // Collects messages from both cruise selection and route building; it is
                    // written out whether the route is built or refused.
                    var conflicts = new System.Collections.Generic.List<string>();
                    var inv = System.Globalization.CultureInfo.InvariantCulture;
                    log.Add(string.Format(inv, "dep {0} {1}: threshold {2:F6},{3:F6} hdg {4:F1} true, elev {5:F0} ft, {6:F0}x{7:F0} ft",
                        dep.AirportIcao, dep.Name, dep.ThresholdLat, dep.ThresholdLon, dep.HeadingTrue,
                        dep.ElevationFt, dep.LengthFt, dep.WidthFt));
                    // The timer covers both cruise choice and route building, so the planned-in
                    // time includes both.
                    var timer = System.Diagnostics.Stopwatch.StartNew();
                    double cruise = FlightPlanBuilder.ChooseCruiseAltitude(dep, dst, null, null, conflicts, false);
                    // The descent runs from cruise down to the destination's elevation plus the
                    // pattern height above ground. For example, a cruise of 8000 to a 500 ft field
                    // uses the distance for reaching 500 plus Config.PatternAltitudeAgl.
                    log.Add(string.Format("cruise {0:F0}, descent {1:F1} nm, level {2:F1} nm before ENTRY",
                        cruise, FlightPlanBuilder.DescentDistanceNm(cruise, dst.ElevationFt + Config.PatternAltitudeAgl),
                        FlightPlanBuilder.LevelOffBeforeEntryNm()));
                    List<Waypoint> route;
                    // BuildRoute reports a refusal by throwing TerrainRefused. The catch writes
                    // what was collected plus the reason and returns before any waypoint output.
                    try { route = FlightPlanBuilder.BuildRoute(dep, dst, cruise, null, conflicts, false); }
                    catch (TerrainRefused refused)
                    {
                        log.AddRange(conflicts);
                        log.Add("REFUSED: " + refused.Message);
                        System.IO.File.WriteAllLines(args[pdi + 1], log);
                        return;
                    }
                    log.Add(string.Format("planned in {0} ms", timer.ElapsedMilliseconds));
                    // Both checks return null when there is nothing to report, and that prints as
                    // clear.
                    log.Add("straight-in check: " + (FlightPlanBuilder.StraightInProblem(dst) ?? "clear"));
                    log.Add("circuit ground check: " + (FlightPlanBuilder.CircuitTerrainProblem(dst) ?? "clear")
                        + ((AircraftProfile.Current?.CircuitTerrainCheck ?? false) ? "" : " (CircuitTerrainCheck off in this profile)"));
                    log.AddRange(conflicts);
                    // Each waypoint line adds its leave-above and leave-below limits when set, a
                    // racetrack when HoldLegNm is positive, and the highest ground within 3 nm.
                    foreach (var wp in route)
                        log.Add(string.Format("{0,-10} {1,9:F4},{2,10:F4}  {3,6:F0} ft  {4,4:F0} kt  {5}",
                            wp.Name, wp.Lat, wp.Lon, wp.TargetAltitudeMsl, wp.TargetIas, wp.Role)
                            + (wp.LeaveAboveFt.HasValue ? string.Format("  leave above {0:F0}", wp.LeaveAboveFt.Value) : "")
                            + (wp.LeaveBelowFt.HasValue ? string.Format("  leave below {0:F0}", wp.LeaveBelowFt.Value) : "")
                            + (wp.HoldLegNm > 0 ? string.Format("  racetrack {0:F1}x{1:F1} nm at {2:F0} deg, ground under it {3:F0}",
                                wp.HoldLegNm, wp.HoldWidthNm, wp.HoldCourseDeg, wp.HoldGroundFt) : "")
                            + string.Format("  ground<=3nm {0:F0}", TerrainData.HighestAroundFt(wp.Lat, wp.Lon, 3)));
                }
                System.IO.File.WriteAllLines(args[pdi + 1], log);
                return;
            }

            // Taxi route from a position to a free stand that fits the
            // wingspan, around the other aircraft nearby: every point with its
            // distance and bearing from the aircraft.
            int tii = Array.FindIndex(args, a => a.Equals("--taxi-in", StringComparison.OrdinalIgnoreCase));
            // Needs the file, ICAO code, latitude, longitude, heading, wingspan and an airliner
            // flag (1 means airliner). An eighth value equal to exit sets a flag, and a ninth
            // number is passed on, defaulting to 0.
            if (tii >= 0 && tii + 7 < args.Length)
            {
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                var log = new System.Collections.Generic.List<string>();
                double lat = double.Parse(args[tii + 3], inv);
                double lon = double.Parse(args[tii + 4], inv);
                double hdg = double.Parse(args[tii + 5], inv);
                double need = double.Parse(args[tii + 6], inv) / 2 * 0.95;   // wingspan -> half wingspan, with a margin
                bool airliner = args[tii + 7] == "1";
                var net = TaxiDatabase.Load(args[tii + 2], s => log.Add(s));
                // Nearby traffic is fetched so the planner can route around it; the count is
                // logged with the same 5 km radius.
                var others = AiTraffic.Around(5000, s => log.Add(s));
                log.Add(others.Count + " other aircraft within 5 km");
                // Stand filter: the radius must reach need, e.g. a wingspan of 36 gives 36 / 2 *
                // 0.95 = 17.1. The type must be 8 to 10 for airliners or 1 to 4 otherwise.
                var r = TaxiPlanner.PlanToParking(net, lat, lon, hdg,
                    p => p.RadiusFt >= need && (airliner ? (p.Type >= 8 && p.Type <= 10) : (p.Type >= 1 && p.Type <= 4)),
                    others, s => log.Add(s), tii + 8 < args.Length && args[tii + 8] == "exit",
                    tii + 9 < args.Length ? double.Parse(args[tii + 9], inv) : 0);
                if (r != null)
                    log.Add(string.Format("stand {0} heading {1:F0}, {2} points, first {3:F6},{4:F6}",
                        r.Gate, r.StandHeadingTrue, r.Points.Count, r.Points[1].Item1, r.Points[1].Item2));
                // Each route point is listed with its distance in feet and initial bearing from
                // the given position.
                if (r != null) foreach (var p in r.Points)
                    log.Add(string.Format(inv, "  {0:F6},{1:F6}  {2:F0} ft from the aircraft, bearing {3:F0}",
                        p.Item1, p.Item2, GeoMath.DistanceNm(lat, lon, p.Item1, p.Item2) * 6076,
                        GeoMath.InitialBearingDeg(lat, lon, p.Item1, p.Item2)));
                System.IO.File.WriteAllLines(args[tii + 1], log);
                return;
            }

            // Show or in-place edit one global variable by suffix.
            int vi = Array.FindIndex(args, a => a.Equals("--atc-var", StringComparison.OrdinalIgnoreCase));
            if (vi >= 0 && vi + 2 < args.Length)
            {
                var suffix = args[vi + 2];
                var log = new System.Collections.Generic.List<string>();
                // A null value only reads, with a logger that discards. A fourth argument writes
                // that value in place and reads the result back through the same call.
                log.Add("before: " + (AtcIdentity.Var(suffix, null, l => { }) ?? "(unreadable)"));
                if (vi + 3 < args.Length)
                    log.Add("after setting " + args[vi + 3] + ": " + (AtcIdentity.Var(suffix, args[vi + 3], log.Add) ?? "(unreadable)"));
                System.IO.File.WriteAllLines(args[vi + 1], log);
                return;
            }

            // Build the route from an imported plan, with no sim:
            //   --plan-test <file> <profile> [simbrief:<username>]
            // Without a SimBrief user the sim's own plan is read. Writes the
            // plan itself and the waypoint list built from it.
            int pt = Array.FindIndex(args, a => a.Equals("--plan-test", StringComparison.OrdinalIgnoreCase));
            if (pt >= 0 && pt + 2 < args.Length)
            {
                var log = new System.Collections.Generic.List<string>();
                AircraftProfile.SelectFor(args[pt + 2], s => log.Add(s), -1, 0, null, null);
                // Substring(9) drops the nine characters of simbrief:, e.g. simbrief:pilot gives
                // pilot. Any other third value is ignored, and the sim's own plan is read.
                string user = pt + 3 < args.Length && args[pt + 3].StartsWith("simbrief:", StringComparison.OrdinalIgnoreCase)
                    ? args[pt + 3].Substring(9) : null;
                var ep = user != null
                    ? ExternalFlightPlan.LoadSimBrief(user, s => log.Add(s))
                    : ExternalFlightPlan.LoadSimPlan(s => log.Add(s));
                // The default approach is chosen only for a plan loaded by user name, not for the
                // sim's plan.
                if (ep != null && user != null)
                    log.Add(NavDatabase.ChooseDefaultApproach(ep, ep.DestinationIcao, ep.ArrivalRunway)
                        ?? "no ILS or RNAV approach for that runway");
                if (ep != null)
                {
                    log.Add(ep.ToString());
                    // Fixes are resolved before route building; those still marked NeedsLookup are
                    // left out of the route passed to BuildProcedureRoute.
                    NavDatabase.ResolveFixes(ep.Fixes, s => log.Add(s));
                    // First() takes any one departure runway end and throws if the list is empty.
                    // The arrival end must match the plan's arrival runway by exact name.
                    var dep = RunwayDatabase.GetRunwayEnds(ep.DepartureIcao, s => log.Add(s))?.First();
                    var arr = RunwayDatabase.GetRunwayEnds(ep.DestinationIcao, s => log.Add(s))
                        ?.FirstOrDefault(e => e.Name == ep.ArrivalRunway);
                    // An arrival procedure is looked up only when the plan names one, for the
                    // landing runway if one was found.
                    var proc = ep.Arrival != null
                        ? NavDatabase.GetArrival(ep.DestinationIcao, ep.Arrival, ep.ArrivalTransition,
                                                 arr?.Name, s => log.Add(s))
                        : null;
                    var iapT = NavDatabase.GetApproach(ep.DestinationIcao, ep.ApproachType, ep.ApproachRunway, s => log.Add(s));
                    // The route needs all three parts. Otherwise three true/false values show
                    // which part was missing.
                    if (dep != null && arr != null && iapT != null)
                    {
                        var conflicts = new System.Collections.Generic.List<string>();
                        double cruise = FlightPlanBuilder.ChooseCruiseAltitude(
                            dep, arr, ep.Fixes, ep.CruiseAltFt, conflicts, false);
                        var planned = FlightPlanBuilder.BuildProcedureRoute(
                            dep, arr, cruise, ep.Fixes.Where(f => !f.NeedsLookup).ToList(), proc, iapT, conflicts);
                        log.AddRange(conflicts);
                        log.Add(string.Format("cruise {0:F0}", cruise));
                        foreach (var wp in planned)
                            log.Add(string.Format("{0,-16} {1,9:F4},{2,10:F4}  {3,6:F0} ft  {4,4:F0} kt  {5}",
                                wp.Display, wp.Lat, wp.Lon, wp.TargetAltitudeMsl, wp.TargetIas, wp.Role));
                    }
                    else
                        log.Add(string.Format("dep {0} landing {1} approach {2}", dep != null, arr != null, iapT != null));
                }
                System.IO.File.WriteAllLines(args[pt + 1], log);
                return;
            }

            // Write the procedures of one airport:
            //   --procedures <file> <ICAO> [waypoint ident] [waypoint region]
            int npi = Array.FindIndex(args, a => a.Equals("--procedures", StringComparison.OrdinalIgnoreCase));
            if (npi >= 0 && npi + 2 < args.Length)
            {
                ProcedureDump.Run(args[npi + 1], args[npi + 2],
                    npi + 3 < args.Length ? args[npi + 3] : null,
                    npi + 4 < args.Length ? args[npi + 4] : null);
                return;
            }

            // Sign a profile bundle in place, for updating the one bundled
            // with the program: --sign-profiles <folder> <keyfile> <out file> <version> [commit]
            int si2 = Array.FindIndex(args, a => a.Equals("--sign-profiles", StringComparison.OrdinalIgnoreCase));
            // Needs the folder, key file, output file and a version read by long.Parse with the
            // current culture. The optional commit defaults to an empty string, and SignCli's
            // result becomes the exit code.
            if (si2 >= 0 && si2 + 4 < args.Length)
            {
                Environment.ExitCode = ProfileBundle.SignCli(
                    args[si2 + 1], args[si2 + 2], args[si2 + 3], long.Parse(args[si2 + 4]),
                    si2 + 5 < args.Length ? args[si2 + 5] : "");
                return;
            }

            // The console flag can appear anywhere in the arguments.
            bool console = args.Any(a => a.Equals("--console", StringComparison.OrdinalIgnoreCase));

            // A console run gets a console window of its own.
            if (console)
                AllocConsole();

            // Every tool mode has already returned by now, so tool runs can happen while a window
            // is open. Only interactive launches compete for this session-local name, and the
            // first one owns the mutex from creation.
            _singleInstance = new Mutex(true, @"Local\Misavia.App", out bool firstInstance);
            if (!firstInstance)
            {
                BringExistingWindowForward();
                return;
            }

            // The log is opened before anything writes to it: ProfileBundle.Start and the crash
            // handler below both use FlightLog.Write.
            FlightLog.Open();
            FlightLog.Write("Misavia " + LogUploader.Version + " starting"
                + (FlightLog.FilePath != null ? " -- logging to " + FlightLog.FilePath : ""));
            FlightLog.Write(string.Format("System: {0}, {1}, .NET {2}, {3} CPUs, culture {4}.",
                Environment.OSVersion, Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit",
                Environment.Version, Environment.ProcessorCount,
                System.Globalization.CultureInfo.CurrentCulture.Name));

            ProfileBundle.Start(FlightLog.Write);

            // An unhandled exception ends the process, so the crash is written and the log is sent
            // at once instead of being scheduled.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => {
                FlightLog.Write("CRASH: " + e.ExceptionObject?.ToString());
                LogUploader.SendNow();
            };

            // Visual styles and text rendering must be set before any window is created; console
            // runs skip both, along with the update check.
            if (!console)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // Before the window opens: stop here when an update takes over.
                if (Updater.UpdateAtOpen(args))
                {
                    // LogUploader has not been started on this path, so the log is only closed.
                    FlightLog.Write("Misavia closing for the update.");
                    FlightLog.Close();
                    return;
                }
            }

            // The licence comes first.
            License.Start(NetworkSettings.Load());

            // The uploader starts after the licence. From here on, the finally block writes the
            // closing line, sends and closes the log for both console and window runs, including
            // the early return after ConsoleApp.Run.
            LogUploader.Start();
            try
            {
                if (console)
                {
                    ConsoleApp.Run();
                    return;
                }

                // UI-thread exceptions come here instead of ending the process. Each one is
                // logged, an upload is scheduled and the message is shown, and the window keeps
                // running.
                Application.ThreadException += (s, e) => {
                    FlightLog.Write("ERROR (window): " + e.Exception?.ToString());
                    LogUploader.SendSoon();
                    MessageBox.Show(e.Exception.Message, "Misavia error",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                };
                // Blocks until the main form closes, and then the finally block runs.
                Application.Run(new MainForm());
            }
            finally
            {
                FlightLog.Write("Misavia closing.");
                LogUploader.SendNow();
                FlightLog.Close();
            }
        }
    }
}
