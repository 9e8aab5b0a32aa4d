// Part of the stand-in for the relay server: its STUN answer over UDP.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace Relay;

/// <summary>
/// Answers STUN Binding requests (RFC 5389) over UDP with the sender's address as seen here
/// (XOR-MAPPED-ADDRESS), so a host learns its public endpoint.
/// </summary>
sealed class StunResponder : IDisposable
{
    const ushort BindingRequest = 0x0001, BindingSuccess = 0x0101;
    const ushort XorMappedAddress = 0x0020;
    const uint MagicCookie = 0x2112A442;
    const int HeaderSize = 20;

    readonly Socket _socket;
    readonly Action<string> _log;

    public StunResponder(IPEndPoint endpoint, Action<string> log)
    {
        _log = log;
        _socket = new Socket(endpoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        try { _socket.Bind(endpoint); }
        catch { _socket.Dispose(); throw; }
    }

    public async Task RunAsync(CancellationToken ct)
    {
        var buffer = new byte[1500];
        EndPoint any = new IPEndPoint(_socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
        while (!ct.IsCancellationRequested)
        {
            SocketReceiveFromResult received;
            try { received = await _socket.ReceiveFromAsync(buffer, SocketFlags.None, any, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException) { return; }
            catch (SocketException) { continue; } // e.g. an ICMP "port unreachable" from an earlier answer
            if (Answer(buffer.AsSpan(0, received.ReceivedBytes), (IPEndPoint)received.RemoteEndPoint) is not { } reply) continue;
            try { await _socket.SendToAsync(reply, SocketFlags.None, received.RemoteEndPoint, ct).ConfigureAwait(false); }
            catch (SocketException ex) { _log($"STUN answer failed: {ex.Message}"); }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException) { return; }
        }
    }

    /// <summary>The Binding success response to a Binding request; null for anything else.</summary>
    internal static byte[]? Answer(ReadOnlySpan<byte> request, IPEndPoint sender)
    {
        if (request.Length < HeaderSize
            || BinaryPrimitives.ReadUInt16BigEndian(request) != BindingRequest
            || BinaryPrimitives.ReadUInt32BigEndian(request[4..]) != MagicCookie)
            return null;
        var transaction = request.Slice(8, 12);
        var address = sender.Address.IsIPv4MappedToIPv6 ? sender.Address.MapToIPv4() : sender.Address;
        var raw = address.GetAddressBytes();
        var family = (byte)(raw.Length == 4 ? 0x01 : 0x02);
        var valueLength = 4 + raw.Length;
        var reply = new byte[HeaderSize + 4 + valueLength];
        BinaryPrimitives.WriteUInt16BigEndian(reply, BindingSuccess);
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(2), (ushort)(reply.Length - HeaderSize));
        BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(4), MagicCookie);
        transaction.CopyTo(reply.AsSpan(8));

        // XOR-MAPPED-ADDRESS: port XOR the cookie's top half, address XOR cookie (+ transaction id for IPv6).
        var at = reply.AsSpan(HeaderSize);
        var mask = reply.AsSpan(4, 16);
        BinaryPrimitives.WriteUInt16BigEndian(at, XorMappedAddress);
        BinaryPrimitives.WriteUInt16BigEndian(at[2..], (ushort)valueLength);
        at[5] = family;
        BinaryPrimitives.WriteUInt16BigEndian(at[6..], (ushort)(sender.Port ^ (MagicCookie >> 16)));
        for (var i = 0; i < raw.Length; i++) at[8 + i] = (byte)(raw[i] ^ mask[i]);
        return reply;
    }

    public void Dispose() => _socket.Dispose();
}
