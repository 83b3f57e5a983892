// Stand-in for the simulator's managed client (Microsoft.FlightSimulator.SimConnect.SimConnect): an
// in-process client that answers each call from the world file (see World.cs). Replies are queued,
// the client's wait handle is signalled, and ReceiveMessage hands the queued replies to the OnRecv*
// events. No flight physics: the world changes only where a client sets something.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;

namespace Microsoft.FlightSimulator.SimConnect
{
    public sealed class SimConnect : IDisposable
    {
        public const uint SIMCONNECT_UNUSED = 0xFFFFFFFF;
        public const uint SIMCONNECT_OBJECT_ID_USER = 0;

        // Exception codes sent in SIMCONNECT_RECV_EXCEPTION.dwException.
        private const uint ExSizeMismatch = 2, ExUnrecognizedId = 3, ExNameUnrecognized = 7, ExDataError = 17,
                           ExCreateObjectFailed = 19, ExDefinitionError = 25;

        private static readonly List<SimConnect> Clients = new List<SimConnect>();

        private readonly World _world;
        private readonly EventWaitHandle _handle;
        private readonly ConcurrentQueue<Action> _queue = new ConcurrentQueue<Action>();
        private readonly object _gate = new object();
        private uint _packet, _unique;
        private bool _disposed;

        private readonly Dictionary<uint, List<string>> _dataDefs = new Dictionary<uint, List<string>>();
        private readonly Dictionary<uint, Type> _dataStructs = new Dictionary<uint, Type>();
        private readonly Dictionary<uint, List<string>> _facilityDefs = new Dictionary<uint, List<string>>();
        private readonly Dictionary<SIMCONNECT_FACILITY_DATA_TYPE, Type> _facilityStructs = new Dictionary<SIMCONNECT_FACILITY_DATA_TYPE, Type>();
        private readonly Dictionary<uint, string> _clientEvents = new Dictionary<uint, string>();
        private readonly Dictionary<string, uint> _systemEvents = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);

        public event Action<SimConnect, SIMCONNECT_RECV> OnRecvQuit;
        public event Action<SimConnect, SIMCONNECT_RECV_EXCEPTION> OnRecvException;
        public event Action<SimConnect, SIMCONNECT_RECV_EVENT> OnRecvEvent;
        public event Action<SimConnect, SIMCONNECT_RECV_EVENT_FILENAME> OnRecvEventFilename;
        public event Action<SimConnect, SIMCONNECT_RECV_SYSTEM_STATE> OnRecvSystemState;
        public event Action<SimConnect, SIMCONNECT_RECV_ASSIGNED_OBJECT_ID> OnRecvAssignedObjectId;
        public event Action<SimConnect, SIMCONNECT_RECV_SIMOBJECT_DATA> OnRecvSimobjectData;
        public event Action<SimConnect, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE> OnRecvSimobjectDataBytype;
        public event Action<SimConnect, SIMCONNECT_RECV_FACILITY_DATA> OnRecvFacilityData;
        public event Action<SimConnect, SIMCONNECT_RECV_FACILITY_DATA_END> OnRecvFacilityDataEnd;
        public event Action<SimConnect, SIMCONNECT_RECV_AIRPORT_LIST> OnRecvAirportList;
        public event Action<SimConnect, SIMCONNECT_RECV_ENUMERATE_INPUT_EVENTS> OnRecvEnumerateInputEvents;

