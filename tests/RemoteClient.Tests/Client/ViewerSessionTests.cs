/*
 * Tests the viewer side of a remote session over a real loopback TCP pair. A host-side SessionLink
 * writes screen info, a full picture, a tile update and a cursor, and the test checks the
 * session's events, canvas pixels and timestamps. It then reads back what the session sent:
 * acknowledgements, stream settings, input and the session end. Other tests cover screenshot
 * replies matched by id, a single end when the host closes, FrameWindow flow control, and how
 * ScreenCanvas applies regions and tiles. A fake decoder lets canvas pixels be checked without
 * real codecs, and every wait has a ten-second limit so a hang fails the test instead of blocking
 * it.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using RemoteClient.Services;
using RemoteClient.Services.Video;
using Shared;

namespace RemoteClient.Tests.Client;

public sealed class ViewerSessionTests
{
    /// <summary>A tile "image" for tests: three bytes (width, height, grey value) decoded into
    /// BGRA, so the canvas logic runs without the Windows imaging codecs.</summary>
    private static (byte[] Bgra, int Width, int Height) FakeDecode(byte[] image)
    {
        // Width × height × 4 bytes, all set to the grey value, so every channel of every pixel,
        // alpha included, carries it; for example [4, 2, 200] gives 32 bytes of 200.
        var bgra = new byte[image[0] * image[1] * 4];
        Array.Fill(bgra, image[2]);
        return (bgra, image[0], image[1]);
    }

    /// <summary>
    /// Returns the first byte of pixel (x, y) in a fresh snapshot; with a 64-wide canvas, pixel (8,
    /// 4) sits at (4 × 64 + 8) × 4 = 1056.
    /// </summary>
    private static byte Pixel(ScreenCanvas canvas, int x, int y)
    {
        var (bgra, width, _) = canvas.Snapshot();
        return bgra[(y * width + x) * 4];
    }

    /// <summary>
    /// Listening on port 0 lets the OS pick a free port, and the listener is stopped once the
    /// single connection is accepted; the server-side stream becomes the host link and the client
    /// side becomes the viewer link.
    /// </summary>
    internal static async Task<(SessionLink Host, SessionLink Viewer, IDisposable Sockets)> LinkPairAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = await listener.AcceptTcpClientAsync();
        listener.Stop();
        return (new SessionLink(server.GetStream()), new SessionLink(client.GetStream()),
            new Both(client, server));
    }

    private sealed record Both(TcpClient A, TcpClient B) : IDisposable
    {
        public void Dispose() { A.Dispose(); B.Dispose(); }
    }

    /// <summary>
    /// Every frame read is appended to seen, including the one that matches, so callers can inspect
    /// what arrived before it; the token makes ReadAsync throw rather than wait forever for a frame
    /// that never comes.
    /// </summary>
    private static async Task<(FrameType Type, byte[] Payload)> ReadUntilAsync(SessionLink link,
        Func<FrameType, byte[], bool> match, List<(FrameType, byte[])> seen)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            var frame = await link.ReadAsync(timeout.Token);
            seen.Add(frame);
            if (match(frame.Type, frame.Payload)) return frame;
        }
    }

    [Fact]
    public async Task SessionRaisesEventsForHostFramesAndSendsSettingsInputAndAcks()
    {
        var (host, viewerLink, sockets) = await LinkPairAsync();
        using var _ = sockets;
        var canvas = new ScreenCanvas(FakeDecode);
        using var session = new ViewerSession(viewerLink, canvas);
        // Each TaskCompletionSource keeps only the first event of its kind because TrySetResult
        // ignores later calls; the stamps list is locked because events may be raised from the run
        // loop's thread.
        var info = new TaskCompletionSource<ScreenInfoMessage>();
        var jpeg = new TaskCompletionSource<(byte[], int, int)>();
        var drawn = new TaskCompletionSource();
        var cursor = new TaskCompletionSource<CursorUpdate>();
        var stamps = new List<long>();
        session.ScreenInfoReceived += m => info.TrySetResult(m);
        session.FrameReceived += (data, w, h) => jpeg.TrySetResult((data, w, h));
        session.CanvasUpdated += () => drawn.TrySetResult();
        session.CursorReceived += c => cursor.TrySetResult(c);
        session.VideoTimestampReceived += t => { lock (stamps) stamps.Add(t); };
        using var cts = new CancellationTokenSource();
        // The read loop is started before the host writes anything, and the returned task is
        // awaited only at the end.
        var run = session.RunAsync(cts.Token);

        await host.WriteJsonAsync(new ScreenInfoMessage(64, 32, 0, 0, "HOST", [], -1, null, true, true, false, false, false), default);
        // Screen payload as written here: int32 width, int32 height and int64 timestamp, all
        // little-endian, followed by the image bytes from offset 16, here 64 × 32 with stamp 1111
        // and three image bytes.
        var screen = new byte[16 + 3];
        BinaryPrimitives.WriteInt32LittleEndian(screen, 64);
        BinaryPrimitives.WriteInt32LittleEndian(screen.AsSpan(4), 32);
        BinaryPrimitives.WriteInt64LittleEndian(screen.AsSpan(8), 1111);
        new byte[] { 0xFF, 0xD8, 0xFF }.CopyTo(screen, 16);
        await host.WriteAsync(FrameType.Screen, screen, default);
        // One 4 × 2 tile at (8, 4) whose fake image is solid 200, so after drawing, pixel (8, 4)
        // is 200 while (12, 4), the first column right of the tile, stays 0.
        await host.WriteAsync(FrameType.Tiles, TileCodec.Encode(new TileFrame(64, 32, 2222,
            [new ScreenTile(new TileRect(8, 4, 4, 2), [4, 2, 200])])), default);
        await host.WriteAsync(FrameType.Cursor, CursorCodec.Encode(new CursorUpdate(true, 1, 5, 6, 64, 32)), default);

        Assert.Equal("HOST", (await info.Task.WaitAsync(TimeSpan.FromSeconds(10))).MachineName);
        var (data, width, height) = await jpeg.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF }, data);
        Assert.Equal((64, 32), (width, height));
        await drawn.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(200, Pixel(canvas, 8, 4));
        Assert.Equal(0, Pixel(canvas, 12, 4));
        var pointer = await cursor.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal((5, 6), (pointer.X, pointer.Y));
        // Both pictures report their timestamps in arrival order, and the cursor frame adds none.
        lock (stamps) Assert.Equal([1111L, 2222L], stamps);

        session.SendStreamSettings(20, 70, 1920, video: true);
        session.SendInput(InputCodec.Move(100, 200));
        var seen = new List<(FrameType, byte[])>();
        // Reading stops at the input frame, so seen holds everything the session sent before it,
        // and seen[^1] is that input.
        await ReadUntilAsync(host, (t, _) => t == FrameType.Input, seen);
        // Pictures are counted 1, 2 and acknowledged cumulatively; the cursor is not a picture.
        var acks = seen.Where(f => f.Item1 == FrameType.FrameAck)
            .Select(f => BinaryPrimitives.ReadInt32LittleEndian(f.Item2)).ToList();
        Assert.Equal([1, 2], acks);
        // Single also checks that the settings were the only control frame sent before the input.
        var settings = Json.Deserialize<StreamSettingsMessage>(seen.Single(f => f.Item1 == FrameType.Control).Item2);
        Assert.Equal(new StreamSettingsMessage(20, 70, 1920, true), settings);
        Assert.Equal(InputCodec.Move(100, 200), seen[^1].Item2);

        // Dispose tells the host the session is over.
        session.Dispose();
        // After Dispose, the next control frame must be the session end, and the run task must
        // then finish on its own.
        var end = await ReadUntilAsync(host, (t, p) => t == FrameType.Control, seen);
        Assert.Equal("session-end", Frame.PeekKind(end.Payload));
        await run.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task ScreenshotIsMatchedByIdAndAnEmptyReplyIsAnError()
    {
        var (host, viewerLink, sockets) = await LinkPairAsync();
        using var _ = sockets;
        using var session = new ViewerSession(viewerLink, new ScreenCanvas(FakeDecode));
        using var cts = new CancellationTokenSource();
        var run = session.RunAsync(cts.Token);
        var seen = new List<(FrameType, byte[])>();

        // Reads up to the next screenshot-request control frame and returns the id the session put
        // in it.
        async Task<int> RequestIdAsync()
        {
            var (_, payload) = await ReadUntilAsync(host, (t, p) => t == FrameType.Control && Frame.PeekKind(p) == "screenshot-request", seen);
            return Json.Deserialize<ScreenshotRequestMessage>(payload).RequestId;
        }
        // Reply layout: int32 little-endian request id followed by the image bytes; with no image
        // bytes the reply is just the 4-byte id.
        static byte[] Reply(int id, params byte[] png)
        {
            var reply = new byte[4 + png.Length];
            BinaryPrimitives.WriteInt32LittleEndian(reply, id);
            png.CopyTo(reply, 4);
            return reply;
        }

        var first = session.RequestScreenshotAsync(CancellationToken.None);
        var id = await RequestIdAsync();
        // A reply for another request is not this one's.
        await host.WriteAsync(FrameType.ScreenshotResult, Reply(id + 7, 9, 9), default);
        await host.WriteAsync(FrameType.ScreenshotResult, Reply(id, 1, 2, 3), default);
        Assert.Equal(new byte[] { 1, 2, 3 }, await first.WaitAsync(TimeSpan.FromSeconds(10)));

        var second = session.RequestScreenshotAsync(CancellationToken.None);
        // The request id is read inside the argument, so the reply is written only after the
        // session has sent its request; the reply carries no image bytes.
        await host.WriteAsync(FrameType.ScreenshotResult, Reply(await RequestIdAsync()), default);
        await Assert.ThrowsAsync<RemoteException>(() => second.WaitAsync(TimeSpan.FromSeconds(10)));

        // Cancelling the token is what ends the run loop in this test.
        cts.Cancel();
        await run.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task HostClosingEndsTheSessionAsLostOnce()
    {
        var (host, viewerLink, sockets) = await LinkPairAsync();
        using var session = new ViewerSession(viewerLink, new ScreenCanvas(FakeDecode));
        var reasons = new List<string>();
        session.Ended += reasons.Add;
        var run = session.RunAsync(CancellationToken.None);
        // Closing the host link and both sockets makes the viewer's reads fail, and the session
        // must report that as a lost connection with exactly one Ended reason.
        host.Dispose();
        sockets.Dispose();
        await run.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Single(reasons);
        Assert.True(session.ConnectionLost);
    }

    [Fact]
    public async Task FrameWindowBlocksAtTwoFreesOnCumulativeAckAndOnTimeout()
    {
        // Capacity 2; Sent returns the running picture number starting at 1, and WaitAsync returns
        // false only when its timeout passes with the window still full.
        var window = new FrameWindow(2);
        Assert.Equal(1, window.Sent());
        Assert.True(await window.WaitAsync(TimeSpan.FromSeconds(1), default));
        Assert.Equal(2, window.Sent());
        // Two unconfirmed: the next picture waits, here until its timeout.
        Assert.False(await window.WaitAsync(TimeSpan.FromMilliseconds(50), default));

        // An acknowledgement arriving while waiting frees the place.
        var waiting = window.WaitAsync(TimeSpan.FromSeconds(10), default);
        Assert.False(waiting.IsCompleted);
        window.Acknowledge(1);
        Assert.True(await waiting);

        // Pictures 3 and 4 are sent without waiting, so 2, 3 and 4 are unconfirmed.
        window.Sent();
        window.Sent();
        // Acknowledging 4 covers 2 and 3 as well (the viewer skipped them undrawn).
        window.Acknowledge(4);
        // Stale or future numbers change nothing: two places are free again, and no more.
        window.Acknowledge(2);
        // 99 is beyond the last number sent, so it frees nothing; after acknowledging 4, picture 5
        // waits on nothing and picture 6 fills the window again.
        window.Acknowledge(99);
        Assert.Equal(5, window.Sent());
        Assert.True(await window.WaitAsync(TimeSpan.FromMilliseconds(50), default));
        Assert.Equal(6, window.Sent());

        // After a timeout the host resets the window; the count carries on.
        Assert.False(await window.WaitAsync(TimeSpan.FromMilliseconds(50), default));
        // Reset clears the unconfirmed pictures but not the counter, so the next number is 7.
        window.Reset();
        Assert.True(await window.WaitAsync(TimeSpan.FromMilliseconds(50), default));
        Assert.Equal(7, window.Sent());
    }

    [Fact]
    public void CanvasAppliesRegionsAtTheirPlacesAndAnEmptyListAsTheWholeFrame()
    {
        var canvas = new ScreenCanvas(FakeDecode);
        var frame = new byte[16 * 8 * 4];
        // Sets each pixel's first byte to x + 16 × y on a 16 × 8 frame, so values 0 to 127 tell
        // every pixel apart; for example (2, 1) is 18 and (4, 2) is 36.
        for (var i = 0; i < frame.Length; i += 4) frame[i] = (byte)(i / 4 % 16 + 16 * (i / 4 / 16));

        // The rectangle covers x 2 to 4 and y 1 to 2, so (5, 1) and (2, 3), just outside it, stay
        // 0.
        canvas.ApplyRegions(frame, 16, 8, [new TileRect(2, 1, 3, 2)]);
        var (bgra, width, height) = canvas.Snapshot();
        Assert.Equal((16, 8), (width, height));
        Assert.Equal(frame[(1 * 16 + 2) * 4], Pixel(canvas, 2, 1));
        Assert.Equal(frame[(2 * 16 + 4) * 4], Pixel(canvas, 4, 2));
        Assert.Equal(0, Pixel(canvas, 5, 1));
        Assert.Equal(0, Pixel(canvas, 2, 3));
        Assert.Equal(0, bgra[0]);

        // An empty region list copies the whole frame, so the snapshot equals it byte for byte.
        canvas.ApplyRegions(frame, 16, 8, []);
        Assert.Equal(frame, canvas.Snapshot().Bgra);

        // A picture of another size starts a fresh canvas of that size; a tile lands at its rectangle.
        canvas.ApplyTiles(new TileFrame(32, 16, 0, [new ScreenTile(new TileRect(30, 14, 2, 2), [2, 2, 77])]));
        Assert.Equal((32, 16), (canvas.Snapshot().Width, canvas.Snapshot().Height));
        Assert.Equal(77, Pixel(canvas, 31, 15));
        Assert.Equal(0, Pixel(canvas, 29, 15));
    }
}
