// Server stand-in: firmware, recovery data (metadata) and language packs (V1 and V2). Files are
// published into DataDir by the Publish* methods; the stand-in works out each record's id, size,
// byte-sum checksum and SHA-256 itself and serves the files from disk (with HTTP Range).
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace DockServerStandIn;

public sealed partial class DockServer
{
    private sealed record FileRecord(int Id, string Kind, string Product, string Version, string? PackVersion,
                                     string Filename, string Path, long Size, string Checksum, string Sha256);

    private readonly object _filesLock = new();
    private readonly List<FileRecord> _files = new();
    private int _nextFileId;
    private readonly Dictionary<int, (long Bytes, int Times)> _drops = new();

    /// <summary>Raised each time /api/language-packs-v2/latest/ answered, with the id it gave.</summary>
    public event Action<int>? LangPackV2LatestServed;

    /// <summary>Publishes a firmware .bin for a device type; returns its id.</summary>
    public int PublishFirmware(string deviceType, string version, byte[] data, string? filename = null) =>
        Publish("firmware", deviceType, version, null, filename ?? $"{deviceType}_{version}.bin", data);

    /// <summary>Publishes a recovery data zip; returns its id.</summary>
    public int PublishMetadata(string deviceType, string version, byte[] zip) =>
        Publish("metadata", deviceType, version, null, $"{deviceType}_metadata_{version}.zip", zip);

    /// <summary>Publishes a V1 (flat .bin) language pack zip for one firmware version; returns its id.</summary>
    public int PublishLangPack(string product, string fwVersion, byte[] zip) =>
        Publish("langpack", product, fwVersion, null, $"{product}_lang_{fwVersion}.zip", zip);

    /// <summary>Publishes a V2 language pack zip for one firmware version; returns its id.</summary>
    public int PublishLangPackV2(string product, string fwVersion, string packVersion, byte[] zip) =>
        Publish("langpack2", product, fwVersion, packVersion, $"{product}_lang2_{fwVersion}_{packVersion}.zip", zip);

    /// <summary>Removes a published file of any kind; its download answers 404 from then on.</summary>
    public void Withdraw(int id)
    {
        FileRecord? rec;
        lock (_filesLock)
        {
            rec = _files.FirstOrDefault(f => f.Id == id);
            if (rec != null) _files.Remove(rec);
        }
        if (rec != null && File.Exists(rec.Path)) File.Delete(rec.Path);
    }

    /// <summary>
    /// The next <paramref name="times"/> downloads of file <paramref name="id"/> break off after
    /// <paramref name="bytes"/> bytes of body, as a dropped connection does.
    /// </summary>
    public void DropDownloadsAfter(int id, long bytes, int times)
    {
        lock (_filesLock) _drops[id] = (bytes, times);
    }

    private int Publish(string kind, string product, string version, string? packVersion, string filename, byte[] data)
    {
        int id = Interlocked.Increment(ref _nextFileId);
        var dir = Path.Combine(DataDir, kind, id.ToString(CultureInfo.InvariantCulture));
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, filename);
        File.WriteAllBytes(path, data);

