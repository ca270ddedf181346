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
        // Options that take a value. They are accepted so the caller's command line parses;
        // only -f and -of are used.
        private static readonly string[] ValueOptions = { "-m", "-f", "-of", "-l", "-t", "-bs", "-bo", "-vm", "-vspd", "-vsd", "-vp" };

        // pocketsphinx marks alternate pronunciations as "word(2)".
        private static readonly Regex AlternateSuffix = new Regex(@"\(\d+\)$");

        private static int Main(string[] args)
        {
            try
            {
                string wav = null;
                string output = null;
                for (int i = 0; i < args.Length; i++)
                {
                    string arg = args[i];
                    if (Array.IndexOf(ValueOptions, arg) >= 0)
                    {
                        if (i + 1 >= args.Length) throw new ArgumentException("option " + arg + " needs a value");
                        string value = args[++i];
                        if (arg == "-f") wav = value;
                        else if (arg == "-of") output = value;
                    }
                    else if (!arg.StartsWith("-", StringComparison.Ordinal))
                    {
                        // A bare word is most likely a path that lost its quotes.
                        throw new ArgumentException("unexpected argument '" + arg + "'");
                    }
                }
                if (wav == null) throw new ArgumentException("missing -f WAV");
                if (output == null) throw new ArgumentException("missing -of OUTPUT");
                CheckWav(wav);
                List<List<KeyValuePair<string, double>>> utterances = Transcribe(wav);
                File.WriteAllText(output + ".json", ToJson(utterances), new UTF8Encoding(false));
                return 0;
            }
            catch (Exception error)
            {
                Console.Error.WriteLine("whisper-cli: " + error.Message);
                return 1;
            }
        }

        // The en-us model is trained on 16 kHz mono; anything else would be transcribed as noise,
        // so it is refused with a clear message instead.
        private static void CheckWav(string path)
        {
            byte[] wav = File.ReadAllBytes(path);
            if (wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE") throw new InvalidDataException(path + " is not a WAV file");
            bool formatOk = false;
            int position = 12;
            while (position + 8 <= wav.Length)
            {
                string id = Encoding.ASCII.GetString(wav, position, 4);
                long size = BitConverter.ToUInt32(wav, position + 4);
                if (id == "fmt " && position + 24 <= wav.Length)
                {
                    int format = BitConverter.ToUInt16(wav, position + 8);
                    int channels = BitConverter.ToUInt16(wav, position + 10);
                    int rate = BitConverter.ToInt32(wav, position + 12);
                    int bits = BitConverter.ToUInt16(wav, position + 22);
                    formatOk = format == 1 && channels == 1 && rate == 16000 && bits == 16;
                    if (!formatOk) throw new InvalidDataException(path + " is not 16 kHz 16-bit mono PCM");
                }
                else if (id == "data")
                {
                    if (!formatOk) throw new InvalidDataException(path + " has no format chunk before its data");
                    return;
                }
                // Chunks are padded to an even size.
                position += 8 + (int)Math.Min(size + (size & 1), int.MaxValue - position - 8);
            }
            throw new InvalidDataException(path + " has no data chunk");
        }

        // Runs pocketsphinx on the file and groups its timed word lines by utterance. With -time yes
        // each utterance is printed as the hypothesis on one line, then "WORD START END POSTERIOR"
        // lines, starting with <s>.
        private static List<List<KeyValuePair<string, double>>> Transcribe(string wav)
        {
            var info = new ProcessStartInfo("pocketsphinx_continuous", "-infile " + Quote(wav) + " -time yes")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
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
                    string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    double posterior;
                    if (!TimedWord(parts, out posterior) || parts[0] == "<s>")
                    {
                        // A hypothesis line or a sentence start opens a new utterance.
                        current = null;
                        continue;
                    }
                    string word = SpokenWord(parts[0]);
                    if (word == null) continue;
                    if (current == null)
                    {
                        current = new List<KeyValuePair<string, double>>();
                        utterances.Add(current);
                    }
                    current.Add(new KeyValuePair<string, double>(word, posterior));
                }
                child.WaitForExit();
                if (child.ExitCode != 0) throw new InvalidOperationException("pocketsphinx_continuous exited with code " + child.ExitCode + (lastError == null ? "" : ": " + lastError));
            }
            return utterances;
        }

        // A timed line is "WORD START END POSTERIOR"; the posterior is handed back.
        private static bool TimedWord(string[] parts, out double posterior)
        {
            posterior = 0;
            return parts.Length == 4
                && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                && double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out posterior);
        }

        // Returns the word as spoken, or null for silence and filler markers (<s>, </s>, <sil>,
        // [NOISE], ++BREATH++, (NULL)).
        private static string SpokenWord(string token)
        {
            if (token.StartsWith("<", StringComparison.Ordinal) || token.StartsWith("[", StringComparison.Ordinal)
                || token.StartsWith("++", StringComparison.Ordinal) || token.StartsWith("(", StringComparison.Ordinal))
            {
                return null;
            }
            string word = AlternateSuffix.Replace(token, "");
            return word.Length == 0 ? null : word;
        }

        // The caller reads text and tokens[].p / tokens[].id; item texts start with a space as
        // whisper's do, because the caller concatenates them. The id is a running index, which stays
        // below whisper's first special token (50256) for any phrase-length input.
        private static string ToJson(List<List<KeyValuePair<string, double>>> utterances)
        {
            var json = new StringBuilder("{\"transcription\":[");
            int id = 0;
            for (int u = 0; u < utterances.Count; u++)
            {
                if (u > 0) json.Append(',');
                var text = new StringBuilder();
                var tokens = new StringBuilder();
                for (int w = 0; w < utterances[u].Count; w++)
                {
                    KeyValuePair<string, double> word = utterances[u][w];
                    text.Append(' ').Append(word.Key);
                    if (w > 0) tokens.Append(',');
                    tokens.Append("{\"text\":").Append(JsonString(" " + word.Key))
                        .Append(",\"p\":").Append(word.Value.ToString("0.######", CultureInfo.InvariantCulture))
                        .Append(",\"id\":").Append(id++).Append('}');
                }
                json.Append("{\"text\":").Append(JsonString(text.ToString())).Append(",\"tokens\":[").Append(tokens).Append("]}");
            }
            return json.Append("]}").ToString();
        }

        private static string JsonString(string value)
        {
            var escaped = new StringBuilder("\"");
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': escaped.Append("\\\""); break;
                    case '\\': escaped.Append("\\\\"); break;
                    case '\n': escaped.Append("\\n"); break;
                    case '\r': escaped.Append("\\r"); break;
                    case '\t': escaped.Append("\\t"); break;
                    default:
                        if (c < 0x20) escaped.Append("\\u").Append(((int)c).ToString("x4"));
                        else escaped.Append(c);
                        break;
                }
            }
            return escaped.Append('"').ToString();
        }

        // Mono splits the argument string with shell-like rules, where a backslash escapes
        // '"' and '\' inside double quotes.
        private static string Quote(string value)
        {
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
