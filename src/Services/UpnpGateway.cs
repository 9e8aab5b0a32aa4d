using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace RemoteClient.Services;

/// <summary>
/// An internet gateway device found by SSDP (UPnP IGD): its WANIPConnection or WANPPPConnection
/// control URL and the local address that faces it. Used to map the host's direct ports on the router.
/// </summary>
public sealed class UpnpGateway
{
    static readonly IPEndPoint SsdpGroup = new(IPAddress.Parse("239.255.255.250"), 1900);
    static readonly string[] ServiceTypes =
    [
        "urn:schemas-upnp-org:service:WANIPConnection:2",
        "urn:schemas-upnp-org:service:WANIPConnection:1",
        "urn:schemas-upnp-org:service:WANPPPConnection:1",
    ];
    /// <summary>A mapping outlives a crash by at most this long; a session that runs longer keeps its established connection.</summary>
    static readonly TimeSpan MappingLease = TimeSpan.FromHours(2);
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    readonly Uri _control;
    readonly string _serviceType;

    UpnpGateway(Uri control, string serviceType, IPAddress localAddress)
    {
        _control = control;
        _serviceType = serviceType;
        LocalAddress = localAddress;
    }

    /// <summary>This machine's address on the router's side, the target of every mapping.</summary>
    public IPAddress LocalAddress { get; }

    /// <summary>
    /// Searches the local network for a gateway for at most <paramref name="timeout"/>; null when
    /// none answers or none offers a connection service.
    /// </summary>
    public static async Task<UpnpGateway?> DiscoverAsync(TimeSpan timeout, CancellationToken ct)
    {
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        wait.CancelAfter(timeout);
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Any, 0));
        foreach (var type in ServiceTypes.Prepend("urn:schemas-upnp-org:device:InternetGatewayDevice:1"))
        {
            var search = "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: "
                + type + "\r\n\r\n";
            await socket.SendToAsync(Encoding.ASCII.GetBytes(search), SocketFlags.None, SsdpGroup, wait.Token).ConfigureAwait(false);
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var buffer = new byte[4096];
        try
        {
            while (true)
            {
                var received = await socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), wait.Token)
                    .ConfigureAwait(false);
                var location = Header(Encoding.ASCII.GetString(buffer, 0, received.ReceivedBytes), "LOCATION");
                if (location == null || !seen.Add(location) || !Uri.TryCreate(location, UriKind.Absolute, out var uri)
                    || uri.Scheme != Uri.UriSchemeHttp) continue;
                try
                {
                    if (await FromDescriptionAsync(uri, wait.Token).ConfigureAwait(false) is { } gateway) return gateway;
                }
                // A device that answers badly is skipped; the search goes on.
                catch (Exception ex) when (ex is not OperationCanceledException) { }
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
    }

    static string? Header(string response, string name)
    {
        foreach (var line in response.Split("\r\n"))
        {
            var colon = line.IndexOf(':');
            if (colon > 0 && line[..colon].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                return line[(colon + 1)..].Trim();
        }
        return null;
    }

    /// <summary>Reads the device description at <paramref name="location"/> and picks its first connection service.</summary>
    static async Task<UpnpGateway?> FromDescriptionAsync(Uri location, CancellationToken ct)
    {
        var xml = XDocument.Parse(await Http.GetStringAsync(location, ct).ConfigureAwait(false));
        XNamespace ns = "urn:schemas-upnp-org:device-1-0";
        var baseText = xml.Root?.Element(ns + "URLBase")?.Value;
        var baseUri = Uri.TryCreate(baseText, UriKind.Absolute, out var declared) ? declared : location;
        var services = xml.Descendants(ns + "service").ToList();
        foreach (var type in ServiceTypes)
        {
            var service = services.FirstOrDefault(s => s.Element(ns + "serviceType")?.Value.Trim() == type);
            var control = service?.Element(ns + "controlURL")?.Value.Trim();
            if (string.IsNullOrEmpty(control) || !Uri.TryCreate(baseUri, control, out var controlUri)) continue;
            // The local address is the one the system routes toward the gateway.
            using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            var gatewayAddress = (await Dns.GetHostAddressesAsync(controlUri.Host, ct).ConfigureAwait(false))
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (gatewayAddress == null) continue;
            probe.Connect(new IPEndPoint(gatewayAddress, controlUri.Port));
            return new UpnpGateway(controlUri, type, ((IPEndPoint)probe.LocalEndPoint!).Address);
        }
        return null;
    }

    /// <summary>The router's outside address, or null when it has none to tell.</summary>
    public async Task<IPAddress?> GetExternalAddressAsync(CancellationToken ct)
    {
        var response = await InvokeAsync("GetExternalIPAddress", [], ct).ConfigureAwait(false);
        var text = response?.Descendants().FirstOrDefault(e => e.Name.LocalName == "NewExternalIPAddress")?.Value;
        return IPAddress.TryParse(text, out var address) && !address.Equals(IPAddress.Any) ? address : null;
    }

    /// <summary>Maps <paramref name="externalPort"/> on the router to <paramref name="internalPort"/> here ("TCP" or "UDP"); false when the router refuses.</summary>
    public async Task<bool> AddPortMappingAsync(string protocol, int externalPort, int internalPort, CancellationToken ct) =>
        await InvokeAsync("AddPortMapping",
        [
            ("NewRemoteHost", ""),
            ("NewExternalPort", externalPort.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ("NewProtocol", protocol),
            ("NewInternalPort", internalPort.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ("NewInternalClient", LocalAddress.ToString()),
            ("NewEnabled", "1"),
            ("NewPortMappingDescription", "ARA Client (direct)"),
            ("NewLeaseDuration", ((int)MappingLease.TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture)),
        ], ct).ConfigureAwait(false) != null;

    /// <summary>Removes a mapping made by <see cref="AddPortMappingAsync"/>.</summary>
    public async Task<bool> DeletePortMappingAsync(string protocol, int externalPort, CancellationToken ct) =>
        await InvokeAsync("DeletePortMapping",
        [
            ("NewRemoteHost", ""),
            ("NewExternalPort", externalPort.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ("NewProtocol", protocol),
        ], ct).ConfigureAwait(false) != null;

    /// <summary>One SOAP action on the control URL; the response body, or null when the router answers with a fault.</summary>
    async Task<XElement?> InvokeAsync(string action, (string Name, string Value)[] arguments, CancellationToken ct)
    {
        var body = new StringBuilder()
            .Append("<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" ")
            .Append("s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>")
            .Append("<u:").Append(action).Append(" xmlns:u=\"").Append(_serviceType).Append("\">");
        foreach (var (name, value) in arguments)
            body.Append('<').Append(name).Append('>').Append(SecurityElement.Escape(value)).Append("</").Append(name).Append('>');
        body.Append("</u:").Append(action).Append("></s:Body></s:Envelope>");

        using var request = new HttpRequestMessage(HttpMethod.Post, _control)
        {
            Content = new StringContent(body.ToString(), Encoding.UTF8, "text/xml"),
        };
        request.Headers.TryAddWithoutValidation("SOAPAction", "\"" + _serviceType + "#" + action + "\"");
        using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) return null;
        var xml = XDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        return xml.Descendants().FirstOrDefault(e => e.Name.LocalName == action + "Response");
    }
}
