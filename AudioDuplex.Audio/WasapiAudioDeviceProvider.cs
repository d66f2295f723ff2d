/*
 * Lists active capture and render endpoints as ID and friendly-name pairs, opening a fresh device
 * enumerator for each call and disposing it on return.
 */
using System.Collections.Generic;
using System.Linq;
using AudioDuplex.Common;
using NAudio.CoreAudioApi;

namespace AudioDuplex.Audio;

/// <summary>
/// WASAPI-based audio device enumerator using NAudio COM wrappers.
/// </summary>
public sealed class WasapiAudioDeviceProvider : IAudioDeviceProvider
{
    public IReadOnlyList<AudioDeviceInfo> GetInputDevices()
    {
        using var enumerator = new MMDeviceEnumerator();
        // ToList builds the list before the enumerator is disposed, because Select runs lazily.
        return enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
            .Select(d => new AudioDeviceInfo(d.ID, d.FriendlyName))
            .ToList();
    }

    public IReadOnlyList<AudioDeviceInfo> GetOutputDevices()
    {
        using var enumerator = new MMDeviceEnumerator();
        return enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
            .Select(d => new AudioDeviceInfo(d.ID, d.FriendlyName))
            .ToList();
    }
}
