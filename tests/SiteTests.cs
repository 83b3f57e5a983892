using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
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
                // A key of the wrong shape is refused without any activation request reaching the
                // site.
                Assert.Contains("doesn’t look like an Misavia key", w.Send("/api/license/activate", "{\"key\":\"AERO-1234\"}"));
                Assert.DoesNotContain("activate.php", site.Log);

                // A well-formed key goes to the site, which refuses it. The status then shows the
                // key in upper case, masked down to its first and last groups.
                Assert.Contains("no key is valid here", w.Send("/api/license/activate", "{\"key\":\"aero-abcd-efgh-jkmn-pqrs\"}"));
                var lic = (Dictionary<string, object>)w.Status()["license"];
                Assert.Equal("Invalid", lic["state"]);
                Assert.Equal("AERO-…-PQRS", lic["key"]);

                // Without a valid licence, routes and planning are refused, while the job check
                // returns no error.
                Assert.Contains("Enter your Misavia key first: routes", w.Send("/api/routes/list", "{}"));
                Assert.Contains("\"error\":null", w.Send("/api/job/check", "{}"));
                Assert.Contains("Enter your Misavia key first.", w.Send("/api/job/plan", "{}"));
                Assert.Null(w.Status()["job"]);

                Assert.Contains("\"error\":null", w.Send("/api/license/remove", "{}"));
                Assert.Equal("Missing", ((Dictionary<string, object>)w.Status()["license"])["state"]);
                // The one activation is all that reached the site: no traffic, job or route call went out.
                Assert.Equal(1, site.Log.Split(new[] { "POST " }, StringSplitOptions.None).Length - 1);

                // Site pages and the message's link go to the user's browser, which here only says what it was given.
                Assert.Null(w.Post("/api/open", new { page = "signup" }));
                // The message id is read from the status; the message's link is /news/.
                Assert.Null(w.Post("/api/content/open", new { which = "message", id = ((Dictionary<string, object>)w.Status()["message"])["id"] }));
                // The fake browser only echoes "browser got" and the address, so both pages show
                // up in the window's output, joined onto the site's address.
                w.Until(() => w.Output.Contains("browser got " + site.Url + "/account/signup.php") && w.Output.Contains("browser got " + site.Url + "/news/"),
                    "the pages never reached the browser");
            }
        }

        [Fact]
        public void SiteFilesShowInStatusAndTheUpdateIsDownloadedButNotInstalledHere()
        {
            using (var site = new Site())
            {
                // Two prices are served; the expected price depends on the fuel type the status
                // reports, 6.85 for 100LL and 5.9 otherwise.
                File.WriteAllText(Path.Combine(site.Folder, "app", "fuel-prices.json"), "{\"updated\":\"2026-12-01\",\"prices\":{\"100LL\":6.85,\"Jet A\":5.9}}");
                File.WriteAllText(Path.Combine(site.Folder, "app", "update.json"), "{\"version\":\"9.9.9\",\"file\":\"Misavia-Setup-9.9.9.exe\"}");
                File.WriteAllBytes(Path.Combine(site.Folder, "app", "Misavia-Setup-9.9.9.exe"), new byte[4321]);
                using (var w = Open(site))
                {
                    // WaitFor keeps reading the status until a positive price is known and the
                    // update is marked downloaded.
                    var status = w.WaitFor(s => ((Dictionary<string, object>)s["fuel"])["pricePerGallon"] is decimal p && p > 0
                        && s["update"] is Dictionary<string, object> u && (bool)u["downloaded"]);
                    var fuel = (Dictionary<string, object>)status["fuel"];
                    Assert.Equal("2026-12-01", fuel["pricesUpdated"]);
                    Assert.Equal(fuel["fuelType"] as string == "100LL" ? 6.85m : 5.9m, fuel["pricePerGallon"]);
                    Assert.Equal("9.9.9", ((Dictionary<string, object>)status["update"])["version"]);
                    // The installer must land under the window's data folder in update/<version>,
                    // with the served length of 4321 bytes.
                    Assert.Equal(4321, new FileInfo(Path.Combine(w.Data, "Misavia", "update", "9.9.9", "Misavia-Setup-9.9.9.exe")).Length);
                    // Built from source here, so the install is refused.
                    Assert.Contains("build from source", w.Send("/api/update/install", "{}"));
                }
            }
            // RestartAndUpdate is called directly in the test process; in the Flying state it
            // refuses with a message.
            Assert.StartsWith("Not while flying", Updater.RestartAndUpdate(AppState.Flying));
        }

        [Fact]
        public void AtcDeliveryRecordsTheSitesRefusals()
        {
            using (var site = new Site())
            {
                string data = Exe.TempDir(), outDir = Path.Combine(data, "out");
                Directory.CreateDirectory(Path.Combine(data, "Misavia"));
                // A key and a callsign are placed in the settings file under the data folder that
                // XDG_DATA_HOME points to.
                File.WriteAllText(Path.Combine(data, "Misavia", "settings.json"),
                    new JavaScriptSerializer().Serialize(new NetworkSettings { Key = "AERO-ABCD-EFGH-JKMN-PQRS", Callsign = "Test12" }));
                var (code, output) = Exe.Run(new[] { "--atc-delivery", outDir }, null, ("XDG_DATA_HOME", data), ("MISAVIA_SITE", site.Url));
                string delivery = File.ReadAllText(Path.Combine(outDir, "delivery.txt"));
                // The job must exit 0 even though the site refuses both requests with 403.
                Assert.True(code == 0, output);
                Assert.Contains("new clip: http 403", delivery);
                Assert.Contains("wrong key: http 403", delivery);
                Assert.Contains("atc-voice.php", site.Log);
            }
        }

        [Fact]
        public void AProfileBundleNotSignedByTheProgramsKeyIsRefused()
        {
            using (var site = new Site())
            {
                // A bundle in every way acceptable but for its key: the envelope ProfileBundle.Sign writes, signed with the test's own.
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                // The envelope holds a base64 JSON payload of a version, a commit, a creation time
                // and the 172 profile without its notes, plus a base64 SHA-256 PKCS#1 signature
                // over those payload bytes.
                byte[] payload = Encoding.UTF8.GetBytes(ser.Serialize(new Dictionary<string, object> { { "version", 99 }, { "commit", "test" },
                    { "created", DateTime.UtcNow.ToString("o") }, { "profiles", new Dictionary<string, string> { { "cessna-172.json",
                        ProfileBundle.WithoutNotes(File.ReadAllText(Path.Combine(Exe.Dir, "aircraft", "cessna-172.json"))) } } } }));
                byte[] sig;
                // The key is generated here, so the signature can't verify with the program's key.
                using (var rsa = new RSACryptoServiceProvider(2048)) sig = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                File.WriteAllText(Path.Combine(site.Folder, "app", "profiles.json"),
                    ser.Serialize(new { payload = Convert.ToBase64String(payload), sig = Convert.ToBase64String(sig) }));
                using (var w = Open(site, ("MISAVIA_SERVER_PROFILES", "1")))
                {
                    // The first refusal happens at startup, before Open returns.
                    Assert.Contains("Profiles: first profiles.json server bundle refused -- bad signature.", w.Output);
                    // "Check for changes" fetches it again, and refuses it again.
                    Assert.Null(w.Post("/api/aircraft/refresh"));
                    w.Until(() => w.Output.Contains("Profiles: downloaded profiles.json server bundle refused -- bad signature.")
                        && site.Log.Split(new[] { "GET /app/profiles.json" }, StringSplitOptions.None).Length - 1 == 2, "no second refusal");
                    // The aircraft folder's profiles stay in use, and nothing was saved to be used next time.
                    Assert.Equal("installed (0)", w.Status()["profileBundle"]);
                    Assert.False(File.Exists(Path.Combine(w.Data, "Misavia", "profiles", "profiles.json")));
                }
            }
        }

        [Fact]
        public void NoFlightLogIsUploadedWithoutALicence()
        {
            // site is declared outside the using so that its Log can still be read after Dispose.
            var site = new Site();
            using (site)
            {
                string data = Exe.TempDir();
                Directory.CreateDirectory(Path.Combine(data, "Misavia"));
                File.WriteAllText(Path.Combine(data, "Misavia", "settings.json"),
                    new JavaScriptSerializer().Serialize(new NetworkSettings { Key = "AERO-ABCD-EFGH-JKMN-PQRS", ShareLogs = true }));
                // No sim, so the console ends at once; on the way out the log is offered for upload.
                var (_, output) = Exe.Run(new[] { "--console" }, "", ("XDG_DATA_HOME", data), ("MISAVIA_SITE", site.Url),
                    ("SIMCONNECT_WORLD", Path.Combine(data, "none.json")));
                Assert.Contains("Misavia closing.", output);
            }
            // Read once the stand-in has stopped, so its log is whole.
            Assert.DoesNotContain("log-upload.php", site.Log);
        }

        /// <summary>The site stand-in on a free loopback port, serving a new folder; its request log is kept.</summary>
        sealed class Site : IDisposable
        {
            /// <summary>
            /// Folder is a new temporary folder with an app subfolder for the served files; Url is
            /// set in the constructor.
            /// </summary>
            public readonly string Folder = Exe.TempDir(), Url;
            readonly Process _p;
            readonly StringBuilder _log = new StringBuilder();
            /// <summary>
            /// The log is appended on the process's event thread, hence the lock on both reading
            /// and writing.
            /// </summary>
            public string Log { get { lock (_log) return _log.ToString(); } }

            public Site()
            {
                Directory.CreateDirectory(Path.Combine(Folder, "app"));
                // Port 0 asks the system for a free port, which is released again so the script
                // can bind it.
                var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
                int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
                Url = "http://127.0.0.1:" + port;
                _p = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Exe.Dir, "..", "..", "..", "stubs", "site.py") + "\" " + port + " \"" + Folder + "\"")
                    { UseShellExecute = false, RedirectStandardError = true });
                // Each standard-error line of the script becomes one log line.
                _p.ErrorDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
                _p.BeginErrorReadLine();
                // The constructor polls up to 100 times, 100 ms apart, and goes on even if the
                // site never answers.
                for (int i = 0; i < 100 && !Answers(Url); i++) Thread.Sleep(100);
            }

            /// <summary>
            /// WaitForExit with no timeout also waits for the redirected standard-error handlers to
            /// finish, so Log is complete once Dispose returns.
            /// </summary>
            public void Dispose() { _p.Kill(); _p.WaitForExit(); }
        }

        /// <summary>The main window pointed at the site; a message only this test's site serves tells this window's
        /// status from any other's.</summary>
        static Window Open(Site site, params (string, string)[] env)
        {
            // A new id for each window lets WaitFor tell this site's message from any other.
            string id = Guid.NewGuid().ToString("N");
            File.WriteAllText(Path.Combine(site.Folder, "app", "message.json"), "{\"id\":\"" + id + "\",\"text\":\"Hello.\",\"level\":\"info\",\"link\":\"/news/\"}");
            var w = new Window();
            // The user's browser for web pages: one that prints the address it was given.
            Directory.CreateDirectory(Path.Combine(w.Data, "applications"));
            // The desktop entry's command echoes "browser got" followed by the %u address it is
            // handed.
            File.WriteAllText(Path.Combine(w.Data, "applications", "say-url.desktop"), "[Desktop Entry]\nType=Application\nName=say-url\nExec=echo browser got %u\n");
            Directory.CreateDirectory(Path.Combine(w.Home, ".config"));
            // mimeapps.list makes that entry the handler for http links.
            File.WriteAllText(Path.Combine(w.Home, ".config", "mimeapps.list"), "[Default Applications]\nx-scheme-handler/http=say-url.desktop\n");
            w.Start(new[] { ("MISAVIA_SITE", site.Url) }.Concat(env).ToArray());
            w.WaitFor(s => s["message"] is Dictionary<string, object> m && (string)m["id"] == id);
            return w;
        }

        static bool Answers(string url)
        {
            // Any HTTP response counts as an answer, since GetAsync doesn't throw on an error
            // status. Only a failed connection or a timeout, wrapped in an AggregateException by
            // Wait, counts as none.
            try { using (var h = new HttpClient { Timeout = TimeSpan.FromSeconds(2) }) h.GetAsync(url).Wait(); return true; }
            catch (AggregateException) { return false; }
        }
    }
}
