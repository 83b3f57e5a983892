/*
 * Starts the program against a copy of the sim's world with a few profile files seeded into a new
 * home, then drives its local web server as the page does. The constructor reads world.json, lays
 * any given variables over its user aircraft, writes the copy into the home, seeds the files,
 * starts the program and blocks until the status leaves Disconnected. xUnit builds each fixture
 * once per test class, so all the tests of a class share one running program and whatever
 * settings, saves and flights they leave behind. The tests check status, settings, overrides,
 * saved locations, map data, the in-sim page, licence refusals, cross-site refusals and a
 * helicopter hover test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace MSFS.AutoPilot.Tests
{
    /// <summary>The main window with the stand-in sim's world copied into its home; its web page driven over HTTP
    /// on loopback, as the page drives it.</summary>
    public class WebUiWindow : Window
    {
        /// <summary>
        /// Full path of the world copy in the home; the program reads it through SIMCONNECT_WORLD,
        /// and W1 reads it back to compare with the status.
        /// </summary>
        public readonly string World;

        /// <summary>
        /// No overlay: the world's user aircraft is used as it is.
        /// </summary>
        public WebUiWindow() : this(null) { }

        /// <param name="user">Variables laid over the world's user aircraft.</param>
        protected WebUiWindow(Dictionary<string, object> user)
        {
            var world = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(Path.Combine(Exe.Dir, "world.json")));
            // A null overlay is treated as empty; any key that is already there is replaced.
            foreach (var kv in user ?? new Dictionary<string, object>()) ((Dictionary<string, object>)world["user"])[kv.Key] = kv.Value;
            File.WriteAllText(World = Path.Combine(Home, "world.json"), Json.Serialize(world));
            Seed();
            // Start waits for the page to answer, but not for the sim connection, which the next
            // wait covers.
            Start(("SIMCONNECT_WORLD", World), ("MISAVIA_SITE", "http://127.0.0.1:9"));
            // Up once it has connected to the sim.
            WaitFor(s => (string)s["state"] != "Disconnected", 60);
        }

        /// <summary>Files the try puts in the user's profile before the start.</summary>
        void Seed()
        {
            // The account's flag for the Aircraft tab, as a confirmed account leaves it.
            Directory.CreateDirectory(Path.Combine(Data, "Misavia"));
            // The Aircraft tab is shown only for a confirmed account, so this flag has to be there
            // before the start for W4 to reach the tab's endpoints.
            File.WriteAllText(Path.Combine(Data, "Misavia", "aircraft-tab.txt"), "1");
            // The sim's own config, naming its package folder.
            string cfg = Path.Combine(Home, ".config", "Microsoft Flight Simulator 2024");
            Directory.CreateDirectory(cfg);
            Directory.CreateDirectory(Path.Combine(Home, "sim-packages"));
            // The sim config names sim-packages as its package folder; W8 later finds the panel
            // installed under that folder.
            File.WriteAllText(Path.Combine(cfg, "UserCfg.opt"), "InstalledPackagesPath \"" + Path.Combine(Home, "sim-packages") + "\"\n");
            // A terrain tile (flat, 128 m) and a map tile, in the caches the program reads.
            Directory.CreateDirectory(Path.Combine(Data, "Misavia", "terrain", "10"));
            // A tile of grey value 128 is flat terrain of 128 m at every point; W7 reads 420 from
            // it, which is 128 m in feet, rounded.
            File.WriteAllBytes(Path.Combine(Data, "Misavia", "terrain", "10", "164_358.png"), Png(128));
            Directory.CreateDirectory(Path.Combine(Data, "Misavia", "tiles", "sat", "12", "656"));
            File.WriteAllBytes(Path.Combine(Data, "Misavia", "tiles", "sat", "12", "656", "1432.tile"), Png(7));
        }

        /// <summary>A 256×256 grey PNG, each byte this value.</summary>
        static byte[] Png(byte grey)
        {
            // 256 rows of 257 bytes each: a zero filter byte and then 256 pixel bytes, one byte
            // per pixel, as the header's 8-bit grey format needs.
            var raw = new byte[257 * 256];
            for (int i = 0; i < raw.Length; i++) raw[i] = i % 257 == 0 ? (byte)0 : grey;
            var z = new MemoryStream();
            // The zlib header comes first, because DeflateStream writes only raw deflate data with
            // no wrapper.
            z.WriteByte(0x78); z.WriteByte(0x9C);
            // leaveOpen keeps z usable after the dispose; the dispose flushes the last deflate
            // block, which has to happen before the trailer is written.
            using (var d = new DeflateStream(z, CompressionMode.Compress, true)) d.Write(raw, 0, raw.Length);
            uint a = 1, b = 0;
            // Adler-32 of the uncompressed rows, modulo 65521, written big-endian as the zlib
            // trailer.
            foreach (byte x in raw) { a = (a + x) % 65521; b = (b + a) % 65521; }
            Be(z, b << 16 | a);
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            // The IHDR data give width and height as big-endian 4-byte values, followed by the bit
            // depth and format bytes.
            Chunk(png, "IHDR", new byte[] { 0, 0, 1, 0, 0, 0, 1, 0, 8, 0, 0, 0, 0 });
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        /// <summary>
        /// Writes one PNG chunk: its data length, then the type followed by the data, then the
        /// CRC-32 of the type and data together.
        /// </summary>
        static void Chunk(Stream s, string type, byte[] data)
        {
            Be(s, (uint)data.Length);
            byte[] td = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            s.Write(td, 0, td.Length);
            uint c = 0xFFFFFFFF;
            // A bitwise CRC-32 with the reflected polynomial; 0 - (c & 1) is all ones when the low
            // bit is set and zero otherwise, so the polynomial is XORed in only for a set bit.
            foreach (byte x in td) { c ^= x; for (int k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320 & (0 - (c & 1))); }
            Be(s, ~c);
        }

        /// <summary>
        /// Writes v as four bytes, most significant first, as PNG and zlib both expect.
        /// </summary>
        static void Be(Stream s, uint v) { for (int i = 24; i >= 0; i -= 8) s.WriteByte((byte)(v >> i)); }
    }

    /// <summary>
    /// The tests run in an order xUnit does not promise, so each one must hold whatever the others
    /// have already changed in the shared program.
    /// </summary>
    public class WebUiTests : IClassFixture<WebUiWindow>
    {
        readonly WebUiWindow _w;
        public WebUiTests(WebUiWindow w) { _w = w; }

        /// <summary>
        /// Reads a nested JSON object by key; it throws on a missing key or when the value is not
        /// an object.
        /// </summary>
        static Dictionary<string, object> D(object o, string key) => (Dictionary<string, object>)((Dictionary<string, object>)o)[key];
        /// <summary>
        /// JavaScriptSerializer returns whole numbers as int and fractions as decimal, so values
        /// are brought to double before they are compared.
        /// </summary>
        static double N(object o) => Convert.ToDouble(o);

        [Fact]
        public void W1_PageIsServedAndStatusReflectsTheSim()
        {
            Assert.Contains("/api/status", _w.Http.GetStringAsync("").Result);
            var user = D(new JavaScriptSerializer().DeserializeObject(File.ReadAllText(_w.World)), "user");
            var s = _w.Get("api/status");
            Assert.Equal("Ready", s["state"]);
            Assert.Equal(user["TITLE"], s["aircraft"]);
            Assert.Equal("Cessna 172", s["profileName"]);
            var cur = D(s, "current");
            // Latitude is compared to 5 decimal places, while the heading is compared exactly.
            Assert.Equal(N(user["PLANE LATITUDE"]), N(cur["lat"]), 5);
            Assert.Equal(N(user["PLANE HEADING DEGREES TRUE"]), N(cur["heading"]));
            // Track is the true heading less MAGVAR; for example a heading of 160 with a MAGVAR of
            // 15 gives 145.
            Assert.Equal(N(user["PLANE HEADING DEGREES TRUE"]) - N(user["MAGVAR"]), N(cur["track"]));
            Assert.StartsWith("KSEA ", (string)D(s, "departure")["label"]);
            Assert.Equal(true, s["onGround"]);
            // No key has been entered in this home, so the licence is not valid.
            Assert.Equal(false, D(s, "license")["valid"]);
            Assert.True(_w.Get("api/telemetry").ContainsKey("variables"));
        }

        [Fact]
        public void W3_SettingsAreSavedAndReadBack()
        {
            string file = Path.Combine(_w.Data, "Misavia", "settings.json");
            // Post returns null when the reply carries no error.
            Assert.Null(_w.Post("/api/settings/lights", new { on = false }));
            Assert.Equal(false, _w.Get("api/status")["handlesLights"]);
            Assert.Contains("\"HandleLights\":false", File.ReadAllText(file));
            Assert.Null(_w.Post("/api/settings/park-fuel", new { on = true }));
            Assert.Equal(true, _w.Get("api/status")["parkAtFuel"]);
            Assert.Null(_w.Post("/api/settings/atc-choice", new { choice = "sim" }));
            Assert.Null(_w.Post("/api/atc/mode", new { mode = "button" }));
            var atc = D(_w.Get("api/status"), "atc");
            // Choosing "sim" shows up as followTower and is saved as FollowAtc; an unknown choice
            // such as "tower" is refused with a message.
            Assert.Equal(true, atc["followTower"]);
            Assert.Equal("button", atc["mode"]);
            Assert.Equal("Unknown ATC choice.", _w.Post("/api/settings/atc-choice", new { choice = "tower" }));
            Assert.Contains("\"FollowAtc\":true", File.ReadAllText(file));
        }

        [Fact]
        public void W4_AircraftTabDescribesSavesAndResets()
        {
            Dictionary<string, object> Cruise() => ((object[])D(_w.Get("api/aircraft/settings"), "tab")["settings"])
                .Cast<Dictionary<string, object>>().Single(x => (string)x["key"] == "CruiseIas");
            var c = Cruise();
            Assert.Equal(110.0, N(c["value"]));
            Assert.Equal(false, c["own"]);
            // A value saved for the aircraft marks it own and goes to aircraft-settings.json.
            Assert.Null(_w.Post("/api/aircraft/save", new { values = new { CruiseIas = 100 } }));
            c = Cruise();
            Assert.Equal(100.0, N(c["value"]));
            Assert.Equal(true, c["own"]);
            Assert.Contains("\"CruiseIas\":100", File.ReadAllText(Path.Combine(_w.Data, "Misavia", "aircraft-settings.json")));
            // 200 is outside this aircraft's allowed cruise range, so the save is refused with the
            // range in the message.
            Assert.Equal("Cruise speed: 88 kt to 115 kt on this aircraft.", _w.Post("/api/aircraft/save", new { values = new { CruiseIas = 200 } }));
            // After a reset with an empty key, CruiseIas is back to 110 and no longer own.
            Assert.Null(_w.Post("/api/aircraft/reset", new { key = "" }));
            c = Cruise();
            Assert.Equal(110.0, N(c["value"]));
            Assert.Equal(false, c["own"]);
            Assert.Null(_w.Post("/api/aircraft/reload", new { reset = false }));
            Assert.Null(_w.Post("/api/aircraft/refresh"));
        }

        [Fact]
        public void W5_OverridesCheckTheirInputAndNeedAFlight()
        {
            // Each bad value is reported before the not-flying check: 400 fails the heading range
            // while 270 passes it and then meets "isn't flying".
            Assert.Equal("Enter a heading from 1 to 360.", _w.Post("/api/heading", new { hdg = "400" }));
            Assert.Equal("Enter an altitude in feet, 500 or more.", _w.Post("/api/altitude", new { alt = "100" }));
            Assert.Equal("Enter a speed in knots.", _w.Post("/api/speed", new { kt = "fast" }));
            Assert.Equal("Misavia isn't flying.", _w.Post("/api/heading", new { hdg = "270" }));
            Assert.Equal("Misavia isn't flying.", _w.Post("/api/altitude", new { alt = "4500" }));
            // Disengaging while not flying returns no error and leaves the state at Ready.
            Assert.Null(_w.Post("/api/disengage"));
            Assert.Null(_w.Post("/api/disengage/stuck"));
            Assert.Equal("Ready", _w.Get("api/status")["state"]);
        }

        [Fact]
        public void W6_ALocationIsSavedAndLoaded()
        {
            Assert.Null(_w.Post("/api/location/save"));
            var saved = (object[])_w.Get("api/status")["savedLocations"];
            string name = Assert.IsType<string>(Assert.Single(saved));
            Assert.EndsWith("Cessna Skyhawk G1000 Asobo at KSEA", name);
            // The saved location is written as a .FLT file named after the location, in
            // Misavia/Saved flights under the home.
            Assert.True(File.Exists(Path.Combine(_w.Home, "Misavia", "Saved flights", name + ".FLT")));
            Assert.Null(_w.Post("/api/location/load", new { name }));
            // A name with a parent-folder step gets the same not-there reply as any other missing
            // name.
            Assert.Equal("That saved location isn't there any more.", _w.Post("/api/location/load", new { name = "../nothing" }));
        }

        [Fact]
        public void W7_MapDataInView()
        {
            const string box = "s=47&n=48&w=-123&e=-122";
            // The airport list is loaded in the background; until known is true, an empty list
            // means only that it is not loaded yet.
            _w.Until(() => (bool)_w.Get("api/airports?" + box)["known"], "no airport list");
            var airports = ((object[])_w.Get("api/airports?" + box)["airports"]).Cast<object[]>().Select(a => (string)a[0]).ToList();
            Assert.Equal(new[] { "KBFI", "KSEA" }, airports.OrderBy(a => a));
            Assert.Empty((object[])_w.Get("api/airports?s=0&n=1&w=0&e=1")["airports"]);
            // The request repeats KSEA in another case and adds an unknown code, and pending still
            // has to reach zero.
            _w.Until(() => N(_w.Get("api/airportsize?icao=KSEA,ksea,X")["pending"]) == 0, "no airport size");
            var sizes = D(_w.Get("api/airportsize?icao=KSEA"), "sizes");
            Assert.Equal(11900.0, N(sizes["KSEA"]));
            Assert.Contains("KSEA", ((object[])_w.Get("api/fuelspots?" + box)["fuel"]).Cast<object[]>().Select(f => (string)f[0]));
            var rw = _w.Get("api/runways");
            Assert.Equal("KSEA", rw["airport"]);
            Assert.Contains("16L", ((object[])rw["runways"]).Cast<Dictionary<string, object>>().Select(r => (string)r["end"]));
            // The seeded tile is 128 m everywhere; the first ask starts the read.
            _w.Until(() => ((object[])_w.Get("api/terrain?pts=47.45,-122.30")["points"])[0] != null, "no terrain");
            // Three points: a good one, one with no longitude, and one at latitude 99; the last
            // two come back as null.
            var pts = (object[])_w.Get("api/terrain?pts=47.45,-122.30;47.45;99,0")["points"];
            Assert.Equal(new object[] { 420, null, null }, pts.Select(p => p == null ? null : (object)(int)N(p)));
            var tile = _w.Http.GetAsync("tiles/sat/12/656/1432").Result;
            Assert.Equal("image/png", tile.Content.Headers.ContentType.MediaType);
            // Zoom 30 has no tile, so the server replies 404 instead of an image.
            Assert.Equal(404, (int)_w.Http.GetAsync("tiles/sat/30/0/0").Result.StatusCode);
        }

        [Fact]
        public void W8_InSimPageAndThePanelInstalledIntoTheSim()
        {
            Assert.Contains("/api/insim", _w.Http.GetStringAsync("insim").Result);
            // The ping route answers with plain text, not JSON.
            Assert.Equal("misavia", _w.Http.GetStringAsync("insim/ping").Result);
            var s = _w.Get("api/insim");
            Assert.Equal("Ready", s["state"]);
            Assert.Equal("KSEA 16L", s["departure"]);
            Assert.Null(_w.Post("/api/settings/insim-tab", new { tab = "map", view = "streets" }));
            s = _w.Get("api/insim");
            Assert.Equal("map", s["tab"]);
            Assert.Equal("streets", s["mapView"]);
            // The in-sim map uses the same departure as the main status.
            Assert.Equal(N(D(_w.Get("api/status"), "departure")["lat"]), N(D(_w.Get("api/insim/map"), "departure")["lat"]));
            Assert.Equal("installed", D(_w.Get("api/status"), "panel")["state"]);
            Assert.True(File.Exists(Path.Combine(_w.Home, "sim-packages", "Community2024", "misavia-toolbar-panel", "manifest.json")));
        }

        [Fact]
        public void W9_FlightActionsAnswerTheLicenceRefusal()
        {
            // Every flight action is refused while there is no key; the body carries fields that
            // some of these routes read.
            foreach (string p in new[] { "/api/plan", "/api/start", "/api/taxi/plan", "/api/taxi/go", "/api/taxi/pushback",
                "/api/taxi/lineup", "/api/taxi/in", "/api/fullauto", "/api/fuel/add", "/api/job/plan", "/api/rate", "/api/refresh" })
                Assert.Equal("Enter your Misavia key first.", _w.Post(p, new { kind = "pattern", stars = 5 }));
            Assert.Equal("Ready", _w.Get("api/status")["state"]);
            // The hover route is open without a licence, and refuses an aeroplane.
            Assert.Equal("The hover test is for helicopters with a profile.", _w.Post("/api/heli/hover"));
        }

        [Fact]
        public void PostsFromAnotherSiteAreRefused()
        {
            // A foreign Origin, a cross-site fetch header and localhost on another port are each
            // refused with 403.
            Assert.Equal("403", _w.Post("/api/settings/share-logs", new { on = false }, ("Origin", "http://evil.example")));
            Assert.Equal("403", _w.Post("/api/settings/share-logs", new { on = false }, ("Sec-Fetch-Site", "cross-site")));
            Assert.Equal("403", _w.Post("/api/settings/share-logs", new { on = false }, ("Origin", "http://localhost:9999")));
            // shareLogs is still true, so none of the refused posts changed the setting.
            Assert.Equal(true, _w.Get("api/status")["shareLogs"]);
            Assert.Null(_w.Post("/api/settings/share-logs", new { on = true }, ("Origin", "http://localhost:8766"), ("Sec-Fetch-Site", "same-origin")));
        }
    }

    /// <summary>The window with a helicopter loaded in the stand-in sim, engine running.</summary>
    public class HelicopterWindow : WebUiWindow
    {
        /// <summary>
        /// Lays a helicopter with its engine running over the world's user aircraft.
        /// </summary>
        public HelicopterWindow() : base(new Dictionary<string, object> {
            ["TITLE"] = "Bell 407 Test", ["CATEGORY"] = "Helicopter", ["ENGINE TYPE"] = 3,
            ["ROTOR RPM PCT:1"] = 100, ["GENERAL ENG COMBUSTION:1"] = 1 }) { }
    }

    public class WebUiHoverTests : IClassFixture<HelicopterWindow>
    {
        readonly HelicopterWindow _w;
        public WebUiHoverTests(HelicopterWindow w) { _w = w; }

        [Fact]
        public void W10_HoverTestStartsOnAHelicopterAndDisengageStopsIt()
        {
            var s = _w.Get("api/status");
            Assert.Equal(true, s["isHeli"]);
            // The profile shown is Bell 407, while the aircraft title is "Bell 407 Test".
            Assert.Equal("Bell 407", s["profileName"]);
            Assert.Null(_w.Post("/api/heli/hover", new { turn = 0 }));
            Assert.Equal("lift", _w.Get("api/status")["hoverPhase"]);
            // A second start while the hover test is running is refused.
            Assert.Equal("The hover test is already running.", _w.Post("/api/heli/hover"));
            string log = Path.Combine(_w.Home, "simconnect-events.log");
            // The sim's event log in the home shows when the collective axis has been set.
            _w.Until(() => File.Exists(log) && File.ReadAllText(log).Contains("AXIS_COLLECTIVE_SET"), "no collective sent", 20);
            Assert.Null(_w.Post("/api/disengage"));
            _w.Until(() => (string)_w.Get("api/status")["hoverPhase"] != "lift", "the hover test did not stop", 10);
            // Output holds the program's stdout and stderr, both captured since the start.
            Assert.Contains("HOVER TEST STOPPED: Disengage pressed", _w.Output);
        }
    }
}
