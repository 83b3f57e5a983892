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
            using (var w = new Window(site))
            {
                Assert.Contains("doesn’t look like an Misavia key", w.Post("/api/license/activate", "{\"key\":\"AERO-1234\"}"));
                Assert.DoesNotContain("activate.php", site.Log);

                Assert.Contains("no key is valid here", w.Post("/api/license/activate", "{\"key\":\"aero-abcd-efgh-jkmn-pqrs\"}"));
                var lic = (Dictionary<string, object>)w.Status()["license"];
                Assert.Equal("Invalid", lic["state"]);
                Assert.Equal("AERO-…-PQRS", lic["key"]);

                Assert.Contains("Enter your Misavia key first: routes", w.Post("/api/routes/list", "{}"));
                Assert.Contains("\"error\":null", w.Post("/api/job/check", "{}"));
                Assert.Contains("Enter your Misavia key first.", w.Post("/api/job/plan", "{}"));
                Assert.Null(w.Status()["job"]);

                Assert.Contains("\"error\":null", w.Post("/api/license/remove", "{}"));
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
                using (var w = new Window(site))
                {
                    var status = w.WaitFor(s => ((Dictionary<string, object>)s["fuel"])["pricePerGallon"] is decimal p && p > 0
                        && s["update"] is Dictionary<string, object> u && (bool)u["downloaded"]);
                    var fuel = (Dictionary<string, object>)status["fuel"];
                    Assert.Equal("2026-12-01", fuel["pricesUpdated"]);
                    Assert.Equal(fuel["fuelType"] as string == "100LL" ? 6.85m : 5.9m, fuel["pricePerGallon"]);
                    Assert.Equal("9.9.9", ((Dictionary<string, object>)status["update"])["version"]);
                    Assert.Equal(4321, new FileInfo(Path.Combine(w.Data, "Misavia", "update", "9.9.9", "Misavia-Setup-9.9.9.exe")).Length);
                    // Built from source here, so the install is refused.
                    Assert.Contains("build from source", w.Post("/api/update/install", "{}"));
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

        /// <summary>The main window, started as a user starts it (own data folder, pointed at the site), reached
        /// through its local web server the way its page reaches it.</summary>
        sealed class Window : IDisposable
        {
            const string Url = "http://localhost:8766";
            public readonly string Data = Exe.TempDir();
            readonly Process _p;
            readonly StringBuilder _out = new StringBuilder();
            readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            readonly string _id = Guid.NewGuid().ToString("N");

            public Window(Site site)
            {
                // Another window still on the port would answer in this one's place.
                for (int i = 0; i < 600 && Answers(Url + "/insim/ping"); i++) Thread.Sleep(100);
                // A message only this test's site serves tells this window's status from any other's.
                File.WriteAllText(Path.Combine(site.Folder, "app", "message.json"), "{\"id\":\"" + _id + "\",\"text\":\"Hello.\",\"level\":\"info\"}");
                var psi = new ProcessStartInfo("mono", "--debug \"" + Path.Combine(Exe.Dir, "MSFS.AutoPilot.exe") + "\"")
                    { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Exe.Dir };
                psi.EnvironmentVariables["DISPLAY"] = Environment.GetEnvironmentVariable("DISPLAY") ?? ":99";
                psi.EnvironmentVariables["XDG_DATA_HOME"] = Data;
                psi.EnvironmentVariables["MISAVIA_SITE"] = site.Url;
                _p = Process.Start(psi);
                _p.OutputDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
                _p.ErrorDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
                _p.BeginOutputReadLine(); _p.BeginErrorReadLine();
                WaitFor(s => s["message"] is Dictionary<string, object> m && (string)m["id"] == _id);
            }

            public Dictionary<string, object> Status() =>
                new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(_http.GetStringAsync(Url + "/api/status").Result);

            public Dictionary<string, object> WaitFor(Func<Dictionary<string, object>, bool> ready)
            {
                for (var until = DateTime.UtcNow.AddSeconds(90); DateTime.UtcNow < until; Thread.Sleep(500))
                {
                    Assert.False(_p.HasExited, "the window closed: " + _out);
                    try { var s = Status(); if (ready(s)) return s; } catch (AggregateException) { }
                }
                lock (_out) throw new TimeoutException("status never got there: " + _out);
            }

            /// <summary>A POST from the window's own page (same Origin).</summary>
            public string Post(string path, string json)
            {
                var req = new HttpRequestMessage(HttpMethod.Post, Url + path) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
                req.Headers.Add("Origin", Url);
                return _http.SendAsync(req).Result.Content.ReadAsStringAsync().Result;
            }

            public void Dispose() { _p.Kill(); _p.WaitForExit(); }
        }

        static bool Answers(string url)
        {
            try { using (var h = new HttpClient { Timeout = TimeSpan.FromSeconds(2) }) h.GetAsync(url).Wait(); return true; }
            catch (AggregateException) { return false; }
        }
    }
}
