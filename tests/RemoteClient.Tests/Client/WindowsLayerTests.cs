/*
 * Checks the platform-independent parts of the Windows client layer. These are PressedKeys
 * tracking held keys from encoded input, InputCodec round trips and rejections, and CursorCodec
 * encoding, decoding and fingerprinting. It also covers CursorFile building a cursor image,
 * ResolutionFit choosing a display mode for a window, and MonitorEnumerator.Region. Every test is
 * pure: payloads come from the codecs themselves, and cut or altered byte arrays must be refused
 * with InvalidDataException.
 */
using System.Buffers.Binary;
using RemoteClient.Services;
using Shared;

namespace RemoteClient.Tests;

public class WindowsLayerTests
{
    [Fact]
    public void PressedKeysFollowEncodedInputAndReleaseEachHeldKeyOnce()
    {
        // Mouse events are ignored, the repeated Shift press is held once, and A is dropped when
        // released, which leaves X, Shift and Ctrl held.
        var pressed = new PressedKeys();
        foreach (var payload in new[]
        {
            InputCodec.KeyPress(0x11, true),  // Ctrl
            InputCodec.KeyPress(0xA0, true),  // left Shift
            InputCodec.KeyPress(0xA0, true),  // auto-repeat
            InputCodec.Move(100, 65535),
            InputCodec.Button(1, true),
            InputCodec.Wheel(-120),
            InputCodec.KeyPress(0x41, true),
            InputCodec.KeyPress(0x41, false),
            InputCodec.KeyPress(0x58, true),
        })
            pressed.Observe(payload);

        // Newest first, so a chord lets go of its key before its modifiers.
        Assert.Equal(new ushort[] { 0x58, 0xA0, 0x11 }, pressed.TakeAll());
        // TakeAll empties the set, so a second call has nothing left to release.
        Assert.Empty(pressed.TakeAll());
    }

    [Fact]
    public void InputCodecDecodesWhatItEncodes()
    {
        // Each kind decodes to an InputEvent with only its own fields set; for example, a button
        // release leaves Down at its default of false.
        Assert.Equal(new InputEvent(InputKind.Move, X: 65535, Y: 7), InputCodec.Decode(InputCodec.Move(65535, 7)));
        Assert.Equal(new InputEvent(InputKind.Button, Button: 3, Down: true), InputCodec.Decode(InputCodec.Button(3, true)));
        Assert.Equal(new InputEvent(InputKind.Button, Button: 2), InputCodec.Decode(InputCodec.Button(2, false)));
        Assert.Equal(new InputEvent(InputKind.Wheel, Delta: -240), InputCodec.Decode(InputCodec.Wheel(-240)));
        Assert.Equal(new InputEvent(InputKind.Key, Key: 0xFFFE, Down: true), InputCodec.Decode(InputCodec.KeyPress(0xFFFE, true)));
    }

    [Theory]
    [InlineData(new byte[0])]
    [InlineData(new byte[] { 1, 0, 0, 0 })]    // move cut short
    [InlineData(new byte[] { 2, 4, 1 })]       // button 4
    [InlineData(new byte[] { 4, 0x41, 0 })]    // key without its state
    [InlineData(new byte[] { 9, 0, 0, 0, 0 })] // unknown kind
    public void MalformedInputIsRefused(byte[] payload)
    {
        Assert.Throws<InvalidDataException>(() => InputCodec.Decode(payload));
        // Observe must throw on the same malformed payloads rather than skip them.
        Assert.Throws<InvalidDataException>(() => new PressedKeys().Observe(payload));
    }

    private static CursorShape Shape(int width, int height, int hotX, int hotY)
    {
        var pixels = new byte[width * height * 4];
        // Byte i is i × 7 truncated to a byte, so neighbouring bytes differ and a misplaced byte
        // shows up in comparisons.
        for (var i = 0; i < pixels.Length; i++) pixels[i] = (byte)(i * 7);
        return new CursorShape(width, height, hotX, hotY, pixels);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void CursorUpdatesRoundTrip(bool withShape)
    {
        // Positions of -15 and 2000 lie outside the 1920 × 1080 screen, yet they must still
        // round-trip.
        var update = new CursorUpdate(true, 3, -15, 2000, 1920, 1080, withShape ? Shape(5, 3, 4, 2) : null);

        var decoded = CursorCodec.Decode(CursorCodec.Encode(update));

        // Shape is compared separately because record equality compares the pixel arrays by
        // reference, so two decoded copies would never be equal.
        Assert.Equal(update with { Shape = null }, decoded with { Shape = null });
        Assert.Equal(withShape, decoded.Shape != null);
        if (withShape)
        {
            Assert.Equal((5, 3, 4, 2), (decoded.Shape!.Width, decoded.Shape.Height, decoded.Shape.HotspotX, decoded.Shape.HotspotY));
            Assert.Equal(update.Shape!.Pixels, decoded.Shape.Pixels);
        }
        var hidden = new CursorUpdate(false, 0, 0, 0, 800, 600);
        Assert.Equal(hidden, CursorCodec.Decode(CursorCodec.Encode(hidden)));
    }

    [Theory]
    [InlineData(20, false)]   // header cut short
    [InlineData(25, true)]    // shape header cut short
    [InlineData(-1, true)]    // last pixel byte missing
    [InlineData(0, true, 5)]  // hotspot outside the shape
    public void BadCursorPayloadsAreRefused(int length, bool withShape, int hotX = 1)
    {
        var payload = CursorCodec.Encode(new CursorUpdate(true, 1, 2, 3, 4, 5, withShape ? Shape(4, 4, 0, 0) : null));
        // Overwrites the two bytes at offset 25, taken here as the shape's hotspot x, with 5 on a
        // 4-wide shape.
        if (hotX != 1) BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(25), (ushort)hotX);
        // A positive length keeps that many leading bytes, a negative one drops the last byte, and
        // zero keeps the whole payload.
        var cut = length > 0 ? payload[..length] : length < 0 ? payload[..^1] : payload;

        Assert.Throws<InvalidDataException>(() => CursorCodec.Decode(cut));
    }

