/*
 * Posts a feedback form, with up to two JPEG or PNG attachments, to the backend's /feedback
 * endpoint as multipart form data. SubmitAsync first runs ValidateBeforeSend, which reports every
 * local problem at once as a FeedbackApiException with status 400 and per-field messages. It then
 * builds the multipart body, in which an image over 5 MB is re-encoded as JPEG through a ladder of
 * scales and qualities. Finally it sends the request with an optional Bearer token under a 30
 * second budget. Error responses become FeedbackApiException through BuildErrorException, and a
 * success body is read into FeedbackResult. The only shared state is a static HttpClient and
 * constant limits.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Text.Json.Serialization;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace MELLEBEX.Services;

/// <summary>
/// Multipart submission of feedback with optional images (Bearer token).
/// </summary>
public static class FeedbackApiClient
{
    // Image uploads can be large on slow links — no overall timeout.
    private static readonly HttpClient Http = ApiHttp.Create(System.Threading.Timeout.InfiniteTimeSpan);
    /// <summary>
    /// With the client's own timeout set to infinite, this linked-token budget in SubmitAsync is
    /// the only limit on connect, send and read. It covers those steps only, not image compression,
    /// because the body is built before the clock starts.
    /// </summary>
    private const int RequestTimeoutMs = 30000;

    /// <summary>
    /// ValidateBeforeSend checks these limits locally. MaxImageBytes is 5,242,880 bytes, and any
    /// image above it is compressed rather than rejected.
    /// </summary>
    public const int MaxContentLength = 1000;
    public const int MaxImages = 2;
    public const long MaxImageBytes = 5 * 1024 * 1024;
    public const int MaxDeviceNameLength = 255;
    public const int MaxAppVersionLength = 50;
    public const int MaxOsVersionLength = 100;
    public const int MaxDeviceSnLength = 255;
    public const int MaxDeviceFwVersionLength = 50;

    /// <summary>
    /// Tried as a grid with scale in the outer loop, so all six qualities run at full size before
    /// any downscaling. That is at most 24 encodes per image.
    /// </summary>
    private static readonly double[] CompressionQualitySteps = [0.85, 0.7, 0.55, 0.4, 0.25, 0.15];
    private static readonly double[] CompressionScaleSteps = [1.0, 0.75, 0.5, 0.35];

    /// <summary>
    /// The comparer ignores case, so "photo.PNG" passes the check.
    /// </summary>
    private static readonly HashSet<string> AllowedImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg",
        ".jpeg",
        ".png",
    };

    /// <summary>
    /// Holds the JSON body of a successful submission, with snake_case names mapped by the
    /// attributes.
    /// </summary>
    public sealed class FeedbackResult
    {
        [JsonPropertyName("id")]
        public int Id { get; init; }

        [JsonPropertyName("type")]
        public string Type { get; init; } = "";

        [JsonPropertyName("content")]
        public string Content { get; init; } = "";

        [JsonPropertyName("created_at")]
        public string CreatedAt { get; init; } = "";
    }

    /// <summary>
    /// Content and DeviceName are required. Optional strings that are null or empty are left out of
    /// the form entirely.
    /// </summary>
    public sealed class FeedbackRequest
    {
        public string? Type { get; init; }
        public required string Content { get; init; }
        public required string DeviceName { get; init; }
        public string? AppVersion { get; init; }
        public string? OsVersion { get; init; }
        public string? DeviceSn { get; init; }
        public string? DeviceFwVersion { get; init; }
        public IReadOnlyList<string> ImagePaths { get; init; } = Array.Empty<string>();
    }

    public static async Task<FeedbackResult> SubmitAsync(
        FeedbackRequest request,
        string? token,
        CancellationToken ct = default)
    {
        // Validation comes first so that an invalid request never reads or compresses image files.
        ValidateBeforeSend(request);

        using var content = await BuildMultipartContentAsync(request, ct);

        // Overall (connect + send + read) budget.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // 30000 ms. Cancelling through the caller's token or through this timer cancels the same
        // linked token.
        timeoutCts.CancelAfter(RequestTimeoutMs);

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, $"{AppConfig.ApiBaseUrl}/feedback")
        {
            Content = content,
        };
        if (!string.IsNullOrEmpty(token))
        {
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        HttpResponseMessage response;
        string body;
        try
        {
            // Cancellation with the caller's token untouched can only come from the timer. The
            // when-filter uses this to turn it into a timeout exception with status 0.
            response = await Http.SendAsync(httpRequest, timeoutCts.Token);
            body = await response.Content.ReadAsStringAsync(timeoutCts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the 30 s budget ran out; a cancel by the caller still surfaces as
            // OperationCanceledException. Status 0 marks that no HTTP response arrived.
            throw new FeedbackApiException(0, "FEEDBACK_SUBMIT_TIMEOUT");
        }
        // Assigned only after both awaits succeed, so the response is disposed on every path after
        // that point.
        using var responseScope = response;

        if (!response.IsSuccessStatusCode)
        {
            throw BuildErrorException((int)response.StatusCode, body);
        }

        // A body of literal JSON null deserializes to null, which is reported as an empty
        // response.
        var result = JsonSerializer.Deserialize<FeedbackResult>(body);
        if (result == null)
        {
            throw new FeedbackApiException((int)response.StatusCode, "Empty feedback response.");
        }

        return result;
    }

    private static void ValidateBeforeSend(FeedbackRequest request)
    {
        var errors = new Dictionary<string, List<string>>();

        // Emptiness is judged after trimming, so "   " counts as missing. The length limit is
        // checked against the untrimmed value.
        var content = request.Content?.Trim() ?? "";
        if (content.Length == 0)
        {
            errors["content"] = new List<string> { "Content is required." };
        }
        else if (request.Content!.Length > MaxContentLength)
        {
            errors["content"] = new List<string> { $"Ensure this field has no more than {MaxContentLength} characters." };
        }

        var deviceName = request.DeviceName?.Trim() ?? "";
        if (deviceName.Length == 0)
        {
            errors["device_name"] = new List<string> { "Device name is required." };
        }
        else if (request.DeviceName!.Length > MaxDeviceNameLength)
        {
            errors["device_name"] = new List<string> { $"Ensure this field has no more than {MaxDeviceNameLength} characters." };
        }

        CheckOptionalLength(errors, "app_version", request.AppVersion, MaxAppVersionLength);
        CheckOptionalLength(errors, "os_version", request.OsVersion, MaxOsVersionLength);
        CheckOptionalLength(errors, "device_sn", request.DeviceSn, MaxDeviceSnLength);
        CheckOptionalLength(errors, "device_fw_version", request.DeviceFwVersion, MaxDeviceFwVersionLength);

        // Exceeding the count does not stop the loop below, so each path is still checked and may
        // add more messages under "images".
        if (request.ImagePaths.Count > MaxImages)
        {
            errors["images"] = new List<string> { $"At most {MaxImages} images are allowed." };
        }

        foreach (var path in request.ImagePaths)
        {
            var ext = Path.GetExtension(path);
            // An unsupported extension skips the existence check, which gives one message per bad
            // path.
            if (!AllowedImageExtensions.Contains(ext))
            {
                Add(errors, "images", $"{Path.GetFileName(path)} must be a JPEG or PNG file.");
                continue;
            }
            if (!File.Exists(path))
            {
                Add(errors, "images", $"{Path.GetFileName(path)} could not be found.");
            }
        }

        if (errors.Count > 0)
        {
            // Status 400 mirrors a server-side validation failure, so callers can handle local and
            // remote field errors the same way.
            throw new FeedbackApiException(400, "送出前檢查未通過。", errors);
        }
    }

    private static void CheckOptionalLength(
        Dictionary<string, List<string>> errors,
        string field,
        string? value,
        int max)
    {
        // Null or empty values are optional and never flagged.
        if (!string.IsNullOrEmpty(value) && value.Length > max)
        {
            Add(errors, field, $"Ensure this field has no more than {max} characters.");
        }
    }

    /// <summary>
    /// Appends to the field's list, so one field can collect several messages, for example two
    /// missing images.
    /// </summary>
    private static void Add(Dictionary<string, List<string>> errors, string field, string message)
    {
        if (!errors.TryGetValue(field, out var list))
        {
            list = new List<string>();
            errors[field] = list;
        }
        list.Add(message);
    }

    private static async Task<MultipartFormDataContent> BuildMultipartContentAsync(
        FeedbackRequest request,
        CancellationToken ct)
    {
        // The caller owns and disposes the returned content. SubmitAsync does this with its using
        // declaration.
        var content = new MultipartFormDataContent();
        if (!string.IsNullOrEmpty(request.Type))
        {
            content.Add(new StringContent(request.Type), "type");
        }

        // Sent as given, untrimmed, because validation only required a non-blank value.
        content.Add(new StringContent(request.Content), "content");
        content.Add(new StringContent(request.DeviceName), "device_name");

        if (!string.IsNullOrEmpty(request.AppVersion))
            content.Add(new StringContent(request.AppVersion), "app_version");
        if (!string.IsNullOrEmpty(request.OsVersion))
            content.Add(new StringContent(request.OsVersion), "os_version");
        if (!string.IsNullOrEmpty(request.DeviceSn))
            content.Add(new StringContent(request.DeviceSn), "device_sn");
        if (!string.IsNullOrEmpty(request.DeviceFwVersion))
            content.Add(new StringContent(request.DeviceFwVersion), "device_fw_version");

        foreach (var path in request.ImagePaths)
        {
            // The file name may come back with a .jpg extension if the image was re-encoded.
            var (bytes, fileName, mimeType) = await PrepareImageForUploadAsync(path, ct);
            var fileContent = new ByteArrayContent(bytes);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
            content.Add(fileContent, "images", fileName);
        }

        return content;
    }

    private static async Task<(byte[] Bytes, string FileName, string MimeType)> PrepareImageForUploadAsync(
        string path,
        CancellationToken ct)
    {
        var fileName = Path.GetFileName(path);
        var fileBytes = await File.ReadAllBytesAsync(path, ct);

        // Files at or under the limit are sent byte-for-byte with a type taken from the extension.
        if (fileBytes.Length <= MaxImageBytes)
        {
            return (fileBytes, fileName, GetMimeType(path));
        }

        AppFileLogger.Write("INFO", $"  {fileName} 超過 5MB（{fileBytes.Length / 1024.0 / 1024.0:F1} MB），開始壓縮…");

        try
        {
            using var inputStream = new InMemoryRandomAccessStream();
            await inputStream.WriteAsync(fileBytes.AsBuffer());
            inputStream.Seek(0);

            var decoder = await BitmapDecoder.CreateAsync(inputStream);
            using var softwareBitmap = await decoder.GetSoftwareBitmapAsync();
            var originalWidth = decoder.PixelWidth;
            var originalHeight = decoder.PixelHeight;

            // Tracks the best size reached, which is used only in the failure log.
            byte[]? smallestCompressed = null;

            foreach (var scale in CompressionScaleSteps)
            {
                foreach (var quality in CompressionQualitySteps)
                {
                    ct.ThrowIfCancellationRequested();
                    var compressed = await EncodeJpegAsync(softwareBitmap, originalWidth, originalHeight, scale, quality);

                    if (smallestCompressed == null || compressed.Length < smallestCompressed.Length)
                    {
                        smallestCompressed = compressed;
                    }

                    // The first setting to fit wins. For example, a 7 MB PNG that encodes to 4.2
                    // MB at scale 1.0 and quality 0.85 is uploaded right away as "name.jpg", typed
                    // image/jpeg.
                    if (compressed.Length <= MaxImageBytes)
                    {
                        var uploadName = Path.ChangeExtension(fileName, ".jpg");
                        AppFileLogger.Write("INFO",
                            $"  {fileName} 壓縮完成：quality={quality:F2}, scale={scale:F2}, " +
                            $"{compressed.Length / 1024.0 / 1024.0:F2} MB");
                        return (compressed, uploadName, "image/jpeg");
                    }
                }
            }

            AppFileLogger.Write("ERROR",
                $"  {fileName} 已嘗試所有壓縮梯度仍超過 5MB" +
                $"（最小可壓到 {(smallestCompressed?.Length ?? 0) / 1024.0 / 1024.0:F2} MB），取消送出。");

            // Reached after all 24 attempts are still above 5,242,880 bytes. The request is then
            // aborted with an "images" field error.
            throw new FeedbackApiException(
                400,
                $"{fileName} 壓縮後仍超過 5MB。",
                new Dictionary<string, List<string>>
                {
                    ["images"] = new List<string> { $"{fileName} exceeds the 5 MB size limit even after compression." },
                });
        }
        catch (FeedbackApiException)
        {
            // Rethrown so that the size-limit failure above is not caught by the general handler
            // below.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception falls back to the original file, so that upload carries more
            // than MaxImageBytes.
            AppFileLogger.Write("ERROR", $"  {fileName} 壓縮失敗，改送出原始檔案：{ex.Message}");
            return (fileBytes, fileName, GetMimeType(path));
        }
    }

    /// <summary>
    /// Encodes the decoded bitmap to JPEG at the given quality, between 0 and 1, and scale, and
    /// returns the encoded bytes.
    /// </summary>
    private static async Task<byte[]> EncodeJpegAsync(
        SoftwareBitmap bitmap,
        uint originalWidth,
        uint originalHeight,
        double scale,
        double quality)
    {
        using var outputStream = new InMemoryRandomAccessStream();

        var propertySet = new BitmapPropertySet
        {
            ["ImageQuality"] = new BitmapTypedValue(quality, Windows.Foundation.PropertyType.Single),
        };

        var encoder = await BitmapEncoder.CreateAsync(
            BitmapEncoder.JpegEncoderId,
            outputStream,
            propertySet);

        encoder.SetSoftwareBitmap(bitmap);

        if (scale < 1.0)
        {
            // Truncates toward zero with a floor of 1 pixel. For example, 4000×3000 at scale 0.35
            // becomes 1400×1050.
            encoder.BitmapTransform.ScaledWidth = Math.Max(1u, (uint)(originalWidth * scale));
            encoder.BitmapTransform.ScaledHeight = Math.Max(1u, (uint)(originalHeight * scale));
            encoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant;
        }

        await encoder.FlushAsync();

        // Size is read after FlushAsync, once the encoder has written everything. Reading starts
        // from position 0 of the stream.
        var bytes = new byte[outputStream.Size];
        using var reader = new DataReader(outputStream.GetInputStreamAt(0));
        await reader.LoadAsync((uint)outputStream.Size);
        reader.ReadBytes(bytes);
        return bytes;
    }

    private static string GetMimeType(string path)
    {
        // Lower-casing maps ".JPG" to image/jpeg as well.
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            _ => "application/octet-stream",
        };
    }

    private static FeedbackApiException BuildErrorException(int statusCode, string body)
    {
        // For a 401, only the "detail" string is used. A body that is not valid JSON, not an
        // object, or has a non-string detail falls back to the fixed message through the catch.
        if (statusCode == 401)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                var detail = doc.RootElement.TryGetProperty("detail", out var detailEl)
                    ? detailEl.GetString()
                    : null;
                return new FeedbackApiException(401, detail ?? "Authentication credentials were not provided.");
            }
            catch
            {
                return new FeedbackApiException(401, "Authentication credentials were not provided.");
            }
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            var errors = new Dictionary<string, List<string>>();
            // Expects an object keyed by field. For example, {"content":["Too
            // long."],"images":"bad"} gives the message "content: Too long.; images: bad".
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // Array values drop null and empty entries, which can leave a field with no
                // messages. Such a field is then omitted. Any other value kind is kept as its text
                // form.
                var list = prop.Value.ValueKind == JsonValueKind.Array
                    ? prop.Value.EnumerateArray()
                        .Select(e => e.GetString() ?? "")
                        .Where(s => s.Length > 0)
                        .ToList()
                    : new List<string> { prop.Value.ToString() };
                if (list.Count > 0)
                    errors[prop.Name] = list;
            }

            var message = errors.Count > 0
                ? string.Join("; ", errors.SelectMany(kv => kv.Value.Select(m => $"{kv.Key}: {m}")))
                : $"HTTP {statusCode}";
            return new FeedbackApiException(statusCode, message, errors);
        }
        catch
        {
            // A body that is not JSON or not an object is passed through as the message. A blank
            // body becomes "HTTP 500" or the matching status.
            return new FeedbackApiException(statusCode, string.IsNullOrWhiteSpace(body) ? $"HTTP {statusCode}" : body);
        }
    }
}

/// <summary>
/// Carries the HTTP status, or 0 for a timeout with no response, or 400 for checks made before
/// sending. FieldErrors is keyed by form field name.
/// </summary>
public sealed class FeedbackApiException : Exception
{
    public int StatusCode { get; }
    public IReadOnlyDictionary<string, List<string>>? FieldErrors { get; }

    public FeedbackApiException(
        int statusCode,
        string message,
        IReadOnlyDictionary<string, List<string>>? fieldErrors = null)
        : base(message)
    {
        StatusCode = statusCode;
        FieldErrors = fieldErrors;
    }
}
