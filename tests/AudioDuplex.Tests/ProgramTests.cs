/*
 * Runs Program.Main in process with console output captured, checking the device listing, the
 * usage message for malformed commands, and the error for a device that does not exist. It joins
 * the shared device collection because DeviceFolder sets a process-wide environment variable.
 */
using AudioDuplex.App;
using NAudio.Wave;

namespace AudioDuplex.Tests;

[Collection(DeviceFolder.Collection)]
public class ProgramTests
{
    private static (int ExitCode, string Output, string Error) Run(params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var (oldOutput, oldError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            return (Program.Main(args), output.ToString(), error.ToString());
        }
        finally
        {
            // Restored in finally so that later tests write to the real console even when Main
            // throws.
            Console.SetOut(oldOutput);
            Console.SetError(oldError);
        }
    }

    [Fact]
    public void DevicesListsInputsThenOutputs()
    {
        using var devices = new DeviceFolder();
        string microphone = devices.Microphone("microphone", new WaveFormat(8000, 16, 1), 400, 0.5f);
        string speakers = devices.Speaker("speakers");

        var (exitCode, output, _) = Run("devices");

        Assert.Equal(0, exitCode);
        // Line endings are normalised so the expected text holds whatever newline the platform
        // writes.
        Assert.Equal($"Input devices:\n  {microphone}  microphone\nOutput devices:\n  {speakers}  speakers\n", output.ReplaceLineEndings("\n"));
    }

    [Theory]
    [InlineData("call")]
    [InlineData("server", "port", "in", "out")]
    [InlineData("client", "127.0.0.1", "5000", "in")]
    public void BadCommandPrintsUsageAndFails(params string[] args)
    {
        var (exitCode, _, error) = Run(args);
        Assert.NotEqual(0, exitCode);
        Assert.StartsWith("Usage:", error);
    }

    [Fact]
    public void UnknownDeviceFailsWithTheConstructorsMessage()
    {
        using var devices = new DeviceFolder();
        var (exitCode, _, error) = Run("server", "5000", Path.Combine(devices.Root, "capture", "none.wav"), "out");
        Assert.Equal(1, exitCode);
        Assert.Contains("No audio device", error);
    }
}
