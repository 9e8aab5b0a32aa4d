using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Shared;

namespace RemoteClient.Services;

/// <summary>The end-to-end handshake failed: the peer is not who it must be, or it broke the protocol.</summary>
public sealed class EndToEndException(string message) : Exception(message);

/// <summary>
/// The end-to-end handshake between host and viewer through the relay. Both sides send a hello
/// (session id, a fresh P-256 key, a random nonce and their certificate), check the other's
/// certificate against the group CA and its device id against the id the relay named, then sign the
/// transcript with their certificate key. The ECDH secret of the fresh keys, salted with the
/// transcript, gives the record keys of each direction, a secret for direct paths and the
/// verification code both people can compare. The relay only sees the hellos and ciphertext.
/// </summary>
public static class EndToEnd
{
    internal const string Protocol = "ARA-E2E1";
    const int NonceSize = 32;
    const int MaxHandshakeMessage = 64 * 1024;

    /// <summary>Runs the handshake on <paramref name="relay"/>. The host is the initiator; the viewer is not.</summary>
    public static async Task<EndToEndSession> EstablishAsync(Stream relay, ClientIdentity identity, bool initiator,
        string sessionId, string peerId, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(relay);
        ArgumentNullException.ThrowIfNull(identity);
        if (string.IsNullOrEmpty(sessionId)) throw new EndToEndException(L.T("client.e2e.noSession"));

        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var ownHello = EncodeHello(initiator, sessionId, ephemeral.PublicKey.ExportSubjectPublicKeyInfo(), nonce,
            identity.Certificate.RawData);

        // Both hellos go out at once; neither side waits for the other before it speaks.
        await WriteMessageAsync(relay, ownHello, ct).ConfigureAwait(false);
        var peerHello = await ReadMessageAsync(relay, ct).ConfigureAwait(false);
        var peer = DecodeHello(peerHello);

        if (peer.Initiator == initiator) throw new EndToEndException(L.T("client.e2e.sameRole"));
        if (!string.Equals(peer.SessionId, sessionId, StringComparison.Ordinal))
            throw new EndToEndException(L.T("client.e2e.wrongSession"));

        X509Certificate2 peerCertificate;
        try { peerCertificate = X509CertificateLoader.LoadCertificate(peer.Certificate); }
        catch (CryptographicException ex) { throw new EndToEndException(L.T("client.e2e.badCertificate", ("error", ex.Message))); }
        try
        {
            if (!Certificates.Validate(peerCertificate, identity.Ca, "client", out var error))
                throw new EndToEndException(L.T("client.e2e.untrusted", ("error", error)));
            var info = Certificates.Describe(peerCertificate);
            var expected = Format.NormalizePeerId(peerId);
            if (expected.Length == 0
                || (Format.NormalizePeerId(info.Id ?? "") != expected && Format.NormalizePeerId(info.DisplayId ?? "") != expected))
                throw new EndToEndException(L.T("client.e2e.wrongPeer",
                    ("expected", Format.PeerId(peerId)), ("actual", Format.PeerId(info.DisplayId ?? info.Id ?? ""))));

            // The transcript binds everything both sides said, in host-then-viewer order.
            var transcript = Transcript(sessionId, initiator ? ownHello : peerHello, initiator ? peerHello : ownHello);

            await WriteMessageAsync(relay, Sign(identity.Certificate, initiator, transcript), ct).ConfigureAwait(false);
            var peerSignature = await ReadMessageAsync(relay, ct).ConfigureAwait(false);
            if (!Verify(peerCertificate, peer.Initiator, transcript, peerSignature))
                throw new EndToEndException(L.T("client.e2e.badSignature"));

            byte[] shared;
            using (var peerKey = ECDiffieHellman.Create())
            {
                // SHA-256 of the ECDH secret: the form every platform's provider can derive.
                try
                {
                    peerKey.ImportSubjectPublicKeyInfo(peer.EphemeralKey, out _);
                    shared = ephemeral.DeriveKeyFromHash(peerKey.PublicKey, HashAlgorithmName.SHA256);
                }
                catch (Exception ex) when (ex is CryptographicException or ArgumentException)
                {
                    throw new EndToEndException(L.T("client.e2e.badKey", ("error", ex.Message)));
                }
            }
            var prk = HKDF.Extract(HashAlgorithmName.SHA256, shared, transcript);
            CryptographicOperations.ZeroMemory(shared);
            var hostToViewer = Expand(prk, "host to viewer");
            var viewerToHost = Expand(prk, "viewer to host");
            var stream = new SecureRecordStream(relay,
                writeKey: initiator ? hostToViewer : viewerToHost,
                readKey: initiator ? viewerToHost : hostToViewer, ownsInner: false);
            var code = CodeOf(Expand(prk, "verification code", 8));
            var direct = Expand(prk, "direct");
            CryptographicOperations.ZeroMemory(prk);
            return new EndToEndSession(stream, code, peerCertificate, identity.Certificate, initiator, sessionId, direct);
        }
        catch
        {
            peerCertificate.Dispose();
            throw;
        }
    }

