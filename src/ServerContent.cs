using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Web.Script.Serialization;

namespace MSFS.AutoPilot
{
    /// <summary>A message from the site (news, a warning) and a banner ad for the window, read from plain files on the
    /// site every half hour: /app/message.json and /app/ad.json. None when the site has none.</summary>
    public static class ServerContent
    {
        public sealed class Message { public string Id, Text, Level, Link; }
        public sealed class Ad { public string Id, Image, Alt, Link; public int Width, Height; }

        public static Message CurrentMessage { get; private set; }
        public static Ad CurrentAd { get; private set; }

        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        static Thread _thread;

        public static void Start()
        {
            if (_thread != null) return;
            _thread = new Thread(() => { while (true) { Refresh(); Thread.Sleep(TimeSpan.FromMinutes(30)); } })
                { IsBackground = true, Name = "ServerContent" };
            _thread.Start();
        }

        static void Refresh()
        {
            // A file the site can't be asked for leaves what is shown; a file it doesn't have clears it.
            if (Fetch("/app/message.json", out var m))
                CurrentMessage = m == null || string.IsNullOrEmpty(Str(m, "text")) ? null : new Message
                    { Id = Str(m, "id") ?? "", Text = Str(m, "text"), Level = Str(m, "level") ?? "info", Link = Str(m, "link") };
            if (Fetch("/app/ad.json", out var a))
                CurrentAd = a == null || string.IsNullOrEmpty(Str(a, "image")) ? null : new Ad
                {
                    Id = Str(a, "id") ?? "", Image = OnSite(Str(a, "image")), Alt = Str(a, "alt") ?? "", Link = Str(a, "link"),
                    Width = (int)Num(a, "width"), Height = (int)Num(a, "height"),
                };
        }

        /// <summary>Opens the link of the message or ad the reader clicked, when it is still the one shown.</summary>
        public static void OpenLink(string which, string id)
        {
            string link = which == "ad" ? (CurrentAd != null && CurrentAd.Id == id ? CurrentAd.Link : null)
                : (CurrentMessage != null && CurrentMessage.Id == id ? CurrentMessage.Link : null);
            // Only a web page: the link goes to the shell, which would run anything else.
            if (link == null || !Uri.TryCreate(OnSite(link), UriKind.Absolute, out Uri uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return;
            FlightLog.Write("Content: " + which + " " + id + " opened.");
            TrafficClient.OpenInBrowser(uri.AbsoluteUri);
        }

        // A path on the site becomes a full address; a full address stays as it is.
        static string OnSite(string link) => link != null && link.StartsWith("/") ? TrafficClient.SiteUrl(link) : link;

        /// <summary>One JSON file from the site. False when the site couldn't be asked; true with null when it has no
        /// such file.</summary>
        internal static bool Fetch(string path, out Dictionary<string, object> doc)
        {
            doc = null;
            try
            {
                var response = Http.GetAsync(TrafficClient.SiteUrl(path)).Result;
                if (response.StatusCode == HttpStatusCode.NotFound) return true;
                response.EnsureSuccessStatusCode();
                doc = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(response.Content.ReadAsStringAsync().Result);
                return true;
            }
            catch { return false; }
        }

        internal static string Str(Dictionary<string, object> d, string k) =>
            d.TryGetValue(k, out var v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
        internal static double Num(Dictionary<string, object> d, string k) =>
            d.TryGetValue(k, out var v) && double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out double n) ? n : 0;
    }

    /// <summary>What fuel costs per US gallon by fuel type ("100LL", "Jet A"), from /app/fuel-prices.json on the site
    /// ({ updated, prices: { type: price } }), read every six hours.</summary>
    public static class FuelPrices
    {
        /// <summary>When the site last set the prices, as it wrote it; null until they are read.</summary>
        public static string Updated { get; private set; }

        static volatile Dictionary<string, double> _prices = new Dictionary<string, double>();
        static Thread _thread;

        public static void Start()
        {
            if (_thread != null) return;
            _thread = new Thread(() => { while (true) { Refresh(); Thread.Sleep(TimeSpan.FromHours(6)); } })
                { IsBackground = true, Name = "FuelPrices" };
            _thread.Start();
        }

        /// <summary>The price of a gallon of this fuel; 0 when it is unknown.</summary>
        public static double PerGallon(string fuelType) =>
            fuelType != null && _prices.TryGetValue(fuelType.Trim(), out double p) ? p : 0;

        static void Refresh()
        {
            if (!ServerContent.Fetch("/app/fuel-prices.json", out var doc) || doc == null) return;
            var prices = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            if (doc.TryGetValue("prices", out var p) && p is Dictionary<string, object> pd)
                foreach (var type in pd.Keys) prices[type] = ServerContent.Num(pd, type);
            _prices = prices;
            Updated = ServerContent.Str(doc, "updated");
        }
    }
}
