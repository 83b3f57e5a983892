/*
 * Writes short silent wave files, puts the expected words in a .txt beside each, and adds one file
 * that is not audio. It then runs the program's mic test on all six paths and checks the section
 * of output printed under each path. A section runs from its path's line to the next file's path
 * line, or to the end of the output for the last file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace MSFS.AutoPilot.Tests
{
    public class MicTests
    {
        // A short wave file of silence; what is said in it goes in the .txt beside it.
        static string Wave(string dir, string name, string said)
        {
            var wav = Path.Combine(dir, name + ".wav");
            using (var w = new BinaryWriter(File.Create(wav)))
            {
                int data = 3200;   // 0.1 s of 16 kHz, 16-bit mono
                // The RIFF size is 36 + data: 4 bytes for "WAVE", 8 for the fmt header and 16 for
                // its body, and 8 for the data header, all before the samples.
                w.Write("RIFF".ToCharArray()); w.Write(36 + data); w.Write("WAVEfmt ".ToCharArray());
                // The fmt chunk has size 16, PCM format 1, one channel, 16000 Hz, a byte rate of
                // 32000 (16000 samples × 2 bytes), a block align of 2 and 16 bits per sample.
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16);
                w.Write("data".ToCharArray()); w.Write(data); w.Write(new byte[data]);
            }
            // A null text writes no .txt; the "quiet" file relies on this.
            if (said != null) File.WriteAllText(Path.ChangeExtension(wav, ".txt"), said);
            return wav;
        }

        [Fact]
        public void MicTestHearsCommandsAndRequests()
        {
            var dir = Exe.TempDir();
            var bad = Path.Combine(dir, "bad.wav");
            File.WriteAllText(bad, "not audio");
            var files = new[] { Wave(dir, "cmd", "Gear down, please."), Wave(dir, "taxi", "Tower, ready to taxi"),
                Wave(dir, "air", "November one two three, request heading two seven zero"),
                Wave(dir, "chat", "hello tower good morning"), Wave(dir, "quiet", null), bad };
            var (code, output) = Exe.Run(new[] { "--mic-test" }.Concat(files).ToArray());
            // What the program printed under each file.
            string Part(int i)
            {
                int from = output.IndexOf(files[i] + Environment.NewLine, StringComparison.Ordinal);
                Assert.True(from >= 0, output);
                // The search starts at this file's own line, so an earlier mention of the next
                // path can't cut the section short.
                int to = i + 1 < files.Length ? output.IndexOf(files[i + 1] + Environment.NewLine, from, StringComparison.Ordinal) : output.Length;
                return output.Substring(from, to - from);
            }

            Assert.Equal(4, Regex.Matches(Part(0), @"CMD gear\.down\s+'gear down please' 0\.90").Count);
            Assert.Matches(@"Taxi\s+ACCEPT\s+'ready to taxi'", Part(1));
            Assert.Matches(@"LineUp\s+say again\s+'ready to taxi'", Part(1));
            Assert.Matches(@"Air\s+hdg 270\s+'request heading two seven zero'", Part(2));
            // Nothing in the chat file is taken as a command, and its nearest guess scores 0.00.
            Assert.Contains("commands heard: [] nearest guess 'hello tower good morning' 0.00", Part(3));
            Assert.Equal(4, Regex.Matches(Part(3), "say again").Count);
            // With no .txt beside the quiet file, no command is heard and each reply quotes empty
            // text.
            Assert.Matches(@"commands heard: \[\]\r?\n", Part(4));
            Assert.Equal(4, Regex.Matches(Part(4), @"say again\s+''").Count);
            // A file that is not a wave is an error for the commands and each of the four grammars.
            Assert.Contains("not a wave file", Part(5));
            Assert.Equal(5, code);
        }
    }
}
