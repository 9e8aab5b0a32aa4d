using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Channels;
using Relay;
using RemoteClient.Services;
using Shared;

namespace RemoteClient.Tests;

public sealed class EndToEndTests : IDisposable
{
    const string HostId = "11112222";
    const string ViewerId = "33334444";
    /// <summary>
    /// The cap used for every await that depends on the other side.
    /// </summary>
    static readonly TimeSpan Limit = TimeSpan.FromSeconds(30);

    // One group CA (ECDSA P-256) for all tests, made once.
    static readonly X509Certificate2 GroupCa = CertificateIssuer.CreateCa("Test group CA", TimeSpan.FromDays(1));
    /// <summary>
    /// Collects what each test creates, for disposal after that test.
    /// </summary>
    readonly List<IDisposable> _owned = [];

    public void Dispose()
    {
        foreach (var item in _owned) item.Dispose();
    }

    ClientIdentity Identity(string id, X509Certificate2? ca = null)
    {
        ca ??= GroupCa;
        var now = DateTimeOffset.UtcNow;
        // Each device certificate is valid from an hour ago to an hour ahead and names group-1 and
        // the given id.
        var certificate = CertificateIssuer.Issue(ca, "device " + id, CertificateUsage.Client, now.AddHours(-1), now.AddHours(1),
            CertificateIssuer.Extensions(CertKind.DeviceClient, "group-1", "Group", id));
        var identity = ClientIdentity.FromCertificate(certificate, X509CertificateLoader.LoadCertificate(ca.RawData), "test");
        _owned.Add(identity);
        return identity;
    }

    /// <summary>Two connected loopback TCP streams, standing in for the relay's pipe.</summary>
    async Task<(NetworkStream A, NetworkStream B)> PairAsync()
    {
        // Port 0 gives a free port. The listener is disposed on return, but the two connected
        // clients stay in _owned.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        // The accept is started before the connect and awaited after it, so neither call waits on
        // the other.
        var accept = listener.AcceptTcpClientAsync();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = await accept;
        _owned.Add(client);
        _owned.Add(server);
        return (client.GetStream(), server.GetStream());
    }

    async Task<(EndToEndSession Host, EndToEndSession Viewer)> EstablishAsync(Stream hostSide, Stream viewerSide,
        string sessionId = "session-1")
    {
        // Both handshakes must run at once, since each side waits for the other's messages. The
        // host is the initiator, and each side names the id it expects from its peer.
        var host = EndToEnd.EstablishAsync(hostSide, Identity(HostId), initiator: true, sessionId, ViewerId, CancellationToken.None);
        var viewer = EndToEnd.EstablishAsync(viewerSide, Identity(ViewerId), initiator: false, sessionId, HostId, CancellationToken.None);
        // Both tasks are started before either is awaited.
        return (await host.WaitAsync(Limit), await viewer.WaitAsync(Limit));
    }

    [Fact]
    public async Task BothEndsAgreeOnTheCodeAndCarryFramesBothWays()
    {
        var (a, b) = await PairAsync();
        var (host, viewer) = await EstablishAsync(a, b);
        // Both ends derive the same code, written as two groups of four digits.
        Assert.Equal(host.VerificationCode, viewer.VerificationCode);
        Assert.Matches(@"^\d{4} \d{4}$", host.VerificationCode);
        // The viewer sees the host's certificate, and its id is the host's.
        Assert.Equal(HostId, Certificates.Describe(viewer.PeerCertificate).Id);

        using var hostLink = new SessionLink(host.Stream);
        using var viewerLink = new SessionLink(viewer.Stream);
        // The random 200,000-byte payload makes the comparison check every byte of a large frame.
        var big = new byte[200_000];
        Random.Shared.NextBytes(big);
        await hostLink.WriteAsync(FrameType.Screen, big, CancellationToken.None);
        // The viewer writes before reading, so both directions are in flight together.
        await viewerLink.WriteJsonAsync(new SelectMonitorMessage(1), CancellationToken.None);
        var (type, payload) = await viewerLink.ReadAsync(CancellationToken.None).WaitAsync(Limit);
        Assert.Equal(FrameType.Screen, type);
        Assert.Equal(big, payload);
        (type, payload) = await hostLink.ReadAsync(CancellationToken.None).WaitAsync(Limit);
        // The viewer's JSON message arrives with its kind, "select-monitor", readable without full
        // parsing.
        Assert.Equal("select-monitor", Frame.PeekKind(payload));

        // Fresh keys per session: the same two devices get another code in another session.
        var (c, d) = await PairAsync();
        // A new session id between the same two devices gives a different code.
        var (again, _) = await EstablishAsync(c, d, "session-2");
        Assert.NotEqual(host.VerificationCode, again.VerificationCode);
    }

