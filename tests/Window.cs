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

namespace MSFS.AutoPilot.Tests
{
    /// <summary>The main window, started as a user starts it (under Xvfb) with its home in a new temp folder, and
    /// reached through its local web server the way its page reaches it.</summary>
    public class Window : IDisposable
    {
        public const string Url = "http://localhost:8766/";
        public readonly string Home = Exe.TempDir(), Data;
        public readonly HttpClient Http = new HttpClient { BaseAddress = new Uri(Url), Timeout = TimeSpan.FromSeconds(60) };
        protected static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly StringBuilder _out = new StringBuilder();
        Process _app, _xvfb;

        /// <summary>Only the home: files put in it before <see cref="Start"/> are there when the program starts.</summary>
        public Window() { Data = Path.Combine(Home, ".local", "share"); }

        /// <summary>Starts the program with this environment beyond its home and display; returns once the page answers.</summary>
        public void Start(params (string name, string value)[] env)
        {
            string display = Environment.GetEnvironmentVariable("DISPLAY");
            if (string.IsNullOrEmpty(display))
            {
                _xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1") { UseShellExecute = false, RedirectStandardOutput = true });
                display = ":" + _xvfb.StandardOutput.ReadLine();
            }
            // The window of a test run before this one may still be closing: its port is waited for.
            for (int i = 0; ; i++)
            {
                try { var l = new TcpListener(IPAddress.Loopback, 8766); l.Start(); l.Stop(); break; }
                catch (SocketException) when (i < 120) { Thread.Sleep(1000); }
            }
            var psi = new ProcessStartInfo("mono", "--debug \"" + Path.Combine(Exe.Dir, "MSFS.AutoPilot.exe") + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Exe.Dir };
            foreach (var (k, v) in new[] { ("HOME", Home), ("XDG_DATA_HOME", Data), ("XDG_CONFIG_HOME", Path.Combine(Home, ".config")),
                ("DISPLAY", display), ("MONO_IOMAP", "all") })
                psi.EnvironmentVariables[k] = v;
            foreach (var (k, v) in env) psi.EnvironmentVariables[k] = v;
            _app = Process.Start(psi);
            _app.OutputDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
            _app.ErrorDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
            _app.BeginOutputReadLine(); _app.BeginErrorReadLine();
            Until(() =>
            {
                try { using (var c = new HttpClient { Timeout = TimeSpan.FromSeconds(3) }) c.GetAsync(Url).Wait(); return true; }
                catch (AggregateException) { return false; }
            }, "the window did not come up");
        }

        public string Output { get { lock (_out) return _out.ToString(); } }

        public void Until(Func<bool> ok, string what, int seconds = 60)
        {
            for (var sw = Stopwatch.StartNew(); !ok(); Thread.Sleep(500))
                if (sw.Elapsed.TotalSeconds > seconds || _app.HasExited || Output.Contains("Couldn't start the app window"))
                    throw new Exception(what + ":\n" + Output);
        }

        public Dictionary<string, object> Get(string path) =>
            (Dictionary<string, object>)Json.DeserializeObject(Http.GetStringAsync(path).Result);

        public Dictionary<string, object> Status() => Get("api/status");

        /// <summary>The status once it passes this test.</summary>
        public Dictionary<string, object> WaitFor(Func<Dictionary<string, object>, bool> ready, int seconds = 90)
        {
            Dictionary<string, object> s = null;
            Until(() => { try { return ready(s = Status()); } catch (AggregateException) { return false; } }, "status never got there", seconds);
            return s;
        }

        /// <summary>A POST as the page makes it (its Origin, unless other headers are given); a string body is sent as it is.</summary>
        HttpResponseMessage Reply(string path, object body, (string, string)[] headers)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(body as string ?? Json.Serialize(body ?? new { }), Encoding.UTF8, "application/json") };
            foreach (var (k, v) in headers.Length > 0 ? headers : new[] { ("Origin", Url.TrimEnd('/')) }) req.Headers.Add(k, v);
            return Http.SendAsync(req).Result;
        }

        /// <summary>Posts as the page does; returns the reply's text.</summary>
        public string Send(string path, object body = null) => Reply(path, body, new (string, string)[0]).Content.ReadAsStringAsync().Result;

        /// <summary>Posts as the page does; returns the reply's error (null when done), or the status code when refused.</summary>
        public string Post(string path, object body = null, params (string, string)[] headers)
        {
            var r = Reply(path, body, headers);
            if (r.StatusCode != HttpStatusCode.OK) return ((int)r.StatusCode).ToString();
            return ((Dictionary<string, object>)Json.DeserializeObject(r.Content.ReadAsStringAsync().Result))["error"] as string;
        }

        public void Dispose()
        {
            try { _app?.Kill(); _app?.WaitForExit(10000); } catch { }
            try { _xvfb?.Kill(); } catch { }
            Http.Dispose();
        }
    }
}
