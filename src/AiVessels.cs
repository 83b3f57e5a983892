using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.FlightSimulator.SimConnect;

namespace MSFS.AutoPilot
{
    /// <summary>
    /// Small boats for the amphibious jobs, created from the sim's ship titles through SimConnect.
    ///
    /// One SimConnect object on its own runner (the AiTraffic.cs shape — never the main pump), with
    /// the ids of everything spawned collected so they can all be removed again. Off profiles that
    /// have none of this, unchanged.
    /// </summary>
    public static class AiVessels
    {
        public static readonly string[] SmallVessels = new[]
        {
            "Microsoft_Ships_Corpesca1_1",
            "Microsoft_Ships_FrancoJose_1",
            "Microsoft_Ships_MonteMaior_1",
            "Microsoft_Ships_Northwestern_1",
            "Microsoft_Ships_SSF889_1",
            "Microsoft_Ships_Elcano_1",
            "Microsoft_Ships_LillaDan_1",
            "Microsoft_Ships_DanpilotJuliet_1",
            "Microsoft_Ships_PolluxPilot_1",
            "Microsoft_Ships_RescueAiskoSar_1",
            "Microsoft_Ships_Atlantic_1",
        };

        /// <summary>
        /// Create and remove share one request id, so replies cannot be told apart by id.
        /// </summary>
        private enum Req { Spawn = 700 }      // request id for create and remove

        private static readonly object _gate = new object();
        private static readonly List<uint> _objects = new List<uint>();
        private static readonly ManualResetEventSlim _assigned = new ManualResetEventSlim(false);
        private static readonly Random _rnd = new Random();
        private static SimConnect _sc;
        private static AutoResetEvent _handle;
        private static Thread _pump;
        private static volatile bool _running;
        private static uint _lastAssigned;
        private static string _lastException;

        public static int Count { get { lock (_gate) return _objects.Count; } }

        private static bool Open(Action<string> log)
        {
            // Reuses the open connection; callers hold _gate, so only one thread opens it.
            if (_sc != null) return true;
            try
            {
                _handle = new AutoResetEvent(false);
                _sc = new SimConnect("Misavia.Vessels", IntPtr.Zero, 0, _handle, 0);
                _sc.OnRecvException += delegate (SimConnect _, SIMCONNECT_RECV_EXCEPTION e)
                {
                    // Setting _assigned on an exception wakes Spawn without an id, so it fails
                    // fast instead of waiting 4 seconds.
                    _lastException = $"SimConnect exception {e.dwException}"; _assigned.Set();
                };
                _sc.OnRecvAssignedObjectId += delegate (SimConnect _, SIMCONNECT_RECV_ASSIGNED_OBJECT_ID d)
                {
                    _lastAssigned = d.dwObjectID; _assigned.Set();
                };
                // When the sim quits, the ids are forgotten rather than removed, since the objects
                // leave with the sim.
                _sc.OnRecvQuit += delegate (SimConnect _, SIMCONNECT_RECV __) { Close(); };
                _running = true;
                _pump = new Thread(() =>
                {
                    while (_running)
                    {
                        // The null check covers Close having cleared _sc between wake-up and
                        // receive.
                        try { if (_handle.WaitOne(200)) _sc?.ReceiveMessage(); } catch { }
                    }
                }) { IsBackground = true, Name = "Misavia.Vessels" };
                _pump.Start();
                return true;
            }
            catch (Exception e)
            {
                log($"Vessels: no SimConnect connection for the ships ({e.Message}).");
                Close();
                return false;
            }
        }

        private static void Close()
        {
            _running = false;
            try { _sc?.Dispose(); } catch { }
            _sc = null;
            // Close can run from the pump thread, so the list is cleared under the same lock Spawn
            // and RemoveAll use.
            lock (_gate) _objects.Clear();
        }

