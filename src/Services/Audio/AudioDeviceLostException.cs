/*
 * Exception that HostAudio catches to close its capture source and reopen it without logging.
 */
namespace RemoteClient.Services.Audio;

public sealed class AudioDeviceLostException : Exception
{
    public AudioDeviceLostException(string message) : base(message)
    {
    }

    public AudioDeviceLostException(string message, Exception? inner) : base(message, inner)
    {
    }
}
