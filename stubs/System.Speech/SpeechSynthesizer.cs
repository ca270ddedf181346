// Stand-in for System.Speech's SpeechSynthesizer, used when running under Mono on Linux.
// Debian's flite (voice "slt", 16 kHz 16-bit mono) does the speaking.

using System.Diagnostics;
using System.IO;
using System.Speech.AudioFormat;
using System.Text;

namespace System.Speech.Synthesis
{
    public sealed class SpeechSynthesizer : IDisposable
    {
        private Stream output;
        private bool disposed;

        public void SetOutputToAudioStream(Stream audioDestination, SpeechAudioFormatInfo formatInfo)
        {
            if (audioDestination == null) throw new ArgumentNullException("audioDestination");
            if (formatInfo == null) throw new ArgumentNullException("formatInfo");
            // flite's slt voice speaks at 16 kHz; resampling is not worth having here.
            if (!formatInfo.Is16kMono16Bit) throw new NotSupportedException("This stand-in only produces 16 kHz 16-bit mono audio.");
            output = audioDestination;
        }

        public void Speak(string textToSpeak)
        {
            if (disposed) throw new ObjectDisposedException("SpeechSynthesizer");
            if (textToSpeak == null) throw new ArgumentNullException("textToSpeak");
            // There is no default audio device here, only the stream output.
            if (output == null) throw new InvalidOperationException("Call SetOutputToAudioStream before Speak.");

            string stem = Path.Combine(Path.GetTempPath(), "speech-" + Guid.NewGuid().ToString("N"));
            string textFile = stem + ".txt";
            string wavFile = stem + ".wav";
            try
            {
                // The text goes through a file so that no quoting of user text on a command line is needed.
                File.WriteAllText(textFile, textToSpeak, new UTF8Encoding(false));
                var info = new ProcessStartInfo("flite", "-voice slt -f \"" + textFile + "\" -o \"" + wavFile + "\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (Process flite = Process.Start(info))
                {
                    // Read both streams so flite never blocks on a full pipe.
                    flite.OutputDataReceived += delegate { };
                    flite.BeginOutputReadLine();
                    string errors = flite.StandardError.ReadToEnd();
                    flite.WaitForExit();
                    if (flite.ExitCode != 0) throw new InvalidOperationException("flite failed (exit code " + flite.ExitCode + "): " + errors.Trim());
                }
                byte[] wav = File.ReadAllBytes(wavFile);
                int offset, length;
                if (!FindDataChunk(wav, out offset, out length)) throw new InvalidDataException("flite wrote no WAV data.");
                output.Write(wav, offset, length);
            }
            finally
            {
                TryDelete(textFile);
                TryDelete(wavFile);
            }
        }

        public void Dispose()
        {
            disposed = true;
            output = null;
        }

        // Walks the RIFF chunks rather than assuming a 44-byte header.
        private static bool FindDataChunk(byte[] wav, out int offset, out int length)
        {
            offset = 0;
            length = 0;
            if (wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE") return false;
            int position = 12;
            while (position + 8 <= wav.Length)
            {
                string id = Encoding.ASCII.GetString(wav, position, 4);
                long size = BitConverter.ToUInt32(wav, position + 4);
                if (id == "data")
                {
                    offset = position + 8;
                    // A truncated file (or a size of 0xFFFFFFFF from a streaming writer) is cut to what is there.
                    length = (int)Math.Min(size, wav.Length - offset);
                    return true;
                }
                // Chunks are padded to an even size.
                position += 8 + (int)Math.Min(size + (size & 1), int.MaxValue - position - 8);
            }
            return false;
        }

        private static void TryDelete(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
