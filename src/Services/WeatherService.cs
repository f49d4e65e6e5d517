/*
 * Keeps the user's ordered list of up to six saved places, each with its coordinates and time
 * zone, in a single per-process instance whose observable collections the UI binds to. Place
 * search goes through TimeService: UpdateSuggestionsAsync refills Suggestions as text is typed and
 * cancels any older query, while AddCityAsync and SelectSuggestionAsync turn a result into a
 * CityWeather through TryAddCity. Each add, removal or reorder calls Persist, which writes the
 * whole list as JSON to packaged local settings or to a per-key file, and Restore reads it back
 * once through InitialiseAsync. Updates made after a ConfigureAwait(false) await are sent to the
 * UI thread through RunOnUi. Device coordinates are named by reusing a saved city or the last
 * cached lookup within 3 km before any network call.
 */
using MELLEBEX.Helpers;
using MELLEBEX.Models;
using Microsoft.UI.Dispatching;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Geolocation;
using Windows.Storage;

namespace MELLEBEX.Services
{
    public sealed class WeatherService : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Checked by AddCityAsync and TryAddCity before adding; Restore does not check it, so a
        /// stored list of any length is loaded in full.
        /// </summary>
        public const int MaxCities = 6;

        /// <summary>
        /// In the unpackaged fallback these keys also become file names, because GetFallbackPath
        /// appends ".json".
        /// </summary>
        private const string SavedCitiesKey = "savedWeatherCities";
        private const string LastReverseGeocodeKey = "lastReverseGeocode";
        /// <summary>
        /// Two points closer than this count as the same place, for example points 2.5 km apart
        /// reuse the same name instead of a new lookup.
        /// </summary>
        private const double ReuseLocationRadiusMeters = 3000;

        /// <summary>
        /// ExecutionAndPublication builds only one instance even if Instance is first read from
        /// several threads at once, and the constructor then runs on whichever thread won.
        /// </summary>
        private static readonly Lazy<WeatherService> _instance = new(() => new WeatherService(), LazyThreadSafetyMode.ExecutionAndPublication);
        public static WeatherService Instance => _instance.Value;
        /// <summary>
        /// Dispatcher of the thread that first read Instance; RunOnUi treats it as the UI thread.
        /// </summary>
        private readonly DispatcherQueue _uiDispatcher;

        private readonly TimeService _time = new();
        /// <summary>
        /// Order is meaningful: index 0 is exposed as Featured, and Persist saves the current
        /// order.
        /// </summary>
        public ObservableCollection<CityWeather> Cities { get; } = new();

        public ObservableCollection<SearchSuggestion> Suggestions { get; } = new();
        private bool _isSearching;
        public bool IsSearching { get => _isSearching; set => SetField(ref _isSearching, value); }

        private string? _importError;
        public string? ImportError { get => _importError; set => SetField(ref _importError, value); }

        private bool _initialised;
        /// <summary>
        /// Source of the newest suggestion query; it is swapped atomically so each new query
        /// cancels the one before, and ClearSuggestions and Dispose set it to null.
        /// </summary>
        private CancellationTokenSource? _suggestCts;

        /// <summary>
        /// JSON shape stored under LastReverseGeocodeKey: the point of the last network reverse
        /// lookup and the two names it returned.
        /// </summary>
        private sealed class ReverseGeocodeCache
        {
            public double Latitude { get; set; }
            public double Longitude { get; set; }
            public string? NameZh { get; set; }
            public string? NameEn { get; set; }
        }

        private ReverseGeocodeCache? _lastReverse;
        /// <summary>
        /// Separates "not read yet" from "read and found nothing", so a missing or unreadable entry
        /// is loaded from storage only once.
        /// </summary>
        private bool _lastReverseLoaded;

        private WeatherService()
        {
            _uiDispatcher = DispatcherQueue.GetForCurrentThread();
        }

