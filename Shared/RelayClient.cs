using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Shared;

/// <summary>Opens connections to the relay.</summary>
public static class RelayClient
{
    /// <summary>The relay's reason key when the client certificate does not chain to its CA or has expired.</summary>
    public const string CertificateRejectedKey = "reason.certificateRejected";

    /// <summary>
    /// Connects over TLS with the identity's certificate, accepts only a relay certificate of the
    /// identity's CA, states the purpose ("register", "host", "connect", "password-get",
    /// "password-set", "peer-list") and returns after the relay's hello. A refusal comes as
    /// <see cref="RemoteException"/>; a refused certificate as <see cref="AuthenticationException"/>.
    /// </summary>
    public static async Task<RelayConnection> ConnectAsync(ClientIdentity identity, string host, int port, string purpose,
        Action<string>? log, CancellationToken ct)
    {
        var tcp = new TcpClient { NoDelay = true };
        SslStream? ssl = null;
        try
        {
            await tcp.ConnectAsync(host, port, ct).ConfigureAwait(false);
            ssl = new SslStream(tcp.GetStream(), false);
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = host,
                ClientCertificates = [identity.Certificate],
                // Always offer the identity's certificate, whatever issuers the relay names.
                LocalCertificateSelectionCallback = (_, _, _, _, _) => identity.Certificate,
                // The relay is trusted through the group's CA, not the system roots; the name is not
                // checked because the address often is a bare IP the certificate does not list.
                RemoteCertificateValidationCallback = (_, certificate, _, _) => IsRelayCertificate(certificate, identity.Ca, log),
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            }, ct).ConfigureAwait(false);

            await Frame.WriteJsonAsync(ssl, new ClientHelloMessage(purpose, Environment.MachineName), ct).ConfigureAwait(false);
            var (_, body) = await Frame.ReadAsync(ssl, ct).ConfigureAwait(false);
            var kind = Frame.PeekKind(body);
            if (kind == "failed")
            {
                var failed = Json.Deserialize<FailedMessage>(body);
                // A refused certificate is an authentication failure (the host counts those to renew).
                if (failed.ErrorKey == CertificateRejectedKey)
                    throw new AuthenticationException(L.Localize(failed.Error, failed.ErrorKey, failed.ErrorArgs));
                throw RemoteException.From(failed);
            }
            if (kind != Json.KindOf(typeof(HelloMessage)))
                throw new InvalidDataException(L.T("shared.relay.unexpected", ("kind", kind)));
            var hello = Json.Deserialize<HelloMessage>(body);
            log?.Invoke(L.T("shared.relay.log.connected", ("server", $"{host}:{port}"), ("purpose", purpose)));
            return new RelayConnection(tcp, ssl, hello);
        }
        catch
        {
            ssl?.Dispose();
            tcp.Dispose();
            throw;
        }
    }

    static bool IsRelayCertificate(X509Certificate? certificate, X509Certificate2 ca, Action<string>? log)
    {
        if (certificate is null) return false;
        using var relay = X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
        if (Certificates.Validate(relay, ca, "server", out var error)) return true;
        log?.Invoke(L.T("shared.relay.log.untrusted", ("error", error)));
        return false;
    }
}
