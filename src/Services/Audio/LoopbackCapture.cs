using System.Diagnostics;
using System.Runtime.InteropServices;
using Shared;

namespace RemoteClient.Services.Audio;

/// <summary>
/// WASAPI loopback capture of the default console render endpoint: what the host's speakers play.
/// It is polled from HostAudio's MTA thread, which also opens and disposes it. When the default
/// endpoint changes or disappears, Read throws AudioDeviceLostException and HostAudio reopens.
/// </summary>
public sealed class LoopbackCapture : IAudioSource
{
    // 200 ms shared buffer; HostAudio drains it every 10 ms.
    const long BufferDuration = 2_000_000; // 100 ns units
    static readonly long DeviceCheckInterval = Stopwatch.Frequency;
    IMMDeviceEnumerator? _enumerator;
    IMMDevice? _device;
    IAudioClient? _client;
    IAudioCaptureClient? _capture;
    readonly string _deviceId;
    readonly WaveSampleType _sampleType;
    long _nextDeviceCheck;
    // One device packet copied out, so the device buffer is released at once even when the
    // caller's buffer is smaller than the packet.
    float[] _pending = Array.Empty<float>();
    short[] _shorts = Array.Empty<short>();
    int _pendingStart, _pendingCount;

    public int SampleRate { get; }
    public int Channels { get; }
    public string Description { get; }

    LoopbackCapture(IMMDeviceEnumerator enumerator, IMMDevice device, IAudioClient client, IAudioCaptureClient capture,
        string deviceId, string description, WaveSampleType sampleType, int sampleRate, int channels)
    {
        _enumerator = enumerator;
        _device = device;
        _client = client;
        _capture = capture;
        _deviceId = deviceId;
        Description = description;
        _sampleType = sampleType;
        SampleRate = sampleRate;
        Channels = channels;
        _nextDeviceCheck = Stopwatch.GetTimestamp() + DeviceCheckInterval;
    }

    /// <summary>
    /// Opens and starts loopback capture on the current default render endpoint. Throws with a
    /// readable message when it cannot; never returns null.
    /// </summary>
    public static LoopbackCapture Open()
    {
        void Check(int hr, string step) { if (hr < 0) throw Failure(step, hr); }
        static Exception Failure(string step, int hr) => Wasapi.IsDeviceLost(hr)
            ? new AudioDeviceLostException(L.T("client.audio.deviceLost"), Marshal.GetExceptionForHR(hr))
            : new InvalidOperationException(L.T("client.audio.openFailed", ("step", step), ("code", $"0x{hr:X8}"),
                ("error", Marshal.GetExceptionForHR(hr)?.Message ?? "")));

        IMMDeviceEnumerator? enumerator = null;
        IMMDevice? device = null;
        IAudioClient? client = null;
        IAudioCaptureClient? capture = null;
        IntPtr formatPtr = IntPtr.Zero;
        try
        {
            try { enumerator = Wasapi.CreateEnumerator(); }
            catch (Exception ex) { throw Failure("CoCreateInstance(MMDeviceEnumerator)", ex.HResult); }

            int hr = enumerator.GetDefaultAudioEndpoint(Wasapi.EDataFlow.Render, Wasapi.ERole.Console, out device);
            // No speakers means nothing to capture; the same text as "not found".
            if (hr >= 0 && device is null) hr = Wasapi.E_NOTFOUND;
            Check(hr, "GetDefaultAudioEndpoint");

            Check(device!.GetId(out string deviceId), "IMMDevice.GetId");
            Check(device.Activate(Wasapi.IidAudioClient, Wasapi.CLSCTX_ALL, IntPtr.Zero, out object clientObj),
                "IMMDevice.Activate(IAudioClient)");
            client = (IAudioClient)clientObj;

            // Loopback runs in the render endpoint's mix format, usually 32-bit float.
            Check(client.GetMixFormat(out formatPtr), "IAudioClient.GetMixFormat");
            var format = Marshal.PtrToStructure<WaveFormatEx>(formatPtr);
            var sampleType = Wasapi.SampleType(formatPtr);
            int sampleBytes = sampleType == WaveSampleType.Float32 ? 4 : 2;
            string name = Wasapi.FriendlyName(device);
            string description = string.IsNullOrWhiteSpace(name) ? deviceId : name;
            if (sampleType == WaveSampleType.Unknown || format.Channels == 0 || format.SamplesPerSec <= 0
                || format.BlockAlign != format.Channels * sampleBytes)
                throw new InvalidOperationException(L.T("client.audio.unsupportedFormat",
                    ("device", description), ("format", Wasapi.Describe(formatPtr))));

            // Polled, not event driven: older systems signal no event for loopback streams.
            Check(client.Initialize(Wasapi.ShareModeShared, Wasapi.StreamFlagsLoopback, BufferDuration, 0, formatPtr,
                IntPtr.Zero), "IAudioClient.Initialize");
            Check(client.GetService(Wasapi.IidAudioCaptureClient, out object captureObj),
                "IAudioClient.GetService(IAudioCaptureClient)");
            capture = (IAudioCaptureClient)captureObj;
            Check(client.Start(), "IAudioClient.Start");

            var result = new LoopbackCapture(enumerator, device, client, capture, deviceId, description, sampleType,
                format.SamplesPerSec, format.Channels);
            // Ownership passes to the result; the finally releases only what a failed open acquired.
            enumerator = null; device = null; client = null; capture = null;
            return result;
        }
        finally
        {
            if (formatPtr != IntPtr.Zero) Marshal.FreeCoTaskMem(formatPtr);
            Wasapi.Release(capture);
            Wasapi.Release(client);
            Wasapi.Release(device);
            Wasapi.Release(enumerator);
        }
    }

