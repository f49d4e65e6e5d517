// Server stand-in: the app's own update (published version, notes, package) and the minimum
// app version the server accepts (older clients get 426 Upgrade Required).
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace DockServerStandIn;

public sealed partial class DockServer
{
    private sealed record AppRelease(string Version, string? Notes, bool ForceUpdate, string? MinimumVersion, byte[] Package);

    private AppRelease? _appRelease;
    private string? _minimumAppVersion;

    /// <summary>Publishes a new app build; the update endpoints answer from it.</summary>
    public void PublishAppUpdate(string version, string? notes, bool forceUpdate, string? minimumVersion, byte[] package) =>
        _appRelease = new AppRelease(version, notes, forceUpdate, minimumVersion, package);

    public void WithdrawAppUpdate() => _appRelease = null;

    /// <summary>Clients whose User-Agent names an older app version get 426 (null lifts the gate).</summary>
    public void RequireMinimumAppVersion(string? version) => _minimumAppVersion = version;

    partial void MapAppUpdate(WebApplication app)
    {
        // The update endpoints stay open to old clients, so they can still learn of the update.
        app.Use(async (ctx, next) =>
        {
            var min = _minimumAppVersion;
            var m = Regex.Match(ctx.Request.Headers.UserAgent.ToString(), @"-App/([\d.]+)");
            if (min != null && m.Success && !ctx.Request.Path.StartsWithSegments("/api/update")
                && Version.Parse(m.Groups[1].Value) < Version.Parse(min))
            {
                ctx.Response.StatusCode = StatusCodes.Status426UpgradeRequired;
                ctx.Response.Headers["X-Minimum-Version"] = min;
                await ctx.Response.WriteAsJsonAsync(new { detail = $"App version {min} or later is required." });
                return;
            }
            await next();
        });

        app.MapGet("/api/update/windows/{deviceType}/", (string deviceType) =>
            _appRelease is { } r
                ? Results.Json(new { version = r.Version, release_notes = r.Notes, force_update = r.ForceUpdate, minimum_version = r.MinimumVersion })
                : Results.Json(new { detail = "No update has been published." }, statusCode: 404));

        app.MapGet("/api/update/windows/{deviceType}/download/", (string deviceType) =>
            _appRelease is { } r
                ? Results.File(r.Package, "application/zip", $"{deviceType}-{r.Version}.zip")
                : Results.Json(new { detail = "No update has been published." }, statusCode: 404));
    }
}
