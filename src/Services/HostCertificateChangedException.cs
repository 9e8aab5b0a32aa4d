namespace RemoteClient.Services;

/// <summary>
/// The host certificate presented for the target has changed.
/// </summary>
public sealed class HostCertificateChangedException : Exception
{
    /// <summary>
    /// Carries only a message, with no inner exception.
    /// </summary>
    public HostCertificateChangedException(string message) : base(message)
    {
    }
}