        uint sum = 0;
        foreach (var b in data) sum += b;
        var rec = new FileRecord(id, kind, product, version, packVersion, filename, path, data.LongLength,
                                 $"0x{sum:X8}", Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant());
        lock (_filesLock) _files.Add(rec);
        return id;
    }

    private List<FileRecord> Find(string kind, Func<FileRecord, bool> match)
    {
        lock (_filesLock)
            return _files.Where(f => f.Kind == kind && match(f)).OrderByDescending(f => f.Id).ToList();
    }

    private static bool Same(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>"V03.02" → (3, 2); anything else → null.</summary>
    private static (int Major, int Minor)? ParseFw(string? v)
    {
        var parts = (v ?? "").Trim().TrimStart('v', 'V').Split('.');
        return parts.Length >= 2 && int.TryParse(parts[0], out var major) && int.TryParse(parts[1], out var minor)
            ? (major, minor)
            : null;
    }

    private static IResult NotFound(string detail) => Results.Json(new { detail }, statusCode: 404);

    partial void MapFirmware(WebApplication app)
    {
        // Newest firmware the device may take: legacy V00.x hardware (or no current_version) only
        // gets V00.x; V01 and later get the same or a higher major version.
        app.MapGet("/api/firmware/latest/", (string? device_type, string? current_version) =>
        {
            int deviceMajor = ParseFw(current_version)?.Major ?? 0;
            var best = Find("firmware", f => Same(f.Product, device_type))
                .Select(f => (Rec: f, Ver: ParseFw(f.Version)))
                .Where(x => x.Ver is { } v && (deviceMajor == 0 ? v.Major == 0 : v.Major >= deviceMajor))
                .OrderByDescending(x => x.Ver!.Value.Major).ThenByDescending(x => x.Ver!.Value.Minor).ThenByDescending(x => x.Rec.Id)
                .Select(x => x.Rec)
                .FirstOrDefault();
            return best is null
                ? NotFound("No firmware is available for this device.")
                : Results.Json(new { id = best.Id, version = best.Version, filename = best.Filename, description = (string?)null, checksum = best.Checksum });
        });

        app.MapGet("/api/metadata/latest/", (string? device_type) =>
            Find("metadata", f => Same(f.Product, device_type)).FirstOrDefault() is { } m
                ? Results.Json(new { id = m.Id, filename = m.Filename, version = m.Version })
                : NotFound("No recovery data has been published."));

        // V1: every pack for the firmware version, newest first.
        app.MapGet("/api/language-packs/", (string? product, string? fw_version) =>
            Results.Json(Find("langpack", f => Same(f.Product, product) && Same(f.Version, fw_version))
                .Select(f => new { id = f.Id, product = f.Product, fw_version = f.Version, filename = f.Filename, size = f.Size })));

        app.MapGet("/api/language-packs-v2/latest/", (string? product, string? fw_version) =>
        {
            if (Find("langpack2", f => Same(f.Product, product) && Same(f.Version, fw_version)).FirstOrDefault() is not { } p)
                return NotFound("No language pack is available for this firmware version.");
            LangPackV2LatestServed?.Invoke(p.Id);
            return Results.Json(new { id = p.Id, pack_version = p.PackVersion, fw_version = p.Version, size = p.Size, sha256 = p.Sha256 });
        });

        app.MapGet("/api/firmware/{id:int}/download/", (HttpContext ctx, int id) => ServeFileAsync(ctx, "firmware", id));
        app.MapGet("/api/metadata/{id:int}/download/", (HttpContext ctx, int id) => ServeFileAsync(ctx, "metadata", id));
        app.MapGet("/api/language-packs/{id:int}/download/", (HttpContext ctx, int id) => ServeFileAsync(ctx, "langpack", id));
        app.MapGet("/api/language-packs-v2/{id:int}/download/", (HttpContext ctx, int id) => ServeFileAsync(ctx, "langpack2", id));
    }

    /// <summary>
    /// Sends a published file. "Range: bytes=N-" gives 206 with the rest of the file; a start past
    /// the end gives 416. A pending DropDownloadsAfter breaks the connection after its byte count.
    /// </summary>
    private async Task ServeFileAsync(HttpContext ctx, string kind, int id)
    {
        FileRecord? rec;
        lock (_filesLock) rec = _files.FirstOrDefault(f => f.Kind == kind && f.Id == id);
        if (rec is null || !File.Exists(rec.Path))
        {
            await NotFound("Not found.").ExecuteAsync(ctx);
            return;
        }

        var data = await File.ReadAllBytesAsync(rec.Path);
        long start = 0;
        var range = ctx.Request.GetTypedHeaders().Range;
        if (range is { Unit.Value: "bytes" } && range.Ranges.Count == 1 && range.Ranges.First().From is long from)
        {
            if (from >= data.LongLength)
            {
                ctx.Response.StatusCode = StatusCodes.Status416RangeNotSatisfiable;
                ctx.Response.Headers.ContentRange = $"bytes */{data.LongLength}";
                return;
            }
            start = from;
            ctx.Response.StatusCode = StatusCodes.Status206PartialContent;
            ctx.Response.Headers.ContentRange = $"bytes {start}-{data.LongLength - 1}/{data.LongLength}";
        }

        long dropAfter = -1;
        lock (_filesLock)
        {
            if (_drops.TryGetValue(id, out var drop) && drop.Times > 0)
            {
                _drops[id] = (drop.Bytes, drop.Times - 1);
                dropAfter = drop.Bytes;
            }
        }

        ctx.Response.ContentType = "application/octet-stream";
        ctx.Response.Headers.AcceptRanges = "bytes";
        ctx.Response.ContentLength = data.LongLength - start;
        var body = data.AsMemory((int)start);
        if (dropAfter >= 0 && dropAfter < body.Length)
        {
            await ctx.Response.Body.WriteAsync(body[..(int)dropAfter]);
            await ctx.Response.Body.FlushAsync();
            // Give the client time to take the bytes in before the connection is reset.
            await Task.Delay(200);
            ctx.Abort();
            return;
        }
        await ctx.Response.Body.WriteAsync(body);
    }
}
