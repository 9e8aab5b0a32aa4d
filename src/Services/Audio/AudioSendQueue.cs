using System.Threading.Channels;

namespace RemoteClient.Services.Audio;

/// <summary>
/// Short bounded queue for outgoing audio. It keeps freshness: under pressure
/// it drops the oldest packet. Enqueue never waits for the network; audio is best-effort.
/// </summary>
public sealed class AudioSendQueue
{
    readonly Channel<byte[]> _channel;
    long _dropped;

    /// <summary>
    /// Capacity must be at least 1. The default of 5 packets keeps latency short.
    /// </summary>
    public AudioSendQueue(int capacity = 5)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _channel = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(capacity)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true
        }, _ => Interlocked.Increment(ref _dropped));
    }

    public long Dropped => Interlocked.Read(ref _dropped);

    /// <summary>
    /// With DropOldest, a full queue still takes the write by evicting the oldest packet.
    /// </summary>
    public void Enqueue(byte[] payload) => _channel.Writer.TryWrite(payload);

    public async Task RunAsync(Func<byte[], CancellationToken, Task> write, CancellationToken ct)
    {
        try
        {
            // Drains everything queued before waiting again. Only cancellation of ct ends quietly,
            // and errors from write propagate.
            while (await _channel.Reader.WaitToReadAsync(ct))
            {
                while (_channel.Reader.TryRead(out var payload))
                    await write(payload, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }
}
