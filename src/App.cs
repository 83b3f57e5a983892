using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Speech.Synthesis;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.FlightSimulator.SimConnect;
using Microsoft.Web.WebView2.Core;

namespace MSFS.AutoPilot {
    /// <summary>A dedicated SimConnect connection for the sim's input events, its FlightLoaded and SimStop system events,
    /// and reads and writes of single variables. Messages are received on a background pump thread.</summary>
    public sealed partial class InputEvents : IDisposable
    {
        public int FlightLoads => Volatile.Read(ref _flightLoads);
        public int SimStops    => Volatile.Read(ref _simStops);

        /// <summary>Set when SimConnect reports its pipe is gone — the sim closed mid-call.</summary>
        public bool Broken { get; private set; }

        /// <summary>Runs one SimConnect call under the client lock, so a call never races <see cref="Dispose"/>.
        /// A call after disposal throws <see cref="ObjectDisposedException"/>.</summary>
        private void Guard(Action call)
        {
            try {
                // The disposal check sits inside the lock, so it and Dispose cannot interleave.
                lock (_callLock) { if (_disposed) throw new ObjectDisposedException(nameof(InputEvents)); call(); }
            } catch (COMException c) when (c.HResult == PipeDisconnected || c.HResult == PipeBroken) { Broken = true; throw; }
        }
        private int _flightLoads, _simStops;
        private volatile bool _running = true;
        private readonly SimConnect _sc;
        private readonly object _callLock = new object();
        private readonly System.Threading.AutoResetEvent _handle;
        private readonly Thread _pump;
        private readonly Dictionary<string, ulong> _events = new Dictionary<string, ulong>(StringComparer.OrdinalIgnoreCase);

        // Data definitions for single variables, and the last value received for each.
        private readonly Dictionary<string, int>    _varDefs   = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<int, double>     _varValues = new Dictionary<int, double>();
        private bool _varHandler;

        /// <summary>
        /// These are the two HResults the code treats as the sim's pipe going away. Any other COM
        /// error passes through without setting Broken.
        /// </summary>
        private const int PipeDisconnected = unchecked((int)0xC00000B0), PipeBroken = unchecked((int)0xC000014B);
        private bool _disposed;

        private InputEvents(SimConnect sc, System.Threading.AutoResetEvent handle)
        {
            _sc = sc; _handle = handle;
            // The pump waits at most 200 ms per turn, so clearing _running stops it within about
            // that time even when no message arrives. The second _running test skips a receive
            // that Dispose's own wake-up would otherwise trigger. A lost pipe sets Broken and
            // keeps looping, and any other receive error is dropped so one bad message cannot end
            // the thread.
            _pump = new Thread(() => { while (_running) if (_handle.WaitOne(200) && _running) try { _sc.ReceiveMessage(); }
                catch (COMException c) when (c.HResult == PipeDisconnected || c.HResult == PipeBroken) { Broken = true; }
                catch { } }) { IsBackground = true };
            _pump.Start();
        }

        public static InputEvents Open(Action<string> log, int timeoutMs = 10000)
        {
            var handle = new System.Threading.AutoResetEvent(false);
            SimConnect sc;
            try { sc = new SimConnect("Misavia.InputEvents", IntPtr.Zero, 0, handle, 0); }
            catch (Exception x) { log("Input events: could not connect: " + x.Message); return null; }

            var ie = new InputEvents(sc, handle);
            try
            {
                // Each subscription is tried on its own. If one fails, it is logged and the other,
                // and the enumeration, still go ahead.
                sc.OnRecvEventFilename += (_, e) =>
                {
                    // Only the FlightLoaded subscription's ID is counted. Callers compare
                    // FlightLoads before and after to see that a load happened.
                    if (e.uEventID == 310) System.Threading.Interlocked.Increment(ref ie._flightLoads);
                };
                sc.SubscribeToSystemEvent(SysEvent.FlightLoaded, "FlightLoaded");
            }
            catch (Exception x) { log("Input events: no FlightLoaded events: " + x.Message); }
            try
            {
                sc.OnRecvEvent += (_, e) => { if (e.uEventID == 311) System.Threading.Interlocked.Increment(ref ie._simStops); };
                sc.SubscribeToSystemEvent(SysEvent.SimStop, "SimStop");
            }
            catch (Exception x) { log("Input events: no SimStop events: " + x.Message); }

            if (ie.Enumerate(log, timeoutMs)) return ie;
            ie.Dispose();
            return null;
        }

