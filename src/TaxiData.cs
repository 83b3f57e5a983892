using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.FlightSimulator.SimConnect;

namespace MSFS.AutoPilot
{
    /// <summary>The airport's own taxiway network — nodes, edges ("paths": taxiway / runway / ramp, a Start and End node
    /// index, and a TAXI_NAMES entry) and gates ("parking"), with positions converted from offsets relative to the
    /// airport's reference point into lat/lon.</summary>
    public class TaxiNetwork
    {
        public string Icao;
        public double RefLat, RefLon;
        public List<TaxiNode> Points = new List<TaxiNode>();
        public List<TaxiNode> Parkings = new List<TaxiNode>();
        public List<TaxiEdge> Paths = new List<TaxiEdge>();
        /// <summary>TAXI_NAMES, in order — a path's <c>Name</c> is the item at its <c>NAME_INDEX</c>.</summary>
        public List<string> Names = new List<string>();
    }

    /// <summary>One node — a taxi point (<c>Type</c> is its point type) or a parking spot (<c>Type</c> is its parking type).</summary>
    public class TaxiNode
    {
        public int Index;
        public int Type;
        public double RadiusFt;   // parking only
        public double Lat, Lon;   // already offset to a usable lat/lon, no one else's arithmetic needed downstream
        public string Label;      // parking only — "Gate A 31", "Fuel 3", "Dock 32", "NE parking 1"
        public double HeadingTrue; // parking only — the spot's heading
        public override string ToString() => Label;
    }

    /// <summary>One taxi path; <c>Type</c> 2 is a runway path.</summary>
    public class TaxiEdge
    {
        public int Type;
        public int Start, End;     // node indices
        public double WidthFt;
        public string Name;        // resolved through the airport's own TAXI_NAMES via NAME_INDEX
        public string Runway;      // runway paths only — "09L", "27R" — otherwise null
    }

    /// <summary>
    /// Reads an airport's taxiway network from the simulator through SimConnect facility data: the airport header
    /// (reference point and point/parking/path/name counts) followed by its parkings, taxi points, taxi paths and taxi
    /// names, all in one facility definition and one request, with an overall timeout on the wait.
    /// </summary>
    public static class TaxiDatabase
    {
        /// <summary>The parking type that marks a fuel spot.</summary>
        public const int ParkingTypeFuel = 12;

