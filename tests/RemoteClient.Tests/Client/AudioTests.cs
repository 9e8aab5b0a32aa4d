using System.Reflection;
using RemoteClient.Services.Audio;

namespace RemoteClient.Tests;

/// <summary>
/// The audio pipeline without devices: Opus round trip, the host loop over a made-up capture
/// source, the jitter buffer, the player's decode step and the speaker mute with its crash marker.
/// </summary>
public class AudioTests
{
    const int Frame = AudioCodec.FrameSamples * AudioCodec.OutputChannels;

    static short[] ToneFrame(int index, double hz, double amplitude = 0.5)
    {
        var frame = new short[Frame];
        for (int i = 0; i < AudioCodec.FrameSamples; i++)
        {
            double t = (index * AudioCodec.FrameSamples + i) / (double)AudioCodec.SampleRate;
            short v = (short)(Math.Sin(2 * Math.PI * hz * t) * amplitude * short.MaxValue);
            frame[2 * i] = frame[2 * i + 1] = v;
        }
        return frame;
    }

    /// <summary>Goertzel power of the left channel at one frequency.</summary>
    static double Power(ReadOnlySpan<short> interleaved, double hz)
    {
        double coeff = 2 * Math.Cos(2 * Math.PI * hz / AudioCodec.SampleRate), s1 = 0, s2 = 0;
        for (int i = 0; i < interleaved.Length; i += 2)
        {
            double s = interleaved[i] / 32768.0 + coeff * s1 - s2;
            s2 = s1;
            s1 = s;
        }
        return s1 * s1 + s2 * s2 - coeff * s1 * s2;
    }

    [Fact]
    public void OpusRoundTripKeepsTheToneAndConcealsALoss()
    {
        using var encoder = new AudioEncoder();
        using var decoder = new AudioDecoder();
        var decoded = new short[Frame];
        for (int f = 0; f < 25; f++)
        {
            byte[] opus = encoder.Encode(ToneFrame(f, 440));
            Assert.InRange(opus.Length, 1, 1275);
            Assert.Equal(AudioCodec.FrameSamples, decoder.Decode(opus, decoded));
            // Past the codec's start-up the 440 Hz tone dominates what comes out.
            if (f >= 5) Assert.True(Power(decoded, 440) > 100 * Power(decoded, 1000), $"frame {f}");
        }
        Assert.Throws<ArgumentException>(() => encoder.Encode(new short[Frame - 2]));

        var concealed = new short[Frame];
        Assert.Equal(AudioCodec.FrameSamples, decoder.Conceal(concealed));
        Assert.Contains(concealed, s => s != 0);
    }

    /// <summary>Mono 44.1 kHz: each Read returns 10 ms or nothing, by a script per opened source.</summary>
    sealed class ScriptedSource(Func<int, float[]?> script) : IAudioSource
    {
        int _reads;
        bool _gave;
        public int SampleRate => 44100;
        public int Channels => 1;
        public string Description => "test";
        public volatile bool Disposed;
        public int Reads => Volatile.Read(ref _reads);

        public int Read(float[] buffer)
        {
            // Every other call returns nothing, so HostAudio's pump ends each tick.
            if (_gave = !_gave) { var chunk = script(_reads++); if (chunk is null) return 0; chunk.CopyTo(buffer, 0); return chunk.Length; }
            return 0;
        }

        public void Dispose() => Disposed = true;
    }

    static float[] Tone(int read) =>
        Enumerable.Range(0, 441).Select(i => (float)(0.5 * Math.Sin(2 * Math.PI * 440 * (read * 441 + i) / 44100.0))).ToArray();

    /// <summary>
    /// RunAsync puts the loop on an MTA thread, which only Windows has; elsewhere the same loop
    /// runs on a plain thread.
    /// </summary>
    static Task Run(HostAudio host, AudioSendQueue queue, CancellationToken ct)
    {
        if (OperatingSystem.IsWindows()) return host.RunAsync(() => true, queue, ct);
        var loop = typeof(HostAudio).GetMethod("Loop", BindingFlags.NonPublic | BindingFlags.Instance)!;
        return Task.Factory.StartNew(() => loop.Invoke(host, [(Func<bool>)(() => true), queue, ct, null]),
            TaskCreationOptions.LongRunning);
    }

