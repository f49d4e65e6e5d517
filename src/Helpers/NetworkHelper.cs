using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Windows.Networking.Connectivity;

namespace MELLEBEX.Helpers;

public static class NetworkHelper
{
    public const string DefaultNetworkErrorMessage = "網路連線異常，請檢查您的網路連線後再試一次。";

    // Pure local check: is the system reporting at least internet connectivity?
    public static bool HasInternetConnection()
    {
        try
        {
            // A null profile means no connection currently provides internet access.
            var profile = NetworkInformation.GetInternetConnectionProfile();
            if (profile == null) return false;
            // Only full InternetAccess counts; local-only or constrained connectivity returns
            // false.
            return profile.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess;
        }
        catch
        {
            // Any failure while querying connectivity is reported as offline.
            return false;
        }
    }

    // Probe targets: hostname + port pairs with high internet uptime.
    // Used as a secondary confirmation so we don't falsely conclude "down"
    // when our own server is briefly unreachable.
    private static readonly (string Host, int Port)[] ProbeEndpoints =
    {
        ("www.microsoft.com", 443),
        ("www.cloudflare.com", 443),
    };

    private static async Task<bool> CanConnectTcpAsync(string host, int port, int timeoutMs)
    {
        try
        {
            using var client = new TcpClient();
            using var cts = new CancellationTokenSource(timeoutMs);
            var connectTask = client.ConnectAsync(host, port);
            // The connect races a delay that the token cancels once timeoutMs passes; disposing
            // the client on return abandons a connect still pending.
            var winner = await Task.WhenAny(connectTask, Task.Delay(timeoutMs, cts.Token));
            if (winner != connectTask) return false; // timeout
            // This rethrows a failed connect, which the catch turns into false.
            await connectTask; // propagate exceptions if any
            return client.Connected;
        }
        catch
        {
            return false;
        }
    }

    // Combined check: returns true only if Windows reports internet connectivity AND
    // at least one well-known public endpoint is reachable. Use this when you want to
    // distinguish "our server is unreachable" from "no internet at all".
    public static async Task<bool> HasActiveInternetConnectionAsync(int timeoutMs = 3000)
    {
        if (!HasInternetConnection()) return false;
        // Endpoints are tried one after another, so with no connectivity this can take about
        // timeoutMs per endpoint, which is 6 s with the default.
        foreach (var (host, port) in ProbeEndpoints)
        {
            if (await CanConnectTcpAsync(host, port, timeoutMs)) return true;
        }
        return false;
    }

    // True when the exception indicates a failed request or connection
    // (HTTP error status, timeout, dropped connection, or socket/DNS error). We exclude
    // unexpected format exceptions and programming bugs.
    public static bool IsServerResponseException(Exception ex)
    {
        return ex is System.Net.Http.HttpRequestException
            || ex is System.Threading.Tasks.TaskCanceledException
            || ex is System.OperationCanceledException
            || ex is SocketException
            || ex is System.Net.WebException;
    }
}
