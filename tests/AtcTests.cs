/*
 * Drives the ATC features in two ways: through the window's HTTP routes, posting JSON and reading
 * the status document, and directly through AtcService on a separate exchange thread. The first
 * test writes a settings file into the window's data folder before Start, then checks the routes
 * in sequence, since later asserts rely on the state left by earlier posts. The second runs a taxi
 * clearance on its own thread, answers it with heard phrases while polling AtcService.Pending, and
 * then reads the radio lines back from FlightLog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace MSFS.AutoPilot.Tests
{
    public class AtcTests
    {
        [Fact]
        public void AtcRoutesOfTheWindowAnswer()
        {
            using (var w = new Window())
            {
                // A settings file with a push-to-talk key bound (Right Ctrl), in the window's own home.
                string settings = Path.Combine(w.Data, "Misavia", "settings.json");
                // The folder has to exist before the write, and the file is written before Start
                // so the window has the binding from the beginning.
                Directory.CreateDirectory(Path.GetDirectoryName(settings));
                File.WriteAllText(settings, "{\"AtcPttKey\":\"key:163\"}");
                w.Start();
                // Re-reads the status on each call and digs out atc.ptt, so every assert sees the
                // current push-to-talk state; the casts expect Get to return nested dictionaries.
                Dictionary<string, object> Ptt() => (Dictionary<string, object>)((Dictionary<string, object>)w.Get("/api/status")["atc"])["ptt"];

                // Each route returns null when it succeeds and a message when it refuses, as these
                // asserts read them.
                Assert.Null(w.Post("/api/atc/mode", "{\"mode\":\"voice\"}"));
                // The rejected mode leaves the previous one in place, which the next line checks.
                Assert.Equal("Unknown ATC mode.", w.Post("/api/atc/mode", "{\"mode\":\"loud\"}"));
                Assert.Equal("voice", ((Dictionary<string, object>)w.Get("/api/status")["atc"])["mode"]);
                Assert.Null(w.Post("/api/settings/atc-choice", "{\"choice\":\"misavia\"}"));

                // The flight that would open a request is behind the licence check, so nothing is pending.
                Assert.Equal("ATC isn't waiting for that request.", w.Post("/api/atc/request", "{\"request\":\"Taxi\"}"));
                // A value that names no request gets a different message from a known request that
                // simply isn't pending.
                Assert.Equal("Unknown ATC request.", w.Post("/api/atc/request", "{\"request\":\"7\"}"));
                // Heard text is refused, whatever it says, while no exchange is open.
                Assert.Equal("ATC isn't waiting for a request.", w.Post("/api/atc/heard", "{\"text\":\"ready to taxi\"}"));
                Assert.Equal("ATC isn't waiting for a request.", w.Post("/api/atc/heard", "{\"text\":\"ready for departure\"}"));

                // A press held past a tap: the microphone hears nothing, and the page is told so.
                Assert.Null(w.Post("/api/atc/ptt", "{\"down\":\"1\"}"));
                // talking is already true when the key-down post returns.
                Assert.Equal(true, Ptt()["talking"]);
                // The 400 ms hold keeps the press from counting as a tap.
                Thread.Sleep(400);
                Assert.Null(w.Post("/api/atc/ptt", "{\"down\":\"0\"}"));
                // Polls up to 50 times at 100 ms, about 5 s; a null result counts as empty, so
                // StartsWith doesn't throw while the result is still pending.
                for (int i = 0; i < 50 && !((string)Ptt()["result"] ?? "").StartsWith("No sound"); i++) Thread.Sleep(100);
                Assert.StartsWith("No sound from the microphone.", (string)Ptt()["result"]);

                // The key bound in the settings file is reported by its name.
                Assert.Equal("Right Ctrl", Ptt()["binding"]);
                Assert.Null(w.Post("/api/atc/ptt-learn", "{}"));
                Assert.Equal(true, Ptt()["learning"]);
                Assert.Null(w.Post("/api/atc/ptt-clear", "{}"));
                Assert.Equal("", Ptt()["binding"]);
                // Clearing is saved as well: the settings file now holds an empty AtcPttKey.
                Assert.Contains("\"AtcPttKey\":\"\"", File.ReadAllText(settings));
            }
        }

        [Fact]
        public void ExchangeWaitsForARequestThatMatchesAndTheServerVoiceNeedsALicence()
        {
            // No key: the licence is missing, as it always is here.
            License.Start(new NetworkSettings { AtcVoice = true, AtcMode = "voice", Callsign = "N123AB" });
            var kbfi = new RunwayInfo { AirportIcao = "KBFI", Name = "14R", TowerMhz = 120.6, TowerName = "BOEING TOWER",
                Frequencies = { new AirportFrequency { Type = 5, Mhz = 121.9 } } };
            // A and B come back as Alpha, Bravo in the spoken clearance checked below.
            var route = new TaxiRoute { Icao = "KBFI", Runway = "14R", Via = { "A", "B" } };
            // The exchange reads cancel through the lambda; the finally block sets it, so the
            // thread is told to stop even if an assert fails.
            bool cancel = false;
            // Nullable, so a thread that never returned can be told apart from one that returned
            // false.
            bool? cleared = null;
            var exchange = new Thread(() => cleared = AtcService.RunTaxiClearance(kbfi, route, () => cancel));
            exchange.Start();
            try
            {
                // Waits up to about 5 s for the exchange to open its taxi request.
                for (int i = 0; i < 50 && AtcService.Pending != AtcRequest.Taxi; i++) Thread.Sleep(100);
                Assert.Equal(AtcRequest.Taxi, AtcService.Pending);
                // Pressing a different request is refused and leaves Taxi pending.
                Assert.Equal("ATC isn't waiting for that request.", AtcService.Press(AtcRequest.LineUp));
                // A phrase that doesn't match the pending request gets a say-again and leaves the
                // request open.
                Assert.Equal("ATC didn't catch that: say it again, or use the button.", AtcService.Heard("Boeing Ground, ready for departure"));
                Assert.Equal(AtcRequest.Taxi, AtcService.Pending);
                // The matching phrase returns null and lets the exchange go on to the clearance
                // and readback.
                Assert.Null(AtcService.Heard("Boeing Ground, ready to taxi"));
                // Gives the exchange thread up to 30 s to finish.
                Assert.True(exchange.Join(30000));
                Assert.True(cleared);
            }
            finally { cancel = true; }
            // The request was spoken, so the radio says the clearance and the readback only.
            string radio = string.Join("\n", FlightLog.RecentMessages(200).Where(l => l.Contains("ATC radio:")));
            Assert.Contains("GROUND: November one two three Alpha Bravo, say again.", radio);
            Assert.Contains("GROUND: November one two three Alpha Bravo, Boeing Ground, runway one four right, taxi via Alpha, Bravo, hold short of runway one four right.", radio);
            Assert.Contains("PILOT: Runway one four right, via Alpha, Bravo, hold short, November one two three Alpha Bravo.", radio);
            // The pilot's spoken request is not put on the radio.
            Assert.DoesNotContain("ready to taxi", radio);

            // Without a licence the server's voice is never asked for: asking a site that isn't there would throw.
            Environment.SetEnvironmentVariable("MISAVIA_SITE", "http://127.0.0.1:9");
            // The variable is cleared in finally, so later tests see the default site.
            try { Assert.Null(AtcRadio.Render(new AtcCall { Voice = "am_echo", Text = "unlicensed " + Guid.NewGuid() }, null)); }
            finally { Environment.SetEnvironmentVariable("MISAVIA_SITE", null); }
        }
    }
}
