/*
 * Holds client configuration, read from environment variables with fallbacks, and runs one
 * push-to-talk voice turn at a time over Windows speech recognition and synthesis.
 * NativeVoice.Listen starts a single dictation pass. Its completion, marshaled through the
 * dispatch callback, moves VoiceTurnGate from listening to waiting and hands the text to the
 * recognized callback. Speak requires that waiting state, voices the reply, and its completion
 * returns the gate to idle. Each callback carries the epoch captured when its step began and is
 * dropped once Stop or a new turn has advanced the epoch.
 */
using System;
using System.Speech.Synthesis;
using Rec = System.Speech.Recognition;

/// <summary>Stable public client configuration.</summary>
static class PublicConfig
{
    public const string FirebaseApiKey = "YOUR_FIREBASE_API_KEY";
    /// <summary>
    /// A set variable wins. An unset variable yields null, so the fallback is used, but a variable
    /// set to an empty string is kept as is.
    /// </summary>
    public static readonly string ServiceUrl = Environment.GetEnvironmentVariable("TORDATRA_SERVICE_URL") ?? "https://tordatra.com";
    public static readonly string IdentityUrl = Environment.GetEnvironmentVariable("TORDATRA_IDENTITY_URL") ?? "https://identitytoolkit.googleapis.com";
}

/// <summary>Explicit one-turn gate so PTT races cannot overlap, leak, or hide a live turn.</summary>
internal sealed class VoiceTurnGate
{
    /// <summary>
    /// Earliest millisecond timestamp at which Listen accepts a new turn. Stop sets it 350 ms
    /// ahead, so a tap right after stopping is rejected as busy.
    /// </summary>
    long readyAt;
    internal int Epoch { get; private set; }
    internal string State { get; private set; }
    internal VoiceTurnGate() { State = "idle"; }
    /// <summary>
    /// Accepts a turn only from idle and after the cooldown, and returns the new epoch. For
    /// example, epoch 3 becomes 4, and callbacks tagged 3 are then ignored.
    /// </summary>
    internal int Listen(long now)
    {
        if (State != "idle" || now < readyAt) throw new InvalidOperationException("Voice is busy. Stop playback or wait briefly, then try again.");
        State = "listening"; return ++Epoch;
    }
    internal bool Recognized(int epoch)
    {
        // A stale or out-of-order result returns false without changing state.
        if (epoch != Epoch || State != "listening") return false; State = "waiting"; return true;
    }
    internal int Speak()
    {
        if (State != "waiting") throw new InvalidOperationException("No active voice reply.");
        State = "speaking"; return Epoch;
    }
    internal bool Spoken(int epoch, long now)
    {
        if (epoch != Epoch || State != "speaking") return false; Stop(now); return true;
    }
    /// <summary>
    /// Every stop bumps the epoch, which invalidates any pending recognition or speech callback,
    /// and starts the 350 ms cooldown.
    /// </summary>
    internal void Stop(long now) { ++Epoch; State = "idle"; readyAt = now + 350; }
}

/// <summary>
/// Foreground-only Windows Speech wrapper. At most one engine can be live; callbacks must match the
/// current epoch before TTS or text mutation; Stop() advances the generation.
/// </summary>
internal sealed class NativeVoice : IDisposable
{
    readonly Action<Action> dispatch;
    readonly Action<string> recognized;
    readonly Action<string> status;
    Rec.SpeechRecognitionEngine input;
    SpeechSynthesizer output;
    bool disposed;
    readonly VoiceTurnGate gate = new VoiceTurnGate();
    internal NativeVoice(Action<Action> dispatch, Action<string> recognized, Action<string> status)
    {
        this.dispatch = dispatch; this.recognized = recognized; this.status = status;
    }
    internal string State { get { return gate.State; } }

