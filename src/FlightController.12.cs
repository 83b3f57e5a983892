using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.FlightSimulator.SimConnect;

namespace MSFS.AutoPilot
{
    public sealed partial class FlightController : IDisposable
    {
        // ---------- Takeoff checklist -----------------------------------------------------------

        public enum CheckState { Pending, Active, Done, Failed, Skipped, Warning }

        public sealed class CheckItem
        {
            public string Id;
            public string Title;
            public string Explain;
            /// <summary>
            /// Every item is created without State, so it starts as Pending, the enum's first
            /// value.
            /// </summary>
            public CheckState State;
            public string Detail = "";
        }

        public List<string> PlanLines { get; private set; } = new List<string>();
        /// <summary>
        /// Lock object for state shared between threads.
        /// </summary>
        private readonly object _gate = new object();

        private readonly List<double[]> _trail = new List<double[]>();

        /// <summary>
        /// Started at construction, so the first folder retry is timed from startup.
        /// </summary>
        private readonly Stopwatch _folderRetry = Stopwatch.StartNew();

        /// <summary>
        /// The list order is the order of the flight's steps; Id is the key for a step, Title and
        /// Explain are the text shown to the pilot.
        /// </summary>
        private readonly List<CheckItem> _checklist = new List<CheckItem>
        {
            new CheckItem { Id = "walkaround", Title = "Walk-around",
                Explain = "A freshly loaded flight starts with the engine, pitot and static covers on " +
                          "and chocks under the wheels. Misavia takes them all off FIRST, while you are still " +
                          "outside, before you get into the aircraft -- as a pilot does on the walk-around. " +
                          "Leave them to Misavia: it can't see them, so one you removed yourself would go back " +
                          "on. Safety net: if the engine won't fire, the aircraft won't move or the airspeed " +
                          "stays at zero, it removes the cause. Skipped for an aircraft whose covers and " +
                          "chocks Misavia doesn't know (check them yourself before you board)." },
            new CheckItem { Id = "board", Title = "Board the aircraft",
                Explain = "After the walk-around, MSFS has you walking around outside. Misavia presses the " +
                          "sim's walk-around key (Shift+C) once you click into the sim window and gets you " +
                          "into the cockpit." },
            new CheckItem { Id = "power", Title = "Radio power",
                Explain = "ATC can't hear a dead radio. At the gate Misavia switches on ground power, then " +
                          "gives ATC a few seconds to notice you." },
            new CheckItem { Id = "pushback", Title = "Pushback",
                Explain = "Misavia calls the sim's tug and tells it which way to face: brakes off, the tug " +
                          "pushes straight back, turns the nose along the first taxiway and stops by itself. " +
                          "Then the parking brake goes on." },
            new CheckItem { Id = "engines", Title = "Engine start",
                Explain = "The aircraft's own start procedure (or the sim's auto-start), until every engine " +
                          "burns fuel steadily at idle. An airliner starts its APU first, then each engine in " +
                          "turn (about 3-4 minutes on the 737); a Cessna takes under a minute." },
            new CheckItem { Id = "clearance", Title = "Taxi clearance",
                Explain = "With the engines running, Misavia calls ground and asks to taxi (ATC window: tune " +
                          "ground, then \"Request taxi - depart straight out\"). Ground assigns the runway. With " +
                          "Misavia ATC, Misavia's own Ground gives it; skipped when ATC is off." },
            new CheckItem { Id = "taxi", Title = "Taxi",
                Explain = "Misavia follows the taxiways on the map at this aircraft's taxi speeds (a jet ~18 " +
                          "kt, a Cessna ~10 kt; slower in turns), with gentle thrust and brakes." },
            new CheckItem { Id = "hold", Title = "Hold short",
                Explain = "Stops at the hold-short line before the runway and sets the parking brake." },
            new CheckItem { Id = "lineup", Title = "Line up",
                Explain = "Onto the runway at turn speed and along the centerline until straight, then stops. Your " +
                          "\"Where to\" flight is planned again from this runway, ready for Go (which waits for the " +
                          "takeoff clearance when Follow ATC is on)." },
            new CheckItem { Id = "fly", Title = "Fly the plan",
                Explain = "Takeoff, the planned route (or the circuit) and the landing, hands-off." },
            new CheckItem { Id = "taxiin", Title = "Taxi to a gate",
                Explain = "Off the runway at the first exit ahead, then to the nearest free stand that fits " +
                          "this aircraft (an airliner gate for the 737, GA parking for small aircraft), pulling " +
                          "in slowly." },
            new CheckItem { Id = "shutdown", Title = "Park and shut down",
                Explain = "Parking brake, engines off, beacon off. An airliner keeps its electrics on (ground " +
                          "power / APU), ready for the next flight -- as an airline leaves it, not cold and " +
                          "dark." },
        };

