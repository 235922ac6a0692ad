/*
 * Core rules are checked here with fixed inputs and exact expected values. A clock moved by hand
 * lets AudioActivity's time limits be crossed at exact points. A helper builds frames whose RMS
 * follows directly from one amplitude. Glossary JSON, hotkey text, metric samples, frame sequences
 * and playback timing go in, and each test checks the returned values, counters or report, or that
 * an ArgumentException is thrown.
 */
using System.Buffers.Binary;
using System.Text.Json;
using TaldeRen.Core;

namespace TaldeRen.Tests.Core;

/// <summary>A clock the test moves by hand.</summary>
sealed class ManualTime : TimeProvider
{
    /// <summary>
    /// TimestampFrequency is TicksPerSecond, so one timestamp unit is one TimeSpan tick and Advance
    /// moves elapsed time by exactly the span given.
    /// </summary>
    long ticks = 1;
    public void Advance(TimeSpan by) => ticks += by.Ticks;
    public override long GetTimestamp() => ticks;
    public override long TimestampFrequency => TimeSpan.TicksPerSecond;
}

static class Pcm
{
    /// <summary>
    /// Samples alternate between +amplitude and -amplitude, so the frame's RMS is amplitude/32768.
    /// For example, 3277 gives about 0.1 and 16384 gives 0.5.
    /// </summary>
    public static AudioFrame Frame(short amplitude, long sequence = 0, DateTimeOffset? at = null)
    {
        var pcm = new byte[AudioFrame.ByteCount];
        for (var i = 0; i < AudioFrame.Samples; i++)
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), (short)(i % 2 == 0 ? amplitude : -amplitude));
        return new AudioFrame(pcm, sequence, at ?? DateTimeOffset.UtcNow);
    }
}

public class GlossaryTests
{
    [Fact]
    public void BuiltInGlossariesLoadThroughParse()
    {
        var builtIn = Glossaries.BuiltIn;
        Assert.NotEmpty(builtIn);
        Assert.All(builtIn, g => Assert.StartsWith("cs2-", g.Id));
        var enZh = Assert.Single(builtIn, g => g.Matches("en", "zh"));
        Assert.True(enZh.Context.GetProperty("translation_terms").GetArrayLength() > 0);
    }

    [Fact]
    public void ParseKeepsOnlyKnownFieldsTrimmedAndUsesContextAndName()
    {
        // The arguments after the JSON are id, fallback name, source and target language. The
        // file's name " Team " is trimmed and used over the fallback.
        var g = Glossaries.Parse("""{"name":" Team ","sourceLanguage":"en","context":{"terms":[" AWP","AWP"],"general":[{"key":"k","value":"v"}],"extra":1}}""", "x", "fallback", "en", "zh");
        Assert.Equal("Team", g.Name);
        // " AWP" and "AWP" trim to the same term, so the duplicate collapses into one entry, and
        // the unknown "extra" field is dropped.
        Assert.Equal(["AWP"], g.Context.GetProperty("terms").EnumerateArray().Select(e => e.GetString()));
        Assert.False(g.Context.TryGetProperty("extra", out _));
        Assert.Equal("""{"text":"只有说明"}""", Glossaries.Normalize(JsonDocument.Parse("""{"text":"只有说明"}""").RootElement).GetRawText());
    }

