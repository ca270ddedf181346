// Stand-in for System.Speech's recognition data types, used when running under Mono on Linux.
// They only carry values; Debian's pocketsphinx_continuous does the recognizing (see
// SpeechRecognitionEngine.cs).

using System.ComponentModel;
using System.Globalization;

namespace System.Speech.Recognition
{
    public enum RecognizeMode
    {
        Single = 0,
        Multiple = 1
    }

    public sealed class RecognizerInfo
    {
        private readonly CultureInfo culture;

        internal RecognizerInfo(CultureInfo culture)
        {
            this.culture = culture;
        }

        public CultureInfo Culture
        {
            get { return culture; }
        }
    }

    public class GrammarBuilder
    {
        // Internal: the engine hands this phrase to pocketsphinx as its keyphrase.
        internal readonly string Phrase;

        public GrammarBuilder(string phrase)
        {
            if (phrase == null) throw new ArgumentNullException("phrase");
            Phrase = phrase;
        }

        public CultureInfo Culture { get; set; }
    }

    public class Grammar
    {
        internal readonly string Phrase;

        public Grammar(GrammarBuilder builder)
        {
            if (builder == null) throw new ArgumentNullException("builder");
            Phrase = builder.Phrase;
        }
    }

    public class RecognizedPhrase
    {
        private readonly string text;
        private readonly float confidence;

        internal RecognizedPhrase(string text, float confidence)
        {
            this.text = text;
            this.confidence = confidence;
        }

        public string Text
        {
            get { return text; }
        }

        public float Confidence
        {
            get { return confidence; }
        }
    }

    public class RecognitionResult : RecognizedPhrase
    {
        internal RecognitionResult(string text, float confidence)
            : base(text, confidence)
        {
        }
    }

    public class RecognitionEventArgs : EventArgs
    {
        private readonly RecognitionResult result;

        internal RecognitionEventArgs(RecognitionResult result)
        {
            this.result = result;
        }

        public RecognitionResult Result
        {
            get { return result; }
        }
    }

    public class SpeechRecognizedEventArgs : RecognitionEventArgs
    {
        internal SpeechRecognizedEventArgs(RecognitionResult result)
            : base(result)
        {
        }
    }

    public class RecognizeCompletedEventArgs : AsyncCompletedEventArgs
    {
        private readonly bool inputStreamEnded;

        internal RecognizeCompletedEventArgs(Exception error, bool cancelled, bool inputStreamEnded)
            : base(error, cancelled, null)
        {
            this.inputStreamEnded = inputStreamEnded;
        }

        public bool InputStreamEnded
        {
            get { return inputStreamEnded; }
        }
    }
}
