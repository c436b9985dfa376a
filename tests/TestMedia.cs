using System.Diagnostics;
using Xunit;

namespace MediaServer.Tests;

/// <summary>Makes the test videos with ffmpeg; both test projects compile this file.</summary>
public static class TestMedia
{
    /// <summary>A short test-pattern video with a sine tone, h264/aac unless other codecs are named.</summary>
    public static string MakeVideo(string folder, string fileName, string videoCodec = "libx264", string audioCodec = "aac", int seconds = 8, string size = "320x240")
    {
        var path = Path.Combine(folder, fileName);
        var psi = new ProcessStartInfo("ffmpeg") { UseShellExecute = false, RedirectStandardError = true };
        foreach (var arg in new[]
        {
            "-y", "-loglevel", "error",
            "-f", "lavfi", "-i", $"testsrc=duration={seconds}:size={size}:rate=25",
            "-f", "lavfi", "-i", $"sine=frequency=440:duration={seconds}",
            "-c:v", videoCodec, "-c:a", audioCodec, "-shortest", path
        }) psi.ArgumentList.Add(arg);
        using var ffmpeg = Process.Start(psi)!;
        var error = ffmpeg.StandardError.ReadToEnd();
        ffmpeg.WaitForExit();
        Assert.True(ffmpeg.ExitCode == 0, error);
        return path;
    }
}
