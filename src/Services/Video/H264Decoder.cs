using System.Runtime.InteropServices;
using static RemoteClient.Services.Video.MediaFoundation;

namespace RemoteClient.Services.Video;

/// <summary>
/// H.264 decoder over the Microsoft H.264 decoder transform of Media Foundation, in low-latency
/// mode so each packet gives its picture back at once. Pictures come out as NV12 and are turned
/// into BGRA.
/// </summary>
public sealed class H264Decoder : IDisposable
{
    private readonly IMFTransform _transform;
    private bool _providesSamples;
    private int _outputSize;
    private int _frameWidth, _frameHeight, _stride;
    private bool _disposed;

    public H264Decoder()
    {
        _transform = CreateTransform(ClsidH264Decoder);
        try
        {
            SetLowLatency(_transform);
            var input = VideoType(FormatH264, 0, 0, 0);
            try { Marshal.ThrowExceptionForHR(_transform.SetInputType(0, input, 0)); }
            finally { Release(input); }
            // Until the first picture the decoder may not offer NV12 yet; the stream change then
            // chooses it.
            SelectOutput();
            Marshal.ThrowExceptionForHR(_transform.ProcessMessage(MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, IntPtr.Zero));
            Marshal.ThrowExceptionForHR(_transform.ProcessMessage(MFT_MESSAGE_NOTIFY_START_OF_STREAM, IntPtr.Zero));
        }
        catch
        {
            Release(_transform);
            throw;
        }
    }

    /// <summary>
    /// Decodes one packet into <paramref name="bgra"/> (width × height × 4). Returns false when no
    /// picture came out or it could not be decoded; <paramref name="bgra"/> is then unchanged.
    /// </summary>
    public bool Decode(byte[] packet, long ticks, int width, int height, byte[] bgra)
    {
        if (_disposed || packet.Length == 0 || bgra.Length < width * height * 4) return false;
        try
        {
            var decoded = false;
            var sample = CreateSample(packet.Length, out var buffer);
            try
            {
                Marshal.ThrowExceptionForHR(buffer.Lock(out var data, out _, out _));
                try { Marshal.Copy(packet, 0, data, packet.Length); }
                finally { buffer.Unlock(); }
                Marshal.ThrowExceptionForHR(buffer.SetCurrentLength((uint)packet.Length));
                Marshal.ThrowExceptionForHR(sample.SetSampleTime(ticks));

                var hr = _transform.ProcessInput(0, sample, 0);
                if (hr == MF_E_NOTACCEPTING)
                {
                    decoded |= Drain(width, height, bgra);
                    hr = _transform.ProcessInput(0, sample, 0);
                }
                if (hr < 0) return false;
            }
            finally
            {
                Release(buffer);
                Release(sample);
            }
            return Drain(width, height, bgra) | decoded;
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>Takes every picture the decoder has ready; the last one ends up in bgra.</summary>
    private bool Drain(int width, int height, byte[] bgra)
    {
        var any = false;
        while (true)
        {
            var hr = ProcessOutput(_transform, _providesSamples, _outputSize, out var sample);
            if (hr == MF_E_TRANSFORM_NEED_MORE_INPUT) return any;
            if (hr == MF_E_TRANSFORM_STREAM_CHANGE)
            {
                if (!SelectOutput()) return any;
                continue;
            }
            if (hr < 0 || sample is null) return any;
            try
            {
                var nv12 = ReadSample(sample);
                any |= Nv12ToBgra(nv12, width, height, bgra);
            }
            finally { Release(sample); }
        }
    }

    /// <summary>Chooses NV12 output and reads its layout. False when it is not offered (yet).</summary>
    private bool SelectOutput()
    {
        for (uint i = 0; ; i++)
        {
            var hr = _transform.GetOutputAvailableType(0, i, out var type);
            if (hr < 0 || type is null) return false;
            try
            {
                if (type.GetGUID(MF_MT_SUBTYPE, out var subtype) < 0 || subtype != FormatNV12) continue;
                Marshal.ThrowExceptionForHR(_transform.SetOutputType(0, type, 0));
                if (type.GetUINT64(MF_MT_FRAME_SIZE, out var size) >= 0)
                    (_frameWidth, _frameHeight) = Unpack(size);
                _stride = type.GetUINT32(MF_MT_DEFAULT_STRIDE, out var stride) >= 0 && (int)stride > 0
                    ? (int)stride : _frameWidth;
                Marshal.ThrowExceptionForHR(_transform.GetOutputStreamInfo(0, out var info));
                _providesSamples = (info.Flags & (MFT_OUTPUT_STREAM_PROVIDES_SAMPLES | MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES)) != 0;
                _outputSize = info.Size > 0 ? (int)info.Size : Math.Max(1, _stride * _frameHeight * 3 / 2);
                return true;
            }
            finally { Release(type); }
        }
    }

    /// <summary>BT.601 limited-range NV12 → BGRA, the top-left width × height of the picture.
    /// The plane height comes from the buffer, which may be padded (1080 → 1088).</summary>
    private unsafe bool Nv12ToBgra(byte[] nv12, int width, int height, byte[] bgra)
    {
        var stride = _stride > 0 ? _stride : width;
        var planeHeight = nv12.Length * 2 / (stride * 3);
        var rows = Math.Min(height, Math.Min(planeHeight, _frameHeight > 0 ? _frameHeight : planeHeight));
        var cols = Math.Min(width, stride);
        if (rows <= 0 || cols <= 0) return false;
        fixed (byte* source = nv12)
        fixed (byte* target = bgra)
        {
            var uvPlane = source + stride * planeHeight;
            for (var row = 0; row < rows; row++)
            {
                var yRow = source + row * stride;
                var uvRow = uvPlane + (row / 2) * stride;
                var outRow = target + row * width * 4;
                for (var col = 0; col < cols; col++)
                {
                    var c = yRow[col] - 16;
                    var d = uvRow[col & ~1] - 128;
                    var e = uvRow[(col & ~1) + 1] - 128;
                    var o = outRow + col * 4;
                    o[0] = Clamp((298 * c + 516 * d + 128) >> 8);
                    o[1] = Clamp((298 * c - 100 * d - 208 * e + 128) >> 8);
                    o[2] = Clamp((298 * c + 409 * e + 128) >> 8);
                    o[3] = 255;
                }
            }
        }
        return true;
    }

    private static byte Clamp(int value) => (byte)Math.Clamp(value, 0, 255);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _transform.ProcessMessage(MFT_MESSAGE_COMMAND_FLUSH, IntPtr.Zero); } catch (COMException) { }
        Release(_transform);
    }
}