    /// <summary>Eight decimal digits as "1234 5678": short enough to read aloud, long enough that a relay in the middle cannot match both sides.</summary>
    internal static string CodeOf(byte[] bytes)
    {
        var value = BinaryPrimitives.ReadUInt64BigEndian(bytes) % 100_000_000UL;
        var digits = value.ToString("D8", System.Globalization.CultureInfo.InvariantCulture);
        return digits[..4] + " " + digits[4..];
    }

    internal static byte[] Expand(byte[] prk, string label, int length = 32) =>
        HKDF.Expand(HashAlgorithmName.SHA256, prk, length, Encoding.UTF8.GetBytes(Protocol + " " + label));

    static byte[] Transcript(string sessionId, byte[] hostHello, byte[] viewerHello)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(Encoding.UTF8.GetBytes(Protocol));
        AppendField(hash, Encoding.UTF8.GetBytes(sessionId));
        AppendField(hash, hostHello);
        AppendField(hash, viewerHello);
        return hash.GetHashAndReset();
    }

    static void AppendField(IncrementalHash hash, byte[] field)
    {
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, field.Length);
        hash.AppendData(length);
        hash.AppendData(field);
    }

    static byte[] SignedData(bool initiator, byte[] transcript) =>
        [.. Encoding.UTF8.GetBytes(Protocol + (initiator ? " host" : " viewer")), .. transcript];

    static byte[] Sign(X509Certificate2 certificate, bool initiator, byte[] transcript)
    {
        var data = SignedData(initiator, transcript);
        using (var rsa = certificate.GetRSAPrivateKey())
            if (rsa != null) return rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        using (var ecdsa = certificate.GetECDsaPrivateKey())
            if (ecdsa != null) return ecdsa.SignData(data, HashAlgorithmName.SHA256);
        throw new EndToEndException(L.T("client.e2e.noPrivateKey"));
    }

    static bool Verify(X509Certificate2 certificate, bool initiator, byte[] transcript, byte[] signature)
    {
        var data = SignedData(initiator, transcript);
        using (var rsa = certificate.GetRSAPublicKey())
            if (rsa != null) return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        using (var ecdsa = certificate.GetECDsaPublicKey())
            if (ecdsa != null) return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
        return false;
    }

    sealed record Hello(bool Initiator, string SessionId, byte[] EphemeralKey, byte[] Nonce, byte[] Certificate);

    // hello: magic, role (1 host, 2 viewer), then four fields with a u32 length each: session id, key, nonce, certificate.
    static byte[] EncodeHello(bool initiator, string sessionId, byte[] key, byte[] nonce, byte[] certificate)
    {
        using var ms = new MemoryStream();
        ms.Write(Encoding.ASCII.GetBytes(Protocol));
        ms.WriteByte(initiator ? (byte)1 : (byte)2);
        WriteField(ms, Encoding.UTF8.GetBytes(sessionId));
        WriteField(ms, key);
        WriteField(ms, nonce);
        WriteField(ms, certificate);
        return ms.ToArray();
    }

    static Hello DecodeHello(byte[] message)
    {
        var magic = Encoding.ASCII.GetBytes(Protocol);
        if (message.Length < magic.Length + 1 || !message.AsSpan(0, magic.Length).SequenceEqual(magic))
            throw new EndToEndException(L.T("client.e2e.notHello"));
        var role = message[magic.Length];
        if (role is not (1 or 2)) throw new EndToEndException(L.T("client.e2e.notHello"));
        int offset = magic.Length + 1;
        var session = ReadField(message, ref offset);
        var key = ReadField(message, ref offset);
        var nonce = ReadField(message, ref offset);
        var certificate = ReadField(message, ref offset);
        if (nonce.Length != NonceSize || offset != message.Length) throw new EndToEndException(L.T("client.e2e.notHello"));
        return new Hello(role == 1, Encoding.UTF8.GetString(session), key, nonce, certificate);
    }

    static void WriteField(Stream stream, byte[] field)
    {
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, field.Length);
        stream.Write(length);
        stream.Write(field);
    }

    static byte[] ReadField(byte[] message, ref int offset)
    {
        if (message.Length - offset < 4) throw new EndToEndException(L.T("client.e2e.notHello"));
        var length = BinaryPrimitives.ReadInt32LittleEndian(message.AsSpan(offset));
        offset += 4;
        if (length < 0 || length > message.Length - offset) throw new EndToEndException(L.T("client.e2e.notHello"));
        var field = message.AsSpan(offset, length).ToArray();
        offset += length;
        return field;
    }

    // Handshake messages travel as u32 length + body, before any record key exists.
    internal static async Task WriteMessageAsync(Stream stream, byte[] body, CancellationToken ct)
    {
        var buffer = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(buffer, body.Length);
        body.CopyTo(buffer, 4);
        await stream.WriteAsync(buffer, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    internal static async Task<byte[]> ReadMessageAsync(Stream stream, CancellationToken ct)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, ct).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length <= 0 || length > MaxHandshakeMessage)
            throw new InvalidDataException(L.T("client.e2e.badLength", ("length", length)));
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, ct).ConfigureAwait(false);
        return body;
    }
}

