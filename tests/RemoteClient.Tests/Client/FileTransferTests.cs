/*
 * Drives the viewer's file API end to end against a real HostFileTransfer through a HostSide link,
 * with both ends working on one per-test temp folder, so "remote" paths are ordinary local paths.
 * The tests check root and folder listing, chunked download and upload with progress, overwrite
 * rules, folder creation and deletion, and the host's error keys for missing paths or when files
 * are not allowed. They also check that a refused or cancelled transfer frees that direction's
 * single turn, so a following transfer is served rather than answered "busy".
 */
using RemoteClient.Services;
using Shared;

namespace RemoteClient.Tests.Client;

/// <summary>The viewer's file API against the host's own HostFileTransfer, on a temp folder.</summary>
public sealed class FileTransferTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own uniquely named folder
    /// and never sees another test's files.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("file-transfer-").FullName;

    /// <summary>
    /// Runs after each test and removes both the "remote" and local files in one recursive delete.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    static byte[] RandomBytes(int length)
    {
        var data = new byte[length];
        Random.Shared.NextBytes(data);
        return data;
    }

    [Fact]
    public async Task FilesListDownloadUploadMakeFolderAndDelete()
    {
        using var host = await HostSide.StartAsync();
        var viewer = host.Viewer;
        var ct = CancellationToken.None;
        var remote = Path.Combine(_root, "remote");
        Directory.CreateDirectory(Path.Combine(remote, "b-folder"));
        // At 64 KiB per chunk, 300,000 bytes is four full chunks (262,144 bytes) and a final chunk
        // of 37,856 bytes, so a partial last chunk is covered too.
        var content = RandomBytes(300_000);  // several 64 KiB chunks
        File.WriteAllBytes(Path.Combine(remote, "a.bin"), content);

        // Roots come from the host's machine; the test only requires at least one root, all of
        // them folders, and a non-empty default path.
        var roots = await viewer.GetFileRootsAsync(ct);
        Assert.NotEmpty(roots.Entries);
        Assert.All(roots.Entries, root => Assert.True(root.IsDirectory));
        Assert.False(string.IsNullOrEmpty(roots.DefaultPath));

        var list = await viewer.ListFilesAsync(remote, ct);
        Assert.Equal(Path.GetFullPath(remote), list.Path);
        // Folders are expected before files even though "a.bin" sorts ahead of "b-folder" by name,
        // which is also why the file's size is read from the second entry.
        Assert.Equal(["b-folder", "a.bin"], list.Entries.Select(e => e.Name));
        Assert.Equal(content.Length, list.Entries[1].Size);

        var local = Path.Combine(_root, "local.bin");
        long reported = 0;
        // SyncProgress makes `reported` hold the last value as soon as the await finishes; with a
        // posted callback the final report could arrive later.
        await viewer.DownloadFileAsync(Path.Combine(remote, "a.bin"), local, new SyncProgress(n => reported = n), ct);
        Assert.Equal(content, File.ReadAllBytes(local));
        // Progress reports the running total, so the last report equals the full 300,000 bytes.
        Assert.Equal(content.Length, reported);
        // A finished download leaves only the target file, with no ".part" file beside it.
        Assert.False(File.Exists(local + ".part"));

        var upload = RandomBytes(200_000);
        File.WriteAllBytes(local, upload);
        var target = Path.Combine(remote, "up.bin");
        await viewer.UploadFileAsync(local, target, overwrite: false, null, ct);
        Assert.Equal(upload, File.ReadAllBytes(target));
        // A second upload to an existing target without overwrite is refused with the host's
        // targetExists key.
        var exists = await Assert.ThrowsAsync<RemoteException>(() => viewer.UploadFileAsync(local, target, false, null, ct));
        Assert.Equal("client.filesvc.targetExists", exists.Key);
        File.WriteAllBytes(local, content);
        // With overwrite the same target is replaced, here by the 300,000-byte content in place of
        // the 200,000-byte upload.
        await viewer.UploadFileAsync(local, target, overwrite: true, null, ct);
        Assert.Equal(content, File.ReadAllBytes(target));

        var folder = Path.Combine(remote, "made");
        await viewer.CreateFolderAsync(folder, ct);
        Assert.True(Directory.Exists(folder));
        // The remote folder still holds a.bin, b-folder, up.bin and made, so deleting it as a
        // directory is refused with notEmpty rather than removing its contents.
        var notEmpty = await Assert.ThrowsAsync<RemoteException>(() => viewer.DeleteFileAsync(remote, directory: true, ct));
        Assert.Equal("client.filesvc.notEmpty", notEmpty.Key);
        // The freshly made folder is empty, so the same directory delete succeeds.
        await viewer.DeleteFileAsync(folder, directory: true, ct);
        Assert.False(Directory.Exists(folder));
        await viewer.DeleteFileAsync(target, directory: false, ct);
        Assert.False(File.Exists(target));
    }

    /// <summary>Reports on the calling thread, unlike Progress&lt;T&gt;.</summary>
    sealed class SyncProgress(Action<long> report) : IProgress<long>
    {
        /// <summary>
        /// Calls the delegate directly inside Report, so a value is stored before the transfer goes
        /// on; the cancel test relies on this to cancel from within the first report.
        /// </summary>
        public void Report(long value) => report(value);
    }

    /// <summary>
    /// With files allowed, each operation aims at a path under a folder that does not exist and
    /// gets a path-specific key; with files not allowed, every operation, including listing the
    /// roots, gets the same denied key.
    /// </summary>
    [Theory]
    [InlineData(true, "list", "client.filesvc.noFolder")]
    [InlineData(true, "download", "client.filesvc.fileNotFound")]
    [InlineData(true, "upload", "client.filesvc.targetFolderMissing")]
    [InlineData(true, "delete", "client.filesvc.fileNotFound")]
    [InlineData(false, "roots", "client.filesvc.denied")]
    [InlineData(false, "list", "client.filesvc.denied")]
    [InlineData(false, "download", "client.filesvc.denied")]
    [InlineData(false, "upload", "client.filesvc.denied")]
    [InlineData(false, "mkdir", "client.filesvc.denied")]
    public async Task FilesRefusedPathOrFilesNotAllowedGiveTheHostsError(bool allowFiles, string operation, string key)
    {
        using var host = await HostSide.StartAsync(allowFiles: allowFiles);
        var viewer = host.Viewer;
        var ct = CancellationToken.None;
        var missing = Path.Combine(_root, "missing", "x.bin");
        var local = Path.Combine(_root, "local.bin");
        File.WriteAllBytes(local, [1, 2, 3]);

        // The default arm is the "mkdir" case.
        Task call = operation switch
        {
            "roots" => viewer.GetFileRootsAsync(ct),
            "list" => viewer.ListFilesAsync(Path.GetDirectoryName(missing)!, ct),
            "download" => viewer.DownloadFileAsync(missing, Path.Combine(_root, "got.bin"), null, ct),
            "upload" => viewer.UploadFileAsync(local, missing, false, null, ct),
            "delete" => viewer.DeleteFileAsync(missing, false, ct),
            _ => viewer.CreateFolderAsync(Path.Combine(_root, "new"), ct),
        };
        // The call was started above, so the lambda only awaits that task to capture its
        // exception.
        var error = await Assert.ThrowsAsync<RemoteException>(() => call);
        Assert.Equal(key, error.Key);
        // The message is the localized text of the key with no arguments, so the viewer shows the
        // host's wording unchanged.
        Assert.Equal(L.T(key), error.Message);
        // A refused download or folder creation must leave nothing behind on either side.
        Assert.False(File.Exists(Path.Combine(_root, "got.bin")));
        Assert.False(Directory.Exists(Path.Combine(_root, "new")));

        // Each transfer direction is free again: a refused one does not hold its turn.
        if (allowFiles)
        {
            // local.bin is read through the host, which shares this machine, so this download only
            // succeeds if the earlier refusal released the download turn.
            await viewer.DownloadFileAsync(local, Path.Combine(_root, "copy.bin"), null, ct);
            Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(_root, "copy.bin")));
        }
    }

    [Fact]
    public async Task CancelStopsADownloadAndFreesTheTurn()
    {
        using var host = await HostSide.StartAsync();
        var source = Path.Combine(_root, "big.bin");
        // 64 MiB is far more than one progress step, so cancelling on the first report stops the
        // transfer well before it ends.
        File.WriteAllBytes(source, RandomBytes(64 * 1024 * 1024));
        var local = Path.Combine(_root, "big.copy");

        using var cancel = new CancellationTokenSource();
        long cancelledAt = 0;
        var progress = new SyncProgress(received =>
        {
            // Only the first reported total is kept; later reports can still come in while the
            // cancel takes effect.
            if (cancelledAt == 0) cancelledAt = received;
            cancel.Cancel();
        });
        // ThrowsAnyAsync accepts any OperationCanceledException subtype, such as
        // TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => host.Viewer.DownloadFileAsync(source, local, progress, cancel.Token));
        Assert.True(cancelledAt > 0);
        // A cancelled download removes both the target and its ".part" file.
        Assert.False(File.Exists(local));
        Assert.False(File.Exists(local + ".part"));

        // The host has stopped sending: its one download slot takes the next request, not "busy",
        // and the link still carries whole frames after a cancel cut the host's writes short.
        var small = Path.Combine(_root, "small.bin");
        File.WriteAllBytes(small, [9]);
        // The host may still be winding down the cancelled send, so "busy" answers are retried
        // until the slot is free; any other error escapes Until and fails the test.
        await HostSide.Until(() =>
        {
            try
            {
                // Until takes a synchronous condition, so each attempt blocks on the download,
                // bounded to 15 seconds.
                host.Viewer.DownloadFileAsync(small, local, null, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(15)).GetAwaiter().GetResult();
                return true;
            }
            catch (RemoteException e) when (e.Key == "client.filesvc.busy") { return false; }
        });
        // The one-byte file replaces the same local path, proving a whole, correct frame sequence
        // arrived after the cut-short one.
        Assert.Equal([9], File.ReadAllBytes(local));
    }
}
