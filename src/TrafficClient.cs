using System;
using System.Collections.Generic;

namespace MSFS.AutoPilot
{
    public sealed class TrafficClient : IDisposable
    {
        public static string SiteUrl(string path) =>
            (Environment.GetEnvironmentVariable("MISAVIA_SITE") ?? "https://misavia.com").TrimEnd('/') + path;

        public static void OpenInBrowser(string url) =>
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });

        public IReadOnlyList<TrafficFlight> Traffic { get; private set; } = new List<TrafficFlight>();
        public bool HiddenOnMap { get; private set; }
        public string Status { get; private set; }

        public TrafficClient(NetworkSettings settings, Func<object> position, Func<string> aircraft, Func<List<double[]>> route) { }

        public void SendRating(int stars, string comment) { }

        public void Dispose() { }
    }
}
