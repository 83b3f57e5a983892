// Stand-in for System.Speech's recogniser (System.Speech.Recognition), which Mono does not have.
// There is no microphone here: the default audio device hears nothing until recognition is
// stopped, and a wave file "says" the text in the file beside it with the extension .txt (one
// utterance a line; none when missing or empty). Each utterance is matched against the loaded
// grammars: a match is recognised, anything else rejected.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Speech.Recognition.SrgsGrammar;
using System.Text;
using System.Threading;

namespace System.Speech.Recognition
{
    public enum RecognizeMode { Multiple }

    public class RecognizerInfo
    {
        internal RecognizerInfo(string name, CultureInfo culture) { Name = name; Culture = culture; }
        public string Name { get; }
        public CultureInfo Culture { get; }
    }

    public class Choices
    {
        internal readonly SrgsOneOf Alternatives;
        public Choices(params string[] phrases) { Alternatives = new SrgsOneOf(phrases.Select(p => new SrgsItem(p)).ToArray()); }
        public Choices(params GrammarBuilder[] builders) { Alternatives = new SrgsOneOf(builders.Select(b => new SrgsItem(b.Parts.ToArray())).ToArray()); }
    }

    public class GrammarBuilder
    {
        internal readonly List<SrgsElement> Parts = new List<SrgsElement>();
        public GrammarBuilder() { }
        public GrammarBuilder(Choices alternateChoices) { Append(alternateChoices); }
        public void Append(Choices alternateChoices) { Parts.Add(alternateChoices.Alternatives); }
        public void AppendWildcard() { Parts.Add(SrgsRuleRef.Garbage); }
    }

    public class Grammar
    {
        readonly SrgsElement[] _root;
        public Grammar(GrammarBuilder builder) { _root = builder.Parts.ToArray(); }
        public Grammar(SrgsDocument srgsDocument)
        {
            if (!srgsDocument.Rules.Contains(srgsDocument.Root)) throw new FormatException("The root rule is not one of the grammar's rules.");
            _root = new SrgsElement[] { new SrgsRuleRef(srgsDocument.Root) };
        }
        public string Name { get; set; }
        public int Priority { get; set; }

        // The best way all the words match, or null.
        internal Hit Match(string[] heard)
        {
            return Hit.Sequence(_root, heard, 0).FirstOrDefault(h => h.End == heard.Length);
        }
    }

    public class RecognizedAudio
    {
        readonly byte[] _wave;
        internal RecognizedAudio(byte[] wave) { _wave = wave; }
        /// <summary>
        /// Every utterance from one input file gets this same audio, so this writes the whole input
        /// file, whereas the library writes only the audio of the recognized utterance.
        /// </summary>
        public void WriteToWaveStream(Stream outputStream) { outputStream.Write(_wave, 0, _wave.Length); }
    }

    public class RecognitionResult
    {
        internal RecognitionResult(Grammar grammar, string text, float confidence, RecognizedAudio audio)
        { Grammar = grammar; Text = text; Confidence = confidence; Audio = audio; }
        public Grammar Grammar { get; }
        public string Text { get; }
        public float Confidence { get; }
        public RecognizedAudio Audio { get; }
    }

    public class SpeechRecognizedEventArgs : EventArgs
    {
        internal SpeechRecognizedEventArgs(RecognitionResult result) { Result = result; }
        public RecognitionResult Result { get; }
    }

    public class SpeechRecognitionRejectedEventArgs : EventArgs
    {
        internal SpeechRecognitionRejectedEventArgs(RecognitionResult result) { Result = result; }
        public RecognitionResult Result { get; }
    }

    public class AudioLevelUpdatedEventArgs : EventArgs
    {
        internal AudioLevelUpdatedEventArgs(int audioLevel) { AudioLevel = audioLevel; }
        public int AudioLevel { get; }
    }

    public class RecognizeCompletedEventArgs : EventArgs
    {
        internal RecognizeCompletedEventArgs(Exception error) { Error = error; }
        public Exception Error { get; }
    }

    public class SpeechRecognitionEngine : IDisposable
    {
        const float FullMatch = 0.9f;   // the confidence when every word said is the grammar's own
        readonly List<Grammar> _grammars = new List<Grammar>();
        readonly Dictionary<string, int> _settings = new Dictionary<string, int>();
        readonly ManualResetEvent _stop = new ManualResetEvent(false);
        bool _hasInput, _running;
        byte[] _wave;        // null for the default device
        string[] _said;

        public SpeechRecognitionEngine(RecognizerInfo recognizerInfo) { RecognizerInfo = recognizerInfo; }

        public static ReadOnlyCollection<RecognizerInfo> InstalledRecognizers()
        {
            // This always gives one fixed en-US entry, while the library lists the recognizers
            // actually installed on the machine.
            return new ReadOnlyCollection<RecognizerInfo>(new[] { new RecognizerInfo("Text-file recognizer (English, United States)", CultureInfo.GetCultureInfo("en-US")) });
        }

        public RecognizerInfo RecognizerInfo { get; }

