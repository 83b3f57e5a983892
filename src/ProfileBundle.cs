using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace MSFS.AutoPilot
{
    // Profiles from the website: the app keeps a signed bundle of profiles.json (aircraft data) in its
    // data folder, checks for a newer signed one in the background, and uses it from the next aircraft load.
    public static class ProfileBundle
    {
        // The server signs the bundle with its own key, and the app carries the matching public key.
        internal const string PublicKeyXml =
            "<RSAKeyValue><Modulus>wyRofFHllvvWw3MTQDqTV6uskY7N/tXZjvDLxuC4C7XaW6Jbn42aStxyi9LnpDS/dZqJK63VjViAa48UH4gIHZpDpsA0W9qu03IzdAn/7V3Q8LQUqpyCiJ5hbcjYDf9vM/cGKsVJlrUDLqz+zTGO2XcLPGYfBsxw8V4K87HroMlTpPgPYxwyvVsNQ6rEybtTg/RiQB97OmuhpfSTNis1T7ebjTfF7ebTFuaSn5/VAxv6IyWsjMZBQg8VgFB6PM/Hji6eJXWft8EoCWhAHBFlwPn+i2Jyz2RWBpAv80H6InEKm7l/IsI4h4oAdFtaIFPBoLpAzT7vBNQ5q+QWaBMAH1o2n/c+M6cd2EQ1Skbs6R012D9FgwB4UAVcBIqL9azug5i8NtGvlrePHZjGz5dpm4n+VLI/BNbfQKOoKw88s4NtvShCXwQuFfLisjKJIzohHOTg5iYqO7BWnp0fJPk7CF5xDOYBe9N5yHQVPVDifh3djSu33cUisUK2BY35bsbd</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        public const string StampFile = "bundle-version.txt";
        const string MainName = "profiles.json", TestName = "profiles-test.json";
        static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Misavia", "profiles");
        static readonly string TestFlagPath = Path.Combine(DataDir, "test-group.txt");
        // A test-group account prefers profiles-test.json when the server has one newer than
        // profiles.json.
        public static long Version { get; private set; }
        public static long ShippedVersion { get; } = ReadStamp();
        public static int AppVersion { get; } = typeof(ProfileBundle).Assembly.GetName().Version.Major;
        static bool Enabled { get { return ShippedVersion > 0 || Environment.GetEnvironmentVariable("MISAVIA_SERVER_PROFILES") == "1"; } }

        public static string Status
        {
            get
            {
                string s = Enabled ? (Version > 0 ? "server bundle " + Version : "installed (" + ShippedVersion + ")") : "aircraft folder (developer build)";
                return s + (_testGroup ? ", test group" : "");
            }
        }

        static volatile bool _testGroup = File.Exists(TestFlagPath);
        static readonly AutoResetEvent Wake = new AutoResetEvent(false);
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // Guards Version and the files between the background worker and readers.
        static readonly object Gate = new object();
        static Thread _thread;
        static Action<string> _log;

        static Dictionary<string, string> _files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public static DateTime CheckedAt { get; private set; }
        // The profile files of the bundle in use, by name. Empty until a bundle has been used.
        public static IReadOnlyDictionary<string, string> Files { get { lock (Gate) return _files; } }
        static readonly ManualResetEventSlim FetchDone = new ManualResetEventSlim(false);

        // Loads the saved bundle, waits briefly for the first download when there's no saved copy,
        // then checks every 30 minutes. A fetch before the first aircraft load puts its changes in
        // effect straight away; later new files are used from the next load.
        public static void Start(Action<string> log)
        {
            // A second call does nothing once the worker thread exists.
            if (_thread != null) return;
            // A null log keeps the one set before.
            _log = log ?? _log;
            if (!Enabled) { _log("Profiles: developer build -- the aircraft folder only (MISAVIA_SERVER_PROFILES=1 to try the server's)."); return; }
            LoadSaved();
            // Captured before the thread starts: the first pass is labelled "first" only when
            // nothing was saved.
            bool first = Version == 0;
            var firstDone = new ManualResetEventSlim(false);
            _thread = new Thread(() =>
            {
                while (true)
                {
                    Fetch(first);
                    CheckedAt = DateTime.UtcNow;
                    FetchDone.Set();
                    first = false;
                    firstDone.Set();
                    Wake.WaitOne(TimeSpan.FromMinutes(30));
                }
            }) { IsBackground = true, Name = "ProfileBundle" };
            _thread.Start();
            // With no saved copy, startup blocks up to 5 seconds for the first download; after
            // that the app goes on with the aircraft folder.
            if (Version == 0) firstDone.Wait(TimeSpan.FromSeconds(5));
        }

        // Another check right now, for "Check for changes" in the manage window. Waits up to
        // 15 seconds for the background fetch to finish.
        public static void CheckNow()
        {
            if (!Enabled || _thread == null) return;
            // Reset before waking, so the wait below ends on this fetch and not on one that
            // finished earlier.
            FetchDone.Reset();
            Wake.Set();
            // If the fetch takes longer than 15 seconds this returns anyway; the fetch still
            // finishes in the background.
            FetchDone.Wait(TimeSpan.FromSeconds(15));
        }

        public static AircraftProfile Parse(string json)
        {
            AircraftProfile p;
            return Check(json, out p) == null ? p : null;
        }

        // Preferred first; a test account whose file is missing or older falls back to the general one.
        static IEnumerable<string> Names()
        {
            // The test file comes first, so if it is newer it sets Version and the general bundle
            // that follows is skipped as not newer.
            if (_testGroup) yield return TestName;
            yield return MainName;
        }

        // Reads the saved copies from the data folder.
        static void LoadSaved()
        {
            foreach (string name in Names())
            {
                try
                {
                    string p = Path.Combine(DataDir, name);
                    if (File.Exists(p)) Use(File.ReadAllText(p), "saved " + name);
                }
                catch (Exception ex) { _log("Profiles: the saved " + name + " couldn't be read: " + ex.Message); }
            }
        }

        static void Fetch(bool beforeFirstAircraft)
        {
            foreach (string name in Names())
            {
                try
                {
                    string envelope = Http.GetStringAsync(TrafficClient.SiteUrl("/app/" + name)).Result;
                    // The download is saved only when Use accepted it, so the data folder never
                    // holds a bundle that failed to verify or was not newer.
                    if (Use(envelope, (beforeFirstAircraft ? "first " : "downloaded ") + name))
                    {
                        Directory.CreateDirectory(DataDir);
                        File.WriteAllText(Path.Combine(DataDir, name), envelope);
                    }
                }
                catch (Exception) { }
            }
        }

        public static void SetTestGroup(bool on)
        {
            if (on == _testGroup) return;
            _testGroup = on;
            try { if (on) { Directory.CreateDirectory(DataDir); File.WriteAllText(TestFlagPath, "1"); } else File.Delete(TestFlagPath); }
            catch { }
            _log(on ? "Profiles: this account is in the test group -- test profiles are used when newer." : "Profiles: out of the test group -- back to the normal profiles.");
            if (!Enabled) return;
            // Leaving the test group resets Version to 0 first, otherwise the newer test bundle
            // would keep the general bundle from being loaded again.
            if (!on) { lock (Gate) { Version = 0; _files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); } LoadSaved(); }
            Wake.Set();
        }

        // Opens and verifies a signed envelope: { payload = base64 of { version, commit, created,
        // profiles = { file → json } }, sig = RSA-SHA256 }. Anything that doesn't verify is refused;
        // the app never runs unsigned data.
        static bool Use(string envelope, string how)
        {
            long version; Dictionary<string, string> files; string commit, why;
            if (!TryOpen(envelope, out version, out files, out commit, out why)) { _log("Profiles: " + how + " server bundle refused -- " + why + "."); return false; }
            // Versions only move forward: a bundle equal to or older than the one in use is
            // dropped without touching the files, so replaying an old signed bundle changes
            // nothing.
            lock (Gate) if (version <= Version) return false;
            // A bundle that is not newer than the one shipped in the aircraft folder is ignored,
            // so the installed profiles win over an older server copy.
            if (version <= ShippedVersion) return false;

            var kept = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var refused = new List<string>();
            foreach (var f in files)
            {
                string why2; AircraftProfile p = null;
                why2 = Check(f.Value, out p);
                // A profile that verifies but needs a newer app is refused on its own; the rest of
                // the bundle is still used.
                if (why2 == null && p.MinAppVersion > AppVersion) why2 = "needs Misavia " + p.MinAppVersion;
                if (why2 == null) kept[f.Key] = f.Value; else refused.Add(f.Key + " (" + why2 + ")");
            }
            // Files and Version are swapped together under the lock, so a reader never sees a new
            // version with the old files.
            lock (Gate) { _files = kept; Version = version; }
            _log(string.Format("Profiles: {0} server bundle {1} ({2}), {3} profiles", how, version, commit, kept.Count) +
                 (refused.Count > 0 ? "; kept the installed copy of " + string.Join(", ", refused) : "") +
                 (how.StartsWith("downloaded") ? " -- used from the next aircraft load." : "."));
            return true;
        }

        static bool TryOpen(string envelope, out long version, out Dictionary<string, string> profiles, out string commit, out string why)
        {
            version = 0; profiles = null; commit = ""; why = null;
            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
                var env = ser.Deserialize<Dictionary<string, object>>(envelope);
                byte[] payload = Convert.FromBase64String((string)env["payload"]);
                byte[] sig = Convert.FromBase64String((string)env["sig"]);
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKeyXml);
                    // The signature covers the payload bytes exactly as sent, so the payload is
                    // checked before any of it is parsed.
                    if (!rsa.VerifyData(payload, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) { why = "bad signature"; return false; }
                }
                var body = ser.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(payload));
                version = Convert.ToInt64(body["version"]);
                // A missing or null commit becomes an empty string.
                object c; commit = body.TryGetValue("commit", out c) ? (c != null ? c.ToString() ?? "" : "") : "";
                profiles = ((Dictionary<string, object>)body["profiles"])
                    .Where(kv => IsPlainFileName(kv.Key) && kv.Value is string)
                    .ToDictionary(kv => kv.Key, kv => (string)kv.Value, StringComparer.OrdinalIgnoreCase);
                return true;
            }
            catch (Exception ex) { why = "unreadable: " + ex.Message; return false; }
        }

        static bool IsPlainFileName(string name)
        {
            return name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !name.Contains("..");
        }

        // Checks one profile exactly the way the app reads profiles.json: every key the reader would
        // silently ignore is reported (a typo on the site otherwise rolls out as no fix at all),
        // the values have to deserialize, and the minimum rules have to hold.
        public static string Check(string json, out AircraftProfile profile)
        {
            profile = null;
            object tree;
            // The same 32 MB limit as the envelope reader, so a profile that fits in a bundle also
            // fits here.
            try { tree = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 }.DeserializeObject(json); }
            catch (Exception ex) { return "not valid JSON: " + ex.Message.Split('(')[0].Trim() + Where(ex.Message); }
            if (!(tree is Dictionary<string, object>)) return "not a JSON object";

            var unknown = new List<string>();
            UnknownSettings(tree, typeof(AircraftProfile), "", unknown);
            // Only the first five unknown keys are listed.
            if (unknown.Count > 0) return "unknown settings " + string.Join(", ", unknown.Take(5));

            try { using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json))) profile = (AircraftProfile)new DataContractJsonSerializer(typeof(AircraftProfile)).ReadObject(ms); }
            catch (Exception ex) { return "not readable as a profile: " + ex.Message; }

            if (string.IsNullOrWhiteSpace(profile.Name)) return "no Name";
            // A fallback profile needs no TitleMatches; every other one needs at least one that is
            // not blank.
            if (!profile.Fallback && (profile.TitleMatches == null || profile.TitleMatches.All(string.IsNullOrWhiteSpace)))
                return "no TitleMatches";
            if (profile.FolderMatches != null && profile.FolderMatches.Any(f => !string.IsNullOrWhiteSpace(f)) && profile.Name.Trim().Length > 40)
                return "Name over 40 characters with FolderMatches (the website keeps 40)";
            return null;
        }

        static string Where(string message)
        {
            var m = System.Text.RegularExpressions.Regex.Match(message, "\\((\\d+)\\)");
            return m.Success ? " (at character " + m.Groups[1].Value + ")" : "";
        }

        // Every key in the JSON has to be a member of the matching profile class, so a renamed
        // or misspelled setting is reported here instead of being silently ignored when read.
        static void UnknownSettings(object node, Type type, string path, List<string> unknown)
        {
            if (type.IsArray || (type.IsGenericType && typeof(System.Collections.IEnumerable).IsAssignableFrom(type)))
            {
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var list = node as System.Collections.IEnumerable;
                // Strings and dictionaries are IEnumerable too, so they are kept out of the
                // element walk.
                if (list != null && !(node is string) && !(node is System.Collections.IDictionary))
                    foreach (object item in list) UnknownSettings(item, element, path, unknown);
                return;
            }
            var obj = node as Dictionary<string, object>;
            // A non-object value under an object member is not checked here; the deserializer
            // below reports a type mismatch.
            if (obj == null || type.IsPrimitive || type == typeof(string)) return;
            foreach (var kv in obj)
            {
                var field = type.GetField(kv.Key, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                Type child = field != null && !field.IsDefined(typeof(System.Runtime.Serialization.IgnoreDataMemberAttribute), false) ? field.FieldType
                    : null;
                if (child == null)
                {
                    var p = type.GetProperty(kv.Key, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    // Read-only properties count as unknown, because the reader cannot set them.
                    child = p != null && p.CanWrite && !p.IsDefined(typeof(System.Runtime.Serialization.IgnoreDataMemberAttribute), false) ? p.PropertyType : null;
                }
                if (child == null) unknown.Add(path + kv.Key);
                else UnknownSettings(kv.Value, child, path + kv.Key + ".", unknown);
            }
        }

        // The bundle this app was built against (aircraft/bundle-version.txt).
        static long ReadStamp()
        {
            try
            {
                string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "aircraft", StampFile);
                // A missing, unreadable or non-numeric stamp gives 0.
                long s; return File.Exists(p) && long.TryParse(File.ReadAllText(p).Trim(), out s) ? s : 0;
            }
            catch { return 0; }
        }

        public static int SignCli(string dir, string keyFile, string outFile, long version, string commit)
        {
            var log = new List<string>();
            bool ok = Sign(dir, keyFile, outFile, version, commit, log.Add);
            // The log is written even when signing fails, next to the output as "<out>.log".
            File.WriteAllLines(outFile + ".log", log);
            return ok ? 0 : 1;
        }

        // A copy of the profile JSON without the keys ending in Notes or Reference.
        public static string WithoutNotes(string text)
        {
            Func<object, object> strip = null;
            strip = o =>
            {
                var dict = o as Dictionary<string, object>;
                if (dict != null)
                {
                    // Keys are matched case-sensitively, so "notes" stays. They are removed at
                    // every depth, including inside arrays.
                    foreach (var k in dict.Keys.Where(k => k.EndsWith("Notes", StringComparison.Ordinal) || k.EndsWith("Reference", StringComparison.Ordinal)).ToList()) dict.Remove(k);
                    // Keys are copied to a list before assigning, because the dictionary cannot
                    // change while it is being enumerated.
                    foreach (var k in dict.Keys.ToList()) dict[k] = strip(dict[k]);
                    return dict;
                }
                var arr = o as object[]; if (arr != null) { for (int i = 0; i < arr.Length; i++) arr[i] = strip(arr[i]); return arr; }
                var list = o as System.Collections.ArrayList; if (list != null) { for (int i = 0; i < list.Count; i++) list[i] = strip(list[i]); return list; }
                return o;
            };
            var ser = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
            // This re-serializes the JSON, so the result has no whitespace, and numbers and
            // escapes may differ from the source text.
            return ser.Serialize(strip(ser.DeserializeObject(text)));
        }

        static bool Sign(string dir, string keyFile, string outFile, long version, string commit, Action<string> say)
        {
            // Sorted by file name so the payload lists the profiles in a fixed order.
            var files = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var profiles = new Dictionary<string, AircraftProfile>();
            bool ok = true;
            foreach (string path in Directory.GetFiles(dir, "*.json"))
            {
                string name = Path.GetFileName(path), text = File.ReadAllText(path);
                AircraftProfile p = null;
                // Each profile is checked before its notes are removed, so notes do not count as
                // unknown settings.
                string why = Check(text, out p);
                if (why != null) { say("REFUSED " + name + ": " + why); ok = false; continue; }
                // The signed copy carries no notes; outside the source tree the file itself is rewritten without them.
                text = WithoutNotes(text);
                // Inside the source tree, recognized by the project file one folder up, the files
                // keep their notes and only the signed copy is stripped.
                if (!File.Exists(Path.Combine(dir, "..", "MSFS.AutoPilot.csproj"))) File.WriteAllText(path, text);
                files[name] = text;
                profiles[name] = p;
            }
            // Two profiles claiming the same title word for the same folders would make the match depend
            // on which file is read first, so they're refused together.
            foreach (var word in profiles
                .SelectMany(kv => (kv.Value.TitleMatches ?? new string[0]).Select(t => t.Trim().ToLowerInvariant() + "|" + FolderKey(kv.Value)).Select(w => new { word = w, file = kv.Key }))
                .GroupBy(x => x.word).Where(g => g.Select(x => x.file).Distinct().Count() > 1))
            {
                // Removes the trailing "|", which is all that is left when a profile has no folder
                // matches.
                say("REFUSED: title word \"" + word.Key.TrimEnd('|') + "\" is in " + string.Join(" and ", word.Select(x => x.file).Distinct()));
                ok = false;
            }
            int fallbacks = profiles.Values.Count(p => p.Fallback);
            // Exactly one fallback profile is required, so an aircraft matched by no title still
            // gets exactly one profile.
            if (fallbacks != 1) { say(string.Format("REFUSED: {0} fallback profiles (need exactly 1)", fallbacks)); ok = false; }
            if (files.Count == 0) { say("REFUSED: no profiles in " + dir); ok = false; }
            // Every problem is reported before stopping, so one run lists them all.
            if (!ok) return false;

            var ser = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
            // created is in UTC.
            byte[] payload = Encoding.UTF8.GetBytes(ser.Serialize(new Dictionary<string, object> { { "version", version }, { "commit", commit ?? "" }, { "created", DateTime.UtcNow.ToString("o") }, { "profiles", files } }));
            byte[] sig;
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(File.ReadAllText(keyFile));
                sig = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            string envelope = ser.Serialize(new Dictionary<string, object> { { "payload", Convert.ToBase64String(payload) }, { "sig", Convert.ToBase64String(sig) } });
            // Never sign what the app wouldn't accept; this also pins the key pair and the envelope reader.
            long openedVersion; Dictionary<string, string> openedFiles; string openedCommit, openWhy;
            // Opening the envelope with the built-in public key confirms that the signing key
            // matches it before anything is written.
            if (!TryOpen(envelope, out openedVersion, out openedFiles, out openedCommit, out openWhy)) { say("REFUSED: the signed bundle doesn't verify with the app's key -- " + openWhy); return false; }
            File.WriteAllText(outFile, envelope + "\n");
            say(string.Format("Signed {0} profiles as bundle {1} ({2}): {3}", files.Count, version, commit, outFile));
            return true;
        }

        // A profile's folder matches, trimmed, lower-cased and sorted, as one key.
        internal static string FolderKey(AircraftProfile p)
        {
            // Sorted and lower-cased, so the same set of folders gives the same key whatever the
            // order or case, e.g. "B,a" and "A,b" both give "a,b".
            return string.Join(",", (p.FolderMatches ?? new string[0]).Where(f => !string.IsNullOrWhiteSpace(f)).Select(f => f.Trim().ToLowerInvariant()).OrderBy(f => f));
        }
    }
}
