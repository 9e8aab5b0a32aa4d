using System.IO;
using System.Threading.Channels;
using RemoteClient.Services.Video;
using Shared;

namespace RemoteClient.Services;

public sealed partial class HostService
{
    /// <summary>
    /// Captures the target region at the session's frame rate and sends it in the format the
    /// viewer announced: H.264 (with still refinements) when it asked for video and can decode it,
    /// tiles when it can draw them, otherwise whole JPEG frames. Runs until cancellation or a
    /// transport error; a capture error (desktop switch, mode change) is logged and retried, since
    /// this loop ending ends the session.
    /// </summary>
    private async Task CaptureLoopAsync(SessionLink link, SessionState state, CancellationToken ct)
    {
        // Off the caller's thread, so RunSessionAsync starts the other loops at once.
        await Task.Yield();
        using var loopCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = loopCts.Token;
        // One slot: the next picture is encoded while this one is being sent, never further ahead.
        var outgoing = Channel.CreateBounded<OutgoingFrame>(new BoundedChannelOptions(1)
        {
            SingleReader = true,
            SingleWriter = true,
            FullMode = BoundedChannelFullMode.Wait,
        });
        var sender = SendFramesAsync(link, state, outgoing.Reader, loopCts);
        VideoStream? video = null;
        var videoFailed = false;
        CaptureTarget? lastTarget = null;
        string? lastDesktop = null;
        var first = true;
        // Which encoder made the last picture; a switch needs a fresh keyframe.
        var lastMode = FrameType.Control;
        string? lastError = null;
        var recovering = false;
        try
        {
            while (!token.IsCancellationRequested)
            {
                var tickStart = Environment.TickCount64;
                var fps = EffectiveFps(state);

                if (FollowInputDesktop) DesktopAccess.EnsureInputDesktop();
                var desktop = FollowInputDesktop ? DesktopAccess.CurrentName : null;
                var target = Volatile.Read(ref _target);
                var keyframe = recovering;
                // The target object is replaced on every change, so a reference check sees a new
                // monitor choice, which sets no Refresh of its own.
                if (Interlocked.Exchange(ref state.Refresh, 0) == 1 || first
                    || !ReferenceEquals(target, lastTarget) || desktop != lastDesktop)
                {
                    if (!first && desktop != lastDesktop) _log(DescribeDesktop(desktop));
                    await link.WriteJsonAsync(BuildScreenInfo(target, desktop), token);
                    first = false;
                    lastTarget = target;
                    lastDesktop = desktop;
                    keyframe = true;
                }

                var quality = EffectiveQuality(state);
                var maxWidth = EffectiveWidth(state);
                // Without its own cursor stream the viewer sees the pointer only in the picture.
                var includeCursor = IncludeCursor && !state.CursorStream;
                var mode = state.Video && state.H264 && !videoFailed ? FrameType.VideoDelta
                    : state.Tiles ? FrameType.Tiles : FrameType.Screen;
                if (mode != lastMode) keyframe = true;

                OutgoingFrame? frame = null;
                try
                {
                    // The await above may have moved this loop to a thread still on the old desktop.
                    if (FollowInputDesktop) DesktopAccess.EnsureInputDesktop();
                    frame = mode switch
                    {
                        FrameType.VideoDelta => EncodeVideo(ref video, ref videoFailed, target.Region, maxWidth, includeCursor, fps, quality, keyframe)
                            // The encoder is unavailable: this tick goes out as tiles or JPEG.
                            ?? (videoFailed ? EncodeFallback(state, target.Region, maxWidth, includeCursor, quality) : null),
                        FrameType.Tiles => EncodeTiles(state, target.Region, maxWidth, includeCursor, quality, keyframe),
                        _ => EncodeJpeg(target.Region, maxWidth, includeCursor, quality),
                    };
                    lastMode = videoFailed && mode == FrameType.VideoDelta ? FrameType.Control : mode;
                    recovering = false;
                    lastError = null;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Logged once per distinct error, so a locked desktop does not flood the log.
                    if (ex.Message != lastError) _log(Shared.L.T("client.hostsvc.log.capture", ("error", ex.Message)));
                    lastError = ex.Message;
                    // The next picture after a failure starts over with a keyframe.
                    recovering = true;
                    await Task.Delay(500, token);
                    continue;
                }

                // Nothing changed: no picture, and no place in the ack window used.
                if (frame is not null) await outgoing.Writer.WriteAsync(frame, token);

                var wait = 1000 / fps - (int)(Environment.TickCount64 - tickStart);
                if (wait > 0) await Task.Delay(wait, token);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException or ChannelClosedException) { }
        catch (Exception ex) { _log(Shared.L.T("client.hostsvc.log.capture", ("error", ex.Message))); }
        finally
        {
            outgoing.Writer.TryComplete();
            try { loopCts.Cancel(); } catch (ObjectDisposedException) { }
            try { await sender; } catch { }
            video?.Dispose();
        }
    }

    /// <summary>One H.264 (or still-refinement) picture, or null when nothing changed. Marks the
    /// video path failed when no encoder can be opened here.</summary>
    private OutgoingFrame? EncodeVideo(ref VideoStream? video, ref bool failed, ScreenRegion region, int maxWidth,
        bool includeCursor, int fps, int quality, bool keyframe)
    {
        using var bitmap = ScreenCapture.CaptureBitmap(region, maxWidth, includeCursor);
        try
        {
            video ??= new VideoStream();
            var encoded = video.Encode(bitmap, fps, quality, keyframe);
            return encoded is null ? null : new OutgoingFrame(encoded.Type, encoded.Payload, bitmap.Width, bitmap.Height);
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or DllNotFoundException
            or EntryPointNotFoundException or InvalidCastException or TypeLoadException or ArgumentException)
        {
            _log(Shared.L.T("client.hostsvc.log.videoUnavailable", ("error", ex.Message)));
            failed = true;
            video?.Dispose();
            video = null;
            return null;
        }
    }

    private OutgoingFrame? EncodeFallback(SessionState state, ScreenRegion region, int maxWidth, bool includeCursor, int quality) =>
        state.Tiles
            ? EncodeTiles(state, region, maxWidth, includeCursor, quality, keyframe: true)
            : EncodeJpeg(region, maxWidth, includeCursor, quality);

    private static OutgoingFrame? EncodeTiles(SessionState state, ScreenRegion region, int maxWidth, bool includeCursor,
        int quality, bool keyframe)
    {
        using var bitmap = ScreenCapture.CaptureBitmap(region, maxWidth, includeCursor);
        var payload = state.TileEncoder.Encode(bitmap, quality, keyframe);
        return payload is null ? null : new OutgoingFrame(FrameType.Tiles, payload, bitmap.Width, bitmap.Height);
    }

    private static OutgoingFrame EncodeJpeg(ScreenRegion region, int maxWidth, bool includeCursor, int quality)
    {
        var captured = ScreenCapture.CaptureJpeg(region, maxWidth, quality, includeCursor);
        return new OutgoingFrame(FrameType.Screen, BuildScreenPayload(captured), captured.Width, captured.Height);
    }

    /// <summary>
    /// Sends the encoded pictures. With "frame-ack" a picture waits until fewer than two are
    /// unconfirmed; after <see cref="AckTimeout"/> the window is cleared and a keyframe requested
    /// rather than stalling. Every picture is counted either way, as the viewer counts them.
    /// Raises <see cref="StatsChanged"/> about once a second.
    /// </summary>
    private async Task SendFramesAsync(SessionLink link, SessionState state, ChannelReader<OutgoingFrame> frames,
        CancellationTokenSource loop)
    {
        var ct = loop.Token;
        var frameAck = false;
        long total = 0, windowBytes = 0;
        var windowFrames = 0;
        var windowStart = Environment.TickCount64;
        try
        {
            await foreach (var frame in frames.ReadAllAsync(ct))
            {
                // Turning acknowledgements on must not wait for pictures sent before they counted.
                if (state.FrameAck != frameAck)
                {
                    frameAck = state.FrameAck;
                    state.Frames.Reset();
                }
                if (frameAck && !await state.Frames.WaitAsync(AckTimeout, ct))
                {
                    state.Frames.Reset();
                    Interlocked.Exchange(ref state.Refresh, 1);
                }

                // Counted before the write: the viewer's ack can arrive before WriteAsync returns,
                // and Acknowledge ignores numbers past the count.
                state.Frames.Sent();
                await link.WriteAsync(frame.Type, frame.Payload, ct);

                total += frame.Payload.Length;
                windowBytes += frame.Payload.Length;
                windowFrames++;
                var elapsed = Environment.TickCount64 - windowStart;
                if (elapsed >= 1000)
                {
                    StatsChanged?.Invoke(new HostSessionStats(windowFrames * 1000d / elapsed,
                        windowBytes * 1000 / elapsed, total, frame.Width, frame.Height));
                    windowStart = Environment.TickCount64;
                    windowBytes = 0;
                    windowFrames = 0;
                }
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException) { }
        catch (Exception ex) { _log(Shared.L.T("client.hostsvc.log.capture", ("error", ex.Message))); }
        finally
        {
            // A broken link ends the capture loop too, and through it the session.
            try { loop.Cancel(); } catch (ObjectDisposedException) { }
        }
    }
}
