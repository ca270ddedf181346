/*
 * Runs a tray-resident dictation window: the wake phrase "voice text now" or a hot key starts a
 * session aimed at the current foreground window, microphone audio is split into phrases, phrases
 * go to a local Whisper engine, and transcripts are applied through WhisperCommands. The UI thread
 * owns the session, recorder mode and state labels, while speech-engine, capture and transcription
 * callbacks reach it only through Ui. Two counters guard against stale callbacks: generation
 * invalidates handlers from an older microphone start, and epoch invalidates phrases and
 * transcripts from an older session mode. Calls run in the order InitializeMicrophone, ChangeMode
 * and RefreshState, with ReleaseMicrophone undoing the start.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace VoiceTextNow {
    static class Program {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static int Main(string[] args) {
            // Either test switch needs exactly one extra argument, and its runner's result becomes
            // the process exit code, so no window opens.
            if (args.Length == 2 && args[0] == "--test") return Tests.Run(args[1]);
            if (args.Length == 2 && args[0] == "--offline-test") return OfflineTests.Run(args[1]);
            // Clip cleanup finishes before the form exists, so it cannot race with a new
            // recording.
            WhisperEngine.CleanupOldClips();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
            return 0;
        }
    }

    sealed class MainForm : Form {
        /// <summary>
        /// Preview mode builds the same window without a tray icon, the saved microphone choice,
        /// hot keys, the timer or microphone start.
        /// </summary>
        readonly bool previewOnly;
        readonly Label status, detail, preview, volumeText;
        readonly ProgressBar level;
        readonly ComboBox deviceList;
        readonly Button microphone, refresh;
        readonly NotifyIcon tray;
        readonly System.Windows.Forms.Timer timer;
        readonly Session session;
        readonly PhraseRecorder recorder;
        readonly DictationChimes chimes;
        CommandsForm commandsPage;
        /// <summary>
        /// The UTC tick count when the current chime plus an 80 ms margin ends; it is written and
        /// read with Interlocked because the wake handler reads it off the UI thread.
        /// </summary>
        long captureResumeTicks;
        WhisperEngine whisper;
        System.Speech.Recognition.SpeechRecognitionEngine wakeEngine;
        MicrophoneCapture capture;
        /// <summary>
        /// Both flags are volatile because capture callbacks and Ui read them off the UI thread;
        /// once closing is set, Ui stops posting.
        /// </summary>
        volatile bool armed, closing;
        bool releasing, loadingDevices, escapeRegistered;
        /// <summary>
        /// generation goes up on every microphone start and release, so wake-engine handlers from
        /// an earlier start ignore themselves; epoch goes up on every ChangeMode and tags phrases
        /// so late transcripts can be dropped.
        /// </summary>
        int generation, epoch;
        /// <summary>
        /// The level meter's floor is -60 dBFS, which maps to 0%.
        /// </summary>
        double displayedDb = -60;
        string preferredDeviceKey;
        readonly string root = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// A preview window appears without stealing focus from the user's active window.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return previewOnly; } }

        public MainForm(bool previewMode = false) {
            previewOnly = previewMode;
            Text = "Narration Dictation · Local Whisper";
            ClientSize = new Size(620, 640);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 10);
            BackColor = Color.FromArgb(20, 27, 39);
            ForeColor = Color.White;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // Falls back to a system icon if the executable has no associated icon.
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Information;

            var logo = new PictureBox { Image = Brand.Draw(88), Location = new Point(24, 18), Size = new Size(88, 88), SizeMode = PictureBoxSizeMode.Zoom };
            Controls.Add(logo);
            Controls.Add(new Label { Text = "Narration Dictation", Font = new Font("Segoe UI", 24f, FontStyle.Bold), Location = new Point(124, 31), AutoSize = true });
            Controls.Add(new Label { Text = "Offline Whisper · Compact English model", ForeColor = Color.FromArgb(169, 185, 206), Location = new Point(127, 81), AutoSize = true });

            status = new Label { Text = "Microphone off", Font = new Font("Segoe UI", 16f, FontStyle.Bold), Location = new Point(30, 131), Size = new Size(560, 32) };
            Controls.Add(status);
            detail = new Label { Text = "Choose your microphone, then click Start microphone.", Location = new Point(30, 174), Size = new Size(560, 48), ForeColor = Color.FromArgb(169, 185, 206) };
            Controls.Add(detail);
            Controls.Add(new Label { Text = "MICROPHONE", Location = new Point(30, 236), AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(169, 185, 206) });
            deviceList = new ComboBox { Location = new Point(30, 264), Size = new Size(445, 30), DropDownStyle = ComboBoxStyle.DropDownList, DropDownWidth = 570 };
            Controls.Add(deviceList);
            refresh = new Button { Text = "Refresh", Location = new Point(489, 263), Size = new Size(101, 32), FlatStyle = FlatStyle.Flat };
            Controls.Add(refresh);
            volumeText = new Label { Text = "Input level: 0% · Microphone off", Location = new Point(30, 315), Size = new Size(560, 23) };
            Controls.Add(volumeText);
            level = new ProgressBar { Location = new Point(30, 347), Size = new Size(560, 22), Maximum = 100, Style = ProgressBarStyle.Continuous };
            Controls.Add(level);
            Controls.Add(new Label { Text = "QUIET                                           GOOD                                        VERY LOUD", ForeColor = Color.FromArgb(169, 185, 206), Location = new Point(30, 378), Size = new Size(560, 20), Font = new Font("Segoe UI", 8f) });
            preview = new Label { Text = "Click a text field. Say “Voice Text Now”. After the chime, speak.\nPause between phrases. A second chime confirms dictation stopped.", Location = new Point(30, 418), Size = new Size(560, 53) };
            Controls.Add(preview);
            microphone = new Button { Text = "Start microphone", Location = new Point(30, 489), Size = new Size(271, 40), FlatStyle = FlatStyle.Flat };
            Controls.Add(microphone);
            var hide = new Button { Text = "Hide to tray", Location = new Point(319, 489), Size = new Size(271, 40), FlatStyle = FlatStyle.Flat };
            Controls.Add(hide);
            Controls.Add(new Label { Text = "Enter · Backspace · Clear Text Now\nCtrl + Alt + Space to toggle · Esc or “Stop Voice Text” to stop", ForeColor = Color.FromArgb(169, 185, 206), Location = new Point(30, 547), Size = new Size(560, 40), Font = new Font("Segoe UI", 9f) });
            var credits = new Button { Text = "Commands, Shortcuts & Credits", UseMnemonic = false, Location = new Point(30, 596), Size = new Size(560, 32), FlatStyle = FlatStyle.Flat };
            Controls.Add(credits);
            credits.Click += delegate { OpenCommandsPage(); };

            var menu = new ContextMenuStrip();
            menu.Items.Add("Open Narration Dictation", null, delegate { Show(); WindowState = FormWindowState.Normal; Activate(); });
            menu.Items.Add("Pause / resume microphone", null, delegate { ToggleMicrophone(); });
            menu.Items.Add("Commands, Shortcuts && Credits", null, delegate { OpenCommandsPage(); });
            menu.Items.Add("Quit", null, delegate { Close(); });
            tray = new NotifyIcon { Icon = Icon, Text = "Narration Dictation · Whisper", ContextMenuStrip = menu, Visible = !previewOnly };
            tray.DoubleClick += delegate { Show(); WindowState = FormWindowState.Normal; Activate(); };
            microphone.Click += delegate { ToggleMicrophone(); };
            hide.Click += delegate { Hide(); };

            // Typing goes through Keyboard.Type, and stopping at once gives the session its first
            // notice before any microphone exists.
            session = new Session(Keyboard.Type);
            recorder = new PhraseRecorder(PhraseReady);
            chimes = new DictationChimes(root);
            // A missing or unreadable choice file is ignored, which leaves preferredDeviceKey
            // null.
            if (!previewOnly) {
                try { preferredDeviceKey = File.ReadAllText(System.IO.Path.Combine(root, "microphone-choice.txt")).Trim(); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            LoadDevices();
            session.Stop("Choose your microphone, then click Start microphone.");

            // loadingDevices is checked so rebuilding the list in LoadDevices neither saves a
            // choice nor releases the microphone.
            deviceList.SelectedIndexChanged += delegate {
                if (loadingDevices || previewOnly || deviceList.SelectedItem == null) return;
                preferredDeviceKey = ((MicrophoneDevice)deviceList.SelectedItem).Key;
                try { File.WriteAllText(System.IO.Path.Combine(root, "microphone-choice.txt"), preferredDeviceKey); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
                ReleaseMicrophone("Microphone changed. Click Start microphone to listen.");
            };
            // The microphone is released before the list is rebuilt, so the open capture never
            // belongs to a device that has left the list.
            refresh.Click += delegate { ReleaseMicrophone("Microphone list refreshed. Click Start microphone to listen."); LoadDevices(); };

            // Every 150 ms the timer extends the session, checks the target window, updates the
            // meter and redraws state.
            timer = new System.Windows.Forms.Timer { Interval = 150 };
            timer.Tick += delegate {
                bool active = session.Active;
                // The session is touched while speech was heard in the last second or Whisper
                // still has queued phrases, so a long transcription does not count as idle time.
                if (active && (DateTime.UtcNow - recorder.LastSpeech < TimeSpan.FromSeconds(1) || (whisper != null && whisper.Pending > 0))) session.Touch();
                session.Tick(Keyboard.ExternalWindow());
                // If Tick ended the session, ChangeMode bumps the epoch and plays the stop cue.
                if (active && !session.Active) ChangeMode();
                UpdateVolume();
                RefreshState();
            };
            Shown += delegate {
                // With the Win32 modifier flags MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, hot key id 1
                // is Ctrl+Alt+Space; WndProc handles it.
                if (!previewOnly) { Keyboard.RegisterHotKey(Handle, 1, 0x4003, (uint)Keys.Space); timer.Start(); }
            };
            FormClosed += delegate {
                // The recorder is switched off under a fresh epoch before anything else is torn
                // down, so phrases still in flight are treated as stale.
                closing = true; armed = false; recorder.SetMode(false, epoch = epoch + 1, IntPtr.Zero); timer.Stop();
                Keyboard.UnregisterHotKey(Handle, 1); Keyboard.UnregisterHotKey(Handle, 2);
                if (whisper != null) { whisper.Dispose(); whisper = null; }
                ReleaseMicrophone("Microphone off");
                tray.Dispose();
            };
            // Disposal waits until Disposed because the timer and chimes may still be used while
            // FormClosed runs.
            Disposed += delegate { timer.Dispose(); chimes.Dispose(); logo.Image?.Dispose(); this.Icon.Dispose(); };
        }

        /// <summary>
        /// Marshals a callback to the UI thread asynchronously and drops it once the form is
        /// closing or its handle is gone.
        /// </summary>
        void Ui(Action action) {
            if (closing || !IsHandleCreated || IsDisposed) return;
            // The handle can be destroyed between the check and BeginInvoke, which throws
            // InvalidOperationException here.
            try { BeginInvoke(action); } catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Opening the commands page ends an active session first, so keystrokes cannot land in
        /// that window.
        /// </summary>
        void OpenCommandsPage() {
            if (session.Active) {
                session.Stop("Commands page opened. Click a text field and say Voice Text Now to resume.");
                ChangeMode(); RefreshState();
            }
            if (commandsPage == null || commandsPage.IsDisposed) {
                commandsPage = new CommandsForm(previewOnly);
                // A preview-mode commands page is transparent, absent from the taskbar and placed
                // far off-screen.
                if (previewOnly) {
                    commandsPage.ShowInTaskbar = false; commandsPage.Opacity = 0;
                    commandsPage.StartPosition = FormStartPosition.Manual;
                    commandsPage.Location = new Point(-32000, -32000);
                }
            }
            if (!commandsPage.Visible) commandsPage.Show(this);
            if (!previewOnly) commandsPage.Activate();
        }

        /// <summary>
        /// Rebuilds the device list and picks the saved device, or a placeholder for it, or the
        /// first name with the fixed substring, or else the first item.
        /// </summary>
        void LoadDevices() {
            loadingDevices = true;
            try {
                deviceList.Items.Clear();
                foreach (var device in MicrophoneCapture.Devices()) deviceList.Items.Add(device);
                var selected = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Cast<MicrophoneDevice>(deviceList.Items), d => d.Key == preferredDeviceKey);
                // A saved key with no matching device gets a placeholder with Id -2, so the user
                // sees that the saved choice is gone; InitializeMicrophone refuses that Id.
                if (selected == null && !string.IsNullOrEmpty(preferredDeviceKey)) {
                    selected = new MicrophoneDevice { Id = -2, Name = "Saved microphone unavailable — choose another", Key = preferredDeviceKey };
                    deviceList.Items.Add(selected);
                }
                if (selected == null) selected = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Cast<MicrophoneDevice>(deviceList.Items), d => d.Name.IndexOf("Yeti", StringComparison.OrdinalIgnoreCase) >= 0);
                deviceList.SelectedItem = selected ?? deviceList.Items[0];
            } finally { loadingDevices = false; }
        }

        /// <summary>
        /// Starts Whisper, the wake recognizer and capture on the selected device; any failure goes
        /// to ReleaseMicrophone with the error text.
        /// </summary>
        void InitializeMicrophone() {
            if (releasing || closing || previewOnly) return;
            try {
                var device = deviceList.SelectedItem as MicrophoneDevice;
                if (device == null || device.Id == -2) throw new InvalidOperationException("Choose an available microphone from the list");
                WhisperEngine.Validate(root);
                // Prefers an en-US recognizer and falls back to any English culture.
                var wake = System.Linq.Enumerable.FirstOrDefault(System.Speech.Recognition.SpeechRecognitionEngine.InstalledRecognizers(), r => r.Culture.Name == "en-US")
                    ?? System.Linq.Enumerable.FirstOrDefault(System.Speech.Recognition.SpeechRecognitionEngine.InstalledRecognizers(), r => r.Culture.TwoLetterISOLanguageName == "en");
                if (wake == null) throw new InvalidOperationException("Install an English Windows speech pack for the wake phrase");
                // The Whisper engine is created once and kept across microphone restarts; only its
                // epoch is refreshed.
                if (whisper == null) whisper = new WhisperEngine(root, Transcribed);
                whisper.SetEpoch(epoch);
                wakeEngine = new System.Speech.Recognition.SpeechRecognitionEngine(wake);
                wakeEngine.LoadGrammar(new System.Speech.Recognition.Grammar(new System.Speech.Recognition.GrammarBuilder("voice text now") { Culture = wake.Culture }));
                var input = new MicrophoneCapture(device.Id);
                capture = input;
                // Samples reach the recorder only while armed, only from the capture that is
                // current, and only once CaptureAllowed accepts the chime end time, so an old
                // capture or the chime itself is never recorded.
                input.Samples += delegate(byte[] bytes, int length) { if (armed && ReferenceEquals(input, capture) && DictationChimes.CaptureAllowed(System.Threading.Interlocked.Read(ref captureResumeTicks), DateTime.UtcNow.Ticks)) recorder.Push(bytes, length); };
                wakeEngine.SetInputToAudioStream(input, new System.Speech.AudioFormat.SpeechAudioFormatInfo(16000, System.Speech.AudioFormat.AudioBitsPerSample.Sixteen, System.Speech.AudioFormat.AudioChannel.Mono));
                wakeEngine.EndSilenceTimeout = TimeSpan.FromMilliseconds(400);
                wakeEngine.EndSilenceTimeoutAmbiguous = TimeSpan.FromMilliseconds(600);
                // Every handler below captures this token, and any later start or release makes it
                // stale.
                int token = ++generation;
                wakeEngine.SpeechRecognized += delegate(object sender, System.Speech.Recognition.SpeechRecognizedEventArgs e) {
                    // The target window and confidence are read on the engine's thread, at
                    // recognition time.
                    var target = Keyboard.ExternalWindow(); var confidence = e.Result.Confidence;
                    bool cueFinished = DictationChimes.CaptureAllowed(System.Threading.Interlocked.Read(ref captureResumeTicks), DateTime.UtcNow.Ticks);
                    // A session starts only if the recognition is current, came after the cue,
                    // scored at least 0.65, and the foreground window has not changed since
                    // recognition.
                    Ui(() => { if (armed && token == generation && cueFinished && !session.Active && confidence >= 0.65f && target == Keyboard.ExternalWindow() && session.Start(target)) { ChangeMode(); RefreshState(); } });
                };
                wakeEngine.RecognizeCompleted += delegate(object sender, System.Speech.Recognition.RecognizeCompletedEventArgs e) {
                    // A recognizer error or the end of the capture stream means the device went
                    // away, so the microphone is released unless a newer start replaced this one.
                    if (e.Error != null || e.InputStreamEnded) Ui(() => { if (token == generation) ReleaseMicrophone("Microphone stopped. Reconnect it, then click Start microphone."); });
                };
                // armed is set before recognition begins so that the first samples are not
                // dropped.
                armed = true; wakeEngine.RecognizeAsync(System.Speech.Recognition.RecognizeMode.Multiple);
                session.Stop("Ready. Click a text field and say Voice Text Now."); ChangeMode(); RefreshState();
            } catch (Exception error) { ReleaseMicrophone("Couldn't start: " + error.Message); }
        }

        /// <summary>
        /// Disarms at once and bumps generation so pending callbacks see themselves as stale, then
        /// disposes the old capture and engine off the UI thread.
        /// </summary>
        void ReleaseMicrophone(string notice) {
            armed = false;
            ++generation;
            session.Stop(notice);
            ChangeMode();
            var oldCapture = capture; var oldEngine = wakeEngine;
            capture = null; wakeEngine = null;
            // releasing disables the controls and blocks a new start until disposal ends, so two
            // engines never share the device.
            if (oldCapture != null || oldEngine != null) {
                releasing = true;
                System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                    try { if (oldCapture != null) oldCapture.Dispose(); } catch (Exception) { }
                    try { if (oldEngine != null) { oldEngine.RecognizeAsyncCancel(); oldEngine.Dispose(); } } catch (Exception) { }
                    Ui(() => { releasing = false; RefreshState(); });
                });
            }
            // During close the controls are being torn down, so no redraw is done.
            if (!closing) RefreshState();
        }

        /// <summary>
        /// Ignored while a release is still in progress.
        /// </summary>
        void ToggleMicrophone() { if (releasing || previewOnly) return; if (armed) ReleaseMicrophone("Microphone paused. Click Start microphone to listen again."); else InitializeMicrophone(); }

        /// <summary>
        /// Call after any change to session.Active or armed, since it moves recorder and Whisper to
        /// a new epoch and plays the matching chime.
        /// </summary>
        void ChangeMode() {
            epoch++; recorder.SetMode(session.Active && armed, epoch, session.Target);
            if (whisper != null) whisper.SetEpoch(epoch);
            var cue = chimes.Observe(session.Active && armed);
            // Capture resumes only after the chime length plus 80 ms; for example, a 300 ms chime
            // holds capture for 380 ms.
            if (cue != DictationCue.None && chimes.Available(cue)) { System.Threading.Interlocked.Exchange(ref captureResumeTicks, DateTime.UtcNow.Add(chimes.Length(cue)).AddMilliseconds(80).Ticks); chimes.Play(cue, closing); }
        }

        /// <summary>
        /// Runs when the recorder hands over a phrase; the engine is read into a local so a
        /// concurrent close cannot null it mid-call.
        /// </summary>
        void PhraseReady(AudioPhrase phrase) {
            var engine = whisper;
            // A rejected phrase has its audio zeroed, and the session stops only if the phrase
            // belongs to the current epoch.
            if (engine == null || !engine.Enqueue(phrase)) { Array.Clear(phrase.Pcm, 0, phrase.Pcm.Length); Ui(delegate { if (session.Active && phrase.Epoch == epoch) { session.Stop("Whisper fell behind. Say Voice Text Now and repeat the last phrase."); ChangeMode(); RefreshState(); } }); }
        }

        void Transcribed(AudioPhrase phrase, WhisperResult result, Exception error) {
            Ui(() => {
                // Drops results from an earlier epoch or for a different target window, including
                // ones that finish after Esc or a window switch.
                if (!armed || !session.Active || phrase.Epoch != epoch || phrase.Target != session.Target) return;
                // If the foreground window no longer matches, CheckTarget leaves the session to
                // decide, and ChangeMode syncs the recorder and chimes.
                if (!session.CheckTarget(Keyboard.ExternalWindow())) { ChangeMode(); RefreshState(); return; }
                if (error != null) { session.Stop("Whisper could not process that phrase. Say Voice Text Now to try again."); ChangeMode(); }
                else if (result != null && !string.IsNullOrWhiteSpace(result.Text)) {
                    WhisperCommands.Handle(session, result.Text, result.Score, phrase.Target);
                    if (!session.Active) ChangeMode();
                }
                RefreshState();
            });
        }

        /// <summary>
        /// Drives the meter from the capture's peak level and releases the microphone after 3
        /// seconds with no buffers.
        /// </summary>
        void UpdateVolume() {
            if (!armed || capture == null) { displayedDb = -60; level.Value = 0; volumeText.Text = "Input level: 0% · Microphone off"; return; }
            double db = capture.PeakDb;
            // Peak hold: the display falls at most 6 dB per 150 ms tick, so a drop from -10 to -40
            // dBFS shows -16 next.
            displayedDb = Math.Max(db, displayedDb - 6);
            // Maps -60 to 0 dBFS onto 0 to 100%, clamped; -30 dBFS shows as 50%.
            int percent = Math.Max(0, Math.Min(100, (int)Math.Round((displayedDb + 60) / 60 * 100)));
            level.Value = percent;
            // Guidance uses the live peak, not the held value, so a single clip does not linger.
            string guidance = db >= -1 ? "Clipping — move back or reduce mic gain" : db >= -12 ? "Very loud" : db >= -45 ? "Good level" : "Quiet";
            volumeText.Text = "Input level: " + percent + "% · " + Math.Round(db) + " dBFS · " + guidance;
            // A silent stream is treated as a lost device.
            if (DateTime.UtcNow - capture.LastBuffer > TimeSpan.FromSeconds(3)) ReleaseMicrophone("No microphone audio. Reconnect it, then click Start microphone.");
        }

        /// <summary>
        /// Rebuilds every label, button and hot key from session, armed and releasing; it is cheap
        /// enough to run on every tick.
        /// </summary>
        void RefreshState() {
            bool active = session.Active && armed;
            bool cueing = active && !DictationChimes.CaptureAllowed(System.Threading.Interlocked.Read(ref captureResumeTicks), DateTime.UtcNow.Ticks);
            // Precedence runs from releasing to off, then cueing, then transcribing or dictating,
            // then listening.
            status.Text = releasing ? "Releasing microphone…" : !armed ? "Microphone off" : cueing ? "● Starting dictation…" : active ? ((whisper != null && whisper.Pending > 0) ? "● Transcribing locally…" : "● Dictating") : "● Listening for your phrase";
            status.ForeColor = !armed ? Color.FromArgb(169, 185, 206) : active ? Color.FromArgb(105, 223, 160) : Color.FromArgb(110, 190, 255);
            detail.Text = cueing ? "Speak after the start chime." : session.Notice;
            microphone.Text = armed ? "Pause microphone" : "Start microphone";
            microphone.Enabled = !releasing;
            deviceList.Enabled = !releasing;
            refresh.Enabled = !releasing;
            tray.Text = "Narration Dictation — " + (!armed ? "paused" : active ? "Whisper dictation" : "waiting");
            if (session.LastText != null) preview.Text = "Last dictated phrase:\n" + session.LastText;
            // Esc is a global hot key only while dictating, so it is taken from other windows only
            // then.
            if (active && !escapeRegistered) escapeRegistered = Keyboard.RegisterHotKey(Handle, 2, 0x4000, (uint)Keys.Escape);
            if (!active && escapeRegistered) { Keyboard.UnregisterHotKey(Handle, 2); escapeRegistered = false; }
        }

        protected override void WndProc(ref Message m) {
            // 0x312 is the Win32 WM_HOTKEY message, and WParam carries the id given at
            // registration.
            if (m.Msg == 0x312) {
                // Id 2 is Esc, which only stops dictation.
                if (m.WParam.ToInt32() == 2 && session.Active) { session.Stop("Stopped with Esc. Pending text discarded."); ChangeMode(); RefreshState(); }
                // Id 1 is Ctrl+Alt+Space, which toggles a session while the microphone is armed
                // and starts it on the current foreground window without a wake phrase.
                if (m.WParam.ToInt32() == 1 && armed) { if (session.Active) session.Stop("Stopped. Pending text discarded."); else session.Start(Keyboard.ExternalWindow()); ChangeMode(); RefreshState(); }
            }
            base.WndProc(ref m);
        }
    }
}
