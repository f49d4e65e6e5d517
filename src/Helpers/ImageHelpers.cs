using System;
using System.Drawing;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace MELLEBEX.Helpers;

/// <summary>
/// Helpers for cropping and resizing images to JPEG using WinRT BitmapDecoder/BitmapEncoder.
/// All outputs are 360×360 JPEG.
/// </summary>
internal static class ImageHelpers
{
    // ---------------------------------------------------------------------------
    // Public API
    // ---------------------------------------------------------------------------

    /// <summary>
    /// Center-crop the source image to a 1:1 square and scale it to 360×360 JPEG.
    /// </summary>
    public static async Task<byte[]> CenterCrop360JpegAsync(string imagePath)
    {
        var file = await StorageFile.GetFileFromPathAsync(imagePath);
        using var stream = await file.OpenReadAsync();
        var decoder = await BitmapDecoder.CreateAsync(stream);
        var transform = MakeCenterFillTransform(decoder.OrientedPixelWidth, decoder.OrientedPixelHeight);
        return await EncodeJpegAsync(decoder, transform);
    }

    public static async Task<byte[]> CenterCrop360JpegFromBytesAsync(byte[] data)
    {
        using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        using var writer = new DataWriter(stream);
        writer.WriteBytes(data);
        await writer.StoreAsync();
        // The writer leaves the stream positioned at its end, so rewind it so the decoder reads
        // from the first byte.
        stream.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        var transform = MakeCenterFillTransform(decoder.OrientedPixelWidth, decoder.OrientedPixelHeight);
        return await EncodeJpegAsync(decoder, transform);
    }

    public static async Task<byte[]> CropToJpegAsync(string imagePath, RectangleF cropRect)
    {
        var file = await StorageFile.GetFileFromPathAsync(imagePath);
        using var stream = await file.OpenReadAsync();
        var decoder = await BitmapDecoder.CreateAsync(stream);
        var transform = MakeUserCropTransform(decoder.OrientedPixelWidth, decoder.OrientedPixelHeight, cropRect);
        return await EncodeJpegAsync(decoder, transform);
    }

    // ---------------------------------------------------------------------------
    // Transform builders
    // ---------------------------------------------------------------------------

    /// <summary>
    /// Scale so the shorter dimension fills 360, then center-crop to square.
    /// </summary>
    private static BitmapTransform MakeCenterFillTransform(uint srcW, uint srcH)
    {
        // Max picks the factor that brings the shorter side to 360 and leaves the longer side at
        // or above it. For example, 1920×1080 gives max(0.1875, 0.333) = 0.333, which scales to
        // 640×360, so crop X = (640−360)/2 = 140.
        float scale = MathF.Max(360f / srcW, 360f / srcH);
        // Rounding absorbs float error such as 359.9998, which keeps the shorter side at exactly
        // 360 so the unsigned subtractions in Bounds stay non-negative.
        uint scaledW = (uint)MathF.Round(srcW * scale);
        uint scaledH = (uint)MathF.Round(srcH * scale);

        // Crop bounds in scaled space — guarantees exactly 360×360.
        return new BitmapTransform
        {
            ScaledWidth = scaledW,
            ScaledHeight = scaledH,
            Bounds = new BitmapBounds
            {
                X = (scaledW - 360u) / 2u,
                Y = (scaledH - 360u) / 2u,
                Width = 360u,
                Height = 360u
            }
        };
    }

