// Stand-in for the whisper.cpp command-line runtime (whisper-cli.exe), used when running under
// Mono on Linux. Debian's pocketsphinx_continuous (with the pocketsphinx-en-us model) does the
// transcribing; the result is written in the shape of whisper-cli's -ojf JSON. No model file is read.

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace WhisperCli
{
    internal static class Program
    {
        // pocketsphinx marks alternate pronunciations as "word(2)".
        private static readonly Regex AlternateSuffix = new Regex(@"\(\d+\)$");

        // Of the caller's options only -f and -of matter; the rest are ignored.
        private static int Main(string[] args)
        {
            string wav = null;
            string output = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "-f") wav = args[i + 1];
                else if (args[i] == "-of") output = args[i + 1];
            }
            try
            {
                if (wav == null || output == null) throw new ArgumentException("-f WAV and -of OUTPUT are required");
                File.WriteAllText(output + ".json", ToJson(Transcribe(wav)));
                return 0;
            }
            catch (Exception error)
            {
                Console.Error.WriteLine("whisper-cli: " + error.Message);
                return 1;
            }
        }

        // Runs pocketsphinx on the file and groups its timed word lines by utterance. With -time yes
        // each utterance is printed as the hypothesis on one line, then "WORD START END POSTERIOR"
        // lines, starting with <s>.
        private static List<List<KeyValuePair<string, double>>> Transcribe(string wav)
        {
            var info = new ProcessStartInfo("pocketsphinx_continuous", "-infile \"" + wav + "\" -time yes")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            var utterances = new List<List<KeyValuePair<string, double>>>();
            List<KeyValuePair<string, double>> current = null;
            string lastError = null;
            using (Process child = Process.Start(info))
            {
                // pocketsphinx logs a lot on stderr; it is drained so the child never blocks, keeping
                // only the last error line for the message.
                child.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e)
                {
                    if (e.Data != null && e.Data.StartsWith("ERROR", StringComparison.Ordinal)) lastError = e.Data;
                };
                child.BeginErrorReadLine();
                string line;
                while ((line = child.StandardOutput.ReadLine()) != null)
                {
                    string[] parts = line.Split(' ');
                    double start;
                    if (parts.Length != 4 || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out start) || parts[0] == "<s>")
                    {
                        // A hypothesis line or a sentence start opens a new utterance.
                        current = null;
                        continue;
                    }
                    // Silence and filler markers (</s>, <sil>, [NOISE], ++BREATH++, (NULL)) are not words.
                    if ("<[+(".IndexOf(parts[0][0]) >= 0) continue;
                    if (current == null)
                    {
                        current = new List<KeyValuePair<string, double>>();
                        utterances.Add(current);
                    }
                    current.Add(new KeyValuePair<string, double>(AlternateSuffix.Replace(parts[0], ""), double.Parse(parts[3], CultureInfo.InvariantCulture)));
                }
                child.WaitForExit();
                if (child.ExitCode != 0) throw new InvalidOperationException("pocketsphinx_continuous exited with code " + child.ExitCode + ": " + lastError);
            }
            return utterances;
        }

        // The caller reads text and tokens[].p / tokens[].id; item texts start with a space as
        // whisper's do, because the caller concatenates them. The id is a running index, which stays
        // below whisper's first special token (50256) for any phrase-length input. Dictionary words
        // hold no characters that JSON needs escaped.
        private static string ToJson(List<List<KeyValuePair<string, double>>> utterances)
        {
            var json = new StringBuilder("{\"transcription\":[");
            int id = 0;
            for (int u = 0; u < utterances.Count; u++)
            {
                if (u > 0) json.Append(',');
                var text = new StringBuilder();
                var tokens = new StringBuilder();
                foreach (KeyValuePair<string, double> word in utterances[u])
                {
                    text.Append(' ').Append(word.Key);
                    if (tokens.Length > 0) tokens.Append(',');
                    tokens.Append("{\"text\":\" ").Append(word.Key).Append("\",\"p\":").Append(word.Value.ToString("0.######", CultureInfo.InvariantCulture)).Append(",\"id\":").Append(id++).Append('}');
                }
                json.Append("{\"text\":\"").Append(text).Append("\",\"tokens\":[").Append(tokens).Append("]}");
            }
            return json.Append("]}").ToString();
        }
    }
}
