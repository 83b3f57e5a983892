// Stand-in for System.Speech's synthesiser (System.Speech.Synthesis), which Mono does not have.
// There is no speaker here: whatever is given to speak is done at once, and nothing is heard.
namespace System.Speech.Synthesis
{
    public sealed class SpeechSynthesizer
    {
        public void SetOutputToDefaultAudioDevice() { }
        public void SpeakAsync(string textToSpeak) { }
        public void SpeakAsyncCancelAll() { }
    }
}
