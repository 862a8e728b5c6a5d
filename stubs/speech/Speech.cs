// Stand-in for System.Speech, which Mono lacks: the OS speech engine and its audio devices are not
// rebuilt. The microphone is standard input, one line a recognition; the speaker is standard
// output. One installed recognizer and one voice, both en-US. Only what NativeVoice calls is here.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace System.Speech.Recognition
{
    public enum RecognizeMode { Single, Multiple }
    public class Grammar { }
    public class DictationGrammar : Grammar { }
    public class RecognizerInfo
    {
        public CultureInfo Culture { get; internal set; }
    }
    public class RecognitionResult
    {
        public string Text { get; internal set; }
        public float Confidence { get; internal set; }
    }
    public class SpeechRecognizedEventArgs : EventArgs
    {
        public RecognitionResult Result { get; internal set; }
    }
    public class RecognizeCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal RecognizeCompletedEventArgs(bool cancelled) : base(null, cancelled, null) { }
    }

    public class SpeechRecognitionEngine : IDisposable
    {
        /// <summary>
        /// A line read from standard input that no recognition has taken yet. A cancelled
        /// recognition leaves its read here, so the next one gets the line instead of losing it.
        /// </summary>
        static Task<string> unread;
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        /// <summary>
        /// The recognizer argument is ignored here; recognition reads standard input whatever
        /// culture was chosen.
        /// </summary>
        public SpeechRecognitionEngine(RecognizerInfo recognizer) { }
        public static ReadOnlyCollection<RecognizerInfo> InstalledRecognizers()
        {
            return Array.AsReadOnly(new[] { new RecognizerInfo { Culture = new CultureInfo("en-US") } });
        }
        /// <summary>
        /// The three timeouts are stored but never read in this stub, unlike System.Speech, which
        /// applies them to recognition.
        /// </summary>
        public TimeSpan InitialSilenceTimeout { get; set; }
        public TimeSpan BabbleTimeout { get; set; }
        public TimeSpan EndSilenceTimeout { get; set; }
        public event EventHandler<SpeechRecognizedEventArgs> SpeechRecognized;
        public event EventHandler<RecognizeCompletedEventArgs> RecognizeCompleted;
        public void LoadGrammar(Grammar grammar) { }
        public void SetInputToDefaultAudioDevice() { }
        public void RecognizeAsync(RecognizeMode mode)
        {
            Task<string> reading;
            lock (typeof(SpeechRecognitionEngine)) reading = unread ?? (unread = Task.Run(() => Console.In.ReadLine()));
            new Thread(() =>
            {
                try { reading.Wait(cancel.Token); }
                catch (OperationCanceledException) { RecognizeCompleted?.Invoke(this, new RecognizeCompletedEventArgs(true)); return; }
                lock (typeof(SpeechRecognitionEngine)) if (unread == reading) unread = null;
                if (!string.IsNullOrWhiteSpace(reading.Result) && !cancel.IsCancellationRequested)
                    SpeechRecognized?.Invoke(this, new SpeechRecognizedEventArgs { Result = new RecognitionResult { Text = reading.Result.Trim(), Confidence = 1 } });
                RecognizeCompleted?.Invoke(this, new RecognizeCompletedEventArgs(cancel.IsCancellationRequested));
            }) { IsBackground = true }.Start();
        }
        public void RecognizeAsyncCancel() { cancel.Cancel(); }
        public void Dispose() { cancel.Cancel(); }
    }
}

namespace System.Speech.Synthesis
{
    public class VoiceInfo
    {
        public string Name { get; internal set; }
        public CultureInfo Culture { get; internal set; }
    }
    public class InstalledVoice
    {
        public bool Enabled { get; internal set; }
        public VoiceInfo VoiceInfo { get; internal set; }
    }
    public class SpeakCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal SpeakCompletedEventArgs(bool cancelled) : base(null, cancelled, null) { }
    }

    public class SpeechSynthesizer : IDisposable
    {
        int generation;
        public event EventHandler<SpeakCompletedEventArgs> SpeakCompleted;
        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
        {
            return Array.AsReadOnly(new[] { new InstalledVoice { Enabled = true, VoiceInfo = new VoiceInfo { Name = "Standard output", Culture = new CultureInfo("en-US") } } });
        }
        /// <summary>
        /// Any name is accepted and ignored here, whereas System.Speech throws ArgumentException
        /// when no enabled installed voice has that name.
        /// </summary>
        public void SelectVoice(string name) { }
        /// <summary>Speaks on another thread; text still queued when SpeakAsyncCancelAll comes is not written.</summary>
        public void SpeakAsync(string text)
        {
            int queued = generation;
            ThreadPool.QueueUserWorkItem(delegate
            {
                bool cancelled = queued != generation;
                if (!cancelled) Console.WriteLine(text);
                SpeakCompleted?.Invoke(this, new SpeakCompletedEventArgs(cancelled));
            });
        }
        public void SpeakAsyncCancelAll() { Interlocked.Increment(ref generation); }
        public void Dispose() { SpeakAsyncCancelAll(); }
    }
}
