// Stand-in for the relay server, which is not part of this program: a small working relay written from
// the client's own calls (TLS with client certificates of its CA, device registration, hosting, viewer
// routing, device passwords, peer lists, STUN). It is for trying and testing the client, not for service.
using Relay;
using Shared;

var (command, name, options) = Parse(args);
var folder = options.GetValueOrDefault("folder") ?? "relay-data";
try
{
    switch (command)
    {
        case "init":
        {
            var store = RelayStore.Create(folder, options.GetValueOrDefault("ca") ?? "Relay stand-in CA",
                options.GetValueOrDefault("name") ?? "localhost");
            Console.WriteLine($"Made the CA and the server certificate in {Path.GetFullPath(store.Folder)}");
            return 0;
        }
        case "group" or "legacy" when name is not null && options.TryGetValue("password", out var password):
        {
            var store = RelayStore.Open(folder);
            var validity = TimeSpan.FromDays(int.Parse(options.GetValueOrDefault("days") ?? "365"));
            string file;
            if (command == "group")
            {
                var group = new GroupRecord
                {
                    Name = name,
                    PasswordMode = options.GetValueOrDefault("mode") ?? "auto",
                    ListDisabled = options.ContainsKey("list-disabled"),
                };
                var (groupId, certificate) = store.MakeGroup(group, options.GetValueOrDefault("relay") ?? "127.0.0.1:7443", validity);
                using (certificate)
                {
                    file = Path.Combine(store.Folder, FileName(name) + ".pfx");
                    File.WriteAllBytes(file, Certificates.ExportPfx(certificate, store.Ca, password!));
                }
                Console.WriteLine($"Group {groupId}: certificate {Path.GetFullPath(file)}");
            }
            else
            {
                using var certificate = store.MakeLegacy(name, validity);
                file = Path.Combine(store.Folder, FileName(name) + "-legacy.pfx");
                File.WriteAllBytes(file, Certificates.ExportPfx(certificate, store.Ca, password!));
                Console.WriteLine($"Legacy device {Certificates.Describe(certificate).DisplayId}: certificate {Path.GetFullPath(file)}");
            }
            return 0;
        }
        case "serve":
        {
            var store = RelayStore.Open(folder);
            await using var server = new RelayServer(store, options.GetValueOrDefault("host") ?? "127.0.0.1",
                int.Parse(options.GetValueOrDefault("port") ?? "7443"), Console.WriteLine);
            using var stop = new CancellationTokenSource();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
            server.Start();
            try { await Task.Delay(Timeout.Infinite, stop.Token); } catch (OperationCanceledException) { }
            return 0;
        }
        default:
            Console.Error.WriteLine("Usage: init [--folder F] [--name host] | group NAME --password P [--mode auto|own|none] [--list-disabled] [--relay host:port] [--days N] | legacy NAME --password P | serve [--host 127.0.0.1] [--port 7443]");
            return 2;
    }
}
catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException or FormatException
    or InvalidDataException or System.Security.Cryptography.CryptographicException or System.Net.Sockets.SocketException)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}

// "command [name] --key value --flag": options without a value map to "".
static (string? Command, string? Name, Dictionary<string, string?> Options) Parse(string[] args)
{
    var options = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
    string? name = null;
    for (var i = 1; i < args.Length; i++)
    {
        if (args[i].StartsWith("--", StringComparison.Ordinal))
            options[args[i][2..]] = i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal) ? args[++i] : "";
        else name ??= args[i];
    }
    return (args.FirstOrDefault(), name, options);
}

static string FileName(string name) =>
    new string(name.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
