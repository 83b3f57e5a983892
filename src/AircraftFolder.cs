using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.FlightSimulator.SimConnect;

namespace MSFS.AutoPilot
{
    /// <summary>
    /// The folder of the aircraft.cfg the sim has loaded right now, asked for through the system state
    /// "AircraftLoaded". null when it cannot be read.
    /// </summary>
    public static class AircraftFolder
    {
        /// <summary>
        /// The request id is cast to uint in the handler below, so the reply is matched by this
        /// number (320).
        /// </summary>
        private enum Req { AircraftLoaded = 320 }

        public static string Read(Action<string> log, int timeoutMs = 2000)
        {
            string path = null;
            try
            {
                // Passed to SimConnect as its wait handle, so WaitOne wakes as soon as a message
                // is queued.
                var ev = new AutoResetEvent(false);
                using (var sim = new SimConnect("Misavia.AircraftFolder", IntPtr.Zero, 0, ev, 0))
                {
                    // A null string becomes "" so the loop still ends; the whitespace check below
                    // then treats it as no answer.
                    sim.OnRecvSystemState += (_, d) => { if (d.dwRequestID == (uint)(int)Req.AircraftLoaded) path = d.szString ?? ""; };
                    sim.RequestSystemState(Req.AircraftLoaded, "AircraftLoaded");
                    var sw = Stopwatch.StartNew();
                    // Waits at most 100 ms per pass so the timeout is checked often;
                    // ReceiveMessage runs the handler above.
                    while (path == null && sw.ElapsedMilliseconds < timeoutMs) { ev.WaitOne(100); sim.ReceiveMessage(); }
                }
            }
            catch (Exception ex) { if (log != null) log("Aircraft folder: couldn't ask the sim: " + ex.Message); return null; }

            // Covers both a timeout (path still null) and an empty reply.
            if (string.IsNullOrWhiteSpace(path))
            {
                if (log != null) log("Aircraft folder: the sim didn't say which aircraft.cfg is loaded.");
                return null;
            }
            return FromPath(path);
        }

        /// <summary>The folder holding an aircraft.cfg path - "...\H125_V2\aircraft.cfg" is "h125_v2" - or null.</summary>
        public static string FromPath(string path)
        {
            // A null path throws on Trim and a malformed one in GetDirectoryName; both return
            // null.
            try
            {
                // Backslashes are turned into forward slashes, a separator on every platform, so
                // "x\\H125_V2\\aircraft.cfg" still gives "h125_v2" under Mono too.
                string dir = System.IO.Path.GetDirectoryName(path.Trim().Replace('\\', '/'));
                string folder = string.IsNullOrEmpty(dir) ? null : System.IO.Path.GetFileName(dir);
                return string.IsNullOrWhiteSpace(folder) ? null : folder.ToLowerInvariant();
            }
            catch { return null; }
        }
    }
}
