namespace RemoteClient.Services.Audio;

/// <summary>Mute control of render endpoints by id, so SpeakerMute works without a real device.</summary>
public interface IVolumeEndpoints
{
    /// <summary>The id of the default console render endpoint, or null when there is none.</summary>
    string? DefaultRenderId();
    bool GetMute(string id);
    void SetMute(string id, bool mute);
}
