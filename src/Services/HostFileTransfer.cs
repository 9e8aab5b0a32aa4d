/*
 * Serves a remote peer's file requests on the host: listing drives and folders, streaming a file
 * down in chunks, receiving an upload into a temporary file, and creating or deleting entries.
 * JSON requests arrive through HandleJsonAsync and are answered through the supplied write
 * delegate, while upload bytes arrive separately through HandleChunk. At most one upload and one
 * download run at a time, tracked in fields guarded by _gate. An upload must be opened by a
 * file-upload-request before chunks are accepted, and it ends with file-upload-complete, which
 * checks the byte count and moves the temporary file onto the target. When the allowed flag is
 * false, roots, list, download, upload, mkdir and delete requests are answered with a denied
 * error.
 */
using System.Buffers.Binary;
using Shared;

namespace RemoteClient.Services;

public sealed class HostFileTransfer : IDisposable
{
    /// <summary>
    /// Each download frame carries up to 65536 bytes of file data after a 4-byte request id, and
    /// the same size is the FileStream buffer size for both directions.
    /// </summary>
    private const int ChunkSize = 64 * 1024;

    /// <summary>
    /// Sends one frame of the given type; replies and download chunks both go through it, and it
    /// can be called from the background download task while requests are still being handled.
    /// </summary>
    private readonly Func<FrameType, byte[], CancellationToken, Task> _write;
    /// <summary>
    /// Downloads run detached from the request's token, so this token is what stops them when the
    /// session ends.
    /// </summary>
    private readonly CancellationToken _sessionToken;
    private readonly bool _allowed;

    /// <summary>
    /// Guards the upload fields and the download slot; chunk writes and download reads happen
    /// outside it.
    /// </summary>
    private readonly object _gate = new();

    private FileStream? _upload;
    private string? _uploadTemp;
    private string? _uploadTarget;
    private long _uploadExpected;
    private long _uploadReceived;
    /// <summary>
    /// -1 means no upload is open; chunks and completions are matched against this id.
    /// </summary>
    private int _uploadId = -1;
    private bool _uploadOverwrite;

    /// <summary>
    /// Non-null exactly while a download is running, which makes its presence the busy check.
    /// </summary>
    private CancellationTokenSource? _downloadCts;
    private int _downloadId = -1;

    public HostFileTransfer(
        Func<FrameType, byte[], CancellationToken, Task> write,
        bool allowed,
        CancellationToken sessionToken)
    {
        _write = write;
        _allowed = allowed;
        _sessionToken = sessionToken;
    }

    /// <summary>
    /// Payload layout is a 4-byte little-endian request id followed by raw file bytes; payloads
    /// shorter than 4 bytes, or for an id other than the open upload, are dropped silently.
    /// </summary>
    public void HandleChunk(byte[] payload)
    {
        if (payload.Length < 4) return;
        int requestId = BinaryPrimitives.ReadInt32LittleEndian(payload);
        FileStream? stream;
        lock (_gate)
        {
            stream = _upload;
            if (stream == null || requestId != _uploadId) return;
        }
        // The write runs outside the lock, so if a cancel or completion disposes the stream
        // meanwhile, the write throws and the exception is swallowed here.
        try
        {
            stream.Write(payload, 4, payload.Length - 4);
            lock (_gate)
            {
                // The id is checked again so bytes are not credited to an upload that was closed
                // in between; a 1004-byte payload adds 1000.
                if (requestId == _uploadId) _uploadReceived += payload.Length - 4;
            }
        }
        catch
        {
            // Completion reports the failure and cleans the temporary file.
        }
    }

