/*
 * Captures host audio on a dedicated MTA background thread, polling the source every 10 ms while
 * wanted() is true. Each pass drains the source into an AudioConverter, encodes every non-silent
 * frame, and queues a sequenced, timestamped packet on the AudioSendQueue. A failing open or pump
 * is logged once per failure streak and retried after 5 s. An AudioDeviceLostException just closes
 * the source, so a reopen is attempted on the next pass. The encoder and sequence counter survive
 * reopens, and RunAsync's task completes on cancellation or faults with whatever escapes Loop.
 */
using System.Diagnostics;
using System.Threading;
using Shared;

namespace RemoteClient.Services.Audio;

/// <summary>
/// Host system-audio loop: while wanted, reads float samples from the capture source,
/// converts them to 48 kHz stereo, encodes 20 ms frames and queues audio packets.
/// The timestamp estimates the capture start of each frame. Silent frames are skipped.
/// </summary>
public sealed class HostAudio(Func<IAudioSource> openSource, Action<string> log)
{
    static readonly TimeSpan Tick = TimeSpan.FromMilliseconds(10);
    static readonly TimeSpan IdleTick = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// This is counted in the values returned by Read; the loop stops once it is reached, so a pass
    /// can run one read past it.
    /// </summary>
    const int MaxReadPerTick = 19_200; // 200 ms of audio, guards a lagging device
    /// <summary>
    /// Five seconds in Stopwatch ticks, compared against GetTimestamp.
    /// </summary>
    static readonly long RetryDelay = 5 * Stopwatch.Frequency;

    public Task RunAsync(Func<bool> wanted, AudioSendQueue queue, CancellationToken ct, Func<bool>? muted = null)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { Loop(wanted, queue, ct, muted); done.TrySetResult(); }
            catch (Exception ex) { done.TrySetException(ex); }
        }) { IsBackground = true, Name = "ARA audio" };
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
        return done.Task;
    }

    void Loop(Func<bool> wanted, AudioSendQueue queue, CancellationToken ct, Func<bool>? muted)
    {
        IAudioSource? source = null;
        AudioConverter? converter = null;
        AudioEncoder? encoder = null;
        var buffer = new float[4096];
        var frame = new short[AudioCodec.FrameSamples * AudioCodec.OutputChannels];
        uint sequence = 0;
        long nextAttempt = 0;
        bool errorLogged = false;
        // Holds the last start message so that a reopen on the same device is not logged again;
        // Fail clears it so the next success is logged.
        string? lastStart = null;

        void Close()
        {
            try { source?.Dispose(); }
            catch { }
            source = null;
            converter = null;
        }

        void Fail(Exception ex)
        {
            // Only the first error of a streak is logged; a successful open clears errorLogged.
            if (!errorLogged) log(L.T("client.hostsvc.log.audioError", ("error", ex.Message)));
            errorLogged = true;
            lastStart = null;
            nextAttempt = Stopwatch.GetTimestamp() + RetryDelay;
        }

        // Reports a long capture silence that follows turning mute on; see MuteSilenceWatch.
        var muteWatch = new MuteSilenceWatch(Stopwatch.Frequency);

        try
        {
            while (!ct.IsCancellationRequested)
            {
                if (!wanted())
                {
                    // When audio is not wanted, the device is released but the encoder is kept.
                    Close();
                    lastStart = null;
                    ct.WaitHandle.WaitOne(IdleTick);
                    continue;
                }

                // nextAttempt starts at 0, so the first open is immediate; after a Fail it waits
                // out RetryDelay.
                if (source is null && Stopwatch.GetTimestamp() >= nextAttempt)
                {
                    try
                    {
                        source = openSource();
                        converter = new AudioConverter(source.SampleRate, source.Channels,
                            AudioCodec.SampleRate, AudioCodec.OutputChannels);
                        // The null-coalescing assignment creates the encoder once and keeps it
                        // across source reopens.
                        encoder ??= new AudioEncoder();
                        errorLogged = false;
                        string start = L.T("client.hostsvc.log.audioStart",
                            ("device", source.Description), ("rate", source.SampleRate), ("channels", source.Channels));
                        if (start != lastStart) log(start);
                        lastStart = start;
                    }
                    catch (Exception ex)
                    {
                        Close();
                        Fail(ex);
                    }
                }

                if (source is not null)
                {
                    try
                    {
                        bool sound = Pump(source, converter!, encoder!, buffer, frame, queue, ref sequence);
                        // The mute watch runs only when a muted callback was supplied, and it sees
                        // every pumped pass.
                        if (muted is not null && muteWatch.Observe(Stopwatch.GetTimestamp(), muted(), sound))
                            log(L.T("client.hostsvc.log.muteSilencesCapture"));
                    }
                    catch (AudioDeviceLostException)
                    {
                        // A lost device leaves nextAttempt unchanged, so the next pass reopens
                        // without delay and without logging.
                        Close();
                    }
                    catch (Exception ex)
                    {
                        Close();
                        Fail(ex);
                    }
                }

                // Waiting on the token's handle lets cancellation end the 10 ms sleep early.
                ct.WaitHandle.WaitOne(Tick);
            }
        }
        finally
        {
            Close();
            encoder?.Dispose();
        }
    }

    static bool Pump(IAudioSource source, AudioConverter converter, AudioEncoder encoder,
        float[] buffer, short[] frame, AudioSendQueue queue, ref uint sequence)
    {
        bool sound = false;
        int read = 0;
        while (read < MaxReadPerTick)
        {
            int n = source.Read(buffer);
            if (n <= 0) break;
            read += n;
            converter.Write(buffer.AsSpan(0, n));
        }

        // One timestamp serves the whole batch; each frame's start is then worked backwards from
        // it.
        long captureTicks = DateTime.UtcNow.Ticks;
        while (converter.TryReadFrame(frame))
        {
            // Frames that are entirely zero are neither encoded nor numbered, so sequence counts
            // only sent packets.
            if (!((ReadOnlySpan<short>)frame).ContainsAnyExcept<short>(0)) continue;
            sound = true;
            // For example, at 48000 Hz with 960 frame samples and 960 still Available, ticksAgo is
            // 1920 × 10,000,000 / 48000 = 400,000 ticks, or 40 ms.
            long ticksAgo = (converter.Available + AudioCodec.FrameSamples) * TimeSpan.TicksPerSecond
                / AudioCodec.SampleRate; // time since start of this frame
            byte[] opus = encoder.Encode(frame);
            queue.Enqueue(AudioCodec.Encode(new AudioPacket(sequence++, captureTicks - ticksAgo, opus)));
        }

        return sound;
    }
}
