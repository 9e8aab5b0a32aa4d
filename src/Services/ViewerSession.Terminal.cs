using System.Collections.Concurrent;
using Shared;

namespace RemoteClient.Services;

// The viewer's end of remote terminals: opens a shell on the host by id and relays its input,
// Ctrl+C and close; the host's replies come back as events carrying that id.
public sealed partial class ViewerSession
{
    /// <summary>Terminals asked for or running, by id.</summary>
    readonly ConcurrentDictionary<int, string> _terminals = new();
    int _nextTerminalId;

    /// <summary>(id, shell running on the host, error): the error is null when the shell started, else why it did not.</summary>
    public event Action<int, string?, string?>? TerminalOpened;

    /// <summary>(id, text) the shell wrote.</summary>
    public event Action<int, string>? TerminalOutput;

    /// <summary>(id, exit code) when the shell ended on the host.</summary>
    public event Action<int, int>? TerminalExited;

    /// <summary>
    /// Asks the host to start <paramref name="shell"/> ("cmd" or "powershell") and returns the
    /// terminal's id at once; the answer arrives as <see cref="TerminalOpened"/>, so subscribe first.
    /// </summary>
    public int OpenTerminal(string shell)
    {
        var id = Interlocked.Increment(ref _nextTerminalId);
        _terminals[id] = shell;
        _ = OpenTerminalAsync(id, shell);
        return id;
    }

    async Task OpenTerminalAsync(int id, string shell)
    {
        string error;
        if (_extrasClosed) error = L.T("client.terminal.sessionEnded");
        else
        {
            try
            {
                await SendJsonAsync(new TerminalOpenMessage(id, shell));
                return;
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException or InvalidOperationException)
            {
                error = L.T("client.terminal.sessionEnded");
            }
        }
        // CloseExtras may have cleared the id already; only CloseTerminal's removal goes unreported.
        if (_terminals.TryRemove(id, out _) || _extrasClosed) TerminalOpened?.Invoke(id, null, error);
    }

    /// <summary>Sends <paramref name="text"/> to the shell's input as typed (line ends included).</summary>
    public async Task SendTerminalInputAsync(int id, string text)
    {
        if (!_terminals.ContainsKey(id)) return;
        await SendJsonAsync(new TerminalInputMessage(id, text));
    }

    /// <summary>Ctrl+C for what runs in the shell.</summary>
    public void InterruptTerminal(int id)
    {
        if (_terminals.ContainsKey(id)) _ = SendTerminalSafeAsync(new TerminalInterruptMessage(id));
    }

    /// <summary>Ends the shell on the host; nothing more is reported for this id.</summary>
    public void CloseTerminal(int id)
    {
        if (_terminals.TryRemove(id, out _) && !_extrasClosed) _ = SendTerminalSafeAsync(new TerminalCloseMessage(id));
    }

    async Task SendTerminalSafeAsync<T>(T message)
    {
        try { await SendJsonAsync(message); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException or InvalidOperationException) { }
    }

    void HandleTerminalControl(string kind, byte[] payload)
    {
        switch (kind)
        {
            case "terminal-opened":
                var opened = Json.Deserialize<TerminalOpenedMessage>(payload);
                if (!_terminals.ContainsKey(opened.Id)) return;
                if (opened.Error != null || opened.ErrorKey != null)
                {
                    _terminals.TryRemove(opened.Id, out _);
                    TerminalOpened?.Invoke(opened.Id, null, L.Localize(opened.Error, opened.ErrorKey, opened.ErrorArgs));
                }
                else TerminalOpened?.Invoke(opened.Id, opened.Shell, null);
                break;
            case "terminal-output":
                var output = Json.Deserialize<TerminalOutputMessage>(payload);
                if (_terminals.ContainsKey(output.Id)) TerminalOutput?.Invoke(output.Id, output.Text);
                break;
            case "terminal-exited":
                var exited = Json.Deserialize<TerminalExitedMessage>(payload);
                if (_terminals.TryRemove(exited.Id, out _)) TerminalExited?.Invoke(exited.Id, exited.ExitCode);
                break;
        }
    }

    /// <summary>The session is over: the host ended every shell; windows learn it from <see cref="Ended"/>.</summary>
    void CloseTerminals() => _terminals.Clear();
}
