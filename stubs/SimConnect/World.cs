// Stand-in for the simulator itself: the world its client answers from, read from a JSON file
// (world.json beside the running program, or the file the environment variable SIMCONNECT_WORLD names),
// and what the clients change in it for the rest of the process.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

[assembly: InternalsVisibleTo("MSFS.AutoPilot.Tests")]

namespace Microsoft.FlightSimulator.SimConnect
{
    /// <summary>One object in the world: the user aircraft, another aircraft, or one an add-on created.</summary>
    internal sealed class SimObject
    {
        public uint Id;
        public bool Aircraft;
        public bool Created;
        public readonly Dictionary<string, object> Vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public double Number(string name)
        {
            Vars.TryGetValue(name, out var v);
            try { return v == null ? 0 : Convert.ToDouble(v, CultureInfo.InvariantCulture); } catch { return 0; }
        }
    }

    internal sealed class World
    {
        public static readonly object Gate = new object();
        private static World _loaded;
        private static string _loadedPath;
        private static bool _closed;

        /// <summary>Facility records by kind ("AIRPORT", "WAYPOINT", "VOR", "NDB"); children sit under their kind's name.</summary>
        public readonly Dictionary<string, object[]> Facilities = new Dictionary<string, object[]>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<uint, SimObject> Objects = new Dictionary<uint, SimObject>();
        public readonly List<string> Titles = new List<string>();
        public readonly List<string> InputEvents = new List<string>();
        public readonly Dictionary<string, object> InputValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public readonly string AircraftLoaded;
        public readonly string EventLog;
        public uint NextObjectId = 2;

        public SimObject User => Objects[SimConnect.SIMCONNECT_OBJECT_ID_USER];

        /// <summary>The world of this process, loaded on the first connection. Throws as a connection does when there is no sim.</summary>
        public static World Load()
        {
            string path = Environment.GetEnvironmentVariable("SIMCONNECT_WORLD");
            if (string.IsNullOrEmpty(path))
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "world.json");
            lock (Gate)
            {
                if (_closed) throw new COMException("No simulator: the sim has closed.", unchecked((int)0x80004005));
                if (_loaded != null && _loadedPath == path) return _loaded;
                try { _loaded = new World(path); _loadedPath = path; return _loaded; }
                catch (Exception ex)
                {
                    throw new COMException("No simulator: the world " + path + " could not be loaded (" + ex.Message + ").", unchecked((int)0x80004005));
                }
            }
        }

        /// <summary>The sim closes: every open client is sent the quit message (and otherwise left as it is), and new
        /// connections fail as with no sim until <see cref="Start"/>.</summary>
        public static void Close()
        {
            lock (Gate) _closed = true;
            SimConnect.Quit();
        }

        /// <summary>The sim runs again: new connections reach the same world.</summary>
        public static void Start() { lock (Gate) _closed = false; }

        private World(string path)
        {
            var root = (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(File.ReadAllText(path));
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (root.TryGetValue("eventLog", out var log) && log is string l && l.Length > 0) EventLog = Path.Combine(dir, l);
            AircraftLoaded = root.TryGetValue("aircraftLoaded", out var a) ? a as string : null;
            if (root.TryGetValue("facilities", out var f))
                foreach (var kv in (Dictionary<string, object>)f) Facilities[kv.Key] = (object[])kv.Value;
            if (root.TryGetValue("titles", out var t)) Titles.AddRange(((object[])t).Cast<string>());
            if (root.TryGetValue("inputEvents", out var ie)) InputEvents.AddRange(((object[])ie).Cast<string>());
            Add(SimConnect.SIMCONNECT_OBJECT_ID_USER, (Dictionary<string, object>)root["user"], true, false);
            if (root.TryGetValue("aircraft", out var others))
                foreach (Dictionary<string, object> o in (object[])others) Add(NextObjectId++, o, true, false);
        }

        public SimObject Add(uint id, Dictionary<string, object> vars, bool aircraft, bool created)
        {
            var o = new SimObject { Id = id, Aircraft = aircraft, Created = created };
            foreach (var kv in vars) o.Vars[kv.Key] = kv.Value;
            Objects[id] = o;
            return o;
        }

        /// <summary>Appends one commanded event to the log the world names: "NAME value".</summary>
        public void LogEvent(string name, object value)
        {
            if (EventLog == null) return;
            lock (Gate) File.AppendAllText(EventLog, name + " " + Convert.ToString(value, CultureInfo.InvariantCulture) + Environment.NewLine);
        }

        public static double DistanceM(double lat1, double lon1, double lat2, double lon2)
        {
            double r = Math.PI / 180, dLat = (lat2 - lat1) * r, dLon = (lon2 - lon1) * r;
            double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1 * r) * Math.Cos(lat2 * r) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return 2 * 6371000 * Math.Asin(Math.Min(1, Math.Sqrt(h)));
        }
    }
}
