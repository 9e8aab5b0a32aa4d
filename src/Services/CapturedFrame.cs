namespace RemoteClient.Services;

/// <summary>One whole-frame capture, already JPEG-encoded, and the size of the encoded picture
/// (after any downscaling), for the plain screen-frame path.</summary>
public sealed record CapturedFrame(byte[] Jpeg, int Width, int Height);
