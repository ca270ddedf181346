/*
 * Splits a stream of little-endian 16-bit audio into phrases by comparing chunk loudness with an
 * adaptive noise floor, and turns phrases into text by running a local whisper-cli process on a
 * temporary WAV file and reading its JSON output. PhraseRecorder.Push hands each finished phrase
 * to its callback. WhisperEngine.Enqueue feeds a single background worker, which reports text,
 * score or error through its callback. A phrase carries the epoch token and target window in force
 * when it was captured, and the engine drops any phrase whose epoch no longer matches at enqueue,
 * before transcription and before the callback. WhisperCommands.Handle then splits recognised text
 * around spoken commands and passes the pieces to a Session.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace VoiceTextNow
{
    /// <summary>
    /// Pcm holds the captured samples, Epoch the mode token at capture time, and Target the window
    /// handle that is passed through unchanged.
    /// </summary>
    internal sealed class AudioPhrase
    {
        internal byte[] Pcm;
        internal int Epoch;
        internal IntPtr Target;
    }

    internal sealed class WhisperResult
    {
        internal string Text;
        internal float Score;
    }

    /// <summary>
    /// Every field is guarded by gate, and the ready callback is invoked outside that lock.
    /// </summary>
    internal sealed class PhraseRecorder
    {
        private readonly object gate = new object();
        private readonly Action<AudioPhrase> ready;
        private readonly Queue<byte[]> beforeSpeech = new Queue<byte[]>();
        private readonly MemoryStream audio = new MemoryStream();
        private bool active;
        private bool speaking;
        private int epoch;
        private IntPtr target;
        /// <summary>
        /// Noise floor estimate in RMS units; it is only updated while recording is inactive and is
        /// capped at 220.
        /// </summary>
        private double noise = 45;
        private int silentBytes;
        private int voicedBytes;
        private DateTime lastSpeech = DateTime.MinValue;

        internal PhraseRecorder(Action<AudioPhrase> callback) { ready = callback; }

        /// <summary>
        /// Buffered audio is discarded so that a phrase never spans a change of mode, epoch or
        /// target.
        /// </summary>
        internal void SetMode(bool enabled, int token, IntPtr window)
        {
            lock (gate)
            {
                active = enabled;
                epoch = token;
                target = window;
                Clear();
                lastSpeech = DateTime.MinValue;
            }
        }

        internal DateTime LastSpeech { get { lock (gate) return lastSpeech; } }

        private void Clear()
        {
            audio.SetLength(0);
            beforeSpeech.Clear();
            speaking = false;
            silentBytes = voicedBytes = 0;
        }

        /// <summary>
        /// RMS is computed before taking the lock; with an odd length the last byte is left out of
        /// the energy sum but still written to the phrase. Max(1, …) avoids dividing by zero when
        /// length is 0 or 1.
        /// </summary>
        internal void Push(byte[] bytes, int length)
        {
            AudioPhrase phrase = null;
            double energy = 0;
            for (int i = 0; i + 1 < length; i += 2)
            {
                double sample = (short)(bytes[i] | (bytes[i + 1] << 8));
                energy += sample * sample;
            }
            double rms = Math.Sqrt(energy / Math.Max(1, length / 2));
            lock (gate)
            {
                // Exponential moving average with weight 0.03 and input clipped to 220, e.g. noise
                // 45 and rms 200 give 45×0.97+200×0.03 = 49.65.
                if (!active) { noise = Math.Min(220, noise * .97 + Math.Min(rms, 220) * .03); return; }
                // A chunk counts as speech at 2.6 times the noise floor, but never below 110; with
                // the floor capped at 220 the threshold is at most 572.
                bool loudEnough = rms >= Math.Max(110, noise * 2.6);
                if (loudEnough) lastSpeech = DateTime.UtcNow;
                if (!speaking)
                {
                    if (!loudEnough)
                    {
                        // The chunk is copied so later reuse of bytes cannot alter it; the last
                        // three quiet chunks are kept as pre-roll so the quiet start of a word is
                        // not cut off.
                        byte[] preRoll = new byte[length];
                        Buffer.BlockCopy(bytes, 0, preRoll, 0, length);
                        beforeSpeech.Enqueue(preRoll);
                        while (beforeSpeech.Count > 3) beforeSpeech.Dequeue();
                        return;
                    }
                    speaking = true;
                    foreach (byte[] earlier in beforeSpeech) audio.Write(earlier, 0, earlier.Length);
                    beforeSpeech.Clear();
                }
                audio.Write(bytes, 0, length);
                if (loudEnough) { voicedBytes += length; silentBytes = 0; }
                else silentBytes += length;
                // At the 32000 bytes per second declared by WriteWave, a phrase ends after 0.8 s
                // of quiet, after 0.3 s of quiet once 12 s are buffered, or at 20 s regardless.
                // silentBytes counts only bytes since the last loud chunk.
                if (silentBytes >= 25600 || (audio.Length >= 384000 && silentBytes >= 9600) || audio.Length >= 640000)
                {
                    // Phrases with under 0.2 s of loud audio are dropped, but Clear still runs so
                    // the next phrase starts empty.
                    if (voicedBytes >= 6400) phrase = new AudioPhrase { Pcm = audio.ToArray(), Epoch = epoch, Target = target };
                    Clear();
                }
            }
            // Called outside the lock so a slow consumer does not hold up other Push or SetMode
            // calls.
            if (phrase != null) ready(phrase);
        }
    }

    /// <summary>
    /// One worker thread consumes a queue bounded to two phrases; gate guards epoch, disposed and
    /// the running child process.
    /// </summary>
    internal sealed class WhisperEngine : IDisposable
    {
        private readonly object gate = new object();
        private readonly BlockingCollection<AudioPhrase> queue = new BlockingCollection<AudioPhrase>(2);
        private readonly string root;
        private readonly Action<AudioPhrase, WhisperResult, Exception> completed;
        private readonly Thread worker;
        private Process process;
        private bool disposed;
        private int epoch;
        private int pending;
        /// <summary>
        /// Number of phrases accepted and not yet finished or discarded; CompareExchange with equal
        /// values serves as an atomic read.
        /// </summary>
        internal int Pending { get { return Math.Max(0, Interlocked.CompareExchange(ref pending, 0, 0)); } }

        internal static string ModelPath(string basePath) { return Path.Combine(basePath, "models", "ggml-base.en-q5_1.bin"); }
        internal static string VadPath(string basePath) { return Path.Combine(basePath, "models", "ggml-silero-v6.2.0.bin"); }
        internal static string RuntimePath(string basePath) { return Path.Combine(basePath, "runtime", "whisper-cli.exe"); }

        /// <summary>
        /// Removes scratch directories that Transcribe left behind. It only touches directories
        /// directly under the root whose names are 32 hex digits, and skips reparse points. It also
        /// skips directories whose owner process is still running, or which have no readable owner
        /// and were written within the last hour, and any that hold something besides the three
        /// expected files.
        /// </summary>
        internal static void CleanupOldClips()
        {
            string root = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "NarrationDictation"));
            if (!Directory.Exists(root) || (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) return;
            foreach (string directory in Directory.GetDirectories(root))
            {
                try
                {
                    string fullDirectory = Path.GetFullPath(directory);
                    if (!fullDirectory.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !Guid.TryParseExact(Path.GetFileName(fullDirectory), "N", out Guid _) || (File.GetAttributes(fullDirectory) & FileAttributes.ReparsePoint) != 0) continue;
                    string owner = Path.Combine(fullDirectory, "owner.pid");
                    // GetProcessById throws ArgumentException when no such process exists, which
                    // makes the directory eligible for deletion; an unparsable owner.pid falls
                    // through to the age check.
                    if (File.Exists(owner) && int.TryParse(File.ReadAllText(owner), out int processId))
                    {
                        try { using (Process running = Process.GetProcessById(processId)) { if (!running.HasExited) continue; } }
                        catch (ArgumentException) { }
                    }
                    else if (DateTime.UtcNow - Directory.GetLastWriteTimeUtc(fullDirectory) < TimeSpan.FromHours(1)) continue;
                    string[] files = Directory.GetFiles(fullDirectory);
                    if (Directory.GetDirectories(fullDirectory).Length != 0 || files.Any(f => !new[] { "phrase.wav", "result.json", "owner.pid" }.Contains(Path.GetFileName(f)) || (File.GetAttributes(f) & FileAttributes.ReparsePoint) != 0)) continue;
                    foreach (string file in files) File.Delete(file);
                    Directory.Delete(fullDirectory);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        internal static void Validate(string basePath)
        {
            // Throws before the worker thread is created, so a failed constructor leaves no thread
            // running.
            if (!File.Exists(ModelPath(basePath)) || !File.Exists(VadPath(basePath)) || !File.Exists(RuntimePath(basePath))) throw new FileNotFoundException("Extract the whole ZIP so the models and runtime folders are beside the app");
        }

        internal WhisperEngine(string basePath, Action<AudioPhrase, WhisperResult, Exception> callback)
        {
            Validate(basePath); root = basePath; completed = callback;
            worker = new Thread(Run) { IsBackground = true, Name = "Local Whisper dictation" };
            worker.Start();
        }

        /// <summary>
        /// Killing the child makes the running transcription end early; the worker's epoch check
        /// after transcription then discards its result or error.
        /// </summary>
        internal void SetEpoch(int token)
        {
            lock (gate)
            {
                epoch = token;
                AudioPhrase discard;
                while (queue.TryTake(out discard)) { Array.Clear(discard.Pcm, 0, discard.Pcm.Length); Interlocked.Decrement(ref pending); }
                if (process != null) { try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { } }
            }
        }

        /// <summary>
        /// Returns false when disposed, when the epoch is stale, or when two phrases are already
        /// queued. pending is raised before TryAdd so the worker can never decrement it for this
        /// phrase first.
        /// </summary>
        internal bool Enqueue(AudioPhrase phrase)
        {
            lock (gate)
            {
                if (disposed || phrase.Epoch != epoch) return false;
                Interlocked.Increment(ref pending);
                if (queue.TryAdd(phrase)) return true;
                Interlocked.Decrement(ref pending); return false;
            }
        }

        /// <summary>
        /// The epoch is checked before transcribing, to skip stale work, and again afterwards, to
        /// suppress callbacks for a changed epoch. A continue inside the try still runs the
        /// finally, so PCM is zeroed and pending lowered either way.
        /// </summary>
        private void Run()
        {
            foreach (AudioPhrase phrase in queue.GetConsumingEnumerable())
            {
                WhisperResult result = null; Exception error = null;
                try
                {
                    lock (gate) if (disposed || phrase.Epoch != epoch) continue;
                    result = Transcribe(phrase);
                }
                catch (Exception e) { error = e; }
                finally { Array.Clear(phrase.Pcm, 0, phrase.Pcm.Length); Interlocked.Decrement(ref pending); }
                lock (gate) if (disposed || phrase.Epoch != epoch) continue;
                completed(phrase, result, error);
            }
        }

        /// <summary>
        /// Each phrase gets its own GUID directory with an owner.pid, so CleanupOldClips leaves it
        /// alone while this process lives; the finally deletes it on success or failure.
        /// </summary>
        private WhisperResult Transcribe(AudioPhrase phrase)
        {
            string scratchRoot = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "NarrationDictation"));
            string directory = Path.GetFullPath(Path.Combine(scratchRoot, Guid.NewGuid().ToString("N")));
            if (!directory.StartsWith(scratchRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Temporary audio path is invalid");
            Directory.CreateDirectory(directory);
            string wav = Path.Combine(directory, "phrase.wav");
            string output = Path.Combine(directory, "result");
            try
            {
                File.WriteAllText(Path.Combine(directory, "owner.pid"), Process.GetCurrentProcess().Id.ToString());
                WriteWave(wav, phrase.Pcm);
                // The thread count is half the logical processors clamped to 1..6, e.g. 16 gives 6
                // and 2 gives 1. The -of base combined with -ojf yields the result.json read
                // below.
                string args = "-m " + Quote(ModelPath(root)) + " -f " + Quote(wav) + " -of " + Quote(output) + " -l en -t " + Math.Min(6, Math.Max(1, Environment.ProcessorCount / 2)) + " -ng -bs 3 -bo 3 -nf -nt -sns -np -ojf --vad -vm " + Quote(VadPath(root)) + " -vspd 200 -vsd 500 -vp 100";
                StringBuilder errors = new StringBuilder();
                using (Process child = new Process())
                {
                    child.StartInfo = new ProcessStartInfo(RuntimePath(root), args) { WorkingDirectory = Path.Combine(root, "runtime"), UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
                    // stderr is kept, capped at about 8192 characters, for the error message;
                    // stdout is drained and discarded so a full pipe cannot stall the child.
                    child.ErrorDataReceived += (sender, e) => { if (e.Data != null && errors.Length < 8192) errors.AppendLine(e.Data); };
                    child.OutputDataReceived += (sender, e) => { };
                    // Starting and publishing the child inside the lock means SetEpoch or Dispose
                    // either sees it and kills it, or the start is refused.
                    lock (gate) { if (disposed || phrase.Epoch != epoch) throw new OperationCanceledException(); child.Start(); process = child; }
                    try
                    {
                        child.BeginErrorReadLine(); child.BeginOutputReadLine();
                        // The untimed WaitForExit afterwards lets the asynchronous output handlers
                        // finish before errors is read.
                        if (!child.WaitForExit(45000)) { child.Kill(); throw new TimeoutException("Whisper took too long. Try a shorter phrase"); }
                        child.WaitForExit();
                        if (child.ExitCode != 0) throw new IOException("Local Whisper could not process this phrase. " + errors.ToString().Trim());
                    }
                    finally { lock (gate) if (ReferenceEquals(process, child)) process = null; }
                }
                return Parse(File.ReadAllText(output + ".json", Encoding.UTF8));
            }
            finally { try { Directory.Delete(directory, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }

        private static string Quote(string path) { return "\"" + path + "\""; }

        /// <summary>
        /// Writes a 44-byte RIFF header for 16 kHz mono 16-bit PCM: byte rate 32000, block align 2,
        /// RIFF size = data + 36, e.g. 32000 bytes of PCM give 32036.
        /// </summary>
        internal static void WriteWave(string path, byte[] pcm)
        {
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(pcm.Length + 36); writer.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); writer.Write(16);
                writer.Write((short)1); writer.Write((short)1); writer.Write(16000); writer.Write(32000); writer.Write((short)2); writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(pcm.Length); writer.Write(pcm);
            }
        }

        /// <summary>
        /// Joins the segment texts, and scores the phrase as the mean "p" of tokens whose id is
        /// below 50256; with no such tokens, or no "transcription" key, the score is 0. The regex
        /// removes bracketed tags and parenthesised notes naming music, silence or inaudible, e.g.
        /// "[BLANK_AUDIO] hi (soft music)" becomes "hi".
        /// </summary>
        internal static WhisperResult Parse(string json)
        {
            Dictionary<string, object> root = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            StringBuilder text = new StringBuilder(); double confidence = 0; int count = 0; object raw;
            if (root.TryGetValue("transcription", out raw))
            {
                foreach (Dictionary<string, object> item in (System.Collections.IEnumerable)raw)
                {
                    text.Append(Convert.ToString(item["text"]));
                    object tokens;
                    if (item.TryGetValue("tokens", out tokens)) foreach (Dictionary<string, object> token in (System.Collections.IEnumerable)tokens) if (Convert.ToInt32(token["id"]) < 50256) { confidence += Convert.ToDouble(token["p"]); count++; }
                }
            }
            string cleaned = Regex.Replace(text.ToString(), @"\[[^\]]*\]|\([^)]*(?:music|silence|inaudible)[^)]*\)", "", RegexOptions.IgnoreCase).Trim();
            return new WhisperResult { Text = cleaned, Score = count == 0 ? 0f : (float)(confidence / count) };
        }

        /// <summary>
        /// Epoch 0 matches the engine's initial epoch, so the phrase is not cancelled.
        /// </summary>
        internal static WhisperResult TranscribeForTest(string basePath, byte[] pcm) { using (WhisperEngine engine = new WhisperEngine(basePath, (p, r, e) => { })) return engine.Transcribe(new AudioPhrase { Pcm = pcm, Epoch = 0 }); }

        /// <summary>
        /// CompleteAdding ends the worker's consuming loop. The join is skipped when Dispose runs
        /// on the worker itself, since a thread cannot wait for its own exit.
        /// </summary>
        public void Dispose()
        {
            lock (gate) { if (disposed) return; disposed = true; AudioPhrase discard; while (queue.TryTake(out discard)) { Array.Clear(discard.Pcm, 0, discard.Pcm.Length); Interlocked.Decrement(ref pending); } if (process != null) { try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { } } queue.CompleteAdding(); }
            if (!ReferenceEquals(worker, Thread.CurrentThread)) worker.Join(2000);
        }
    }

    /// <summary>
    /// Regex.Split with a capturing group puts matched commands at odd indices, e.g. "hi voice
    /// comma there" gives ["hi ", "voice comma", " there"]. Text pieces lose the punctuation next
    /// to a command and are passed with the score raised to at least 0.35. Scores under 0.30 are
    /// rejected first, and the loop stops as soon as session.Active is false.
    /// </summary>
    internal static class WhisperCommands
    {
        private const string Pattern = @"\b(voice new line|voice comma|voice period|voice question mark|voice exclamation mark|stop voice text)\b";

        internal static void Handle(Session session, string text, float score, IntPtr target)
        {
            if (score < .30f) { session.SetNotice("Couldn't understand that phrase. Please repeat"); return; }
            if (Regex.IsMatch(text.Trim(), @"^voice text now[.!?,]*$", RegexOptions.IgnoreCase)) return;
            string simplified=Regex.Replace(text.Trim(),@"[.!?,:;]+$","").Trim().ToLowerInvariant();
            if(simplified=="clear text now"){session.Handle("clear text now",1f,target,true);return;}
            if(simplified=="enter"||simplified=="voice enter"||simplified=="backspace"||simplified=="back space"||simplified=="voice backspace"){session.Handle(simplified.EndsWith("enter")?"enter":"backspace",1f,target,true);return;}
            string[] parts = Regex.Split(text, Pattern, RegexOptions.IgnoreCase);
            for (int i = 0; i < parts.Length && session.Active; i++)
            {
                string part = parts[i].Trim();
                if ((i & 1) == 1) session.Handle(part, 1f, target, true);
                else
                {
                    if (i > 0) part=part.TrimStart(new[] { '.', ',', '?', '!', ' ' });
                    if (i + 1 < parts.Length) part=part.TrimEnd(new[] { '.', ',', '?', '!', ' ' });
                    if (!string.IsNullOrWhiteSpace(part)) session.Handle(part, Math.Max(.35f, score), target, false);
                }
            }
        }
    }

    internal enum DictationCue
    {
        None = 0,
        Start = 1,
        Stop = 2
    }
}
