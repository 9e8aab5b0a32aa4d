using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using Shared;

namespace RemoteClient.Services.Video;

/// <summary>The session's encoder. After a change of size, frame rate or quality, or when a keyframe is requested, it starts over with a new encoder.</summary>
public sealed class VideoStream : IDisposable
{
    readonly long _start = Stopwatch.GetTimestamp();
    readonly StillRefiner _refiner = new();
    H264Encoder? _encoder;
    (int Width, int Height, int Fps, int Quality) _settings;
    byte[] _previous = [];
    byte[] _current = [];
    /// <summary>A reset frame gave no output, so the next frame sent still covers the whole picture.</summary>
    bool _resetUnsent;

    /// <summary>H.264 heuristic: higher quality raises the bitrate, but it stays within a safe band.</summary>
    public static int Bitrate(int width, int height, int fps, int quality)
    {
        // Quality is clamped to 20..95 and maps linearly to a factor of 0.03..0.15. For example,
        // 1920×1080 at 30 fps and quality 95 gives 1920·1080·30·0.15 = 9,331,200, inside the
        // 300,000..40,000,000 clamp.
        var factor = 0.03 + (Math.Clamp(quality, 20, 95) - 20) / 75d * 0.12;
        return (int)Math.Clamp(width * (double)height * fps * factor, 300_000, 40_000_000);
    }

    public EncodedScreen? Encode(Bitmap frame, int fps, int quality, bool keyframe)
    {
        var width = frame.Width;
        var height = frame.Height;
        var length = width * height * 4;
        if (_current.Length != length) _current = new byte[length];
        ScreenCapture.CopyPixels(frame, _current);
        var settings = (width, height, fps, quality);
        // A change in size, rate or quality, or a requested keyframe, restarts both the diffing
        // and the encoder.
        var reset = _encoder is null || keyframe || settings != _settings || _previous.Length != length;
        // After a reset frame the encoder gave nothing for, the next frame still covers the whole picture.
        var whole = reset || _resetUnsent;
        bool[] tiles;
        if (whole)
        {
            tiles = TileEncoder.AllTiles(width, height);
            if (reset) _refiner.Reset(tiles.Length);
        }
        else tiles = TileDiff.FindDirty(_previous, _current, width, height, TileEncoder.TileSize);
        // With no changed tile the encoder is skipped, and only refined still tiles are sent if
        // the refiner has any due; otherwise nothing is sent.
        if (System.Array.IndexOf(tiles, true) < 0)
        {
            var stillTiles = _refiner.TakeDue();
            return stillTiles is null ? null : new EncodedScreen(FrameType.Sharpen,
                TileCodec.Encode(new TileFrame(width, height, DateTime.UtcNow.Ticks,
                    TileEncoder.EncodeRefined(frame, stillTiles))));
        }
        if (reset)
        {
            _encoder?.Dispose(); _encoder = null;
            _encoder = new H264Encoder(width, height, fps, Bitrate(width, height, fps, quality));
            _settings = settings;
        }
        (_previous, _current) = (_current, _previous);
        _refiner.Changed(tiles);
        var timestamp = Stopwatch.GetElapsedTime(_start).Ticks;
        // Duration is in 100 ns ticks, so 30 fps gives 333,333; Max keeps an fps of zero from
        // dividing by zero.
        var nal = _encoder!.Encode(_previous, timestamp, 10_000_000 / Math.Max(1, fps), out var isKey);
        if (nal.Length == 0)
        {
            // Nothing was sent, so the next delta is found against the last frame that was.
            if (reset) _resetUnsent = true;
            else (_previous, _current) = (_current, _previous);
            return null;
        }
        IReadOnlyList<TileRect> regions = whole ? new List<TileRect>() : TileDiff.Merge(tiles, width, height, TileEncoder.TileSize);
        _resetUnsent = false;
        return new EncodedScreen(FrameType.VideoDelta, VideoFrameCodec.Encode(
            new VideoFrame(width, height, DateTime.UtcNow.Ticks, isKey, nal, regions)));
    }

    public void Dispose() { _encoder?.Dispose(); _encoder = null; }
}
