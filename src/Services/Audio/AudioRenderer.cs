/*
 * Plays float audio on the default Windows render endpoint through WASAPI shared mode, with all
 * COM work on one dedicated MTA thread. TryOpen starts that thread, which opens an Output and
 * reports the outcome through a TaskCompletionSource; the caller then hands a fill callback to
 * Start, which releases the thread into its loop. Each wake from the device event, or a 200 ms
 * timeout, calls Pump, which asks fill for as many interleaved samples as the buffer has free and
 * writes them in the device's sample type. An Output that throws, including on a default-device
 * change, is disposed and reopened after a one-second pause. Dispose sets _stop and joins the
 * thread.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using Shared;

namespace RemoteClient.Services.Audio;

public sealed class AudioRenderer : IDisposable
{
    /// <summary>
    /// If Output.Open has not reported within this time, TryOpen disposes the renderer and returns
    /// null.
    /// </summary>
    static readonly TimeSpan OpenTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// This is the pause between reopen attempts; it is spent waiting on _stop, so Dispose cuts it
    /// short.
    /// </summary>
    static readonly TimeSpan ReopenDelay = TimeSpan.FromSeconds(1);
    static readonly TimeSpan JoinTimeout = TimeSpan.FromSeconds(2);
    // 40 ms shared buffer; pump writes as soon as the event fires.
    // Shared-mode periodicity is 0, the buffer size comes from IAudioClient::GetBufferSize.
    const long BufferDuration = 400_000; // 100 ns units
    readonly Thread _thread;
    /// <summary>
    /// WASAPI signals this event through SetEventHandle when buffer space frees up; because it
    /// auto-resets, each signal wakes one Pump.
    /// </summary>
    readonly AutoResetEvent _ready = new(false);
    readonly ManualResetEvent _start = new(false);
    /// <summary>
    /// Manual reset, so every later wait in Run sees the stop even after a first wait has consumed
    /// it.
    /// </summary>
    readonly ManualResetEvent _stop = new(false);
    TaskCompletionSource<bool>? _opened;
    Func<Span<float>, int>? _fill;
    /// <summary>
    /// These are written on the playback thread and read from other threads, hence volatile.
    /// </summary>
    volatile int _sampleRate, _channels;
    int _disposed;

    public int SampleRate => _sampleRate;
    public int Channels => _channels;

    AudioRenderer()
    {
        _thread = new(Run) { IsBackground = true, Name = "ARA audio playback" };
        // MTA, because the COM objects are created and used only on this thread.
        _thread.SetApartmentState(ApartmentState.MTA);
    }

    public static bool IsOutputAvailable
    {
        get
        {
            IMMDeviceEnumerator? enumerator = null;
            IMMDevice? device = null;
            try
            {
                enumerator = Wasapi.CreateEnumerator();
                // A failing HRESULT, a null device or any exception all report false, and both
                // objects are released in finally.
                return enumerator.GetDefaultAudioEndpoint(Wasapi.EDataFlow.Render, Wasapi.ERole.Console, out device) >= 0 && device is not null;
            }
            catch { return false; }
            finally { Wasapi.Release(device); Wasapi.Release(enumerator); }
        }
    }

    public static AudioRenderer? TryOpen()
    {
        var renderer = new AudioRenderer();
        // Asynchronous continuations keep TrySetResult on the playback thread from running waiter
        // continuations inline.
        var opened = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        renderer._opened = opened;
        renderer._thread.Start();
        if (opened.Task.Wait(OpenTimeout) && opened.Task.Result)
            return renderer;
        renderer.Dispose();
        return null;
    }

    /// <summary>
    /// Starts playback of the already created IAudioClient. All COM calls stay on the playback thread.
    /// fill receives interleaved floats in the device format and returns the number of samples written.
    /// </summary>
    public void Start(Func<Span<float>, int> fill)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // The compare-exchange makes Start single-use; a second call throws, whoever makes it.
        if (Interlocked.CompareExchange(ref _fill, fill, null) is not null)
            throw new InvalidOperationException("Renderer już działa.");
        _start.Set();
    }

    void Run()
    {
        Output? output = null;
        try
        {
            // On an open failure, the method reports false and exits; the TrySetResult in finally
            // is then a no-op.
            try { output = Output.Open(_ready); }
            catch (Exception)
            {
                _opened!.TrySetResult(false);
                return;
            }
            _sampleRate = output.SampleRate;
            _channels = output.Channels;
            _opened!.TrySetResult(true);

            // Index 1 is _stop, so a Dispose that comes before Start ends the thread without
            // playing anything.
            if (WaitHandle.WaitAny(new WaitHandle[] { _start, _stop }) == 1) return;

            // Safe to read without a lock: Start stores _fill before it sets _start.
            var fill = _fill!;
            while (true)
            {
                if (output is null)
                {
                    // Reached only after a failure; a failed reopen continues here, so attempts
                    // repeat once per second until stopped.
                    if (_stop.WaitOne(ReopenDelay)) return;
                    try
                    {
                        output = Output.Open(_ready);
                        // The new device may have a different format; AudioPlayer.Fill compares
                        // these values on every call.
                        _sampleRate = output.SampleRate;
                        _channels = output.Channels;
                    }
                    catch (Exception) { continue; }
                }

                try
                {
                    // Output.Start pumps once before starting the client, so playback begins with
                    // a filled buffer; a reopened Output is not yet started.
                    if (!output.Started) output.Start(fill);
                    // The 200 ms timeout keeps Pump, and with it the default-device check, running
                    // even if device events stop.
                    if (WaitHandle.WaitAny(new WaitHandle[] { _ready, _stop }, 200) == 1) return;
                    output.Pump(fill);
                }
                catch (Exception)
                {
                    // Any failure, including a changed default device, drops this Output; the next
                    // pass reopens it after ReopenDelay.
                    output.Dispose();
                    output = null;
                }
            }
        }
        finally
        {
            output?.Dispose();
            // This covers any exit before the first report; once a result is set, it is a no-op.
            _opened?.TrySetResult(false);
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try { _stop.Set(); }
        catch (ObjectDisposedException) { }
        bool stopped = true;
        // A Dispose called on the playback thread itself, for example from inside fill, skips the
        // join, which could never finish.
        if (_thread.IsAlive && Thread.CurrentThread != _thread)
            stopped = _thread.Join(JoinTimeout);
        // The events are disposed only once the thread has ended; after a join timeout they stay
        // alive because the thread may still wait on them.
        if (stopped && !_thread.IsAlive)
        {
            _ready.Dispose();
            _start.Dispose();
            _stop.Dispose();
        }
    }

    sealed class Output : IDisposable
    {
        /// <summary>
        /// The default device is checked at most once per second, measured in Stopwatch ticks.
        /// </summary>
        static readonly long DeviceCheckInterval = Stopwatch.Frequency;
        IMMDeviceEnumerator? _enumerator;
        IMMDevice? _device;
        IAudioClient? _client;
        IAudioRenderClient? _render;
        readonly string _deviceId;
        readonly WaveSampleType _sampleType;
        readonly int _bufferFrames;
        long _nextDeviceCheck;
        public int SampleRate { get; }
        public int Channels { get; }
        public bool Started { get; private set; }
        /// <summary>
        /// Scratch buffers grow to the largest request seen and are then reused.
        /// </summary>
        float[] _samples = Array.Empty<float>();
        short[] _shorts = Array.Empty<short>();

        Output(IMMDeviceEnumerator enumerator, IMMDevice device, IAudioClient client, IAudioRenderClient render,
            string deviceId, WaveSampleType sampleType, int sampleRate, int channels, int bufferFrames)
        {
            _enumerator = enumerator;
            _device = device;
            _client = client;
            _render = render;
            _deviceId = deviceId;
            _sampleType = sampleType;
            SampleRate = sampleRate;
            Channels = channels;
            _bufferFrames = bufferFrames;
            _nextDeviceCheck = Stopwatch.GetTimestamp() + DeviceCheckInterval;
        }

        public static Output Open(AutoResetEvent ready)
        {
            // Any negative HRESULT becomes an exception that names the failing step and its code.
            void Check(int hr, string step) { if (hr < 0) throw Failure(step, hr); }
            static InvalidOperationException Failure(string step, int hr) =>
                new(L.T("client.audio.openFailed", ("step", step), ("code", $"0x{hr:X8}"),
                    ("error", Marshal.GetExceptionForHR(hr)?.Message ?? "")));

            IMMDeviceEnumerator? enumerator = null;
            IMMDevice? device = null;
            IAudioClient? client = null;
            IAudioRenderClient? render = null;
            IntPtr formatPtr = IntPtr.Zero;
            try
            {
                try { enumerator = Wasapi.CreateEnumerator(); }
                catch (Exception ex) { throw Failure("CoCreateInstance(MMDeviceEnumerator)", ex.HResult); }

                int hr = enumerator.GetDefaultAudioEndpoint(Wasapi.EDataFlow.Render, Wasapi.ERole.Console, out device);
                // A missing endpoint gets its own message instead of an HRESULT failure.
                if (hr == Wasapi.E_NOTFOUND || (hr >= 0 && device is null))
                    throw new InvalidOperationException(L.T("client.viewer.audioNoDevice"));
                Check(hr, "GetDefaultAudioEndpoint");

                Check(device.GetId(out string deviceId), "IMMDevice.GetId");
                Check(device.Activate(Wasapi.IidAudioClient, Wasapi.CLSCTX_ALL, IntPtr.Zero, out object clientObj), "IMMDevice.Activate(IAudioClient)");
                client = (IAudioClient)clientObj;

                Check(client.GetMixFormat(out formatPtr), "IAudioClient.GetMixFormat");
                var format = Marshal.PtrToStructure<WaveFormatEx>(formatPtr);
                var sampleType = Wasapi.SampleType(formatPtr);
                // Only Float32 counts as 4 bytes; every other known type is written as 16-bit
                // integers.
                int sampleBytes = sampleType == WaveSampleType.Float32 ? 4 : 2;

                // Pump can write only these layouts, so BlockAlign must equal channels times
                // sample bytes; for example, stereo Float32 needs 8.
                if (sampleType == WaveSampleType.Unknown || format.Channels == 0 || format.SamplesPerSec <= 0
                    || format.BlockAlign != format.Channels * sampleBytes)
                {
                    string name = Wasapi.FriendlyName(device);
                    throw new InvalidOperationException(L.T("client.audio.unsupportedFormat",
                        ("device", string.IsNullOrWhiteSpace(name) ? deviceId : name), ("format", Wasapi.Describe(formatPtr))));
                }

                Check(client.Initialize(Wasapi.ShareModeShared, Wasapi.StreamFlagsEventCallback,
                    BufferDuration, 0, formatPtr, IntPtr.Zero), "IAudioClient.Initialize");
                Check(client.SetEventHandle(ready.SafeWaitHandle.DangerousGetHandle()), "IAudioClient.SetEventHandle");
                // The granted buffer size can differ from BufferDuration; Pump works from this
                // value.
                Check(client.GetBufferSize(out int bufferFrames), "IAudioClient.GetBufferSize");

                Check(client.GetService(Wasapi.IidAudioRenderClient, out object renderObj), "IAudioClient.GetService(IAudioRenderClient)");
                render = (IAudioRenderClient)renderObj;

                var output = new Output(enumerator, device, client, render, deviceId, sampleType,
                    format.SamplesPerSec, format.Channels, bufferFrames);
                // Clearing the locals hands ownership to the Output, so the finally block releases
                // only what a failed open left behind.
                enumerator = null; device = null; client = null; render = null;
                return output;
            }
            finally
            {
                // The mix format is always freed, since PtrToStructure has already copied it and
                // Initialize has used it.
                if (formatPtr != IntPtr.Zero) Marshal.FreeCoTaskMem(formatPtr);
                Wasapi.Release(render);
                Wasapi.Release(client);
                Wasapi.Release(device);
                Wasapi.Release(enumerator);
            }
        }

        public void Start(Func<Span<float>, int> fill)
        {
            Pump(fill);
            Wasapi.ThrowIfFailed(_client!.Start());
            Started = true;
        }

        public void Pump(Func<Span<float>, int> fill)
        {
            CheckDefaultDevice();
            Wasapi.ThrowIfFailed(_client!.GetCurrentPadding(out int padding));
            // Free frames are the buffer size minus padding. For example, with a 1920-frame buffer
            // and 1440 queued, 480 frames (960 floats in stereo) are requested.
            int frames = _bufferFrames - padding;
            if (frames <= 0) return;
            int needed = frames * Channels;
            if (_samples.Length < needed) _samples = new float[needed];
            var span = _samples.AsSpan(0, needed);
            int produced;
            // The fill result is clamped to the request, and an exception counts as zero produced;
            // the unfilled tail is then zeroed.
            try { produced = Math.Clamp(fill(span), 0, needed); }
            catch (Exception) { produced = 0; }
            span[produced..].Clear();
            Wasapi.ThrowIfFailed(_render!.GetBuffer(frames, out IntPtr data));
            if (_sampleType == WaveSampleType.Float32)
                Marshal.Copy(_samples, 0, data, needed);
            else
            {
                if (_shorts.Length < needed) _shorts = new short[needed];
                for (int i = 0; i < needed; i++)
                    _shorts[i] = (short)Math.Round(Math.Clamp(_samples[i], -1f, 1f) * short.MaxValue);
                Marshal.Copy(_shorts, 0, data, needed);
            }
            // When fill produced nothing, the buffer is released with the silent flag.
            Wasapi.ThrowIfFailed(_render.ReleaseBuffer(frames, produced == 0 ? Wasapi.BufferFlagsSilent : 0));
        }

        void CheckDefaultDevice()
        {
            long now = Stopwatch.GetTimestamp();
            if (now < _nextDeviceCheck) return;
            _nextDeviceCheck = now + DeviceCheckInterval;
            // A vanished or different default endpoint ends this output, and Run reopens on the
            // current default.
            Wasapi.EnsureDefaultRender(_enumerator!, _deviceId);
        }

        public void Dispose()
        {
            // A failing Stop is ignored, so the COM objects below are still released.
            try { if (Started) _client?.Stop(); }
            catch { }
            Wasapi.Release(_render);
            Wasapi.Release(_client);
            Wasapi.Release(_device);
            Wasapi.Release(_enumerator);
            _render = null; _client = null; _device = null; _enumerator = null;
            Started = false;
        }
    }
}