        /// <summary>Opens its own SimConnect connection, pumps its messages on a background thread, requests the airport's
        /// taxi data and waits up to 20 s for it to end. Returns null (after logging why) on a connection failure, a
        /// SimConnect exception or a timeout.</summary>
        public static TaxiNetwork Load(string icao, Action<string> log)
        {
            SimConnect sc;
            var handle = new AutoResetEvent(false);
            // The wait handle is signalled by SimConnect whenever messages are queued; the pump
            // thread below waits on it.
            try { sc = new SimConnect("Misavia.Taxi", IntPtr.Zero, 0, handle, 0); }
            catch (Exception ex) { log("Taxi data: couldn't connect: " + ex.Message); return null; }

            AirportData airport = new AirportData();
            var parkings = new List<ParkingData>(); var points = new List<PointData>(); var paths = new List<PathData>(); var names = new List<string>();
            var done = new ManualResetEventSlim(false);
            string failure = null;

            // Any exception ends the wait at once; failure being non-null makes the whole load
            // fail even if data arrived.
            sc.OnRecvException += delegate(SimConnect s, SIMCONNECT_RECV_EXCEPTION e) { failure = "SimConnect exception " + e.dwException + " (index " + e.dwIndex + ")"; done.Set(); };
            sc.OnRecvFacilityData += delegate(SimConnect s, SIMCONNECT_RECV_FACILITY_DATA d)
            {
                switch ((SIMCONNECT_FACILITY_DATA_TYPE)d.Type)
                {
                    case SIMCONNECT_FACILITY_DATA_TYPE.AIRPORT: airport = (AirportData)((object[])d.Data)[0]; break;
                    case SIMCONNECT_FACILITY_DATA_TYPE.TAXI_PARKING: parkings.Add((ParkingData)((object[])d.Data)[0]); break;
                    case SIMCONNECT_FACILITY_DATA_TYPE.TAXI_POINT: points.Add((PointData)((object[])d.Data)[0]); break;
                    case SIMCONNECT_FACILITY_DATA_TYPE.TAXI_PATH: paths.Add((PathData)((object[])d.Data)[0]); break;
                    // A null name is stored as an empty string, so indices into Names stay aligned
                    // with NAME_INDEX.
                    case SIMCONNECT_FACILITY_DATA_TYPE.TAXI_NAME: names.Add(((NameData)((object[])d.Data)[0]).Name?.Trim() ?? ""); break;
                }
            };
            sc.OnRecvFacilityDataEnd += delegate(SimConnect s, SIMCONNECT_RECV_FACILITY_DATA_END e) { done.Set(); };

            bool running = true;
            // The 200 ms timeout lets the loop notice running = false; the running re-check stops
            // ReceiveMessage once shutdown has begun.
            var pump = new Thread(() => { while (running) { if (handle.WaitOne(200) && running) { try { sc.ReceiveMessage(); } catch { } } } }) { IsBackground = true };
            pump.Start();

            try
            {
                // The order of every field here must match the field order of the struct
                // registered for its type; a mismatch misreads the data silently.
                foreach (string f in new[] {
                    "OPEN AIRPORT", "LATITUDE", "LONGITUDE", "ALTITUDE",
                    "N_TAXI_POINTS", "N_TAXI_PARKINGS", "N_TAXI_PATHS", "N_TAXI_NAMES"})
                    sc.AddToFacilityDefinition(Def.Airport, f);
                foreach (string f in new[] {
                    "OPEN TAXI_PARKING", "TYPE", "TAXI_POINT_TYPE", "NAME", "SUFFIX", "NUMBER", "ORIENTATION",
                    "HEADING", "RADIUS", "BIAS_X", "BIAS_Z", "CLOSE TAXI_PARKING"})
                    sc.AddToFacilityDefinition(Def.Airport, f);
                foreach (string f in new[] { "OPEN TAXI_POINT", "TYPE", "ORIENTATION", "BIAS_X", "BIAS_Z", "CLOSE TAXI_POINT" })
                    sc.AddToFacilityDefinition(Def.Airport, f);
                foreach (string f in new[] { "OPEN TAXI_PATH", "TYPE", "WIDTH", "RUNWAY_NUMBER", "RUNWAY_DESIGNATOR", "START", "END", "NAME_INDEX", "CLOSE TAXI_PATH" })
                    sc.AddToFacilityDefinition(Def.Airport, f);
                // CLOSE AIRPORT must come last, after all the nested children.
                foreach (string f in new[] { "OPEN TAXI_NAME", "NAME", "CLOSE TAXI_NAME", "CLOSE AIRPORT" })
                    sc.AddToFacilityDefinition(Def.Airport, f);

                sc.RegisterFacilityDataDefineStruct<AirportData>(SIMCONNECT_FACILITY_DATA_TYPE.AIRPORT);
                sc.RegisterFacilityDataDefineStruct<ParkingData>(SIMCONNECT_FACILITY_DATA_TYPE.TAXI_PARKING);
                sc.RegisterFacilityDataDefineStruct<PointData>(SIMCONNECT_FACILITY_DATA_TYPE.TAXI_POINT);
                sc.RegisterFacilityDataDefineStruct<PathData>(SIMCONNECT_FACILITY_DATA_TYPE.TAXI_PATH);
                sc.RegisterFacilityDataDefineStruct<NameData>(SIMCONNECT_FACILITY_DATA_TYPE.TAXI_NAME);

                sc.RequestFacilityData(Def.Airport, Req.Airport, icao.ToUpperInvariant(), "");

                // Twenty seconds covers the whole stream from the request to the end message.
                if (!done.Wait(20000) || failure != null) { log("Taxi data for " + icao + ": " + (failure ?? "timed out")); return null; }
            }
            catch (Exception ex) { log("Taxi data: " + ex.Message); return null; }
            finally
            {
                running = false;
                // Wakes the pump so it exits without waiting out its 200 ms.
                handle.Set();
                pump.Join(2000);
                try { sc.Dispose(); } catch { }
            }

            // Header counts are logged next to the received counts, so a truncated stream shows up
            // in the log without the load failing.
            var n = new TaxiNetwork { Icao = icao.ToUpperInvariant(), RefLat = airport.Latitude, RefLon = airport.Longitude, Names = names };
            log(string.Format("Taxi data for {0}: header says {1} points, {2} parkings, {3} paths, {4} names; ", n.Icao, airport.NPoints, airport.NParkings, airport.NPaths, airport.NNames) +
                string.Format("received {0}/{1}/{2}/{3}.", points.Count, parkings.Count, paths.Count, names.Count));

            // Index is the position in arrival order, which path Start and End are taken to refer
            // to.
            for (int i = 0; i < points.Count; i++)
            {
                var (lat, lon) = Offset(n, points[i].BiasX, points[i].BiasZ);
                n.Points.Add(new TaxiNode { Index = i, Type = points[i].Type, Lat = lat, Lon = lon });
            }
            for (int i = 0; i < parkings.Count; i++)
            {
                var pk = parkings[i];
                var (lat, lon) = Offset(n, pk.BiasX, pk.BiasZ);
                // Radius and width arrive in metres; 3.28084 converts them to feet, so 10 m gives
                // about 32.8 ft.
                n.Parkings.Add(new TaxiNode { Index = i, Type = pk.Type, Lat = lat, Lon = lon, HeadingTrue = pk.Heading, RadiusFt = pk.Radius * 3.28084,
                    Label = pk.Type == ParkingTypeFuel ? "Fuel " + pk.Number : ParkingLabel(pk.Name, pk.Number) });
            }
            foreach (var p in paths)
                n.Paths.Add(new TaxiEdge { Type = p.Type, Start = p.Start, End = p.End, WidthFt = p.Width * 3.28084,
                    Name = p.NameIndex < (uint)names.Count ? names[(int)p.NameIndex] : "",
                    Runway = p.Type == 2 ? (p.RunwayNumber.ToString("D2") + (p.RunwayDesignator == 1 ? "L" : p.RunwayDesignator == 2 ? "R" : p.RunwayDesignator == 3 ? "C" : "")) : null });
            return n;
        }