        /// <summary>Create one vessel at a spot (degrees); returns its object id, 0 on failure.</summary>
        public static uint Spawn(string title, double lat, double lon, double headingTrue, Action<string> log)
        {
            lock (_gate)
            {
                if (!Open(log)) return 0;
                try
                {
                    var pos = new SIMCONNECT_DATA_INITPOSITION
                    {
                        Latitude = lat, Longitude = lon, Altitude = 0,
                        Pitch = 0, Bank = 0, Heading = headingTrue,
                        OnGround = 1, Airspeed = 0,
                    };
                    // Cleared before each create so a stale id or error from an earlier spawn is
                    // not taken as this one's reply.
                    _assigned.Reset();
                    _lastAssigned = 0;
                    _lastException = null;
                    _sc.AICreateSimulatedObject(title, pos, Req.Spawn);
                    // Only one spawn is in flight at a time under _gate, so the next assigned id
                    // belongs to this request.
                    if (!_assigned.Wait(4000) || _lastAssigned == 0)
                    {
                        log($"Vessels: the sim didn't create {title} ({_lastException ?? "no reply"}).");
                        return 0;
                    }
                    // Only ids the sim confirmed are tracked, so RemoveAll never sends a remove
                    // for a failed spawn.
                    _objects.Add(_lastAssigned);
                    return _lastAssigned;
                }
                catch (Exception e)
                {
                    log($"Vessels: {e.Message}");
                    return 0;
                }
            }
        }

        /// <summary>The job's vessel: one boat waiting just past the far end of the lane, off to its
        /// right and facing back along it (profile WaterJobVessel).</summary>
        public static void SpawnAtSpot(RunwayInfo lane, Action<string> log)
        {
            if (lane == null) return;
            // Just past the far end of the lane, then off to its right.
            (double Lat, double Lon) near = GeoMath.Destination(lane.ThresholdLat, lane.ThresholdLon,
                lane.HeadingTrue, (Math.Max(lane.LengthFt, 3000.0) + 600.0) / 6076.0);
            near = GeoMath.Destination(near.Lat, near.Lon,
                GeoMath.NormalizeDeg(lane.HeadingTrue + 90.0), 300.0 / 6076.0);
            string title = SmallVessels[_rnd.Next(SmallVessels.Length)];
            // Facing back along the lane.
            double heading = GeoMath.NormalizeDeg(lane.HeadingTrue + 180.0 + _rnd.Next(-20, 20));
            if (Spawn(title, near.Lat, near.Lon, heading, log) != 0)
                log($"Vessels: the job's vessel is waiting at the spot ({title}; profile WaterJobVessel).");
        }

        public static void RemoveAll(Action<string> log)
        {
            lock (_gate)
            {
                if (_sc == null || _objects.Count == 0) return;
                int n = _objects.Count;
                foreach (uint id in _objects)
                {
                    // A failed remove is ignored; the id is still dropped, so nothing is retried.
                    try { _sc.AIRemoveObject(id, Req.Spawn); } catch { }
                }
                _objects.Clear();
                log($"Vessels: {n} removed.");
            }
        }

        /// <summary>The amphibious landings job: vessels on the water beside the lane, alternating
        /// between the two sides and staggered down it (profile WaterLandingVessels).</summary>
        public static void SpawnBesideLane(RunwayInfo lane, int count, Action<string> log)
        {
            if (lane == null || count <= 0) return;
            int made = 0;
            for (int i = 0; i < count; i++)
            {
                double alongFt = 1500.0
                               + i * Math.Max(900.0, (Math.Max(lane.LengthFt, 3000.0) - 2000.0) / Math.Max(1, count))
                               + _rnd.Next(-200, 200);
                // Even indices go right, odd left, at least half the width (100 ft minimum) plus
                // 120 to 219 ft from the centreline.
                double sideFt = (i % 2 == 0 ? 1.0 : -1.0) * (Math.Max(100.0, lane.WidthFt) / 2.0 + 120.0 + _rnd.Next(0, 100));
                (double Lat, double Lon) spot = GeoMath.Destination(lane.ThresholdLat, lane.ThresholdLon, lane.HeadingTrue, alongFt / 6076.0);
                spot = GeoMath.Destination(spot.Lat, spot.Lon, GeoMath.NormalizeDeg(lane.HeadingTrue + 90), sideFt / 6076.0);
                string title = SmallVessels[_rnd.Next(SmallVessels.Length)];
                // Either bearing along the lane, a little off-axis so they don't all read as one line.
                double heading = GeoMath.NormalizeDeg(lane.HeadingTrue + (_rnd.Next(2) == 0 ? 0 : 180) + _rnd.Next(-15, 15));
                if (Spawn(title, spot.Lat, spot.Lon, heading, log) != 0) made++;
            }
            if (made > 0) log($"Vessels: {made} on the water beside {lane.AirportIcao} {lane.Name} (profile WaterLandingVessels).");
        }
    }
}
