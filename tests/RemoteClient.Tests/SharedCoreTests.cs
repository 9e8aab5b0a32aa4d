/*
 * Checks the shared wire format and formatting helpers with no network, using MemoryStream as the
 * transport. The tests show a frame as a fixed header of Frame.HeaderSize bytes, a type byte
 * followed by a little-endian 32-bit payload length at offset 1, and then the payload. Control
 * frames carry JSON whose top-level kind names the message. The private Settings class gives the
 * JSON tests a type with no kind and a case-insensitive dictionary.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using Shared;

namespace RemoteClient.Tests;

public class SharedCoreTests
{
    [Fact]
    public async Task FramesRoundTripInOrder()
    {
        var stream = new MemoryStream();
        // 70,000 bytes is more than 65,535, so the length needs more than two bytes. The random
        // content shows up any corruption or reordering.
        var image = new byte[70_000];
        Random.Shared.NextBytes(image);
        await Frame.WriteJsonAsync(stream, new SelectMonitorMessage(2), CancellationToken.None);
        await Frame.WriteAsync(stream, FrameType.Screen, image, CancellationToken.None);
        await Frame.WriteAsync(stream, FrameType.FrameAck, Array.Empty<byte>(), CancellationToken.None);
        stream.Position = 0;

        var (type, json) = await Frame.ReadAsync(stream, CancellationToken.None);
        Assert.Equal((FrameType.Control, "select-monitor"), (type, Frame.PeekKind(json)));
        Assert.Equal(2, Json.Deserialize<SelectMonitorMessage>(json).Index);
        var (screenType, screen) = await Frame.ReadAsync(stream, CancellationToken.None);
        Assert.Equal(FrameType.Screen, screenType);
        Assert.Equal(image, screen);
        var (ackType, ack) = await Frame.ReadAsync(stream, CancellationToken.None);
        Assert.Equal((FrameType.FrameAck, 0), (ackType, ack.Length));
        // Once every frame has been read, one more read fails with EndOfStreamException instead of
        // returning an empty frame.
        await Assert.ThrowsAsync<EndOfStreamException>(() => Frame.ReadAsync(stream, CancellationToken.None));
    }

    [Theory]
    [InlineData(3)]   // inside the header
    [InlineData(9)]   // inside the payload
    public async Task ATruncatedFrameIsAnEndOfStream(int keep)
    {
        var whole = new MemoryStream();
        await Frame.WriteAsync(whole, FrameType.Tunnel, new byte[10], CancellationToken.None);
        var cut = new MemoryStream(whole.ToArray()[..keep]);
        await Assert.ThrowsAsync<EndOfStreamException>(() => Frame.ReadAsync(cut, CancellationToken.None));
    }

    [Fact]
    public async Task AnOversizedFrameIsRefusedBeforeItsPayload()
    {
        // Only the header is supplied. A reader that tried to read the payload before checking the
        // length would hit the end of the stream instead of throwing InvalidDataException.
        var header = new byte[Frame.HeaderSize];
        header[0] = (byte)FrameType.ScreenshotResult;
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(1), Frame.MaxPayload + 1u);
        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => Frame.ReadAsync(new MemoryStream(header), CancellationToken.None));
        Assert.DoesNotContain("shared.frame", ex.Message);
        // Writing rejects a payload one byte over MaxPayload as well.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Frame.WriteAsync(Stream.Null, FrameType.Tunnel, new byte[Frame.MaxPayload + 1], CancellationToken.None));
    }

    [Theory]
    [InlineData("{\"sessionId\":\"s\",\"nested\":{\"kind\":\"inner\"},\"kind\":\"incoming\"}", "incoming")]
    [InlineData("{\"nested\":{\"kind\":\"inner\"}}", "")]
    [InlineData("\u0001\u0002garbage", "")]
    public void PeekKindReadsOnlyATopLevelKind(string payload, string expected) =>
        Assert.Equal(expected, Frame.PeekKind(Encoding.UTF8.GetBytes(payload)));

    [Fact]
    public void SerializedMessagesCarryTheirKindAndReadBack()
    {
        var reply = new FileListResponse(7, @"C:\Users", [new RemoteFileEntry("a.txt", @"C:\Users\a.txt", false, 12, new DateTime(2024, 1, 2, 0, 0, 0, DateTimeKind.Utc))],
            "Denied", "client.filesvc.denied", new Dictionary<string, string> { ["x"] = "y" });
        var bytes = Json.Serialize(reply);
        // The kind is serialized as the first property, ahead of the record's own fields.
        Assert.StartsWith("{\"kind\":\"file-list-response\"", Encoding.UTF8.GetString(bytes));
        var back = Json.Deserialize<FileListResponse>(bytes);
        Assert.Equal((reply.RequestId, reply.Path, reply.ErrorKey, "y"), (back.RequestId, back.Path, back.ErrorKey, back.ErrorArgs!["x"]));
        Assert.Equal(reply.Entries[0], back.Entries[0]);
        Assert.Equal("session-end", Frame.PeekKind(Json.Serialize(new SessionEndMessage())));
        // Plain data (settings, install requests) has no kind.
        Assert.Equal("", Frame.PeekKind(Json.Serialize(new Settings())));
    }

    /// <summary>
    /// A JSON null and truncated JSON both surface as InvalidDataException.
    /// </summary>
    [Theory]
    [InlineData("null")]
    [InlineData("{\"map\":")]
    public void InvalidJsonIsInvalidData(string json) =>
        Assert.Throws<InvalidDataException>(() => Json.Deserialize<Settings>(Encoding.UTF8.GetBytes(json)));

    /// <summary>The settings files initialise their dictionaries with OrdinalIgnoreCase; a load must keep that comparer.</summary>
    [Fact]
    public void LoadedDictionariesKeepTheirComparer()
    {
        // "Map" and "version" both bind despite their different casing. The lower-case lookup
        // works only if the dictionary still has the OrdinalIgnoreCase comparer it was created
        // with.
        var loaded = JsonSerializer.Deserialize<Settings>("{\"Map\":{\"AbCd1234\":\"g\"},\"version\":3}"u8, Json.Options)!;
        Assert.Equal(("g", 3), (loaded.Map["abcd1234"], loaded.Version));
    }

    sealed class Settings
    {
        public int Version { get; set; }
        public Dictionary<string, string> Map { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    [Theory]
    [InlineData("abcd 1234", "ABCD1234", "ABCD 1234")]
    [InlineData(" AB-CD-12-34 ", "ABCD1234", "ABCD 1234")]
    [InlineData("abc", "ABC", "abc")]
    public void PeerIdsNormalizeToEightCharacters(string input, string canonical, string display) =>
        Assert.Equal((canonical, display), (Format.NormalizePeerId(input), Format.PeerId(input)));

    [Theory]
    [InlineData(0L, "0 B")]
    [InlineData(1023L, "1023 B")]
    [InlineData(1536L, "1.5 KB")]
    [InlineData(50L * 1024 * 1024, "50 MB")]
    public void BytesUseBinaryUnits(long bytes, string expected) =>
        Assert.Equal(expected, Format.Bytes(bytes).Replace(',', '.'));

    [Fact]
    public void GeneratedPasswordsAreRandomAndUnambiguous()
    {
        var passwords = Enumerable.Range(0, 50).Select(_ => DevicePassword.Generate(8)).ToList();
        // The pattern leaves out I, O, l, 0 and 1.
        Assert.All(passwords, p => Assert.Matches("^[A-HJ-NP-Za-km-z2-9]{8}$", p));
        // Allows up to 4 duplicates among 50, so rare random repeats do not fail the test.
        Assert.True(passwords.Distinct().Count() > 45);
    }
}
