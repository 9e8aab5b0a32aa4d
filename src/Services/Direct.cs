using System.IO;
using System.Net;
using System.Net.Quic;
using System.Security.Cryptography;
using Shared;

namespace RemoteClient.Services;

/// <summary>A direct stream to a peer with a description of its path; disposing it closes the stream
/// and then runs the close action.</summary>
public sealed class DirectChannel : IDisposable
{
	private readonly Action _close;
	private int _disposed;

	public Stream Stream { get; }
	public string Description { get; }

	internal DirectChannel(Stream stream, string description, Action close)
	{ Stream = stream; Description = description; _close = close; }

	public void Dispose()
	{
		// Makes Dispose run once even when called twice or concurrently. The close action still
		// runs if disposing the stream throws.
		if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
		try { Stream.Dispose(); } catch { }
		try { _close(); } catch { }
	}
}

/// <summary>Settings for direct paths to a peer: whether they are tried, the STUN server, an optional
/// UPnP gateway lookup and the transports allowed.</summary>
public sealed record DirectOptions(
	bool Enabled,
	IPEndPoint StunServer,
	Func<CancellationToken, Task<UpnpGateway?>>? Upnp = null,
	DirectTransports Transports = DirectTransports.All);
