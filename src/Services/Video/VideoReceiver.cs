/*
 * Decodes each H.264 frame into a reused BGRA buffer, then copies the listed regions onto the
 * canvas.
 */
using System.Drawing.Imaging;

namespace RemoteClient.Services.Video;

public sealed class VideoReceiver : IDisposable
{
    H264Decoder? _decoder;
    byte[] _bgra = [];

    /// <summary>Decodes and draws the regions named by the sender. No frame: false, not a partial state.</summary>
    public bool Apply(VideoFrame frame, ScreenCanvas canvas)
    {
        // A keyframe, or any first frame, replaces the decoder so decoding restarts there.
        if (frame.Keyframe || _decoder is null)
        {
            _decoder?.Dispose();
            _decoder = new H264Decoder();
        }
        var length = frame.Width * frame.Height * 4;
        // Four bytes per pixel; reallocated only when the size changes.
        if (_bgra.Length != length) _bgra = new byte[length];
        if (!_decoder.Decode(frame.Packet, frame.Ticks, frame.Width, frame.Height, _bgra))
            return false;
        canvas.ApplyRegions(_bgra, frame.Width, frame.Height, frame.Regions);
        return true;
    }

    public void Dispose() { _decoder?.Dispose(); _decoder = null; }
}
