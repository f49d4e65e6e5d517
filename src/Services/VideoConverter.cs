/*
 * Turns a still image or a video file into a square MJPEG AVI clip, 360 pixels on a side for the
 * Background output kind and 368 otherwise. ConvertAsync picks a route by extension and content.
 * Stills are decoded, cropped and JPEG-encoded once through WinRT imaging, then repeated as 30
 * frames. AVIs that MjpegAviParser reports as MJPEG are decoded and re-encoded frame by frame in
 * process, and every other input goes to an ffmpeg child process using the filter chain from
 * BuildVf; TrimConvertAsync always uses ffmpeg, with seek and length arguments. The in-process
 * routes end in WriteMjpegAvi, which assembles the whole RIFF file in memory from the chunk
 * helpers, while the public conversions write to a .tmp file beside the target and move it over
 * the target only once it exists and is non-empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using MELLEBEX.Helpers;
using MELLEBEX.Models;

namespace MELLEBEX.Services
{
    /// <summary>
    /// Converts any video to 368×368 MJPEG AVI for the MELLEBEX display.
    ///
    /// Conversion strategy (in priority order):
    ///   1. Already-MJPEG AVI  → frame-by-frame transcode via WinRT Imaging
    ///   2. Any other format   → spawn bundled ffmpeg.exe to do the full job
    /// </summary>
    public static class VideoConverter
    {
        /// <summary>
        /// Write raw JPEG bytes as a 30-frame, 10 fps static AVI.
        /// </summary>
        public static void WriteImageAsAvi(byte[] jpegData, string destPath)
        {
            // The same array reference is added 30 times, so every frame is the same JPEG; at 10
            // fps the clip runs three seconds. The header states 360×360 regardless of the JPEG's
            // actual pixel size.
            var frames = new List<byte[]>(30);
            for (int i = 0; i < 30; i++) frames.Add(jpegData);
            WriteMjpegAvi(frames, fps: 10, width: 360, height: 360, destPath: destPath);
        }

        /// <summary>
        /// Returns destFolder/name.avi once that file has been replaced; any exception from the
        /// chosen route reaches the caller only after the temporary file has been removed.
        /// </summary>
        public static async Task<string> ConvertAsync(
            string sourceFilePath, string destFolder, string name,
            RectangleF? cropRect = null,
            MediaEditOutputKind outputKind = MediaEditOutputKind.Video,
            IProgress<int>? progress = null)
        {
            // This size feeds the crop transform, the ffmpeg filter and the AVI header alike, so
            // all three agree on the frame size.
            var targetSize = outputKind == MediaEditOutputKind.Background ? 360 : 368;
            var destPath = Path.Combine(destFolder, name + ".avi");

            // ── Crash-safe write: 先寫到 .tmp，確認成功再原子改名 ──
            var tmpPath = destPath + ".tmp";
            // A .tmp left by an earlier interrupted run is removed before any route writes; errors
            // while deleting it are swallowed so the conversion still starts.
            try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }

            try
            {
                // The extension is lowercased, so ".JPG" and ".jpg" take the same route; apart
                // from the MJPEG check on .avi files, routing depends on the file name, not its
                // content.
                var ext = Path.GetExtension(sourceFilePath).ToLowerInvariant();

                // ── Static image (jpg/png/bmp/gif/webp) → 30-frame MJPEG AVI ──
                if (ext is ".jpg" or ".jpeg" or ".png" or ".bmp" or ".gif" or ".webp")
                {
                    // Progress on this route moves in fixed steps: 10 before decoding, 60 after
                    // encoding, 95 after writing the AVI and 100 after the rename.
                    progress?.Report(10);
                    // Only one JPEG is encoded here; all 30 output frames share it, which makes a
                    // three-second still clip at 10 fps.
                    byte[] jpegData = await ImageFileToJpegAsync(sourceFilePath, cropRect, targetSize);
                    progress?.Report(60);
                    var frames = new List<byte[]>(30);
                    for (int i = 0; i < 30; i++) frames.Add(jpegData);
                    if (frames.Count == 0) throw new InvalidOperationException("No frames could be extracted from the image.");
                    WriteMjpegAvi(frames, fps: 10, width: targetSize, height: targetSize, destPath: tmpPath);
                    progress?.Report(95);
                }
                // ── Already MJPEG AVI → in-process frame transcode ──
                else if (ext == ".avi" && MjpegAviParser.IsMjpegAvi(sourceFilePath))
                {
                    // This route reports 0–90 across the frames, then 95 once the file is written;
                    // ConvertAsync adds 100 after the rename.
                    await ConvertMjpegAviWithProgressAsync(sourceFilePath, tmpPath, cropRect, targetSize, progress);
                    if (!File.Exists(tmpPath))
                        throw new InvalidOperationException("MJPEG AVI conversion failed.");
                }
                else
                {
                    // ── Everything else → ffmpeg ──
                    double duration = FfmpegHelper.ProbeVideoDuration(sourceFilePath);
                    // The probed duration is the divisor for percent progress; when it is zero or
                    // less, ffmpeg runs without progress output and the caller sees only the final
                    // 100.
                    await ConvertVideoViaFfmpegAsync(sourceFilePath, tmpPath, cropRect, targetSize, duration, progress);
                    if (!File.Exists(tmpPath))
                        throw new InvalidOperationException("FFmpeg failed to produce output file.");
                }

                // ── Atomic rename: check size > 0, then overwrite destPath ──
                var fi = new FileInfo(tmpPath);
                // Rejecting a missing or zero-byte result happens before the existing destination
                // is touched, so a failed run leaves the previous clip in place.
                if (!fi.Exists || fi.Length == 0L)
                    throw new InvalidOperationException("轉換結果為空，放棄替換。");

                // File.Move without an overwrite flag throws when the target exists, so the old
                // clip is deleted first; between these two calls no file sits at destPath.
                if (File.Exists(destPath)) File.Delete(destPath);
                File.Move(tmpPath, destPath);

                progress?.Report(100);
                return destPath;
            }
            catch
            {
                // `throw;` rethrows the original exception with its stack trace after the partial
                // temporary file is removed.
                try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
                throw;
            }
        }

        /// <summary>
        /// 用 ffmpeg 修剪影片並轉換成 368×368 AVI。
        /// trimStart / trimEnd 為秒數（double）。
        /// </summary>
        public static async Task<string> TrimConvertAsync(
            string sourceFilePath, string destFolder, string name,
            RectangleF? cropRect,
            MediaEditOutputKind outputKind,
            double trimStart, double? trimEnd,
            IProgress<int>? progress = null)
        {
            // Same size rule and temp-file naming as ConvertAsync, so both methods can replace the
            // same clip.
            var targetSize = outputKind == MediaEditOutputKind.Background ? 360 : 368;
            var destPath = Path.Combine(destFolder, name + ".avi");
            var tmpPath  = destPath + ".tmp";
            try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }

            try
            {
                // The probed length caps trimEnd: with a 30 s source, trimStart 5 and trimEnd 12
                // give effectiveEnd 12 and effectiveDur 7, while trimEnd 40 gives effectiveEnd 30
                // and a 25 s duration.
                double totalDur   = FfmpegHelper.ProbeVideoDuration(sourceFilePath);
                double effectiveEnd = trimEnd.HasValue ? Math.Min(trimEnd.Value, totalDur) : totalDur;
                // The 0.1-second floor keeps the progress division finite and positive when
                // trimStart reaches or passes the end.
                double effectiveDur = Math.Max(0.1, effectiveEnd - trimStart);

                string vf = BuildVf(cropRect, targetSize);

                // Placing -ss before -i makes ffmpeg seek in the input before decoding; the
                // invariant culture keeps a dot as decimal separator, so 5 s is written "5.000"
                // even in locales that use a comma.
                string trimArgs = "-ss " + trimStart.ToString("F3",
                    System.Globalization.CultureInfo.InvariantCulture) + " ";
                if (trimEnd.HasValue)
                {
                    // -t takes a length rather than an end time, so the end is converted: with the
                    // numbers above this yields "-t 7.000".
                    double toDuration = effectiveEnd - trimStart;
                    trimArgs += "-t " + toDuration.ToString("F3",
                        System.Globalization.CultureInfo.InvariantCulture) + " ";
                }
                // note: when no trimEnd, -ss alone = from start to end (default behavior)

                var ffArgs =
                    $"{trimArgs}" +
                    $"-i \"{sourceFilePath}\" " +
                    $"-map 0 -map_metadata 0 " +
                    $"-vf \"{vf}\" {AppConfig.SharedCodecArgs} " +
                    $"-sn -dn -f avi " +
                    $"-progress pipe:1 -nostats " +
                    $"-y \"{tmpPath}\"";

                // Standard output carries the -progress key=value lines; standard error is not
                // redirected, so ffmpeg's log never lands in an unread pipe that could fill and
                // stall the process.
                var psi = new ProcessStartInfo(FfmpegHelper.FfmpegPath, ffArgs)
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError  = false,
                    UseShellExecute        = false,
                    CreateNoWindow         = true,
                };

                // A null result from Process.Start is turned into an InvalidOperationException,
                // which the catch below handles like any other failure.
                using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start ffmpeg for trim.");

                // Standard output is drained on a separate task while the process is awaited; if
                // nobody read it, ffmpeg would block once the pipe buffer filled and never exit.
                var readTask = Task.Run(async () =>
                {
                    string? line;
                    while ((line = await proc.StandardOutput.ReadLineAsync()) != null)
                    {
                        if (line.StartsWith("out_time_us=", StringComparison.Ordinal) &&
                            long.TryParse(line.AsSpan("out_time_us=".Length), out long us) && us > 0)
                        {
                            // out_time_us is in microseconds: 3 s into a 7 s trim gives 3 / 7 × 95
                            // ≈ 40.7, reported as 41, and the value is capped at 95 so only the
                            // final step reports 100.
                            int pct = (int)Math.Min(95, Math.Round(us / 1_000_000.0 / effectiveDur * 95));
                            progress?.Report(pct);
                        }
                    }
                });

                // The reader task is awaited after exit so every progress line is handled before
                // the exit code is inspected; the task ends when ffmpeg closes its standard
                // output.
                await proc.WaitForExitAsync();
                await readTask;

                int exitCode = proc.ExitCode;
                // A failed run can leave a truncated but non-empty file, so the exit code is
                // checked first; the existing clip is replaced only after both checks pass.
                if (exitCode != 0)
                    throw new InvalidOperationException($"FFmpeg trim failed (exit code {exitCode}).");
                // Even with exit code 0, a missing or empty output is refused before the existing
                // clip is deleted.
                var fi = new FileInfo(tmpPath);
                if (!fi.Exists || fi.Length == 0L)
                    throw new InvalidOperationException("FFmpeg trim 結果為空，放棄替換。");

                if (File.Exists(destPath)) File.Delete(destPath);
                File.Move(tmpPath, destPath);

                progress?.Report(100);
                return destPath;
            }
            catch
            {
                try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
                throw;
            }
        }

        /// <summary>
        /// cropRect is in source pixels and becomes crop=w:h:x:y, rounded, with width and height at
        /// least 1 and offsets at least 0. The result is then scaled to cover size×size and
        /// centre-cropped. Without a crop, a 1920×1080 source at 368 scales to about 654×368 and
        /// loses about 143 columns on each side; a 400×300 crop scales to about 491×368 before the
        /// same centre cut.
        /// </summary>
        private static string BuildVf(RectangleF? cropRect, int size) =>
            cropRect is { Width: > 0, Height: > 0 } r
                ? $"crop={Math.Max(1,(int)Math.Round(r.Width))}:{Math.Max(1,(int)Math.Round(r.Height))}:{Math.Max(0,(int)Math.Round(r.X))}:{Math.Max(0,(int)Math.Round(r.Y))}," +
                  $"scale={size}:{size}:force_original_aspect_ratio=increase," +
                  $"crop={size}:{size}"
                : $"scale={size}:{size}:force_original_aspect_ratio=increase," +
                  $"crop={size}:{size}";

        // ── Path A: already MJPEG AVI ─────────────────────────────────────

        private static async Task ConvertMjpegAviWithProgressAsync(
            string sourcePath,
            string destPath,
            RectangleF? cropRect,
            int targetSize,
            IProgress<int>? progress)
        {
            // An AVI with no JPEG chunks throws here, which ConvertAsync turns into temp-file
            // cleanup and a rethrow.
            var rawFrames = MjpegAviParser.ExtractJpegChunks(sourcePath);
            if (rawFrames.Count == 0) throw new InvalidOperationException("No MJPEG frames found.");

            // Probe frame dimensions via WinRT
            uint srcW = 0, srcH = 0;
            // The first frame is decoded only to read its size; the crop geometry for every frame
            // is built from these dimensions.
            using (var probeStream = new Windows.Storage.Streams.InMemoryRandomAccessStream())
            {
                var writer = new Windows.Storage.Streams.DataWriter(probeStream);
                writer.WriteBytes(rawFrames[0]);
                await writer.StoreAsync();
                // Writing leaves the stream positioned at its end, so it is rewound before the
                // decoder reads it.
                probeStream.Seek(0);
                var probeDecoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(probeStream);
                srcW = probeDecoder.PixelWidth;
                srcH = probeDecoder.PixelHeight;
            }

            // A zero dimension would make the centre-crop scale factor a division by zero.
            if (srcW == 0 || srcH == 0) throw new InvalidOperationException("Cannot probe MJPEG frame size.");

            var outFrames = new List<byte[]>(rawFrames.Count);
            int total = rawFrames.Count;

            for (int i = 0; i < total; i++)
            {
                // The `using var` lives until the end of each loop pass, so every frame's stream
                // is disposed after its JPEG is encoded; the braces that follow are only a plain
                // block.
                using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                {
                    var writer = new Windows.Storage.Streams.DataWriter(stream);
                    writer.WriteBytes(rawFrames[i]);
                    await writer.StoreAsync();
                }
                stream.Seek(0);

                var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
                // The transform is rebuilt each pass from the first frame's size, so a frame of a
                // different size still gets that first frame's geometry.
                var transform = BuildBitmapTransform(srcW, srcH, cropRect, targetSize);
                var jpegBytes = await TransformAndEncodeJpegAsync(decoder, transform, targetSize);
                outFrames.Add(jpegBytes);

                // Frame 3 of 10 reports round(3 × 90 / 10) = 27, and the last frame reports
                // exactly 90.
                progress?.Report((int)Math.Round((i + 1) * 90.0 / total)); // 0-90%
            }

            // Reusing the source frame rate keeps playback speed; WriteMjpegAvi falls back to 10
            // fps when the value is not finite or not positive.
            double fps = MjpegAviParser.GetFps(sourcePath);
            WriteMjpegAvi(outFrames, fps, width: targetSize, height: targetSize, destPath: destPath);
            progress?.Report(95);
        }

        /// <summary>
        /// MJPEG AVI 讀回每一幀,並逐幀轉碼為 targetSize×targetSize 的 JPEG
        /// </summary>
        private static async Task<List<byte[]>> ExtractMjpegAviFramesAsync(
            string sourcePath,
            RectangleF? cropRect,
            int targetSize = 368)
        {
            // Same probe, transform and encode steps as ConvertMjpegAviWithProgressAsync, but
            // without progress; it signals no frames or an unreadable size with an empty list
            // rather than an exception.
            var rawFrames = MjpegAviParser.ExtractJpegChunks(sourcePath);
            if (rawFrames.Count == 0) return new List<byte[]>();

            uint srcW = 0, srcH = 0;
            using (var probeStream = new Windows.Storage.Streams.InMemoryRandomAccessStream())
            {
                var writer = new Windows.Storage.Streams.DataWriter(probeStream);
                writer.WriteBytes(rawFrames[0]);
                await writer.StoreAsync();
                probeStream.Seek(0);
                var probeDecoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(probeStream);
                srcW = probeDecoder.PixelWidth;
                srcH = probeDecoder.PixelHeight;
            }
            // An empty list here means the first frame decoded to a zero width or height.
            if (srcW == 0 || srcH == 0) return new List<byte[]>();

            var outFrames = new List<byte[]>(rawFrames.Count);
            foreach (var raw in rawFrames)
            {
                using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                {
                    var writer = new Windows.Storage.Streams.DataWriter(stream);
                    writer.WriteBytes(raw);
                    await writer.StoreAsync();
                }
                stream.Seek(0);
                var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
                var transform = BuildBitmapTransform(srcW, srcH, cropRect, targetSize);
                var jpegBytes = await TransformAndEncodeJpegAsync(decoder, transform, targetSize);
                outFrames.Add(jpegBytes);
            }
            return outFrames;
        }

        // ── Path B: everything else → ffmpeg ──────────────────────────────

        /// <summary>
        /// Calls the bundled ffmpeg.exe to decode any video/image and produce
        /// a 368×368 center-cropped MJPEG AVI in a single pass.
        ///
        /// Filter chain: scale=368:368:force_original_aspect_ratio=increase,crop=368:368
        /// — 等比例補足 368×368 = scale up to cover then center-crop to exactly 368×368.
        /// </summary>
        private static async Task ConvertVideoViaFfmpegAsync(
            string sourcePath,
            string destPath,
            RectangleF? cropRect,
            int targetSize = 368,
            double durationSeconds = 0.0,
            IProgress<int>? progress = null)
        {
            // The filter string is wrapped in quotes inside the argument line because it contains
            // commas and colons.
            string vf = BuildVf(cropRect, targetSize);

            // ffmpeg args:
            //   -i            source
            //   -map 0        all streams
            //   -map_metadata 0  preserve metadata
            //   -vf scale+crop
            //   -sn -dn       strip subtitles/data, not needed for MJPEG
            //   -f avi        output container
            //   -progress pipe:1 -nostats  machine-readable progress on stdout
            // 共用 codec 參數 AppConfig.SharedCodecArgs
            // 詳見其 XML doc summary
            
            bool needProgress = progress != null && durationSeconds > 0;
            // Progress output is requested only when a caller listens and the duration is known,
            // since the percentage needs the duration as its divisor. Paths are quoted so spaces
            // in them survive argument parsing.
            var args =
                $"-i \"{sourcePath}\" " +
                $"-map 0 -map_metadata 0 " +
                $"-vf \"{vf}\" {AppConfig.SharedCodecArgs} " +
                $"-sn -dn -f avi " +
                (needProgress ? "-progress pipe:1 -nostats " : "") +
                $"-y \"{destPath}\"";

            // Standard output is redirected only when the progress lines will be read; otherwise
            // it is left alone, so no unread pipe can fill.
            var psi = new ProcessStartInfo(FfmpegHelper.FfmpegPath, args)
            {
                RedirectStandardOutput = needProgress,
                RedirectStandardError  = false,   // pipe full OK
                UseShellExecute        = false,
                CreateNoWindow         = true,
            };

            try
            {
                // A null result from Process.Start becomes an exception, which ConvertAsync
                // answers by deleting the temporary file.
                using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start ffmpeg.");

                if (needProgress)
                {
                    // Read progress lines: "out_time_us=1234567" → percent
                    // Run read in background, wait for exit simultaneously.
                    var readTask = Task.Run(async () =>
                    {
                        string? line;
                        while ((line = await proc.StandardOutput.ReadLineAsync()) != null)
                        {
                            if (line.StartsWith("out_time_us=", StringComparison.Ordinal) &&
                                long.TryParse(line.AsSpan("out_time_us=".Length), out long us) &&
                                us > 0)
                            {
                                // For example, 12 s into a 60 s source gives 12 / 60 × 95 = 19;
                                // the cap at 95 leaves 100 to ConvertAsync after the rename.
                                int pct = (int)Math.Min(95, Math.Round(us / 1_000_000.0 / durationSeconds * 95));
                                progress!.Report(pct);
                            }
                        }
                    });
                    // The reader is awaited after exit so all lines are consumed before the exit
                    // code is read.
                    await proc.WaitForExitAsync();
                    await readTask;
                }
                else
                {
                    await proc.WaitForExitAsync();
                }

                // ExitCode is read only after WaitForExitAsync has completed, which the property
                // requires.
                int code = proc.ExitCode;
                // A run that aborts partway leaves a truncated file, which ConvertAsync must not
                // rename over the existing clip.
                if (code != 0)
                    throw new InvalidOperationException($"FFmpeg conversion failed (exit code {code}).");
            }
            catch (System.ComponentModel.Win32Exception)
            {
                throw;
            }
        }

        // ── WinRT image helpers ───────────────────────────────────────────

        private static BitmapTransform BuildBitmapTransform(uint srcW, uint srcH, RectangleF? cropRect, int targetSize = 368)
        {
            // With a crop, each axis is scaled separately so the crop rectangle fills exactly
            // target×target, so a non-square rectangle is stretched. Example: a 1920×1080 source,
            // rect (100, 50, 400, 300) and target 368 give sx 0.92 and sy ≈ 1.227, a scaled size
            // of 1766×1325, and bounds starting at (92, 61).
            uint target = (uint)targetSize;
            if (cropRect is { Width: > 0, Height: > 0 } r)
            {
                // Scale factor that maps the crop region to target×target
                float sx   = target / r.Width;
                float sy   = target / r.Height;
                return new BitmapTransform
                {
                    ScaledWidth  = (uint)Math.Round(srcW * sx),
                    ScaledHeight = (uint)Math.Round(srcH * sy),
                    Bounds = new BitmapBounds
                    {
                        X      = (uint)Math.Round(r.X * sx),
                        Y      = (uint)Math.Round(r.Y * sy),
                        Width  = target,
                        Height = target
                    }
                };
            }
            // ── Dynamic center-crop default ──
            // Scale the source so its smallest dimension = `target`, then clip the
            // overflow symmetrically.
            float scale  = Math.Max((float)target / srcW, (float)target / srcH);
            // Math.Max picks the larger factor so both scaled sides reach at least target, which
            // keeps the unsigned subtraction below from going negative. Example: 1920×1080 to 368
            // gives a scale of about 0.3407, a 654×368 image and bounds X = (654 − 368) / 2 = 143,
            // Y = 0.
            uint  scaledW = (uint)Math.Round(srcW * scale);
            uint  scaledH = (uint)Math.Round(srcH * scale);
            return new BitmapTransform
            {
                ScaledWidth  = scaledW,
                ScaledHeight = scaledH,
                Bounds = new BitmapBounds
                {
                    X      = (scaledW - target) / 2,
                    Y      = (scaledH - target) / 2,
                    Width  = target,
                    Height = target
                }
            };
        }

        /// <summary>
        /// The transform crops to target×target before the pixels are returned, so the buffer
        /// passed to SetPixelData must match targetSide×targetSide×4 bytes. At 368 that is 541,696 bytes.
        /// </summary>
        private static async Task<byte[]> TransformAndEncodeJpegAsync(
            Windows.Graphics.Imaging.BitmapDecoder decoder,
            BitmapTransform transform,
            int targetSize = 368)
        {
            // Read pixels directly without an encoder round-trip.
            var provider = await decoder.GetPixelDataAsync(
                Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
                transform,
                Windows.Graphics.Imaging.ExifOrientationMode.RespectExifOrientation,
                Windows.Graphics.Imaging.ColorManagementMode.ColorManageToSRgb);

            // The pixel data above is already scaled, turned by the EXIF orientation, converted to
            // sRGB and cut to the transform's Bounds as premultiplied BGRA; for a multi-frame
            // decoder such as a GIF it comes from the first frame.
            uint targetSide = (uint)targetSize;

            // Encode Bgra8 pixel data to JPEG via WinRT JpegEncoderId.
            using var encodeStream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            {
                // ImageQuality is a fraction from 0 to 1 and must be typed as Single; 0.95 asks
                // for high-quality JPEG output.
                var encoderProps = new Windows.Graphics.Imaging.BitmapPropertySet();
                encoderProps.Add("ImageQuality",
                    new Windows.Graphics.Imaging.BitmapTypedValue(0.95,
                        Windows.Foundation.PropertyType.Single));
                var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
                    Windows.Graphics.Imaging.BitmapEncoder.JpegEncoderId,
                    encodeStream, encoderProps);
                // DetachPixelData hands over the decoded buffer, whose length must equal
                // targetSide × targetSide × 4; the 96 DPI values are only metadata.
                encoder.SetPixelData(
                    Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                    Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
                    targetSide, targetSide,
                    96.0, 96.0,
                    provider.DetachPixelData());
                await encoder.FlushAsync();
            }

            // encodeStream is still alive here because its `using var` lasts to the end of the
            // method, and GetInputStreamAt(0) reads from the start whatever position the encoder
            // left.
            var reader = new Windows.Storage.Streams.DataReader(encodeStream.GetInputStreamAt(0));
            await reader.LoadAsync((uint)encodeStream.Size);
            // The whole encoded JPEG is copied into one array sized from the stream length.
            var bytes = new byte[encodeStream.Size];
            reader.ReadBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// Opens the still through StorageFile and encodes exactly one JPEG of
        /// targetSize×targetSize, so for an animated GIF only one frame is used.
        /// </summary>
        private static async Task<byte[]> ImageFileToJpegAsync(
            string sourcePath, RectangleF? cropRect, int targetSize = 368)
        {
            // Decode image via WinRT
            var file     = await Windows.Storage.StorageFile.GetFileFromPathAsync(sourcePath);
            var fileStream = await file.OpenReadAsync();
            using (fileStream)
            {
                // Determine source dimensions
                var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(fileStream);
                // Bounds apply after the EXIF turn, so the upright size is used; the decoder scales
                // before turning, so a quarter-turned photo (a portrait phone shot) takes the scaled
                // sides swapped.
                uint srcW = decoder.OrientedPixelWidth, srcH = decoder.OrientedPixelHeight;
                var transform = BuildBitmapTransform(srcW, srcH, cropRect, targetSize);
                // Stored and upright widths differ only when the EXIF turn swaps the axes.
                // Example: a 4032×3024 stored photo turned upright to 3024×4032 yields 368×491 at
                // 368, which is swapped to 491×368 to match the stored layout that the decoder
                // scales before turning.
                if (srcW != decoder.PixelWidth)
                    (transform.ScaledWidth, transform.ScaledHeight) = (transform.ScaledHeight, transform.ScaledWidth);

                return await TransformAndEncodeJpegAsync(decoder, transform, targetSize);
            }
        }

        // ── AVI writer ────────────────────────────────────────────────────

        private static void WriteMjpegAvi(
            List<byte[]> frames, int fps, int width, int height, string destPath)
        {
            // The integer overload clamps fps to at least 1, so 0 or a negative value becomes 1
            // fps here.
            WriteMjpegAvi(frames, (double)Math.Max(1, fps), width, height, destPath);
        }

        private static void WriteMjpegAvi(
            List<byte[]> frames, double fps, int width, int height, string destPath)
        {
            // An AVI needs at least one frame; an empty or null list stops before any file is
            // written.
            if (frames == null || frames.Count == 0)
                throw new InvalidOperationException("No frames to write.");
            // A non-finite or non-positive rate would break the timing fields below, so it falls
            // back to 10 fps.
            if (!double.IsFinite(fps) || fps <= 0)
                fps = 10;

            uint frameCount = (uint)frames.Count;
            uint maxFrame = 0;
            // The largest JPEG size feeds the suggested buffer size in both headers and the
            // bytes-per-second estimate.
            foreach (var f in frames) maxFrame = Math.Max(maxFrame, (uint)f.Length);

            const long scale = 1_000_000L;
            // The rate is kept as the fraction (fps × 1,000,000) / 1,000,000 reduced by its GCD:
            // 10 fps gives dwRate 10 over dwScale 1, and 29.97 fps gives 2997 over 100.
            long rate = (long)Math.Round(fps * scale);
            long gcd = Gcd(Math.Abs(rate), scale);
            uint dwRate = (uint)(rate / gcd);
            uint dwScale = (uint)(scale / gcd);
            // Microseconds per frame, rounded and at least 1: 10 fps gives 100000.
            uint usPerFrame = (uint)Math.Max(1, Math.Round(1_000_000.0 / fps));

            // ── avih chunk (56 bytes) ──
            var avih = new byte[56];
            WriteU32(avih,  0, usPerFrame);
            WriteU32(avih,  4, (uint)Math.Ceiling(maxFrame * fps)); // dwMaxBytesPerSec
            WriteU32(avih,  8, 0);                   // dwPaddingGranularity
            WriteU32(avih, 12, 0x0910);               // dwFlags = HASINDEX|ISINTERLEAVED|TRUSTCKTYPE (0x0010+0x0100+0x0800=0x0910)
            WriteU32(avih, 16, frameCount);           // dwTotalFrames
            WriteU32(avih, 20, 0);                   // dwInitialFrames
            WriteU32(avih, 24, 1);                   // dwStreams
            WriteU32(avih, 28, maxFrame);             // dwSuggestedBufferSize
            WriteU32(avih, 32, (uint)width);         // dwWidth
            WriteU32(avih, 36, (uint)height);         // dwHeight
            // rest zeroed (reserved[4])

            // ── strh chunk (56 bytes) ──
            var strh = new byte[56];
            // Bytes 8–19 of strh (flags, priority, language, initial frames) and the rcFrame left
            // and top stay zero.
            WriteFcc(strh,  0, "vids");               // fccType
            WriteFcc(strh,  4, "MJPG");               // fccHandler
            WriteU32(strh, 20, dwScale);              // dwScale
            WriteU32(strh, 24, dwRate);               // dwRate
            WriteU32(strh, 28, 0);                   // dwStart
            WriteU32(strh, 32, frameCount);           // dwLength
            WriteU32(strh, 36, maxFrame);             // dwSuggestedBufferSize
            WriteU32(strh, 40, 0xFFFFFFFFu);          // dwQuality (-1)
            WriteU32(strh, 44, 0);                   // dwSampleSize
            // rcFrame right/bottom
            WriteU16(strh, 52, (ushort)width);        // rcFrame.right
            WriteU16(strh, 54, (ushort)height);       // rcFrame.bottom

            // ── strf chunk (40 bytes, BITMAPINFOHEADER) ──
            var strf = new byte[40];
            // The remaining BITMAPINFOHEADER fields, including image size and resolution, stay
            // zero; the MJPG fourCC marks the frames as JPEG data.
            WriteU32(strf,  0, 40);                  // biSize
            WriteI32(strf,  4, width);                // biWidth
            WriteI32(strf,  8, height);               // biHeight
            WriteU16(strf, 12, 1);                   // biPlanes
            WriteU16(strf, 14, 24);                  // biBitCount
            WriteFcc(strf, 16, "MJPG");               // biCompression

            // ── LIST strl ──
            var strl = MakeList("strl", Concat(MakeChunk("strh", strh), MakeChunk("strf", strf)));
            // ── LIST hdrl ──
            var hdrl = MakeList("hdrl", Concat(MakeChunk("avih", avih), strl));

            // ── LIST movi — collect all frame sub-chunks ──
            using var moviStream = new MemoryStream();
            // The index is built in the same loop as the frame chunks so each entry can record the
            // offset its chunk is about to take.
            using var idx1Stream = new MemoryStream();   // idx1 entries: 16 bytes each
            // idx1 offsets count from the "movi" fourCC, so the first frame chunk sits at 4.
            // Example: a 1001-byte first frame pads to 1002, so the next chunk starts at 4 + 8 +
            // 1002 = 1014.
            uint moviOffset = 4; // starts after "movi" fourCC ("LIST" size is 4 in offset terms)
            foreach (var frame in frames)
            {
                uint fSize = (uint)frame.Length;
                // Chunks are padded to an even length, while the size field and the index keep the
                // real length.
                uint fAligned = fSize + (fSize & 1);
                // idx1 entry (before writing chunk so we know offset)
                idx1Stream.Write(Fcc("00dc"));
                // Every frame is flagged as a keyframe because each MJPEG frame is a standalone
                // JPEG.
                idx1Stream.Write(U32(0x10));     // AVIIF_KEYFRAME
                idx1Stream.Write(U32(moviOffset));
                idx1Stream.Write(U32(fSize));
                // movi chunk
                moviStream.Write(Fcc("00dc")); moviStream.Write(U32(fSize));
                moviStream.Write(frame);
                if ((fSize & 1) == 1) moviStream.WriteByte(0);
                moviOffset += 8 + fAligned;
            }
            // MakeList prepends the "movi" list type, which is the fourCC the index offsets count
            // from.
            var moviList = MakeList("movi", moviStream.ToArray());

            // ── idx1 chunk ──
            var idx1 = MakeChunk("idx1", idx1Stream.ToArray());

            // ── RIFF AVI wrapper (written last, size filled) ──
            var riffContent = Concat(hdrl, moviList, idx1);
            using var ms = new MemoryStream();
            // The RIFF size counts the four-byte "AVI " form type plus the content, not the
            // eight-byte RIFF header itself.
            ms.Write(Fcc("RIFF")); ms.Write(U32((uint)(riffContent.Length + 4))); ms.Write(Fcc("AVI "));
            ms.Write(riffContent);
            // The whole file is assembled in memory and written in one call, so several copies of
            // all the frame data exist in memory at once.
            File.WriteAllBytes(destPath, ms.ToArray());
        }

        // ── Low-level AVI helpers ─────────────────────────────────────────

        private static void WriteFcc(byte[] buf, int offset, string s)
        {
            // At most four ASCII bytes are copied; a shorter id leaves the rest of the four bytes
            // as they were, which is zero in fresh arrays.
            var bytes = System.Text.Encoding.ASCII.GetBytes(s);
            int k = 0;
            foreach (var b in bytes) { if (k >= 4) break; buf[offset + k] = b; k++; }
        }
        private static long Gcd(long a, long b)
        {
            // Euclid's algorithm; the result is zero only when both inputs are zero, and 1 is
            // returned then so the caller's divisions stay defined.
            while (b != 0)
            {
                long t = b;
                b = a % b;
                a = t;
            }
            return a == 0 ? 1 : a;
        }
        private static void WriteU32(byte[] buf, int offset, uint v)
        {
            // Bytes are always written little-endian, as RIFF requires, whatever the host byte
            // order.
            var b = BitConverter.GetBytes(v);
            if (!BitConverter.IsLittleEndian) Array.Reverse(b);
            Array.Copy(b, 0, buf, offset, 4);
        }
        /// <summary>
        /// The bits are reinterpreted unchanged, so a negative value is written in two's
        /// complement.
        /// </summary>
        private static void WriteI32(byte[] buf, int offset, int v) => WriteU32(buf, offset, (uint)v);
        private static void WriteU16(byte[] buf, int offset, ushort v)
        {
            var b = BitConverter.GetBytes(v);
            if (!BitConverter.IsLittleEndian) Array.Reverse(b);
            Array.Copy(b, 0, buf, offset, 2);
        }
        private static byte[] Fcc(string s)
        {
            var bytes = new byte[4];
            WriteFcc(bytes, 0, s);
            return bytes;
        }
        private static byte[] U32(uint v)
        {
            var b = BitConverter.GetBytes(v);
            if (!BitConverter.IsLittleEndian) Array.Reverse(b);
            return b;
        }
        /// <summary>
        /// The size field holds the unpadded data length; the pad byte for odd lengths is written
        /// but not counted.
        /// </summary>
        private static byte[] MakeChunk(string id, byte[] data)
        {
            using var ms = new MemoryStream();
            ms.Write(Fcc(id)); ms.Write(U32((uint)data.Length)); ms.Write(data);
            if (data.Length % 2 == 1) ms.WriteByte(0);
            return ms.ToArray();
        }
        /// <summary>
        /// A LIST chunk's size includes its four-byte type, because the type is part of the data
        /// passed to MakeChunk.
        /// </summary>
        private static byte[] MakeList(string type, byte[] content)
        {
            using var ms = new MemoryStream();
            ms.Write(Fcc(type)); ms.Write(content);
            return MakeChunk("LIST", ms.ToArray());
        }
        /// <summary>
        /// The parts are joined in argument order, which fixes the order of chunks inside each list
        /// and inside the RIFF file.
        /// </summary>
        private static byte[] Concat(params byte[][] parts)
        {
            using var ms = new MemoryStream();
            foreach (var p in parts) ms.Write(p);
            return ms.ToArray();
        }
    }
}