    [Fact]
    public void FingerprintTellsShapesApartAndMatchesEqualOnes()
    {
        var shape = Shape(8, 8, 1, 1);
        // The pixels are cloned so that equality rests on content; otherPixel then flips the
        // lowest bit of its last byte.
        var same = shape with { Pixels = (byte[])shape.Pixels.Clone() };
        var otherPixel = shape with { Pixels = (byte[])shape.Pixels.Clone() };
        otherPixel.Pixels[^1] ^= 1;

        Assert.Equal(CursorCodec.Fingerprint(shape), CursorCodec.Fingerprint(same));
        Assert.NotEqual(CursorCodec.Fingerprint(shape), CursorCodec.Fingerprint(otherPixel));
        Assert.NotEqual(CursorCodec.Fingerprint(shape), CursorCodec.Fingerprint(shape with { HotspotX = 2 }));
    }

    [Fact]
    public void CursorFileIsACurWithTheHotspotAndBottomUpRows()
    {
        // 2 × 2: top row opaque red, transparent; bottom row opaque blue, opaque green.
        var shape = new CursorShape(2, 2, 1, 0,
        [
            0, 0, 255, 255, 0, 0, 0, 0,
            255, 0, 0, 255, 0, 255, 0, 255,
        ]);

        var file = CursorFile.Build(shape);

        Assert.Equal(new byte[] { 0, 0, 2, 0, 1, 0 }, file[..6]);                   // reserved, cursor, one image
        Assert.Equal((2, 2), (file[6], file[7]));
        Assert.Equal(1, BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(10)));  // hotspot x
        Assert.Equal(0, BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(12)));  // hotspot y
        // Offset 22 is the 6-byte file header plus one 16-byte directory entry, where the bitmap
        // starts; the size at offset 14 covers everything after it.
        Assert.Equal(22, BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(18)));
        Assert.Equal(file.Length - 22, BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(14)));
        Assert.Equal(4, BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(22 + 8)));   // colour + mask height
        // The 40-byte bitmap header starts at 22, so colour rows begin at 62, 8 bytes per 2-pixel
        // row at 32 bits each.
        Assert.Equal(32, BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(22 + 14)));
        // The first colour row is the shape's bottom row.
        Assert.Equal(shape.Pixels[8..16], file[62..70]);
        Assert.Equal(shape.Pixels[..8], file[70..78]);
        // AND mask, bottom-up, 4 bytes a row: only the transparent top-right pixel is set.
        Assert.Equal(new byte[] { 0, 0, 0, 0, 0x40, 0, 0, 0 }, file[78..]);
    }

    /// <summary>
    /// Listed from largest to smallest area.
    /// </summary>
    private static readonly DisplayMode[] Modes =
    [
        new(2560, 1440), new(1920, 1200), new(1920, 1080), new(1680, 1050), new(1600, 900), new(1200, 1200), new(800, 600),
    ];

    /// <summary>
    /// For 1900 × 1000, 1920-wide modes are too wide and 1680 × 1050 too tall, so 1600 × 900 is
    /// chosen; for 1650 × 1250, both 1600 × 900 and 1200 × 1200 have area 1,440,000, and the
    /// square's shape is nearer the window's 1.32 ratio.
    /// </summary>
    [Theory]
    [InlineData(1900, 1000, 1600, 900)]   // the largest that fits whole
    [InlineData(1650, 1250, 1200, 1200)]  // 1600×900 has the same area; the shape decides
    [InlineData(640, 480, 800, 600)]      // nothing fits: the nearest, smallest
    public void FitPicksTheBestModeForTheWindow(int width, int height, int expectedWidth, int expectedHeight)
    {
        Assert.Equal(new DisplayMode(expectedWidth, expectedHeight), ResolutionFit.Choose(Modes, width, height));
    }

    [Fact]
    public void FitHasNoAnswerWithoutModesOrRoom()
    {
        // An empty mode list or a window of zero width gives no mode at all.
        Assert.Null(ResolutionFit.Choose(Array.Empty<DisplayMode>(), 1920, 1080));
        Assert.Null(ResolutionFit.Choose(Modes, 0, 1080));
    }

    [Theory]
    [InlineData(1, -1280, 200, 1280, 1024)]
    [InlineData(-1, -1280, 0, 3200, 1224)]  // all: the bounding box
    public void RegionIsOneMonitorOrAllOfThem(int index, int x, int y, int width, int height)
    {
        var monitors = new[]
        {
            new MonitorInfo(0, @"\\.\DISPLAY1", "1", 0, 0, 1920, 1080, true),
            new MonitorInfo(1, @"\\.\DISPLAY2", "2", -1280, 200, 1280, 1024, false),
        };

        Assert.Equal(new ScreenRegion(x, y, width, height), MonitorEnumerator.Region(monitors, index));
    }
}
