/*
 * Runs an offline self-test of the dictation app and writes a line-per-check report to a file,
 * returning 0 when every check passes and 1 otherwise. Run drives one long sequence: command
 * handling through WhisperCommands and Session, keyboard event arrays, the reference window,
 * PhraseRecorder segmentation, chime cues, and finally local Whisper and Windows recognition fed
 * with synthesized speech. No microphone is opened; audio comes from Sound, from zeros, or from
 * Speech, and typing, Enter, word deletion and clearing go to lambdas that edit local strings.
 * Check throws on the first failure, so later checks are skipped and the exception text ends the
 * report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Speech.AudioFormat;
using System.Speech.Recognition;
using System.Speech.Synthesis;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace VoiceTextNow {
    /// <summary>
    /// Static holder for the offline checks; only Run is reachable from outside, and the other
    /// members are helpers it calls.
    /// </summary>
    internal static class OfflineTests {
        /// <summary>
        /// Appends a PASS line when the condition holds and otherwise throws, so the first failing
        /// check ends Run through its catch block with everything passed so far still in the
        /// report.
        /// </summary>
        private static void Check(bool value, string name, List<string> report) {
            if (!value) throw new Exception("FAIL: " + name);
            report.Add("PASS: " + name);
        }

        /// <summary>
        /// Builds 3200 bytes of 16-bit little-endian sine samples, which is 1600 samples or 100 ms
        /// at the 16 kHz mono rate used elsewhere in this test; amplitude 5000 keeps every value
        /// inside the short range.
        /// </summary>
        private static byte[] Sound(int amplitude) {
            byte[] pcm = new byte[3200];
            for (int i = 0; i < pcm.Length; i += 2) {
                // The index advances by 2 per sample, so the phase grows by 0.4 radians per
                // sample; at i = 2 the value is 5000 * sin(0.4), about 1947.
                short value = (short)(amplitude * Math.Sin(i * 0.2));
                // Low byte goes first and the high byte second, giving little-endian PCM.
                pcm[i] = (byte)value;
                pcm[i + 1] = (byte)(value >> 8);
            }
            return pcm;
        }

        /// <summary>
        /// Normalizes text for comparison by lowercasing and turning each run of characters other
        /// than a-z and 0-9 into one space, so "Hello world." and "hello, WORLD" both become "hello
        /// world".
        /// </summary>
        private static string Words(string text) {
            return Regex.Replace(text.ToLowerInvariant(), "[^a-z0-9]+", " ").Trim();
        }

        /// <summary>
        /// Synthesizes text into an in-memory stream as 16 kHz, 16-bit, mono audio and returns its
        /// bytes.
        /// </summary>
        private static byte[] Speech(string text) {
            using (var stream = new MemoryStream()) {
                using (var synthesizer = new SpeechSynthesizer()) {
                    // The format here matches the one given to the Windows recognizer below and
                    // the 3200-byte block sizes used with PhraseRecorder.
                    synthesizer.SetOutputToAudioStream(
                        stream,
                        new SpeechAudioFormatInfo(16000, AudioBitsPerSample.Sixteen, AudioChannel.Mono));
                    synthesizer.Speak(text);
                }
                // The synthesizer is disposed before this read, while the outer using still keeps
                // the memory stream open for ToArray.
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Executes every check in order against a shared report list; the report file is written
        /// on both success and failure, and the return value doubles as the process result.
        /// </summary>
        internal static int Run(string reportPath) {
            var report = new List<string>();
            try {
                // Handle 123 is the dictation target throughout; passing 456 later presents a
                // window other than the one the session started on.
                IntPtr window = new IntPtr(123);
                StringBuilder typed = new StringBuilder();
                // The one-argument Session only receives typed text, which is collected in typed
                // so each check can compare exactly what would have been inserted.
                Session session = new Session((owner, text) => typed.Append(text));
                session.Start(window);
                // Expected trace: spoken commands become punctuation and a line break, and "stop
                // voice text" ends the session, leaving "Hello, world\r\nnext line" and an
                // inactive session.
                WhisperCommands.Handle(session, "Hello voice comma world voice new line next line stop voice text.", .9f, window);
                Check(typed.ToString() == "Hello, world\r\nnext line" && !session.Active,
                      "Whisper punctuation, newline and stop commands do not become words", report);
                typed.Clear();
                session.Start(window);
                WhisperCommands.Handle(session, "Hello world. This sentence has natural punctuation!", .9f, window);
                Check(typed.ToString() == "Hello world. This sentence has natural punctuation!",
                      "Natural Whisper punctuation preserved", report);
                typed.Clear();
                session.Start(window);
                // Score 1 with the wake phrase must produce no typing even though the session is
                // already active.
                WhisperCommands.Handle(session, "Voice Text Now.", 1, window);
                Check(typed.Length == 0, "Whisper wake phrase is not typed", report);
                // A score of .1 sits below acceptance, so nothing is inserted.
                WhisperCommands.Handle(session, "Uncertain phrase", .1f, window);
                Check(typed.Length == 0, "Weak recognition does not insert guessed text", report);
                // A different target handle is expected both to block the text and to end the
                // session.
                WhisperCommands.Handle(session, "Wrong window", .9f, new IntPtr(456));
                Check(!session.Active && typed.Length == 0, "Whisper output rejected after focus changes", report);

                string edited = "";
                int enters = 0, deletions = 0;
                // The three lambdas mimic a text field: typing appends, Enter empties the field as
                // if focus moved to a new one, and word deletion removes the last non-space run
                // plus trailing spaces through the regex.
                Session editingSession = new Session(
                    (owner, text) => edited += text, owner => { enters++; edited = ""; },
                    owner => { deletions++; edited = Regex.Replace(edited, @"\S+\s*$", ""); });
                // The session has not been started, so the expected result is that Enter never
                // reaches its action.
                WhisperCommands.Handle(editingSession, "Enter.", .9f, window);
                Check(enters == 0, "Enter cannot run before dictation activation", report);
                editingSession.Start(window);
                WhisperCommands.Handle(editingSession, "Backspace.", .9f, window);
                // Right after Start nothing has been dictated, so Backspace must not call the
                // deletion action on text that already existed.
                Check(deletions == 0, "Backspace does not remove existing text before any dictated word", report);
                WhisperCommands.Handle(editingSession, "Hello world.", .9f, window);
                WhisperCommands.Handle(editingSession, "Back space.", .9f, window);
                // Trace: "Hello world." then one deletion leaves "Hello ", so "friend." must be
                // typed with no leading space to give "Hello friend.".
                WhisperCommands.Handle(editingSession, "friend.", .9f, window);
                Check(deletions == 1 && edited == "Hello friend.",
                      "Backspace removes the previous dictated word and replacement spacing stays correct", report);
                WhisperCommands.Handle(editingSession, "Backspace.", .9f, window);
                WhisperCommands.Handle(editingSession, "Backspace.", .9f, window);
                WhisperCommands.Handle(editingSession, "Backspace.", .9f, window);
                // Trace: the first of these Backspaces leaves "Hello ", the second leaves an empty
                // string (deletions 3), and the third must not call the action because no dictated
                // word remains.
                Check(deletions == 3 && edited.Length == 0,
                      "Repeated Backspace stops at the start of this dictation", report);
                // Command words inside a longer sentence must be typed as text, so both counters
                // stay unchanged.
                WhisperCommands.Handle(editingSession, "Please enter your name and press backspace to correct it.", .9f, window);
                Check(enters == 0 && deletions == 3 && edited.Contains("enter your name") && edited.Contains("press backspace"),
                      "Ordinary sentences containing command words are dictated normally", report);
                WhisperCommands.Handle(editingSession, "Enter!", .9f, window);
                WhisperCommands.Handle(editingSession, "Next message.", .9f, window);
                // After Enter empties the field, "Next message." must arrive without a leading
                // space, so the field equals it exactly.
                Check(enters == 1 && edited == "Next message.",
                      "Enter presses the key without typing its name and resets spacing for the next field", report);
                WhisperCommands.Handle(editingSession, "Enter.", .1f, window);
                Check(enters == 1, "Weakly recognized Enter does not press a key", report);
                // Wrong target again: the deletion is refused and the session deactivates.
                WhisperCommands.Handle(editingSession, "Backspace.", .9f, new IntPtr(456));
                Check(!editingSession.Active && deletions == 3,
                      "Editing commands rejected when another app has focus", report);
                var enterInputs = Keyboard.EnterInputs();
                var deleteInputs = Keyboard.DeleteWordInputs();
                // The expected array is a key-down entry with key 13 and flags 0 followed by a
                // release entry with flags 2.
                Check(enterInputs.Length == 2 && enterInputs[0].data.keyboard.key == 13 &&
                      enterInputs[0].data.keyboard.flags == 0 && enterInputs[1].data.keyboard.flags == 2,
                      "Enter uses a physical key press with a matching release", report);
                // Expected order is key 17 down, key 8 down, then releases, with the last entry
                // releasing 17, so no modifier is left held.
                Check(deleteInputs.Length == 4 && deleteInputs[0].data.keyboard.key == 17 &&
                      deleteInputs[1].data.keyboard.key == 8 && deleteInputs[2].data.keyboard.flags == 2 &&
                      deleteInputs[3].data.keyboard.key == 17 && deleteInputs[3].data.keyboard.flags == 2,
                      "Word deletion uses balanced Control and Backspace key events", report);

                string fieldText = "Existing text not dictated by the app";
                int clears = 0;
                // The fourth lambda is the clear action; the field starts with text the app never
                // dictated, which the clear command is expected to erase as well.
                Session clearingSession = new Session(
                    (owner, text) => fieldText += text, owner => { }, owner => { },
                    owner => { clears++; fieldText = ""; });
                WhisperCommands.Handle(clearingSession, "Clear Text Now.", .9f, window);
                Check(clears == 0 && fieldText.StartsWith("Existing"),
                      "Clear Text Now cannot act before dictation activation", report);
                clearingSession.Start(window);
                WhisperCommands.Handle(clearingSession, "Clear Text Now!", .9f, window);
                // Unlike stop, the clear command must leave the session active so dictation can
                // continue into the emptied field.
                Check(clears == 1 && fieldText.Length == 0 && clearingSession.Active,
                      "Clear command empties the entire field including existing text and keeps dictation active", report);
                WhisperCommands.Handle(clearingSession, "Replacement text.", .9f, window);
                Check(fieldText == "Replacement text.",
                      "Text after clearing starts without a leading space", report);
                // Same phrase but a score of .1: the field must keep "Replacement text.".
                WhisperCommands.Handle(clearingSession, "Clear Text Now.", .1f, window);
                Check(clears == 1 && fieldText == "Replacement text.",
                      "Weak recognition cannot clear a field", report);
                WhisperCommands.Handle(clearingSession, "You can say clear text now to begin again.", .9f, window);
                Check(clears == 1 && fieldText.Contains("say clear text now"),
                      "Clear phrase inside an ordinary sentence does not erase text", report);
                WhisperCommands.Handle(clearingSession, "Clear Text Now.", .9f, new IntPtr(456));
                Check(clears == 1 && !clearingSession.Active,
                      "Clear command rejected after focus moves to another app", report);
                // The clear action throws here; the check expects the session to stop and to carry
                // the exception message in Notice.
                Session blockedSession = new Session((owner, text) => { }, owner => { }, owner => { },
                    owner => { throw new InvalidOperationException("blocked"); });
                blockedSession.Start(window);
                WhisperCommands.Handle(blockedSession, "Clear Text Now.", .9f, window);
                Check(!blockedSession.Active && blockedSession.Notice.Contains("blocked"),
                      "Blocked clear action stops safely without claiming success", report);
                var clearInputs = Keyboard.ClearTextInputs();
                // Expected six entries: key 17 down, key 65 down, two releases, key 8 down, and a
                // final release.
                Check(clearInputs.Length == 6 && clearInputs[0].data.keyboard.key == 17 &&
                      clearInputs[1].data.keyboard.key == 65 && clearInputs[2].data.keyboard.flags == 2 &&
                      clearInputs[3].data.keyboard.flags == 2 && clearInputs[4].data.keyboard.key == 8 &&
                      clearInputs[5].data.keyboard.flags == 2,
                      "Clear field selects all then deletes with balanced key releases", report);
                // Each Voice row holds the command name in column 0; the check requires ten rows,
                // one of them the clear phrase, and three shortcut rows.
                Check(CommandGuide.Voice.Length == 10 && CommandGuide.Voice.Any(row => row[0] == "Clear Text Now") && CommandGuide.Shortcuts.Length == 3,
                      "Reference page contains all ten commands and keyboard shortcuts", report);
                // The form is shown fully transparent, off screen and out of the taskbar so clicks
                // can be simulated without a visible window.
                using (MainForm form = new MainForm(true)) {
                    form.ShowInTaskbar = false;
                    form.Opacity = 0;
                    form.StartPosition = FormStartPosition.Manual;
                    form.Location = new Point(-32000, -32000);
                    form.Show();
                    // The button is located by its caption, so changing that caption breaks this
                    // lookup with an exception from First.
                    Button guideButton = form.Controls.OfType<Button>().First(b => b.Text == "Commands, Shortcuts & Credits");
                    guideButton.PerformClick();
                    // DoEvents lets the click's pending window messages run so the new form
                    // appears in Application.OpenForms before it is counted.
                    Application.DoEvents();
                    CommandsForm[] guides = Application.OpenForms.OfType<CommandsForm>().ToArray();
                    Check(guides.Length == 1 && guides[0].Visible, "Main-page button opens the command reference page", report);
                    guideButton.PerformClick();
                    Application.DoEvents();
                    Check(Application.OpenForms.OfType<CommandsForm>().Count() == 1,
                          "Repeated reference-page requests reuse the same window", report);
                    guides[0].Close();
                    guideButton.PerformClick();
                    Application.DoEvents();
                    Check(Application.OpenForms.OfType<CommandsForm>().Count() == 1,
                          "Reference page can be reopened after closing", report);
                    // Every reference window is closed before the main form so none outlives this
                    // block.
                    foreach (var guide in Application.OpenForms.OfType<CommandsForm>().ToArray()) guide.Close();
                    form.Close();
                }

                var recorded = new List<AudioPhrase>();
                // Each phrase the recorder produces is appended to recorded, so counts and
                // contents can be checked after each Push sequence.
                PhraseRecorder recorder = new PhraseRecorder(recorded.Add);
                // At 16 kHz 16-bit mono each 3200-byte block is 100 ms, so the loops below count
                // in tenths of a second.
                byte[] silence = new byte[3200], speech = Sound(5000);
                // Arguments act as active flag, session epoch and target, as the later Epoch and
                // Target checks on the phrase show.
                recorder.SetMode(true, 1, window);
                for (int i = 0; i < 1000; i++) recorder.Push(silence, silence.Length);
                Check(recorded.Count == 0, "Silence does not schedule Whisper or create recordings", report);
                // One 100 ms speech block followed by one second of silence is expected to be
                // dropped as a click.
                recorder.Push(speech, speech.Length);
                for (int i = 0; i < 10; i++) recorder.Push(silence, silence.Length);
                Check(recorded.Count == 0, "Brief audio click ignored", report);
                recorder.Push(speech, speech.Length);
                recorder.Push(speech, speech.Length);
                // Two speech blocks then 800 ms of silence are expected to close exactly one
                // phrase tagged with epoch 1 and handle 123.
                for (int i = 0; i < 8; i++) recorder.Push(silence, silence.Length);
                Check(recorded.Count == 1 && recorded[0].Epoch == 1 && recorded[0].Target == window,
                      "Speech becomes one phrase after a pause, with session and target preserved", report);
                recorded.Clear();
                recorder.Push(speech, speech.Length);
                recorder.Push(speech, speech.Length);
                // Switching to inactive mid-speech must throw away the two buffered blocks, so the
                // following silence yields nothing.
                recorder.SetMode(false, 2, IntPtr.Zero);
                for (int i = 0; i < 10; i++) recorder.Push(silence, silence.Length);
                Check(recorded.Count == 0, "Pause discards partially captured speech", report);
                recorder.SetMode(true, 3, window);
                // 205 blocks of 3200 bytes are 656000 bytes, about 20.5 s; the check expects one
                // phrase of at most 640000 bytes, which is 20 s at 32000 bytes per second.
                for (int i = 0; i < 205; i++) recorder.Push(speech, speech.Length);
                Check(recorded.Count == 1 && recorded[0].Pcm.Length <= 640000,
                      "Continuous speech memory is bounded at 20 seconds", report);

                // A transcription whose only text is the bracketed annotation must parse to an
                // empty string.
                WhisperResult blankAudio = WhisperEngine.Parse(
                    "{\"transcription\":[{\"text\":\"[BLANK_AUDIO]\",\"tokens\":[]}]}");
                Check(blankAudio.Text == "", "Non-speech annotation discarded", report);

                string bundled = AppDomain.CurrentDomain.BaseDirectory;
                // Attribution text is read from files next to the executable; the check looks for
                // three notice strings in it.
                string licenses = CommandGuide.Licenses(bundled);
                Check(licenses.Contains("Copyright (c) 2022 OpenAI") &&
                      licenses.Contains("The ggml authors") &&
                      licenses.Contains("Silero Team"),
                      "Included license viewer reads all three bundled attribution notices", report);
                // Chimes load from the sounds folder under the executable's directory.
                using (DictationChimes chimes = new DictationChimes(bundled)) {
                    Check(chimes.Available(DictationCue.Start) && chimes.Available(DictationCue.Stop),
                          "Both supplied chimes are valid, loaded WAV audio", report);
                    // Observe reports a cue only when the activity flag changes: the first false
                    // gives None, true gives Start, and repeating the same value gives None.
                    Check(chimes.Observe(false) == DictationCue.None,
                          "Opening or arming the app does not trigger a start chime", report);
                    Check(chimes.Observe(true) == DictationCue.Start && chimes.Observe(true) == DictationCue.None,
                          "Successful activation produces one start cue without duplicate cues", report);
                    Check(chimes.Length(DictationCue.Start).TotalSeconds > .4 &&
                          chimes.Length(DictationCue.Start).TotalSeconds < .6 &&
                          chimes.Length(DictationCue.Stop).TotalSeconds > .45 &&
                          chimes.Length(DictationCue.Stop).TotalSeconds < .7,
                          "Custom cues are short and their playback durations are read correctly", report);
                    // Capture must stay blocked until the start chime's length plus 80 ms has
                    // passed, measured in ticks.
                    long cueEnd = (chimes.Length(DictationCue.Start) + TimeSpan.FromMilliseconds(80)).Ticks;
                    int capturedCues = 0;
                    PhraseRecorder cueRecorder = new PhraseRecorder(phrase => capturedCues++);
                    cueRecorder.SetMode(true, 1, window);
                    // The first 44 bytes are skipped as a standard WAV header, so the rest is fed
                    // as raw audio.
                    byte[] startSound = File.ReadAllBytes(Path.Combine(bundled, "sounds", "start.wav")).Skip(44).ToArray();
                    for (int offset = 0; offset < startSound.Length; offset += 3200) {
                        int length = Math.Min(3200, startSound.Length - offset);
                        byte[] block = new byte[length];
                        Buffer.BlockCopy(startSound, offset, block, 0, length);
                        // Each block's end time is its end offset divided by 48000 bytes per
                        // second, so only blocks that end after cueEnd would be pushed.
                        long blockTime = TimeSpan.FromSeconds((offset + length) / 48000.0).Ticks;
                        if (DictationChimes.CaptureAllowed(cueEnd, blockTime)) cueRecorder.Push(block, length);
                    }
                    // No phrase may come from the chime itself, and one tick before cueEnd capture
                    // must still be refused.
                    Check(capturedCues == 0 && !DictationChimes.CaptureAllowed(cueEnd, cueEnd - 1),
                          "Start cue and its echo tail are excluded from dictation capture", report);
                    // Capture is expected to be allowed exactly at cueEnd; the speech and silence
                    // pattern from earlier then produces one phrase.
                    if (DictationChimes.CaptureAllowed(cueEnd, cueEnd)) {
                        cueRecorder.Push(speech, speech.Length);
                        cueRecorder.Push(speech, speech.Length);
                        for (int i = 0; i < 8; i++) cueRecorder.Push(silence, silence.Length);
                    }
                    Check(capturedCues == 1, "Speech capture resumes after the start cue", report);
                    // The chime state is still active from the earlier true, so the first false
                    // gives Stop and a second false gives None.
                    Check(chimes.Observe(false) == DictationCue.Stop && chimes.Observe(false) == DictationCue.None,
                          "Ending dictation produces one stop cue without idle repeats", report);
                    Session failed = new Session((owner, text) => { });
                    // Starting with a zero handle is expected to leave the session inactive, so
                    // observing its Active flag must give no cue.
                    failed.Start(IntPtr.Zero);
                    Check(chimes.Observe(failed.Active) == DictationCue.None,
                          "Failed activation does not play a start cue", report);
                    Check(new FileInfo(Path.Combine(bundled, "sounds", "start.wav")).Length +
                          new FileInfo(Path.Combine(bundled, "sounds", "stop.wav")).Length < 50000,
                          "Custom sounds add under 50 KB", report);
                }
                // A folder that does not exist must load without throwing and report both cues as
                // unavailable.
                using (DictationChimes missing = new DictationChimes(Path.Combine(bundled, "nonexistent-audio-test-folder"))) {
                    Check(!missing.Available(DictationCue.Start) && !missing.Available(DictationCue.Stop),
                          "Missing sound files stay silent without a default system beep", report);
                }

                Stopwatch timer = Stopwatch.StartNew();
                string generatedSentence = "Hello world. This is a test of narration dictation. Please open the microphone settings.";
                // Times the full local transcription of synthesized sentences; the result and
                // elapsed seconds are logged before the word comparison.
                WhisperResult generated = WhisperEngine.TranscribeForTest(bundled, Speech(generatedSentence));
                timer.Stop();
                report.Add("Local generated-speech result: " + generated.Text);
                report.Add("End-to-end inference time: " + timer.Elapsed.TotalSeconds.ToString("F2") + " seconds");
                // Comparison goes through Words, so only case and punctuation may differ from the
                // spoken sentence.
                Check(Words(generated.Text) == Words(generatedSentence), "Bundled compact Whisper transcribes generated speech correctly", report);
                Check(generated.Score > 0.3f, "Generated speech passes phrase acceptance", report);

                // A Windows recognizer with a one-phrase grammar is fed the synthesized wake
                // phrase; Recognize returns null when nothing matches within 10 seconds.
                using (SpeechRecognitionEngine heard = new SpeechRecognitionEngine(new CultureInfo("en-US")))
                using (MemoryStream input = new MemoryStream(Speech("Voice Text Now"))) {
                    heard.LoadGrammar(new Grammar(new GrammarBuilder("voice text now")));
                    heard.SetInputToAudioStream(input, new SpeechAudioFormatInfo(16000, AudioBitsPerSample.Sixteen, AudioChannel.Mono));
                    RecognitionResult result = heard.Recognize(TimeSpan.FromSeconds(10));
                    Check(result != null && Words(result.Text) == "voice text now" && result.Confidence >= .65f,
                          "Windows wake phrase recognized from generated audio without a microphone", report);
                }

                // The event is set in the callback's finally block, so the wait ends whether
                // recognition succeeds or fails.
                using (ManualResetEvent delivered = new ManualResetEvent(false)) {
                    string pipelineText = "";
                    Exception pipelineError = null;
                    Session pipelineSession = new Session((owner, text) => pipelineText += text);
                    pipelineSession.Start(window);
                    // Exceptions inside the callback are stored instead of thrown, so a failure
                    // there reaches the check on this thread as pipelineError.
                    Action<AudioPhrase, WhisperResult, Exception> handleRecognized = (phrase, heard, error) => {
                        try {
                            if (error != null) throw error;
                            WhisperCommands.Handle(pipelineSession, heard.Text, heard.Score, phrase.Target);
                        } catch (Exception ex) {
                            pipelineError = ex;
                        } finally { delivered.Set(); }
                    };
                    using (WhisperEngine pipeline = new WhisperEngine(bundled, handleRecognized)) {
                        // Epoch 8 here matches the recorder's epoch 8, so Enqueue is expected to
                        // accept the phrase.
                        pipeline.SetEpoch(8);
                        Action<AudioPhrase> enqueue = phrase => {
                            // A rejected phrase throws from inside Push, which ends Run through
                            // its catch block.
                            if (!pipeline.Enqueue(phrase)) throw new Exception("Pipeline queue rejected phrase");
                        };
                        PhraseRecorder pipelineRecorder = new PhraseRecorder(enqueue);
                        pipelineRecorder.SetMode(true, 8, window);
                        byte[] phraseAudio = Speech("The blue microphone is ready.");
                        // The synthesized sentence is cut into 3200-byte blocks, with a shorter
                        // final block, and 800 ms of silence then closes the phrase.
                        for (int offset = 0; offset < phraseAudio.Length; offset += 3200) {
                            int length = Math.Min(3200, phraseAudio.Length - offset);
                            byte[] block = new byte[length];
                            Buffer.BlockCopy(phraseAudio, offset, block, 0, length);
                            pipelineRecorder.Push(block, length);
                        }
                        for (int i = 0; i < 8; i++) pipelineRecorder.Push(silence, silence.Length);
                        // Up to 10 seconds are allowed for the phrase to be recognized and
                        // delivered before the words are compared.
                        Check(delivered.WaitOne(10000) && pipelineError == null &&
                              Words(pipelineText) == "the blue microphone is ready",
                              "Full phrase capture and background Whisper pipeline delivers the expected words", report);
                    }
                }

                WhisperResult stopResult = WhisperEngine.TranscribeForTest(bundled, Speech("Stop voice text."));
                typed.Clear();
                session.Start(window);
                WhisperCommands.Handle(session, stopResult.Text, stopResult.Score, window);
                // The transcribed stop phrase must end the reused session and type nothing.
                Check(!session.Active && typed.Length == 0, "Spoken stop command transcribed locally and never typed", report);

                string spokenEdits = "";
                int spokenEnterCount = 0;
                int spokenDeleteCount = 0;
                // Same field-emulating lambdas as editingSession, with separate counters so the
                // earlier results do not interfere.
                Session generatedEdits = new Session(
                    (owner, text) => spokenEdits += text, owner => { spokenEnterCount++; spokenEdits = ""; },
                    owner => { spokenDeleteCount++; spokenEdits = Regex.Replace(spokenEdits, @"\S+\s*$", ""); });
                generatedEdits.Start(window);
                // Session.Handle is called directly with score 1 to seed dictated text, so the
                // following Backspace has a word to remove.
                generatedEdits.Handle("Hello world.", 1, window, false);
                WhisperResult generatedBackspace = WhisperEngine.TranscribeForTest(bundled, Speech("Backspace."));
                report.Add("Generated Backspace recognition: " + generatedBackspace.Text);
                WhisperCommands.Handle(generatedEdits, generatedBackspace.Text, generatedBackspace.Score, window);
                // TrimEnd allows for the trailing space the deletion regex may leave; only "Hello"
                // must remain.
                Check(spokenDeleteCount == 1 && spokenEdits.TrimEnd() == "Hello",
                      "Generated Backspace speech invokes word deletion instead of inserting text", report);
                WhisperResult generatedEnter = WhisperEngine.TranscribeForTest(bundled, Speech("Enter."));
                report.Add("Generated Enter recognition: " + generatedEnter.Text);
                WhisperCommands.Handle(generatedEdits, generatedEnter.Text, generatedEnter.Score, window);
                Check(spokenEnterCount == 1 && spokenEdits.Length == 0,
                      "Generated Enter speech invokes the Enter action instead of inserting text", report);

                int spokenClearCount = 0;
                string spokenClearField = "A whole existing text field with several words.";
                Session generatedClear = new Session(
                    (owner, text) => spokenClearField += text, owner => { }, owner => { },
                    owner => { spokenClearCount++; spokenClearField = ""; });
                generatedClear.Start(window);
                // Recognized text is logged before use, so a mismatch can be read from the report.
                WhisperResult generatedClearResult = WhisperEngine.TranscribeForTest(bundled, Speech("Clear text now."));
                report.Add("Generated clear command recognition: " + generatedClearResult.Text);
                WhisperCommands.Handle(generatedClear, generatedClearResult.Text, generatedClearResult.Score, window);
                // The whole field including its existing sentence must be emptied, with the
                // session still active.
                Check(spokenClearCount == 1 && spokenClearField.Length == 0 && generatedClear.Active,
                      "Generated Clear Text Now speech invokes whole-field deletion without typing the command", report);

                // 16000 * 2 * 3 is 96000 zero bytes, three seconds of silence at 16 kHz 16-bit
                // mono.
                WhisperResult silent = WhisperEngine.TranscribeForTest(bundled, new byte[16000 * 2 * 3]);
                Check(String.IsNullOrWhiteSpace(silent.Text), "Whisper returns no dictated words for silent audio", report);
                using (ManualResetEvent finished = new ManualResetEvent(false))
                using (WhisperEngine engine = new WhisperEngine(bundled, (phrase, heard, error) => finished.Set())) {
                    // The phrase is enqueued under epoch 10, then the epoch moves to 11 before any
                    // result may arrive.
                    engine.SetEpoch(10);
                    Check(engine.Enqueue(new AudioPhrase { Pcm = Speech("This should be cancelled"), Epoch = 10, Target = window }),
                          "Background inference accepts current session", report);
                    engine.SetEpoch(11);
                    // The callback must not fire within 1.6 seconds, since that phrase now belongs
                    // to an old epoch.
                    Check(!finished.WaitOne(1600), "Cancelled recognition does not deliver stale text", report);
                    // A new phrase still carrying epoch 10 must be refused at enqueue time.
                    Check(!engine.Enqueue(new AudioPhrase { Pcm = new byte[3200], Epoch = 10, Target = window }),
                          "Old-session phrase rejected before processing", report);
                }
                report.Add("No microphone was opened. No text was inserted into external apps.");
                report.Add("Real-user voice accuracy and live microphone behavior remain to be tried by the user.");
                // Only reached when every check passed; the report ends with the two notes above.
                File.WriteAllLines(reportPath, report);
                return 0;
            } catch (Exception ex) {
                report.Add(ex.ToString());
                File.WriteAllLines(reportPath, report);
                return 1;
            }
        }
    }
}
