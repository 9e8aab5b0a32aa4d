using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Threading.Channels;
using Shared;

namespace RemoteClient.Services;

// The viewer's end of file transfer, served by the host's HostFileTransfer. Every request has an id
// unique among all file requests (a cancel names one id for both directions); the host's replies,
// FrameType.Json, and the download's HostFileChunk frames reach the request by that id, in order.
public sealed partial class ViewerSession
{
    const int FileChunkSize = 64 * 1024;

    readonly ConcurrentDictionary<int, Channel<object>> _fileRequests = new();
    readonly SemaphoreSlim _downloadGate = new(1, 1);
    readonly SemaphoreSlim _uploadGate = new(1, 1);
    int _nextFileRequestId;

    /// <summary>The host's drives and the folder to show first.</summary>
    /// <exception cref="RemoteException">Refused by the host (e.g. files not allowed) or the session ended.</exception>
    public async Task<FileRootsResponse> GetFileRootsAsync(CancellationToken ct)
    {
        var (id, replies) = BeginFileRequest();
        try
        {
            await SendJsonAsync(new FileRootsRequest(id));
            var reply = await NextFileReplyAsync<FileRootsResponse>(replies, ct);
            ThrowIfFileError(reply.Error, reply.ErrorKey, reply.ErrorArgs);
            return reply;
        }
        finally { _fileRequests.TryRemove(id, out _); }
    }

    /// <summary>A folder's entries, folders first; <c>Path</c> of the answer is the folder as the host resolved it.</summary>
    public async Task<FileListResponse> ListFilesAsync(string path, CancellationToken ct)
    {
        var (id, replies) = BeginFileRequest();
        try
        {
            await SendJsonAsync(new FileListRequest(id, path));
            var reply = await NextFileReplyAsync<FileListResponse>(replies, ct);
            ThrowIfFileError(reply.Error, reply.ErrorKey, reply.ErrorArgs);
            return reply;
        }
        finally { _fileRequests.TryRemove(id, out _); }
    }

    public Task CreateFolderAsync(string path, CancellationToken ct) =>
        FileOperationAsync(id => new FileMkdirRequest(id, path), ct);

    /// <summary>Deletes a file, or a folder when <paramref name="directory"/> (the host deletes only empty ones).</summary>
    public Task DeleteFileAsync(string path, bool directory, CancellationToken ct) =>
        FileOperationAsync(id => new FileDeleteRequest(id, path, directory), ct);

    async Task FileOperationAsync<T>(Func<int, T> request, CancellationToken ct)
    {
        var (id, replies) = BeginFileRequest();
        try
        {
            await SendJsonAsync(request(id));
            var reply = await NextFileReplyAsync<FileOperationResponse>(replies, ct);
            ThrowIfFileError(reply.Error, reply.ErrorKey, reply.ErrorArgs);
        }
        finally { _fileRequests.TryRemove(id, out _); }
    }

    /// <summary>
    /// Downloads <paramref name="remotePath"/> into <paramref name="localPath"/> (replaced when
    /// present), through a ".part" file beside it that is deleted on failure or cancel. One download
    /// runs at a time; others wait their turn. <paramref name="progress"/> gets the bytes so far.
    /// </summary>
    public async Task DownloadFileAsync(string remotePath, string localPath, IProgress<long>? progress, CancellationToken ct)
    {
        await _downloadGate.WaitAsync(ct);
        int id;
        ChannelReader<object> replies;
        try { (id, replies) = BeginFileRequest(); }
        catch { _downloadGate.Release(); throw; }
        var partial = localPath + ".part";
        FileStream? file = null;
        bool sent = false, done = false;
        try
        {
            await SendJsonAsync(new FileDownloadRequest(id, remotePath));
            sent = true;
            var start = await NextFileReplyAsync<FileDownloadStart>(replies, ct);
            if (start.Error != null || start.ErrorKey != null) done = true;  // the host holds nothing to cancel
            ThrowIfFileError(start.Error, start.ErrorKey, start.ErrorArgs);

            file = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, FileChunkSize, FileOptions.Asynchronous);
            long received = 0;
            while (true)
            {
                var item = await NextFileReplyAsync<object>(replies, ct);
                if (item is byte[] chunk)
                {
                    await file.WriteAsync(chunk.AsMemory(4), ct);
                    received += chunk.Length - 4;
                    progress?.Report(received);
                }
                else if (item is FileTransferEnd end)
                {
                    done = true;
                    ThrowIfFileError(end.Error, end.ErrorKey, end.ErrorArgs);
                    break;
                }
                else throw new InvalidDataException(L.T("client.files.unexpectedReply", ("kind", item.GetType().Name)));
            }
            if (received != start.Size)
                throw new RemoteException(L.T("client.filesvc.incomplete", ("received", received), ("expected", start.Size)),
                    "client.filesvc.incomplete");
            await file.FlushAsync(ct);
            await file.DisposeAsync();
            file = null;
            File.Move(partial, localPath, overwrite: true);
        }
        finally
        {
            _fileRequests.TryRemove(id, out _);
            if (sent && !done) _ = SendFileCancelAsync(id);
            if (file != null) await file.DisposeAsync();
            try { File.Delete(partial); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            _downloadGate.Release();
        }
    }