/// <summary>
/// A finished end-to-end handshake: the encrypted stream through the relay, the code both people
/// compare, the peer's certificate, and what a direct path needs to be secured with the same keys.
/// </summary>
public sealed class EndToEndSession
{
    readonly byte[] _directSecret;

    internal EndToEndSession(Stream stream, string verificationCode, X509Certificate2 peerCertificate,
        X509Certificate2 localCertificate, bool initiator, string sessionId, byte[] directSecret)
    {
        Stream = stream;
        VerificationCode = verificationCode;
        PeerCertificate = peerCertificate;
        LocalCertificate = localCertificate;
        Initiator = initiator;
        SessionId = sessionId;
        _directSecret = directSecret;
    }

    /// <summary>Records encrypted end to end, carried by the relay stream.</summary>
    public Stream Stream { get; }
    /// <summary>"1234 5678", the same on both sides only when no one sits in the middle.</summary>
    public string VerificationCode { get; }
    /// <summary>The peer's certificate, checked against the group CA during the handshake.</summary>
    public X509Certificate2 PeerCertificate { get; }
    /// <summary>This side's certificate (with its private key), used for the TLS of a QUIC path.</summary>
    public X509Certificate2 LocalCertificate { get; }
    /// <summary>True on the host, which started the handshake.</summary>
    public bool Initiator { get; }
    public string SessionId { get; }

    /// <summary>
    /// Secures a freshly connected direct stream with keys from this session. Both sides send a
    /// random nonce, derive record keys from the session's direct secret and both nonces, then prove
    /// the keys with an encrypted greeting; a stream to anyone but the peer fails here.
    /// </summary>
    internal async Task<Stream> SecureDirectAsync(Stream raw, CancellationToken ct)
    {
        var own = RandomNumberGenerator.GetBytes(16);
        await EndToEnd.WriteMessageAsync(raw, own, ct).ConfigureAwait(false);
        var theirs = await EndToEnd.ReadMessageAsync(raw, ct).ConfigureAwait(false);
        if (theirs.Length != 16) throw new EndToEndException(L.T("client.e2e.directHello"));
        byte[] hostNonce = Initiator ? own : theirs, viewerNonce = Initiator ? theirs : own;
        var prk = HKDF.Extract(HashAlgorithmName.SHA256, _directSecret, [.. hostNonce, .. viewerNonce]);
        var hostToViewer = EndToEnd.Expand(prk, "direct host to viewer");
        var viewerToHost = EndToEnd.Expand(prk, "direct viewer to host");
        CryptographicOperations.ZeroMemory(prk);
        var secure = new SecureRecordStream(raw, Initiator ? hostToViewer : viewerToHost,
            Initiator ? viewerToHost : hostToViewer, ownsInner: true);

        var greeting = Encoding.UTF8.GetBytes((Initiator ? "host " : "viewer ") + SessionId);
        var expected = Encoding.UTF8.GetBytes((Initiator ? "viewer " : "host ") + SessionId);
        await secure.WriteAsync(greeting, ct).ConfigureAwait(false);
        await secure.FlushAsync(ct).ConfigureAwait(false);
        var received = new byte[expected.Length];
        try { await secure.ReadExactlyAsync(received, ct).ConfigureAwait(false); }
        catch (InvalidDataException) { throw new EndToEndException(L.T("client.e2e.directHello")); }
        if (!received.AsSpan().SequenceEqual(expected)) throw new EndToEndException(L.T("client.e2e.directHello"));
        return secure;
    }
}

