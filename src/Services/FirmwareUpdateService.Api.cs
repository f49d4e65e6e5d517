using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MELLEBEX.Services
{
    /// <summary>
    /// Server calls of the update and recovery flows: the latest firmware, recovery data and
    /// language pack records, and the downloads. The client handed in already carries the base
    /// address and the Token header (BuildHttpClient), so every URL here is relative.
    /// </summary>
    public sealed partial class FirmwareUpdateService
    {
        // ── Info endpoints ─────────────────────────────────────────

        /// <summary>
        /// GET /api/firmware/latest/. The device's own version goes along as current_version;
        /// without it the server answers for legacy V00.x hardware. A blank or missing checksum
        /// gives 0 (no check); otherwise it is the byte sum as hex, "0x" prefix optional.
        /// </summary>
        private static async Task<(int Id, string Version, uint Checksum)> GetFirmwareLatestAsync(
            HttpClient http, string deviceType, LogHandler? log, CancellationToken ct)
        {
            var url = $"/api/firmware/latest/?device_type={Uri.EscapeDataString(deviceType)}";
            var currentVersion = App.Hid.DeviceFirmwareVersion;
            if (!string.IsNullOrWhiteSpace(currentVersion))
                url += $"&current_version={Uri.EscapeDataString(currentVersion)}";

            var body = await GetInfoJsonAsync(http, url, "FIRMWARE", ResponseHeaderTimeoutMs, log, ct);
            FirmwareApiClient.FirmwareInfo info;
            try
            {
                info = JsonSerializer.Deserialize<FirmwareApiClient.FirmwareInfo>(body)
                       ?? throw new JsonException("Empty response body.");
            }
            catch (JsonException ex)
            {
                throw new Exception("FIRMWARE_INFO_ERROR: " + ex.Message, ex);
            }

            uint checksum = 0;
            var raw = info.Checksum?.Trim() ?? "";
            if (raw.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                raw = raw[2..];
            if (raw.Length > 0 && !uint.TryParse(raw, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out checksum))
                throw new Exception("FIRMWARE_INFO_ERROR: invalid checksum \"" + info.Checksum + "\"");

            Log(log, "INFO", $"  Latest firmware id={info.Id} version={info.Version} checksum={(checksum == 0 ? "(none)" : $"0x{checksum:X8}")}");
            return (info.Id, info.Version, checksum);
        }

        /// <summary>GET /api/metadata/latest/ → the recovery data record {id, filename, version}.</summary>
        private static async Task<(int Id, string Filename)> GetLatestMetadataInfoAsync(
            HttpClient http, string deviceType, LogHandler? log, CancellationToken ct)
        {
            var url = $"/api/metadata/latest/?device_type={Uri.EscapeDataString(deviceType)}";
            var body = await GetInfoJsonAsync(http, url, "METADATA", MetadataInfoTimeoutMs, log, ct);
            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                var id = root.GetProperty("id").GetInt32();
                var filename = root.TryGetProperty("filename", out var fn) && fn.ValueKind == JsonValueKind.String
                    ? fn.GetString()!
                    : "metadata.zip";
                Log(log, "INFO", $"  Latest recovery data id={id} filename={filename}");
                return (id, filename);
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
            {
                throw new Exception("METADATA_INFO_ERROR: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// GET /api/language-packs/ (V1). The reply is a list (its first record is used) or one
        /// record; its id is returned.
        /// </summary>
        private static async Task<int> GetLangPackIdAsync(
            HttpClient http, string deviceType, string fwVersion, LogHandler? log, CancellationToken ct)
        {
            var url = $"/api/language-packs/?product={Uri.EscapeDataString(deviceType)}&fw_version={Uri.EscapeDataString(fwVersion)}";
            var body = await GetInfoJsonAsync(http, url, "LANGPACK", ResponseHeaderTimeoutMs, log, ct);
            int? id = null;
            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                JsonElement? record = root.ValueKind switch
                {
                    JsonValueKind.Array when root.GetArrayLength() > 0 => root[0],
                    JsonValueKind.Object => root,
                    _ => null,
                };
                if (record is JsonElement rec && rec.TryGetProperty("id", out var idEl))
                    id = idEl.GetInt32();
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
            {
                throw new Exception("LANGPACK_INFO_ERROR: " + ex.Message, ex);
            }
            if (id is null)
                throw new Exception($"LANGPACK_INFO_ERROR: no language pack for fw_version {fwVersion}");
            Log(log, "INFO", $"  Language pack id={id} (fw_version={fwVersion})");
            return id.Value;
        }

        /// <summary>
        /// GET /api/language-packs-v2/latest/ → {id, pack_version, size, sha256}.
        /// </summary>
        private static async Task<LangPackV2Info> GetLangPackV2LatestAsync(
            HttpClient http, string deviceType, string fwVersion, LogHandler? log, CancellationToken ct)
        {
            var url = $"/api/language-packs-v2/latest/?product={Uri.EscapeDataString(deviceType)}&fw_version={Uri.EscapeDataString(fwVersion)}";
            var body = await GetInfoJsonAsync(http, url, "LANGPACK", ResponseHeaderTimeoutMs, log, ct);
            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                var info = new LangPackV2Info(
                    root.GetProperty("id").GetInt32(),
                    root.TryGetProperty("pack_version", out var pv) ? pv.GetString() ?? "" : "",
                    root.GetProperty("size").GetInt64(),
                    root.GetProperty("sha256").GetString() ?? "");
                Log(log, "INFO", $"  Language pack V2 id={info.Id} pack_version={info.PackVersion} size={info.Size:N0} sha256={info.Sha256}");
                return info;
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
            {
                throw new Exception("LANGPACK_INFO_ERROR: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// One GET of an info endpoint. No answer within timeoutMs → "{code}_INFO_TIMEOUT";
        /// a non-2xx reply → "{code}_INFO_ERROR: {detail}" (the text ServerErrorDescriber shows).
        /// </summary>
        private static async Task<string> GetInfoJsonAsync(
            HttpClient http, string url, string code, int timeoutMs, LogHandler? log, CancellationToken ct)
        {
            Log(log, "INFO", "  GET " + url);
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(timeoutMs);
            HttpResponseMessage resp;
            string body;
            try
            {
                resp = await http.GetAsync(url, timeoutCts.Token);
                body = await resp.Content.ReadAsStringAsync(timeoutCts.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                Log(log, "ERROR", $"  {url} did not answer within {timeoutMs / 1000}s");
                throw new Exception(code + "_INFO_TIMEOUT");
            }
            using (resp)
            {
                if (resp.IsSuccessStatusCode)
                    return body;

                string detail;
                try
                {
                    using var doc = JsonDocument.Parse(body);
                    detail = doc.RootElement.GetProperty("detail").GetString() ?? $"HTTP {(int)resp.StatusCode}";
                }
                catch { detail = $"HTTP {(int)resp.StatusCode}"; }
                Log(log, "ERROR", $"  {url} → {(int)resp.StatusCode}: {detail}");
                throw new HttpRequestException($"{code}_INFO_ERROR: {detail}", null, resp.StatusCode);
            }
        }

        // ── Downloads ──────────────────────────────────────────────

        /// <summary>
        /// Downloads the language pack V2 zip to zipPath. A broken or stalled transfer resumes
        /// with an HTTP Range request, at most LangPackV2MaxResumeTries times; 404 means the id is
        /// gone (LangPackV2GoneException). Size and SHA-256 are checked by the caller.
        /// </summary>
        private static async Task DownloadLangPackV2FileAsync(
            HttpClient http, LangPackV2Info info, string zipPath, LogHandler? log,
            IProgress<double>? progress, double rangeStart, double rangeEnd, CancellationToken ct)
        {
            var url = $"/api/language-packs-v2/{info.Id}/download/";
            Exception? lastError = null;
            TryDeleteFile(zipPath);

            for (int attempt = 0; attempt <= LangPackV2MaxResumeTries; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                long have = File.Exists(zipPath) ? new FileInfo(zipPath).Length : 0;
                if (info.Size > 0 && have >= info.Size)
                    return;
                if (attempt > 0)
                    Log(log, "INFO", $"  Resuming language pack download at {have:N0} bytes ({attempt}/{LangPackV2MaxResumeTries})");
                else
                    Log(log, "INFO", $"  GET {url}  ({info.Size:N0} bytes)");

                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                if (have > 0)
                    req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(have, null);

                using var stallCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                stallCts.CancelAfter(DownloadStallTimeout);
                try
                {
                    using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, stallCts.Token);
                    if (resp.StatusCode == HttpStatusCode.NotFound)
                        throw new LangPackV2GoneException();
                    if (!resp.IsSuccessStatusCode)
                    {
                        var errBody = await resp.Content.ReadAsStringAsync(stallCts.Token);
                        throw ServerErrorDescriber.HttpStatusError("lang_pack_v2.zip", resp.StatusCode, errBody);
                    }

                    // 206 continues the file; a 200 is the whole file again.
                    var append = have > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
                    if (!append) have = 0;
                    await using var fs = new FileStream(zipPath, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 80 * 1024, useAsync: true);
                    await using var stream = await resp.Content.ReadAsStreamAsync(stallCts.Token);
                    var buffer = new byte[80 * 1024];
                    int read;
                    while ((read = await stream.ReadAsync(buffer, stallCts.Token)) > 0)
                    {
                        stallCts.CancelAfter(DownloadStallTimeout);
                        await fs.WriteAsync(buffer.AsMemory(0, read), ct);
                        have += read;
                        if (info.Size > 0)
                            progress?.Report(rangeStart + (rangeEnd - rangeStart) * Math.Min(1.0, (double)have / info.Size));
                    }
                    Log(log, "INFO", $"  Language pack download finished — {have:N0} bytes");
                    return;
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    Log(log, "ERROR", $"  No data for {DownloadStallTimeout.TotalSeconds:F0}s at {have:N0} bytes");
                    lastError = new Exception("LANGPACK_DOWNLOAD_TIMEOUT");
                }
                catch (Exception ex) when (ex is IOException or HttpRequestException && ex is not HttpRequestException { StatusCode: not null })
                {
                    Log(log, "ERROR", $"  Language pack download broke off at {have:N0} bytes: {ex.GetType().Name} - {ex.Message}");
                    lastError = ex;
                }
            }

            throw lastError!;
        }

        /// <summary>
        /// Downloads a whole file into memory. No byte for stallTimeout (headers included) →
        /// Exception(timeoutCode); a non-2xx reply → ServerErrorDescriber.HttpStatusError. Returns
        /// null when the body is empty or shorter than its Content-Length.
        /// </summary>
        private static async Task<byte[]?> DownloadBytesWithStallWatchdogAsync(
            HttpClient http,
            string relativeUrl,
            string fileLabel,
            LogHandler? log,
            CancellationToken ct,
            TimeSpan stallTimeout,
            string timeoutCode,
            IProgress<double>? progress,
            double rangeStart,
            double rangeEnd)
        {
            Log(log, "INFO", $"  GET {relativeUrl}  ({fileLabel})");
            using var stallCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            stallCts.CancelAfter(stallTimeout);
            long received = 0;
            try
            {
                using var resp = await http.GetAsync(relativeUrl, HttpCompletionOption.ResponseHeadersRead, stallCts.Token);
                if (!resp.IsSuccessStatusCode)
                {
                    var errBody = await resp.Content.ReadAsStringAsync(stallCts.Token);
                    Log(log, "ERROR", $"  {fileLabel}: HTTP {(int)resp.StatusCode}");
                    throw ServerErrorDescriber.HttpStatusError(fileLabel, resp.StatusCode, errBody);
                }

                var length = resp.Content.Headers.ContentLength;
                using var ms = length is > 0 and <= int.MaxValue ? new MemoryStream((int)length.Value) : new MemoryStream();
                await using var stream = await resp.Content.ReadAsStreamAsync(stallCts.Token);
                var buffer = new byte[80 * 1024];
                int read;
                while ((read = await stream.ReadAsync(buffer, stallCts.Token)) > 0)
                {
                    stallCts.CancelAfter(stallTimeout);
                    ms.Write(buffer, 0, read);
                    received += read;
                    if (length is > 0)
                        progress?.Report(rangeStart + (rangeEnd - rangeStart) * Math.Min(1.0, (double)received / length.Value));
                }

                if (received == 0 || (length is not null && received < length.Value))
                {
                    Log(log, "ERROR", $"  {fileLabel}: incomplete download — {received:N0} of {(length?.ToString("N0") ?? "?")} bytes");
                    return null;
                }
                return ms.ToArray();
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                Log(log, "ERROR", $"  {fileLabel}: no data for {stallTimeout.TotalSeconds:F0}s (received {received:N0} bytes)");
                throw new Exception(timeoutCode);
            }
        }
    }
}