    /// <summary>
    /// Uploads <paramref name="localPath"/> to the full host path <paramref name="remotePath"/>; an
    /// existing file there is refused ("client.filesvc.targetExists") unless
    /// <paramref name="overwrite"/>. One upload runs at a time; others wait their turn.
    /// </summary>
    public async Task UploadFileAsync(string localPath, string remotePath, bool overwrite, IProgress<long>? progress, CancellationToken ct)
    {
        await _uploadGate.WaitAsync(ct);
        int id;
        ChannelReader<object> replies;
        try { (id, replies) = BeginFileRequest(); }
        catch { _uploadGate.Release(); throw; }
        bool sent = false, done = false;
        try
        {
            await using var file = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, FileChunkSize, FileOptions.Asynchronous | FileOptions.SequentialScan);
            await SendJsonAsync(new FileUploadRequest(id, remotePath, file.Length, overwrite));
            sent = true;
            var ready = await NextFileReplyAsync<FileUploadReady>(replies, ct);
            if (ready.Error != null || ready.ErrorKey != null) done = true;
            ThrowIfFileError(ready.Error, ready.ErrorKey, ready.ErrorArgs);

            var buffer = new byte[4 + FileChunkSize];
            BinaryPrimitives.WriteInt32LittleEndian(buffer, id);
            long total = 0;
            int read;
            while ((read = await file.ReadAsync(buffer.AsMemory(4, FileChunkSize), ct)) > 0)
            {
                await SendFrameAsync(FrameType.FileChunk, buffer.AsSpan(0, 4 + read).ToArray());
                total += read;
                progress?.Report(total);
            }
            ct.ThrowIfCancellationRequested();
            await SendJsonAsync(new FileUploadComplete(id));
            var end = await NextFileReplyAsync<FileTransferEnd>(replies, ct);
            done = true;
            ThrowIfFileError(end.Error, end.ErrorKey, end.ErrorArgs);
        }
        finally
        {
            _fileRequests.TryRemove(id, out _);
            // The host drops the partial upload.
            if (sent && !done) _ = SendFileCancelAsync(id);
            _uploadGate.Release();
        }
    }

    (int Id, ChannelReader<object> Replies) BeginFileRequest()
    {
        if (_extrasClosed) throw new RemoteException(L.T("client.files.sessionEnded"), null);
        var id = Interlocked.Increment(ref _nextFileRequestId);
        var channel = Channel.CreateUnbounded<object>(new UnboundedChannelOptions { SingleReader = true });
        _fileRequests[id] = channel;
        // CloseFileRequests may have run before the add.
        if (_extrasClosed) channel.Writer.TryComplete();
        return (id, channel.Reader);
    }

    static async Task<T> NextFileReplyAsync<T>(ChannelReader<object> replies, CancellationToken ct) where T : class
    {
        object item;
        try { item = await replies.ReadAsync(ct); }
        catch (ChannelClosedException) { throw new RemoteException(L.T("client.files.sessionEnded"), null); }
        return item as T ?? throw new InvalidDataException(L.T("client.files.unexpectedReply", ("kind", item.GetType().Name)));
    }

    static void ThrowIfFileError(string? error, string? key, IReadOnlyDictionary<string, string>? args)
    {
        if (error != null || key != null) throw new RemoteException(L.Localize(error, key, args), key);
    }

    async Task SendFileCancelAsync(int id)
    {
        try { await SendJsonAsync(new FileCancel(id)); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException or InvalidOperationException) { }
    }

    /// <summary>A host reply (FrameType.Json), handed to the request it answers; one that no request waits for is dropped.</summary>
    void HandleFileControl(string kind, byte[] payload)
    {
        object? reply = kind switch
        {
            "file-roots-response" => Json.Deserialize<FileRootsResponse>(payload),
            "file-list-response" => Json.Deserialize<FileListResponse>(payload),
            "file-download-start" => Json.Deserialize<FileDownloadStart>(payload),
            "file-transfer-end" => Json.Deserialize<FileTransferEnd>(payload),
            "file-upload-ready" => Json.Deserialize<FileUploadReady>(payload),
            "file-operation-response" => Json.Deserialize<FileOperationResponse>(payload),
            _ => null,
        };
        int id = reply switch
        {
            FileRootsResponse r => r.RequestId,
            FileListResponse r => r.RequestId,
            FileDownloadStart r => r.RequestId,
            FileTransferEnd r => r.RequestId,
            FileUploadReady r => r.RequestId,
            FileOperationResponse r => r.RequestId,
            _ => 0,
        };
        if (reply != null && _fileRequests.TryGetValue(id, out var channel)) channel.Writer.TryWrite(reply);
    }

    /// <summary>A download frame: <c>[int32 LE request id][data]</c>.</summary>
    void HandleFileChunk(byte[] payload)
    {
        if (payload.Length < 4) return;
        if (_fileRequests.TryGetValue(BinaryPrimitives.ReadInt32LittleEndian(payload), out var channel)) channel.Writer.TryWrite(payload);
    }

    /// <summary>Every waiting file request ends with "session ended".</summary>
    void CloseFileRequests()
    {
        foreach (var channel in _fileRequests.Values) channel.Writer.TryComplete();
    }
}