        private bool Enumerate(Action<string> log, int timeoutMs)
        {
            var done = new ManualResetEventSlim();
            int packets = 0;
            string failure = null;

            // Without this handler a refusal from SimConnect would wait out the whole timeout and be reported as one.
            _sc.OnRecvException += (_, e) => { failure = $"SimConnect exception {e.dwException}"; done.Set(); };

            _sc.OnRecvEnumerateInputEvents += (_, data) =>
            {
                lock (_events)
                    foreach (SIMCONNECT_INPUT_EVENT_DESCRIPTOR d in data.rgData) _events[d.Name] = d.Hash;

                // The sim may split the list across several packets. dwOutOf is the total count,
                // so the wait ends only when every packet has arrived. For example, three packets
                // set done on the third.
                if (System.Threading.Interlocked.Increment(ref packets) >= data.dwOutOf) done.Set();
            };
            _sc.EnumerateInputEvents(Req.Enumerate);

            // A timeout, a reported exception or an empty list all count as failure, and Open then
            // disposes the connection and returns null.
            if (!done.Wait(timeoutMs) || failure != null || _events.Count == 0)
            {
                log("Input events: enumeration failed. " + (failure ?? "timed out or empty"));
                return false;
            }
            log("Input events: " + _events.Count + " available on this aircraft.");
            return true;
        }

        /// <summary>Events whose name contains every keyword.</summary>
        public IEnumerable<string> Find(params string[] keywords)
        {
            lock (_events)
                return _events.Keys.Where(n => keywords.All(k => n.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0))
                                   .OrderBy(n => n).ToList();
        }

        /// <summary>Every event this aircraft exposes — for finding the setter that matches a spelling.</summary>
        public IEnumerable<string> All()
        {
            lock (_events) return _events.Keys.OrderBy(n => n).ToList();
        }

        // ---- Flights on disk ------------------------------------------------------------------
        public void SaveFlight(string path, string title, string description) =>
            _sc.FlightSave(path, title, description, 0);

        public void LoadFlight(string path) => _sc.FlightLoad(path);

        /// <summary>Sets an event by its published name — e.g. "AP_MASTER" or a specific aircraft's event.</summary>
        public bool Set(string name, double value)
        {
            ulong hash;
            // An unknown name returns false without touching the sim. A known name that fails in
            // the sim throws instead.
            lock (_events) { if (!_events.TryGetValue(name, out hash)) return false; }
            Guard(() => _sc.SetInputEvent(hash, value));
            return true;
        }

        // ---- L: variable data reads -----------------------------------------------------------

        private struct NumberVar { public double Value; }

        private int VarDef(string name, string unit = "number")
        {
            // Plain numbers are keyed by name alone, and other units by name plus unit. This keeps
            // the same variable read in two units on separate definitions.
            string key = unit == "number" ? name : name + "|" + unit;
            lock (_varDefs)
            {
                if (_varDefs.TryGetValue(key, out int existing)) return existing;

                // IDs are handed out in order from 500, one per name and unit pair. The 100th
                // distinct pair reaches 600, and its replies would fall outside the band the
                // handler accepts.
                int id = 500 + _varDefs.Count;
                // The handler is attached only once, on the first definition, so each reply is
                // stored once however many variables are defined.
                if (!_varHandler)
                {
                    _varHandler = true;
                    _sc.OnRecvSimobjectData += (_, d) =>
                    {
                        // One handler serves every variable, and it only accepts request IDs in
                        // the 500 to 599 band that VarDef hands out. Replies for other requests
                        // are left to their own handlers.
                        if (d.dwRequestID < 500 || d.dwRequestID >= 600 || d.dwData.Length == 0) return;
                        if (!(d.dwData[0] is NumberVar v)) return;
                        lock (_varValues) _varValues[(int)d.dwRequestID] = v.Value;
                    };
                }
                // The definition is recorded in _varDefs only after both calls succeed. If either
                // throws, the next call for that key tries to register it again.
                Guard(() => _sc.AddToDataDefinition((Def)id, name, unit, SIMCONNECT_DATATYPE.FLOAT64, 0,
                                         SimConnect.SIMCONNECT_UNUSED));
                Guard(() => _sc.RegisterDataDefineStruct<NumberVar>((Def)id));
                _varDefs[key] = id;
                return id;
            }
        }

