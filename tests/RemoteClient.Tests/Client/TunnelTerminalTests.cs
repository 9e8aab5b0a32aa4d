/*
 * Tests port forwarding and remote terminals between a ViewerSession and the host components it
 * talks to over a real socket link pair. HostSide plays the host: its read loop hands tunnel,
 * file-chunk and JSON control frames to TunnelMux, TerminalHost and HostFileTransfer, and answers
 * refused tunnels and terminals with the host's localized errors. The forwarding tests connect
 * real TCP clients to the viewer's local port and an echo server behind the host, checking byte
 * counts, flow control past one window, half-close, stop and refusal. The terminal tests point
 * ComSpec at a small sh script so "cmd" runs a real shell on Unix-like systems.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using RemoteClient.Services;
using Shared;

namespace RemoteClient.Tests.Client;

/// <summary>
/// The host's end of a session for these tests: the viewer's frames go to the project's
/// TunnelMux, TerminalHost and HostFileTransfer the way HostService's input loop routes them, and
/// tunnels open in its order (dial, Register, "opened", Start).
/// </summary>
internal sealed class HostSide : IDisposable
{
    /// <summary>
    /// Owns the socket pair under both links; disposed last, after everything that reads or writes
    /// through it.
    /// </summary>
    readonly IDisposable _sockets;
    readonly SessionLink _link;
    /// <summary>
    /// Cancelled in Dispose to end the read loop and the host components, which all take this
    /// token.
    /// </summary>
    readonly CancellationTokenSource _cts = new();
    readonly bool _allowTunnels, _allowTerminal;
    public TunnelMux Tunnels { get; }
    public TerminalHost Terminals { get; }
    public HostFileTransfer Files { get; }
    public ViewerSession Viewer { get; }

    HostSide(SessionLink host, SessionLink viewer, IDisposable sockets, bool allowFiles, bool allowTunnels, bool allowTerminal)
    {
        _sockets = sockets;
        _allowTunnels = allowTunnels;
        _allowTerminal = allowTerminal;
        _link = host;
        Tunnels = new TunnelMux(_link, _cts.Token);
        Terminals = new TerminalHost(_link, _ => { }, _cts.Token);
        // HostFileTransfer writes only through this delegate onto the host link, and the
        // allowFiles flag decides whether it serves requests at all.
        Files = new HostFileTransfer((type, payload, ct) => _link.WriteAsync(type, payload, ct), allowFiles, _cts.Token);
        Viewer = new ViewerSession(viewer);
        // Both read loops run in the background for the object's lifetime; their tasks are not
        // awaited, and they end when the links close or the token is cancelled.
        _ = Viewer.RunAsync(CancellationToken.None);
        _ = LoopAsync(_cts.Token);
    }

    public static async Task<HostSide> StartAsync(bool allowFiles = true, bool allowTunnels = true, bool allowTerminal = true)
    {
        // LinkPairAsync returns two connected SessionLinks and the disposable that owns their
        // sockets.
        var (host, viewer, sockets) = await ViewerSessionTests.LinkPairAsync();
        return new HostSide(host, viewer, sockets, allowFiles, allowTunnels, allowTerminal);
    }

    async Task LoopAsync(CancellationToken ct)
    {
        try
        {
            while (true)
            {
                var (type, payload) = await _link.ReadAsync(ct);
                if (type == FrameType.Tunnel) Tunnels.HandleData(payload);
                else if (type == FrameType.FileChunk) Files.HandleChunk(payload);
                else if (type != FrameType.Control) continue;
                var kind = Frame.PeekKind(payload);
                // When the viewer ends the session the host stops reading, so later viewer
                // requests get no answer from this side.
                if (kind == "session-end") return;
                // File messages are awaited in the loop, so the host handles them in arrival order
                // before reading the next frame.
                if (kind.StartsWith("file-")) await Files.HandleJsonAsync(kind, payload, ct);
                else if (kind == "tunnel-open") _ = OpenTunnelAsync(Json.Deserialize<TunnelOpenMessage>(payload), ct);
                else if (kind == "tunnel-ack") Tunnels.HandleAck(Json.Deserialize<TunnelAckMessage>(payload));
                else if (kind == "tunnel-close") Tunnels.HandleClose(Json.Deserialize<TunnelCloseMessage>(payload));
                else if (kind == "terminal-open")
                {
                    var open = Json.Deserialize<TerminalOpenMessage>(payload);
                    if (_allowTerminal) _ = Terminals.OpenAsync(open);
                    else
                    {
                        // A refused terminal is answered with an opened message that has no shell
                        // and carries the error text with its key and arguments.
                        var refused = LocalizedText.Of("client.hostsvc.terminalNotAllowed");
                        await _link.WriteJsonAsync(new TerminalOpenedMessage(open.Id, refused.Text, null, refused.Key, refused.Args), ct);
                    }
                }
                else if (kind == "terminal-input") await Terminals.InputAsync(Json.Deserialize<TerminalInputMessage>(payload));
                else if (kind == "terminal-interrupt") Terminals.Interrupt(Json.Deserialize<TerminalInterruptMessage>(payload).Id);
                else if (kind == "terminal-close") Terminals.Close(Json.Deserialize<TerminalCloseMessage>(payload).Id);
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException) { }
    }

    async Task OpenTunnelAsync(TunnelOpenMessage message, CancellationToken ct)
    {
        LocalizedText? refused = null;
        // Created before the check so both refusal paths can dispose it the same way.
        var tcp = new TcpClient();
        if (!_allowTunnels) refused = LocalizedText.Of("client.hostsvc.tunnelNotAllowed");
        else
        {
            try { await tcp.ConnectAsync(message.Host, message.Port, ct); }
            catch (SocketException e)
            {
                // The error names the target as host:port and the socket error code, which the
                // refused-forward test compares against the localized text.
                refused = LocalizedText.Of("client.hostsvc.tunnelConnectFailed",
                    ("target", $"{message.Host}:{message.Port}"), ("error", e.SocketErrorCode));
            }
        }
        if (refused != null)
        {
            // A refused connection was never registered with the mux, so it is disposed here.
            tcp.Dispose();
            await _link.WriteJsonAsync(new TunnelOpenedMessage(message.Id, refused.Text, refused.Key, refused.Args), ct);
            return;
        }
        // Registered before "opened" is sent, so viewer data that follows the reply finds the
        // tunnel; started only after, so no host data reaches the viewer ahead of the reply.
        Tunnels.Register(message.Id, tcp);
        await _link.WriteJsonAsync(new TunnelOpenedMessage(message.Id, null, null, null), ct);
        Tunnels.Start(message.Id);
    }

    /// <summary>
    /// Polls every 20 ms and throws TimeoutException after 15 seconds; a condition already true
    /// returns at once without waiting.
    /// </summary>
    public static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException();
            await Task.Delay(20);
        }
    }

    public void Dispose()
    {
        // The viewer goes first so its session ends before the host side is cancelled and its
        // components and links are torn down.
        Viewer.Dispose();
        _cts.Cancel();
        Tunnels.Dispose();
        Terminals.Dispose();
        Files.Dispose();
        _link.Dispose();
        _sockets.Dispose();
    }
}

public sealed class TunnelTerminalTests
{
    /// <summary>
    /// Accepts on an OS-chosen loopback port until the listener is stopped, which makes the accept
    /// throw and ends the loop.
    /// </summary>
    static TcpListener EchoServer()
    {
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await server.AcceptTcpClientAsync(); } catch { return; }
                _ = Task.Run(async () =>
                {
                    // Copying a stream to itself sends back every byte read until the client's
                    // FIN, then the using closes the socket.
                    using (client) await client.GetStream().CopyToAsync(client.GetStream());
                });
            }
        });
        return server;
    }

    [Fact]
    public async Task ForwardCarriesBytesBothWaysThroughTheHostsMuxAndCounts()
    {
        using var echo = EchoServer();
        using var host = await HostSide.StartAsync();
        var changes = 0;
        host.Viewer.ForwardsChanged += () => Interlocked.Increment(ref changes);
        // A local port of 0 lets the viewer bind a free one, exposed as forward.LocalPort.
        var forward = host.Viewer.StartForward(0, "127.0.0.1", ((IPEndPoint)echo.LocalEndpoint).Port);
        Assert.NotEqual(0, forward.LocalPort);

        // More than the flow-control window, so acks must keep it moving.
        var data = new byte[3 * TunnelPipe.Window + 123];
        Random.Shared.NextBytes(data);
        using (var client = new TcpClient())
        {
            await client.ConnectAsync(IPAddress.Loopback, forward.LocalPort);
            var stream = client.GetStream();
            var back = new byte[data.Length];
            // Reading runs alongside the write; writing everything first could stall once the
            // socket buffers and the tunnel window fill.
            var reading = Task.Run(async () => await stream.ReadExactlyAsync(back));
            await stream.WriteAsync(data);
            await reading.WaitAsync(TimeSpan.FromSeconds(20));
            Assert.Equal(data, back);
            // While the client is still connected, exactly one tunnel is active.
            Assert.Equal(1, forward.Active);
            // The local end's FIN travels through; the echo server closes and so does the tunnel.
            client.Client.Shutdown(SocketShutdown.Send);
            // A read of zero bytes is the end of stream, showing the close travelled back from the
            // echo server through the tunnel.
            Assert.Equal(0, await stream.ReadAsync(new byte[1]).AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
        }
        await HostSide.Until(() => forward.Active == 0);
        Assert.Equal(1, forward.Total);
        // Tunnel counters count payload bytes only: both directions equal the data length.
        Assert.Equal(data.Length, host.Viewer.TunnelBytesSent);
        Assert.Equal(data.Length, host.Viewer.TunnelBytesReceived);
        Assert.True(changes >= 3);  // started, opened, closed

        using (var second = new TcpClient())
        {
            await second.ConnectAsync(IPAddress.Loopback, forward.LocalPort);
            await second.GetStream().WriteAsync(new byte[] { 7 });
            // A second connection through the same forward opens a new tunnel, raising Total to 2.
            Assert.Equal(7, (await ReadOneAsync(second)));
            Assert.Equal(2, forward.Total);
            // Stopping the forward closes its tunnels and its port.
            host.Viewer.StopForward(forward);
            // -1 covers both an orderly close and a reset, as ReadOneAsync maps either to -1.
            Assert.Equal(-1, await ReadOneAsync(second));
        }
        // After StopForward the local listener is gone, so connecting to its port fails.
        await Assert.ThrowsAnyAsync<SocketException>(() => new TcpClient().ConnectAsync(IPAddress.Loopback, forward.LocalPort));
    }

    /// <summary>
    /// Returns the byte read, or -1 for end of stream or a reset; a read longer than 10 seconds
    /// throws TimeoutException.
    /// </summary>
    static async Task<int> ReadOneAsync(TcpClient client)
    {
        var one = new byte[1];
        try
        {
            var read = await client.GetStream().ReadAsync(one).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
            return read == 0 ? -1 : one[0];
        }
        catch (IOException) { return -1; }
    }

    [Fact]
    public async Task ForwardRefusedByTheHostReportsTheHostsReason()
    {
        // A port nothing listens on.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        // Binding to port 0 and stopping at once gives a port that was free a moment ago, so the
        // host's dial is expected to be refused.
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();

        using (var host = await HostSide.StartAsync())
        {
            var forward = host.Viewer.StartForward(0, "127.0.0.1", port);
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, forward.LocalPort);
            // The viewer accepts the local connection, then closes it when the host reports the
            // tunnel could not open.
            Assert.Equal(-1, await ReadOneAsync(client));
            await HostSide.Until(() => forward.Active == 0 && forward.LastError != null);
            Assert.Equal(L.T("client.hostsvc.tunnelConnectFailed", ("target", $"127.0.0.1:{port}"), ("error", SocketError.ConnectionRefused)),
                forward.LastError);
            Assert.Equal(1, forward.Total);
        }

        using (var host = await HostSide.StartAsync(allowTunnels: false))
        {
            var forward = host.Viewer.StartForward(0, "127.0.0.1", port);
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, forward.LocalPort);
            // With tunnels not allowed the host refuses before dialing, so no tunnel is left
            // active.
            await HostSide.Until(() => forward.LastError != null);
            Assert.Equal(L.T("client.hostsvc.tunnelNotAllowed"), forward.LastError);
            // Once refused, further forwards fail at once as TunnelWindow expects.
            var refused = Assert.Throws<RemoteException>(() => host.Viewer.StartForward(0, "127.0.0.1", port));
            Assert.Equal("client.hostsvc.tunnelNotAllowed", refused.Key);
        }
    }

    [Fact]
    public async Task StartForwardLocalPortInUseThrowsSocketExceptionAndAfterTheEndRemoteException()
    {
        var busy = new TcpListener(IPAddress.Loopback, 0);
        busy.Start();
        try
        {
            using var host = await HostSide.StartAsync();
            // Binding the forward's local port happens inside StartForward, so a taken port fails
            // synchronously with the socket's own exception.
            Assert.Throws<SocketException>(() => host.Viewer.StartForward(((IPEndPoint)busy.LocalEndpoint).Port, "localhost", 80));
            // The session ends shortly after Dispose; from then on forwards are refused.
            host.Viewer.Dispose();
            await HostSide.Until(() =>
            {
                // Each forward that still starts is stopped again, so only the first one refused
                // with RemoteException ends the poll.
                try { host.Viewer.StopForward(host.Viewer.StartForward(0, "localhost", 80)); return false; }
                catch (RemoteException) { return true; }
            });
        }
        finally { busy.Stop(); }
    }

    /// <summary>cmd is found through %ComSpec%; here a script that runs sh stands in for it.</summary>
    static string ShellScript()
    {
        // The script runs sh with -s, so it reads commands from the terminal input sent by the
        // viewer.
        var script = Path.Combine(Path.GetTempPath(), "terminal-shell-" + Guid.NewGuid().ToString("N") + ".sh");
        File.WriteAllText(script, "#!/bin/sh\nexec /bin/sh -s\n");
        // Only the owner may read, write and run it, which is enough for the test process to start
        // it.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return script;
    }

    sealed class TerminalEvents
    {
        /// <summary>
        /// Viewer events are raised on the session's own thread, so each list and the output are
        /// changed under a lock on this object.
        /// </summary>
        public readonly List<(int Id, string? Shell, string? Error)> Opened = new();
        public readonly StringBuilder Output = new();
        public readonly List<(int Id, int Code)> Exited = new();

        public TerminalEvents(ViewerSession viewer)
        {
            viewer.TerminalOpened += (id, shell, error) => { lock (this) Opened.Add((id, shell, error)); };
            viewer.TerminalOutput += (_, text) => { lock (this) Output.Append(text); };
            viewer.TerminalExited += (id, code) => { lock (this) Exited.Add((id, code)); };
        }

        public string Text { get { lock (this) return Output.ToString(); } }
    }

    [Fact]
    public async Task TerminalOpensRelaysInputAndOutputInterruptsAndCloses()
    {
        // The test needs /bin/sh and /proc, so it returns early on Windows or where sh is missing.
        if (OperatingSystem.IsWindows() || !File.Exists("/bin/sh")) return;
        var script = ShellScript();
        // ComSpec is process-wide, so "cmd" now starts the script; the finally block clears it
        // again.
        Environment.SetEnvironmentVariable("ComSpec", script);
        try
        {
            using var host = await HostSide.StartAsync();
            var events = new TerminalEvents(host.Viewer);
            var id = host.Viewer.OpenTerminal("cmd");
            await HostSide.Until(() => events.Opened.Count == 1);
            // The opened event reports the started file's name, here the script's, and no error.
            Assert.Equal((id, Path.GetFileName(script), (string?)null), events.Opened[0]);

            // The trap makes SIGINT print a marker instead of ending the shell; the echo prints 42
            // and the shell's own process id.
            await host.Viewer.SendTerminalInputAsync(id, "trap 'echo got-int' INT; echo $((6*7)) $$\n");
            await HostSide.Until(() => Regex.IsMatch(events.Text, @"^42 \d+\n"));
            // For output "42 1234\n" the second token is 1234, the pid later watched in /proc.
            var pid = int.Parse(events.Text.Split(' ', '\n')[1]);

            // sh runs its trap before the next command it reads.
            host.Viewer.InterruptTerminal(id);
            await host.Viewer.SendTerminalInputAsync(id, "echo after\n");
            await HostSide.Until(() => events.Text.Contains("after"));
            // The interrupt reaches the shell before "after" is read, so the trap's output comes
            // directly before it.
            Assert.Contains("got-int\nafter", events.Text);

            // Closing ends the shell on the host, and nothing more comes for the id.
            host.Viewer.CloseTerminal(id);
            // The shell is over once its /proc entry is gone or its state shows zombie, since
            // reaping may not have happened yet.
            await HostSide.Until(() => !File.Exists($"/proc/{pid}/status") || File.ReadAllText($"/proc/{pid}/status").Contains("zombie"));
            // A terminal closed by the viewer raises no exit event.
            Assert.Empty(events.Exited);

            // A shell that exits on its own reports its code.
            var second = host.Viewer.OpenTerminal("cmd");
            await HostSide.Until(() => events.Opened.Count == 2);
            await host.Viewer.SendTerminalInputAsync(second, "exit 3\n");
            await HostSide.Until(() => events.Exited.Count == 1);
            // A shell that ends by itself reports its exit status with its own id.
            Assert.Equal((second, 3), events.Exited[0]);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ComSpec", null);
            File.Delete(script);
        }
    }

    [Theory]
    [InlineData("refused")]
    [InlineData("unknown-shell")]
    [InlineData("cannot-start")]
    public async Task TerminalRefusedOrFailingReportsWhy(string why)
    {
        // A unique path that is never created, so starting "cmd" through ComSpec must fail.
        var missing = Path.Combine(Path.GetTempPath(), "terminal-no-such-shell-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("ComSpec", missing);
        try
        {
            using var host = await HostSide.StartAsync(allowTerminal: why != "refused");
            var events = new TerminalEvents(host.Viewer);
            // "bash" tests a shell name the host does not know; the other two cases ask for "cmd".
            var id = host.Viewer.OpenTerminal(why == "unknown-shell" ? "bash" : "cmd");
            await HostSide.Until(() => events.Opened.Count == 1);
            var (openedId, shell, error) = events.Opened[0];
            Assert.Equal(id, openedId);
            Assert.Null(shell);
            if (why == "refused") Assert.Equal(L.T("client.hostsvc.terminalNotAllowed"), error);
            else if (why == "unknown-shell") Assert.Equal(L.T("client.hostsvc.terminalUnknownShell", ("shell", "bash")), error);
            else Assert.StartsWith(L.T("client.hostsvc.terminalFailed", ("error", "")), error);

            // After the end nothing opens.
            host.Viewer.Dispose();
            // After Dispose, OpenTerminal still hands out an id, and the viewer itself reports the
            // sessionEnded error for it without a shell.
            var late = host.Viewer.OpenTerminal("cmd");
            await HostSide.Until(() => events.Opened.Count == 2);
            Assert.Equal((late, (string?)null, L.T("client.terminal.sessionEnded")), events.Opened[1]);
        }
        finally { Environment.SetEnvironmentVariable("ComSpec", null); }
    }
}
