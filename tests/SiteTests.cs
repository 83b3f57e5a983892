using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace MSFS.AutoPilot.Tests
{
    /// <summary>The program against the site stand-in (stubs/site.py): every key refused, plain files served.</summary>
    public class SiteTests
    {
        [Fact]
        public void TheSiteRefusesTheKeyAndNothingKeyedGetsPast()
        {
            using (var site = new Site())
            using (var w = Open(site))
            {
                Assert.Contains("doesn’t look like an Misavia key", w.Send("/api/license/activate", "{\"key\":\"AERO-1234\"}"));
                Assert.DoesNotContain("activate.php", site.Log);

                Assert.Contains("no key is valid here", w.Send("/api/license/activate", "{\"key\":\"aero-abcd-efgh-jkmn-pqrs\"}"));
                var lic = (Dictionary<string, object>)w.Status()["license"];
                Assert.Equal("Invalid", lic["state"]);
                Assert.Equal("AERO-…-PQRS", lic["key"]);

                Assert.Contains("Enter your Misavia key first: routes", w.Send("/api/routes/list", "{}"));
                Assert.Contains("\"error\":null", w.Send("/api/job/check", "{}"));
                Assert.Contains("Enter your Misavia key first.", w.Send("/api/job/plan", "{}"));
                Assert.Null(w.Status()["job"]);

                Assert.Contains("\"error\":null", w.Send("/api/license/remove", "{}"));
                Assert.Equal("Missing", ((Dictionary<string, object>)w.Status()["license"])["state"]);
                // The one activation is all that reached the site: no traffic, job or route call went out.
                Assert.Equal(1, site.Log.Split(new[] { "POST " }, StringSplitOptions.None).Length - 1);
            }
        }

        [Fact]
        public void SiteFilesShowInStatusAndTheUpdateIsDownloadedButNotInstalledHere()
        {
            using (var site = new Site())
            {
                File.WriteAllText(Path.Combine(site.Folder, "app", "fuel-prices.json"), "{\"updated\":\"2026-12-01\",\"prices\":{\"100LL\":6.85,\"Jet A\":5.9}}");
                File.WriteAllText(Path.Combine(site.Folder, "app", "update.json"), "{\"version\":\"9.9.9\",\"file\":\"Misavia-Setup-9.9.9.exe\"}");
                File.WriteAllBytes(Path.Combine(site.Folder, "app", "Misavia-Setup-9.9.9.exe"), new byte[4321]);
                using (var w = Open(site))
                {
                    var status = w.WaitFor(s => ((Dictionary<string, object>)s["fuel"])["pricePerGallon"] is decimal p && p > 0
                        && s["update"] is Dictionary<string, object> u && (bool)u["downloaded"]);
                    var fuel = (Dictionary<string, object>)status["fuel"];
                    Assert.Equal("2026-12-01", fuel["pricesUpdated"]);
                    Assert.Equal(fuel["fuelType"] as string == "100LL" ? 6.85m : 5.9m, fuel["pricePerGallon"]);
                    Assert.Equal("9.9.9", ((Dictionary<string, object>)status["update"])["version"]);
                    Assert.Equal(4321, new FileInfo(Path.Combine(w.Data, "Misavia", "update", "9.9.9", "Misavia-Setup-9.9.9.exe")).Length);
                    // Built from source here, so the install is refused.
                    Assert.Contains("build from source", w.Send("/api/update/install", "{}"));
                }
            }
            Assert.StartsWith("Not while flying", Updater.RestartAndUpdate(AppState.Flying));
        }

        [Fact]
        public void AtcDeliveryRecordsTheSitesRefusals()
        {
            using (var site = new Site())
            {
                string data = Exe.TempDir(), outDir = Path.Combine(data, "out");
                Directory.CreateDirectory(Path.Combine(data, "Misavia"));
                File.WriteAllText(Path.Combine(data, "Misavia", "settings.json"),
                    new JavaScriptSerializer().Serialize(new NetworkSettings { Key = "AERO-ABCD-EFGH-JKMN-PQRS", Callsign = "Test12" }));
                var (code, output) = Exe.Run(new[] { "--atc-delivery", outDir }, null, ("XDG_DATA_HOME", data), ("MISAVIA_SITE", site.Url));
                string delivery = File.ReadAllText(Path.Combine(outDir, "delivery.txt"));
                Assert.True(code == 0, output);
                Assert.Contains("new clip: http 403", delivery);
                Assert.Contains("wrong key: http 403", delivery);
                Assert.Contains("atc-voice.php", site.Log);
            }
        }

        /// <summary>The site stand-in on a free loopback port, serving a new folder; its request log is kept.</summary>
        sealed class Site : IDisposable
        {
            public readonly string Folder = Exe.TempDir(), Url;
            readonly Process _p;
            readonly StringBuilder _log = new StringBuilder();
            public string Log { get { lock (_log) return _log.ToString(); } }

            public Site()
            {
                Directory.CreateDirectory(Path.Combine(Folder, "app"));
                var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
                int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
                Url = "http://127.0.0.1:" + port;
                _p = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Exe.Dir, "..", "..", "..", "stubs", "site.py") + "\" " + port + " \"" + Folder + "\"")
                    { UseShellExecute = false, RedirectStandardError = true });
                _p.ErrorDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
                _p.BeginErrorReadLine();
                for (int i = 0; i < 100 && !Answers(Url); i++) Thread.Sleep(100);
            }

            public void Dispose() { _p.Kill(); _p.WaitForExit(); }
        }

        /// <summary>The main window pointed at the site; a message only this test's site serves tells this window's
        /// status from any other's.</summary>
        static Window Open(Site site)
        {
            string id = Guid.NewGuid().ToString("N");
            File.WriteAllText(Path.Combine(site.Folder, "app", "message.json"), "{\"id\":\"" + id + "\",\"text\":\"Hello.\",\"level\":\"info\"}");
            var w = new Window();
            w.Start(("MISAVIA_SITE", site.Url));
            w.WaitFor(s => s["message"] is Dictionary<string, object> m && (string)m["id"] == id);
            return w;
        }

        static bool Answers(string url)
        {
            try { using (var h = new HttpClient { Timeout = TimeSpan.FromSeconds(2) }) h.GetAsync(url).Wait(); return true; }
            catch (AggregateException) { return false; }
        }
    }
}
