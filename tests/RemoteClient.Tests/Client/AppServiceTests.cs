/*
 * Tests small pieces of the client's startup and service code. These are how the command line
 * becomes a StartArguments role, how CertRow writes its OutgoingOnly flag back to its entry, the
 * limits of ServiceFolderSecurity.ReadPlainFile, and how ClientServiceSettings loads version 1
 * settings. Each test gets its own temp folder, removed on Dispose.
 */
using RemoteClient.Service;
using RemoteClient.Services;
using Shared;

namespace RemoteClient.Tests;

public class AppServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("ara-app-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Theory]
    [InlineData("", nameof(StartRole.Window), null, null, null)]
    [InlineData("--tray", nameof(StartRole.Tray), null, null, null)]
    [InlineData("--service", nameof(StartRole.Service), null, null, null)]
    [InlineData("--agent", nameof(StartRole.Agent), null, null, null)]
    [InlineData("--service-install|--request|C:\\r.json|--result|C:\\out.txt", nameof(StartRole.ServiceCommand), "--service-install", "C:\\r.json", "C:\\out.txt")]
    public void CommandLineRolesAreToldApart(string line, string role, string? command, string? request, string? result)
    {
        // In the test data, '|' separates arguments; an empty line means no arguments at all, not
        // one empty argument.
        var parsed = StartArguments.Parse(line.Length == 0 ? [] : line.Split('|'));

        // For the plain roles, the command, request and result are all null; only the
        // service-command form fills them from the flags that follow.
        Assert.Equal(new StartArguments(Enum.Parse<StartRole>(role), command, request, result), parsed);
    }

    [Fact]
    public void CertRowWritesOutgoingOnlyToItsEntryAndCallsBack()
    {
        var entry = new CertificateEntry { Path = "a.pfx" };
        CertRow? changed = null;
        var row = new CertRow(entry) { OutgoingOnlyChanged = r => changed = r };

        row.OutgoingOnly = true;

        // The flag is set on the entry that the row wraps, and the callback gets that same row.
        Assert.True(entry.OutgoingOnly);
        Assert.Same(row, changed);
    }

    [Fact]
    public void ReadPlainFileRefusesAFileOverItsBoundAndALink()
    {
        string file = Path.Combine(_folder, "device-key.bin");
        File.WriteAllBytes(file, new byte[100]);
        string link = Path.Combine(_folder, "link.bin");
        File.CreateSymbolicLink(link, file);

        // The size bound is inclusive: a 100-byte file reads with a bound of 100 and gives null
        // with 99.
        Assert.Equal(100, ServiceFolderSecurity.ReadPlainFile(file, 100)?.Length);
        Assert.Null(ServiceFolderSecurity.ReadPlainFile(file, 99));
        // A symbolic link is refused even when its target is a readable file within the bound.
        Assert.Null(ServiceFolderSecurity.ReadPlainFile(link, 1000));
        // A missing file gives null, not an exception.
        Assert.Null(ServiceFolderSecurity.ReadPlainFile(Path.Combine(_folder, "missing"), 1000));
    }

    [Fact]
    public void VersionOneServiceSettingsMigrateTheLegacyCertificateIntoOneEntry()
    {
        string path = Path.Combine(_folder, "service.json");
        File.WriteAllText(path, """{"version":1,"relayHost":"relay.example","certPath":"C:\\old\\device.pfx","protectedPassword":"c2VjcmV0"}""");

        // The file is loaded twice; the entry and version checks use the second load, and the
        // relay host check uses the first.
        var settings = ClientServiceSettings.Load(path)!;
        var reloaded = ClientServiceSettings.Load(path)!;

        // The version 1 certPath and protectedPassword become the one entry of Certificates, and
        // the version then reads 2.
        var entry = Assert.Single(reloaded.Certificates);
        Assert.Equal("C:\\old\\device.pfx", entry.Path);
        Assert.Equal("c2VjcmV0", entry.ProtectedPassword);
        Assert.Equal(2, reloaded.Version);
        Assert.Equal("relay.example", settings.RelayHost);

        // No service.json on this machine: the service's roles start from the defaults.
        Assert.False(File.Exists(ClientServiceSettings.FilePath));
        Assert.Empty(ClientServiceSettings.Load().Certificates);
    }
}