    /// <summary>
    /// Milliseconds since year one in UTC.
    /// </summary>
    static long Now { get { return DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond; } }
    internal void Listen(string locale)
    {
        if (disposed) return;
        Rec.RecognizerInfo recognizer = null;
        // Compares two-letter ISO language codes, so locale must be a code such as "en". The first
        // matching installed recognizer wins.
        foreach (Rec.RecognizerInfo candidate in Rec.SpeechRecognitionEngine.InstalledRecognizers())
            if (candidate.Culture.TwoLetterISOLanguageName == locale) { recognizer = candidate; break; }
        if (recognizer == null)
            throw new InvalidOperationException("No installed Windows speech recognizer for " + locale + ". Text chat remains available.");
        // If the gate throws as busy here, no engine has been created yet, so nothing needs
        // cleanup.
        int epoch = gate.Listen(Now);
        string utterance = null;
        try
        {
            var engine = new Rec.SpeechRecognitionEngine(recognizer);
            input = engine;
            engine.LoadGrammar(new Rec.DictationGrammar());
            engine.InitialSilenceTimeout = TimeSpan.FromSeconds(8);
            engine.BabbleTimeout = TimeSpan.FromSeconds(12);
            engine.EndSilenceTimeout = TimeSpan.FromMilliseconds(800);
            engine.SpeechRecognized += (sender, args) =>
            {
                // Results below 0.5 confidence are discarded. A later accepted result overwrites
                // an earlier one.
                if (args.Result != null && args.Result.Confidence >= 0.5f) utterance = args.Result.Text;
            };
            engine.RecognizeCompleted += (sender, args) => dispatch(delegate
            {
                // The completion is ignored after disposal, after a stop, or when another engine
                // has replaced this one, because Stop has already disposed that engine.
                if (disposed || gate.Epoch != epoch || input != engine) return;
                input = null;
                engine.Dispose();
                if (args.Cancelled || args.Error != null || String.IsNullOrWhiteSpace(utterance))
                { gate.Stop(Now); status("No speech captured. Tap Voice to try again."); return; }
                if (!gate.Recognized(epoch)) return;
                status("Voice captured. Waiting for TordaTra...");
                recognized(utterance);
            });
            engine.SetInputToDefaultAudioDevice();
            engine.RecognizeAsync(Rec.RecognizeMode.Single);
            status("Listening for one message. Stop closes the microphone.");
        }
        catch { Stop(); throw; }
    }
    internal void Speak(string text, string locale)
    {
        if (disposed || gate.State != "waiting") return;
        // Speaking is refused while a recognition engine is still held.
        if (input != null) throw new InvalidOperationException("Microphone is still active.");
        if (output == null) output = new SpeechSynthesizer();
        InstalledVoice installed = null;
        foreach (InstalledVoice candidate in output.GetInstalledVoices())
            if (candidate.Enabled && candidate.VoiceInfo.Culture.TwoLetterISOLanguageName == locale)
            { installed = candidate; break; }
        // Stop returns the gate to idle, so the reply stays available only as text.
        if (installed == null) { Stop(); status("No installed Windows voice for " + locale + ". Reply is available as text."); return; }
        output.SelectVoice(installed.VoiceInfo.Name);
        int epoch = gate.Speak(); var synthesizer = output; EventHandler<SpeakCompletedEventArgs> finished = null;
        // The handler unsubscribes itself because the synthesizer is reused across turns. Without
        // that, handlers from earlier turns would fire again on later speech.
        finished = (sender, args) => { synthesizer.SpeakCompleted -= finished; dispatch(delegate
        { if (!disposed && gate.Spoken(epoch, Now)) status("Ready. Tap Voice for the next message."); }); };
        synthesizer.SpeakCompleted += finished;
        status("Speaking. Microphone is off.");
        // Replies longer than 4000 characters are truncated; a 5000-character reply is spoken as
        // its first 4000.
        synthesizer.SpeakAsync(text.Length > 4000 ? text.Substring(0, 4000) : text);
    }
    internal void Stop()
    {
        // The gate is stopped first, so completion callbacks raised by the cancel below see a
        // newer epoch and return.
        gate.Stop(Now);
        var currentInput = input; input = null;
        if (currentInput != null)
        {
            // An InvalidOperationException from the cancel is ignored, and the engine is disposed
            // either way.
            try { currentInput.RecognizeAsyncCancel(); }
            catch (InvalidOperationException) { }
            finally { currentInput.Dispose(); }
        }
        // Cancelling speech raises SpeakCompleted, but the epoch has already moved, so Spoken
        // returns false.
        if (output != null) output.SpeakAsyncCancelAll();
    }
    public void Dispose()
    {
        if (disposed) return;
        // The disposed flag is set before Stop, so dispatched callbacks that run afterwards exit
        // early.
        disposed = true; Stop(); if (output != null) { output.Dispose(); output = null; }
    }
}
