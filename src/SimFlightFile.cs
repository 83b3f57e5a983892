using System;
using System.IO;

namespace MSFS.AutoPilot
{
    // The flight the sim has loaded, which it writes beside the world-map plan as CUSTOMFLIGHT.FLT:
    // an ini file whose [Arrival] section names the destination (ICAO=) and the stand picked there (Parking=).
    public static class SimFlightFile
    {
        /// <summary>The stand the sim's flight names at this airport (only its Label is set), or null.</summary>
        public static TaxiNode ArrivalStand(string icao)
        {
            string section = null, airport = null, stand = null;
            try
            {
                foreach (string raw in File.ReadLines(Path.ChangeExtension(ExternalFlightPlan.SimPlanPath, ".FLT")))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[")) { section = line; continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0 || !string.Equals(section, "[Arrival]", StringComparison.OrdinalIgnoreCase)) continue;
                    string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                    if (key.Equals("ICAO", StringComparison.OrdinalIgnoreCase)) airport = value;
                    else if (key.Equals("Parking", StringComparison.OrdinalIgnoreCase)) stand = value;
                }
            }
            catch (IOException) { return null; }   // no flight file
            return !string.IsNullOrEmpty(stand) && string.Equals(airport, icao, StringComparison.OrdinalIgnoreCase)
                ? new TaxiNode { Label = stand } : null;
        }
    }
}
