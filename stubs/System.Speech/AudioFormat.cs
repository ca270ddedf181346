// Stand-in for System.Speech, used when running under Mono on Linux, where the Windows speech
// engines do not exist. These audio format types only carry the format; the work is done by
// Debian's flite (SpeechSynthesizer) and pocketsphinx_continuous (SpeechRecognitionEngine).

namespace System.Speech.AudioFormat
{
    public enum AudioBitsPerSample
    {
        Eight = 8,
        Sixteen = 16
    }

    public enum AudioChannel
    {
        Mono = 1,
        Stereo = 2
    }

    public class SpeechAudioFormatInfo
    {
        // Kept internal: the engines only check that the format is the one flite and
        // pocketsphinx use (16 kHz, 16-bit, mono).
        internal readonly int SamplesPerSecond;
        internal readonly AudioBitsPerSample BitsPerSample;
        internal readonly AudioChannel Channel;

        public SpeechAudioFormatInfo(int samplesPerSecond, AudioBitsPerSample bitsPerSample, AudioChannel channel)
        {
            SamplesPerSecond = samplesPerSecond;
            BitsPerSample = bitsPerSample;
            Channel = channel;
        }

        internal bool Is16kMono16Bit
        {
            get { return SamplesPerSecond == 16000 && BitsPerSample == AudioBitsPerSample.Sixteen && Channel == AudioChannel.Mono; }
        }
    }
}