    /// <summary>
    /// Refused cases: source equal to target, an "auto" source, a "none" target, and a file
    /// sourceLanguage that differs from the requested one. Also refused: empty or blank terms, two
    /// translation_terms whose sources match after trimming, a missing target, a non-array terms
    /// field, and an empty name.
    /// </summary>
    [Theory]
    [InlineData("""{"terms":["a"]}""", "en", "en")]
    [InlineData("""{"terms":["a"]}""", "auto", "zh")]
    [InlineData("""{"terms":["a"]}""", "en", "none")]
    [InlineData("""{"sourceLanguage":"ja","terms":["a"]}""", "en", "zh")]
    [InlineData("""{"terms":[]}""", "en", "zh")]
    [InlineData("""{"terms":["  "]}""", "en", "zh")]
    [InlineData("""{"translation_terms":[{"source":"go","target":"走"},{"source":"go ","target":"去"}]}""", "en", "zh")]
    [InlineData("""{"translation_terms":[{"source":"go"}]}""", "en", "zh")]
    [InlineData("""{"terms":"a"}""", "en", "zh")]
    [InlineData("""{"name":"","terms":["a"]}""", "en", "zh")]
    public void ParseRefusesBadPairsAndBodies(string json, string source, string target) =>
        Assert.Throws<ArgumentException>(() => Glossaries.Parse(json, "id", "名字", source, target));

    [Fact]
    public void ParseRefusesOversizedFilesAndContexts()
    {
        // One character past 256 KiB of input is refused before any JSON is read.
        Assert.Throws<ArgumentException>(() => Glossaries.Parse(new string(' ', 256 * 1024 + 1), "id", "n", "en", "zh"));
        // 600 distinct, non-blank 16-character terms still make a context that Parse refuses.
        var many = string.Join(',', Enumerable.Range(0, 600).Select(i => $"\"term{i:D4}xxxxxxxx\""));
        Assert.Throws<ArgumentException>(() => Glossaries.Parse($"{{\"terms\":[{many}]}}", "id", "n", "en", "zh"));
    }
}

public class HotkeyGestureTests
{
    /// <summary>
    /// Modifier bits follow Win32: Alt 1, Ctrl 2, Shift 4. So Ctrl+Alt is 3 and Alt+Shift is 5.
    /// Keys are virtual-key codes: G 71, F5 116, Space 32. Parsing ignores case and spaces.
    /// </summary>
    [Theory]
    [InlineData("Ctrl+Alt+G", 3u, 71u)]
    [InlineData("ctrl + f5", 2u, 116u)]
    [InlineData("Alt+Shift+Space", 5u, 32u)]
    public void ParsesModifiersAndKeys(string text, uint modifiers, uint key) =>
        Assert.Equal(new HotkeyGesture(modifiers, key), HotkeyGesture.Parse(text));

    /// <summary>
    /// Refused: no modifier, Shift alone, a repeated modifier, Win, F12, a key past F24, and a
    /// missing key.
    /// </summary>
    [Theory]
    [InlineData("G")]
    [InlineData("Shift+G")]
    [InlineData("Ctrl+Ctrl+G")]
    [InlineData("Win+G")]
    [InlineData("Ctrl+F12")]
    [InlineData("Ctrl+F25")]
    [InlineData("Ctrl+")]
    public void RefusesWhatCannotBeRegistered(string text) =>
        Assert.Throws<ArgumentException>(() => HotkeyGesture.Parse(text));

    [Fact]
    public void BlankIsNoGesture() => Assert.Null(HotkeyGesture.Parse("  "));
}