        /// <summary>
        /// Starts empty, never null.
        /// </summary>
        public IReadOnlyList<string> ArrivalOptionLabels { get; private set; } = new string[0];

        // Throttle for removing a cover or chock that came back on.
        private DateTime _walkAroundRetryAt = DateTime.MinValue;
        // Cover/chock indexes already confirmed removed this walk-around.
        private readonly HashSet<string> _walkAroundRemoved = new HashSet<string>();

        // ---------------- Aircraft identity ------------------------------

        sealed class SimIdentityValue
        {
            public string Simvar;              // simvar name, e.g. "ATC ID"
            public string Label;	               // user-facing name for log lines
            public string Original;
            public int MaxLen;
            public int Failures;
            /// <summary>
            /// Stays null until setting this value is given up.
            /// </summary>
            public string GaveUpOn;
            /// <summary>
            /// MinValue means this value has never been set.
            /// </summary>
            public DateTime LastSet = DateTime.MinValue;
        }

        readonly SimIdentityValue _atcIdValue = new SimIdentityValue { Simvar = "ATC ID", Label = "Aircraft ID" };
        readonly SimIdentityValue _flightNumberValue = new SimIdentityValue { Simvar = "ATC FLIGHT NUMBER", Label = "Flight number" };

        private DateTime _fuelSwitchedAt = DateTime.MinValue;
        /// <summary>
        /// Per light key: when it was last tried and how many tries so far.
        /// </summary>
        private readonly Dictionary<string, (DateTime at, int tries)> _lightTries = new Dictionary<string, (DateTime at, int tries)>();
        /// <summary>
        /// Keys whose give-up has been logged already, so the message is written once per light.
        /// </summary>
        private readonly HashSet<string> _lightGaveUpLogged = new HashSet<string>();

