/*
 * Looks up the default render endpoint's id, and reads or sets the mute state of an endpoint
 * chosen by id, through IAudioEndpointVolume. Every call creates and releases its own enumerator,
 * device and volume objects, so nothing is held between calls. Failing HRESULTs become exceptions
 * through Marshal.ThrowExceptionForHR.
 */
using System.Runtime.InteropServices;

namespace RemoteClient.Services.Audio;

public sealed class EndpointVolumes : IVolumeEndpoints
{
    public string? DefaultRenderId()
    {
        IMMDeviceEnumerator? enumerator = null;
        IMMDevice? device = null;
        try
        {
            enumerator = Wasapi.CreateEnumerator();
            int hr = enumerator.GetDefaultAudioEndpoint(Wasapi.EDataFlow.Render, Wasapi.ERole.Console, out device);
            // Any result that leaves device null returns null, not only E_NOTFOUND.
            if (hr == Wasapi.E_NOTFOUND || device is null) return null;
            // Reached only with a device present, so a failing HRESULT here throws instead of
            // returning null.
            Marshal.ThrowExceptionForHR(hr);
            Marshal.ThrowExceptionForHR(device.GetId(out string id));
            return id;
        }
        finally { Wasapi.Release(device); Wasapi.Release(enumerator); }
    }

    public bool GetMute(string id) => WithVolume(id, v =>
    {
        Marshal.ThrowExceptionForHR(v.GetMute(out bool mute));
        return mute;
    });

    public void SetMute(string id, bool mute) => WithVolume(id, v =>
    {
        Marshal.ThrowExceptionForHR(v.SetMute(mute, IntPtr.Zero));
        return true;
    });

    /// <summary>
    /// The device is opened by id, its volume interface is activated, and the action runs on it;
    /// its result is returned after all three objects are released. SetMute's true is only there to
    /// fit this shape.
    /// </summary>
    static T WithVolume<T>(string id, Func<IAudioEndpointVolume, T> action)
    {
        IMMDeviceEnumerator? enumerator = null;
        IMMDevice? device = null;
        object? obj = null;
        try
        {
            enumerator = Wasapi.CreateEnumerator();
            Marshal.ThrowExceptionForHR(enumerator.GetDevice(id, out device));
            Marshal.ThrowExceptionForHR(device.Activate(Wasapi.IidAudioEndpointVolume, Wasapi.CLSCTX_ALL,
                IntPtr.Zero, out obj));
            return action((IAudioEndpointVolume)obj);
        }
        finally
        {
            Wasapi.Release(obj);
            Wasapi.Release(device);
            Wasapi.Release(enumerator);
        }
    }
}
