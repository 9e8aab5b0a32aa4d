using System.Runtime.InteropServices;
using static RemoteClient.Services.Video.MediaFoundation;

namespace RemoteClient.Services.Video;

/// <summary>
/// H.264 encoder over the synchronous Microsoft H.264 encoder transform of Media Foundation.
/// Baseline profile and low-latency mode: one picture in, one Annex-B packet out, which
/// <see cref="VideoStream"/> relies on to keep its regions with their picture. A new encoder
/// starts with a keyframe.
/// </summary>
public sealed class H264Encoder : IDisposable
{
    private readonly IMFTransform _transform;
    private readonly int _width, _height;
    // The transform takes even sizes; an odd edge is repeated into the padding.
    private readonly int _codedWidth, _codedHeight;
    private readonly int _frameBytes;
    private bool _providesSamples;
    private int _outputSize;
    private byte[]? _sequenceHeader;
    private bool _disposed;

    public H264Encoder(int width, int height, int fps, int bitrate)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        _width = width;
        _height = height;
        _codedWidth = (width + 1) & ~1;
        _codedHeight = (height + 1) & ~1;
        _frameBytes = _codedWidth * _codedHeight * 3 / 2;

        _transform = CreateTransform(ClsidH264Encoder);
        try
        {
            SetLowLatency(_transform);
            // The encoder wants its output type before its input type.
            var output = VideoType(FormatH264, _codedWidth, _codedHeight, Math.Max(1, fps));
            try
            {
                Marshal.ThrowExceptionForHR(output.SetUINT32(MF_MT_AVG_BITRATE, (uint)Math.Max(1, bitrate)));
                Marshal.ThrowExceptionForHR(output.SetUINT32(MF_MT_MPEG2_PROFILE, ProfileBaseline));
                Marshal.ThrowExceptionForHR(_transform.SetOutputType(0, output, 0));
            }
            finally { Release(output); }

            var input = VideoType(FormatNV12, _codedWidth, _codedHeight, Math.Max(1, fps));
            try { Marshal.ThrowExceptionForHR(_transform.SetInputType(0, input, 0)); }
            finally { Release(input); }

            ReadOutputInfo();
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
    /// Encodes one BGRA picture (width × height × 4). <paramref name="timestamp"/> and
    /// <paramref name="duration"/> are in 100-ns units. Returns the Annex-B packet, or an empty
    /// array when the transform gave nothing back for this picture.
    /// </summary>
    public byte[] Encode(byte[] bgra, long timestamp, long duration, out bool keyframe)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        keyframe = false;
        if (bgra.Length < _width * _height * 4) throw new ArgumentException(null, nameof(bgra));

        var output = new List<byte[]>();
        var sample = CreateSample(_frameBytes, out var buffer);
        try
        {
            Marshal.ThrowExceptionForHR(buffer.Lock(out var data, out _, out _));
            try { BgraToNv12(bgra, data); }
            finally { buffer.Unlock(); }
            Marshal.ThrowExceptionForHR(buffer.SetCurrentLength((uint)_frameBytes));
            Marshal.ThrowExceptionForHR(sample.SetSampleTime(timestamp));
            Marshal.ThrowExceptionForHR(sample.SetSampleDuration(duration));

            var hr = _transform.ProcessInput(0, sample, 0);
            if (hr == MF_E_NOTACCEPTING)
            {
                // Output still waiting must be taken before the transform accepts more.
                keyframe |= Drain(output);
                hr = _transform.ProcessInput(0, sample, 0);
            }
            Marshal.ThrowExceptionForHR(hr);
        }
        finally
        {
            Release(buffer);
            Release(sample);
        }
        keyframe |= Drain(output);

        var packet = output.Count == 1 ? output[0] : output.SelectMany(p => p).ToArray();
        // Some encoders keep SPS/PPS in the media type only; a keyframe must carry them so a
        // fresh decoder can start on it.
        if (keyframe && packet.Length > 0 && _sequenceHeader is { Length: > 0 } header && !HasSequenceHeader(packet))
            packet = [.. header, .. packet];
        return packet;
    }

