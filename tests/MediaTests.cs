using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Text.Json;
using MELLEBEX.Helpers;
using MELLEBEX.Models;
using MELLEBEX.Services;
using Xunit;

namespace MELLEBEX.Tests;

/// <summary>
/// Media import: ffmpeg conversion into the dock's MJPEG AVI, reading it back, the probes and
/// frame grabs, and the import history and crop states kept in the roaming app-data folder.
/// </summary>
[Collection("server")]
public class MediaTests
{
    private static readonly string AppData = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MELLEBEX");

    private readonly string _dir = Path.Combine(Path.GetTempPath(), "mellebex-media-" + Guid.NewGuid().ToString("N"));

    public MediaTests(ServerFixture fixture)
    {
        _ = fixture;
        Directory.CreateDirectory(_dir);
    }

    /// <summary>A 320x240, 25 fps test pattern clip made with ffmpeg's testsrc.</summary>
    private string MakeClip(string name, double seconds)
    {
        var path = Path.Combine(_dir, name);
        var psi = new ProcessStartInfo(FfmpegHelper.FfmpegPath) { UseShellExecute = false, RedirectStandardError = true };
        foreach (var a in new[] { "-hide_banner", "-nostdin", "-f", "lavfi", "-i",
                     $"testsrc=duration={seconds.ToString(System.Globalization.CultureInfo.InvariantCulture)}:size=320x240:rate=25",
                     "-pix_fmt", "yuv420p", "-y", path })
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return path;
    }

    private sealed class Collect : IProgress<int>
    {
        public readonly List<int> Values = new();
        public void Report(int value) { lock (Values) Values.Add(value); }
    }

    [Theory]
    [InlineData(MediaEditOutputKind.Video, 368)]
    [InlineData(MediaEditOutputKind.Background, 360)]
    public async Task VideoConvertsIntoTheDevicesMjpegAviAndReadsBack(MediaEditOutputKind kind, int side)
    {
        var src = MakeClip("in.mp4", 2);
        var progress = new Collect();

        var dest = await VideoConverter.ConvertAsync(src, _dir, "clip", new RectangleF(40, 0, 240, 240), kind, progress);

        Assert.Equal(Path.Combine(_dir, "clip.avi"), dest);
        Assert.False(File.Exists(dest + ".tmp"));
        Assert.True(MjpegAviParser.IsMjpegAvi(dest));
        var frames = MjpegAviParser.ExtractJpegChunks(dest);
        Assert.InRange(frames.Count, 49, 51);
        Assert.All(frames, f => Assert.True(f[0] == 0xFF && f[1] == 0xD8));
        Assert.Equal(3, MjpegAviParser.ExtractJpegChunks(dest, maxFrames: 3).Count);
        Assert.Equal(25, MjpegAviParser.GetFps(dest), 2);
        Assert.True(FfmpegHelper.ProbeVideoFrameInfo(dest, out _, out var size));
        Assert.Equal((side, side), size);
        Assert.Equal(100, progress.Values.Last());
    }

    [Fact]
    public async Task TrimConvertKeepsTheChosenSpanAndClampsTheEndToTheClip()
    {
        var src = MakeClip("trim.mp4", 2);

        await VideoConverter.TrimConvertAsync(src, _dir, "a", null, MediaEditOutputKind.Video, 0.5, 1.5);
        // An end past the clip is cut at its probed length.
        await VideoConverter.TrimConvertAsync(src, _dir, "b", null, MediaEditOutputKind.Video, 1.0, 30.0);

        Assert.InRange(MjpegAviParser.ExtractJpegChunks(Path.Combine(_dir, "a.avi")).Count, 24, 26);
        Assert.InRange(MjpegAviParser.ExtractJpegChunks(Path.Combine(_dir, "b.avi")).Count, 24, 26);
    }