    /// <summary>
    /// In each row one thing is wrong: the viewer's CA, the viewer's session id, or the viewer id
    /// the host expects. Each is enough to make the host fail.
    /// </summary>
    [Theory]
    [InlineData("ca")]
    [InlineData("session")]
    [InlineData("peer")]
    public async Task AWrongPeerFailsTheHandshake(string wrong)
    {
        var (a, b) = await PairAsync();
        using var otherCa = wrong == "ca" ? CertificateIssuer.CreateCa("Other CA", TimeSpan.FromDays(1)) : null;
        var viewerIdentity = Identity(ViewerId, otherCa);
        var host = EndToEnd.EstablishAsync(a, Identity(HostId), initiator: true, "session-1",
            wrong == "peer" ? "55556666" : ViewerId, CancellationToken.None);
        var viewer = EndToEnd.EstablishAsync(b, viewerIdentity, initiator: false,
            wrong == "session" ? "session-X" : "session-1", HostId, CancellationToken.None);
        await Assert.ThrowsAsync<EndToEndException>(() => host.WaitAsync(Limit));
        // The host hangs up on failure, as HostService does; the viewer then fails too.
        a.Dispose();
        // Any exception is accepted for the viewer, since it fails on the closed stream rather
        // than on a check of its own.
        await Assert.ThrowsAnyAsync<Exception>(() => viewer.WaitAsync(Limit));
    }

    [Fact]
    public async Task ATamperedFrameIsRefused()
    {
        var (a, b) = await PairAsync();
        // Only the host's writes pass through the tampering stream.
        var tamper = new TamperStream(a);
        var (host, viewer) = await EstablishAsync(tamper, b);
        using var hostLink = new SessionLink(host.Stream);
        using var viewerLink = new SessionLink(viewer.Stream);
        await hostLink.WriteAsync(FrameType.Input, [1, 2, 3], CancellationToken.None);
        // Set after the first frame, so only the next write through the stream has its last byte
        // flipped.
        tamper.FlipNext = true;
        await hostLink.WriteAsync(FrameType.Input, [4, 5, 6], CancellationToken.None);
        // The untouched frame arrives, and the altered one is refused with InvalidDataException.
        Assert.Equal([1, 2, 3], (await viewerLink.ReadAsync(CancellationToken.None).WaitAsync(Limit)).Payload);
        await Assert.ThrowsAsync<InvalidDataException>(() => viewerLink.ReadAsync(CancellationToken.None).WaitAsync(Limit));
    }