        /// <summary>Current value of an L: variable, or null if the sim did not answer in time.</summary>
        public double? GetVar(string name) => GetVarUnit(name, "number");

        /// <summary>Reads a variable in a named unit, or null if the sim did not answer within about a second.</summary>
        public double? GetVarUnit(string name, string unit)
        {
            int id = VarDef(name, unit);
            // The old value is cleared first, so the loop below can only return an answer to this
            // request and never a stale one.
            lock (_varValues) _varValues.Remove(id);
            Guard(() => _sc.RequestDataOnSimObject((Def)id, (Def)id, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                                        SIMCONNECT_PERIOD.ONCE, 0, 0, 0, 0));

            // This polls twenty times at 50 ms, about one second in all, and then gives up with
            // null. It blocks the calling thread for that long.
            for (int i = 0; i < 20; i++)
            {
                Thread.Sleep(50);
                lock (_varValues) if (_varValues.TryGetValue(id, out double v)) return v;
            }
            return null;
        }

        // ---- Movable surfaces -----------------------------------------------------------------
        // Names are dispatched by form — an L: name is a variable, anything else an event.
        public bool SetAny(string name, double value)
        {
            // An L: name always returns true once the write has been sent. Unlike Set, nothing
            // here checks that the variable exists.
            if (name.StartsWith("L:", StringComparison.OrdinalIgnoreCase)) { SetVar(name, value); return true; }
            return Set(name, value);
        }

        /// <summary>Sets an L: variable as a plain number.</summary>
        public void SetVar(string name, double value) => SetVarUnit(name, value, "number");

        public void SetVarUnit(string name, double value, string unit)
        {
            int id = VarDef(name, unit);
            Guard(() => _sc.SetDataOnSimObject((Def)id, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                                    SIMCONNECT_DATA_SET_FLAG.DEFAULT, new NumberVar { Value = value }));
        }

        public void Dispose()
        {
            _running = false;
            _handle.Set();
            // The pump thread is joined before the client is disposed, so ReceiveMessage is not
            // running on a disposed client unless the join times out after two seconds.
            _pump.Join(2000);
            // Disposal takes the same lock as Guard, so a call already inside Guard finishes
            // before the client goes. Any call after this sees _disposed and throws rather than
            // touching a disposed client.
            lock (_callLock) { _disposed = true; try { _sc.Dispose(); } catch { } }
        }

        private enum Req { Enumerate = 300 }
        private enum SysEvent { FlightLoaded = 310, SimStop = 311 }
    }

    /// <summary>The current job from the server and the payout of the last one, refreshed on a background thread.</summary>
    public static class JobClient
    {
        /// <summary>What the server has on the line right now, or nothing.</summary>
        public sealed class Job {
            public int Id; public string Dep, Arr, DepName, ArrName, Aircraft, Load, Expires;
            public string Title, Client, Brief;
            /// <summary>Substrings of the aircraft title the job accepts. Null when the job names no type.</summary>
            public string[] Match;
            public double Nm, Pay, FuelEst;
            /// <summary>One [lat, lon] pair per route point. Null when the server sent no usable points.</summary>
            public double[][] Route;
            public double RouteAltFt;
            /// <summary>A pair of values from the server, or null when it sent none.</summary>
            public double[] Spot;
            /// <summary>A pair of values for the departure, or null when the server sent none.</summary>
            public double[] DepAt;
        }

        /// <summary>How the previous leg was paid, as last reported by the server.</summary>
        public sealed class Payout
        {
            public string Dep, Arr; public double Earned, Fuel, Profit;
        }

        public static volatile Job    Current;
        public static volatile Payout Done;

        private static readonly System.Net.Http.HttpClient Http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        private static readonly TimeSpan Every = TimeSpan.FromSeconds(20), FastEvery = TimeSpan.FromSeconds(10);
        private static readonly System.Threading.AutoResetEvent Wake = new System.Threading.AutoResetEvent(false);
        private static System.Threading.Thread _thread;
        private static DateTime _fastUntil = DateTime.MinValue;

