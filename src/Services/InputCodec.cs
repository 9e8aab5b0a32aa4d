using System.Buffers.Binary;
using Shared;

namespace RemoteClient.Services;

/// <summary>What an <see cref="InputCodec"/> payload does; the first byte on the wire.</summary>
public enum InputKind : byte
{
    Move = 1,
    Button = 2,
    Wheel = 3,
    Key = 4,
}

/// <summary>
/// One decoded input payload. Only the fields of its <see cref="Kind"/> are set: X/Y for
/// Move, Button/Down for Button, Delta for Wheel, Key/Down for Key.
/// </summary>
public readonly record struct InputEvent(InputKind Kind, ushort X = 0, ushort Y = 0, byte Button = 0,
    short Delta = 0, ushort Key = 0, bool Down = false);

/// <summary>
/// Wire format of FrameType.Input payloads (viewer → host), little-endian.
///
///   Move     01, uint16 x, uint16 y    x and y 0..65535 across the captured region
///   Button   02, uint8 button, uint8 down    1 left, 2 right, 3 middle
///   Wheel    03, int16 delta    multiples of 120 per notch
///   Key      04, uint16 virtual key, uint8 down    Windows virtual-key code
/// </summary>
public static class InputCodec
{
    public static byte[] Move(ushort x, ushort y)
    {
        var payload = new byte[5];
        payload[0] = (byte)InputKind.Move;
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(1), x);
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(3), y);
        return payload;
    }

    public static byte[] Button(byte button, bool down) =>
        [(byte)InputKind.Button, button, down ? (byte)1 : (byte)0];

    public static byte[] Wheel(short delta)
    {
        var payload = new byte[3];
        payload[0] = (byte)InputKind.Wheel;
        BinaryPrimitives.WriteInt16LittleEndian(payload.AsSpan(1), delta);
        return payload;
    }

    public static byte[] KeyPress(ushort virtualKey, bool down)
    {
        var payload = new byte[4];
        payload[0] = (byte)InputKind.Key;
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(1), virtualKey);
        payload[3] = down ? (byte)1 : (byte)0;
        return payload;
    }

    /// <summary>
    /// Reads one payload. A short payload, an unknown kind or a button other than 1 to 3 is a
    /// protocol error.
    /// </summary>
    public static InputEvent Decode(ReadOnlySpan<byte> payload)
    {
        if (payload.Length == 0) throw Bad();
        var kind = (InputKind)payload[0];
        switch (kind)
        {
            case InputKind.Move when payload.Length >= 5:
                return new InputEvent(kind,
                    X: BinaryPrimitives.ReadUInt16LittleEndian(payload[1..]),
                    Y: BinaryPrimitives.ReadUInt16LittleEndian(payload[3..]));
            case InputKind.Button when payload.Length >= 3 && payload[1] is >= 1 and <= 3:
                return new InputEvent(kind, Button: payload[1], Down: payload[2] != 0);
            case InputKind.Wheel when payload.Length >= 3:
                return new InputEvent(kind, Delta: BinaryPrimitives.ReadInt16LittleEndian(payload[1..]));
            case InputKind.Key when payload.Length >= 4:
                return new InputEvent(kind, Key: BinaryPrimitives.ReadUInt16LittleEndian(payload[1..]), Down: payload[3] != 0);
            default:
                throw Bad();
        }
    }

    static InvalidDataException Bad() => new(L.T("client.frame.inputInvalid"));
}
