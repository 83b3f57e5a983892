using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Web.Script.Serialization;

namespace MSFS.AutoPilot
{
    // =====================================================================
    //  LIVE TRAFFIC client
    //
    //  While licensed, this machine's position (with its planned line) goes to
    //  the site every few seconds with the licence key (traffic-api.php), and
    //  the other pilots flying come back for the map and the sim. Unlicensed,
    //  nothing is sent and nobody is shown.
    // =====================================================================
    public sealed class TrafficClient : IDisposable
    {
        /// <summary>A page or call on the site License checks keys with (MISAVIA_SITE overrides it).</summary>
        public static string SiteUrl(string path) =>
            (Environment.GetEnvironmentVariable("MISAVIA_SITE") ?? "https://misavia.com").TrimEnd('/') + path;

        /// <summary>Mono's shell start can't open a web address, so on Unix the desktop's opener is handed it.</summary>
        public static void OpenInBrowser(string url) =>
            System.Diagnostics.Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
                ? new System.Diagnostics.ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false }
                : new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });

        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        static readonly TimeSpan Every = TimeSpan.FromSeconds(5);

        /// <summary>The other pilots the site reported last; empty while unlicensed or offline.</summary>
        public IReadOnlyList<TrafficFlight> Traffic { get; private set; } = new List<TrafficFlight>();
        /// <summary>The account hides this pilot from the site's live map.</summary>
        public bool HiddenOnMap { get; private set; }
        /// <summary>One sentence for the panel on how sharing is going.</summary>
        public string Status { get; private set; } = "";

        readonly NetworkSettings _settings;
        readonly Func<object> _position;
        readonly Func<string> _aircraft;
        readonly Func<List<double[]>> _route;
        readonly AutoResetEvent _wake = new AutoResetEvent(false);
        volatile bool _running = true;

        /// <param name="position">What the site sees of this machine, or null when there is nothing yet.</param>
        /// <param name="aircraft">The aircraft's name, sent with a rating.</param>
        /// <param name="route">The planned line, or null when there is no plan.</param>
        public TrafficClient(NetworkSettings settings, Func<object> position, Func<string> aircraft, Func<List<double[]>> route)
        {
            _settings = settings; _position = position; _aircraft = aircraft; _route = route;
            new Thread(() => { while (_running) { Exchange(); _wake.WaitOne(Every); } }) { IsBackground = true, Name = "Traffic" }.Start();
        }

        // One round: the position up, the pilots back.
        void Exchange()
        {
            object pos; List<double[]> route;
            try { pos = _position(); route = pos == null ? null : _route(); } catch { pos = null; route = null; }
            var reply = Post(pos == null ? null : new Dictionary<string, object>
            {
                ["type"] = "pos", ["pos"] = pos, ["route"] = route, ["flight"] = _settings.FlightNumber ?? "",
            });
            if (reply == null) return;
            bool ok = reply.TryGetValue("ok", out var o) && o is bool b && b;
            if (!ok)
            {
                Traffic = new List<TrafficFlight>();
                Status = reply.TryGetValue("error", out var e) ? e as string ?? "" : "misavia.com refused the traffic update.";
                return;
            }
            List<TrafficFlight> pilots;
            try { pilots = reply.TryGetValue("pilots", out var p) && p != null ? new JavaScriptSerializer().ConvertToType<List<TrafficFlight>>(p) : new List<TrafficFlight>(); }
            catch { Status = "misavia.com sent traffic this version can't read."; return; }
            HiddenOnMap = reply.TryGetValue("hidden", out var h) && h is bool hb && hb;
            Traffic = pilots;
            Status = pilots.Count == 1 ? "1 other pilot flying." : pilots.Count + " other pilots flying.";
        }

        /// <summary>The pilot's 1-5 star rating of the flight, sent in the background.</summary>
        public void SendRating(int stars, string comment)
        {
            string aircraft = _aircraft() ?? "";
            ThreadPool.QueueUserWorkItem(_ => Post(new Dictionary<string, object>
                { ["type"] = "rating", ["stars"] = stars, ["comment"] = comment ?? "", ["aircraft"] = aircraft }));
        }

        // One message with the key; null when nothing was sent. With no message (nothing to report
        // yet) the round only settles the status.
        Dictionary<string, object> Post(Dictionary<string, object> message)
        {
            var lic = License.Current;
            if (lic == null || !lic.IsLicensed || string.IsNullOrEmpty(lic.Key))
            {
                Traffic = new List<TrafficFlight>();
                Status = "Enter your Misavia key to see the other pilots.";
                return null;
            }
            if (message == null) { Status = "Waiting for MSFS."; return null; }
            try
            {
                var ser = new JavaScriptSerializer();
                var body = new FormUrlEncodedContent(new Dictionary<string, string>
                    { { "key", lic.Key }, { "machine", License.MachineHash }, { "msg", ser.Serialize(message) } });
                string raw = Http.PostAsync(TrafficClient.SiteUrl("/account/traffic-api.php"), body).Result.Content.ReadAsStringAsync().Result;
                return ser.Deserialize<Dictionary<string, object>>(raw) ?? new Dictionary<string, object>();
            }
            catch (Exception ex)
            {
                // Logged once per outage, not every round.
                const string offline = "Can't reach misavia.com -- other pilots aren't shown.";
                if (Status != offline) FlightLog.Write("Traffic: " + message["type"] + " not sent -- " + ex.GetBaseException().Message);
                Status = offline;
                return null;
            }
        }

        public void Dispose() { _running = false; _wake.Set(); }
    }
}
