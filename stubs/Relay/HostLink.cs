// Part of the stand-in for the relay server: one host online at the relay.
using System.Net.Security;
using System.Net.Sockets;
using Shared;

namespace Relay;

/// <summary>
/// One host online at the relay. While idle the relay may write to it (ping, policy, incoming);
/// once an <see cref="IncomingMessage"/> is out nothing else is written, because an accepting host
/// turns the connection into the end-to-end stream at once.
/// </summary>
sealed class HostLink(string id, string groupId, string name, TcpClient tcp, SslStream ssl)
{
    enum Phase { Idle, Offering, Session, Closed }

    readonly SemaphoreSlim _write = new(1, 1);
    readonly object _gate = new();
    Phase _phase;
    string? _offer;
    TaskCompletionSource<IncomingResponseMessage>? _answer;

    public string Id { get; } = id;
    public string GroupId { get; } = groupId;
    public string Name { get; } = name;
    public TcpClient Tcp { get; } = tcp;
    public SslStream Ssl { get; } = ssl;
    /// <summary>Completes when an accepted session's pipe has ended; the host's handler then closes.</summary>
    public TaskCompletionSource SessionEnded { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>Completes when the host's connection is gone.</summary>
    public TaskCompletionSource Closed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public bool InSession { get { lock (_gate) return _phase == Phase.Session; } }

    /// <summary>Lists the link and writes its greeting under the write lock, so no offer goes out before the greeting.</summary>
    public async Task OpenAsync(Action list, Func<Task> greet, CancellationToken ct)
    {
        await _write.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            list();
            await greet().ConfigureAwait(false);
        }
        finally { _write.Release(); }
    }

    /// <summary>Writes a message unless the link is past idle. Returns whether it went out.</summary>
    public async Task<bool> SendIdleAsync<T>(T message, CancellationToken ct)
    {
        await _write.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            lock (_gate) if (_phase != Phase.Idle) return false;
            await Frame.WriteJsonAsync(Ssl, message, ct).ConfigureAwait(false);
            return true;
        }
        finally { _write.Release(); }
    }

    /// <summary>Offers a session to an idle host; null when it is busy with another viewer.</summary>
    public async Task<Task<IncomingResponseMessage>?> OfferAsync(IncomingMessage incoming, CancellationToken ct)
    {
        await _write.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            TaskCompletionSource<IncomingResponseMessage> answer;
            lock (_gate)
            {
                if (_phase != Phase.Idle) return null;
                _phase = Phase.Offering;
                _offer = incoming.SessionId;
                _answer = answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            await Frame.WriteJsonAsync(Ssl, incoming, ct).ConfigureAwait(false);
            return answer.Task;
        }
        finally { _write.Release(); }
    }

    /// <summary>
    /// The host's answer, from its read loop. Returns false when the read loop must stop: the session
    /// was accepted (the stream now belongs to the pipe) or an answer came for an offer no longer open.
    /// </summary>
    public bool Answer(IncomingResponseMessage response)
    {
        TaskCompletionSource<IncomingResponseMessage>? answer;
        lock (_gate)
        {
            if (_phase != Phase.Offering || _offer != response.SessionId)
                return !response.Accepted; // a late accept started a handshake nobody will answer
            answer = _answer;
            _phase = response.Accepted ? Phase.Session : Phase.Idle;
            _offer = null;
            _answer = null;
        }
        answer!.TrySetResult(response);
        return !response.Accepted;
    }

    /// <summary>Takes back an unanswered offer (the viewer gave up or the host took too long).</summary>
    public void Withdraw(string sessionId)
    {
        bool open;
        lock (_gate) open = _phase == Phase.Offering && _offer == sessionId;
        // The host may still be deciding: it gets a fresh connection rather than a stale request.
        if (open) Close();
    }

    public void Close()
    {
        TaskCompletionSource<IncomingResponseMessage>? answer;
        lock (_gate)
        {
            _phase = Phase.Closed;
            answer = _answer;
            _answer = null;
        }
        answer?.TrySetException(new IOException("The device went offline."));
        try { Tcp.Close(); } catch { }
        Closed.TrySetResult();
    }
}
