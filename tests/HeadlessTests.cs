/*
 * Runs the program's headless modes as a separate process through Exe and checks what they leave
 * on disk. The ATC test reads back the transcript written into a temporary folder. The signing
 * test builds a profiles folder and a freshly generated RSA key, then runs the signer twice: first
 * with two profiles marked Fallback, then with one.
 */
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace MSFS.AutoPilot.Tests
{
    public class HeadlessTests
    {
        [Fact]
        public void AtcTestWritesATranscriptThatPassesItsChecks()
        {
            string dir = Exe.TempDir();
            var (code, output) = Exe.Run(new[] { "--atc-test", dir });
            string transcript = File.ReadAllText(Path.Combine(dir, "transcript.txt"));
            // The process output is the failure message, so a non-zero exit shows what the program
            // printed.
            Assert.True(code == 0, output);
            Assert.Contains("cleared for takeoff", transcript);
            Assert.DoesNotContain("FAIL", transcript);
        }

        [Fact]
        public void SignProfilesRefusesTwoFallbacksAndAKeyThatIsNotTheProgramsOwn()
        {
            string dir = Exe.TempDir(), key = Path.Combine(dir, "key.xml"), profiles = Path.Combine(dir, "profiles");
            Directory.CreateDirectory(profiles);
            // A key generated here can't be the program's own, which is what the second run counts
            // on to reach the key check.
            using (var rsa = new RSACryptoServiceProvider(2048)) File.WriteAllText(key, rsa.ToXmlString(true));
            File.WriteAllText(Path.Combine(profiles, "a.json"), "{\"Name\":\"A\",\"Fallback\":true}");
            File.WriteAllText(Path.Combine(profiles, "b.json"), "{\"Name\":\"B\",\"Fallback\":true}");
            string bundle = Path.Combine(dir, "profiles.json");

            var (code, _) = Exe.Run(new[] { "--sign-profiles", profiles, key, bundle, "7" });
            Assert.Equal(1, code);
            Assert.Contains("REFUSED: 2 fallback profiles", File.ReadAllText(bundle + ".log"));

            // With one fallback profile left, the fallback check passes and the run goes on to be
            // refused for its key.
            File.Delete(Path.Combine(profiles, "b.json"));
            (code, _) = Exe.Run(new[] { "--sign-profiles", profiles, key, bundle, "7" });
            Assert.Equal(1, code);
            Assert.Contains("doesn't verify with the app's key", File.ReadAllText(bundle + ".log"));
            // Neither refusal may leave a bundle behind.
            Assert.False(File.Exists(bundle));
        }
    }
}