    [Fact]
    public async Task HostAudioSendsNumberedPacketsSkipsSilenceReopensAfterDeviceLoss()
    {
        var opened = new List<ScriptedSource>();
        var first = new ScriptedSource(r => r switch
        {
            < 30 => Tone(r),                 // 300 ms of sound
            < 60 => new float[441],          // 300 ms of silence: nothing sent
            < 90 => Tone(r),
            _ => throw new AudioDeviceLostException("gone")
        });
        var second = new ScriptedSource(r => r < 30 ? Tone(r) : new float[441]);
        IAudioSource Open() { lock (opened) { var s = opened.Count == 0 ? first : second; opened.Add(s); return s; } }

        var log = new List<string>();
        var queue = new AudioSendQueue(1000);
        var packets = new List<AudioPacket>();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var send = queue.RunAsync((payload, _) => { lock (packets) packets.Add(AudioCodec.Decode(payload)); return Task.CompletedTask; }, cts.Token);
        var run = Run(new HostAudio(Open, m => { lock (log) log.Add(m); }), queue, cts.Token);

        // The second source has played its tone and runs silent for a while.
        while (!cts.IsCancellationRequested && second.Reads < 40) await Task.Delay(50);
        await Task.Delay(200);
        cts.Cancel();
        await run;
        await send;

        Assert.Equal(2, opened.Count);
        Assert.True(first.Disposed && second.Disposed);
        Assert.DoesNotContain(log, m => m.Contains("gone"));
        // About 60 frames of audio, 15 of them silent: only the sound is numbered, without gaps.
        Assert.Equal(Enumerable.Range(0, packets.Count).Select(i => (uint)i), packets.Select(p => p.Sequence));
        Assert.InRange(packets.Count, 40, 50);
        // The skipped silence shows as a jump of the capture time between two neighbours.
        var gaps = packets.Zip(packets.Skip(1), (a, b) => TimeSpan.FromTicks(b.CaptureTicks - a.CaptureTicks));
        Assert.Contains(gaps, g => g > TimeSpan.FromMilliseconds(200));
        using var decoder = new AudioDecoder();
        Assert.All(packets, p => Assert.Equal(AudioCodec.FrameSamples, decoder.Decode(p.Opus, new short[Frame])));
    }

    /// <summary>
    /// Script: "+N" pushes sequence N, "tMS" sets the target delay, "n" takes the next item
    /// (written as its sequence, L for lost, S for silence).
    /// </summary>
    [Theory]
    [InlineData("+0 +1 +2 +3 n n n n n", "0 1 2 3 S")]                    // in order, then an underrun
    [InlineData("+2 +0 +1 +3 n n n n", "0 1 2 3")]                        // reordered
    [InlineData("+0 +1 +3 +4 n n n n n", "0 1 L 3 4")]                    // lost: concealed
    [InlineData("+0 +1 +1 +2 +0 n n n n", "0 1 2 S")]                     // duplicates
    [InlineData("+0 +1 +3 +4 n n n +2 +1 n n n", "0 1 L 3 4 S")]          // late after its turn
    [InlineData("t100 +0 +1 +2 +3 n +4 n n", "S 0 1")]                   // fills to the target first
    [InlineData("+0 +1 +2 +3 +4 +5 +6 +7 +8 +9 n n n", "1 3 4")]        // too much held: drops the oldest
    [InlineData("+0 +1 +2 +3 +4 +5 n t200 n", "0 S")]                   // the target rose: waits
    [InlineData("+0 +1 +2 n n n +10 +11 +12 n", "0 1 2 10")]            // a long gap is skipped
    [InlineData("+0 +1 +2 n n n n +3 n +4 +5 n", "0 1 2 S S 3")]        // refills after an underrun
    [InlineData("+4294967295 +0 +1 n n n", "4294967295 0 1")]           // sequence wraps
    [InlineData("+0 +1 +2 n +900 +901 +902 n", "0 900")]                // a new stream starts over
    public void JitterBufferOrdersConcealsAndHoldsTheTarget(string script, string expected)
    {
        var jitter = new JitterBuffer();
        var output = new List<string>();
        foreach (var token in script.Split(' '))
        {
            if (token[0] == '+') jitter.Push(new AudioPacket(uint.Parse(token[1..]), 0, [1]));
            else if (token[0] == 't') jitter.TargetMs = int.Parse(token[1..]);
            else
            {
                var item = jitter.Next();
                output.Add(item.Kind switch
                {
                    JitterKind.Packet => item.Packet!.Sequence.ToString(),
                    JitterKind.Lost => "L",
                    _ => "S"
                });
            }
        }
        Assert.Equal(expected, string.Join(' ', output));
    }

