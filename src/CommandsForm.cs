/*
 * Builds a help window listing voice commands and keyboard shortcuts from static string tables,
 * followed by licence notices read from a licenses folder beside the app. The form stacks its
 * sections downward by passing a running top coordinate through AddTable, which returns where the
 * next section starts. The credits box then fills the remaining height. A separate helper paints
 * the app logo at any pixel size by scaling one fixed 100-unit drawing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace VoiceTextNow {
    static class CommandGuide {
        /// <summary>
        /// Each row is a pair: index 0 is the phrase or key shown bold in the left column, and
        /// index 1 is its description. AddTable reads both entries, so every row needs two.
        /// </summary>
        public static readonly string[][] Voice = {
            new[] { "Voice Text Now", "Starts dictation in the focused text field" },
            new[] { "Stop Voice Text", "Stops dictation and plays the stop chime" },
            new[] { "Voice Comma", "Types ," },
            new[] { "Voice Period", "Types ." },
            new[] { "Voice Question Mark", "Types ?" },
            new[] { "Voice Exclamation Mark", "Types !" },
            new[] { "Voice New Line", "Starts a new line" },
            new[] { "Enter", "Presses Enter, when said on its own" },
            new[] { "Backspace", "Deletes the last dictated word, when said on its own" },
            new[] { "Clear Text Now", "Deletes all text in the field, when said on its own" },
        };

        public static readonly string[][] Shortcuts = {
            new[] { "Ctrl + Alt + Space", "Starts or stops dictation in the window that has focus" },
            new[] { "Esc", "Stops dictation and discards pending text" },
            new[] { "Double-click the tray icon", "Opens the Narration Dictation window" },
        };

        /// <summary>
        /// File names looked up under licenses/ in the given base path, joined in this order.
        /// </summary>
        static readonly string[] notices = { "Whisper-LICENSE.txt", "whisper.cpp-LICENSE.txt", "Silero-VAD-LICENSE.txt" };

        /// <summary>
        /// The attribution notices shipped in licenses/ beside the app, one after another.
        /// </summary>
        public static string Licenses(string basePath) {
            return string.Join(Environment.NewLine + Environment.NewLine, notices.Select(name => {
                var path = Path.Combine(basePath, "licenses", name);
                // A missing file yields a short note instead of throwing, so the window still
                // opens. Files that exist are trimmed, so exactly one blank line separates the
                // notices.
                return File.Exists(path) ? File.ReadAllText(path).Trim() : name + " is missing. Reinstall the app to restore it.";
            }));
        }
    }

    /// <summary>
    /// The commands, shortcuts and licence notices, in the main window's colours.
    /// </summary>
    sealed class CommandsForm : Form {
        /// <summary>
        /// When true, the window appears without taking focus, through ShowWithoutActivation.
        /// </summary>
        readonly bool previewOnly;

        protected override bool ShowWithoutActivation { get { return previewOnly; } }

        public CommandsForm(bool previewOnly) {
            this.previewOnly = previewOnly;
            Text = "Commands, Shortcuts & Credits";
            ClientSize = new Size(620, 640);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 10);
            BackColor = Color.FromArgb(20, 27, 39);
            ForeColor = Color.White;
            StartPosition = FormStartPosition.CenterParent;
            // top is the running y position in pixels, and each section begins where the previous
            // one ended.
            var top = 16;
            top = AddTable("VOICE COMMANDS", CommandGuide.Voice, top);
            // With 10 voice rows, top goes 16 + 26 + 240 + 12 = 294; the 3 shortcut rows then give
            // 294 + 26 + 72 + 12 = 404.
            top = AddTable("KEYBOARD SHORTCUTS", CommandGuide.Shortcuts, top);
            Controls.Add(Heading("CREDITS", top));
            // Line endings are first folded to \n and then all widened to \r\n, because a
            // multiline TextBox breaks lines only on \r\n. The height is 624 minus the box's top,
            // leaving a 16-pixel margin in the 640-high client area; with top 404 the box sits at
            // y 430 and is 194 high.
            var credits = new TextBox {
                Text = CommandGuide.Licenses(AppDomain.CurrentDomain.BaseDirectory).Replace("\r\n", "\n").Replace("\n", "\r\n"),
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Location = new Point(20, top + 26), Size = new Size(580, 624 - top - 26),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.FromArgb(31, 41, 58), ForeColor = Color.FromArgb(169, 185, 206), BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 9f)
            };
            Controls.Add(credits);
            // Without this the notices open fully selected, as a focused text box selects all.
            Shown += delegate { credits.Select(0, 0); };
        }

        static Label Heading(string text, int top) {
            return new Label { Text = text, Location = new Point(20, top), AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(169, 185, 206) };
        }

        int AddTable(string heading, string[][] rows, int top) {
            Controls.Add(Heading(heading, top));
            top += 26;
            foreach (var row in rows) {
                // UseMnemonic false keeps an & in a command or description visible instead of
                // turning it into an access-key underline.
                Controls.Add(new Label { Text = row[0], Location = new Point(20, top), Size = new Size(200, 22), Font = new Font("Segoe UI", 10f, FontStyle.Bold), UseMnemonic = false });
                Controls.Add(new Label { Text = row[1], Location = new Point(225, top), Size = new Size(375, 22), UseMnemonic = false });
                // Rows are 22 pixels high on a 24-pixel pitch, leaving a 2-pixel gap between them.
                top += 24;
            }
            // The extra 12 pixels separate this table from the next heading.
            return top + 12;
        }
    }

    static class Brand {
        /// <summary>
        /// The logo: a microphone with sound waves on a rounded blue tile, drawn at any size.
        /// </summary>
        public static Image Draw(int size) {
            var image = new Bitmap(size, size);
            using (var g = Graphics.FromImage(image)) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Scaling by size/100 lets every coordinate below be written on a 100-unit grid,
                // so a call with size 32 draws the same figure at 32 percent.
                g.ScaleTransform(size / 100f, size / 100f);
                using (var tile = new GraphicsPath()) {
                    // A rounded square on a 100-unit grid, corners of radius 22.
                    tile.AddArc(0, 0, 44, 44, 180, 90); tile.AddArc(56, 0, 44, 44, 270, 90);
                    tile.AddArc(56, 56, 44, 44, 0, 90); tile.AddArc(0, 56, 44, 44, 90, 90);
                    tile.CloseFigure();
                    // The gradient runs diagonally, from light blue at the top-left to darker blue
                    // at the bottom-right.
                    using (var fill = new LinearGradientBrush(new Point(0, 0), new Point(100, 100), Color.FromArgb(110, 190, 255), Color.FromArgb(44, 92, 196))) g.FillPath(fill, tile);
                }
                using (var body = new GraphicsPath()) {
                    // A top half-circle at y 18 and a bottom half-circle at y 34, both 24 wide,
                    // are joined by CloseFigure into a capsule for the microphone head.
                    body.AddArc(38, 18, 24, 24, 180, 180); body.AddArc(38, 34, 24, 24, 0, 180);
                    body.CloseFigure();
                    g.FillPath(Brushes.White, body);
                }
                using (var pen = new Pen(Color.White, 5) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
                    // The cradle arc under the head, then a stem from y 68 to 80 and a base bar
                    // across its foot.
                    g.DrawArc(pen, 29, 30, 42, 38, 0, 180);
                    g.DrawLine(pen, 50, 68, 50, 80);
                    g.DrawLine(pen, 39, 80, 61, 80);
                }
                using (var wave = new Pen(Color.FromArgb(105, 223, 160), 4) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
                    // Each wave sweeps 120 degrees. Starting at 120 makes the arc open toward the
                    // left edge, and starting at -60 makes it open toward the right edge.
                    g.DrawArc(wave, 12, 26, 30, 40, 120, 120);
                    g.DrawArc(wave, 58, 26, 30, 40, -60, 120);
                }
            }
            // The bitmap is returned undisposed, so disposing it falls to the caller.
            return image;
        }
    }
}
