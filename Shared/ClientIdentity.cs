using System.Security.Cryptography.X509Certificates;

namespace Shared;

/// <summary>A client certificate with its private key, the CA it chains to, and what it says it is.</summary>
public sealed class ClientIdentity : IDisposable
{
    ClientIdentity(X509Certificate2 certificate, X509Certificate2 ca, string path)
    {
        Certificate = certificate;
        Ca = ca;
        Path = path;
        Info = Certificates.Describe(certificate);
    }

    public PeerIdentity Info { get; }
    /// <summary>The certificate, with its private key.</summary>
    public X509Certificate2 Certificate { get; }
    public X509Certificate2 Ca { get; }
    /// <summary>The file the certificate came from.</summary>
    public string Path { get; }

    /// <summary>Takes ownership of both certificates; they are disposed with the identity.</summary>
    /// <exception cref="InvalidDataException">The certificate has no private key or describes no known kind.</exception>
    public static ClientIdentity FromCertificate(X509Certificate2 certificate, X509Certificate2 ca, string path)
    {
        if (!certificate.HasPrivateKey) throw new InvalidDataException(L.T("certs.noPrivateKey"));
        return new ClientIdentity(certificate, ca, path);
    }

    public void Dispose()
    {
        Certificate.Dispose();
        Ca.Dispose();
    }
}
