using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace MELLEBEX.Services;

/// <summary>
/// The HttpClient factory every API client uses. Each call gives a new client, which the caller
/// may configure and dispose. A 426 Upgrade Required reply hands the minimum version from the
/// X-Minimum-Version header to ForceUpdateManager.
/// </summary>
public static class ApiHttp
{
    private const string MinimumVersionHeader = "X-Minimum-Version";

    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

    public static HttpClient Create(TimeSpan? timeout = null)
    {
        var client = new HttpClient(new UpgradeRequiredHandler { InnerHandler = new HttpClientHandler() })
        {
            Timeout = timeout ?? DefaultTimeout,
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"MELLEBEX-App/{AppVersion.Current}");
        return client;
    }

    private sealed class UpgradeRequiredHandler : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.UpgradeRequired)
            {
                var min = response.Headers.TryGetValues(MinimumVersionHeader, out var values) ? values.FirstOrDefault() : null;
                ForceUpdateManager.Instance.OnUpgradeRequired(min);
            }
            return response;
        }
    }
}