        /// <summary>Whether the aircraft title the sim reports contains any of the job's match strings, ignoring case.
        /// A job with no match strings accepts any aircraft.</summary>
        public static bool AircraftMatches(Job job, string simTitle)
        {
            if (job?.Match == null || job.Match.Length == 0) return true;
            foreach (string m in job.Match) if ((simTitle ?? "").IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>Reports a departure airport that could not be found. Returns true when the server cancelled the current job.</summary>
        public static bool ReportMissingAirport(string icao) => Report(new Dictionary<string, string> { { "missing", icao } });

        /// <summary>Reports a departure airport that is unsafe to use, with the reason. Returns true when the server cancelled
        /// the current job.</summary>
        public static bool ReportUnsafeAirport(string icao, string reason) => Report(new Dictionary<string, string> { { "unsafe", icao }, { "reason", reason ?? "" } });

        private static bool Report(Dictionary<string, string> fields)
        {
            // An unlicensed machine, or one without a key, sends nothing and reports the job as
            // not cancelled.
            var lic = License.Current; if (lic == null || !lic.IsLicensed || string.IsNullOrEmpty(lic.Key)) return false;
            try
            {
                fields["key"] = lic.Key; fields["machine"] = License.MachineHash;
                var body = new System.Net.Http.FormUrlEncodedContent(fields);
                string raw = Http.PostAsync(TrafficClient.SiteUrl("/account/job-api.php"), body).Result.Content.ReadAsStringAsync().Result;
                // An answer without the field counts as not cancelled.
                bool cancelled = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(raw).TryGetValue("cancelled", out var cw) && cw is bool b && b;
                // Current is cleared at once so the job strip disappears immediately instead of on
                // the next refresh.
                if (cancelled) Current = null;   // the strip leaves the screen at once, not on the next refresh
                RefreshSoon();
                return cancelled;
            }
            catch { return false; }
        }

        public static void Start()
        {
            // This guard only makes Start idempotent when calls come from one thread, because it
            // takes no lock.
            if (_thread != null) return;
            // The first pass runs at once. After that the thread waits the fast or slow interval,
            // or less if Wake is set. The thread is never stopped, and as a background thread it
            // ends with the process.
            _thread = new Thread(() => { while (true) { Refresh(); Wake.WaitOne(DateTime.UtcNow < _fastUntil ? FastEvery : Every); } })
                { IsBackground = true, Name = "Jobs" };
            _thread.Start();
        }

        /// <summary>Asks for a recheck now rather than on the next wake, and checks more often for the next few minutes.</summary>
        public static void RefreshSoon() { _fastUntil = DateTime.UtcNow.AddMinutes(5); Wake.Set(); }

        /// <summary>Called on landing: asks for a recheck now and checks more often for the next few minutes.</summary>
        public static void Landed() { _fastUntil = DateTime.UtcNow.AddMinutes(5); Wake.Set(); }

        private static void Refresh()
        {
            var lic = License.Current;
            if (lic == null || !lic.IsLicensed || string.IsNullOrEmpty(lic.Key)) return;
            try
            {
                // The machine's Discord-hide setting travels with every poll as "1" or "0".
                var body = new System.Net.Http.FormUrlEncodedContent(new Dictionary<string, string> { { "key", lic.Key }, { "machine", License.MachineHash }, { "discord_hide", lic.Settings?.HideDiscord == true ? "1" : "0" } });
                string raw = Http.PostAsync(TrafficClient.SiteUrl("/account/job-api.php"), body).Result.Content.ReadAsStringAsync().Result;
                var doc = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(raw);
                // An answer without ok set to true leaves both Current and Done unchanged. The UI
                // keeps the last known job rather than blanking it.
                if (!(doc.TryGetValue("ok", out var ok) && ok is bool b && b)) return;

                // ok with no job object clears Current. A job that is present but malformed
                // throws, and the catch below then leaves the previous job in place.
                var jd = doc["job"] as Dictionary<string, object>;
                Current = jd == null ? null : new Job
                {
                    Id       = (int)Num(jd, "id"),
                    Dep      = Str(jd, "dep"),      Arr    = Str(jd, "arr"),
                    DepName  = Str(jd, "depName"),  ArrName= Str(jd, "arrName"),
                    Aircraft = Str(jd, "aircraft"), Load   = Str(jd, "load"),
                    Expires  = Str(jd, "expires"),  Title  = Str(jd, "title"), Client = Str(jd, "client"), Brief = Str(jd, "brief"),
                    Match    = Strs(jd, "match"),
                    Nm       = Num(jd, "nm"),  Pay = Num(jd, "pay"),  FuelEst = Num(jd, "fuelEst"),
                    Route    = Points(jd, "route"),
                    RouteAltFt = Num(jd, "routeAltFt"),
                    Spot     = jd.TryGetValue("spot",  out var s) && s is System.Collections.ArrayList sa && sa.Count == 2 ? new[] { Convert.ToDouble(sa[0], CultureInfo.InvariantCulture), Convert.ToDouble(sa[1], CultureInfo.InvariantCulture) } : null,
                    DepAt    = jd.TryGetValue("depAt", out var a) && a is System.Collections.ArrayList aa && aa.Count == 2 ? new[] { Convert.ToDouble(aa[0], CultureInfo.InvariantCulture), Convert.ToDouble(aa[1], CultureInfo.InvariantCulture) } : null
                };

                Done = doc.TryGetValue("done", out var do2) && do2 is Dictionary<string, object> dd ? new Payout
                {
                    Dep = Str(dd, "dep"), Arr = Str(dd, "arr"), Earned = Num(dd, "earned"),
                    Fuel = Num(dd, "fuel"), Profit = Num(dd, "profit")
                } : null;
            }
            catch { /* network blips should not spam the app with exceptions */ }
        }

        /// <summary>
        /// A missing or null string reads as "", never null.
        /// </summary>
        private static string Str(Dictionary<string, object> d, string k) =>
            d.TryGetValue(k, out var v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
        // An absent list reads as null.
        private static string[] Strs(Dictionary<string, object> d, string k) => d.TryGetValue(k, out var v) && v is System.Collections.ArrayList a ?
            Array.ConvertAll(a.ToArray(), x => Convert.ToString(x, CultureInfo.InvariantCulture)) : null;
        // One [lat,lon] pair per list element, in server order. An element that does not parse is skipped, and a route
        // with no usable points reads the same as one with no route at all.
        private static double[][] Points(Dictionary<string, object> d, string k)
        {
            if (!(d.TryGetValue(k, out var v) && v is System.Collections.ArrayList a)) return null;
            var pts = new System.Collections.Generic.List<double[]>();
            foreach (object p in a)
            {
                if (!(p is System.Collections.ArrayList xy) || xy.Count < 2) continue;
                if (double.TryParse(Convert.ToString(xy[0], CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out double lat)
                 && double.TryParse(Convert.ToString(xy[1], CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out double lon)) pts.Add(new[] { lat, lon });
            }
            return pts.Count > 0 ? pts.ToArray() : null;
        }
        /// <summary>
        /// A missing or unparsable number reads as 0. Callers cannot tell 0 from absent, and an id
        /// of 0 means none was sent.
        /// </summary>
        private static double Num(Dictionary<string, object> d, string k) =>
            d.TryGetValue(k, out var v) && double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out double n) ? n : 0;
    }

    /// <summary>Verifies an Misavia key against the licensing service and remembers the result.
    /// <para><c>MISAVIA_SITE</c> (in the environment) overrides the service URL. If the server is unreachable the app
    /// either falls back to a recent confirmation (<see cref="OfflineGrace"/>) or refuses to run.</para></summary>
    public sealed class License
    {
        /// <summary>How long an offline machine is trusted on a previous confirmation.</summary>
        public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(14);

        /// <summary>How often a running app re-checks, so revocation propagates without a restart.</summary>
        private static readonly TimeSpan RecheckEvery = TimeSpan.FromHours(6);

        private static readonly string Site =
            (Environment.GetEnvironmentVariable("MISAVIA_SITE") ?? "https://misavia.com").TrimEnd('/');

        /// <summary>The licence in use. <c>null</c> until <see cref="Start"/>.</summary>
        public static License Current { get; private set; }

        private readonly NetworkSettings _settings;
        private readonly object _gate = new object();
        private readonly System.Net.Http.HttpClient _http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        private volatile LicenseState _state;

        /// <summary>This PC's identity, used to count seats against the key: a hash of the Windows machine GUID, or of the
        /// computer and user name when that cannot be read.</summary>
        public static readonly string MachineHash = ComputeMachineHash();

        public static License Start(NetworkSettings settings)
        {
            Current = new License(settings);
            return Current;
        }

        /// <summary>Non-empty when the last check refused, and explains why so the window can say something useful.</summary>
        public string Message { get; private set; } = "";

        public NetworkSettings Settings => _settings;
        public LicenseState State => _state;

        /// <summary>True when the app may run. <see cref="LicenseState.Offline"/> counts.</summary>
        public bool IsLicensed => _state == LicenseState.Licensed || _state == LicenseState.Offline;

        public string Key => _settings.Key;

        /// <summary>The callsign the account gave.</summary>
        public string Callsign => _settings.Callsign;

        private License(NetworkSettings settings)
        {
            _settings = settings;
            // Add modern protocols while keeping whatever the machine already supports.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

            if (string.IsNullOrEmpty(_settings.Key))
            {
                _state = LicenseState.Missing;
                Message = "Enter your Misavia key to start.";
            }
            else
            {
                // A machine that was recently confirmed runs at once and does not wait on the network;
                // the first check happens in the background either way.
                _state = WithinGrace() ? LicenseState.Offline : LicenseState.Checking;
            }

            var t = new Thread(RecheckLoop) { IsBackground = true, Name = "License" };
            t.Start();
        }

        /// <summary>Reacts to the key typed in the activation screen. Returns <c>null</c> when it was accepted, otherwise a
        /// sentence saying what was wrong — so the window does not have to know the state machine.</summary>
        public string Activate(string rawKey)
        {
            string key = Normalize(rawKey);
            if (key == "") return "That doesn’t look like an Misavia key. It looks like AERO-XXXX-XXXX-XXXX-XXXX.";

            string previousKey = _settings.Key;
            // LastVerifiedUtc is cleared along with the key change, so a new key gets no grace
            // period it has not earned.
            _settings.Key = key;
            _settings.LastVerifiedUtc = "";
            _settings.Save();

            Check();
            if (_state == LicenseState.Licensed) return null;

            string refusal = string.IsNullOrEmpty(Message) ? "That key didn’t work." : Message;

            // Do not leave a bad key behind: the next launch would find it unrecognised and show that same screen again.
            // An offline failure is different — the key may well be good and just uncheckable right now.
            if (_state == LicenseState.Invalid && !string.IsNullOrEmpty(previousKey) && previousKey != key)
            {
                _settings.Key = previousKey;
                _settings.Save();
                Check();
            }
            return refusal;
        }

        /// <summary>The <b>Remove License</b> button: clears the key, callsign and last confirmation on this machine.</summary>
        public void Remove()
        {
            _settings.Key = "";
            _settings.Callsign = "";
            _settings.LastVerifiedUtc = "";
            _settings.Save();
            _state = LicenseState.Missing;
            Message = "Enter your Misavia key to start.";
        }

        /// <summary>Asks the server, and settles the state either way. Network trouble is not refusal — if the machine was
        /// recently confirmed it keeps running — and it is reported as offline rather than being shown as a wrong key.</summary>
        public void Check()
        {
            string key;
            lock (_gate)
            {
                key = _settings.Key;
                if (string.IsNullOrEmpty(key)) { _state = LicenseState.Missing; Message = "Enter your Misavia key to start."; return; }
                // A state that already counts as licensed is left as it is while the check runs,
                // so a recheck never blocks a running app.
                if (!IsLicensed) _state = LicenseState.Checking;
            }

            try
            {
                var body = new System.Net.Http.FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "key",          key },
                    { "machine",      MachineHash },
                    { "machine_name", Environment.MachineName },
                });
                var response = _http.PostAsync(Site + "/account/activate.php", body).Result;
                string text = response.Content.ReadAsStringAsync().Result;
                var reply = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);

                bool ok = reply.TryGetValue("ok", out var o) && o is bool b && b;
                if (ok)
                {
                    _settings.Callsign = reply.TryGetValue("callsign", out var cs) ? cs as string ?? "" : "";
                    // The account's flags: the Aircraft tab, and the test group for profiles.
                    AircraftSettings.SetEnabled(reply.TryGetValue("aircraftTab", out var at) && at is bool atOn && atOn);
                    ProfileBundle.SetTestGroup(reply.TryGetValue("testGroup", out var tg) && tg is bool tgOn && tgOn);
                    _settings.LastVerifiedUtc = DateTime.UtcNow.ToString("o");
                    _settings.Save();
                    _state = LicenseState.Licensed;
                    Message = "";
                    return;
                }

                // A definite answer from the server.
                string code = reply.TryGetValue("code", out var c) ? c as string : "";
                // When error is absent the default text is used. When error is present but not a
                // string, Message becomes null.
                Message = reply.TryGetValue("error", out var e) ? e as string : "That key didn’t work.";

                // A rate limit is not treated as a refusal. Every other code with ok false makes
                // the key Invalid, even when it is within grace.
                if (code == "rate")
                {
                    // Busy, not refusing: a machine the server confirmed recently keeps its grace.
                    _state = WithinGrace() ? LicenseState.Offline : LicenseState.Invalid;
                }
                else
                {
                    _state = LicenseState.Invalid;
                }
            }
            catch (Exception)
            {
                // Could not reach the server. A machine the server recently confirmed keeps running; one that has never been
                // confirmed cannot be.
                if (WithinGrace())
                {
                    _state = LicenseState.Offline;
                    Message = "Working offline. Misavia re-checks your key when you’re back online.";
                }
                else
                {
                    _state = LicenseState.Invalid;
                    Message = "Can’t reach misavia.com to check your key. Connect to the internet and try again.";
                }
            }
        }

