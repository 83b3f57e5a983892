using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;

namespace MSFS.AutoPilot
{
    /// <summary>Keeps Misavia current. At start and every six hours it reads /app/update.json on the site
    /// ({ version, file }); the installer of a newer version (/app/FILE) is downloaded in the background and run when
    /// the pilot asks (Restart and update) or when the window closes -- never while flying (then at the next open
    /// instead), and never over a build from source.</summary>
    public static class Updater
    {
        static readonly string ProgramFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        /// <summary>Closes the window from any thread; the main form sets it.</summary>
        public static Action CloseApp;
        /// <summary>The newer version the site offers; null when there is none.</summary>
        public static string Available { get; private set; }
        public static bool Downloaded => _installer != null;
        /// <summary>This copy runs from outside Program Files: the installer sets up an installed copy rather than
        /// replacing this one.</summary>
        public static bool Portable { get; } = ProgramFiles == ""
            || !AppDomain.CurrentDomain.BaseDirectory.StartsWith(ProgramFiles, StringComparison.OrdinalIgnoreCase);
        /// <summary>Running from a build tree: FlightLog keeps such a build's logs beside its project file.</summary>
        public static bool SourceBuild => FlightLog.FilePath != null
            && File.Exists(Path.Combine(Path.GetDirectoryName(FlightLog.FilePath), "..", "MSFS.AutoPilot.csproj"));

        static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Misavia", "update");
        // Names the installer that closing while flying held back, for the next open.
        static readonly string AtOpen = Path.Combine(Dir, "install-at-open.txt");
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        static volatile string _installer;
        static volatile bool _started;
        static Thread _thread;

        /// <summary>Before the window opens: runs an update that closing while flying held back. True when it started
        /// and this program should exit for it.</summary>
        public static bool UpdateAtOpen(string[] args)
        {
            string installer;
            try
            {
                if (!File.Exists(AtOpen)) return false;
                installer = File.ReadAllText(AtOpen).Trim();
                // Once only: an install the pilot cancels isn't forced on every open.
                File.Delete(AtOpen);
            }
            catch { return false; }
            return !SourceBuild && File.Exists(installer) && Newer(Path.GetFileName(Path.GetDirectoryName(installer)))
                && Run(installer) == null;
        }

        public static void Start()
        {
            if (_thread != null) return;
            _thread = new Thread(() => { while (true) { Check(); Thread.Sleep(TimeSpan.FromHours(6)); } })
                { IsBackground = true, Name = "Updater" };
            _thread.Start();
        }

        static void Check()
        {
            if (!ServerContent.Fetch("/app/update.json", out var doc)) return;
            string version = doc == null ? null : ServerContent.Str(doc, "version"), file = doc == null ? null : ServerContent.Str(doc, "file");
            // A plain file name only, kept in a folder of its version.
            if (!Newer(version) || string.IsNullOrEmpty(file) || Path.GetFileName(file) != file) { Available = null; _installer = null; return; }
            Available = version;
            string path = Path.Combine(Dir, version, file);
            try
            {
                if (!File.Exists(path))
                {
                    byte[] bytes = Http.GetByteArrayAsync(TrafficClient.SiteUrl("/app/" + Uri.EscapeDataString(file))).Result;
                    // Older downloads go; the new one is written whole before it takes its name.
                    if (Directory.Exists(Dir)) foreach (string old in Directory.GetDirectories(Dir)) Directory.Delete(old, true);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllBytes(path + ".part", bytes);
                    File.Move(path + ".part", path);
                    FlightLog.Write("Update: Misavia " + version + " downloaded.");
                }
                _installer = path;
            }
            catch (Exception ex) { FlightLog.Write("Update: Misavia " + version + " couldn't be downloaded -- " + ex.GetBaseException().Message); }
        }

        /// <summary>The Restart and update button: null when the installer started and the window is closing, else why
        /// not.</summary>
        public static string RestartAndUpdate(AppState state)
        {
            if (state == AppState.Flying) return "Not while flying: land and disengage first, then update.";
            if (Available == null) return "There's no update to install.";
            if (!Downloaded) return "The update is still downloading.";
            if (SourceBuild) return "This is a build from source: pull and build the new version instead.";
            string refusal = Run(_installer);
            if (refusal == null) CloseApp?.Invoke();
            return refusal;
        }

        /// <summary>The window is closing: a downloaded update installs now, or at the next open when it was flying.</summary>
        public static void InstallOnExit(AppState state)
        {
            string installer = _installer;
            if (installer == null || _started || SourceBuild) return;
            if (state == AppState.Flying)
            {
                try { File.WriteAllText(AtOpen, installer); } catch { }
                FlightLog.Write("Update: not installed while flying -- it installs when Misavia next opens.");
                return;
            }
            Run(installer);
        }

        static string Run(string installer)
        {
            try
            {
                Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
                _started = true;
                FlightLog.Write("Update: installing " + installer + ".");
                return null;
            }
            catch (Exception ex)
            {
                FlightLog.Write("Update: the installer couldn't start -- " + ex.Message);
                return "The installer couldn't start: " + ex.Message;
            }
        }

        static bool Newer(string version) => Version.TryParse(version, out Version offered)
            && Version.TryParse(LogUploader.Version, out Version mine) && offered > mine;
    }
}
