using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Shared;

namespace RemoteClient.Services;

/// <summary>
/// The host's end of the viewer's terminals: one shell per id with redirected input and output,
/// its output sent as "terminal-output" and its end as "terminal-exited". HostService has already
/// checked that terminals are allowed. Every shell ends with the session.
/// </summary>
public sealed class TerminalHost : IDisposable
{
    const uint CtrlCEvent = 0;

    /// <summary>Attaching to another console is process-wide, so interrupts take turns.</summary>
    static readonly object ConsoleGate = new();

    readonly SessionLink _link;
    readonly Action<string> _log;
    readonly CancellationToken _ct;
    readonly ConcurrentDictionary<int, Process> _shells = new();
    volatile bool _disposed;

    public TerminalHost(SessionLink link, Action<string> log, CancellationToken ct)
    {
        _link = link;
        _log = log;
        _ct = ct;
    }

    /// <summary>
    /// Starts the shell, answers "terminal-opened" and relays its output until it exits. Called
    /// without awaiting, so it reports every failure itself.
    /// </summary>
    public async Task OpenAsync(TerminalOpenMessage message)
    {
        var id = message.Id;
        Process? process = null;
        try
        {
            if (ShellStart(message.Shell) is not { } start)
            {
                await ReplyAsync(new TerminalOpenedMessage(id, null, null, null, null),
                    LocalizedText.Of("client.hostsvc.terminalUnknownShell", ("shell", message.Shell)));
                return;
            }
            process = new Process { StartInfo = start };
            if (_disposed || !_shells.TryAdd(id, process))
            {
                process.Dispose();
                return;
            }
            // Under the gate: a shell started while an interrupt ignores Ctrl+C would inherit that for good.
            try { lock (ConsoleGate) process.Start(); }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
            {
                _shells.TryRemove(new KeyValuePair<int, Process>(id, process));
                _log(L.T("client.hostsvc.log.terminalFailed", ("error", ex.Message)));
                await ReplyAsync(new TerminalOpenedMessage(id, null, null, null, null),
                    LocalizedText.Of("client.hostsvc.terminalFailed", ("error", ex.Message)));
                return;
            }
            // Dispose may have run between the add and the start.
            if (_disposed) Kill(process);
            var shell = Path.GetFileName(start.FileName);
            _log(L.T("client.hostsvc.log.terminalOpened", ("shell", shell)));
            await _link.WriteJsonAsync(new TerminalOpenedMessage(id, null, shell, null, null), _ct);

            await Task.WhenAll(RelayAsync(id, process.StandardOutput), RelayAsync(id, process.StandardError));
            await process.WaitForExitAsync(_ct);
            // Still listed: it ended on its own, not through Close or the session's end.
            if (_shells.TryRemove(new KeyValuePair<int, Process>(id, process)))
                await _link.WriteJsonAsync(new TerminalExitedMessage(id, process.ExitCode), _ct);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException or InvalidOperationException)
        {
            // The session ended; the shell goes with it.
        }
        finally
        {
            if (process != null)
            {
                if (_shells.TryRemove(new KeyValuePair<int, Process>(id, process))) Kill(process);
                process.Dispose();
            }
        }
    }

    Task ReplyAsync(TerminalOpenedMessage refused, LocalizedText error) =>
        _link.WriteJsonAsync(refused with { Error = error.Text, ErrorKey = error.Key, ErrorArgs = error.Args }, _ct);

    /// <summary>Sends what the shell writes to one of its streams, as it comes.</summary>
    async Task RelayAsync(int id, StreamReader reader)
    {
        var buffer = new char[4096];
        int read;
        while ((read = await reader.ReadAsync(buffer.AsMemory(), _ct)) > 0)
            await _link.WriteJsonAsync(new TerminalOutputMessage(id, new string(buffer, 0, read)), _ct);
    }

    public async Task InputAsync(TerminalInputMessage message)
    {
        if (!_shells.TryGetValue(message.Id, out var process)) return;
        try
        {
            await process.StandardInput.WriteAsync(message.Text.AsMemory(), _ct);
            await process.StandardInput.FlushAsync(_ct);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException or OperationCanceledException)
        {
            // The shell has exited; its exit notice is on the way.
        }
    }

    /// <summary>Ctrl+C to the shell and whatever it runs.</summary>
    public void Interrupt(int id)
    {
        if (!_shells.TryGetValue(id, out var process)) return;
        try
        {
            if (OperatingSystem.IsWindows()) SendCtrlC(process.Id);
            else kill(process.Id, SigInt);
        }
        catch (InvalidOperationException) { }
    }

    /// <summary>Ends the shell and everything it started; the viewer closed its window.</summary>
    public void Close(int id)
    {
        if (_shells.TryRemove(id, out var process)) Kill(process);
    }

    public void Dispose()
    {
        _disposed = true;
        foreach (var id in _shells.Keys) Close(id);
    }

    static void Kill(Process process)
    {
        try { process.Kill(entireProcessTree: true); }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException) { }
    }

    /// <summary>
    /// How a shell name starts: cmd from %ComSpec% with echo off (so it prints no prompts), Windows
    /// PowerShell reading commands from its input. Output is read in the console's OEM code page,
    /// which both write to a pipe. Null for a name that is neither.
    /// </summary>
    static ProcessStartInfo? ShellStart(string? shell)
    {
        string file, arguments;
        switch (shell)
        {
            case "cmd":
                file = Environment.GetEnvironmentVariable("ComSpec") is { Length: > 0 } comSpec
                    ? comSpec : Path.Combine(Environment.SystemDirectory, "cmd.exe");
                arguments = "/Q";
                break;
            case "powershell":
                var installed = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
                file = File.Exists(installed) ? installed : "powershell.exe";
                arguments = "-NoLogo -NoProfile -Command -";
                break;
            default:
                return null;
        }
        var encoding = ConsoleEncoding();
        return new ProcessStartInfo(file, arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = encoding,
            StandardOutputEncoding = encoding,
            StandardErrorEncoding = encoding,
            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        };
    }

    static Encoding ConsoleEncoding()
    {
        if (!OperatingSystem.IsWindows()) return new UTF8Encoding(false);
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        try { return Encoding.GetEncoding((int)GetOEMCP()); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { return new UTF8Encoding(false); }
    }

    /// <summary>
    /// A process can raise Ctrl+C only on its own console: attach to the shell's (hidden) one, raise
    /// it for every process there while ignoring it here, and detach again.
    /// </summary>
    static void SendCtrlC(int processId)
    {
        lock (ConsoleGate)
        {
            FreeConsole();
            if (!AttachConsole((uint)processId)) return;
            SetConsoleCtrlHandler(IntPtr.Zero, true);
            try { GenerateConsoleCtrlEvent(CtrlCEvent, 0); }
            finally
            {
                FreeConsole();
                // The event reaches the processes asynchronously; until then this one keeps ignoring it.
                Thread.Sleep(100);
                SetConsoleCtrlHandler(IntPtr.Zero, false);
            }
        }
    }

    const int SigInt = 2;

    [DllImport("kernel32.dll")] static extern uint GetOEMCP();
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool AttachConsole(uint processId);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool FreeConsole();
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool SetConsoleCtrlHandler(IntPtr handler, bool add);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool GenerateConsoleCtrlEvent(uint ctrlEvent, uint processGroupId);
    [DllImport("libc", SetLastError = true)] static extern int kill(int pid, int signal);
}