        private void RecheckLoop()
        {
            Check();
            while (true)
            {
                // Offline re-checks are more frequent, so the app notices when it has reconnected.
                Thread.Sleep(_state == LicenseState.Offline ? TimeSpan.FromMinutes(10) : RecheckEvery);
                if (!string.IsNullOrEmpty(_settings.Key)) Check();
            }
        }

        /// <summary>True when the server confirmed this key recently enough to trust without asking again. A date more than
        /// a few minutes in the future is not accepted.</summary>
        private bool WithinGrace()
        {
            // An empty or unreadable value fails to parse, so the machine has no grace.
            if (!DateTime.TryParse(_settings.LastVerifiedUtc, null,
                DateTimeStyles.RoundtripKind, out DateTime verified)) return false;
            var age = DateTime.UtcNow - verified;
            // If the verification time is more than five minutes ahead of the clock, it is
            // rejected. Otherwise a clock set back could extend the 14-day grace.
            return age < OfflineGrace && age >= TimeSpan.FromMinutes(-5);
        }

        /// <summary>Accepts an Misavia key with or without its prefix and hyphens and rewrites it in canonical form, so a
        /// sloppy paste is repaired rather than rejected. A key of the wrong length, or one containing O, I, 0 or 1, gives "".</summary>
        public static string Normalize(string raw)
        {
            string key = new string((raw ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            // This strips a pasted prefix. The hyphens are already gone because of the filter
            // above, so "aero-abcd-…" and "ABCD…" end up the same.
            if (key.StartsWith("AERO")) key = key.Substring(4);
            // O, I, 0 and 1 are rejected because the key alphabet leaves them out. A key with them
            // cannot be valid.
            if (key.Length != 16 || key.Any(ch => ch == 'O' || ch == 'I' || ch == '0' || ch == '1')) return "";
            return "AERO-" + string.Join("-", Enumerable.Range(0, 4).Select(i => key.Substring(i * 4, 4)));
        }

        /// <summary>The last four characters — enough to recognise your own key at a glance without showing all of it.</summary>
        public static string Hint(string key) => string.IsNullOrEmpty(key) ? "" : "AERO-…-" + key.Substring(key.Length - 4);

        private static string ComputeMachineHash()
        {
            // The Windows install GUID — stable across launches and folders, unique per install. Hashed
            // before anything leaves the machine; the raw value is never sent.
            string raw = null;
            try
            {
                // The 64-bit registry view is read, so a 32-bit process still sees the same
                // MachineGuid as a 64-bit one.
                using (var root = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                using (var crypt = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    raw = crypt?.GetValue("MachineGuid") as string;
            }
            catch { }
            if (string.IsNullOrEmpty(raw))
                raw = Environment.MachineName + "|" + Environment.UserName;   // fallback; weaker, still stable-ish

            using (var sha = System.Security.Cryptography.SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes("misavia:" + raw))
                    .Select(x => x.ToString("x2")));
        }
    }
}
