// Stand-in for System.Speech's SpeechRecognitionEngine, used when running under Mono on Linux.
// Debian's pocketsphinx_continuous (with the pocketsphinx-en-us model) spots the grammar's phrase
// in keyphrase mode; this class feeds it the input stream and reads its detections.

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Speech.AudioFormat;
using System.Text;
using System.Threading;

namespace System.Speech.Recognition
{
    public class SpeechRecognitionEngine : IDisposable
    {
        // Where Debian's pocketsphinx-en-us package installs the model pocketsphinx uses by default.
        private const string ModelDirectory = "/usr/share/pocketsphinx/model/en-us";

        private readonly object gate = new object();
        private string phrase;
        private Stream input;
        private CancellationTokenSource asyncStop;
        private Thread asyncReader;
        private bool disposed;

        public SpeechRecognitionEngine(RecognizerInfo recognizerInfo)
            : this(recognizerInfo == null ? null : recognizerInfo.Culture)
        {
        }

        public SpeechRecognitionEngine(CultureInfo culture)
        {
            if (culture == null) throw new ArgumentNullException("culture");
            // Only the English model exists, so other languages fail here as they would on Windows
            // without that language's recognizer.
            if (InstalledRecognizers().Count == 0 || culture.TwoLetterISOLanguageName != "en") throw new ArgumentException("No recognizer of the required ID found.", "culture");
        }

        public TimeSpan EndSilenceTimeout { get; set; }

        public TimeSpan EndSilenceTimeoutAmbiguous { get; set; }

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
            if (grammar == null) throw new ArgumentNullException("grammar");
            // pocketsphinx's -keyphrase takes one phrase, so one grammar is all this stand-in holds.
            if (phrase != null) throw new NotSupportedException("This stand-in supports one grammar per engine.");
            phrase = Keyphrase(grammar.Phrase);
        }

        public void SetInputToAudioStream(Stream audioSource, SpeechAudioFormatInfo audioFormat)
        {
            if (audioSource == null) throw new ArgumentNullException("audioSource");
            if (audioFormat == null) throw new ArgumentNullException("audioFormat");
            // pocketsphinx's en-us model expects 16 kHz 16-bit mono; other formats would be misheard.
            if (!audioFormat.Is16kMono16Bit) throw new NotSupportedException("This stand-in only accepts 16 kHz 16-bit mono audio.");
            input = audioSource;
        }