        // Lower-case letters and digits only, for comparing labels.
        internal static string LabelKey(string x)
        {
            // Example: "Gate A-12" becomes "gatea12"; null gives an empty string.
            return new string((x ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        }

        // A parking spot where fuel is served.
        static bool IsFuel(TaxiNode p) => p.Type == ParkingType.Fuel || p.Type == ParkingType.FuelSelfServe || p.Type == ParkingType.FuelFullServe;

        // Two stands with the same label, letters and digits alone compared.
        static bool SamePlace(TaxiNode a, TaxiNode b) => LabelKey(a.Label).Length > 0 && LabelKey(a.Label) == LabelKey(b.Label);

        // A stand that is usable at all: not on the airfield's bad-stands list and with a radius.
        bool IsUsableStand(TaxiNode p)
        {
            return BadStands.Problem(_taxiNet.Icao, p.Label) == null && p.RadiusFt > 0;
        }

        // ---- Emergency pushback ----

        // No engine burning fuel and N1 below the emergency threshold.
        bool EnginesDead()
        {
            return Sim.Latest.EngineCombustion1 == 0 && Sim.Latest.EngineCombustion2 == 0
                && Sim.Latest.TurbineN1Pct < EmergencyOfferSec;
        }

        /// <summary>
        /// Simvar tank names used with the fuel simvars.
        /// </summary>
        static readonly string[] FuelTanks = { "LEFT MAIN", "RIGHT MAIN", "CENTER", "CENTER2", "CENTER3",
                                               "LEFT AUX", "RIGHT AUX", "LEFT TIP", "RIGHT TIP",
                                               "EXTERNAL1", "EXTERNAL2" };

        /// <summary>
        /// NaN until the first fuel sample arrives.
        /// </summary>
        double _fuelGsAvg = double.NaN;
        DateTime _fuelCheckAt = DateTime.MinValue;

        private readonly Stopwatch _sinceBoardTry = new Stopwatch();
        private readonly Stopwatch _insideFor = new Stopwatch();
        /// <summary>
        /// Started at construction, unlike the other stopwatches, which start only when their step
        /// begins.
        /// </summary>
        private readonly Stopwatch _sinceLastPos = Stopwatch.StartNew();
        private readonly Stopwatch _sinceLoad = new Stopwatch();

        public sealed class RoutePoint
        {
            public double Lat, Lon, AltFt;
        }

        /// <summary>
        /// Thrown to abandon a plan; the message says why.
        /// </summary>
        private class PlanFailed : Exception
        {
            public PlanFailed(string m) : base(m) { }
        }
    }

    public static class FlightLog
    {
        static readonly object Gate = new object();
        static StreamWriter _file;
        static readonly LinkedList<string> Recent = new LinkedList<string>();
        const int RecentMax = 200;
        static long _count;          // lines written this session

        // Lines not yet taken by TakePending; a failed upload requeues at the FRONT.
        // Capped, so a long session can't grow it without bound.
        static System.Text.StringBuilder _pending = new System.Text.StringBuilder();
        static int _pendingLines;
        const int PendingMaxChars = 20_000_000;

        // Most recent NON-trace line -- what's happening NOW for the status line.
        // Set under the same Gate; read where it is drained.
        static string _lastEvent = "";

        public static string FilePath { get; private set; }

        /// <summary>Opens this session's log file: the project's logs folder when running
        /// from a build tree, else the logs folder under local application data.</summary>
        public static void Open()
        {
            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            // Three levels up from a build output folder such as ...\MSFS.AutoPilot\bin\Debug\ is
            // the project folder, where the .csproj sits.
            string dev = Path.GetFullPath(Path.Combine(exeDir, "..", "..", ".."));
            if (!File.Exists(Path.Combine(dev, "MSFS.AutoPilot.csproj")))
                dev = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Misavia", "logs");
            else
                dev = Path.Combine(dev, "logs");
            try
            {
                Directory.CreateDirectory(dev);
                // The name has one-second resolution, and append: false starts the file empty.
                FilePath = Path.Combine(dev, string.Format("flight_{0:yyyyMMdd_HHmmss}.log", DateTime.Now));
                // AutoFlush pushes each line to disk as it is written, so the log survives a
                // crash.
                _file = new StreamWriter(FilePath, append: false) { AutoFlush = true };
            }
            catch
            {
                FilePath = null;    // disk trouble isn't an aviation problem; console still has it all
            }
        }

        public static void Write(string message)
        {
            // The file and Recent get the timestamped line; the console gets the bare message.
            string line = string.Format("[{0:HH:mm:ss.fff}] {1}", DateTime.Now, message);
            lock (Gate)
            {
                // stdout may be gone (Console.WriteLine can THROW then) -- it must never
                // abort a log call; the file keeps the tape.
                try { Console.WriteLine(message); } catch { }
                // With _file null (Open failed or not called, or after Close), lines still reach
                // the console, Recent and pending.
                try { _file?.WriteLine(line); } catch { }
                Recent.AddLast(line);
                // Recent keeps the last RecentMax (200) lines; the 201st write drops the oldest.
                if (Recent.Count > RecentMax) Recent.RemoveFirst();
                _count++;
                // The cap is checked before appending, so pending can pass PendingMaxChars by one
                // line; after that, new lines are dropped from pending (the file and Recent still
                // get them) until TakePending empties it.
                if (_pending.Length < PendingMaxChars) { _pending.Append(line).Append('\n'); _pendingLines++; }
                // Status line fodder: real events only, not bracketed traces.
                if (message.Length == 0 || message[0] != '[') _lastEvent = line;
            }
        }

        /// <summary>Newest lines of the flight (trace noise skipped) for the Crew
        /// Report / diagnostics bundles.</summary>
        public static List<string> RecentMessages(int max)
        {
            var outLines = new List<string>();
            lock (Gate)
            {
                // Walks from newest to oldest and inserts at the front, so the result is
                // oldest-first and holds the newest max lines that pass the filter.
                for (var n = Recent.Last; n != null && outLines.Count < max; n = n.Previous)
                    if (!n.Value.Contains("] [") || n.Value.Contains(">>>"))
                        outLines.Insert(0, n.Value);
            }
            return outLines;
        }

        /// <summary>Lines + count + the last real event, cleared atomically -- the count rides
        /// along so the readback never re-scans the whole pending buffer.</summary>
        public static (string text, int lines, string lastEvent) TakePending()
        {
            lock (Gate)
            {
                // Text, count and last event are read and the buffer is reset under one lock, so a
                // concurrent Write lands wholly in this batch or wholly in the next, never in both
                // or neither.
                var outText = (_pending.ToString(), _pendingLines, _lastEvent);
                _pending = new System.Text.StringBuilder();
                _pendingLines = 0;
                return outText;
            }
        }

        /// <summary>Put unsent lines back at the FRONT of pending (a failed upload) --
        /// new lines may have queued meanwhile, and those come after.</summary>
        public static void Requeue(string text, int lines)
        {
            lock (Gate)
            {
                if (_pending.Length + text.Length > PendingMaxChars) return;   // bounded: at the cap, this tail is lost
                // Inserting at index 0 keeps the requeued lines ahead of anything written since
                // TakePending, so a later upload still sends them in time order.
                _pending.Insert(0, text);
                // The caller passes the count it got from TakePending; it is added, not recounted,
                // so it must match the text.
                _pendingLines += lines;
            }
        }

        public static void Close()
        {
            lock (Gate)
            {
                // Later writes skip the file because _file is null, but still fill Recent and
                // pending.
                try { _file?.Dispose(); } catch { }
                _file = null;
            }
        }
    }
}