    [Fact]
    public void AudioPlayerTickDecodesAPacketAndPlaysSilenceWhenEmpty()
    {
        using var encoder = new AudioEncoder();
        using var player = new AudioPlayer(() => null) { Enabled = true };
        var frame = new short[Frame];
        Array.Fill(frame, (short)123);
        // Nothing received yet: a silent frame, stale samples cleared.
        Assert.Equal(0, player.Tick(frame));
        Assert.All(frame, s => Assert.Equal(0, s));

        for (int i = 0; i < 3; i++)
            player.Enqueue(new AudioPacket((uint)i, DateTime.UtcNow.Ticks, encoder.Encode(ToneFrame(i, 440))));
        Assert.Equal(60, player.BufferedMs);
        Assert.Equal(AudioCodec.FrameSamples, player.Tick(frame));
        Assert.Contains(frame, s => s != 0);

        player.Enabled = false;
        Assert.Equal(0, player.Tick(frame));
        Assert.All(frame, s => Assert.Equal(0, s));
    }

    sealed class FakeEndpoints : IVolumeEndpoints
    {
        public readonly Dictionary<string, bool> Muted = new() { ["speakers"] = false };
        public string? Default = "speakers";
        public bool Fail;
        public string? DefaultRenderId() => Default;
        public bool GetMute(string id) => Muted[id];
        public void SetMute(string id, bool mute)
        {
            if (Fail) throw new InvalidOperationException("device busy");
            Muted[id] = mute;
        }
    }

    static string TempMarker() => Path.Combine(Path.GetTempPath(), $"muted-speakers-{Guid.NewGuid():N}.txt");

    [Fact]
    public void SpeakerMuteHoldsForEverySessionAndLeavesTheUsersMuteAlone()
    {
        var endpoints = new FakeEndpoints();
        string marker = TempMarker();
        var log = new List<string>();
        object a = new(), b = new();
        using var mute = new SpeakerMute(endpoints, marker, log.Add, true);

        mute.Set(a, true);
        Assert.True(mute.IsMuted && endpoints.Muted["speakers"]);
        Assert.Equal("speakers", File.ReadAllText(marker));
        mute.Set(b, true);
        mute.Release(a);
        Assert.True(endpoints.Muted["speakers"]);
        // The default changing mid-session does not move the mute: the held endpoint is restored.
        endpoints.Muted["headset"] = false;
        endpoints.Default = "headset";
        mute.Release(b);
        Assert.False(mute.IsMuted || endpoints.Muted["speakers"]);
        Assert.False(File.Exists(marker));

        // Muted by the user beforehand: still muted after the session, and no marker to undo it.
        endpoints.Muted["headset"] = true;
        mute.Set(a, true);
        Assert.True(mute.IsMuted);
        Assert.False(File.Exists(marker));
        mute.Set(a, false);
        Assert.True(endpoints.Muted["headset"]);

        // A failing endpoint is logged, not thrown into the session.
        endpoints.Muted["headset"] = false;
        endpoints.Fail = true;
        mute.Set(b, true);
        Assert.False(mute.IsMuted || File.Exists(marker));
        Assert.Single(log);
        endpoints.Fail = false;

        // Closing the program unmutes what a session still holds.
        mute.Set(a, true);
        mute.Dispose();
        Assert.False(endpoints.Muted["headset"] || File.Exists(marker));
        mute.Set(a, true);
        Assert.False(endpoints.Muted["headset"]);
    }

    [Fact]
    public void SpeakerMuteRestoreAfterCrashUnmutesFromTheMarker()
    {
        var endpoints = new FakeEndpoints();
        string marker = TempMarker();
        var log = new List<string>();
        // A run that muted and then died without Dispose.
        new SpeakerMute(endpoints, marker, log.Add, true).Set(new object(), true);
        Assert.True(endpoints.Muted["speakers"] && File.Exists(marker));

        SpeakerMute.RestoreAfterCrash(endpoints, marker, log.Add);
        Assert.False(endpoints.Muted["speakers"]);
        Assert.False(File.Exists(marker));
        Assert.Single(log);
        // Nothing left to restore on the next start.
        SpeakerMute.RestoreAfterCrash(endpoints, marker, log.Add);
        Assert.Single(log);
    }
}