public class AudioActivityTests
{
    [Fact]
    public void HealthFollowsFramesSoundAndTextOverTime()
    {
        var time = new ManualTime();
        var activity = new AudioActivity(time);
        Assert.Equal(AudioHealth.Stopped, activity.Read().Health);
        activity.Observe(Pcm.Frame(3277));
        Assert.Equal(0, activity.Read().Level);

        activity.Start();
        Assert.Equal(AudioHealth.Checking, activity.Read().Health);
        time.Advance(TimeSpan.FromSeconds(4.5));
        Assert.Equal(AudioHealth.NoCapture, activity.Read().Health);

        activity.Observe(Pcm.Frame(3277));
        var snapshot = activity.Read();
        Assert.Equal(AudioHealth.Normal, snapshot.Health);
        // RMS 0.1 is -20 dB, and (-20 + 60) / 60 · 100 gives about 66.7.
        Assert.InRange(snapshot.Level, 66, 67.5);

        time.Advance(TimeSpan.FromSeconds(2));
        // After two seconds without a frame the level reads 0 again.
        Assert.Equal(0, activity.Read().Level);
        activity.Observe(Pcm.Frame(3277));
        time.Advance(TimeSpan.FromSeconds(10));
        activity.Observe(Pcm.Frame(3277));
        // Sound kept arriving across ten seconds with no text marked, so health turns Degraded
        // until MarkText.
        Assert.Equal(AudioHealth.Degraded, activity.Read().Health);

        activity.MarkText();
        Assert.Equal(AudioHealth.Normal, activity.Read().Health);
        Assert.Equal(TimeSpan.Zero, activity.Read().LastText);

        time.Advance(TimeSpan.FromSeconds(9));
        activity.Observe(Pcm.Frame(0));
        // Nine seconds after the text, a silent frame reads as Silent.
        Assert.Equal(AudioHealth.Silent, activity.Read().Health);

        activity.Stop();
        // Stop resets health and level but keeps the last sound and text times.
        Assert.Equal(new AudioActivitySnapshot(AudioHealth.Stopped, 0, activity.Read().LastSound, activity.Read().LastText), activity.Read());
    }

    [Fact]
    public void HeldPeakDecaysPerFrame()
    {
        // The second frame is silent, so the level shows the held 0.5 peak after one decay step of
        // 0.8.
        var activity = new AudioActivity(new ManualTime());
        activity.Start();
        activity.Observe(Pcm.Frame(16384));
        activity.Observe(Pcm.Frame(0));
        // 0.5 * 0.8 = 0.4 → (20·log10(0.4) + 60) / 60 · 100
        Assert.Equal((20 * Math.Log10(0.4) + 60) / 60 * 100, activity.Read().Level, 3);
    }
}

public class DeveloperMetricsTests
{
    [Fact]
    public void ReportGivesNearestRankPercentilesAndAdvisories()
    {
        // NaN and -1 are discarded, leaving 20..200 in steps of 20. Nearest rank gives p50 at rank
        // ceil(0.5·10) = 5, which is 100, and p95 at rank ceil(9.5) = 10, which is 200. The mean
        // is 110.
        var metrics = new DeveloperMetrics();
        for (var i = 1; i <= 10; i++) metrics.Observe("frame_queue", i * 20);
        metrics.Observe("frame_queue", double.NaN);
        metrics.Observe("frame_queue", -1);
        metrics.Observe("translation", 200);
        metrics.Count("captured_audio_ms", 2000);
        metrics.Count("sent_audio_ms", 500);
        using var report = JsonDocument.Parse(metrics.Report());
        var queue = report.RootElement.GetProperty("stages").GetProperty("frame_queue");
        Assert.Equal(10, queue.GetProperty("count").GetInt32());
        Assert.Equal(100, queue.GetProperty("p50Ms").GetDouble());
        Assert.Equal(200, queue.GetProperty("p95Ms").GetDouble());
        Assert.Equal(110, queue.GetProperty("meanMs").GetDouble());
        var analysis = report.RootElement.GetProperty("analysis").EnumerateArray().Select(a => a.GetString()!).ToArray();
        Assert.Equal(2, analysis.Length);
        Assert.StartsWith("frame_queue: P95=200.0ms", analysis[0]);
        Assert.Contains("采集2.00s，发送0.50s", analysis[1]);
        Assert.Equal(2000, report.RootElement.GetProperty("counters").GetProperty("captured_audio_ms").GetInt64());
    }

    [Fact]
    public void WindowKeepsLatest2000AndResetClears()
    {
        var metrics = new DeveloperMetrics();
        // 2001 samples overflow the 2000-sample window, so the first value, 1000, is evicted and
        // the max becomes 1.
        for (var i = 0; i < 2001; i++) metrics.Observe("vad", i == 0 ? 1000 : 1);
        using (var report = JsonDocument.Parse(metrics.Report()))
        {
            var vad = report.RootElement.GetProperty("stages").GetProperty("vad");
            Assert.Equal(2000, vad.GetProperty("count").GetInt32());
            Assert.Equal(1, vad.GetProperty("maxMs").GetDouble());
        }
        metrics.Reset();
        using var empty = JsonDocument.Parse(metrics.Report());
        Assert.Empty(empty.RootElement.GetProperty("stages").EnumerateObject());
    }
}