    [Fact]
    public async Task FailedConversionLeavesTheExistingClipAndNoTempFile()
    {
        var existing = Path.Combine(_dir, "keep.avi");
        File.WriteAllBytes(existing, new byte[] { 1, 2, 3 });
        var notAVideo = Path.Combine(_dir, "broken.mp4");
        File.WriteAllText(notAVideo, "not a video");

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            VideoConverter.ConvertAsync(notAVideo, _dir, "keep", null, MediaEditOutputKind.Video));
        // A clip damaged in its middle: ffmpeg writes its first frames, then gives up with an error.
        var damaged = MakeClip("damaged.mp4", 2);
        var bytes = File.ReadAllBytes(damaged);
        Array.Fill(bytes, (byte)0x55, bytes.Length / 4, bytes.Length / 2);
        File.WriteAllBytes(damaged, bytes);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            VideoConverter.ConvertAsync(damaged, _dir, "keep", null, MediaEditOutputKind.Video));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            VideoConverter.TrimConvertAsync(damaged, _dir, "keep", null, MediaEditOutputKind.Video, 0.5, 1.5));

        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(existing));
        Assert.False(File.Exists(existing + ".tmp"));
    }

    [Fact]
    public async Task StillBackgroundIsWrittenAsAThreeSecondAviTheParserWalks()
    {
        var jpegPath = await FfmpegHelper.GetThumbnailJpegPathAsync(MakeClip("still.mp4", 1), 0);
        var jpeg = File.ReadAllBytes(jpegPath!);
        File.Delete(jpegPath!);
        // An odd-sized frame needs the RIFF pad byte, which the index and the parser must skip.
        if (jpeg.Length % 2 == 0) jpeg = jpeg.Append((byte)0).ToArray();
        var avi = Path.Combine(_dir, "wall.avi");

        VideoConverter.WriteImageAsAvi(jpeg, avi);

        Assert.True(MjpegAviParser.IsMjpegAvi(avi));
        var frames = MjpegAviParser.ExtractJpegChunks(avi);
        Assert.Equal(30, frames.Count);
        Assert.All(frames, f => Assert.Equal(jpeg, f));
        Assert.Equal(10, MjpegAviParser.GetFps(avi), 2);

        // Without ffmpeg the rate comes from the AVI header itself.
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", "");
        try { Assert.Equal(10, MjpegAviParser.GetFps(avi), 2); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public async Task ProbesAndFrameGrabsReadARealClip()
    {
        var src = MakeClip("probe.mp4", 2);

        Assert.InRange(FfmpegHelper.ProbeVideoDuration(src), 1.9, 2.2);
        Assert.True(FfmpegHelper.ProbeVideoFrameInfo(src, out var fps, out var size));
        Assert.Equal(25, fps, 2);
        Assert.Equal((320, 240), size);

        // The editor's still is the first frame at full size; thumbnails past the end give none,
        // which makes the browser retry at 0 s.
        var first = await VideoHelpers.FirstFrameAsync(src);
        FfmpegHelper.ProbeVideoFrameInfo(first!, out _, out var frameSize);
        Assert.Equal((320, 240), frameSize);
        var thumb = await FfmpegHelper.GetThumbnailJpegPathAsync(src, 1);
        Assert.True(new FileInfo(thumb!).Length > 0);
        Assert.Null(await FfmpegHelper.GetThumbnailJpegPathAsync(src, 30));

        var missing = Path.Combine(_dir, "missing.mp4");
        Assert.Equal(0, FfmpegHelper.ProbeVideoDuration(missing));
        Assert.False(FfmpegHelper.ProbeVideoFrameInfo(missing, out _, out _));
        Assert.Null(await VideoHelpers.FirstFrameAsync(missing));
    }

    private static T Reopen<T>() => (T)Activator.CreateInstance(typeof(T), nonPublic: true)!;

    [Fact]
    public void ImportHistoryKeepsOneRecordPerFileWithItsOriginalAcrossRestarts()
    {
        var history = ImportHistoryStore.Shared;
        var src = Path.Combine(_dir, "beach.png");
        File.WriteAllBytes(src, new byte[] { 9 });
        var tempVideo = Path.Combine(_dir, "export.MOV");
        File.WriteAllBytes(tempVideo, new byte[] { 7, 7 });

        history.Add(src, null!, "beach.jpg", "photo", new byte[] { 1, 2 }, "PNG");
        // A later import of the same file without new data keeps the stored original.
        history.Add(src, null!, "beach.jpg", "photo");
        history.Add(tempVideo, null!, "clip.avi", "video", null, null, tempVideo);

        var again = Reopen<ImportHistoryStore>();
        var photo = again.Record("beach.jpg", "photo")!;
        Assert.Single(again.All(), r => r.DestinationName == "beach.jpg" && r.Folder == "photo");
        Assert.Equal(src, photo.SourcePath);
        Assert.Equal(Path.Combine(AppData, "originals", "photo", "beach.png"), photo.LocalOriginalPath);
        Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(photo.LocalOriginalPath!));
        Assert.Equal(src, ImportHistoryStore.ResolvedSourcePath(photo));
        Assert.Null(again.Record("beach.jpg", "video"));

        // The exported temp video is moved, not copied, into the originals.
        var video = again.Record("clip.avi", "video")!;
        Assert.Equal(Path.Combine(AppData, "originals", "video", "clip.mov"), video.LocalOriginalPath);
        Assert.False(File.Exists(tempVideo));

        history.RemoveRecord("beach.jpg", "photo");
        Assert.Null(Reopen<ImportHistoryStore>().Record("beach.jpg", "photo"));
        Assert.False(File.Exists(photo.LocalOriginalPath));
        File.Delete(src);
        Assert.Null(ImportHistoryStore.ResolvedSourcePath(photo));
    }

    [Fact]
    public void OriginalsOlderThanADayArePrunedAtStartButTheRecordStays()
    {
        var file = Path.Combine(AppData, "import_history.json");
        Directory.CreateDirectory(AppData);
        var oldOriginal = Path.Combine(_dir, "old.jpg");
        var newOriginal = Path.Combine(_dir, "new.jpg");
        File.WriteAllBytes(oldOriginal, new byte[] { 1 });
        File.WriteAllBytes(newOriginal, new byte[] { 1 });
        var saved = File.Exists(file) ? File.ReadAllText(file) : null;
        try
        {
            File.WriteAllText(file, JsonSerializer.Serialize(new List<ImportMedia>
            {
                new() { DestinationName = "old.jpg", Folder = "photo", ImportedAt = DateTime.UtcNow.AddHours(-25), LocalOriginalPath = oldOriginal },
                new() { DestinationName = "new.jpg", Folder = "photo", ImportedAt = DateTime.UtcNow.AddHours(-23), LocalOriginalPath = newOriginal },
            }));

            var store = Reopen<ImportHistoryStore>();

            Assert.Null(store.Record("old.jpg", "photo")!.LocalOriginalPath);
            Assert.False(File.Exists(oldOriginal));
            Assert.Equal(newOriginal, store.Record("new.jpg", "photo")!.LocalOriginalPath);
            Assert.True(File.Exists(newOriginal));
        }
        finally
        {
            if (saved != null) File.WriteAllText(file, saved); else File.Delete(file);
        }
    }

    [Fact]
    public void CropStatesPersistPerFileAndFolder()
    {
        var crops = CropStateStore.Shared;

        crops.Save("cover", @"E:\photo", 1.5, 10, -4);
        crops.Save("cover", @"E:\photo", 2.0, 12, -6);
        crops.Save("cover", @"E:\video", 3.0, 0, 0);

        var again = Reopen<CropStateStore>();
        var photo = again.Load("cover", @"E:\photo")!;
        Assert.Equal((2.0, 12.0, -6.0), (photo.UserScale, photo.OffsetX, photo.OffsetY));
        Assert.Equal(3.0, again.Load("cover", @"E:\video")!.UserScale);
        Assert.Null(again.Load("other", @"E:\photo"));
    }
}