    [Fact]
    public async Task TheLinkMovesToADirectTcpPathKeepingFrameOrder()
    {
        var (a, b) = await PairAsync();
        var (host, viewer) = await EstablishAsync(a, b);
        using var hostLink = new SessionLink(host.Stream);
        using var viewerLink = new SessionLink(viewer.Stream);
        using var cts = new CancellationTokenSource(Limit);
        // Only the TCP transport is allowed for the direct path.
        var options = new DirectOptions(true, null!, null, DirectTransports.Tcp);
        // These channels hand the direct-* control messages from each read loop to the
        // DirectConnection call on the same side.
        var hostMessages = Channel.CreateUnbounded<byte[]>();
        var viewerMessages = Channel.CreateUnbounded<byte[]>();

        // Each side numbers its frames and keeps sending until 50 have gone out after its switch; -1 ends.
        async Task<(int SwitchedAt, string Path)> WriteLoop(SessionLink link)
        {
            // written counts frames sent; switchedAt stays -1 until the path changes.
            int written = 0, switchedAt = -1;
            string path = "";
            // The handler may run on another thread, so written is read with Volatile and updated
            // with Volatile below.
            link.PathChanged += p => { switchedAt = Volatile.Read(ref written); path = p; };
            // Before the switch the loop has no end of its own; after it, the loop stops once 50
            // more frames have gone out. If the switch is switchedAt = 12, frames 0 to 61 are
            // sent.
            while (switchedAt < 0 || written < switchedAt + 50)
            {
                await link.WriteAsync(FrameType.Tunnel, BitConverter.GetBytes(written), cts.Token);
                Volatile.Write(ref written, written + 1);
                await Task.Delay(2, cts.Token);
            }
            // A frame holding -1 tells the reader to stop.
            await link.WriteAsync(FrameType.Tunnel, BitConverter.GetBytes(-1), cts.Token);
            return (switchedAt, path);
        }
        // Reads as the sessions do: direct-* control messages go to the upgrade.
        async Task<List<int>> ReadLoop(SessionLink link, ChannelWriter<byte[]> direct)
        {
            var got = new List<int>();
            while (true)
            {
                var (type, payload) = await link.ReadAsync(cts.Token);
                // Control frames whose kind starts with "direct-" go to the upgrade. Any other
                // payload is a frame number, and a negative number ends the loop.
                if (type == FrameType.Control && Frame.PeekKind(payload).StartsWith("direct-")) direct.TryWrite(payload);
                else if (BitConverter.ToInt32(payload) is var n && n >= 0) got.Add(n);
                else return got;
            }
        }

        var hostWrites = WriteLoop(hostLink);
        var viewerWrites = WriteLoop(viewerLink);
        var atViewer = ReadLoop(viewerLink, viewerMessages.Writer);
        var atHost = ReadLoop(hostLink, hostMessages.Writer);
        // Both sides of the upgrade run while the write and read loops keep going.
        await Task.WhenAll(
            DirectConnection.HostAsync(hostLink, host, options, hostMessages.Reader, _ => { }, cts.Token),
            DirectConnection.ViewerAsync(viewerLink, viewer, options, viewerMessages.Reader, _ => { }, cts.Token));
        var (hostSwitchedAt, hostPath) = await hostWrites;
        var (viewerSwitchedAt, viewerPath) = await viewerWrites;

        Assert.True(hostLink.IsDirect && viewerLink.IsDirect);
        Assert.Contains("TCP", hostPath);
        Assert.Contains("TCP", viewerPath);
        // The link's description is the path reported to PathChanged.
        Assert.Equal(hostLink.Description, hostPath);
        // Frames went out on both sides of each switch and arrived complete and in order.
        Assert.True(hostSwitchedAt > 0 && viewerSwitchedAt > 0);
        // The viewer got exactly 0 up to the host's switch point plus 49, with nothing lost,
        // doubled or reordered across the switch.
        Assert.Equal(Enumerable.Range(0, hostSwitchedAt + 50), await atViewer);
        Assert.Equal(Enumerable.Range(0, viewerSwitchedAt + 50), await atHost);

        // With the relay gone, frames still flow: they take the direct path.
        a.Dispose();
        b.Dispose();
        // Both relay streams are closed now, so this frame can arrive only over the direct path.
        await hostLink.WriteAsync(FrameType.Tunnel, BitConverter.GetBytes(7), cts.Token);
        Assert.Equal(7, BitConverter.ToInt32((await viewerLink.ReadAsync(cts.Token)).Payload));
    }

