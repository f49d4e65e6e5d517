/*
 * Asks the backend for the newest MELLEBEX firmware and returns it as a FirmwareInfo read from the
 * JSON body. LatestFirmwareAsync builds the URL, adds an optional token through BuildRequest, and
 * sends it on the shared client with its own 20-second limit. Failures surface as
 * FirmwareApiException carrying the HTTP status, or 0 when no usable response arrived; caller
 * cancellation and other errors are logged and rethrown unchanged.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MELLEBEX.Services;

/// <summary>
/// /api/firmware/*：
///   GET /api/firmware/latest/?device_type=MELLEBEX
/// </summary>
public static class FirmwareApiClient
{
    /// <summary>
    /// When a field is absent from the JSON, Version becomes an empty string and the other strings
    /// stay null.
    /// </summary>
    public sealed class FirmwareInfo
    {
        [JsonPropertyName("id")]          public int     Id          { get; init; }
        [JsonPropertyName("version")]     public string  Version { get; init; } = "";
        [JsonPropertyName("filename")]    public string? Filename    { get; init; }
        [JsonPropertyName("description")] public string? Description { get; init; }
        [JsonPropertyName("checksum")]    public string? Checksum    { get; init; }
    }

    // 共用 HttpClient
    private static readonly HttpClient Http = ApiHttp.Create(Timeout.InfiniteTimeSpan);

    // 等待回應（含讀取內容）的逾時。
    private const int ResponseHeaderTimeoutMs = 20_000;

    /// <summary>
    /// 後端掛掉 / 網路不通 —— 連不上、或逾時。HTTP 有回應（即使是錯誤碼）不算。
    /// </summary>
    private static bool IsNetworkDownException(Exception ex) => ex
        is OperationCanceledException   // 逾時（ResponseHeaderTimeoutMs）
        or IOException                  // DNS 找不到、連線被拒、連線被重設
        or HttpRequestException;

    /// <param name="currentVersion">
    /// 顯示器目前韌體；有值時以 current_version 查詢參數送給伺服器。
    /// </param>
    /// <exception cref="FirmwareApiException">API 異常</exception>
    /// <exception cref="OperationCanceledException">逾時</exception>
    public static async Task<FirmwareInfo> LatestFirmwareAsync(
        string? currentVersion = null,
        string? token = null, CancellationToken ct = default)
    {
        // current_version is added only for non-blank input and is escaped, so "v2 beta" is sent
        // as current_version=v2%20beta.
        string url = $"{AppConfig.ApiBaseUrl}/api/firmware/latest/?device_type=MELLEBEX";
        if (!string.IsNullOrWhiteSpace(currentVersion))
            url += $"&current_version={Uri.EscapeDataString(currentVersion)}";
        var req = BuildRequest(HttpMethod.Get, url, token);

        AppFileLogger.Write("PHASE", "══════ 檢查 Firmware 版本 開始 ══════");
        AppFileLogger.Write("INFO", $"  GET {url}  (Authorization={(string.IsNullOrEmpty(token) ? "無" : "有")})");

        try
        {
            // 讓非同步呼叫支援 timeout 取消，避免前端一直等
            using var infoCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source fires on the caller's token or after 20,000 ms, so the limit
            // covers both the headers and the body read.
            infoCts.CancelAfter(ResponseHeaderTimeoutMs);
            HttpResponseMessage resp;
            string body;
            try
            {
                resp = await Http.SendAsync(req, infoCts.Token);
                body = await resp.Content.ReadAsStringAsync(infoCts.Token);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested && IsNetworkDownException(ex))
            {
                // The filter lets a caller's own cancellation pass through; only this method's
                // timeout or a connection failure becomes status 0 with FIRMWARE_INFO_TIMEOUT.
                AppFileLogger.Write("ERROR", $"  檢查 Firmware 版本逾時 {ResponseHeaderTimeoutMs / 1000}s（伺服器無回應）");
                throw new FirmwareApiException(0, "FIRMWARE_INFO_TIMEOUT");
            }
            using (resp)
            {
                AppFileLogger.Write("INFO", $"  Status: {(int)resp.StatusCode} {resp.StatusCode}");

                if (!resp.IsSuccessStatusCode)
                {
                    string err;
                    try
                    {
                        // An error body should be a JSON object with a string detail; non-JSON, a
                        // missing detail or a null detail all fall back to text such as "HTTP
                        // 404".
                        using var doc = JsonDocument.Parse(body);
                        err = doc.RootElement.GetProperty("detail").GetString() ?? $"HTTP {(int)resp.StatusCode}";
                    }
                    catch { err = $"HTTP {(int)resp.StatusCode}"; }
                    AppFileLogger.Write("ERROR", "  檢查 Firmware 版本失敗：" + err);
                    throw new FirmwareApiException((int)resp.StatusCode, err);
                }

                // A body of literal JSON null yields status 0, while malformed JSON throws
                // JsonException, which the outer catch logs and rethrows.
                var info = JsonSerializer.Deserialize<FirmwareInfo>(body)
                           ?? throw new FirmwareApiException(0, "Empty response body.");
                AppFileLogger.Write("INFO", $"  最新韌體 id={info.Id} version={info.Version} filename={info.Filename ?? "(n/a)"} checksum={info.Checksum ?? "(n/a)"}");

                return info;
            }
        }
        catch (Exception ex) when (ex is not FirmwareApiException)
        {
            // FirmwareApiException is excluded here because it was already logged where it was
            // thrown.
            AppFileLogger.Write("ERROR", $"  檢查 Firmware 版本發生非預期錯誤：{ex.GetType().Name} - {ex.Message}");
            throw;
        }
        finally
        {
            AppFileLogger.Write("PHASE", "══════ 檢查 Firmware 版本 結束 ══════");
        }
    }

    private static HttpRequestMessage BuildRequest(HttpMethod method, string url, string? token)
    {
        var req = new HttpRequestMessage(method, url);
        // A null or empty token sends no Authorization header; otherwise the header reads "Token
        // <value>".
        if (!string.IsNullOrEmpty(token))
            req.Headers.Authorization = new AuthenticationHeaderValue("Token", token);
        return req;
    }
}

public sealed class FirmwareApiException : Exception
{
    public int StatusCode { get; }
    public FirmwareApiException(int code, string message) : base(message) => StatusCode = code;
}