        public Task InitialiseAsync()
        {
            // The flag is set before Restore runs, so a second call never adds the saved cities
            // twice; Restore is synchronous, so the task is already complete.
            if (_initialised)
            {
                return Task.CompletedTask;
            }

            _initialised = true;
            Restore();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Inline when already on the UI thread, so effects are visible as soon as this returns;
        /// otherwise the action is queued, runs later, and the TryEnqueue result is ignored.
        /// </summary>
        private void RunOnUi(DispatcherQueueHandler action)
        {
            if (_uiDispatcher.HasThreadAccess)
            {
                action();
                return;
            }

            _ = _uiDispatcher.TryEnqueue(DispatcherQueuePriority.Normal, action);
        }

        /// <summary>
        /// File errors are not caught here: SaveLastReverse swallows them, Persist lets them reach
        /// its caller.
        /// </summary>
        private static void SaveSetting(string key, string value)
        {
            if (PackageHelper.IsMsix)
            {
                ApplicationData.Current.LocalSettings.Values[key] = value;
                return;
            }

            File.WriteAllText(GetFallbackPath(key), value);
        }

        /// <summary>
        /// Returns null when nothing was saved: a missing or non-string settings value, or a
        /// missing file.
        /// </summary>
        private static string? LoadSetting(string key)
        {
            if (PackageHelper.IsMsix)
            {
                return ApplicationData.Current.LocalSettings.Values[key] as string;
            }

            string path = GetFallbackPath(key);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        /// <summary>
        /// The folder is created on each call so the first write does not fail for lack of it; key
        /// "savedWeatherCities" maps to LocalApplicationData\MELLEBEX\savedWeatherCities.json.
        /// </summary>
        private static string GetFallbackPath(string key)
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MELLEBEX");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, key + ".json");
        }

        public async Task UpdateSuggestionsAsync(string query)
        {
            CancellationTokenSource cts = new();
            // The new source is installed before any check, so even an offline or too-short query
            // still cancels an older one in flight.
            Interlocked.Exchange(ref _suggestCts, cts)?.Cancel();

            if (!IsDeviceConnected)
            {
                RunOnUi(() =>
                {
                    Suggestions.Clear();
                    IsSearching = false;
                });
                return;
            }

            string q = query.Trim();
            // Too-short text after trimming, such as "a " becoming "a", clears the list instead of
            // searching.
            if (q.Length < 2)
            {
                RunOnUi(() =>
                {
                    Suggestions.Clear();
                    IsSearching = false;
                });
                return;
            }

            RunOnUi(() => IsSearching = true);
            try
            {
                List<GeoResult> results;
                try
                {
                    results = await _time.SearchPlacesAsync(q, CultureInfo.CurrentUICulture, cts.Token)
                        .ConfigureAwait(false);
                    // A newer query may have cancelled this one while the request completed
                    // without observing the token, so stale results are dropped here.
                    if (cts.IsCancellationRequested)
                    {
                        return;
                    }

                    List<SearchSuggestion> mapped = results.Select(TimeService.ToSuggestion).ToList();
                    RunOnUi(() =>
                    {
                        // Checked again on the UI thread, because a newer query can cancel between
                        // mapping and this queued action running, and its results must not be
                        // overwritten.
                        if (cts.IsCancellationRequested)
                        {
                            return;
                        }

                        Suggestions.Clear();
                        foreach (SearchSuggestion s in mapped)
                        {
                            Suggestions.Add(s);
                        }
                    });
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested)
                {
                    // newer query
                }
                catch (HttpRequestException)
                {
                    // A network failure on the current query clears the list instead of leaving
                    // results for older text on screen.
                    if (!cts.IsCancellationRequested)
                    {
                        RunOnUi(() => Suggestions.Clear());
                    }
                }
                catch (Exception)
                {
                    // Any other failure is handled the same way, including a cancellation not
                    // caused by this query's own source.
                    if (!cts.IsCancellationRequested)
                    {
                        RunOnUi(() => Suggestions.Clear());
                    }
                }
            }
            finally
            {
                RunOnUi(() =>
                {
                    // Only the call whose source is still current (or was dropped by
                    // ClearSuggestions, leaving none) clears IsSearching, so an older query
                    // finishing late cannot switch off the indicator of a newer one still running.
                    if (ReferenceEquals(_suggestCts, cts) || _suggestCts is null)
                    {
                        IsSearching = false;
                    }
                });
            }
        }

        public void ClearSuggestions()
        {
            // Setting the field to null also lets the cancelled query's finally block clear
            // IsSearching, since that check accepts a null field.
            Interlocked.Exchange(ref _suggestCts, null)?.Cancel();
            RunOnUi(() => Suggestions.Clear());
        }

        public Task SelectSuggestionAsync(SearchSuggestion suggestion)
        {
            // Clears old suggestions and any earlier error first; TryAddCity runs on the calling
            // thread and may set a new ImportError.
            RunOnUi(() =>
            {
                Suggestions.Clear();
                ImportError = null;
            });
            TryAddCity(suggestion.CityName, suggestion.CityNameEn, suggestion.Latitude, suggestion.Longitude, suggestion.TimeZoneId);
            return Task.CompletedTask;
        }

        public async Task AddCityAsync(string query)
        {
            // Adds the first search match for free text, after the offline, limit and
            // already-saved checks all pass.
            RunOnUi(() => Suggestions.Clear());

            string q = query.Trim();
            if (string.IsNullOrEmpty(q))
            {
                return;
            }

            if (!IsDeviceConnected)
            {
                ImportError = "裝置未連線，無法新增地點。";
                return;
            }

            // The limit is checked before any network call; TryAddCity checks it again because the
            // list may change during the await.
            if (Cities.Count >= MaxCities)
            {
                ImportError = $"You can only add up to {MaxCities} locations.";
                return;
            }

            // These two are set on the calling thread, unlike the later updates, which come after
            // a ConfigureAwait(false) await and so go through RunOnUi.
            ImportError = null;
            IsSearching = true;
            try
            {
                List<GeoResult> results;
                try
                {
                    // Already saved? Reject before any network call.
                    CityWeather? existing = FindSavedCityByName(q);
                    if (existing is not null)
                    {
                        string existingName = existing.City;
                        RunOnUi(() => ImportError = existingName + " is already in your list.");
                        return;
                    }

                    results = await _time.SearchPlacesAsync(q, CultureInfo.CurrentUICulture, CancellationToken.None).ConfigureAwait(false);

                    if (results.Count == 0)
                    {
                        RunOnUi(() => ImportError = "Location not found.");
                        return;
                    }

                    // Only the top result is used, so a name shared by several towns adds
                    // whichever the search ranks first; TryAddCity then checks duplicates by that
                    // result's name, which can differ from the typed text.
                    SearchSuggestion pick = TimeService.ToSuggestion(results[0]);
                    RunOnUi(() => TryAddCity(pick.CityName, pick.CityNameEn, pick.Latitude, pick.Longitude, pick.TimeZoneId));
                }
                catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    RunOnUi(() => ImportError = "請求太頻繁，請稍後再試。");
                    return;
                }
                catch (HttpRequestException ex)
                {
                    // A missing status code formats as empty, so a connection failure without a
                    // response shows "()".
                    RunOnUi(() => ImportError = $"網路請求被拒絕 ({(int?)ex.StatusCode})");
                    return;
                }
                catch (Exception ex)
                {
                    RunOnUi(() => ImportError = ex.Message);
                    return;
                }
            }
            finally
            {
                RunOnUi(() => IsSearching = false);
            }
        }