    [Fact]
    public async Task WhenTheViewerDoesNotGoDirectTheSessionStaysOnTheRelay()
    {
        var (a, b) = await PairAsync();
        var (host, viewer) = await EstablishAsync(a, b);
        using var hostLink = new SessionLink(host.Stream);
        using var viewerLink = new SessionLink(viewer.Stream);
        var changed = false;
        hostLink.PathChanged += _ => changed = true;
        var hostLog = new List<string>();
        var hostMessages = Channel.CreateUnbounded<byte[]>();
        var viewerMessages = Channel.CreateUnbounded<byte[]>();
        // The host offers direct TCP with true, but the viewer's options pass false, so the viewer
        // does not go direct.
        var hostSide = DirectConnection.HostAsync(hostLink, host, new DirectOptions(true, null!, null, DirectTransports.Tcp),
            hostMessages.Reader, hostLog.Add, CancellationToken.None);
        var viewerSide = DirectConnection.ViewerAsync(viewerLink, viewer, new DirectOptions(false, null!, null, DirectTransports.All),
            viewerMessages.Reader, _ => { }, CancellationToken.None);

        // With no read loops running, the test carries each control message to the other side by
        // hand: first the host's offer.
        var offer = await viewerLink.ReadAsync(CancellationToken.None).WaitAsync(Limit);
        Assert.Equal("direct-punch", Frame.PeekKind(offer.Payload));
        viewerMessages.Writer.TryWrite(offer.Payload);
        // Then the viewer's answer goes back to the host.
        var result = await hostLink.ReadAsync(CancellationToken.None).WaitAsync(Limit);
        Assert.Equal("direct-result", Frame.PeekKind(result.Payload));
        hostMessages.Writer.TryWrite(result.Payload);
        await Task.WhenAll(hostSide, viewerSide).WaitAsync(Limit);

        // Neither link switched, and the host still describes its link as going through the relay.
        Assert.False(changed || hostLink.IsDirect || viewerLink.IsDirect);
        Assert.Equal(L.T("client.link.relay"), hostLink.Description);
        // The host logs exactly one line about the attempt.
        Assert.Single(hostLog);
        // The session still carries frames over the relay streams.
        await hostLink.WriteAsync(FrameType.Cursor, [9], CancellationToken.None);
        Assert.Equal([9], (await viewerLink.ReadAsync(CancellationToken.None).WaitAsync(Limit)).Payload);
    }

    [Fact]
    public async Task TheRelaysStunAnswerGivesTheOutsideAddress()
    {
        var folder = Directory.CreateTempSubdirectory("e2e-stun");
        try
        {
            // A relay of its own in a temp folder, removed in the finally block.
            var store = Relay.RelayStore.Create(folder.FullName, "Relay CA", "127.0.0.1");
            await using var relay = new Relay.RelayServer(store, "127.0.0.1", 0);
            relay.Start();
            // The STUN server is found from the relay's host and port.
            var server = await DirectConnection.ResolveStunServerAsync(null, "127.0.0.1", relay.Port, CancellationToken.None);
            Assert.NotNull(server);
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            var mapped = await Stun.QueryAsync(socket, server, CancellationToken.None).WaitAsync(Limit);
            // On loopback there is no address translation, so the mapped address is the socket's
            // own endpoint.
            Assert.Equal(socket.LocalEndPoint, mapped);
        }
        finally { folder.Delete(true); }
    }

    /// <summary>Passes writes through, flipping the last byte of the one after <see cref="FlipNext"/> is set.</summary>
    sealed class TamperStream(Stream inner) : Stream
    {
        /// <summary>
        /// Cleared by the write that it affects, so each setting tampers with one write only.
        /// </summary>
        public bool FlipNext;
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) => inner.ReadAsync(buffer, ct);
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
        {
            if (!FlipNext) return inner.WriteAsync(buffer, ct);
            FlipNext = false;
            var copy = buffer.ToArray();
            // A copy is changed, so the caller's buffer keeps its bytes; only the lowest bit of
            // the last byte flips.
            copy[^1] ^= 0x01;
            return inner.WriteAsync(copy, ct);
        }
        /// <summary>
        /// Synchronous writes go through WriteAsync, so tampering applies to them as well.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer.AsMemory(offset, count)).AsTask().Wait();
        public override Task FlushAsync(CancellationToken ct) => inner.FlushAsync(ct);
        public override void Flush() => inner.Flush();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
