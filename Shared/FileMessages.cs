using Args = System.Collections.Generic.IReadOnlyDictionary<string, string>;

namespace Shared;

// File transfer. Requests go viewer → host as FrameType.Control, replies host → viewer as FrameType.Json;
// download data travels in HostFileChunk frames, upload data in FileChunk frames.

[MessageKind("file-roots-request")]
public sealed record FileRootsRequest(int RequestId);

/// <summary>An empty path lists the host user's home folder.</summary>
[MessageKind("file-list-request")]
public sealed record FileListRequest(int RequestId, string Path);

[MessageKind("file-download-request")]
public sealed record FileDownloadRequest(int RequestId, string Path);

/// <summary><c>Path</c> is the full target path on the host.</summary>
[MessageKind("file-upload-request")]
public sealed record FileUploadRequest(int RequestId, string Path, long Size, bool Overwrite);

[MessageKind("file-upload-complete")]
public sealed record FileUploadComplete(int RequestId);

[MessageKind("file-mkdir-request")]
public sealed record FileMkdirRequest(int RequestId, string Path);

[MessageKind("file-delete-request")]
public sealed record FileDeleteRequest(int RequestId, string Path, bool Directory);

/// <summary>Cancels the download and/or upload with this id; no reply.</summary>
[MessageKind("file-cancel")]
public sealed record FileCancel(int RequestId);

[MessageKind("file-roots-response")]
public sealed record FileRootsResponse(int RequestId, IReadOnlyList<RemoteFileEntry> Entries, string DefaultPath,
    string? Error, string? ErrorKey, Args? ErrorArgs);

[MessageKind("file-list-response")]
public sealed record FileListResponse(int RequestId, string Path, IReadOnlyList<RemoteFileEntry> Entries,
    string? Error, string? ErrorKey, Args? ErrorArgs);

[MessageKind("file-download-start")]
public sealed record FileDownloadStart(int RequestId, string Name, long Size, string? Error, string? ErrorKey, Args? ErrorArgs);

[MessageKind("file-transfer-end")]
public sealed record FileTransferEnd(int RequestId, string? Error, string? ErrorKey, Args? ErrorArgs);

[MessageKind("file-upload-ready")]
public sealed record FileUploadReady(int RequestId, string? Error, string? ErrorKey, Args? ErrorArgs);

[MessageKind("file-operation-response")]
public sealed record FileOperationResponse(int RequestId, string? Error, string? ErrorKey, Args? ErrorArgs);

public sealed record RemoteFileEntry(string Name, string FullPath, bool IsDirectory, long Size, DateTime LastWriteUtc);