        /// <summary>Connects to the world; throws a COMException when there is none to load.</summary>
        public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, WaitHandle hEventHandle, uint ConfigIndex)
        {
            _world = World.Load();
            _handle = (EventWaitHandle)hEventHandle;
            lock (Clients) Clients.Add(this);
        }

        public void Dispose()
        {
            lock (Clients) Clients.Remove(this);
            lock (_gate) _disposed = true;
        }

        /// <summary>Hands every queued reply to its event, on the calling thread.</summary>
        public void ReceiveMessage()
        {
            while (_queue.TryDequeue(out var deliver)) deliver();
        }

        public uint GetLastSentPacketID() { lock (_gate) return _packet; }

        // ---- sim object data --------------------------------------------------------------------

        public void AddToDataDefinition(Enum DefineID, string DatumName, string UnitsName, SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID)
        {
            lock (_gate)
            {
                Sent();
                if (!_dataDefs.TryGetValue(Id(DefineID), out var names)) _dataDefs[Id(DefineID)] = names = new List<string>();
                names.Add(DatumName);
            }
        }

        public void RegisterDataDefineStruct<T>(Enum dwID) { lock (_gate) { Sent(); _dataStructs[Id(dwID)] = typeof(T); } }

        public void RequestDataOnSimObject(Enum RequestID, Enum DefineID, uint ObjectID, SIMCONNECT_PERIOD Period,
            SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit)
        {
            lock (_gate)
            {
                uint send = Sent();
                if (!Defined(DefineID, send)) return;
                object data;
                lock (World.Gate)
                {
                    if (!_world.Objects.TryGetValue(ObjectID, out var obj)) { Fail(ExUnrecognizedId, send, 3); return; }
                    data = Read(DefineID, obj, send);
                }
                if (data == null) return;
                var msg = new SIMCONNECT_RECV_SIMOBJECT_DATA { dwRequestID = Id(RequestID), dwObjectID = ObjectID, dwentrynumber = 1, dwoutof = 1, dwData = new[] { data } };
                Post(() => OnRecvSimobjectData?.Invoke(this, msg));
            }
        }

        /// <summary>Every aircraft within the radius of the user aircraft, the user aircraft among them.</summary>
        public void RequestDataOnSimObjectType(Enum RequestID, Enum DefineID, uint dwRadiusMeters, SIMCONNECT_SIMOBJECT_TYPE type)
        {
            lock (_gate)
            {
                uint send = Sent();
                if (!Defined(DefineID, send)) return;
                var replies = new List<SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE>();
                lock (World.Gate)
                {
                    var user = _world.User;
                    var near = _world.Objects.Values.Where(o => o.Aircraft && World.DistanceM(user.Number("PLANE LATITUDE"), user.Number("PLANE LONGITUDE"),
                        o.Number("PLANE LATITUDE"), o.Number("PLANE LONGITUDE")) <= dwRadiusMeters).OrderBy(o => o.Id).ToList();
                    foreach (var o in near)
                    {
                        var data = Read(DefineID, o, send);
                        if (data == null) return;
                        replies.Add(new SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE { dwRequestID = Id(RequestID), dwObjectID = o.Id,
                            dwentrynumber = (uint)replies.Count + 1, dwoutof = (uint)near.Count, dwData = new[] { data } });
                    }
                }
                foreach (var r in replies) Post(() => OnRecvSimobjectDataBytype?.Invoke(this, r));
            }
        }

        /// <summary>Writes the struct's fields, by position, into the object's variables for the rest of the session.</summary>
        public void SetDataOnSimObject(Enum DefineID, uint ObjectID, SIMCONNECT_DATA_SET_FLAG Flags, object pDataSet)
        {
            lock (_gate)
            {
                uint send = Sent();
                if (!_dataDefs.TryGetValue(Id(DefineID), out var names)) { Fail(ExUnrecognizedId, send, 1); return; }
                var values = Spread(pDataSet);
                if (values.Count != names.Count) { Fail(ExSizeMismatch, send, 4); return; }
                lock (World.Gate)
                {
                    if (!_world.Objects.TryGetValue(ObjectID, out var obj)) { Fail(ExUnrecognizedId, send, 2); return; }
                    for (int i = 0; i < names.Count; i++) obj.Vars[names[i]] = values[i];
                }
            }
        }

        // ---- facilities ---------------------------------------------------------------------------

        public void AddToFacilityDefinition(Enum DefineID, string FieldName)
        {
            lock (_gate)
            {
                Sent();
                if (!_facilityDefs.TryGetValue(Id(DefineID), out var lines)) _facilityDefs[Id(DefineID)] = lines = new List<string>();
                lines.Add(FieldName);
            }
        }

        public void RegisterFacilityDataDefineStruct<T>(SIMCONNECT_FACILITY_DATA_TYPE dwType) { lock (_gate) { Sent(); _facilityStructs[dwType] = typeof(T); } }

        /// <summary>The facility the definition opens first, found by ident (and region, when one is given), then each
        /// child record the definition opens, parents before their children, then the end. Unknown: only the end.</summary>
        public void RequestFacilityData(Enum DefineID, Enum RequestID, string ICAO, string Region)
        {
            lock (_gate)
            {
                uint send = Sent(), req = Id(RequestID);
                if (!_facilityDefs.TryGetValue(Id(DefineID), out var lines)) { Fail(ExUnrecognizedId, send, 1); return; }
                var replies = new List<SIMCONNECT_RECV_FACILITY_DATA>();
                try
                {
                    var top = FacilityNode.Parse(lines);
                    _world.Facilities.TryGetValue(top.Name, out var all);
                    var record = (all ?? new object[0]).Cast<Dictionary<string, object>>().FirstOrDefault(r =>
                        string.Equals(Text(r, "ICAO"), (ICAO ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                        && (string.IsNullOrEmpty(Region) || string.Equals(Text(r, "REGION"), Region.Trim(), StringComparison.OrdinalIgnoreCase)));
                    if (record != null) Collect(top, record, 0, replies);
                }
                catch (Exception) { Fail(ExDefinitionError, send, 1); return; }
                foreach (var r in replies) Post(() => OnRecvFacilityData?.Invoke(this, r));
                var end = new SIMCONNECT_RECV_FACILITY_DATA_END { RequestId = req };
                Post(() => OnRecvFacilityDataEnd?.Invoke(this, end));
            }
        }

        private void Collect(FacilityNode node, Dictionary<string, object> record, uint parent, List<SIMCONNECT_RECV_FACILITY_DATA> replies)
        {
            var values = node.Fields.Select(f => Field(record, f)).ToList();
            var data = Fill(_facilityStructs[node.Type], values);
            uint id = ++_unique;
            replies.Add(new SIMCONNECT_RECV_FACILITY_DATA { UniqueRequestId = id, ParentUniqueRequestId = parent, Type = (uint)node.Type, Data = new[] { data } });
            foreach (var child in node.Children)
                foreach (Dictionary<string, object> r in Children(record, child.Name)) Collect(child, r, id, replies);
        }

        /// <summary>A field of a record; a count field ("N_RUNWAYS", "N_TAXI_POINTS") not in the record counts its children.</summary>
        private static object Field(Dictionary<string, object> record, string name)
        {
            if (record.TryGetValue(name, out var v)) return v;
            if (name.StartsWith("N_"))
            {
                var kind = name.Substring(2);
                var list = Children(record, kind);
                return list.Length > 0 || !kind.EndsWith("S") ? list.Length : Children(record, kind.Substring(0, kind.Length - 1)).Length;
            }
            return null;
        }

        private static object[] Children(Dictionary<string, object> record, string kind) =>
            record.TryGetValue(kind, out var v) && v is object[] a ? a : new object[0];

        private static string Text(Dictionary<string, object> record, string name) =>
            record.TryGetValue(name, out var v) ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";

        public void RequestFacilitiesList(SIMCONNECT_FACILITY_LIST_TYPE type, Enum RequestID)
        {
            lock (_gate)
            {
                Sent();
                _world.Facilities.TryGetValue("AIRPORT", out var all);
                var list = (all ?? new object[0]).Cast<Dictionary<string, object>>().Select(r => (object)new SIMCONNECT_DATA_FACILITY_AIRPORT
                {
                    Ident = Text(r, "ICAO"),
                    Latitude = Convert.ToDouble(Field(r, "LATITUDE") ?? 0, CultureInfo.InvariantCulture),
                    Longitude = Convert.ToDouble(Field(r, "LONGITUDE") ?? 0, CultureInfo.InvariantCulture),
                }).ToArray();
                var msg = new SIMCONNECT_RECV_AIRPORT_LIST { dwEntryNumber = 0, dwOutOf = 1, rgData = list };
                Post(() => OnRecvAirportList?.Invoke(this, msg));
            }
        }

        // ---- events -------------------------------------------------------------------------------

        public void MapClientEventToSimEvent(Enum EventID, string EventName)
        {
            lock (_gate)
            {
                uint send = Sent();
                if (string.IsNullOrWhiteSpace(EventName)) { Fail(ExNameUnrecognized, send, 2); return; }
                _clientEvents[Id(EventID)] = EventName.Trim().ToUpperInvariant();
            }
        }

        /// <summary>Sends a mapped event to an object: written to the world's event log as "NAME value".</summary>
        public void TransmitClientEvent(uint ObjectID, Enum EventID, uint dwData, Enum GroupID, SIMCONNECT_EVENT_FLAG Flags)
        {
            lock (_gate)
            {
                uint send = Sent();
                if (!_clientEvents.TryGetValue(Id(EventID), out var name)) { Fail(ExUnrecognizedId, send, 2); return; }
                lock (World.Gate) if (!_world.Objects.ContainsKey(ObjectID)) { Fail(ExUnrecognizedId, send, 1); return; }
                _world.LogEvent(name, unchecked((int)dwData));
            }
        }

        public void SubscribeToSystemEvent(Enum EventID, string SystemEventName)
        {
            lock (_gate) { Sent(); _systemEvents[SystemEventName] = Id(EventID); }
        }

        public void RequestSystemState(Enum RequestID, string szState)
        {
            lock (_gate)
            {
                uint send = Sent();
                if (!string.Equals(szState, "AircraftLoaded", StringComparison.OrdinalIgnoreCase) || _world.AircraftLoaded == null)
                { Fail(ExNameUnrecognized, send, 2); return; }
                var msg = new SIMCONNECT_RECV_SYSTEM_STATE { dwRequestID = Id(RequestID), szString = _world.AircraftLoaded };
                Post(() => OnRecvSystemState?.Invoke(this, msg));
            }
        }

        // ---- input events -------------------------------------------------------------------------

        public void EnumerateInputEvents(Enum RequestID)
        {
            lock (_gate)
            {
                Sent();
                var list = _world.InputEvents.Select(n => (object)new SIMCONNECT_INPUT_EVENT_DESCRIPTOR { Name = n, Hash = Hash(n) }).ToArray();
                var msg = new SIMCONNECT_RECV_ENUMERATE_INPUT_EVENTS { dwOutOf = 1, rgData = list };
                Post(() => OnRecvEnumerateInputEvents?.Invoke(this, msg));
            }
        }

        public void SetInputEvent(ulong Hash, object Value)
        {
            lock (_gate)
            {
                uint send = Sent();
                var name = _world.InputEvents.FirstOrDefault(n => SimConnect.Hash(n) == Hash);
                if (name == null) { Fail(ExUnrecognizedId, send, 1); return; }
                lock (World.Gate) _world.InputValues[name] = Value;
                _world.LogEvent(name, Value);
            }
        }

        /// <summary>FNV-1a of the name: a stable hash per input event.</summary>
        private static ulong Hash(string name)
        {
            ulong h = 14695981039346656037;
            foreach (char c in name.ToUpperInvariant()) { h ^= c; h *= 1099511628211; }
            return h;
        }

        // ---- flights ------------------------------------------------------------------------------

        /// <summary>Writes the user aircraft's variables, with the title and description, to a plain JSON file NAME.FLT.</summary>
        public void FlightSave(string szFileName, string szTitle, string szDescription, uint Flags)
        {
            lock (_gate)
            {
                uint send = Sent();
                try
                {
                    Dictionary<string, object> vars;
                    lock (World.Gate) vars = new Dictionary<string, object>(_world.User.Vars);
                    // The sim names the file it writes NAME.FLT.
                    if (!szFileName.EndsWith(".FLT", StringComparison.OrdinalIgnoreCase)) szFileName += ".FLT";
                    File.WriteAllText(szFileName, new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                        { ["title"] = szTitle, ["description"] = szDescription, ["user"] = vars }));
                }
                catch (Exception) { Fail(ExDataError, send, 1); }
            }
        }

        /// <summary>Puts the user aircraft's saved variables back, then tells every client subscribed to FlightLoaded.</summary>
        public void FlightLoad(string szFileName)
        {
            lock (_gate)
            {
                uint send = Sent();
                try
                {
                    var saved = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(szFileName));
                    lock (World.Gate) foreach (var kv in (Dictionary<string, object>)saved["user"]) _world.User.Vars[kv.Key] = kv.Value;
                }
                catch (Exception) { Fail(ExDataError, send, 1); return; }
            }
            List<SimConnect> clients;
            lock (Clients) clients = Clients.ToList();
            foreach (var c in clients)
                lock (c._gate)
                    if (c._systemEvents.TryGetValue("FlightLoaded", out var id))
                    {
                        var msg = new SIMCONNECT_RECV_EVENT_FILENAME { uEventID = id };
                        c.Post(() => c.OnRecvEventFilename?.Invoke(c, msg));
                    }
        }

        /// <summary>The sim closing (see World.Close): every open client is sent the quit message.</summary>
        internal static void Quit()
        {
            List<SimConnect> clients;
            lock (Clients) clients = Clients.ToList();
            foreach (var c in clients) lock (c._gate) c.Post(() => c.OnRecvQuit?.Invoke(c, new SIMCONNECT_RECV()));
        }

        // ---- AI objects ---------------------------------------------------------------------------

        public void AICreateNonATCAircraft(string szContainerTitle, string szTailNumber, SIMCONNECT_DATA_INITPOSITION InitPos, Enum RequestID) =>
            Create(szContainerTitle, szTailNumber, InitPos, RequestID, true);

        public void AICreateSimulatedObject(string szContainerTitle, SIMCONNECT_DATA_INITPOSITION InitPos, Enum RequestID) =>
            Create(szContainerTitle, null, InitPos, RequestID, false);

        /// <summary>A title the world lists becomes a new object with a new id; any other title is refused.</summary>
        private void Create(string title, string tail, SIMCONNECT_DATA_INITPOSITION at, Enum RequestID, bool aircraft)
        {
            lock (_gate)
            {
                uint send = Sent();
                SimObject o;
                lock (World.Gate)
                {
                    if (!_world.Titles.Contains(title ?? "", StringComparer.OrdinalIgnoreCase)) { Fail(ExCreateObjectFailed, send, 1); return; }
                    o = _world.Add(_world.NextObjectId++, new Dictionary<string, object>
                    {
                        ["TITLE"] = title, ["ATC ID"] = tail ?? "", ["PLANE LATITUDE"] = at.Latitude, ["PLANE LONGITUDE"] = at.Longitude,
                        ["PLANE ALTITUDE"] = at.Altitude, ["PLANE PITCH DEGREES"] = at.Pitch, ["PLANE BANK DEGREES"] = at.Bank,
                        ["PLANE HEADING DEGREES TRUE"] = at.Heading, ["SIM ON GROUND"] = (double)at.OnGround, ["AIRSPEED INDICATED"] = (double)at.Airspeed,
                    }, aircraft, true);
                }
                var msg = new SIMCONNECT_RECV_ASSIGNED_OBJECT_ID { dwRequestID = Id(RequestID), dwObjectID = o.Id };
                Post(() => OnRecvAssignedObjectId?.Invoke(this, msg));
            }
        }

        public void AIRemoveObject(uint ObjectID, Enum RequestID)
        {
            lock (_gate)
            {
                uint send = Sent();
                lock (World.Gate)
                    if (!_world.Objects.TryGetValue(ObjectID, out var o) || !o.Created) Fail(ExUnrecognizedId, send, 1);
                    else _world.Objects.Remove(ObjectID);
            }
        }

        public void AIReleaseControl(uint ObjectID, Enum RequestID)
        {
            lock (_gate)
            {
                uint send = Sent();
                lock (World.Gate) if (!_world.Objects.TryGetValue(ObjectID, out var o) || !o.Created) Fail(ExUnrecognizedId, send, 1);
            }
        }

        // ---- plumbing -----------------------------------------------------------------------------

        private uint Sent()
        {
            if (_disposed) throw new COMException("The connection is closed.", unchecked((int)0xC000014B));
            return ++_packet;
        }

        private void Post(Action deliver)
        {
            if (_disposed) return;
            _queue.Enqueue(deliver);
            _handle?.Set();
        }

        private void Fail(uint code, uint send, uint index)
        {
            var msg = new SIMCONNECT_RECV_EXCEPTION { dwException = code, dwSendID = send, dwIndex = index };
            Post(() => OnRecvException?.Invoke(this, msg));
        }

        private static uint Id(Enum e) => unchecked((uint)Convert.ToInt64(e, CultureInfo.InvariantCulture));

        private bool Defined(Enum DefineID, uint send)
        {
            if (_dataDefs.ContainsKey(Id(DefineID)) && _dataStructs.ContainsKey(Id(DefineID))) return true;
            Fail(ExUnrecognizedId, send, 2);
            return false;
        }

        /// <summary>The object's variables of a data definition, in the registered struct; null (and an exception sent) on a size mismatch.</summary>
        private object Read(Enum DefineID, SimObject obj, uint send)
        {
            var names = _dataDefs[Id(DefineID)];
            try { return Fill(_dataStructs[Id(DefineID)], names.Select(n => obj.Vars.TryGetValue(n, out var v) ? v : null).ToList()); }
            catch (Exception) { Fail(ExSizeMismatch, send, 2); return null; }
        }

        private static IEnumerable<FieldInfo> Fields(Type t) =>
            t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).OrderBy(f => f.MetadataToken);

        /// <summary>A new T with its fields filled, in declaration order, from the values; an array field takes its SizeConst values.
        /// Throws when the count of values does not match the struct.</summary>
        private static object Fill(Type t, IList<object> values)
        {
            object o = Activator.CreateInstance(t);
            int i = 0;
            foreach (var f in Fields(t))
            {
                if (f.FieldType.IsArray)
                {
                    var e = f.FieldType.GetElementType();
                    int n = f.GetCustomAttribute<MarshalAsAttribute>()?.SizeConst ?? values.Count - i;
                    var a = Array.CreateInstance(e, n);
                    for (int k = 0; k < n; k++) a.SetValue(As(values[i++], e, null), k);
                    f.SetValue(o, a);
                }
                else f.SetValue(o, As(values[i++], f.FieldType, f));
            }
            if (i != values.Count) throw new InvalidDataException("size mismatch");
            return o;
        }

        /// <summary>The struct's field values in order, array fields spread out.</summary>
        private static List<object> Spread(object data)
        {
            var values = new List<object>();
            foreach (var f in Fields(data.GetType()))
            {
                var v = f.GetValue(data);
                if (v is Array a) values.AddRange(a.Cast<object>()); else values.Add(v);
            }
            return values;
        }

        /// <summary>A world value as the field's type: strings cut to a fixed-size field, numbers converted, missing as zero or "".</summary>
        private static object As(object v, Type type, FieldInfo f)
        {
            if (type == typeof(string))
            {
                var s = v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture);
                int size = f?.GetCustomAttribute<MarshalAsAttribute>()?.SizeConst ?? 0;
                return size > 0 && s.Length >= size ? s.Substring(0, size - 1) : s;
            }
            try { return v == null ? Activator.CreateInstance(type) : Convert.ChangeType(v, type, CultureInfo.InvariantCulture); }
            catch (Exception) { return Activator.CreateInstance(type); }
        }

        /// <summary>A facility definition as a tree: each OPEN X ... CLOSE X with its fields and the records opened inside it.</summary>
        private sealed class FacilityNode
        {
            public string Name;
            public SIMCONNECT_FACILITY_DATA_TYPE Type;
            public readonly List<string> Fields = new List<string>();
            public readonly List<FacilityNode> Children = new List<FacilityNode>();

            public static FacilityNode Parse(IEnumerable<string> lines)
            {
                FacilityNode top = null;
                var open = new Stack<FacilityNode>();
                foreach (var raw in lines)
                {
                    var line = raw.Trim().ToUpperInvariant();
                    if (line.StartsWith("OPEN "))
                    {
                        var n = new FacilityNode { Name = line.Substring(5).Trim() };
                        n.Type = (SIMCONNECT_FACILITY_DATA_TYPE)Enum.Parse(typeof(SIMCONNECT_FACILITY_DATA_TYPE), n.Name);
                        if (open.Count > 0) open.Peek().Children.Add(n);
                        else if (top == null) top = n;
                        else throw new InvalidDataException("a second top-level record");
                        open.Push(n);
                    }
                    else if (line.StartsWith("CLOSE "))
                    {
                        if (open.Count == 0 || open.Pop().Name != line.Substring(6).Trim()) throw new InvalidDataException("unmatched " + line);
                    }
                    else if (open.Count > 0) open.Peek().Fields.Add(line);
                    else throw new InvalidDataException("a field outside any record");
                }
                if (top == null || open.Count > 0) throw new InvalidDataException("unclosed definition");
                return top;
            }
        }
    }
}
