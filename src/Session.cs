using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace VoiceTextNow {
    /// <summary>
    /// One dictation into one target window: what is typed there, how it is spaced and when it ends.
    /// </summary>
    sealed class Session {
        readonly Action<IntPtr, string> type;
        readonly Action<IntPtr> enter, deleteWord, clear;
        // A space goes before the next text only after dictated words or punctuation, never at the
        // start, after a line break, Enter, a deletion or a clear.
        bool spaceBefore;
        // Words typed in this session that are still in the field. Backspace deletes only these.
        int words;

        public bool Active { get; private set; }
        public IntPtr Target { get; private set; }
        public string Notice { get; private set; }
        public string LastText { get; private set; }
        public DateTime LastActivity { get; private set; }

        public Session(Action<IntPtr, string> type) : this(type, Keyboard.PressEnter, Keyboard.DeleteWord, Keyboard.ClearText) { }
        public Session(Action<IntPtr, string> type, Action<IntPtr> enter, Action<IntPtr> deleteWord) : this(type, enter, deleteWord, Keyboard.ClearText) { }
        public Session(Action<IntPtr, string> type, Action<IntPtr> enter, Action<IntPtr> deleteWord, Action<IntPtr> clear) {
            this.type = type; this.enter = enter; this.deleteWord = deleteWord; this.clear = clear;
        }

        /// <summary>
        /// Zero stands for the app's own window or no window, where nothing may be typed.
        /// </summary>
        public bool Start(IntPtr target) {
            if (target == IntPtr.Zero) return false;
            Active = true; Target = target; spaceBefore = false; words = 0;
            Notice = "Dictating. Say Stop Voice Text or press Esc when you're done.";
            Touch();
            return true;
        }

        public void Stop(string notice) { Active = false; Target = IntPtr.Zero; Notice = notice; }

        public void SetNotice(string notice) { Notice = notice; }

        public void Touch() { LastActivity = DateTime.UtcNow; }

        public void Tick(IntPtr foreground) { Tick(foreground, DateTime.UtcNow); }

        public void Tick(IntPtr foreground, DateTime now) {
            if (!Active) return;
            if (now - LastActivity > TimeSpan.FromSeconds(30)) Stop("Stopped after 30 seconds without speech. Say Voice Text Now to continue.");
            else CheckTarget(foreground);
        }

        public bool CheckTarget(IntPtr foreground) {
            if (Active && foreground != Target) Stop("Stopped because another window took focus. Say Voice Text Now to continue there.");
            return Active;
        }

        public void Handle(string text, float score, IntPtr target, bool command) {
            if (!Active) return;
            if (!CheckTarget(target)) return;
            if (score < .35f) { SetNotice("Couldn't understand that phrase. Please repeat"); return; }
            var phrase = text.Trim();
            if (Regex.IsMatch(phrase, @"^voice text now[.!?,]*$", RegexOptions.IgnoreCase)) return;
            try {
                if (command) Command(phrase.ToLowerInvariant());
                else {
                    type(Target, (spaceBefore ? " " : "") + phrase);
                    words += phrase.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length;
                    spaceBefore = true; LastText = phrase;
                }
                Touch();
            } catch (Exception error) { Stop(error.Message); }
        }

        void Command(string command) {
            switch (command) {
                case "stop voice text": Stop("Dictation stopped. Say Voice Text Now to start again."); return;
                case "voice comma": type(Target, ","); spaceBefore = true; return;
                case "voice period": type(Target, "."); spaceBefore = true; return;
                case "voice question mark": type(Target, "?"); spaceBefore = true; return;
                case "voice exclamation mark": type(Target, "!"); spaceBefore = true; return;
                case "voice new line": type(Target, "\r\n"); spaceBefore = false; return;
                // Enter may send the field's text away, so no dictated word is known to remain.
                case "enter": enter(Target); words = 0; spaceBefore = false; return;
                case "backspace": if (words > 0) { deleteWord(Target); words--; spaceBefore = false; } return;
                case "clear text now": clear(Target); words = 0; spaceBefore = false; return;
            }
        }
    }

    /// <summary>
    /// Types into the window that has focus through user32's SendInput.
    /// </summary>
    static class Keyboard {
        [StructLayout(LayoutKind.Sequential)]
        public struct Input {
            public uint type;
            public InputData data;
        }

        // The union is as large as its biggest member, MOUSEINPUT, so Input is 40 bytes on 64-bit
        // and 28 on 32-bit, the size SendInput demands.
        [StructLayout(LayoutKind.Explicit)]
        public struct InputData {
            [FieldOffset(0)] public MouseInput mouse;
            [FieldOffset(0)] public KeyboardInput keyboard;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MouseInput {
            public int dx, dy;
            public uint mouseData, flags, time;
            public IntPtr extraInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct KeyboardInput {
            public ushort key, scan;
            public uint flags, time;
            public IntPtr extraInfo;
        }

        const uint KeyboardType = 1, KeyUp = 2, Unicode = 4;
        const ushort Backspace = 8, Return = 13, Control = 17, LetterA = 65;
        static readonly int ownProcess = Process.GetCurrentProcess().Id;

        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
        [DllImport("user32.dll", SetLastError = true)] static extern uint SendInput(uint count, Input[] inputs, int size);
        [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
        [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr window, int id);

        /// <summary>
        /// The foreground window, or zero when it is this app's own window.
        /// </summary>
        public static IntPtr ExternalWindow() {
            var window = GetForegroundWindow();
            if (window == IntPtr.Zero) return IntPtr.Zero;
            GetWindowThreadProcessId(window, out uint process);
            return process == ownProcess ? IntPtr.Zero : window;
        }

        static Input Key(ushort key, ushort scan, uint flags) {
            return new Input { type = KeyboardType, data = new InputData { keyboard = new KeyboardInput { key = key, scan = scan, flags = flags } } };
        }

        /// <summary>
        /// Each UTF-16 unit is pressed and released as a Unicode character, so an emoji takes two
        /// pairs. A "\r\n" becomes one line break, not two.
        /// </summary>
        public static Input[] Encode(string text) {
            return text.Replace("\r\n", "\r").SelectMany(c => new[] { Key(0, c, Unicode), Key(0, c, Unicode | KeyUp) }).ToArray();
        }

        public static Input[] EnterInputs() { return new[] { Key(Return, 0, 0), Key(Return, 0, KeyUp) }; }

        public static Input[] DeleteWordInputs() { return new[] { Key(Control, 0, 0), Key(Backspace, 0, 0), Key(Backspace, 0, KeyUp), Key(Control, 0, KeyUp) }; }

        public static Input[] ClearTextInputs() { return new[] { Key(Control, 0, 0), Key(LetterA, 0, 0), Key(LetterA, 0, KeyUp), Key(Control, 0, KeyUp), Key(Backspace, 0, 0), Key(Backspace, 0, KeyUp) }; }

        public static void Type(IntPtr target, string text) { Send(target, Encode(text)); }
        public static void PressEnter(IntPtr target) { Send(target, EnterInputs()); }
        public static void DeleteWord(IntPtr target) { Send(target, DeleteWordInputs()); }
        public static void ClearText(IntPtr target) { Send(target, ClearTextInputs()); }

        /// <summary>
        /// Keys go to whatever window has focus, so nothing is sent once the target lost it.
        /// </summary>
        static void Send(IntPtr target, Input[] inputs) {
            if (GetForegroundWindow() != target) throw new InvalidOperationException("The text field lost focus, so nothing was typed.");
            var sent = SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(Input)));
            if (sent != inputs.Length) throw new InvalidOperationException("Windows blocked the typed text (error " + Marshal.GetLastWin32Error() + "). Apps running as administrator refuse input from this app.");
        }
    }
}
