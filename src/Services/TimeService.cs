/*
 * Looks up places through the public Nominatim service and attaches an IANA time zone to each
 * result using the GeoTimeZone library. Every HTTP call goes through GetStringThrottledAsync,
 * which serializes requests process-wide and spaces them at least one second apart.
 * SearchPlacesAsync picks a language from the query's script and fetches up to ten results. It
 * fills in names and time zones, drops results without a zone or with a repeated display name, and
 * orders the rest by how closely the name matches and then by distance from the device's location.
 * ReverseAsync does the same for one coordinate, and ToSuggestion turns a result into a
 * SearchSuggestion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MELLEBEX.Models;

namespace MELLEBEX.Services
{
    public sealed class TimeService
    {
        /// <summary>
        /// Static, so all instances share one client and one throttle.
        /// </summary>
        static readonly HttpClient Http = CreateClient();

        static readonly TimeSpan MinRequestInterval = TimeSpan.FromSeconds(1);
        /// <summary>
        /// RequestGate admits one request at a time; _lastRequestEndTimestamp holds the Stopwatch
        /// tick at which the last request finished, with 0 meaning none yet.
        /// </summary>
        static readonly SemaphoreSlim RequestGate = new(1, 1);
        static long _lastRequestEndTimestamp;

        /// <summary>
        /// Limits TLS to 1.2 and 1.3, times out after 10 seconds, and sends HTTP/1.1 with a fixed
        /// user agent and a JSON accept header.
        /// </summary>
        static HttpClient CreateClient()
        {
            var h = new HttpClient(new HttpClientHandler
            {
                SslProtocols = System.Security.Authentication.SslProtocols.Tls12 |
                               System.Security.Authentication.SslProtocols.Tls13
            });
            h.Timeout = TimeSpan.FromSeconds(10);
            h.DefaultRequestVersion = HttpVersion.Version11;
            h.DefaultRequestHeaders.UserAgent.ParseAdd("MELLEBEX-App/1.0");
            h.DefaultRequestHeaders.Accept.ParseAdd("application/json");

            return h;
        }

        private static async Task<string> GetStringThrottledAsync(string url, CancellationToken ct)
        {
            await RequestGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Converts elapsed Stopwatch ticks to milliseconds and sleeps for the rest of the
                // one-second interval; e.g. after 300 ms it waits 700 ms. The loop rechecks after
                // waking in case the delay ran short.
                while (_lastRequestEndTimestamp != 0)
                {
                    var sinceMs = (System.Diagnostics.Stopwatch.GetTimestamp() - _lastRequestEndTimestamp)
                                  * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                    var wait = MinRequestInterval.TotalMilliseconds - sinceMs;
                    if (wait <= 0) break;
                    await Task.Delay(TimeSpan.FromMilliseconds(Math.Ceiling(wait)), ct).ConfigureAwait(false);
                }
                try
                {
                    using var resp = await Http.GetAsync(url, ct).ConfigureAwait(false);
                    resp.EnsureSuccessStatusCode();
                    return await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                }
                finally
                {
                    // Set in finally so that failed and non-success requests also start the
                    // interval.
                    _lastRequestEndTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
                }
            }
            finally
            {
                // Released only after the timestamp is written, so the next waiter sees the latest
                // end time.
                RequestGate.Release();
            }
        }

        public Task<List<GeoResult>> SearchPlacesAsync(string query, CultureInfo ui, CancellationToken ct)
        {
            // The detected language only steers which localized name is chosen; the request itself
            // always asks for English through accept-language=en.
            var lang = DetectLanguage(query, ui);
            return SearchNominatimAsync(query, lang, ui, ct);
        }

        async Task<List<GeoResult>> SearchNominatimAsync(string query, string lang,
                                                         CultureInfo ui,
                                                         CancellationToken ct)
        {
            var url = "https://nominatim.openstreetmap.org/search?q=" + Uri.EscapeDataString(query) +
                      "&format=jsonv2&limit=10&accept-language=en&namedetails=1&addressdetails=1";
            var json = await GetStringThrottledAsync(url, ct).ConfigureAwait(false);

            // A null deserialization result becomes an empty list. Time zones are looked up one
            // result at a time, in order.
            var raw = JsonSerializer.Deserialize<List<GeoResult>>(json) ?? new();
            foreach (var r in raw)
            {
                FillNames(r, lang, ui);
                await FillTimezoneAsync(r, ct).ConfigureAwait(false);
            }

            // Results whose time zone lookup failed are dropped, and DistinctBy keeps the first
            // result for each display name.
            var results = raw.Where(r => !string.IsNullOrEmpty(r.Timezone)).DistinctBy(r => r.DisplayName).ToList();

            // Without a location every distance is 0, so ordering falls back to match tier alone;
            // OrderBy is stable and keeps the service's order within a tier.
            var from = await GetUserLocationAsync().ConfigureAwait(false);
            foreach (var r in results)
                r.DistanceKm = from.HasValue
                    ? HaversineKm(from.Value.lat, from.Value.lon, ParseCoord(r.Lat), ParseCoord(r.Lon))
                    : 0;

            return results
                .OrderBy(r => MatchTier(query, r.Name))
                .ThenBy(r => r.DistanceKm)
                .ToList();
        }

        /// <summary>
        /// Compares after trimming, ignoring case: 0 for an exact match, 1 when the name contains
        /// the query, 2 otherwise; e.g. query "paris" gives 0 for "Paris" and 1 for "Paris 15e".
        /// </summary>
        static int MatchTier(string query, string title)
        {
            var q = query.Trim();
            var t = title.Trim();
            if (string.Equals(t, q, StringComparison.OrdinalIgnoreCase)) return 0;
            if (t.Contains(q, StringComparison.OrdinalIgnoreCase)) return 1;
            return 2;
        }

        static (double lat, double lon)? _userLoc;
        static DateTime _lastLocTry = DateTime.MinValue;

        /// <summary>
        /// Caches the first successful fix for the process lifetime. After a failed try, it returns
        /// null for a minute before trying again. It accepts a fix up to 10 minutes old and waits
        /// at most 5 seconds.
        /// </summary>
        static async Task<(double lat, double lon)?> GetUserLocationAsync()
        {
            if (_userLoc.HasValue) return _userLoc;
            if (DateTime.UtcNow - _lastLocTry < TimeSpan.FromMinutes(1)) return null;
            _lastLocTry = DateTime.UtcNow;
            try
            {
                var geo = await new Windows.Devices.Geolocation.Geolocator
                              { DesiredAccuracyInMeters = 5000 }
                              .GetGeopositionAsync(TimeSpan.FromMinutes(10), TimeSpan.FromSeconds(5))
                              .AsTask().ConfigureAwait(false);
                var p = geo.Coordinate.Point.Position;
                _userLoc = (p.Latitude, p.Longitude);
            }
            catch (Exception) { }
            return _userLoc;
        }

        /// <summary>
        /// Null or unparseable text gives 0.
        /// </summary>
        static double ParseCoord(string? s) =>
            double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

        /// <summary>
        /// Great-circle distance on a sphere of radius 6371 km; Math.Min(1, ...) keeps rounding
        /// from pushing Asin outside its domain.
        /// </summary>
        static double HaversineKm(double lat1, double lon1, double lat2, double lon2)
        {
            double Rad(double d) => d * Math.PI / 180;
            var dLat = Rad(lat2 - lat1);
            var dLon = Rad(lon2 - lon1);
            var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                  + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2))
                  * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return 6371 * 2 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
        }

        /// <summary>
        /// Builds "area, country" from the address. Each part takes the first listed key whose
        /// value is non-blank and fully Latin; e.g. city "Lyon" and country "France" give "Lyon,
        /// France". The country is skipped when it equals the area, and when neither part is found
        /// it falls back to the Latin segments of the display name.
        /// </summary>
        static string BuildPlaceSubtitle(GeoResult r)
        {
            var a = r.Address;
            if (a == null || a.Count == 0) return ToEnglishOnly(r.DisplayName);
            static string? FirstLatinValue(string[] keys, ref Dictionary<string, string>? a)
            {
                foreach (var k in keys)
                    if (a!.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v) && !ContainsNonLatinLetter(v))
                        return v.Trim();
                return null;
            }
            var area    = FirstLatinValue(new[] { "city", "town", "village", "municipality",
                                      "state", "province", "region", "state_district", "county" }, ref a);
            var country = FirstLatinValue(new[] { "country" }, ref a);
            var parts = new List<string>();
            if (area is not null) parts.Add(area);
            if (country is not null && !parts.Contains(country, StringComparer.OrdinalIgnoreCase)) parts.Add(country);
            return parts.Count > 0 ? string.Join(", ", parts) : ToEnglishOnly(r.DisplayName);
        }

        /// <summary>
        /// Keeps only the comma-separated segments with no non-Latin letters; if none remain, the
        /// display name is returned unchanged.
        /// </summary>
        static string ToEnglishOnly(string displayName)
        {
            var segs = displayName.Split(',')
                                  .Select(p => p.Trim())
                                  .Where(p => p.Length > 0 && !ContainsNonLatinLetter(p))
                                  .ToList();
            return segs.Count > 0 ? string.Join(", ", segs) : displayName;
        }

        /// <summary>
        /// Letters above U+024F count as non-Latin, except those in the Latin Extended Additional
        /// block U+1E00 to U+1EFF; digits and punctuation are ignored.
        /// </summary>
        static bool ContainsNonLatinLetter(string s)
        {
            foreach (var c in s)
                if (char.IsLetter(c) && c > 0x024F && !(c >= 0x1E00 && c <= 0x1EFF)) return true;
            return false;
        }

        /// <summary>
        /// Uses the UI language rather than the script detection used for searches. The caller's
        /// coordinates replace those in the reply. The result is null when the reply lacks a
        /// display name or no time zone is found.
        /// </summary>
        public async Task<GeoResult?> ReverseAsync(double lat, double lon, CultureInfo ui, CancellationToken ct)
        {
            var lang = ui.TwoLetterISOLanguageName;
            var url = "https://nominatim.openstreetmap.org/reverse?lat=" + lat.ToString(CultureInfo.InvariantCulture) +
                      "&lon=" + lon.ToString(CultureInfo.InvariantCulture) +
                      "&format=jsonv2&zoom=10&accept-language=en&namedetails=1&addressdetails=1";
            var json = await GetStringThrottledAsync(url, ct).ConfigureAwait(false);

            var r = JsonSerializer.Deserialize<GeoResult>(json);
            if (r == null || string.IsNullOrEmpty(r.DisplayName)) return null;

            r.Lat = lat.ToString(CultureInfo.InvariantCulture);
            r.Lon = lon.ToString(CultureInfo.InvariantCulture);
            FillNames(r, lang, ui);
            await FillTimezoneAsync(r, ct).ConfigureAwait(false);
            return string.IsNullOrEmpty(r.Timezone) ? null : r;
        }

        /// <summary>
        /// Subtitle is filled first because PickEnglishName later reads it. Name falls back from
        /// the language-specific tag to the generic name tag, then the raw name, then the first
        /// display-name segment.
        /// </summary>
        static void FillNames(GeoResult r, string lang, CultureInfo ui)
        {
            r.Subtitle = BuildPlaceSubtitle(r);
            r.Name = PickName(r.NameDetails, lang, ui)
                     ?? NonEmpty(r.NameDetails?.GetValueOrDefault("name"))
                     ?? NonEmpty(r.RawName)
                     ?? r.DisplayName.Split(',')[0].Trim();
        }

        static async Task FillTimezoneAsync(GeoResult r, CancellationToken ct)
        {
            if (double.TryParse(r.Lat, NumberStyles.Float, CultureInfo.InvariantCulture, out var lat) &&
                double.TryParse(r.Lon, NumberStyles.Float, CultureInfo.InvariantCulture, out var lon))
            {
                try
                {
                    // Runs the lookup on the thread pool. A failure leaves Timezone unset, unless
                    // cancellation was requested, in which case the exception propagates.
                    r.Timezone = await Task.Run(
                        () => GeoTimeZone.TimeZoneLookup.GetTimeZone(lat, lon).Result, ct).ConfigureAwait(false);
                }
                catch (Exception) when (!ct.IsCancellationRequested) { }
            }
        }

        /// <summary>
        /// Returns null when the lookup throws.
        /// </summary>
        public static string? LookupTimeZoneId(double lat, double lon)
        {
            try { return GeoTimeZone.TimeZoneLookup.GetTimeZone(lat, lon).Result; }
            catch { return null; }
        }

        /// <summary>
        /// Tries the English name tag, then the first subtitle segment, then the first fully Latin
        /// display-name segment, each only if it has no non-Latin letters, and falls back to Name.
        /// </summary>
        static string PickEnglishName(GeoResult r)
        {
            var en = NonEmpty(r.NameDetails?.GetValueOrDefault("name:en"));
            if (en != null && !ContainsNonLatinLetter(en)) return en;

            var first = (r.Subtitle ?? "").Split(',')[0].Trim();
            if (first.Length > 0 && !ContainsNonLatinLetter(first)) return first;

            foreach (var seg in r.DisplayName.Split(','))
            {
                var p = seg.Trim();
                if (p.Length > 0 && !ContainsNonLatinLetter(p)) return p;
            }
            return r.Name;
        }


        /// <summary>
        /// Unparseable coordinates become 0. When Name equals the English name, the subtitle is
        /// used as is if it already starts with Name, otherwise Name is prefixed, giving e.g.
        /// "Lyon, France". Otherwise the detail is put in brackets after the name, e.g. "Москва
        /// (Moscow, Russia)".
        /// </summary>
        public static SearchSuggestion ToSuggestion(GeoResult r)
        {
            _ = double.TryParse(r.Lat, NumberStyles.Float, CultureInfo.InvariantCulture, out var lat);
            _ = double.TryParse(r.Lon, NumberStyles.Float, CultureInfo.InvariantCulture, out var lon);

            var nameEn = PickEnglishName(r);
            var rest = string.IsNullOrWhiteSpace(r.Subtitle) ? r.DisplayName : r.Subtitle;
            var display = string.Equals(r.Name, nameEn, StringComparison.OrdinalIgnoreCase)
                ? (rest.StartsWith(r.Name, StringComparison.OrdinalIgnoreCase) ? rest : r.Name + ", " + rest)
                : r.Name + " (" + rest + ")";

            return new SearchSuggestion
            {
                CityName   = r.Name,
                CityNameEn = nameEn,
                DisplayName = display,
                Latitude = lat,
                Longitude = lon,
                TimeZoneId = r.Timezone
            };
        }

        /// <summary>
        /// For Chinese, a UI culture name containing TW, HK, MO or Hant prefers traditional-script
        /// tags and any other prefers simplified; every other language tries only "name:" plus its
        /// code. Returns the first non-blank value in that order.
        /// </summary>
        static string? PickName(Dictionary<string, string>? nd, string lang, CultureInfo ui)
        {
            if (nd == null) return null;
            string[] order;
            if (lang == "zh")
            {
                var uiName = ui.Name;
                order = (uiName.Contains("TW") || uiName.Contains("HK") || uiName.Contains("MO") || uiName.Contains("Hant"))
                    ? new[] { "name:zh-Hant", "name:zh-TW", "name:zh", "name:zh-Hans" }
                    : new[] { "name:zh-Hans", "name:zh", "name:zh-Hant" };
            }
            else
            {
                order = new[] { "name:" + lang };
            }
            foreach (var k in order)
                if (nd.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v)) return v;
            return null;
        }

        static string? NonEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

        /// <summary>
        /// A Hangul or kana character returns "ko" or "ja" at once. Han ideographs take precedence
        /// over the remaining scripts and mean "zh" unless the UI language is Japanese. Among the
        /// other scripts the first one seen wins, and text with none of them gives "en".
        /// </summary>
        public static string DetectLanguage(string text, CultureInfo ui)
        {
            bool sawCjk = false;
            string? scriptLang = null;
            foreach (var c in text)
            {
                if ((c >= '\u3130' && c <= '\u318F') || (c >= '\uAC00' && c <= '\uD7AF') ||
                    (c >= '\u1100' && c <= '\u11FF')) return "ko";
                if (c >= '\u3040' && c <= '\u30FF') return "ja";
                if ((c >= '\u4E00' && c <= '\u9FFF') || (c >= '\u3400' && c <= '\u4DBF')) sawCjk = true;
                else if (c >= '\u0400' && c <= '\u04FF') scriptLang ??= "ru";
                else if (c >= '\u0600' && c <= '\u06FF') scriptLang ??= "ar";
                else if (c >= '\u0E00' && c <= '\u0E7F') scriptLang ??= "th";
                else if (c >= '\u0590' && c <= '\u05FF') scriptLang ??= "he";
                else if (c >= '\u0370' && c <= '\u03FF') scriptLang ??= "el";
                else if (c >= '\u0900' && c <= '\u097F' && scriptLang is null) scriptLang = "hi";
            }
            if (sawCjk) return ui.TwoLetterISOLanguageName == "ja" ? "ja" : "zh";
            return scriptLang ?? "en";
        }

        /// <summary>
        /// Returns null for blank ids and for ids the system cannot resolve, rather than throwing.
        /// </summary>
        public static TimeZoneInfo? TryGetTimeZone(string? ianaId)
        {
            if (string.IsNullOrWhiteSpace(ianaId)) return null;
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(ianaId);
            }
            catch (TimeZoneNotFoundException) { return null; }
            catch (InvalidTimeZoneException) { return null; }
        }

        /// <summary>
        /// Current time converted into the zone, or null when the id cannot be resolved.
        /// </summary>
        public static DateTimeOffset? GetLocalNow(string? ianaId)
        {
            var tz = TryGetTimeZone(ianaId);
            return tz is null ? null : TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, tz);
        }
    }
}
