// Stand-in for System.Speech, used when running under Mono on Linux, where the Windows speech
// engines do not exist. These audio format types only carry the format; the work is done by
// Debian's flite (SpeechSynthesizer) and pocketsphinx_continuous (SpeechRecognitionEngine).

namespace System.Speech.AudioFormat
{
    // Values as in System.Speech, since callers compile them in.
    public enum AudioBitsPerSample
    {
        Sixteen = 16
    }

    public enum AudioChannel
    {
        Mono = 1
    }

    public class SpeechAudioFormatInfo
    {
        // The program only uses 16 kHz 16-bit mono, which is what flite and pocketsphinx use, so
        // nothing needs to be kept.
        public SpeechAudioFormatInfo(int samplesPerSecond, AudioBitsPerSample bitsPerSample, AudioChannel channel)
        {
        }
    }
}
