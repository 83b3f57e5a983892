using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MSFS.AutoPilot
{
    /// <summary>
    /// The ATC exchange for a flight: each transmission is a text with the station and the voice
    /// it is spoken in; this class only produces the text. A flight passes fixed breakpoints —
    /// handoff to departure eight hundred feet above the departure field, the inbound call within
    /// fifteen miles, the landing clearance on final or within five — and each call quotes the
    /// flight's own numbers (runway, wind, distance).
    /// </summary>
    public sealed class AtcController
    {
        // Readback voices, in the web UI's catalogue ids.
        private const string PilotVoice = "am_echo", GroundVoice = "am_michael",
            TowerVoice = "af_bella", DepartureVoice = "bm_george";

        // Breakpoints above the departure field / ahead of arrival.
        private const double HandoffHeightFt = 800, InboundNm = 15, LandingCallNm = 5;

        private enum Stage { Off, Departing, Climbing, Cruise, Inbound, ClearedToLand, Rollout, Done }

        private string _callsign = "Misavia";
        private Stage _stage = Stage.Off;
        private RunwayInfo _departure, _landing;
        private bool _sameAirport, _wentAround, _sawFinal;

        // Frequency types in RunwayInfo.Frequencies.
        private const int FreqGround = 5, FreqApproach = 8, FreqDeparture = 9;

        /// <summary>Start the exchange for a departure off [departure] and an arrival at
        /// [landing]. The same airport both ends is a circuit.</summary>
        public void Begin(RunwayInfo departure, RunwayInfo landing, string callsign, bool airborne)
        {
            // Go-around state from a previous flight must not carry into this one.
            _wentAround = _sawFinal = false;
            _departure = departure;
            _landing = landing;
            _callsign = SpokenCallsign(callsign);
            // A circuit needs both runways present with the same ICAO code.
            _sameAirport = departure != null && landing != null
                           && departure.AirportIcao == landing.AirportIcao;
            // A flight already airborne skips the departure handoff and starts at cruise.
            _stage = airborne ? Stage.Cruise : Stage.Departing;
        }

        /// <summary>Go silent (flight ended or superseded): no new transmissions are generated.</summary>
        public void Stop() => _stage = Stage.Off;

        /// <summary>A runway's own tower answers a tune-up: it has a tower frequency, isn't a
        /// helipad and its surface isn't type 2.</summary>
        public static bool Towered(RunwayInfo r) =>
            r != null && r.TowerMhz > 0 && !r.IsHelipad && r.Surface != 2;

        // --- frequencies --------------------------------------------------------------
        // The lowest MHz of a type on the runway's list; none means 0.

        public static double FrequencyFor(RunwayInfo r, int type)
        {
            var f = r?.Frequencies;
            // Non-positive entries are ignored, so 0 always means "none of this type".
            return f == null ? 0
                : f.Where(x => x.Type == type && x.Mhz > 0).OrderBy(x => x.Mhz)
                   .Select(x => x.Mhz).FirstOrDefault();
        }

        /// <summary>A frequency list without a ground frequency: the tower handles the surface.</summary>
        private static bool TowerDoesGround(RunwayInfo r) =>
            r?.Frequencies != null && r.Frequencies.Count > 0 && FrequencyFor(r, FreqGround) <= 0;

        private static double GroundMhz(RunwayInfo r) =>
            TowerDoesGround(r) ? r.TowerMhz : FrequencyFor(r, FreqGround);

        /// <summary>Name and voice of the surface-movement controller a field actually has.</summary>
        private static string GroundName(RunwayInfo r) =>
            Facility(r) + (TowerDoesGround(r) ? " Tower" : " Ground");

        private static string GroundVoiceFor(RunwayInfo r) =>
            TowerDoesGround(r) ? TowerVoice : GroundVoice;

        /// <summary>The ground/tower station for a field: a tower that does its own ground reads
        /// as the tower.</summary>
        private static string GroundStation(RunwayInfo r) =>
            TowerDoesGround(r) ? "TOWER" : "GROUND";

        /// <summary>The frequency to hand an airborne flight to for [departure]: its departure
        /// frequency, else its approach frequency.</summary>
        public static double DepartureMhz(RunwayInfo r)
        {
            var f = FrequencyFor(r, FreqDeparture);
            // When a field lists neither type, this is 0.
            return f > 0 ? f : FrequencyFor(r, FreqApproach);
        }

        /// <summary>A frequency as a controller reads it: 118.30 → "one one eight point three"
        /// (trailing zeros dropped).</summary>
        public static string SpokenFrequency(double mhz)
        {
            // The invariant culture keeps '.' as the separator. Three decimals are kept before
            // trimming: 121.725 → "one two one point seven two five".
            var parts = mhz.ToString("0.000", CultureInfo.InvariantCulture).Split('.');
            string tail = parts[1].TrimEnd('0');
            // A whole-number frequency still says a decimal: 118.000 → "one one eight point zero".
            if (tail.Length == 0) tail = "0";
            return SpokenDigits(parts[0]) + " point " + SpokenDigits(tail);
        }

        /// <summary>
        /// A missing frequency (0) leaves the call without one, instead of reading "zero point
        /// zero".
        /// </summary>
        private static string On(double mhz) => mhz > 0 ? ", " + SpokenFrequency(mhz) : "";

        /// <summary>A transmission with the COM frequency it's spoken on (0 = no mapping).</summary>
        private static AtcCall Tuned(AtcCall call, double mhz)
        {
            call.TuneMhz = mhz;
            return call;
        }

        /// <summary>Takeoff clearance from the departure runway's tower: request, clearance with
        /// the wind, read-back; the first call is tuned to the tower.</summary>
        public List<AtcCall> TakeoffClearance(double windDirTrue, double windKt, bool spokenRequest = true)
        {
            var calls = new List<AtcCall>();
            // No tower at the departure runway: nothing to say.
            if (!Towered(_departure)) return calls;
            // Spoken the way pilots and controllers say it — digits singly, "left"/"right".
            var runway = SpokenRunway(_departure.Name);
            string tower = Facility(_departure) + " Tower";
            var c = Pilot(tower + ", " + _callsign + ", ready for departure, runway " + runway + ".");
            if (spokenRequest) calls.Add(c);
            calls.Add(new AtcCall {
                Station = "TOWER", Voice = TowerVoice,
                Text = _callsign + ", " + tower + ", "
                       + SpokenWind(_departure, windDirTrue, windKt) + ", runway " + runway + ", cleared for takeoff." });
            calls.Add(new AtcCall { Station = "PILOT", Voice = PilotVoice,
                Text = "Cleared for takeoff, runway " + runway + ", " + _callsign + "." });
            // calls[0] is the pilot's request when it is spoken, else the tower's clearance.
            // Either way, the first call tunes the radio.
            calls[0].TuneMhz = _departure.TowerMhz;
            return calls;
        }

        /// <summary>Taxi to a runway: request with where we are (gate), clearance with the route
        /// and any runways to cross, read-back.</summary>
        public static List<AtcCall> TaxiCalls(RunwayInfo airport, string runway,
            IList<string> via, IList<string> crossings, string gate, string callsign,
            bool spokenRequest = true)
        {
            var calls = new List<AtcCall>();
            if (!Towered(airport)) return calls;
            string me = SpokenCallsign(callsign), facility = GroundName(airport);
            var rwy = SpokenRunway(runway);
            string route = via != null && via.Count > 0
                ? "taxi via " + string.Join(", ", via.Select(SpokenTaxiway)) : "taxi to the runway";
            string cross = crossings != null && crossings.Count > 0
                ? ", cross runway " + string.Join(", and runway ", crossings.Select(SpokenRunway)) : "";
            string at = string.IsNullOrWhiteSpace(gate) ? "" : "at " + SpokenGate(gate) + ", ";
            if (spokenRequest)
                calls.Add(Pilot(facility + ", " + me + ", " + at + "ready to taxi."));
            calls.Add(new AtcCall { Station = GroundStation(airport), Voice = GroundVoiceFor(airport),
                Text = me + ", " + facility + ", runway " + rwy + ", " + route + cross
                       + ", hold short of runway " + rwy + "." });
            // The read-back repeats the route and crossings but not the runway twice.
            var rb = (via != null && via.Count > 0
                ? "via " + string.Join(", ", via.Select(SpokenTaxiway)) : "to the runway") + cross;
            calls.Add(new AtcCall { Station = "PILOT", Voice = PilotVoice,
                Text = "Runway " + rwy + ", " + rb + ", hold short, " + me + "." });
            // The same rule as takeoff: whichever call comes first carries the ground or tower
            // frequency.
            calls[0].TuneMhz = GroundMhz(airport);
            return calls;
        }

        /// <summary>Pushback: request, approval with "advise ready to taxi", read-back.</summary>
        public static List<AtcCall> PushbackCalls(RunwayInfo airport, string callsign)
        {
            var calls = new List<AtcCall>();
            if (!Towered(airport)) return calls;
            string me = SpokenCallsign(callsign), facility = GroundName(airport);
            // Pushback has no optional request, so the pilot's call always carries the tune.
            calls.Add(Tuned(Pilot(facility + ", " + me + ", unable to taxi, request pushback."), GroundMhz(airport)));
            calls.Add(new AtcCall { Station = GroundStation(airport), Voice = GroundVoiceFor(airport),
                Text = me + ", " + facility + ", pushback approved, advise ready to taxi." });
            calls.Add(Pilot("Pushback approved, " + me + "."));
            return calls;
        }

        /// <summary>Line up and wait.</summary>
        public static List<AtcCall> LineUpCalls(RunwayInfo runway, string callsign, bool spokenRequest = true)
        {
            var calls = new List<AtcCall>();
            if (!Towered(runway)) return calls;
            string me = SpokenCallsign(callsign), tower = Facility(runway) + " Tower";
            var rw = SpokenRunway(runway.Name);
            // A field with its own ground frequency: ground hands the flight to the tower first.
            if (!TowerDoesGround(runway) && FrequencyFor(runway, FreqGround) > 0)
            {
                calls.Add(Tuned(new AtcCall { Station = "GROUND", Voice = GroundVoice,
                    Text = me + ", contact " + tower + On(runway.TowerMhz) + "." }, FrequencyFor(runway, FreqGround)));
                calls.Add(Pilot("Over to " + tower + On(runway.TowerMhz) + ", " + me + "."));
            }
            // The line-up exchange is tuned to the tower from its first call.
            int lineupStart = calls.Count;
            if (spokenRequest)
                calls.Add(Pilot(tower + ", " + me + ", holding short runway " + rw + ", ready."));
            calls.Add(new AtcCall { Station = "TOWER", Voice = TowerVoice,
                Text = me + ", " + tower + ", runway " + rw + ", line up and wait." });
            calls.Add(Pilot("Line up and wait, runway " + rw + ", " + me + "."));
            // lineupStart skips any ground hand-off calls, so the tower frequency is set on the
            // first tower-exchange call.
            calls[lineupStart].TuneMhz = runway.TowerMhz;
            return calls;
        }

        /// <summary>The controller's "say again" — which station the standing request was with.</summary>
        public static AtcCall SayAgain(AtcRequest pending, string callsign) =>
            pending == AtcRequest.Taxi
                ? Atc("GROUND", GroundVoice, SpokenCallsign(callsign) + ", say again.")
                : Atc("TOWER", TowerVoice, SpokenCallsign(callsign) + ", say again.");

        /// <summary>Did a spoken reply answer this request? Tower traffic (line up, depart) always
        /// carries "line up"/"hold short"/"ready"/"departure"; taxi calls carry "taxi" (and not the
        /// tower's verbs). One transmission, whole words only.</summary>
        public static bool Matches(AtcRequest pending, string heard)
        {
            // Padding with spaces lets the whole-word tests match at the start and end.
            // Punctuation becomes a space.
            string t = " " + new string((heard ?? "").ToLowerInvariant()
                .Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray()) + " ";
            bool has(string w) => t.Contains(" " + w + " ");
            bool taxiWord = has("taxi");
            switch (pending)
            {
                case AtcRequest.Taxi: return taxiWord;
                case AtcRequest.LineUp:
                    // A reply mentioning "taxi" is never taken for a tower request, even if it
                    // also says "ready".
                    return !taxiWord && (t.Contains(" line up ") || has("lineup")
                        || t.Contains(" holding short ") || t.Contains(" hold short ") || has("ready"));
                case AtcRequest.Takeoff:
                    return !taxiWord && (has("departure") || has("takeoff") || t.Contains(" take off ") || has("ready"));
                default: return false;
            }
        }

        /// <returns>A number 0–49 as it's spoken: "12" → "twelve", "45" → "forty five".</returns>
        public static string NumberWords(int n)
        {
            if (n < 10) return Digit[n];
            if (n < 20) return Teens[n - 10];
            // Valid only for 0–49, since Tens stops at forty. A trailing nine is said "nine" here,
            // because Digit holds "niner" for digit-by-digit reading: 29 → "twenty nine".
            return Tens[n / 10] + (n % 10 == 0 ? "" : " " + (n % 10 == 9 ? "nine" : Digit[n % 10]));
        }

        // --- air work: heading / altitude queries over the radio ------------------------

        private static readonly Dictionary<string, int> DigitWords = new Dictionary<string, int>
        {
            ["zero"] = 0, ["one"] = 1, ["two"] = 2, ["three"] = 3, ["four"] = 4,
            ["five"] = 5, ["six"] = 6, ["seven"] = 7, ["eight"] = 8, ["nine"] = 9, ["niner"] = 9
        };
        private static readonly string[] Teens = { "ten", "eleven", "twelve", "thirteen", "fourteen",
            "fifteen", "sixteen", "seventeen", "eighteen", "nineteen" };
        private static readonly string[] Tens = { "", "", "twenty", "thirty", "forty" };
        private static readonly string[] Digit = { "zero", "one", "two", "three", "four",
            "five", "six", "seven", "eight", "niner" };
        private static readonly string[] Phonetic = { "Alpha", "Bravo", "Charlie", "Delta", "Echo",
            "Foxtrot", "Golf", "Hotel", "India", "Juliett", "Kilo", "Lima", "Mike", "November",
            "Oscar", "Papa", "Quebec", "Romeo", "Sierra", "Tango", "Uniform", "Victor",
            "Whiskey", "X-ray", "Yankee", "Zulu" };

        /// <summary>What did the pilot ask of us? One STT transmission may carry a heading change,
        /// an altitude change, or simply release us ("resume"). Whole words only; returns null
        /// when nothing intelligible was asked (or a value is out of range).</summary>
        public static AirRequest ParseAir(string heard)
        {
            var words = new string(
                (heard ?? "").ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : ' ')
                .ToArray()).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            // [count] digits at [at]: one digit run of exactly that length ("270"), or that many
            // digit words ("two" "seven" "zero"); -1 when neither is there.
            int ReadDigits(int at, int count, out int used)
            {
                used = 0;
                // A numeral must have exactly count digits. "27" for a heading falls through to
                // word reading and gives −1.
                if (at < words.Count && words[at].All(char.IsDigit) && words[at].Length == count)
                { used = 1; return int.Parse(words[at], CultureInfo.InvariantCulture); }
                int n = 0;
                for (int i = 0; i < count; i++)
                {
                    int d;
                    if (at + i >= words.Count || !DigitWords.TryGetValue(words[at + i], out d)) return -1;
                    n = n * 10 + d;
                }
                used = count;
                return n;
            }

            var r = new AirRequest();
            // "resume" or "own navigation" outranks any heading or altitude in the same
            // transmission.
            if (words.Contains("resume") || (words.Contains("own") && words.Contains("navigation")))
            { r.Resume = true; return r; }
            int h = words.IndexOf("heading");
            if (h >= 0)
            {
                int v = ReadDigits(h + 1, 3, out _);
                // An unreadable heading (−1) or one outside 1–360 rejects the request.
                if (v < 1 || v > 360) return null;
                r.HeadingMag = v;
            }
            int fl = words.IndexOf("level");
            // fl > 0 makes words[fl - 1] safe to read.
            if (fl > 0 && words[fl - 1] == "flight")
            {
                int v = ReadDigits(fl + 1, 3, out _);
                // Flight levels under 10 are rejected. FL350 → 35000 ft.
                if (v < 10) return null;
                r.AltitudeFt = v * 100;
                r.FlightLevel = true;
            }
            else
            {
                int th = words.IndexOf("thousand");
                if (th > 0)
                {
                    int k = -1;
                    // A tens word two back counts only when it's clear of the heading's digits.
                    bool numeralWord = th >= 2 && (h < 0 || th - 2 > h + 3);
                    // k is the thousands: "one five thousand" → 15, "fifteen thousand" → 15,
                    // "twenty thousand" → 20, "12 thousand" → 12.
                    if (DigitWords.ContainsKey(words[th - 1])) {
                        k = DigitWords[words[th - 1]];
                        if (numeralWord && DigitWords.ContainsKey(words[th - 2]))
                            k += DigitWords[words[th - 2]] * 10;
                        else if (numeralWord && Tens.Contains(words[th - 2]) && words[th - 2] != "")
                            k += Array.IndexOf(Tens, words[th - 2]) * 10;
                    }
                    else if (Teens.Contains(words[th - 1])) k = 10 + Array.IndexOf(Teens, words[th - 1]);
                    else if (Tens.Contains(words[th - 1]) && words[th - 1] != "")
                        k = Array.IndexOf(Tens, words[th - 1]) * 10;
                    else if (words[th - 1].All(char.IsDigit)) k = int.Parse(words[th - 1], CultureInfo.InvariantCulture);
                    // An unrecognised word before "thousand", or zero thousand, makes the whole
                    // request unintelligible.
                    if (k <= 0) return null;
                    int hh = 0, n;
                    // "two thousand five hundred": the digit before "hundred" gives the hundreds.
                    if (words.IndexOf("hundred", th) == th + 2 && DigitWords.TryGetValue(words[th + 1], out n))
                        hh = n;
                    r.AltitudeFt = k * 1000 + hh * 100;
                }
            }
            // A transmission with neither a heading nor an altitude counts as not understood.
            return r.HeadingMag == null && r.AltitudeFt == null ? null : r;
        }

        /// <summary>An altitude as controllers say it: 4500 → "four thousand five hundred",
        /// 7000 → "seven thousand". Flight levels are the hundreds digits: "flight level three five zero".</summary>
        public static string SpokenAltitude(int ft, bool flightLevel)
        {
            // The flight level is the feet divided by 100: 35000 → "flight level three five zero".
            if (flightLevel) return "flight level " + SpokenDigits((ft / 100).ToString(CultureInfo.InvariantCulture));
            int k = ft / 1000, h = ft % 1000 / 100;
            string t = k > 0 ? SpokenDigits(k.ToString(CultureInfo.InvariantCulture)) + " thousand" : "";
            // Hundreds use Digit, so 900 reads "niner hundred". Below 100 ft the result is empty.
            if (h > 0) t += (t.Length > 0 ? " " : "") + Digit[h] + " hundred";
            return t;
        }

        /// <summary>The controller a flight is talking to right now, or false without one (off the
        /// field, or no towered field involved).</summary>
        public bool CurrentStation(out string station, out string voice)
        {
            station = voice = null;
            switch (_stage)
            {
                case Stage.Departing:
                    if (!Towered(_departure)) return false;
                    station = "TOWER"; voice = TowerVoice; return true;
                case Stage.Climbing: case Stage.Cruise:
                    if (!Towered(_departure) && !Towered(_landing)) return false;
                    // A circuit stays with the tower throughout; other flights talk to departure.
                    if (_sameAirport) { station = "TOWER"; voice = TowerVoice; }
                    else { station = "DEPARTURE"; voice = DepartureVoice; }
                    return true;
                case Stage.Inbound: case Stage.ClearedToLand:
                    if (!Towered(_landing)) return false;
                    station = "TOWER"; voice = TowerVoice; return true;
            }
            // Off, Rollout and Done have no controller for air requests.
            return false;
        }

        /// <summary>The controller's instruction for an air request and the pilot's read-back;
        /// empty when nothing is on the air right now.</summary>
        public List<AtcCall> AirReply(AirRequest r, double hdgNowMag, double altNowFt)
        {
            var calls = new List<AtcCall>();
            string station, voice;
            if (!CurrentStation(out station, out voice)) return calls;
            if (r.Resume)
            {
                calls.Add(new AtcCall { Station = station, Voice = voice,
                    Text = _callsign + ", resume own navigation." });
                calls.Add(Pilot("Resume own navigation, " + _callsign + "."));
                return calls;
            }
            var parts = new List<string>();
            if (r.HeadingMag != null)
            {
                // This gives the signed shortest turn, if NormalizeDeg wraps into 0–360. For
                // example, asking for 010 while on 350 gives 10 − 350 + 180 = −160 → 200 → +20, a
                // right turn.
                double diff = GeoMath.NormalizeDeg((double)r.HeadingMag - hdgNowMag + 180) - 180;
                // A change under five degrees is read as "fly heading", not as a turn.
                string d = Math.Abs(diff) < 5 ? "fly" : diff > 0 ? "turn right" : "turn left";
                parts.Add(d + " heading " + SpokenDigits(((int)r.HeadingMag).ToString("000", CultureInfo.InvariantCulture)));
            }
            if (r.AltitudeFt != null)
            {
                // Within 200 ft of the asked altitude the instruction is "maintain" rather than a
                // climb or descent.
                string d = Math.Abs((double)r.AltitudeFt - altNowFt) < 200 ? "maintain"
                         : (double)r.AltitudeFt > altNowFt ? "climb and maintain" : "descend and maintain";
                parts.Add(d + " " + SpokenAltitude((int)r.AltitudeFt, r.FlightLevel));
            }
            string said = string.Join(", ", parts);
            calls.Add(new AtcCall { Station = station, Voice = voice,
                Text = _callsign + ", " + said + "." });
            // The read-back repeats the controller's instruction with its first letter
            // capitalised. It relies on parts being non-empty.
            calls.Add(Pilot(char.ToUpperInvariant(said[0]) + said.Substring(1) + ", " + _callsign + "."));
            return calls;
        }

        /// <summary>The request can't be granted: "unable" from the controller, "roger" back.
        /// Empty when nothing is on the air.</summary>
        public List<AtcCall> AirUnable()
        {
            var calls = new List<AtcCall>();
            string station, voice;
            if (!CurrentStation(out station, out voice)) return calls;
            calls.Add(new AtcCall { Station = station, Voice = voice, Text = _callsign + ", unable." });
            calls.Add(new AtcCall { Station = "PILOT", Voice = PilotVoice,
                Text = "Roger, " + _callsign + "." });
            return calls;
        }

        /// <summary>The request wasn't understood: "say again" from the controller, no read-back.
        /// Empty when nothing is on the air.</summary>
        public List<AtcCall> AirSayAgain()
        {
            var calls = new List<AtcCall>();
            string station, voice;
            if (CurrentStation(out station, out voice))
                calls.Add(new AtcCall { Station = station, Voice = voice, Text = _callsign + ", say again." });
            return calls;
        }

        /// <summary>One step of the exchange, to be called about once a second with the flight's
        /// own numbers (position, phase, wind). Transmissions are generated as the flight reaches
        /// each breakpoint, not scheduled ahead.</summary>
        public List<AtcCall> Tick(AtcSnapshot s, RunwayInfo landing)
        {
            var calls = new List<AtcCall>();
            if (_stage == Stage.Off || _stage == Stage.Done) return calls;
            // A newly given landing runway replaces the one from Begin for this and later ticks.
            if (landing != null) _landing = landing;
            bool towered = Towered(_landing);
            // Without a landing runway the distance is infinite, so the inbound and landing-call
            // tests never pass.
            double nmLanding = _landing == null ? double.MaxValue
                : GeoMath.DistanceNm(s.Lat, s.Lon, _landing.ThresholdLat, _landing.ThresholdLon);

            switch (_stage)
            {
                case Stage.Departing:
                    // Airborne, enroute and past the handoff height above the departure field: a
                    // circuit is told to report final; otherwise the tower hands the flight to
                    // departure, or just releases it when the field lists no departure frequency.
                    if (!s.OnGround && s.Phase == FlightPhase.Enroute
                        && s.AltitudeFt - (_departure?.ElevationFt ?? 0) >= HandoffHeightFt)
                    {
                        if (Towered(_departure))
                        {
                            if (_sameAirport)
                            {
                                calls.Add(new AtcCall { Station = "TOWER", Voice = TowerVoice,
                                    Text = _callsign + ", report final, runway " + SpokenRunway(_landing?.Name) + "." });
                                calls.Add(Pilot("Report final, " + _callsign + "."));
                            }
                            else
                            {
                                string dep = Facility(_departure) + " Departure";
                                double depMhz = DepartureMhz(_departure);
                                // A field that lists frequencies but none for departure or
                                // approach just releases the flight. With no list at all, the
                                // handoff is still made, without a frequency.
                                if (_departure.Frequencies != null && _departure.Frequencies.Count > 0 && depMhz <= 0)
                                {
                                    calls.Add(new AtcCall { Station = "TOWER", Voice = TowerVoice,
                                        Text = _callsign + ", frequency change approved, good day." });
                                    calls.Add(Pilot("Frequency change approved, " + _callsign + ", good day."));
                                }
                                else
                                {
                                    calls.Add(new AtcCall { Station = "TOWER", Voice = TowerVoice,
                                        Text = _callsign + ", contact " + dep + On(depMhz) + ", good day." });
                                    calls.Add(Pilot("Over to " + dep + On(depMhz) + ", " + _callsign + ", good day."));
                                    calls.Add(Tuned(new AtcCall { Station = "PILOT", Voice = PilotVoice,
                                        Text = dep + ", " + _callsign + ", with you, climbing." }, depMhz));
                                    calls.Add(new AtcCall { Station = "DEPARTURE", Voice = DepartureVoice,
                                        Text = _callsign + ", " + dep + ", radar contact, proceed on course." });
                                    calls.Add(Pilot("On course, " + _callsign + "."));
                                }
                            }
                        }
                        // The stage advances past the handoff height even when no tower spoke, so
                        // the handoff is never repeated.
                        _stage = Stage.Climbing;
                    }
                    break;

                case Stage.Climbing:
                case Stage.Cruise:
                    // A circuit is cleared on final; any other flight calls the arrival tower
                    // inside the inbound distance.
                    if (towered)
                    {
                        if (_sameAirport && s.Phase == FlightPhase.FinalApproach)
                        {
                            ClearToLand(calls, s, callFinal: true);
                        }
                        else if (!_sameAirport && nmLanding <= InboundNm && !s.OnGround)
                        {
                            string arr = Facility(_landing) + " Tower";
                            string rw = SpokenRunway(_landing.Name);
                            calls.Add(Tuned(new AtcCall { Station = "PILOT", Voice = PilotVoice,
                                Text = arr + ", " + _callsign + ", " + SpokenWhole(Math.Max(1, Math.Round(nmLanding)))
                                       + " miles out, inbound for runway " + rw + "." }, _landing.TowerMhz));
                            calls.Add(new AtcCall { Station = "TOWER", Voice = TowerVoice,
                                Text = _callsign + ", " + arr + ", continue inbound, report final, runway " + rw + "." });
                            calls.Add(Pilot("Report final, runway " + rw + ", " + _callsign + "."));
                            // Only non-circuit flights pass through Inbound here. A circuit goes
                            // straight to ClearedToLand.
                            _stage = Stage.Inbound;
                        }
                    }
                    break;

                case Stage.Inbound:
                    // Clear to land on final, or within the landing-call distance unless a
                    // go-around has already happened.
                    if (towered && !s.OnGround
                        && (s.Phase == FlightPhase.FinalApproach || !_wentAround && nmLanding <= LandingCallNm))
                    {
                        ClearToLand(calls, s, callFinal: true);
                    }
                    break;

                case Stage.ClearedToLand:
                    // Once final or flare has been seen, a later return to the enroute phase
                    // counts as a go-around.
                    if (s.Phase == FlightPhase.FinalApproach || s.Phase == FlightPhase.Flare)
                        _sawFinal = true;
                    // A go-around: back in the enroute phase after having been on final.
                    if (!s.OnGround && s.Phase == FlightPhase.Enroute && _sawFinal)
                    {
                        calls.Add(Pilot(_callsign + ", going around."));
                        string rw = SpokenRunway(_landing?.Name);
                        calls.Add(new AtcCall { Station = "TOWER", Voice = TowerVoice,
                            Text = _callsign + ", roger, report final, runway " + rw + "." });
                        _wentAround = true;
                        _sawFinal = false;
                        // After a go-around the flight is back to Inbound and is cleared again on
                        // its next final.
                        _stage = Stage.Inbound;
                        break;
                    }
                    // Down and rolling out: "exit when able", and contact ground where the field has one.
                    if (s.OnGround
                        && (s.Phase == FlightPhase.Rollout || s.Phase == FlightPhase.Done))
                    {
                        if (TowerDoesGround(_landing))
                        {
                            // No ground station: the tower keeps the flight.
                            calls.Add(new AtcCall { Station = "TOWER", Voice = TowerVoice,
                                Text = _callsign + ", welcome to " + Facility(_landing) + ", exit when able." });
                            calls.Add(Pilot("Exit when able, " + _callsign + "."));
                        }
                        else
                        {
                            // The ground frequency may be absent; then "contact Ground" is said
                            // without a number.
                            string gnd = On(FrequencyFor(_landing, FreqGround));
                            calls.Add(new AtcCall { Station = "TOWER", Voice = TowerVoice,
                                Text = _callsign + ", welcome to " + Facility(_landing)
                                       + ", exit when able, contact Ground" + gnd + "." });
                            calls.Add(Pilot("Exit when able, over to Ground" + gnd + ", " + _callsign + "."));
                        }
                        // The Rollout stage makes the welcome call happen once.
                        _stage = Stage.Rollout;
                        break;
                    }
                    break;

                case Stage.Rollout:
                    // Slow and clear of the runway: report to ground (or the tower where it
                    // handles the surface) and taxi to parking.
                    if (s.OnGround && s.GroundSpeedKt < 30 && OffRunway(s))
                    {
                        string gnd = GroundName(_landing);
                        calls.Add(Tuned(new AtcCall { Station = "PILOT", Voice = PilotVoice,
                            Text = gnd + ", " + _callsign + ", clear of the runway." }, GroundMhz(_landing)));
                        calls.Add(new AtcCall { Station = GroundStation(_landing), Voice = GroundVoiceFor(_landing),
                            Text = _callsign + ", " + gnd + ", taxi to parking." });
                        calls.Add(Pilot("Taxi to parking, " + _callsign + "."));
                        // Done ends the exchange: later ticks return nothing.
                        _stage = Stage.Done;
                    }
                    break;
            }
            return calls;
        }

        /// <summary>Distance from the runway centerline: the clear-of-the-runway test.</summary>
        private bool OffRunway(AtcSnapshot s)
        {
            // With no landing runway there is no centerline to test, so the flight counts as
            // clear.
            if (_landing == null) return true;
            // 60 minutes per degree times 6076.12 ft per minute turn degrees into feet. Longitude
            // is scaled by cos(latitude) in the next lines.
            const double m = 6076.12;                   // feet per minute of latitude
            var h = _landing.HeadingTrue * Math.PI / 180;
            double dn = (s.Lat - _landing.ThresholdLat) * 60 * m;
            double de = (s.Lon - _landing.ThresholdLon) * 60 * m * Math.Cos(_landing.ThresholdLat * Math.PI / 180);
            // This is the component of the offset perpendicular to the runway heading: its
            // cross-track distance from the centerline.
            double cross = -dn * Math.Sin(h) + de * Math.Cos(h);   // perpendicular distance
            // Width is taken as at least 100 ft, and 40 ft of shoulder is added. A 150 ft runway
            // gives 75 + 40 = 115 ft; any narrower than 100 gives 90 ft.
            return Math.Abs(cross) > Math.Max(_landing.WidthFt, 100) / 2 + 40;   // half-width + shoulder
        }

        private void ClearToLand(List<AtcCall> o, AtcSnapshot s, bool callFinal)
        {
            string rw = SpokenRunway(_landing.Name);
            if (callFinal)
                o.Add(Tuned(new AtcCall { Station = "PILOT", Voice = PilotVoice,
                    Text = Facility(_landing) + " Tower, " + _callsign + ", final, runway " + rw + "." }, _landing.TowerMhz));
            o.Add(new AtcCall { Station = "TOWER", Voice = TowerVoice,
                Text = _callsign + ", " + SpokenWind(_landing, s.WindDirTrue, s.WindKt) + ", runway " + rw + ", cleared to land." });
            o.Add(new AtcCall { Station = "PILOT", Voice = PilotVoice,
                Text = "Cleared to land, runway " + rw + ", " + _callsign + "." });
            // _sawFinal starts true only when the clearance came on final. After a clearance
            // inside five miles but before final, an enroute phase must not be taken for a
            // go-around.
            _sawFinal = s.Phase == FlightPhase.FinalApproach;
            _stage = Stage.ClearedToLand;
        }

        private static AtcCall Pilot(string text) => Atc("PILOT", PilotVoice, text);

        private static AtcCall Atc(string station, string voice, string text) =>
            new AtcCall { Station = station, Voice = voice, Text = text };

        /// <summary>Digits said singly, phonetic letters — the way controllers read identifiers.</summary>
        public static string SpokenDigits(string s)
        {
            // Non-alphanumeric characters are dropped. Each letter is indexed into Phonetic by its
            // offset from 'A'.
            return string.Join(" ", (s ?? "").Where(char.IsLetterOrDigit).Select(c =>
                char.IsDigit(c) ? Digit[c - '0'] : Phonetic[char.ToUpperInvariant(c) - 'A']));
        }

        private static string SpokenWhole(double v) => SpokenDigits(((int)v).ToString(CultureInfo.InvariantCulture));

        /// <summary>Runway designators as pilots say them over the air — "21 Left" is spoken
        /// "two one left", never the cardinal "twenty-one".</summary>
        public static string SpokenRunway(string name)
        {
            // With no runway name the call says "runway in use".
            if (string.IsNullOrWhiteSpace(name)) return "in use";
            var n = name.Trim().ToUpperInvariant();
            var digits = new string(n.TakeWhile(char.IsDigit).ToArray());
            // A name that doesn't start with digits is read out character by character.
            if (digits.Length == 0) return SpokenDigits(n);                 // odd designator: read it out
            var side = n.Substring(digits.Length);
            string s = side.StartsWith("L") ? " left" : side.StartsWith("R") ? " right" : side.StartsWith("C") ? " center" : "";
            // A single-digit designator is padded: "9L" → "09" → "zero niner left".
            return SpokenDigits(digits.PadLeft(2, '0')) + s;
        }

        /// <summary>Taxiway designator as said down the radio: digits singly, letters phonetically
        /// ("A5" → "Alpha five"); anything longer than three ASCII letters/digits reads as itself.</summary>
        public static string SpokenTaxiway(string name)
        {
            var r = (name ?? "").Trim();
            // Only short ASCII designators are spelled out, so every letter maps to a phonetic
            // word. Anything else is spoken as written.
            if (r.Length == 0 || r.Length > 3 || !r.All(c => c < 128 && char.IsLetterOrDigit(c))) return r;
            return SpokenDigits(r);
        }

        /// <summary>Gate words as pilots say them: words with digits and single letters are read
        /// out singly ("70" → "seven zero", "B" → "Bravo"); other words stay as they are.</summary>
        public static string SpokenGate(string gate) =>
            string.Join(" ", (gate ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(w => w.Any(char.IsDigit) || (w.Length == 1 && w[0] < 128 && char.IsLetter(w[0]))
                    ? SpokenDigits(new string(w.Where(c => c < 128).ToArray())) : w));

        /// <summary>"N123AB" reads back as "November one two three Alpha Bravo".</summary>
        public static string SpokenCallsign(string callsign)
        {
            var c = (callsign ?? "").Trim();
            // An empty callsign falls back to the default name.
            if (c.Length == 0) return "Misavia";
            // A callsign of letters only is said as a word: "SPEEDBIRD" → "Speedbird".
            if (c.All(char.IsLetter)) return char.ToUpperInvariant(c[0]) + c.Substring(1).ToLowerInvariant();
            int letters = c.TakeWhile(char.IsLetter).Count();
            // Three or more leading letters are said as a word before the digits: "DAL123" → "Dal
            // one two three". Shorter prefixes are spelled out: "N123AB" → "November one two three
            // Alpha Bravo".
            return letters >= 3
                ? char.ToUpperInvariant(c[0]) + c.Substring(1, letters - 1).ToLowerInvariant()
                    + " " + SpokenDigits(c.Substring(letters))
                : SpokenDigits(c);
        }

        /// <summary>The wind as the tower gives it: direction converted by the runway's magnetic
        /// offset and rounded to ten degrees, speed to the knot; under three knots "wind calm".</summary>
        public static string SpokenWind(RunwayInfo r, double dirTrue, double kt)
        {
            int kn = (int)Math.Round(kt);
            // Rounding happens before the calm test, so 2.4 kt is calm and 2.5 kt is "at three".
            if (kn < 3) return "wind calm";
            // The double modulo keeps the direction in 0–360 even when the offset makes it
            // negative.
            double dir = ((dirTrue + MagneticOffset(r)) % 360 + 360) % 360;
            // Rounding to tens can give 360 (356 → 360) or 0 (3 → 0). Zero reads as 360, so a wind
            // is never "zero zero zero".
            int q = (int)Math.Round(dir / 10) * 10;
            if (q <= 0) q = 360;                     // a northerly reads 360
            return "wind " + SpokenDigits(q.ToString("000", CultureInfo.InvariantCulture)) + " at " + SpokenWhole(kn);
        }

        /// <summary>Runway number times ten minus the runway's true heading (degrees, within ±40,
        /// else 0): the declination as the runway numbers record it.</summary>
        private static double MagneticOffset(RunwayInfo r)
        {
            string name = r?.Name ?? "";
            var nums = new string(name.TakeWhile(char.IsDigit).ToArray());
            int n;
            // Designators outside 1–36, or with no leading digits, give no offset.
            if (nums.Length == 0 || !int.TryParse(nums, out n) || n < 1 || n > 36) return 0;
            double d = n * 10 - r.HeadingTrue;
            // This wraps the difference to −180…180. Runway 36 with true heading 5 gives 355 →
            // (355 + 540) % 360 − 180 = −5.
            d = (d + 540) % 360 - 180;
            // An offset beyond ±40° suggests the name doesn't match the heading, so no correction
            // is applied.
            return Math.Abs(d) <= 40 ? d : 0;
        }

        /// <summary>The tower's name as spoken: the letter-only words of its tower name without
        /// "TWR"/"TOWER"/"ATCT"/"CTAF", or the airport's ICAO code read out when there are none.</summary>
        public static string Facility(RunwayInfo r)
        {
            var t = r?.TowerName;
            if (!string.IsNullOrWhiteSpace(t))
            {
                var words = t.Split(new[] { ' ', '-', '/' }, StringSplitOptions.RemoveEmptyEntries)
                             .Where(w => !new[] { "TWR", "TOWER", "ATCT", "CTAF" }.Contains(w.ToUpperInvariant())
                                      && w.All(char.IsLetter)).ToList();
                if (words.Count > 0)
                {
                    var sb = new StringBuilder();
                    foreach (var w in words)
                        sb.Append(sb.Length > 0 ? " " : "").Append(char.ToUpperInvariant(w[0])).Append(w.Substring(1).ToLowerInvariant());
                    return sb.ToString();
                }
            }
            // With no usable tower-name words, the ICAO code is spelled out.
            return SpokenDigits(r?.AirportIcao);
        }
    }
}
