using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MELLEBEX.Helpers;

/// <summary>
/// The ffmpeg executable the media conversions run, and the probes and frame grabs made with it.
/// Probes read what "ffmpeg -i" prints about its input on stderr.
/// </summary>
public static class FfmpegHelper
{
    private static readonly string ExeName = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";

    /// <summary>
    /// The ffmpeg shipped beside the app, else the first one on the PATH. When neither exists the
    /// shipped path is returned, and starting it fails.
    /// </summary>
    public static string FfmpegPath
    {
        get
        {
            var bundled = Path.Combine(AppContext.BaseDirectory, ExeName);
            if (File.Exists(bundled)) return bundled;
            var pathVar = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            foreach (var dir in pathVar.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                var candidate = Path.Combine(dir.Trim('"'), ExeName);
                if (File.Exists(candidate)) return candidate;
            }
            return bundled;
        }
    }

    /// <summary>The container duration in seconds, or 0 when it can't be read.</summary>
    public static double ProbeVideoDuration(string path)
    {
        var info = ProbeInput(path);
        if (info == null) return 0;
        var m = Regex.Match(info, @"Duration:\s*(\d+):(\d+):(\d+(?:\.\d+)?)");
        if (!m.Success) return 0;
        return int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * 3600
             + int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) * 60
             + double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Frame rate and frame size of the first video stream. True only when a frame rate above 0
    /// was found.
    /// </summary>
    public static bool ProbeVideoFrameInfo(string path, out double fps, out (int Width, int Height) frameSize)
    {
        fps = 0;
        frameSize = (0, 0);
        var info = ProbeInput(path);
        if (info == null) return false;

        string? videoLine = null;
        foreach (var line in info.Split('\n'))
        {
            if (line.Contains("Stream #", StringComparison.Ordinal) && line.Contains(": Video:", StringComparison.Ordinal))
            {
                videoLine = line;
                break;
            }
        }
        if (videoLine == null) return false;

        // "..., 368x368 [SAR 1:1 DAR 1:1], 25 fps, 25 tbr, ..." — a codec tag such as 0x31637661
        // is not a size, hence at least two digits before the x.
        var size = Regex.Match(videoLine, @"(?<![0-9A-Za-z])(\d{2,5})x(\d{2,5})(?![0-9])");
        if (size.Success)
            frameSize = (int.Parse(size.Groups[1].Value, CultureInfo.InvariantCulture),
                         int.Parse(size.Groups[2].Value, CultureInfo.InvariantCulture));

        var rate = Regex.Match(videoLine, @"(\d+(?:\.\d+)?)(k?) fps");
        if (!rate.Success) rate = Regex.Match(videoLine, @"(\d+(?:\.\d+)?)(k?) tbr");
        if (rate.Success)
        {
            fps = double.Parse(rate.Groups[1].Value, CultureInfo.InvariantCulture);
            if (rate.Groups[2].Value == "k") fps *= 1000;
        }
        return fps > 0;
    }

    /// <summary>
    /// The frame at about <paramref name="seconds"/> into the video, saved as a temp JPEG at its
    /// decoded size. Returns the path (the caller deletes it), or null when no frame came out.
    /// </summary>
    public static Task<string?> GetThumbnailJpegPathAsync(string path, int seconds)
        => ExtractFrameAsync(path, seconds, ".jpg");

    /// <summary>
    /// Writes one decoded frame, from <paramref name="seconds"/> into the video (null: the first
    /// frame), to a new temp image of the given extension. Null when ffmpeg fails or writes nothing.
    /// </summary>
    internal static async Task<string?> ExtractFrameAsync(string videoPath, double? seconds, string extension)
    {
        var output = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        var psi = NewStartInfo();
        if (seconds != null)
        {
            psi.ArgumentList.Add("-ss");
            psi.ArgumentList.Add(seconds.Value.ToString("0.###", CultureInfo.InvariantCulture));
        }
        psi.ArgumentList.Add("-i");
        psi.ArgumentList.Add(videoPath);
        psi.ArgumentList.Add("-frames:v");
        psi.ArgumentList.Add("1");
        if (extension == ".jpg")
        {
            psi.ArgumentList.Add("-q:v");
            psi.ArgumentList.Add("2");
        }
        psi.ArgumentList.Add("-y");
        psi.ArgumentList.Add(output);
        try
        {
            using var proc = Process.Start(psi);
            if (proc == null) return null;
            // Both pipes are drained so a chatty ffmpeg can't block on a full pipe.
            var stdout = proc.StandardOutput.ReadToEndAsync();
            var stderr = proc.StandardError.ReadToEndAsync();
            await proc.WaitForExitAsync();
            await Task.WhenAll(stdout, stderr);
            if (proc.ExitCode == 0 && new FileInfo(output).Exists && new FileInfo(output).Length > 0)
                return output;
        }
        catch { }
        try { if (File.Exists(output)) File.Delete(output); } catch { }
        return null;
    }

    /// <summary>What "ffmpeg -i" prints about the input (it exits with an error, having no output), or null.</summary>
    private static string? ProbeInput(string path)
    {
        var psi = NewStartInfo();
        psi.ArgumentList.Add("-i");
        psi.ArgumentList.Add(path);
        try
        {
            using var proc = Process.Start(psi);
            if (proc == null) return null;
            var stdout = proc.StandardOutput.ReadToEndAsync();
            var stderr = proc.StandardError.ReadToEnd();
            proc.WaitForExit();
            stdout.Wait();
            return stderr;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>A hidden ffmpeg run with both pipes redirected, its arguments starting "-hide_banner -nostdin".</summary>
    private static ProcessStartInfo NewStartInfo()
    {
        var psi = new ProcessStartInfo(FfmpegPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.ArgumentList.Add("-hide_banner");
        psi.ArgumentList.Add("-nostdin");
        return psi;
    }
}