    public int Read(float[] buffer)
    {
        ObjectDisposedException.ThrowIf(_capture is null, this);
        CheckDefaultDevice();
        if (_pendingCount == 0 && !FetchPacket()) return 0;
        // Whole frames only, so the converter never sees a split frame.
        int count = Math.Min(_pendingCount, buffer.Length - buffer.Length % Channels);
        Array.Copy(_pending, _pendingStart, buffer, 0, count);
        _pendingStart += count;
        _pendingCount -= count;
        return count;
    }

    /// <summary>Copies the next device packet into _pending; false when none is ready.</summary>
    bool FetchPacket()
    {
        Wasapi.ThrowIfFailed(_capture!.GetNextPacketSize(out int next));
        if (next == 0) return false;
        Wasapi.ThrowIfFailed(_capture.GetBuffer(out IntPtr data, out int frames, out int flags, out _, out _));
        try
        {
            int values = frames * Channels;
            if (_pending.Length < values) _pending = new float[values];
            if ((flags & Wasapi.BufferFlagsSilent) != 0 || data == IntPtr.Zero)
                Array.Clear(_pending, 0, values);
            else if (_sampleType == WaveSampleType.Float32)
                Marshal.Copy(data, _pending, 0, values);
            else
            {
                if (_shorts.Length < values) _shorts = new short[values];
                Marshal.Copy(data, _shorts, 0, values);
                for (int i = 0; i < values; i++) _pending[i] = _shorts[i] / 32768f;
            }
            _pendingStart = 0;
            _pendingCount = values;
        }
        finally
        {
            Wasapi.ThrowIfFailed(_capture.ReleaseBuffer(frames));
        }
        return true;
    }

    /// <summary>Follows the default speakers: a different or vanished default ends this capture.</summary>
    void CheckDefaultDevice()
    {
        long now = Stopwatch.GetTimestamp();
        if (now < _nextDeviceCheck) return;
        _nextDeviceCheck = now + DeviceCheckInterval;
        Wasapi.EnsureDefaultRender(_enumerator!, _deviceId);
    }

    public void Dispose()
    {
        // Stop failures are ignored in teardown; a second Dispose finds everything null.
        try { _client?.Stop(); }
        catch { }
        Wasapi.Release(_capture);
        Wasapi.Release(_client);
        Wasapi.Release(_device);
        Wasapi.Release(_enumerator);
        _capture = null; _client = null; _device = null; _enumerator = null;
    }
}
