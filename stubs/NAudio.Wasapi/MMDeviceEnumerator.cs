// Stand-in for WASAPI devices, for builds off Windows: devices are files in the folder named by the
// environment variable AUDIODUPLEX_DEVICES. Each *.wav file in its capture/ folder is a microphone;
// each file in its render/ folder that is not a .wav is a speaker.
using NAudio.Wave;

namespace NAudio.CoreAudioApi;

/// <summary>
/// Direction of an audio endpoint.
/// </summary>
public enum DataFlow
{
    /// <summary>Output device.</summary>
    Render,

    /// <summary>Input device.</summary>
    Capture
}

/// <summary>
/// State of an audio endpoint; the stand-in only has active devices.
/// </summary>
[Flags]
public enum DeviceState
{
    /// <summary>The device is present and enabled.</summary>
    Active = 1
}

/// <summary>
/// How a stream shares its device.
/// </summary>
public enum AudioClientShareMode
{
    /// <summary>The device is shared with other streams.</summary>
    Shared
}

/// <summary>
/// Lists and opens the stand-in devices.
/// </summary>
public sealed class MMDeviceEnumerator : IDisposable
{
    // Environment variable naming the folder that holds the capture/ and render/ folders.
    private const string DevicesVariable = "AUDIODUPLEX_DEVICES";

    /// <summary>
    /// Lists the devices of one direction, ordered by ID.
    /// </summary>
    public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask)
    {
        string? root = Environment.GetEnvironmentVariable(DevicesVariable);
        bool capture = dataFlow == DataFlow.Capture;
        string folder = Path.GetFullPath(Path.Combine(root ?? "", capture ? "capture" : "render"));
        if (string.IsNullOrEmpty(root) || !Directory.Exists(folder))
            return Array.Empty<MMDevice>();

        // A speaker's output lands beside it as <speaker>.wav, which is not a device itself.
        return Directory.GetFiles(folder)
            .Where(file => file.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) == capture)
            .Order(StringComparer.Ordinal)
            .Select(file => new MMDevice(file))
            .ToList();
    }

    /// <summary>
    /// Opens the device whose ID is the given file path; throws when no such device exists.
    /// </summary>
    public MMDevice GetDevice(string id)
    {
        if (!File.Exists(id))
            throw new ArgumentException($"No audio device with ID '{id}'", nameof(id));

        return new MMDevice(Path.GetFullPath(id));
    }

    /// <summary>
    /// Releases the enumerator; the stand-in holds nothing.
    /// </summary>
    public void Dispose()
    {
    }
}

/// <summary>
/// A stand-in device: a file.
/// </summary>
public sealed class MMDevice : IDisposable
{
    internal MMDevice(string path)
    {
        ID = path;
        FriendlyName = Path.GetFileNameWithoutExtension(path);
    }

    /// <summary>The device's ID: its file's full path.</summary>
    public string ID { get; }

    /// <summary>The device's name: its file name without extension.</summary>
    public string FriendlyName { get; }

    /// <summary>The device's audio client.</summary>
    public AudioClient AudioClient { get; } = new();

    /// <summary>
    /// Releases the device; the stand-in holds nothing.
    /// </summary>
    public void Dispose()
    {
    }
}

/// <summary>
/// A stand-in device's audio client.
/// </summary>
public sealed class AudioClient
{
    /// <summary>The shared-mode format of an output device: 48000 Hz, 2 channels, 32-bit float.</summary>
    public WaveFormat MixFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
}