    /// <summary>Takes every packet the transform has ready. Returns whether one was a keyframe.</summary>
    private bool Drain(List<byte[]> output)
    {
        var keyframe = false;
        while (true)
        {
            var hr = ProcessOutput(_transform, _providesSamples, _outputSize, out var sample);
            if (hr == MF_E_TRANSFORM_NEED_MORE_INPUT) return keyframe;
            if (hr == MF_E_TRANSFORM_STREAM_CHANGE)
            {
                // The transform chose new output details: take its first offer and go on.
                Marshal.ThrowExceptionForHR(_transform.GetOutputAvailableType(0, 0, out var type));
                try { Marshal.ThrowExceptionForHR(_transform.SetOutputType(0, type, 0)); }
                finally { Release(type); }
                ReadOutputInfo();
                continue;
            }
            Marshal.ThrowExceptionForHR(hr);
            if (sample is null) return keyframe;
            try
            {
                keyframe |= IsCleanPoint(sample);
                output.Add(ReadSample(sample));
            }
            finally { Release(sample); }
        }
    }

    private void ReadOutputInfo()
    {
        Marshal.ThrowExceptionForHR(_transform.GetOutputStreamInfo(0, out var info));
        _providesSamples = (info.Flags & (MFT_OUTPUT_STREAM_PROVIDES_SAMPLES | MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES)) != 0;
        // A compressed picture is never larger than the raw one; the transform may not say.
        _outputSize = info.Size > 0 ? (int)info.Size : _frameBytes;

        if (_transform.GetOutputCurrentType(0, out var current) < 0 || current is null) return;
        try
        {
            if (current.GetBlobSize(MF_MT_MPEG_SEQUENCE_HEADER, out var size) < 0 || size == 0) return;
            var header = new byte[size];
            if (current.GetBlob(MF_MT_MPEG_SEQUENCE_HEADER, header, size, out var written) >= 0)
                _sequenceHeader = header[..(int)written];
        }
        finally { Release(current); }
    }

    /// <summary>True when the packet holds an SPS NAL unit (type 7) after a start code.</summary>
    private static bool HasSequenceHeader(byte[] packet)
    {
        for (var i = 0; i + 3 < packet.Length; i++)
        {
            if (packet[i] == 0 && packet[i + 1] == 0 && packet[i + 2] == 1 && (packet[i + 3] & 0x1F) == 7)
                return true;
        }
        return false;
    }

    /// <summary>BT.601 limited-range BGRA → NV12 (Y plane, then interleaved U/V at half size).</summary>
    private unsafe void BgraToNv12(byte[] bgra, IntPtr target)
    {
        var y = (byte*)target;
        var uv = y + _codedWidth * _codedHeight;
        fixed (byte* source = bgra)
        {
            for (var row = 0; row < _codedHeight; row++)
            {
                var sourceRow = source + Math.Min(row, _height - 1) * _width * 4;
                var yRow = y + row * _codedWidth;
                for (var col = 0; col < _codedWidth; col++)
                {
                    var p = sourceRow + Math.Min(col, _width - 1) * 4;
                    yRow[col] = (byte)(((66 * p[2] + 129 * p[1] + 25 * p[0] + 128) >> 8) + 16);
                }
            }
            for (var row = 0; row < _codedHeight / 2; row++)
            {
                var uvRow = uv + row * _codedWidth;
                var top = source + Math.Min(row * 2, _height - 1) * _width * 4;
                var bottom = source + Math.Min(row * 2 + 1, _height - 1) * _width * 4;
                for (var col = 0; col < _codedWidth / 2; col++)
                {
                    var left = Math.Min(col * 2, _width - 1) * 4;
                    var right = Math.Min(col * 2 + 1, _width - 1) * 4;
                    // The average of the 2×2 block.
                    var b = (top[left] + top[right] + bottom[left] + bottom[right] + 2) >> 2;
                    var g = (top[left + 1] + top[right + 1] + bottom[left + 1] + bottom[right + 1] + 2) >> 2;
                    var r = (top[left + 2] + top[right + 2] + bottom[left + 2] + bottom[right + 2] + 2) >> 2;
                    uvRow[col * 2] = (byte)(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);
                    uvRow[col * 2 + 1] = (byte)(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);
                }
            }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _transform.ProcessMessage(MFT_MESSAGE_COMMAND_FLUSH, IntPtr.Zero); } catch (COMException) { }
        Release(_transform);
    }
}