    /// <summary>
    /// Scale the whole image so that the crop rect maps to 360×360:
    ///   scale = 360 / cropRect.Width  (equivalently 360 / cropRect.Height for 1:1)
    /// All coordinates are in the source image's upright (EXIF-oriented) pixel space.
    /// </summary>
    private static BitmapTransform MakeUserCropTransform(uint srcW, uint srcH, RectangleF cr)
    {
        // scale so that 1 crop-rect pixel = scale display pixels
        float scaleX = 360f / cr.Width;
        float scaleY = 360f / cr.Height;
        // For a square crop both factors are equal; a non-square rect still yields a square
        // output, scaled by the mean of the two. For example, a 720×720 crop gives scale 0.5.
        float scale = (scaleX + scaleY) / 2f;

        uint scaledW = (uint)MathF.Round(srcW * scale);
        uint scaledH = (uint)MathF.Round(srcH * scale);

        // clamp crop origin so we never exceed the scaled image bounds
        uint ox = (uint)Math.Clamp(Math.Round(cr.X * scale), 0d, scaledW > 360u ? scaledW - 360u : 0u);
        uint oy = (uint)Math.Clamp(Math.Round(cr.Y * scale), 0d, scaledH > 360u ? scaledH - 360u : 0u);

        return new BitmapTransform
        {
            ScaledWidth = scaledW,
            ScaledHeight = scaledH,
            Bounds = new BitmapBounds
            {
                X = ox,
                Y = oy,
                Width = 360u,
                Height = 360u
            }
        };
    }

    // ---------------------------------------------------------------------------
    // Encode
    // The decoder only scales; the crop is done by copying rows out of the
    // scaled pixel buffer.
    // ---------------------------------------------------------------------------
    private static async Task<byte[]> EncodeJpegAsync(BitmapDecoder decoder, BitmapTransform transform)
    {
        // Only the scale is handed to the decoder; Bounds are applied by the row copy below. The
        // transform is in upright sizes, but the decoder scales before it applies the EXIF turn, so
        // a quarter-turned photo (a portrait phone shot) gets the sides swapped; the buffer then
        // comes back upright, ScaledWidth pixels wide.
        bool quarterTurn = decoder.OrientedPixelWidth != decoder.PixelWidth;
        var scaleOnlyTransform = new BitmapTransform
        {
            ScaledWidth = quarterTurn ? transform.ScaledHeight : transform.ScaledWidth,
            ScaledHeight = quarterTurn ? transform.ScaledWidth : transform.ScaledHeight,
        };
        var pixelData = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied,
            scaleOnlyTransform,
            ExifOrientationMode.RespectExifOrientation,
            ColorManagementMode.ColorManageToSRgb);

        byte[] srcPixels = pixelData.DetachPixelData();

        int srcW = (int)transform.ScaledWidth;
        int srcH = (int)transform.ScaledHeight;
        // The origin is clamped again so the window stays inside the scaled buffer. If a side is
        // below 360, actualW or actualH shrinks and the uncopied part of outPixels stays zero.
        int cropX = (int)Math.Min(transform.Bounds.X, (uint)Math.Max(0, srcW - 360));
        int cropY = (int)Math.Min(transform.Bounds.Y, (uint)Math.Max(0, srcH - 360));
        int actualW = Math.Min(360, srcW - cropX);
        int actualH = Math.Min(360, srcH - cropY);

        var outPixels = new byte[360 * 360 * 4];
        for (int row = 0; row < actualH; row++)
        {
            // Bgra8 uses 4 bytes per pixel, so source rows are srcW*4 bytes apart and output rows
            // are 1440 bytes apart.
            int srcOffset = ((cropY + row) * srcW + cropX) * 4;
            int dstOffset = row * 360 * 4;
            int bytes = actualW * 4;
            System.Buffer.BlockCopy(srcPixels, srcOffset, outPixels, dstOffset, bytes);
        }

        using var outStream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        var encProps = new BitmapPropertySet();
        // JPEG quality is on a 0–1 scale, and the typed value must be Single.
        encProps.Add("ImageQuality", new BitmapTypedValue(0.85, Windows.Foundation.PropertyType.Single));
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, outStream, encProps);
        encoder.SetPixelData(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied,
            360, 360,
            96, 96,
            outPixels);
        await encoder.FlushAsync();

        // The encoder leaves the stream at its end, so read back from position 0 for the stream's
        // full size.
        var reader = new DataReader(outStream.GetInputStreamAt(0));
        await reader.LoadAsync((uint)outStream.Size);
        var result = new byte[outStream.Size];
        reader.ReadBytes(result);
        return result;
    }
}
