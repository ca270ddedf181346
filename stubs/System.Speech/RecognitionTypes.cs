// Stand-in for System.Speech's recognition data types, used when running under Mono on Linux.
// They only carry values; Debian's pocketsphinx_continuous does the recognizing (see
// SpeechRecognitionEngine.cs).

using System.ComponentModel;
using System.Globalization;

namespace System.Speech.Recognition
{
    public enum RecognizeMode
    {
        Multiple = 1
    }

    public sealed class RecognizerInfo
    {
        internal RecognizerInfo(CultureInfo culture)
        {
            Culture = culture;
        }

        public CultureInfo Culture { get; private set; }
    }

    public class GrammarBuilder
    {
        // Internal: the engine hands this phrase to pocketsphinx as its keyphrase.
        internal readonly string Phrase;

        public GrammarBuilder(string phrase)
        {
            Phrase = phrase;
        }

        // Only the English model exists, so the culture changes nothing.
        public CultureInfo Culture
        {
            set { }
        }
    }

    public class Grammar
    {
        internal readonly string Phrase;

        public Grammar(GrammarBuilder builder)
        {
            Phrase = builder.Phrase;
        }
    }

    public class RecognizedPhrase
    {
        internal RecognizedPhrase(string text, float confidence)
        {
            Text = text;
            Confidence = confidence;
        }

        public string Text { get; private set; }

        public float Confidence { get; private set; }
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
        internal RecognitionEventArgs(RecognitionResult result)
        {
            Result = result;
        }

        public RecognitionResult Result { get; private set; }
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
        internal RecognizeCompletedEventArgs(Exception error, bool cancelled, bool inputStreamEnded)
            : base(error, cancelled, null)
        {
            InputStreamEnded = inputStreamEnded;
        }

        public bool InputStreamEnded { get; private set; }
    }
}