/// <summary>
/// A stream of AES-256-GCM records over another stream: u32 length, then ciphertext and tag. Each
/// direction has its own key and counts its records in the nonce, so a record that is changed,
/// dropped, repeated or reordered fails to open.
/// </summary>
internal sealed class SecureRecordStream : Stream
{
    const int MaxRecord = 64 * 1024;
    const int TagSize = 16;

    readonly Stream _inner;
    readonly AesGcm _write;
    readonly AesGcm _read;
    readonly bool _ownsInner;
    ulong _writeCounter;
    ulong _readCounter;
    byte[] _plain = [];
    int _plainOffset;
    int _plainCount;

    public SecureRecordStream(Stream inner, byte[] writeKey, byte[] readKey, bool ownsInner)
    {
        _inner = inner;
        _write = new AesGcm(writeKey, TagSize);
        _read = new AesGcm(readKey, TagSize);
        _ownsInner = ownsInner;
        CryptographicOperations.ZeroMemory(writeKey);
        CryptographicOperations.ZeroMemory(readKey);
    }

    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    static byte[] Nonce(ulong counter)
    {
        var nonce = new byte[12];
        BinaryPrimitives.WriteUInt64LittleEndian(nonce.AsSpan(4), counter);
        return nonce;
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
    {
        // One write of many records, so a frame reaches the socket whole.
        using var output = new MemoryStream();
        do
        {
            var chunk = buffer[..Math.Min(buffer.Length, MaxRecord)];
            buffer = buffer[chunk.Length..];
            var record = new byte[4 + chunk.Length + TagSize];
            BinaryPrimitives.WriteInt32LittleEndian(record, chunk.Length + TagSize);
            _write.Encrypt(Nonce(_writeCounter++), chunk.Span, record.AsSpan(4, chunk.Length),
                record.AsSpan(4 + chunk.Length, TagSize), record.AsSpan(0, 4));
            output.Write(record);
        } while (buffer.Length > 0);
        await _inner.WriteAsync(output.GetBuffer().AsMemory(0, (int)output.Length), ct).ConfigureAwait(false);
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();

    public override void Write(byte[] buffer, int offset, int count) =>
        WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        if (buffer.Length == 0) return 0;
        if (_plainCount == 0)
        {
            var header = new byte[4];
            // A clean end between records is the end of the stream; anywhere else it is truncation.
            int got = 0;
            while (got < 4)
            {
                var n = await _inner.ReadAsync(header.AsMemory(got), ct).ConfigureAwait(false);
                if (n == 0)
                {
                    if (got == 0) return 0;
                    throw new EndOfStreamException();
                }
                got += n;
            }
            var length = BinaryPrimitives.ReadInt32LittleEndian(header);
            if (length < TagSize || length > MaxRecord + TagSize)
                throw new InvalidDataException(L.T("client.e2e.badLength", ("length", length)));
            var record = new byte[length];
            await _inner.ReadExactlyAsync(record, ct).ConfigureAwait(false);
            var plain = new byte[length - TagSize];
            try
            {
                _read.Decrypt(Nonce(_readCounter++), record.AsSpan(0, plain.Length), record.AsSpan(plain.Length), plain, header);
            }
            catch (AuthenticationTagMismatchException)
            {
                throw new InvalidDataException(L.T("client.e2e.tampered"));
            }
            _plain = plain;
            _plainOffset = 0;
            _plainCount = plain.Length;
            if (_plainCount == 0) return await ReadAsync(buffer, ct).ConfigureAwait(false);
        }
        var take = Math.Min(buffer.Length, _plainCount);
        _plain.AsMemory(_plainOffset, take).CopyTo(buffer);
        _plainOffset += take;
        _plainCount -= take;
        return take;
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override Task FlushAsync(CancellationToken ct) => _inner.FlushAsync(ct);
    public override void Flush() => _inner.Flush();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _write.Dispose();
            _read.Dispose();
            if (_ownsInner) _inner.Dispose();
        }
        base.Dispose(disposing);
    }
}
