using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using Shared;

namespace Relay;

/// <summary>
/// Answers STUN Binding requests (RFC 5389) over UDP with the sender's address as seen here
/// (XOR-MAPPED-ADDRESS, plus MAPPED-ADDRESS for older clients), so a host learns its public endpoint.
/// </summary>
sealed class StunResponder : IDisposable
{
    const ushort BindingRequest = 0x0001, BindingSuccess = 0x0101;
    const ushort MappedAddress = 0x0001, XorMappedAddress = 0x0020;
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
            catch (SocketException ex) { _log(L.T("relay.log.stunFailed", ("error", ex.Message))); }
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
        var reply = new byte[HeaderSize + 2 * (4 + valueLength)];
        BinaryPrimitives.WriteUInt16BigEndian(reply, BindingSuccess);
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(2), (ushort)(reply.Length - HeaderSize));
        BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(4), MagicCookie);
        transaction.CopyTo(reply.AsSpan(8));

        // XOR-MAPPED-ADDRESS: port XOR the cookie's top half, address XOR cookie (+ transaction id for IPv6).
        var at = HeaderSize;
        var mask = reply.AsSpan(4, 16);
        WriteAttribute(reply.AsSpan(at), XorMappedAddress, family, (ushort)(sender.Port ^ (MagicCookie >> 16)), raw, mask);
        at += 4 + valueLength;
        WriteAttribute(reply.AsSpan(at), MappedAddress, family, (ushort)sender.Port, raw, default);
        return reply;
    }

    static void WriteAttribute(Span<byte> at, ushort type, byte family, ushort port, byte[] address, ReadOnlySpan<byte> mask)
    {
        BinaryPrimitives.WriteUInt16BigEndian(at, type);
        BinaryPrimitives.WriteUInt16BigEndian(at[2..], (ushort)(4 + address.Length));
        at[4] = 0;
        at[5] = family;
        BinaryPrimitives.WriteUInt16BigEndian(at[6..], port);
        for (var i = 0; i < address.Length; i++) at[8 + i] = (byte)(address[i] ^ (mask.IsEmpty ? 0 : mask[i]));
    }

    public void Dispose() => _socket.Dispose();
}