        private static string ParkingLabel(int name, uint number)
        {
            string[] compass = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            // Names 12 through 37 map to letters A through Z, so 14 gives "Gate C"; 2 through 9
            // index the eight compass points, starting at N.
            string kind = name == 11 ? "Dock" : name == 10 ? "Gate" : name >= 12 && name <= 37 ? "Gate " + (char)('A' + (name - 12)) :
                          name >= 2 && name <= 9 ? compass[name - 2] + " parking" : "Parking";
            return kind + " " + number;
        }

        /// <summary>Converts a metre offset from the airport's reference point to lat/lon with a simple planar
        /// approximation, which holds well over an airport's extent.</summary>
        private static (double lat, double lon) Offset(TaxiNetwork n, double eastM, double northM)
        {
            // One degree of latitude is about 111320 m, so 1113.2 m north moves latitude by 0.01°.
            double lat = n.RefLat + northM / 111320.0;
            // Longitude degrees shrink with cos(latitude): at 60° one degree spans about 55660 m.
            // This is undefined at the poles.
            double lon = n.RefLon + eastM / (111320.0 * Math.Cos(n.RefLat * Math.PI / 180.0));
            return (lat, lon);
        }

        private enum Def { Airport = 700 }
        private enum Req { Airport = 710 }

        // Facility data layouts, in the order of the fields added to the definition above.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        private struct AirportData
        {
            public double Latitude, Longitude, Altitude;
            public int NPoints, NParkings, NPaths, NNames;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        private struct ParkingData
        {
            public int Type, PointType, Name, Suffix;
            public uint Number;     // the number's own suffix letters (A, B, ...) ride the Suffix field, not here
            public int Orientation;
            public float Heading, Radius, BiasX, BiasZ;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        private struct PointData
        {
            public int Type, Orientation;
            public float BiasX, BiasZ;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        private struct PathData
        {
            public int Type;
            public float Width;
            public int RunwayNumber, RunwayDesignator, Start, End;
            public uint NameIndex;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        private struct NameData
        {
            /// <summary>
            /// A fixed 32-character ANSI field; a longer name cannot arrive through this layout.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
        }
    }
}