        public event EventHandler<SpeechRecognizedEventArgs> SpeechRecognized;
        public event EventHandler<SpeechRecognitionRejectedEventArgs> SpeechRecognitionRejected;
        public event EventHandler<AudioLevelUpdatedEventArgs> AudioLevelUpdated;
        public event EventHandler<RecognizeCompletedEventArgs> RecognizeCompleted;

        public void LoadGrammar(Grammar grammar) { lock (_grammars) _grammars.Add(grammar); }
        public void UnloadGrammar(Grammar grammar) { lock (_grammars) _grammars.Remove(grammar); }

        /// Only "CFGConfidenceRejectionThreshold" (0-100) is read: results less sure than it are rejected.
        public void UpdateRecognizerSetting(string settingName, int updatedValue) { _settings[settingName] = updatedValue; }

        public void SetInputToDefaultAudioDevice() { _wave = null; _said = null; _hasInput = true; }
        public void SetInputToNull() { _wave = null; _said = null; _hasInput = false; }

        public void SetInputToWaveFile(string path)
        {
            var wave = File.ReadAllBytes(path);
            if (wave.Length < 12 || Encoding.ASCII.GetString(wave, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wave, 8, 4) != "WAVE")
                throw new FormatException(path + " is not a wave file.");
            var txt = Path.ChangeExtension(path, ".txt");
            _said = File.Exists(txt) ? File.ReadAllLines(txt).Where(l => Hit.Split(l).Length > 0).ToArray() : new string[0];
            _wave = wave;
            _hasInput = true;
        }

        public void RecognizeAsync(RecognizeMode mode)
        {
            if (!_hasInput) throw new InvalidOperationException("The recognizer has no input.");
            if (_running) throw new InvalidOperationException("The recognizer is already recognizing.");
            _running = true;
            _stop.Reset();
            var wave = _wave;
            var said = _said;
            ThreadPool.QueueUserWorkItem(_ => Listen(wave, said));
        }

        /// <summary>
        /// Cancel and Stop both only signal the listener, which finishes the line it is on and then
        /// halts; in the library, Cancel drops the recognition under way and Stop lets it complete.
        /// </summary>
        public void RecognizeAsyncCancel() { _stop.Set(); }
        public void RecognizeAsyncStop() { _stop.Set(); }

        void Listen(byte[] wave, string[] said)
        {
            Exception error = null;
            try
            {
                if (wave == null) _stop.WaitOne();   // the default device: nothing is heard
                else
                {
                    // This is raised once per wave file, with its loudest sample, before any
                    // utterance is heard, while the library raises it again and again as audio
                    // comes in.
                    AudioLevelUpdated?.Invoke(this, new AudioLevelUpdatedEventArgs(Level(wave)));
                    var audio = new RecognizedAudio(wave);
                    foreach (var line in said)
                    {
                        if (_stop.WaitOne(0)) break;
                        Hear(line, audio);
                    }
                }
            }
            catch (Exception ex) { error = ex; }
            _running = false;
            RecognizeCompleted?.Invoke(this, new RecognizeCompletedEventArgs(error));
        }

        void Hear(string line, RecognizedAudio audio)
        {
            var heard = Hit.Split(line);
            List<Grammar> grammars;
            lock (_grammars) grammars = _grammars.ToList();
            // The match with the most of the grammar's own words wins, then the higher priority.
            var best = grammars.Select(g => new { g, hit = g.Match(heard) })
                .Where(m => m.hit != null && m.hit.Real > 0)
                .OrderByDescending(m => m.hit.Real).ThenByDescending(m => m.g.Priority).FirstOrDefault();
            if (best == null)
            {
                SpeechRecognitionRejected?.Invoke(this, new SpeechRecognitionRejectedEventArgs(
                    new RecognitionResult(null, string.Join(" ", heard), 0, audio)));
                return;
            }
            // Confidence is 0.9 times hit.Real divided by the number of words heard, not an
            // acoustic score as in the library: hit.Real 3 out of 4 words gives 0.675, and a
            // threshold of 70 then rejects it, since 67.5 < 70.
            var result = new RecognitionResult(best.g, best.hit.Text, FullMatch * best.hit.Real / heard.Length, audio);
            _settings.TryGetValue("CFGConfidenceRejectionThreshold", out int threshold);
            if (result.Confidence * 100 < threshold)
                SpeechRecognitionRejected?.Invoke(this, new SpeechRecognitionRejectedEventArgs(result));
            else
                SpeechRecognized?.Invoke(this, new SpeechRecognizedEventArgs(result));
        }

        // The loudest 16-bit sample of the wave's data, 0-100.
        static int Level(byte[] wave)
        {
            int at = 12, peak = 0;
            while (at + 8 <= wave.Length)
            {
                string id = Encoding.ASCII.GetString(wave, at, 4);
                int size = BitConverter.ToInt32(wave, at + 4);
                if (id == "data")
                    for (int i = at + 8; i + 1 < Math.Min(wave.Length, at + 8 + size); i += 2)
                        peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(wave, i)));
                at += 8 + size + (size & 1);
            }
            return peak * 100 / 32768;
        }

        public void Dispose() { _stop.Set(); }
    }
}