    /// <summary>
    /// Dispatches on the message kind; unknown kinds are ignored, and any exception other than
    /// cancellation, including a failed deserialize, is swallowed, so such a request gets no reply.
    /// </summary>
    public async Task HandleJsonAsync(string kind, byte[] payload, CancellationToken ct)
    {
        try
        {
            switch (kind)
            {
                case "file-roots-request":
                    {
                        var request = Json.Deserialize<FileRootsRequest>(payload);
                        if (!_allowed)
                        {
                            await SendRootsAsync(request.RequestId, [], "", Denied, ct);
                            break;
                        }
                        var roots = GetRoots();
                        // Default path falls back from the user profile to the first ready drive
                        // root, then the system drive root, then "C:\\".
                        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                        if (string.IsNullOrWhiteSpace(home) || !Directory.Exists(home))
                        {
                            home = roots.FirstOrDefault()?.FullPath ?? Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
                        }
                        await SendRootsAsync(request.RequestId, roots, home, null, ct);
                        break;
                    }
                case "file-list-request":
                    {
                        var request = Json.Deserialize<FileListRequest>(payload);
                        if (!_allowed)
                        {
                            await SendListAsync(request.RequestId, request.Path, [], Denied, ct);
                            break;
                        }
                        var (path, entries, error) = ListDirectory(request.Path);
                        await SendListAsync(request.RequestId, path, entries, error, ct);
                        break;
                    }
                case "file-download-request":
                    {
                        var request = Json.Deserialize<FileDownloadRequest>(payload);
                        if (!_allowed)
                        {
                            // A denied download gets both a failed start and a transfer end, so
                            // the peer sees the transfer close.
                            await SendJsonAsync(DownloadFailed(request.RequestId, Denied), ct);
                            await SendJsonAsync(TransferEnd(request.RequestId, Denied), ct);
                            break;
                        }
                        // Not awaited, so the message loop keeps handling requests, including
                        // file-cancel, while the file streams; SendFileAsync reports its own
                        // errors.
                        _ = SendFileAsync(request.RequestId, request.Path);
                        break;
                    }
                case "file-upload-request":
                    {
                        var request = Json.Deserialize<FileUploadRequest>(payload);
                        if (!_allowed)
                        {
                            await SendJsonAsync(UploadReady(request.RequestId, Denied), ct);
                            break;
                        }
                        var error = BeginUpload(request);
                        await SendJsonAsync(UploadReady(request.RequestId, error), ct);
                        break;
                    }
                case "file-upload-complete":
                    {
                        var request = Json.Deserialize<FileUploadComplete>(payload);
                        // Runs without the allowed check, but with the flag false BeginUpload is
                        // never reached, so no upload exists and this returns the no-transfer
                        // error.
                        var error = await CompleteUploadAsync(request.RequestId, ct);
                        await SendJsonAsync(TransferEnd(request.RequestId, error), ct);
                        break;
                    }
                case "file-mkdir-request":
                    {
                        var request = Json.Deserialize<FileMkdirRequest>(payload);
                        var error = _allowed ? CreateDirectory(request.Path) : Denied;
                        await SendJsonAsync(OperationResult(request.RequestId, error), ct);
                        break;
                    }
                case "file-delete-request":
                    {
                        var request = Json.Deserialize<FileDeleteRequest>(payload);
                        var error = _allowed ? Delete(request.Path, request.Directory) : Denied;
                        await SendJsonAsync(OperationResult(request.RequestId, error), ct);
                        break;
                    }
                case "file-cancel":
                    {
                        var request = Json.Deserialize<FileCancel>(payload);
                        // The id may belong to either direction, so both are tried; each one
                        // ignores an id it does not hold.
                        CancelDownload(request.RequestId);
                        CancelUpload(request.RequestId);
                        break;
                    }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
    }

    private static LocalizedText Denied => LocalizedText.Of("client.filesvc.denied");
    private static LocalizedText Busy => LocalizedText.Of("client.filesvc.busy");
    private static LocalizedText NoFolder => LocalizedText.Of("client.filesvc.noFolder");
    private static LocalizedText TargetExists => LocalizedText.Of("client.filesvc.targetExists");
    /// <summary>
    /// A failed download is reported as a start message with an empty name, zero length and the
    /// error fields set.
    /// </summary>
    private static FileDownloadStart DownloadFailed(int id, LocalizedText error) => new(id, "", 0, error.Text, error.Key, error.Args);
    private static FileTransferEnd TransferEnd(int id, LocalizedText? error) => new(id, error?.Text, error?.Key, error?.Args);
    private static FileUploadReady UploadReady(int id, LocalizedText? error) => new(id, error?.Text, error?.Key, error?.Args);
    private static FileOperationResponse OperationResult(int id, LocalizedText? error) => new(id, error?.Text, error?.Key, error?.Args);

    private Task SendRootsAsync(int id, IReadOnlyList<RemoteFileEntry> entries, string defaultPath, LocalizedText? error, CancellationToken ct) =>
        SendJsonAsync(new FileRootsResponse(id, entries, defaultPath, error?.Text, error?.Key, error?.Args), ct);
    private Task SendListAsync(int id, string path, IReadOnlyList<RemoteFileEntry> entries, LocalizedText? error, CancellationToken ct) =>
        SendJsonAsync(new FileListResponse(id, path, entries, error?.Text, error?.Key, error?.Args), ct);
    private Task SendJsonAsync<T>(T message, CancellationToken ct) => _write(FrameType.Json, Json.Serialize(message), ct);

    /// <summary>
    /// Drives that are not ready, or that throw while being read, are left out; a drive named "D:\"
    /// with label "Data" is listed as "D: (Data)".
    /// </summary>
    private static IReadOnlyList<RemoteFileEntry> GetRoots()
    {
        var entries = new List<RemoteFileEntry>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                if (!drive.IsReady) continue;
                var suffix = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? "" : " (" + drive.VolumeLabel + ")";
                entries.Add(new RemoteFileEntry(
                    drive.Name.TrimEnd('\\') + suffix,
                    drive.RootDirectory.FullName,
                    true,
                    0,
                    drive.RootDirectory.LastWriteTimeUtc));
            }
            catch { }
        }
        return entries;
    }

