/*
 * Runs a fixed sequence of self-checks against Session, Keyboard and MicrophoneCapture, and writes
 * one line per passing check to the file at the given path. One Session is driven through
 * activation, dictation, stopping, a window change, low confidence, the wake phrase and a newline.
 * Each check therefore depends on the state left by the earlier calls. A failing check throws,
 * which ends the run, adds the exception text to the report and returns 1; otherwise it returns 0.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace VoiceTextNow {
    internal static class Tests {
        /// <summary>
        /// Failure throws instead of being recorded, so no check after the first failing one runs.
        /// </summary>
        static void Check(bool condition, string name, List<string> report) {
            if (!condition) throw new Exception("FAIL: " + name);
            report.Add("PASS: " + name);
        }

        internal static int Run(string path) {
            var report = new List<string>();
            try {
                var typed = "";
                var target = new IntPtr(123);
                var other = new IntPtr(456);
                // The callback appends every typed string, so each expected value below is the
                // total output of all earlier Handle calls.
                var session = new Session((_, text) => typed += text);

                session.Handle("ignore this", 1f, target, false);
                Check(typed == "", "No text before activation", report);
                Check(!session.Start(IntPtr.Zero), "Reject app's own window / missing target", report);
                session.Start(target);
                session.Handle("hello world", 1f, target, false);
                session.Handle("voice comma", 1f, target, true);
                session.Handle("this works", 1f, target, false);
                Check(typed == "hello world, this works", "Dictation spacing and punctuation", report);
                session.Handle("stop voice text", 1f, target, true);
                session.Handle("ignore", 1f, target, false);
                Check(!session.Active && typed == "hello world, this works", "Stop phrase isn't typed; stopped speech ignored", report);
                session.Start(target);
                session.Handle("wrong destination", 1f, other, false);
                Check(!session.Active && typed == "hello world, this works", "Changing windows cancels typing", report);
                session.Start(target);
                session.Handle("uncertain text", .1f, target, false);
                Check(typed == "hello world, this works", "Low confidence text rejected", report);
                session.Handle("voice text now", 1f, target, false);
                Check(typed == "hello world, this works", "Wake phrase isn't typed", report);
                session.Handle("voice new line", 1f, target, true);
                session.Handle("next line", 1f, target, false);
                Check(typed.EndsWith("\r\nnext line"), "Newline resets word spacing", report);

                // A callback that always throws shows that an input failure leaves the session
                // inactive with the exception message in Notice.
                var failed = new Session((_, __) => { throw new InvalidOperationException("blocked"); });
                failed.Start(target);
                failed.Handle("test", 1f, target, false);
                Check(!failed.Active && failed.Notice.Contains("blocked"), "Input failure stops dictation", report);

                session.Start(target);
                // Passing a time 31 seconds past LastActivity simulates inactivity without
                // waiting.
                session.Tick(target, session.LastActivity.AddSeconds(31));
                Check(!session.Active, "30-second inactivity stops dictation", report);

                // 40 and 28 are the sizes of the Windows INPUT structure in 64-bit and 32-bit
                // processes.
                Check(System.Runtime.InteropServices.Marshal.SizeOf(typeof(Keyboard.Input)) == (IntPtr.Size == 8 ? 40 : 28), "Windows INPUT structure layout", report);
                var events = Keyboard.Encode("A😀\r\n");
                // Type 1 is keyboard input and flag 4 marks Unicode, so every event, line breaks
                // included, carries a character rather than a virtual key.
                Check(events.Length == 8 && System.Linq.Enumerable.All(events, i => i.type == 1 && (i.data.keyboard.flags & 4) != 0 && i.data.keyboard.key == 0), "Unicode input, emoji and line breaks without Enter key", report);
                Check(MicrophoneCapture.Measure(new byte[8], 8) == -60, "Volume meter handles silence", report);
                var oneHalf = new byte[4];
                // As little-endian 16-bit samples these are 16384 and -16384, half of 32768, so
                // the level is 20·log10(0.5) ≈ -6.02 dBFS.
                oneHalf[1] = 0x40; oneHalf[3] = 0xc0;
                Check(Math.Abs(MicrophoneCapture.Measure(oneHalf, 4) - -6.0206) < .01, "Volume meter measures half-scale audio at -6 dBFS", report);
                var minimum = new byte[2];
                // 0x8000 is -32768, whose magnitude does not fit in a signed 16-bit value.
                minimum[1] = 0x80;
                Check(MicrophoneCapture.Measure(minimum, 2) == 0, "Volume meter handles full-scale negative sample without overflow", report);
                report.Add("These checks do not measure recognition accuracy or insert text into external apps.");
                File.WriteAllLines(path, report);
                return 0;
            } catch (Exception error) {
                report.Add(error.ToString());
                File.WriteAllLines(path, report);
                return 1;
            }
        }
    }
}
