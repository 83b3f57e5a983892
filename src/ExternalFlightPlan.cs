using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace MSFS.AutoPilot
{
    // A flight plan filed outside the app: the sim's world-map plan or a SimBrief plan.
    public class ExternalFlightPlan
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public string Source;            // "MSFS world map" / "SimBrief"
        public string DepartureIcao;
        public string DestinationIcao;
        public List<Fix> Fixes = new List<Fix>();     // enroute only -- airport entries (start/end) are excluded
        public List<string> Notes = new List<string>();
        public double? CruiseAltFt;
        public string ArrivalRunway;     // expected / filed runway at the DESTINATION, e.g. "27"
        public string DepartureRunway;   // filed departure runway at the ORIGIN, e.g. "25L"; null when the plan hasn't one
        public string Arrival;           // filed arrival procedure (STAR / PLN ArrivalDetails ArrivalFP), e.g. "TUNED2K"
        public string ArrivalTransition; // e.g. "CLOWR"; null if none filed
        public string Departure;         // filed departure procedure (SID / PLN DepartureDetails DepartureFP), e.g. "COUGR3M"
        public string ApproachType;      // e.g. "ILS Z"; null if none filed
        public string ApproachRunway;    // e.g. "27L"
        public bool ConnectTheDots;
        public bool CustomRoute;

        public override string ToString() =>
            $"{Source}: {DepartureIcao} -> {DestinationIcao}, {Fixes.Count} enroute fixes"
            + (CruiseAltFt.HasValue ? $", cruise {CruiseAltFt:F0} ft" : "")
            + (DepartureRunway != null ? $", departure runway {DepartureRunway}" : "")
            + (ArrivalRunway != null ? $", arrival runway {ArrivalRunway}" : "")
            + (Arrival != null ? $", arrival {Arrival}" + (ArrivalTransition != null ? "." + ArrivalTransition : "") : "")
            + (ApproachType != null ? $", approach {ApproachType} {ApproachRunway}" : "");

        // The world-map plan, which we can read from disk: the game mirrors the filed plan into
        // %AppData%\Microsoft Flight Simulator*\MISSIONS\Custom\CustomFlight\CUSTOMFLIGHT.PLN
        // (Store app: %LocalAppData%, same relative path under the Packages folder).
        static readonly string[] SimPlanPaths =
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalState", "MISSIONS", "Custom", "CustomFlight", "CUSTOMFLIGHT.PLN"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft Flight Simulator 2024", "MISSIONS", "Custom", "CustomFlight", "CUSTOMFLIGHT.PLN"),
        };

        /// <summary>
        /// When both candidate files exist, the most recently written one wins. When neither
        /// exists, the first path is still returned so the caller's File.Exists check fails and
        /// logs both paths.
        /// </summary>
        public static string SimPlanPath =>
            SimPlanPaths.Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
            ?? SimPlanPaths[0];

        public static ExternalFlightPlan LoadSimPlan(Action<string> log)
        {
            string path = SimPlanPath;
            if (!File.Exists(path))
            {
                log($"No MSFS world-map flight plan found ({string.Join(" or ", SimPlanPaths)}).");
                return null;
            }
            log($"MSFS world-map plan: {path}");
            try
            {
                // The .pln elements carry no namespace, so names are matched with the empty
                // namespace.
                XNamespace ns = "";
                var fp = XDocument.Load(path).Root?.Element(ns + "FlightPlan.FlightPlan");
                if (fp == null) { log("MSFS flight plan file has no FlightPlan section."); return null; }
                var p = new ExternalFlightPlan
                {
                    Source = $"MSFS world map (saved {File.GetLastWriteTime(path):g})",
                    DepartureIcao = fp.Element(ns + "DepartureID")?.Value.Trim().ToUpperInvariant(),
                    DestinationIcao = fp.Element(ns + "DestinationID")?.Value.Trim().ToUpperInvariant(),
                };
                // A zero, negative or unparseable altitude leaves CruiseAltFt null rather than 0.
                if (double.TryParse(fp.Element(ns + "CruisingAlt")?.Value, NumberStyles.Float, Inv, out double alt)
                    && alt > 0) p.CruiseAltFt = alt;

                // Arrival runway (e.g. "27" + "Left" -> "27L").
                var arr = fp.Element(ns + "ArrivalDetails");
                string rwyNum = arr?.Element(ns + "RunwayNumberFP")?.Value.Trim();
                if (!string.IsNullOrEmpty(rwyNum))
                    p.ArrivalRunway = FormatRunway(rwyNum, arr.Element(ns + "RunwayDesignatorFP")?.Value.Trim());
                // Filed arrival procedure + transition (e.g. "TUNED2K" "CLOWR").
                p.Arrival = NullIfEmpty(arr?.Element(ns + "ArrivalFP")?.Value);
                // The transition is kept separately and is null when none is filed. ToString shows
                // it as "ARRIVAL.TRANSITION".
                p.ArrivalTransition = NullIfEmpty(arr?.Element(ns + "TransitionFP")?.Value);
                // Filed departure procedure (COUGR3M etc.).
                p.Departure = NullIfEmpty(fp.Element(ns + "DepartureDetails")?.Element(ns + "DepartureFP")?.Value);
                // Filed departure runway (LEFT->L, RIGHT->R per SimpleTypes.FSRunwayDesignator).
                var dep = fp.Element(ns + "DepartureDetails");
                string depNum = dep?.Element(ns + "RunwayNumberFP")?.Value.Trim();
                if (!string.IsNullOrEmpty(depNum))
                    p.DepartureRunway = FormatRunway(depNum, dep.Element(ns + "RunwayDesignatorFP")?.Value.Trim());
                // Filed approach type (ILS Z etc.) alongside the runway.
                var app = fp.Element(ns + "ApproachDetails");
                p.ApproachType = NullIfEmpty(app?.Element(ns + "ApproachTypeFP")?.Value);
                string appRwyNum = app?.Element(ns + "RunwayNumberFP")?.Value.Trim();
                if (!string.IsNullOrEmpty(appRwyNum))
                    p.ApproachRunway = FormatRunway(appRwyNum, app.Element(ns + "RunwayDesignatorFP")?.Value.Trim());
                // The approach runway stands in when the plan carries no arrival runway.
                if (p.ArrivalRunway == null) p.ArrivalRunway = p.ApproachRunway;
                foreach (var wp in fp.Elements(ns + "ATCWaypoint"))
                {
                    // Airport entries are skipped so Fixes holds only enroute points. The match
                    // ignores case.
                    if (string.Equals(wp.Element(ns + "ATCWaypointType")?.Value, "Airport", StringComparison.OrdinalIgnoreCase))
                        continue;   // departure / destination airport itself
                    // Name falls back in order: ICAOIdent, then the waypoint's id attribute, then
                    // "WPT".
                    string name = wp.Element(ns + "ICAO")?.Element(ns + "ICAOIdent")?.Value.Trim() ?? (string)wp.Attribute("id") ?? "WPT";
                    string region = wp.Element(ns + "ICAO")?.Element(ns + "ICAORegion")?.Value.Trim();
                    var pos = ParseWorldPosition(wp.Element(ns + "WorldPosition")?.Value);
                    p.Fixes.Add(pos == null
                        ? new Fix { Name = name, Region = region, NeedsLookup = true }
                        : new Fix { Name = name, Region = region, Lat = pos.Value.lat, Lon = pos.Value.lon });
                }
                // Fixes keep the file's ATCWaypoint order.
                return p;
            }
            catch (Exception e) { log("Couldn't read the MSFS flight plan: " + e.Message); return null; }
        }

        // Normalizes an empty/whitespace string (how the empty XML element reads) to a real null,
        // and upper-cases what's there.
        static string NullIfEmpty(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim().ToUpperInvariant();

        // "27"+"LEFT" -> "27L", "25"+"RIGHT" -> "25R", "18"+"CENTER" -> "18C" -- the
        // SimpleTypes.FSRunwayDesignator values the .pln actually uses. Runway numbers are
        // zero-padded to two digits ("07"). Anything not parseable to a 1-36 runway number
        // is returned as-is.
        static string FormatRunway(string number, string designator)
        {
            // Numbers 1-36 are zero-padded, e.g. "7" -> "07". Anything else, such as "0", "37" or
            // non-numeric text, passes through unchanged.
            string num = int.TryParse(number, out int n) && n >= 1 && n <= 36 ? n.ToString("D2") : number;
            // A null or unrecognised designator adds no suffix, e.g. "27" + "NONE" -> "27".
            switch ((designator ?? "").ToUpperInvariant())
            {
                case "LEFT": return num + "L";
                case "RIGHT": return num + "R";
                case "CENTER": return num + "C";
                default: return num;
            }
        }

        // SimConnect world positions look like: N47° 26' 9.20", W122° 21' 17.98", +000221.20
        static readonly Regex WorldPos = new Regex(
            @"([NS])(\d+)\D+(\d+)'\s*([\d.]+)""\s*,\s*([EW])(\d+)\D+(\d+)'\s*([\d.]+)""",
            RegexOptions.Compiled);
        static (double lat, double lon)? ParseWorldPosition(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var m = WorldPos.Match(s);
            // Dms reads groups g, g+1 and g+2 as degrees, minutes and seconds, e.g. 47° 26' 9.20"
            // -> 47 + 26/60 + 9.20/3600 ≈ 47.4359. It is only called after the Success check
            // below, so a failed match never reaches double.Parse.
            double Dms(int g) => double.Parse(m.Groups[g].Value, Inv) + double.Parse(m.Groups[g + 1].Value, Inv) / 60
                                        + double.Parse(m.Groups[g + 2].Value, Inv) / 3600;
            // A string that doesn't match the pattern gives null, so the caller marks the fix
            // NeedsLookup instead of giving it a position of 0,0.
            if (!m.Success) return null;
            // The hemisphere letter sets the sign: S gives a negative latitude, and W gives a
            // negative longitude on the next line. The altitude after the second comma is ignored.
            double lat = Dms(2) * (m.Groups[1].Value == "S" ? -1 : 1);
            double lon = Dms(6) * (m.Groups[5].Value == "W" ? -1 : 1);
            return (lat, lon);
        }

        // SimBrief -- fetches the user's latest generated plan: route, fixes and cruise level. MISAVIA_SIMBRIEF (in the environment) overrides the server.
        public static ExternalFlightPlan LoadSimBrief(string username, Action<string> log)
        {
            try
            {
                // Tls12 is OR-ed into the protocol flags, so protocols already enabled stay
                // enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                string xml;
                using (var wc = new WebClient())
                    xml = wc.DownloadString((Environment.GetEnvironmentVariable("MISAVIA_SIMBRIEF") ?? "https://www.simbrief.com").TrimEnd('/') + "/api/xml.fetcher.php?username="
                                            + Uri.EscapeDataString(username));
                var doc = XDocument.Parse(xml).Root;
                if (doc == null) { log("SimBrief returned an empty plan."); return null; }

                var p = new ExternalFlightPlan
                {
                    Source = "SimBrief",
                    DepartureIcao = doc.Element("origin")?.Element("icao_code")?.Value.Trim().ToUpperInvariant(),
                    DestinationIcao = doc.Element("destination")?.Element("icao_code")?.Value.Trim().ToUpperInvariant(),
                };
                // The planned runway at the destination -- e.g. "22L".
                string rwy = doc.Element("destination")?.Element("plan_rwy")?.Value.Trim();
                if (!string.IsNullOrEmpty(rwy)) p.ArrivalRunway = rwy.ToUpperInvariant();
                // Planned departure runway at the origin -- same shape as ArrivalRunway.
                string depRwy = doc.Element("origin")?.Element("plan_rwy")?.Value.Trim();
                if (!string.IsNullOrEmpty(depRwy)) p.DepartureRunway = depRwy.ToUpperInvariant();
                // initial_altitude is the cruise value taken here. As with the world-map plan, a
                // value that isn't positive leaves CruiseAltFt null.
                if (double.TryParse(doc.Element("general")?.Element("initial_altitude")?.Value,
                                    NumberStyles.Float, Inv, out double alt) && alt > 0) p.CruiseAltFt = alt;
                foreach (var fix in doc.Element("navlog")?.Elements("fix") ?? Enumerable.Empty<XElement>())
                {
                    string type = fix.Element("type")?.Value.Trim();
                    string ident = fix.Element("ident")?.Value.Trim();
                    // TOC and TOD are climb and descent markers, not fixes to fly, so they are
                    // dropped along with airports.
                    if (type == "apt" || ident == "TOC" || ident == "TOD") continue;   // airports / climb-descent markers
                    // Navlog fixes missing either coordinate are dropped silently. Unlike the
                    // world-map plan, none are kept with NeedsLookup.
                    if (double.TryParse(fix.Element("pos_lat")?.Value, NumberStyles.Float, Inv, out double lat)
                        && double.TryParse(fix.Element("pos_long")?.Value, NumberStyles.Float, Inv, out double lon))
                        p.Fixes.Add(new Fix { Name = ident ?? "WPT", Lat = lat, Lon = lon });
                }
                // The destination check comes after parsing, so a reply with no destination
                // returns null even if fixes were read.
                if (string.IsNullOrEmpty(p.DestinationIcao)) { log("SimBrief plan has no destination -- check the username has a generated flight plan."); return null; }
                return p;
            }
            catch (Exception e) { log("Couldn't load the SimBrief plan: " + e.Message); return null; }
        }

    }
}
