using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization.Json;
using System.Reflection.Emit;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Linq;
using System.Xml.Serialization;
using System.Net.Http;
using Microsoft.FlightSimulator.SimConnect;

namespace MSFS.AutoPilot
{
    // =====================================================================
    //  ROUTES (the live map) client
    //
    //  A route is saved with the user's licence key (routes-api.php), so it's
    //  only ever in THEIR account and works from any PC with that key. While
    //  unlicensed it doesn't touch the network: just a note that routes need a
    //  key.
    // =====================================================================
    public static class RouteClient
    {
        /// <summary>
        /// One client serves every call, so a request that takes longer than 15 seconds throws and
        /// is handled by the catch in Call.
        /// </summary>
        static readonly System.Net.Http.HttpClient Http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        // The whole account method: the licence key is sent with every request.
        static Dictionary<string, object> Call(string action, params (string Name, string Value)[] fields)
        {
            var lic = License.Current;
            // While there is no usable key, no request is made. The caller gets the same shape as
            // any other failure.
            if (lic == null || !lic.IsLicensed || string.IsNullOrEmpty(lic.Key))
                return Error("Enter your Misavia key first: routes are saved to your misavia.com account.");
            try
            {
                // Every request carries the key, the machine hash and the action. A field passed
                // with one of those names replaces it, because fields are written after them.
                var form = new Dictionary<string, string> { { "key", lic.Key }, { "machine", License.MachineHash }, { "action", action } };
                // A null field value is posted as an empty string.
                foreach (var f in fields) form[f.Name] = f.Value ?? "";
                // .Result blocks the calling thread until the reply arrives or the timeout fires.
                // Failures arrive wrapped in an AggregateException, which is why the log uses
                // GetBaseException.
                var post = Http.PostAsync(TrafficClient.SiteUrl("/account/routes-api.php"), new System.Net.Http.FormUrlEncodedContent(form)).Result;
                var text = post.Content.ReadAsStringAsync().Result;
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                // An empty body deserializes to null and is turned into an error result. A body
                // that isn't JSON throws and ends in the catch.
                return ser.Deserialize<Dictionary<string, object>>(text) ?? Error("misavia.com sent nothing back.");
            }
            catch (Exception ex)
            {
                FlightLog.Write("Routes: " + action + " failed -- " + ex.GetBaseException().Message);
                return Error("Couldn't reach misavia.com to " + (action == "list" ? "list" : action) + " routes -- check the internet connection.");
            }
        }

        /// <summary>
        /// Every result has an "ok" entry, so callers can test that one key whether or not the
        /// network was reached.
        /// </summary>
        static Dictionary<string, object> Error(string text) { return new Dictionary<string, object> { { "ok", false }, { "error", text } }; }

        public static Dictionary<string, object> List() { return Call("list"); }
        public static Dictionary<string, object> Get(string name) { return Call("get", ("name", name)); }
        public static Dictionary<string, object> Delete(string name) { return Call("delete", ("name", name)); }

        // The points go up as a JSON list of [lat, lon, alt] triples.
        public static Dictionary<string, object> Save(string name, IList<FlightController.RoutePoint> points)
        {
            // The invariant culture keeps '.' as the decimal separator on any PC locale. For
            // example, 51.4775, -0.461389 at 83.4 ft becomes [51.477500,-0.461389,83]. An empty
            // list is sent as "[]".
            var json = "[" + string.Join(",", points.Select(p => string.Format(CultureInfo.InvariantCulture, "[{0:F6},{1:F6},{2:F0}]", p.Lat, p.Lon, p.AltFt))) + "]";
            return Call("save", ("name", name), ("points", json));
        }
    }
    public sealed class AirportFrequency
    {
        public int Type;
        public double Mhz;
        public string Name;
    }
    // The runway a plane is lined up with, everything the engine needs to line the plane back up on the
    // centreline: where the threshold is, where the runway points, how long/wide it is, the surface,
    // and the localizer's identifier when one is tuned in.
    // A helipad is described by the same type, with IsHelipad set.
    public class RunwayInfo
    {
        /// <summary>
        /// The copy is shallow: TowerMhzAll and Frequencies are still the same array and list as in
        /// the original.
        /// </summary>
        public RunwayInfo MemberwiseCloneCopy() { return (RunwayInfo)MemberwiseClone(); }
        public string AirportIcao;      // where the pad is
        public string Name;             // "12" or "31L" for a runway, "H3" for a helipad
        public double ThresholdLat, ThresholdLon;   // degrees: the threshold, or for a helipad its centre
        public double HeadingTrue;      // degrees, true: the way the runway points, or the pad's fixed heading
        public double LengthFt;         // runway length
        public double WidthFt;          // runway width, or a helipad's size
        public double ElevationFt;      // ft
        public int Surface;             // the sim's surface type
        public string IlsIcao;          // localizer ICAO when one is tuned, else empty
        public double TowerMhz;         // MHz, 0 when the airport has no tower frequency loaded
        /// <summary>
        /// Starts empty rather than null, so it can be enumerated without a check.
        /// </summary>
        public double[] TowerMhzAll = new double[0];    // every tower frequency we have
        public string TowerName;        // the frequency's name, if any
        /// <summary>
        /// Starts empty rather than null, like TowerMhzAll.
        /// </summary>
        public List<AirportFrequency> Frequencies = new List<AirportFrequency>();   // EVERY frequency the airport offers
        public bool IsHelipad;
        public int PadType;             // the sim's helipad type
        public override string ToString()
        {
            if (!IsHelipad)
                return string.Format(
                    "{0} RWY {1}: hdg {2:F1}, {3:F0}x{4:F0} ft, elev {5:F0} ft, ",
                    AirportIcao, Name, HeadingTrue, LengthFt, WidthFt, ElevationFt)
                    + string.Format("threshold {0:F6},{1:F6}, surface {2}, ILS {3}, ",
                        ThresholdLat, ThresholdLon, Surface, string.IsNullOrWhiteSpace(IlsIcao) ? "none" : IlsIcao)
                    + (TowerMhz > 0 ? string.Format("tower {0:F3}", TowerMhz) : "no tower");
            // For a helipad, LengthFt x WidthFt is printed as the pad's size, and the threshold
            // fields are printed as its centre.
            return string.Format(
                "{0} helipad {1}: centre {2:F6},{3:F6}, {4:F0}x{5:F0} ft, heading {6:F0}, elev {7:F0} ft, type {8}, surface {9}",
                AirportIcao, Name, ThresholdLat, ThresholdLon, LengthFt, WidthFt, HeadingTrue, ElevationFt, PadType, Surface);
        }
    }
    // One of an airport's fuel stands.
    // Number is 1-based, so a listed stand can always be flown to again.
    public class FuelSpot
    {
        public uint Number;           // 1-based
        public double Lat, Lon;       // degrees, true
        public double HeadingTrue;    // degrees: the way the stand points
        public double RadiusFt;       // ft: the radius around the stand
    }
}