public class SpeechGateTests
{
    [Fact]
    public void EnergyVadComparesRmsWithThreshold()
    {
        // The threshold lies between RMS 0.0061 and 0.0092.
        var vad = new EnergyVad();
        Assert.True(vad.IsSpeech(Pcm.Frame(300)));   // rms 0.0092
        Assert.False(vad.IsSpeech(Pcm.Frame(200)));  // rms 0.0061
        Assert.False(vad.IsSpeech(new AudioFrame([], 0, DateTimeOffset.UtcNow)));
    }

    [Fact]
    public void SilenceFilterFlushesPreRollKeepsHangoverAndDropsSuppressed()
    {
        // Thirty silent frames fill a 25-frame pre-roll, so frames 0-4 are filtered. The loud
        // frame 30 flushes the pre-roll plus itself: 26 frames, sequences 5-30. Fifty hangover
        // frames pass one at a time, and the 51st is dropped. A suppressed loud frame is dropped
        // and starts no new hangover, so frame 83 is dropped as well. That brings the filtered
        // count to 5 + 1 + 1 = 7.
        var filter = new SilenceFilter();
        for (var i = 0; i < 30; i++) Assert.Empty(filter.Push(Pcm.Frame(0, i)));
        Assert.Equal(5, filter.FilteredFrames);
        var sent = filter.Push(Pcm.Frame(1000, 30));
        Assert.Equal(26, sent.Count);
        Assert.Equal(Enumerable.Range(5, 26).Select(i => (long)i), sent.Select(f => f.Sequence));
        for (var i = 0; i < 50; i++) Assert.Single(filter.Push(Pcm.Frame(0, 31 + i)));
        Assert.Empty(filter.Push(Pcm.Frame(0, 81)));
        Assert.Empty(filter.Push(Pcm.Frame(1000, 82), suppress: true));
        Assert.Equal(7, filter.FilteredFrames);
        Assert.Equal(filter.CapturedFrames, filter.SentFrames + filter.FilteredFrames);
        Assert.Empty(filter.Push(Pcm.Frame(0, 83)));
        Assert.Single(new SilenceFilter(enabled: false).Push(Pcm.Frame(0)));
    }

    [Fact]
    public void PlaybackGateSuppressesWhilePlayingAndForTheTail()
    {
        // While playing, any time is suppressed. After Exit, suppression holds 200 ms later but
        // not 400 ms later.
        var gate = new PlaybackGate();
        Assert.False(gate.ShouldSuppress(DateTimeOffset.UtcNow));
        gate.Enter();
        Assert.True(gate.ShouldSuppress(DateTimeOffset.UtcNow.AddHours(1)));
        var before = DateTimeOffset.UtcNow;
        gate.Exit();
        var after = DateTimeOffset.UtcNow;
        Assert.False(gate.IsPlaying);
        Assert.True(gate.ShouldSuppress(before.AddMilliseconds(200)));
        Assert.False(gate.ShouldSuppress(after.AddMilliseconds(400)));
    }
}

public class UsageTimeTests
{
    /// <summary>
    /// Seconds are shown as minutes plus zero-padded seconds, so 125 becomes 2分05秒. Negative inputs
    /// show as 0分00秒.
    /// </summary>
    [Theory]
    [InlineData(125, 1800, "本月可用 2分05秒 / 30分00秒")]
    [InlineData(-3, -1, "本月可用 0分00秒 / 0分00秒")]
    public void FormatsMinutesAndSeconds(long remaining, long total, string expected) =>
        Assert.Equal(expected, UsageTime.Format(remaining, total));
}
