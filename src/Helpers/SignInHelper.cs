using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace MELLEBEX.Helpers;

/// <summary>
/// Shared pieces of the Google and Apple sign-in flows: the loopback listener that catches the
/// browser redirect, the system browser, URL building and parsing, and Base64Url for PKCE.
/// </summary>
public static class SignInHelper
{
    /// <summary>
    /// WebAuthenticationBroker operations are initialised with the owner window through this
    /// interface (packaged builds only).
    /// </summary>
    [ComImport, Guid("3E68D4BD-7135-4D10-8018-9FB6D9F33FA1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IInitializeWithWindow
    {
        void Initialize(IntPtr hwnd);
    }

    /// <summary>A TCP port on 127.0.0.1 that is free at the time of the call.</summary>
    public static int FindFreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    /// <summary>Opens the URL in the user's default browser.</summary>
    public static void OpenBrowser(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>
    /// Waits for one request on <paramref name="prefix"/> (e.g. http://127.0.0.1:{port}/callback/),
    /// answers it with a page asking the user to return to the app, and returns the value of
    /// <paramref name="paramName"/> from its query. A request without it throws
    /// <paramref name="missingTokenMessage"/>; cancellation stops the listener and throws
    /// OperationCanceledException.
    /// </summary>
    public static async Task<string> ListenForQueryParamAsync(
        string prefix,
        string paramName,
        string providerDisplayName,
        string missingTokenMessage,
        CancellationToken cancellationToken)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();

        HttpListenerContext context;
        // Stopping the listener is the only way to end a pending GetContextAsync.
        using (cancellationToken.Register(() => listener.Abort()))
        {
            try
            {
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException($"{providerDisplayName} sign-in was cancelled.", cancellationToken);
            }
        }

        // RawUrl is the path and query exactly as sent, still escaped.
        var value = ExtractParam(context.Request.RawUrl ?? "", paramName);

        var html = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>MELLEBEX</title></head>" +
                   "<body style=\"font-family:sans-serif;text-align:center;margin-top:80px\">" +
                   $"<h2>{WebUtility.HtmlEncode(providerDisplayName)} sign-in {(value != null ? "complete" : "failed")}</h2>" +
                   "<p>You can close this window and return to the app.</p></body></html>";
        var bytes = Encoding.UTF8.GetBytes(html);
        context.Response.StatusCode = 200;
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes, CancellationToken.None).ConfigureAwait(false);
        context.Response.Close();
        listener.Stop();

        return value ?? throw new Exception(missingTokenMessage);
    }

    /// <summary>
    /// The URL-decoded value of <paramref name="name"/> from the query or the #fragment of a URL
    /// (a string without either is read as a query itself); null if absent.
    /// </summary>
    public static string? ExtractParam(string urlOrResponseData, string name)
    {
        var q = urlOrResponseData.IndexOf('?');
        var h = urlOrResponseData.IndexOf('#');
        var parts = new List<string>();
        if (q >= 0) parts.Add(h > q ? urlOrResponseData[(q + 1)..h] : urlOrResponseData[(q + 1)..]);
        if (h >= 0) parts.Add(urlOrResponseData[(h + 1)..]);
        if (q < 0 && h < 0) parts.Add(urlOrResponseData);

        foreach (var part in parts)
        {
            foreach (var pair in part.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                var key = WebUtility.UrlDecode(eq >= 0 ? pair[..eq] : pair);
                if (key == name)
                    return WebUtility.UrlDecode(eq >= 0 ? pair[(eq + 1)..] : "");
            }
        }
        return null;
    }

    /// <summary>baseUrl?key=value&amp;… with every key and value escaped.</summary>
    public static string BuildUrl(string baseUrl, IReadOnlyDictionary<string, string> query) =>
        baseUrl + "?" + string.Join("&",
            query.Select(kv => $"{Uri.EscapeDataString(kv.Key)}={Uri.EscapeDataString(kv.Value)}"));

    /// <summary>Base64 without padding, with '+' → '-' and '/' → '_' (RFC 7636).</summary>
    public static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
