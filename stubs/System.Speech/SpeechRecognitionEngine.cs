// Stand-in for System.Speech's SpeechRecognitionEngine, used when running under Mono on Linux.
// Debian's pocketsphinx_continuous (with the pocketsphinx-en-us model) spots the grammar's phrase
// in keyphrase mode; this class feeds it the input stream and reads its detections.

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Speech.AudioFormat;
using System.Threading;

namespace System.Speech.Recognition
{
    public class SpeechRecognitionEngine : IDisposable
    {
        // Where Debian's pocketsphinx-en-us package installs the model pocketsphinx uses by default.
        private const string ModelDirectory = "/usr/share/pocketsphinx/model/en-us";

        private string phrase;
        private Stream input;
        private Process child;
        private volatile bool cancelled;
        private string lastError;

        // Only the English model exists, so the culture chooses nothing.
        public SpeechRecognitionEngine(CultureInfo culture)
        {
        }

        public SpeechRecognitionEngine(RecognizerInfo recognizerInfo)
        {
        }

        // pocketsphinx finds the end of an utterance itself, so these are not used.
        public TimeSpan EndSilenceTimeout
        {
            set { }
        }

        public TimeSpan EndSilenceTimeoutAmbiguous
        {
            set { }
        }

        public event EventHandler<SpeechRecognizedEventArgs> SpeechRecognized;

        public event EventHandler<RecognizeCompletedEventArgs> RecognizeCompleted;

        public static ReadOnlyCollection<RecognizerInfo> InstalledRecognizers()
        {
            var found = new List<RecognizerInfo>();
            if (Directory.Exists(ModelDirectory)) found.Add(new RecognizerInfo(new CultureInfo("en-US")));
            return found.AsReadOnly();
        }

        public void LoadGrammar(Grammar grammar)
        {
            phrase = grammar.Phrase;
        }

        public void SetInputToAudioStream(Stream audioSource, SpeechAudioFormatInfo audioFormat)
        {
            input = audioSource;
        }

        // The program only uses Multiple: every detection is reported until the input ends or
        // recognition is cancelled.
        public void RecognizeAsync(RecognizeMode mode)
        {
            cancelled = false;
            Process run = child = Start();
            var reader = new Thread(delegate()
            {
                string line;
                while ((line = run.StandardOutput.ReadLine()) != null)
                {
                    RecognitionResult result = Parse(line);
                    if (result != null) SpeechRecognized?.Invoke(this, new SpeechRecognizedEventArgs(result));
                }
                run.WaitForExit();
                // pocketsphinx exits with 0 only when its input has ended.
                Exception error = cancelled || run.ExitCode == 0 ? null : new InvalidOperationException("pocketsphinx_continuous exited with code " + run.ExitCode + ": " + lastError);
                RecognizeCompleted?.Invoke(this, new RecognizeCompletedEventArgs(error, cancelled, !cancelled && error == null));
            });
            reader.IsBackground = true;
            reader.Start();
        }

        public void RecognizeAsyncCancel()
        {
            // Ending the child ends the reader, which raises RecognizeCompleted with Cancelled set.
            // There is no child if RecognizeAsync was never called (Recognize only, or a failed start).
            cancelled = true;
            if (child != null) Kill(child);
        }

        public RecognitionResult Recognize(TimeSpan initialSilenceTimeout)
        {
            Process run = Start();
            // The timeout is wall-clock time from the start, not time measured in the audio.
            using (new Timer(delegate { Kill(run); }, null, initialSilenceTimeout, Timeout.InfiniteTimeSpan))
            {
                string line;
                while ((line = run.StandardOutput.ReadLine()) != null)
                {
                    RecognitionResult result = Parse(line);
                    if (result == null) continue;
                    Kill(run);
                    return result;
                }
                return null;
            }
        }

        public void Dispose()
        {
            RecognizeAsyncCancel();
        }

        // Starts pocketsphinx with a thread copying the input stream to its stdin.
        private Process Start()
        {
            // At the default -vad_threshold of 2.0 the voice detector often misses a phrase that follows
            // quiet noise, such as the first wake phrase after the microphone starts.
            var info = new ProcessStartInfo("pocketsphinx_continuous", "-infile /dev/stdin -keyphrase \"" + phrase + "\" -vad_threshold 4.0 -time yes")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            Process started = Process.Start(info);
            // pocketsphinx logs a lot on stderr; it is drained so the child never blocks, keeping only
            // the last error line for the message.
            started.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e)
            {
                if (e.Data != null && e.Data.StartsWith("ERROR", StringComparison.Ordinal)) lastError = e.Data;
            };
            started.BeginErrorReadLine();
            Stream source = input;
            Stream sink = started.StandardInput.BaseStream;
            var pump = new Thread(delegate()
            {
                var buffer = new byte[4096];
                int count;
                try
                {
                    while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        sink.Write(buffer, 0, count);
                        // Flushed so pocketsphinx hears live audio without waiting for a full buffer.
                        sink.Flush();
                    }
                    // Closing stdin is how pocketsphinx learns that the input ended.
                    sink.Close();
                }
                catch (IOException)
                {
                    // Writing fails once the child has been stopped.
                }
            });
            // Background: a Read that never returns must not keep the program alive.
            pump.IsBackground = true;
            pump.Start();
            return started;
        }

        // With -time yes, pocketsphinx prints each detection as "PHRASE START END POSTERIOR".
        // The untimed line before it (the phrase alone) is skipped.
        private static RecognitionResult Parse(string line)
        {
            string[] parts = line.Split(' ');
            double posterior;
            if (parts.Length < 4 || !double.TryParse(parts[parts.Length - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out posterior)) return null;
            return new RecognitionResult(string.Join(" ", parts, 0, parts.Length - 3), (float)posterior);
        }

        private static void Kill(Process process)
        {
            try
            {
                process.Kill();
            }
            catch (SystemException)
            {
                // It has already exited.
            }
        }
    }
}
