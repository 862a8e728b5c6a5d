/*
 * Drives NativeVoice over the speech stub, with a string on standard input as the heard line and
 * captured standard output as the speaker. VoiceTurnGate is then checked directly with explicit
 * millisecond times. The helper's dispatcher runs each action at once under a lock, its heard
 * callback speaks a reply, and its status callback releases the waiting test once a status starts
 * with the given text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

public class VoiceTests
{
    static NativeVoice Voice(string input, List<string> heard, List<string> statuses, ManualResetEventSlim done, string end)
    {
        Console.SetIn(new StringReader(input));
        // The variable is set to null first so the heard callback can capture voice and speak
        // through it once it is constructed.
        NativeVoice voice = null;
        voice = new NativeVoice(action => { lock (statuses) action(); }, text => { heard.Add(text); voice.Speak("reply to " + text, "en"); },
            text => { statuses.Add(text); if (text.StartsWith(end)) done.Set(); });
        return voice;
    }

    [Fact]
    public void OneTurnHearsALineSpeaksTheReplyAndEndsReady()
    {
        var heard = new List<string>(); var statuses = new List<string>(); var done = new ManualResetEventSlim(); var spoken = new StringWriter();
        var before = Console.Out; Console.SetOut(spoken);
        try
        {
            var voice = Voice("hello there\n", heard, statuses, done, "Ready");
            voice.Listen("en");
            Assert.True(done.Wait(5000));
            Assert.Equal(new[] { "hello there" }, heard);
            Assert.Contains("reply to hello there", spoken.ToString());
            Assert.Equal("idle", voice.State);
        }
        finally { Console.SetOut(before); }
    }

    [Fact]
    public void BlankInputEndsTheTurnWithNoSpeech()
    {
        var heard = new List<string>(); var statuses = new List<string>(); var done = new ManualResetEventSlim();
        var voice = Voice("\n", heard, statuses, done, "No speech captured");
        voice.Listen("en");
        Assert.True(done.Wait(5000));
        Assert.Empty(heard);
        Assert.Equal("idle", voice.State);
    }

    [Fact]
    public void NoRecognizerForTheLocaleThrowsAndStaysIdle()
    {
        var voice = new NativeVoice(action => action(), text => { }, text => { });
        var error = Assert.Throws<InvalidOperationException>(() => voice.Listen("ru"));
        Assert.Contains("ru", error.Message);
        Assert.Equal("idle", voice.State);
    }

    [Fact]
    public void GateRefusesABusyOrCoolingListenAndIgnoresAStaleEpoch()
    {
        var gate = new VoiceTurnGate();
        int first = gate.Listen(0);
        Assert.Throws<InvalidOperationException>(() => gate.Listen(1));
        // After Stop at 1000, a Listen at 1349 is refused and one at 1350 is accepted, so the wait
        // ends 350 ms after Stop. Results for the stale first epoch are then ignored.
        gate.Stop(1000);
        Assert.Throws<InvalidOperationException>(() => gate.Listen(1349));
        gate.Listen(1350);
        Assert.False(gate.Recognized(first));
        Assert.False(gate.Spoken(first, 2000));
        Assert.Equal("listening", gate.State);
    }
}