    private static (string Path, IReadOnlyList<RemoteFileEntry> Entries, LocalizedText? Error) ListDirectory(string path)
    {
        try
        {
            // A blank path lists the user profile folder.
            string resolved = string.IsNullOrWhiteSpace(path)
                ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                : path.Trim();
            // A bare "D:" resolves against the current directory of that drive, so a backslash is
            // appended to list its root.
            if (resolved.Length == 2 && resolved[1] == ':') resolved += "\\";
            resolved = Path.GetFullPath(resolved);

            var directory = new DirectoryInfo(resolved);
            if (!directory.Exists) return (resolved, [], NoFolder);

            var entries = new List<RemoteFileEntry>();
            // Entries that throw while being read are skipped instead of failing the whole
            // listing.
            foreach (var item in directory.EnumerateFileSystemInfos())
            {
                try
                {
                    entries.Add(new RemoteFileEntry(
                        item.Name,
                        item.FullName,
                        item is DirectoryInfo,
                        item is FileInfo file ? file.Length : 0,
                        item.LastWriteTimeUtc));
                }
                catch { }
            }
            // Folders come before files, and each group is sorted by name, ordinal and ignoring
            // case.
            entries.Sort((a, b) => a.IsDirectory == b.IsDirectory
                ? string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase)
                : a.IsDirectory ? -1 : 1);
            return (resolved, entries, null);
        }
        catch (Exception ex)
        {
            // On failure the caller's original path is echoed back with the exception message as
            // raw text.
            return (path, [], LocalizedText.Raw(ex.Message));
        }
    }

    private async Task SendFileAsync(int requestId, string path)
    {
        CancellationTokenSource linked;
        lock (_gate)
        {
            // A second download while one is running is refused; the message is sent without
            // awaiting because awaiting is not possible inside a lock.
            if (_downloadCts != null)
            {
                _ = SendJsonAsync(DownloadFailed(requestId, Busy), _sessionToken);
                return;
            }
            // Linking to the session token lets both Dispose and the end of the session cancel
            // this transfer.
            linked = CancellationTokenSource.CreateLinkedTokenSource(_sessionToken);
            _downloadCts = linked;
            _downloadId = requestId;
        }

        try
        {
            var ct = linked.Token;
            Exception? failure = null;
            try
            {
                FileInfo source;
                try
                {
                    source = new FileInfo(Path.GetFullPath(path));
                    // A missing file gets a failed start followed by a transfer end.
                    if (!source.Exists)
                    {
                        var error = LocalizedText.Of("client.filesvc.fileNotFound");
                        await SendJsonAsync(DownloadFailed(requestId, error), ct);
                        await SendJsonAsync(TransferEnd(requestId, error), ct);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    await SendJsonAsync(DownloadFailed(requestId, LocalizedText.Raw(ex.Message)), ct);
                    return;
                }

                // The start message carries the name and length before any chunk is sent, so the
                // receiver knows how many bytes to expect.
                await SendJsonAsync(new FileDownloadStart(requestId, source.Name, source.Length, null, null, null), ct);
                await using var stream = new FileStream(source.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, ChunkSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
                var buffer = new byte[4 + ChunkSize];
                // The request id is written once into the buffer's first 4 bytes and stays there
                // for every chunk, since reads only fill from offset 4.
                BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(0, 4), requestId);
                while (!ct.IsCancellationRequested)
                {
                    int read = await stream.ReadAsync(buffer.AsMemory(4, ChunkSize), ct);
                    if (read <= 0) break;
                    // Copies the header plus the bytes just read into a new array of exact length,
                    // so the shared buffer can be refilled by the next read.
                    var chunk = buffer.AsSpan(0, 4 + read).ToArray();
                    await _write(FrameType.HostFileChunk, chunk, ct);
                }
                await SendJsonAsync(new FileTransferEnd(requestId, null, null, null), ct);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                failure = ex;
            }
            if (failure != null)
            {
                try
                {
                    // The failure is reported with the session token because the linked token may
                    // already be cancelled.
                    await SendJsonAsync(TransferEnd(requestId, LocalizedText.Raw(failure.Message)), _sessionToken);
                }
                catch { }
            }
        }
        finally
        {
            lock (_gate)
            {
                // The slot is cleared only if it still holds this transfer's source, and the
                // source is disposed either way.
                if (ReferenceEquals(_downloadCts, linked))
                {
                    _downloadCts = null;
                    _downloadId = -1;
                }
            }
            linked.Dispose();
        }
    }

    /// <summary>
    /// Checks run in order: busy, target is a folder, parent folder missing, target exists without
    /// overwrite; the first failing check's error is returned, and null means the upload is open.
    /// </summary>
    private LocalizedText? BeginUpload(FileUploadRequest request)
    {
        lock (_gate)
        {
            if (_upload != null) return Busy;
            try
            {
                string target = Path.GetFullPath(request.Path);
                if (Directory.Exists(target)) return LocalizedText.Of("client.filesvc.isFolder");
                string directory = Path.GetDirectoryName(target) ?? "";
                if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                    return LocalizedText.Of("client.filesvc.targetFolderMissing");
                if (!request.Overwrite && File.Exists(target)) return TargetExists;
                // The temporary file sits beside the target with a random suffix, and CreateNew
                // makes opening it fail if that name already exists.
                string temp = target + ".ara-upload-" + Guid.NewGuid().ToString("N") + ".tmp";
                // The stream is opened inside the lock, so a concurrent request is refused as busy
                // until all the upload fields are set.
                _upload = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, ChunkSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
                _uploadTemp = temp;
                _uploadTarget = target;
                _uploadExpected = request.Size;
                _uploadReceived = 0;
                _uploadId = request.RequestId;
                _uploadOverwrite = request.Overwrite;
                return null;
            }
            catch (Exception ex)
            {
                return LocalizedText.Raw(ex.Message);
            }
        }
    }

    private async Task<LocalizedText?> CompleteUploadAsync(int requestId, CancellationToken ct)
    {
        FileStream stream;
        string temp;
        string target;
        long received;
        long expected;
        bool overwrite;
        lock (_gate)
        {
            // The upload state is taken and cleared under the lock, so a late chunk or a repeated
            // completion finds no open upload.
            if (_upload == null || requestId != _uploadId)
            {
                return LocalizedText.Of("client.filesvc.noTransfer");
            }
            stream = _upload;
            temp = _uploadTemp!;
            target = _uploadTarget!;
            received = _uploadReceived;
            expected = _uploadExpected;
            overwrite = _uploadOverwrite;
            _upload = null;
            _uploadTemp = null;
            _uploadTarget = null;
            _uploadId = -1;
        }

        try
        {
            await stream.FlushAsync(ct);
            await stream.DisposeAsync();
            // A size mismatch wins over an existing target; expected 1000 and received 900 gives
            // the incomplete error with both numbers as arguments. Existence is checked again
            // because the target may have appeared during the upload.
            LocalizedText? error = received != expected
                ? LocalizedText.Of("client.filesvc.incomplete", ("received", received), ("expected", expected))
                : !overwrite && File.Exists(target) ? TargetExists : null;
            if (error != null)
            {
                // A rejected upload deletes its temporary file.
                try { File.Delete(temp); } catch { }
                return error;
            }
            // Replaces an existing target only when the request allowed overwrite.
            File.Move(temp, target, overwrite);
            return null;
        }
        catch (Exception ex)
        {
            // Disposes again in case flush threw before the earlier disposal ran.
            try { stream.Dispose(); } catch { }
            try { File.Delete(temp); } catch { }
            return LocalizedText.Raw(ex.Message);
        }
    }

    /// <summary>
    /// Drops the open upload with the given id and deletes its temporary file; other ids are
    /// ignored.
    /// </summary>
    private void CancelUpload(int requestId)
    {
        FileStream? stream = null;
        string? temp = null;
        lock (_gate)
        {
            if (_upload == null || requestId != _uploadId) return;
            stream = _upload;
            temp = _uploadTemp;
            _upload = null;
            _uploadTemp = null;
            _uploadTarget = null;
            _uploadId = -1;
        }
        try { stream.Dispose(); } catch { }
        try { if (temp != null) File.Delete(temp); } catch { }
    }

    /// <summary>
    /// Only signals cancellation; SendFileAsync clears the download slot itself in its finally
    /// block.
    /// </summary>
    private void CancelDownload(int requestId)
    {
        lock (_gate)
        {
            if (_downloadCts == null || requestId != _downloadId) return;
            try { _downloadCts.Cancel(); } catch { }
        }
    }

    private static LocalizedText? CreateDirectory(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetFullPath(path));
            return null;
        }
        catch (Exception ex)
        {
            return LocalizedText.Raw(ex.Message);
        }
    }

    /// <summary>
    /// Deletes a single file or an empty folder; a folder that still has entries is refused with
    /// the not-empty error.
    /// </summary>
    private static LocalizedText? Delete(string path, bool directory)
    {
        try
        {
            string target = Path.GetFullPath(path);
            if (directory)
            {
                if (!Directory.Exists(target)) return NoFolder;
                if (Directory.EnumerateFileSystemEntries(target).Any()) return LocalizedText.Of("client.filesvc.notEmpty");
                Directory.Delete(target);
            }
            else
            {
                if (!File.Exists(target)) return LocalizedText.Of("client.filesvc.fileNotFound");
                File.Delete(target);
            }
            return null;
        }
        catch (Exception ex)
        {
            return LocalizedText.Raw(ex.Message);
        }
    }

    /// <summary>
    /// Cancels any running download, whose task then cleans up its own slot, and closes and deletes
    /// any open upload's temporary file.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            try { _downloadCts?.Cancel(); } catch { }
            try { _upload?.Dispose(); } catch { }
            try { if (_uploadTemp != null) File.Delete(_uploadTemp); } catch { }
            _upload = null;
            _uploadTemp = null;
            _uploadTarget = null;
        }
    }
}
