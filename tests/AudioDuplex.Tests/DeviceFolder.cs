using NAudio.Wave;

namespace AudioDuplex.Tests;

/// <summary>
/// A folder of stand-in devices written by a test, named by AUDIODUPLEX_DEVICES while it lives.
/// Tests that use one share the collection below, so that they do not change the variable under
/// each other.
/// </summary>
internal sealed class DeviceFolder : IDisposable
{
    public const string Collection = "Stand-in devices";

    public DeviceFolder()
    {
        Root = Directory.CreateTempSubdirectory("audioduplex-").FullName;
        Directory.CreateDirectory(Path.Combine(Root, "capture"));
        Directory.CreateDirectory(Path.Combine(Root, "render"));
        Environment.SetEnvironmentVariable("AUDIODUPLEX_DEVICES", Root);
    }

    public string Root { get; }

    /// <summary>Writes a microphone: two seconds of a sine tone, each channel at its own amplitude.</summary>
    public string Microphone(string name, WaveFormat format, double frequency, params float[] amplitudes)
    {
        string path = Path.Combine(Root, "capture", name + ".wav");
        using var writer = new WaveFileWriter(path, format);
        for (int i = 0; i < format.SampleRate * 2; i++)
        {
            float sine = (float)Math.Sin(2 * Math.PI * frequency * i / format.SampleRate);
            foreach (float amplitude in amplitudes)
                writer.WriteSample(sine * amplitude);
        }
        return path;
    }

    public string Speaker(string name)
    {
        string path = Path.Combine(Root, "render", name);
        File.WriteAllBytes(path, Array.Empty<byte>());
        return path;
    }

    /// <summary>Reads what a speaker played, as interleaved float samples.</summary>
    public static (float[] Samples, WaveFormat Format) Played(string speaker)
    {
        using var reader = new WaveFileReader(speaker + ".wav");
        var provider = reader.ToSampleProvider();
        var samples = new float[reader.SampleCount * reader.WaveFormat.Channels];
        int count = provider.Read(samples, 0, samples.Length);
        return (samples[..count], reader.WaveFormat);
    }

    /// <summary>Frequency of a tone, from the rate at which it crosses zero upwards.</summary>
    public static double Frequency(float[] samples, int sampleRate)
    {
        int rising = 0;
        for (int i = 1; i < samples.Length; i++)
        {
            if (samples[i - 1] < 0 && samples[i] >= 0)
                rising++;
        }
        return rising * (double)sampleRate / samples.Length;
    }

    public static double Rms(float[] samples) => Math.Sqrt(samples.Average(s => (double)s * s));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("AUDIODUPLEX_DEVICES", null);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