        /// <summary>
        /// Checks run in order, connection, limit, duplicate name, known time zone, and the first
        /// failure sets ImportError and stops; duplicates are matched case-insensitively on City
        /// only, not on CityEn.
        /// </summary>
        private void TryAddCity(string name, string nameEn, double lat, double lon, string? timeZoneId)
        {
            if (!IsDeviceConnected)
            {
                ImportError = "裝置未連線，無法新增地點。";
                return;
            }

            if (Cities.Count >= MaxCities)
            {
                ImportError = $"You can only add up to {MaxCities} locations.";
                return;
            }

            if (Cities.Any(c => c.City.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                ImportError = name + " is already in your list.";
                return;
            }

            if (TimeService.TryGetTimeZone(timeZoneId) is null)
            {
                ImportError = "系統不認得此時區：" + timeZoneId;
                return;
            }

            // LocalTime falls back to DateTimeOffset.MinValue when GetLocalNow returns null.
            CityWeather city = new()
            {
                City = name,
                CityEn = nameEn,
                Latitude = lat,
                Longitude = lon,
                TimeZoneId = timeZoneId,
                LocalTime = TimeService.GetLocalNow(timeZoneId) ?? DateTimeOffset.MinValue
            };

            // Adding, saving and raising Featured happen in one UI-thread action, so the saved
            // list and bindings agree on the new city.
            RunOnUi(() =>
            {
                Cities.Add(city);
                Persist();
                OnPropertyChanged(nameof(Featured));
            });
        }

        /// <summary>
        /// Haversine distance on a sphere of radius 6,371,000 m; 0.01° of latitude gives 0.01 ×
        /// π/180 × 6,371,000 ≈ 1,112 m, and Math.Min keeps rounding above 1 from reaching Asin.
        /// </summary>
        private static double DistanceMeters(double lat1, double lon1, double lat2, double lon2)
        {
            double Rad(double d) => d * Math.PI / 180.0;
            double dLat = Rad(lat2 - lat1);
            double dLon = Rad(lon2 - lon1);
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                     + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return 2 * 6371000.0 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
        }

        /// <summary>
        /// Copies the list for lookups; if a concurrent change makes ToList throw
        /// InvalidOperationException, an empty list is returned and the lookup simply finds
        /// nothing.
        /// </summary>
        private List<CityWeather> SnapshotCities()
        {
            try
            {
                return Cities.ToList();
            }
            catch (InvalidOperationException)
            {
                return new List<CityWeather>();
            }
        }

        private CityWeather? FindSavedCityByName(string text)
        {
            // Trimmed text is matched, ignoring case, against either the local or the English
            // name; blank text matches nothing.
            string q = text.Trim();
            if (q.Length == 0)
            {
                return null;
            }

            return SnapshotCities().FirstOrDefault(c =>
                string.Equals(c.City?.Trim(), q, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(c.CityEn?.Trim(), q, StringComparison.OrdinalIgnoreCase));
        }

        private CityWeather? FindSavedCityNear(double lat, double lon)
        {
            // First saved city within 3 km that has at least one non-blank name; when several
            // qualify, their order in Cities decides.
            return SnapshotCities().FirstOrDefault(c =>
                (!string.IsNullOrWhiteSpace(c.City) || !string.IsNullOrWhiteSpace(c.CityEn)) &&
                DistanceMeters(lat, lon, c.Latitude, c.Longitude) <= ReuseLocationRadiusMeters);
        }

        private ReverseGeocodeCache? GetLastReverse()
        {
            if (_lastReverseLoaded)
            {
                return _lastReverse;
            }

            _lastReverseLoaded = true;
            try
            {
                string? json = LoadSetting(LastReverseGeocodeKey);
                if (json is not null)
                {
                    // A deserialization failure lands in the catch and leaves the cache null for
                    // the rest of the session.
                    _lastReverse = JsonSerializer.Deserialize<ReverseGeocodeCache>(json);
                }
            }
            catch
            {
                _lastReverse = null;
            }

            return _lastReverse;
        }

        private void SaveLastReverse(double lat, double lon, string? nameZh, string? nameEn)
        {
            // Memory is updated before writing, so even if the write fails this session still
            // reuses the result.
            _lastReverse = new ReverseGeocodeCache
            {
                Latitude = lat,
                Longitude = lon,
                NameZh = nameZh,
                NameEn = nameEn
            };
            _lastReverseLoaded = true;

            try
            {
                SaveSetting(LastReverseGeocodeKey, JsonSerializer.Serialize(_lastReverse));
            }
            catch
            {
                // Caching is best-effort; never block the location flow.
            }
        }

        /// <summary>
        /// Tries, in order, a nearby saved city, the last cached lookup within range, then the
        /// network; offline or any exception gives (null, null), and only network results are
        /// written to the cache.
        /// </summary>
        public async Task<(string? Zh, string? En)> ReverseGeocodeAsync(double lat, double lon)
        {
            if (!IsDeviceConnected)
            {
                return (null, null);
            }

            try
            {
                // Reuse a previously resolved saved city when the point is the same as,
                // or near (< 3 km), that city — avoids a network call for repeats.
                CityWeather? saved = FindSavedCityNear(lat, lon);
                if (saved is not null)
                {
                    // Blank names become null, so callers only need IsNullOrEmpty checks.
                    string? savedZh = string.IsNullOrWhiteSpace(saved.City) ? null : saved.City;
                    string? savedEn = string.IsNullOrWhiteSpace(saved.CityEn) ? null : saved.CityEn;
                    return (savedZh, savedEn);
                }

                ReverseGeocodeCache? last = GetLastReverse();
                // A cache entry with both names empty is skipped, so it can't block a fresh
                // lookup.
                if (last is not null && (!string.IsNullOrEmpty(last.NameZh) || !string.IsNullOrEmpty(last.NameEn)) &&
                    DistanceMeters(lat, lon, last.Latitude, last.Longitude) <= ReuseLocationRadiusMeters)
                {
                    return (last.NameZh, last.NameEn);
                }

                GeoResult? geo = await _time.ReverseAsync(lat, lon, CultureInfo.CurrentUICulture, CancellationToken.None)
                    .ConfigureAwait(false);
                if (geo is null)
                {
                    return (null, null);
                }

                SearchSuggestion suggestion = TimeService.ToSuggestion(geo);
                SaveLastReverse(lat, lon, suggestion.CityName, suggestion.CityNameEn);
                return (suggestion.CityName, suggestion.CityNameEn);
            }
            catch
            {
                return (null, null);
            }
        }

        /// <summary>
        /// Builds an unsaved <see cref="CityWeather"/> row for a device location without
        /// adding it to the persisted list.
        /// </summary>
        public CityWeather? CreateCityForLocation(double lat, double lon, string cityName, string cityNameEn = "")
        {
            if (!IsDeviceConnected)
            {
                return null;
            }

            // The time zone comes from the coordinates, not a search result; an id the system
            // doesn't recognise yields null.
            string? tz = TimeService.LookupTimeZoneId(lat, lon);
            if (TimeService.TryGetTimeZone(tz) is null)
            {
                return null;
            }

            return new CityWeather
            {
                City = cityName,
                CityEn = cityNameEn,
                Latitude = lat,
                Longitude = lon,
                TimeZoneId = tz,
                LocalTime = TimeService.GetLocalNow(tz) ?? DateTimeOffset.MinValue,
                IsCurrentLocation = true
            };
        }

        /// <summary>
        /// Always returns display text: a permission message, the English place name, coordinates
        /// to four decimals such as "12.3457, 45.6789", or "Unknown Location" on any exception.
        /// </summary>
        public async Task<string> GetRealLocalLocationAsync()
        {
            try
            {
                var status = await Geolocator.RequestAccessAsync();
                if (status != GeolocationAccessStatus.Allowed)
                    return "Location Permission Denied";

                // Accepts a cached fix up to five minutes old; exceeding the 15-second timeout
                // throws, and the catch below reports it.
                var geolocator = new Geolocator { DesiredAccuracyInMeters = 500 };
                var position = await geolocator.GetGeopositionAsync(
                    maximumAge: TimeSpan.FromMinutes(5),
                    timeout: TimeSpan.FromSeconds(15));

                double lat = position.Coordinate.Point.Position.Latitude;
                double lon = position.Coordinate.Point.Position.Longitude;

                // Reuse a saved / cached / freshly-resolved place name; fall back to
                // coordinates only when nothing is available.
                (_, string? en) = await ReverseGeocodeAsync(lat, lon);
                // Only the English name is used; the local name is discarded.
                return !string.IsNullOrEmpty(en) ? en : $"{lat:F4}, {lon:F4}";
            }
            catch (Exception)
            {
                return "Unknown Location";
            }
        }

        public void Remove(Guid id)
        {
            // An unknown id is ignored, and nothing is saved.
            CityWeather? city = Cities.FirstOrDefault(c => c.Id == id);
            if (city is not null)
            {
                _ = Cities.Remove(city);
                Persist();
                OnPropertyChanged(nameof(Featured));
            }
        }

        public void PersistAfterReorder()
        {
            // For when Cities was reordered elsewhere: saves the new order and refreshes Featured,
            // since index 0 may have changed.
            Persist();
            OnPropertyChanged(nameof(Featured));
        }

        public void Move(int fromIndex, int toIndex)
        {
            // Out-of-range indices are ignored; with three cities, Move(0, 3) does nothing.
            if (fromIndex < 0 || toIndex < 0 || fromIndex >= Cities.Count || toIndex >= Cities.Count)
            {
                return;
            }

            Cities.Move(fromIndex, toIndex);
            Persist();
            OnPropertyChanged(nameof(Featured));
        }

        private void Persist()
        {
            // Writes the whole list in its current order over the previous copy; LocalTime is not
            // stored and is recomputed by Restore.
            List<SavedCity> list = Cities.Select(c => new SavedCity
            {
                Id = c.Id,
                Name = c.City,
                NameEn = c.CityEn,
                TimeZoneId = c.TimeZoneId,
                Latitude = c.Latitude,
                Longitude = c.Longitude,
                IsCurrentLocation = c.IsCurrentLocation
            }).ToList();

            SaveSetting(SavedCitiesKey, JsonSerializer.Serialize(list));
        }

        private void Restore()
        {
            // Appends to Cities without clearing and on the calling thread, so it depends on
            // InitialiseAsync running it only once.
            string? json = LoadSetting(SavedCitiesKey);
            if (json is null)
            {
                return;
            }

            // A failure part way through leaves the cities already added in place and skips the
            // re-save.
            try
            {
                List<SavedCity>? list = JsonSerializer.Deserialize<List<SavedCity>>(json);
                if (list is null || list.Count == 0)
                {
                    return;
                }

                bool changed = false;
                foreach (SavedCity c in list)
                {
                    // Saved cities predating the IANA field: resolve once and re-save.
                    string? tz = c.TimeZoneId;
                    // An entry with a blank time zone gets one looked up from its coordinates, and
                    // the list is re-saved once after the loop.
                    if (string.IsNullOrWhiteSpace(tz))
                    {
                        tz = TimeService.LookupTimeZoneId(c.Latitude, c.Longitude);
                        changed = true;
                    }

                    Cities.Add(new CityWeather
                    {
                        Id = c.Id,
                        City = c.Name,
                        CityEn = c.NameEn,
                        TimeZoneId = tz,
                        Latitude = c.Latitude,
                        Longitude = c.Longitude,
                        LocalTime = TimeService.GetLocalNow(tz) ?? DateTimeOffset.MinValue,
                        IsCurrentLocation = c.IsCurrentLocation
                    });
                }

                if (changed)
                {
                    Persist();
                }

                OnPropertyChanged(nameof(Featured));
            }
            catch
            {
                // Corrupt settings must not break app startup.
            }
        }

        /// <summary>
        /// First city or null when empty; nothing watches the collection for this, so each method
        /// that changes Cities raises it by hand.
        /// </summary>
        public CityWeather? Featured => Cities.Count == 0 ? null : Cities[0];
        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        private bool SetField<T>(ref T f, T v, [CallerMemberName] string? n = null)
        {
            // The static Equals handles null on either side; an unchanged value raises no event
            // and returns false.
            if (Equals(f, v))
            {
                return false;
            }

            f = v;
            OnPropertyChanged(n);
            return true;
        }

        /// <summary>
        /// Defaults to false, so until something sets it to true every search, add and reverse
        /// lookup returns early.
        /// </summary>
        public bool IsDeviceConnected { get; set; }

        public void Dispose()
        {
            // Pending search suggestions must not outlive the app shutdown.
            Interlocked.Exchange(ref _suggestCts, null)?.Cancel();
        }
    }
}
