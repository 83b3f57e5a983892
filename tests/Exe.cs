using System;
using System.Diagnostics;
using System.IO;

// The program's window serves one port and holds a single-instance lock, so test classes run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MSFS.AutoPilot.Tests
{
    /// <summary>Starts the built program under Mono the way a user does, from its own folder.</summary>
    static class Exe
    {
        /// <summary>The program's own output folder (bin/CONFIG/net48 at the root), where the build put it.</summary>
        public static readonly string Dir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "..", "..", "..", "..", "bin", Path.GetFileName(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'))), "net48"));

        /// <summary>A new empty folder for one test's files.</summary>
        public static string TempDir()
        {
            var d = Path.Combine(Path.GetTempPath(), "msfs-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Runs the program with these arguments (and environment), returning its exit code and output.</summary>
        public static (int code, string output) Run(string[] args, string input = null, params (string name, string value)[] env)
        {
            var psi = new ProcessStartInfo("mono", "--debug \"" + Path.Combine(Dir, "MSFS.AutoPilot.exe") + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                RedirectStandardInput = true, WorkingDirectory = Dir,
            };
            foreach (var (name, value) in env) psi.EnvironmentVariables[name] = value;
            using (var p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                if (input != null) p.StandardInput.Write(input);
                p.StandardInput.Close();
                var output = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException("program still running"); }
                return (p.ExitCode, output + err.Result);
            }
        }
    }
}