        public void RecognizeAsync(RecognizeMode mode)
        {
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException("SpeechRecognitionEngine");
                if (asyncStop != null) throw new InvalidOperationException("Recognition is already running.");
                CheckReady();
                var stop = new CancellationTokenSource();
                asyncStop = stop;
                try
                {
                    // Single mode asks the run to stop after its first detection.
                    asyncReader = StartRun(stop.Token, delegate(RecognitionResult result)
                    {
                        EventHandler<SpeechRecognizedEventArgs> handler = SpeechRecognized;
                        if (handler != null) handler(this, new SpeechRecognizedEventArgs(result));
                        return mode == RecognizeMode.Multiple;
                    }, delegate(Exception error, bool inputEnded)
                    {
                        Finish(stop, error, inputEnded);
                    });
                }
                catch (Exception error)
                {
                    // A missing pocketsphinx is reported through RecognizeCompleted, after this call
                    // returns, as callers of an asynchronous method expect.
                    ThreadPool.QueueUserWorkItem(delegate { Finish(stop, error, false); });
                }
            }
        }

        public void RecognizeAsyncCancel()
        {
            CancellationTokenSource stop;
            lock (gate)
            {
                stop = asyncStop;
            }
            // Ends the child; the reader thread then raises RecognizeCompleted with Cancelled set.
            if (stop != null) stop.Cancel();
        }

        public RecognitionResult Recognize(TimeSpan initialSilenceTimeout)
        {
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException("SpeechRecognitionEngine");
                if (asyncStop != null) throw new InvalidOperationException("Recognition is already running.");
                CheckReady();
            }
            RecognitionResult first = null;
            Exception failure = null;
            using (var done = new ManualResetEvent(false))
            using (var stop = new CancellationTokenSource())
            {
                Thread reader = StartRun(stop.Token, delegate(RecognitionResult result)
                {
                    first = result;
                    done.Set();
                    return false;
                }, delegate(Exception error, bool inputEnded)
                {
                    failure = error;
                    done.Set();
                });
                // The timeout is wall-clock time from the start, not time measured in the audio.
                done.WaitOne(initialSilenceTimeout);
                stop.Cancel();
                reader.Join();
            }
            if (first == null && failure != null) throw new InvalidOperationException("Speech recognition failed: " + failure.Message, failure);
            return first;
        }

        public void Dispose()
        {
            CancellationTokenSource stop;
            Thread reader;
            lock (gate)
            {
                if (disposed) return;
                disposed = true;
                stop = asyncStop;
                reader = asyncReader;
            }
            if (stop == null) return;
            // Disposing raises no more events (Finish checks disposed); it ends the child and waits
            // for the reader, unless Dispose was called from an event handler on that thread.
            stop.Cancel();
            if (reader != null && reader != Thread.CurrentThread) reader.Join(TimeSpan.FromSeconds(5));
        }

        private void CheckReady()
        {
            if (phrase == null) throw new InvalidOperationException("Load a grammar before recognizing.");
            if (input == null) throw new InvalidOperationException("Set the input before recognizing.");
        }

        private void Finish(CancellationTokenSource stop, Exception error, bool inputEnded)
        {
            bool cancelled = stop.IsCancellationRequested;
            lock (gate)
            {
                if (asyncStop == stop)
                {
                    asyncStop = null;
                    asyncReader = null;
                }
                if (disposed) return;
            }
            EventHandler<RecognizeCompletedEventArgs> handler = RecognizeCompleted;
            if (handler != null) handler(this, new RecognizeCompletedEventArgs(cancelled ? null : error, cancelled, !cancelled && inputEnded));
        }

        // Starts pocketsphinx on the input stream with a pump thread (stream to the child's stdin)
        // and a reader thread (the child's stdout to detections). detected returns false to end the
        // run early; finished is called last, on the reader thread, with any error and whether the
        // input stream ended. Cancelling the token kills the child.
        private Thread StartRun(CancellationToken token, Func<RecognitionResult, bool> detected, Action<Exception, bool> finished)
        {
            var info = new ProcessStartInfo("pocketsphinx_continuous", "-infile /dev/stdin -keyphrase \"" + phrase + "\" -vad_threshold 3.0 -time yes")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            Process child = Process.Start(info);
            // pocketsphinx logs a lot on stderr; it is drained so the child never blocks, keeping only
            // the last error line for the message.
            string lastError = null;
            child.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e)
            {
                if (e.Data != null && e.Data.StartsWith("ERROR", StringComparison.Ordinal)) lastError = e.Data;
            };
            child.BeginErrorReadLine();
            CancellationTokenRegistration registration = token.Register(delegate { Kill(child); });

            Stream source = input;
            Stream sink = child.StandardInput.BaseStream;
            bool inputEnded = false;
            Exception readError = null;
            var pump = new Thread(delegate()
            {
                var buffer = new byte[4096];
                try
                {
                    while (true)
                    {
                        int count;
                        try
                        {
                            count = source.Read(buffer, 0, buffer.Length);
                        }
                        catch (Exception error)
                        {
                            Volatile.Write(ref readError, error);
                            break;
                        }
                        if (count <= 0)
                        {
                            Volatile.Write(ref inputEnded, true);
                            break;
                        }
                        if (token.IsCancellationRequested) break;
                        sink.Write(buffer, 0, count);
                        // Flushed so pocketsphinx hears live audio without waiting for a full buffer.
                        sink.Flush();
                    }
                }
                catch (Exception)
                {
                    // Writing fails once the child has gone; its exit code tells why.
                }
                finally
                {
                    // Closing stdin is how pocketsphinx learns that the input ended.
                    try
                    {
                        sink.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            });
            // Background: a Read that never returns must not keep the program alive.
            pump.IsBackground = true;
            pump.Name = "pocketsphinx input";

            var reader = new Thread(delegate()
            {
                bool satisfied = false;
                string line;
                while ((line = child.StandardOutput.ReadLine()) != null)
                {
                    // Lines after a stop are still read, so the child is never blocked on stdout.
                    if (satisfied || token.IsCancellationRequested) continue;
                    RecognitionResult result = ParseDetection(line);
                    if (result != null && !detected(result))
                    {
                        satisfied = true;
                        Kill(child);
                    }
                }
                child.WaitForExit();
                registration.Dispose();
                bool stopped = satisfied || token.IsCancellationRequested;
                Exception error = Volatile.Read(ref readError);
                if (error == null && !stopped && child.ExitCode != 0)
                {
                    error = new InvalidOperationException("pocketsphinx_continuous exited with code " + child.ExitCode + (lastError == null ? "." : ": " + lastError));
                }
                bool ended = !stopped && error == null && Volatile.Read(ref inputEnded);
                child.Dispose();
                finished(stopped ? null : error, ended);
            });
            reader.IsBackground = true;
            reader.Name = "pocketsphinx output";
            pump.Start();
            reader.Start();
            return reader;
        }

        // With -time yes, pocketsphinx prints each detection as "PHRASE START END POSTERIOR".
        // The untimed line before it (the phrase alone) is skipped.
        private static RecognitionResult ParseDetection(string line)
        {
            string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 4) return null;
            double start, end, posterior;
            if (!double.TryParse(parts[parts.Length - 3], NumberStyles.Float, CultureInfo.InvariantCulture, out start)
                || !double.TryParse(parts[parts.Length - 2], NumberStyles.Float, CultureInfo.InvariantCulture, out end)
                || !double.TryParse(parts[parts.Length - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out posterior))
            {
                return null;
            }
            return new RecognitionResult(string.Join(" ", parts, 0, parts.Length - 3), (float)posterior);
        }

        // The dictionary holds lower-case words without punctuation, and the phrase is passed inside
        // double quotes, so only letters, apostrophes and single spaces are kept.
        private static string Keyphrase(string text)
        {
            var kept = new StringBuilder();
            foreach (char c in text.ToLowerInvariant())
            {
                kept.Append(char.IsLetter(c) || c == '\'' ? c : ' ');
            }
            string result = string.Join(" ", kept.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            if (result.Length == 0) throw new ArgumentException("The grammar's phrase has no words.");
            return result;
        }

        private static void Kill(Process child)
        {
            try
            {
                if (!child.HasExited) child.Kill();
            }
            catch (InvalidOperationException)
            {
                // Already exited or disposed.
            }
            catch (Win32Exception)
            {
                // Exited between the check and the kill.
            }
        }
    }
}
