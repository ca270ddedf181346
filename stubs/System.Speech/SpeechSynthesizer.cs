// Stand-in for System.Speech's SpeechSynthesizer, used when running under Mono on Linux.
// Debian's flite (voice "slt", 16 kHz 16-bit mono) does the speaking.

using System.Diagnostics;
using System.IO;
using System.Speech.AudioFormat;

namespace System.Speech.Synthesis
{
    public sealed class SpeechSynthesizer : IDisposable
    {
        private Stream output;

        // flite's slt voice already speaks the 16 kHz 16-bit mono the program asks for.
        public void SetOutputToAudioStream(Stream audioDestination, SpeechAudioFormatInfo formatInfo)
        {
            output = audioDestination;
        }

        public void Speak(string textToSpeak)
        {
            string textFile = Path.GetTempFileName();
            string wavFile = textFile + ".wav";
            try
            {
                // The text goes through a file so that no quoting of user text on a command line is needed.
                File.WriteAllText(textFile, textToSpeak);
                using (Process flite = Process.Start(new ProcessStartInfo("flite", "-voice slt -f \"" + textFile + "\" -o \"" + wavFile + "\"") { UseShellExecute = false }))
                {
                    flite.WaitForExit();
                }
                // flite writes the canonical 44-byte header, then the samples.
                byte[] wav = File.ReadAllBytes(wavFile);
                output.Write(wav, 44, wav.Length - 44);
            }
            finally
            {
                File.Delete(textFile);
                File.Delete(wavFile);
            }
        }

        // Nothing is held between calls; the program disposes through using.
        public void Dispose()
        {
        }
    }
}
