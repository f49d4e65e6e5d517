using System.Collections.ObjectModel;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using MELLEBEX.Models;
using MELLEBEX.Services;
using Xunit;

namespace MELLEBEX.Tests;

/// <summary>
/// The world clock's saved cities, their rules, and the place-search parsing. Each "new process"
/// is a fresh WeatherService restoring from its settings store.
/// </summary>
[Collection("server")]
public class WeatherTests
{
    private static readonly string SettingsFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MELLEBEX");
    private static readonly string SavedCitiesFile = Path.Combine(SettingsFolder, "savedWeatherCities.json");
    private static readonly string LastReverseFile = Path.Combine(SettingsFolder, "lastReverseGeocode.json");

    public WeatherTests(ServerFixture fixture)
    {
        _ = fixture;
        File.Delete(SavedCitiesFile);
        File.Delete(LastReverseFile);
    }

    internal static async Task<WeatherService> StartServiceAsync()
    {
        // The constructor only adds the UI DispatcherQueue, a WinRT activation that fails here and
        // leaves a CsWinRT module whose finalizer ends the test host. The instance is built without
        // it, with the members its field initialisers create.
        var s = (WeatherService)RuntimeHelpers.GetUninitializedObject(typeof(WeatherService));
        foreach (var f in typeof(WeatherService).GetFields(BindingFlags.NonPublic | BindingFlags.Instance))
            if (f.FieldType == typeof(TimeService) ||
                f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(ObservableCollection<>))
                f.SetValue(s, Activator.CreateInstance(f.FieldType));

        await s.InitialiseAsync();
        return s;
    }

    private static CityWeather City(string name, string nameEn, double lat, double lon, string tz) =>
        new() { City = name, CityEn = nameEn, Latitude = lat, Longitude = lon, TimeZoneId = tz };

    private static void TryAddCity(WeatherService s, SearchSuggestion g) =>
        typeof(WeatherService).GetMethod("TryAddCity", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(s, new object?[] { g.CityName, g.CityNameEn, g.Latitude, g.Longitude, g.TimeZoneId });

    [Fact]
    public async Task SavedCitiesComeBackInANewProcessInTheirOrder()
    {
        var first = await StartServiceAsync();
        first.Cities.Add(City("東京", "Tokyo", 35.6895, 139.6917, "Asia/Tokyo"));
        first.Cities.Add(City("Paris", "Paris", 48.8566, 2.3522, "Europe/Paris"));
        first.Cities.Add(City("紐約", "New York", 40.7128, -74.0060, "America/New_York"));
        first.PersistAfterReorder();

        var again = await StartServiceAsync();

        Assert.Equal(first.Cities.Select(c => (c.Id, c.City, c.CityEn, c.TimeZoneId, c.Latitude)),
                     again.Cities.Select(c => (c.Id, c.City, c.CityEn, c.TimeZoneId, c.Latitude)));
        Assert.Same(again.Cities[0], again.Featured);
        var tokyo = again.Cities[0].LocalTime;
        Assert.Equal(TimeSpan.FromHours(9), tokyo.Offset);
        Assert.InRange(tokyo.UtcDateTime, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
    }

    [Fact]
    public async Task ACityIsDeletedAndTheListReorderedAsThePageDoesIt()
    {
        var s = await StartServiceAsync();
        foreach (var (n, lat, lon, tz) in new[] { ("A", 35.68, 139.69, "Asia/Tokyo"), ("B", 48.85, 2.35, "Europe/Paris"), ("C", 51.5, -0.12, "Europe/London") })
            s.Cities.Add(City(n, n, lat, lon, tz));

        // The page's drag: RemoveAt + Insert on the service's own list, then NotifyReorder.
        var moved = s.Cities[2];
        s.Cities.RemoveAt(2);
        s.Cities.Insert(0, moved);
        s.PersistAfterReorder();
        s.Remove(s.Cities[1].Id);

        var again = await StartServiceAsync();
        Assert.Equal(new[] { "C", "B" }, again.Cities.Select(c => c.City));
    }

    [Fact]
    public async Task RestoreFillsAMissingZoneFromTheCoordinatesAndSavesIt()
    {
        Directory.CreateDirectory(SettingsFolder);
        File.WriteAllText(SavedCitiesFile, JsonSerializer.Serialize(new List<SavedCity>
        {
            new() { Id = Guid.NewGuid(), Name = "Wien", NameEn = "Vienna", Latitude = 48.2082, Longitude = 16.3738 }
        }));

        var s = await StartServiceAsync();

        Assert.Equal("Europe/Vienna", s.Cities.Single().TimeZoneId);
        Assert.NotEqual(DateTimeOffset.MinValue, s.Cities.Single().LocalTime);
        Assert.Equal("Europe/Vienna", JsonSerializer.Deserialize<List<SavedCity>>(File.ReadAllText(SavedCitiesFile))!.Single().TimeZoneId);
    }

    [Fact]
    public async Task CorruptSavedCitiesDoNotBreakTheStart()
    {
        Directory.CreateDirectory(SettingsFolder);
        File.WriteAllText(SavedCitiesFile, "{not json");

        var s = await StartServiceAsync();

        Assert.Empty(s.Cities);
        Assert.Null(s.Featured);
    }

    [Theory]
    [InlineData(false, 0, "Tokyo", "Asia/Tokyo", "裝置未連線，無法新增地點。")]
    [InlineData(true, 6, "Tokyo", "Asia/Tokyo", "You can only add up to 6 locations.")]
    [InlineData(true, 1, "paris", "Europe/Paris", "paris is already in your list.")]
    [InlineData(true, 0, "Nowhere", "Mars/Olympus", "系統不認得此時區：Mars/Olympus")]
    [InlineData(true, 0, "Nowhere", null, "系統不認得此時區：")]
    public async Task AddingASuggestionIsRefused(bool connected, int kept, string name, string? tz, string error)
    {
        var s = await StartServiceAsync();
        s.IsDeviceConnected = connected;
        for (int i = 0; i < kept; i++)
            s.Cities.Add(City(i == 0 ? "Paris" : "C" + i, "", 48.85, 2.35, "Europe/Paris"));

        TryAddCity(s, new SearchSuggestion { CityName = name, CityNameEn = name, Latitude = 1, Longitude = 2, TimeZoneId = tz });

        Assert.Equal(error, s.ImportError);
        Assert.Equal(kept, s.Cities.Count);
    }

    [Fact]
    public async Task ReverseLookupReusesASavedCityThenTheLastAnswerWithin3Km()
    {
        Directory.CreateDirectory(SettingsFolder);
        // The last network answer, 6 km north of the saved city.
        File.WriteAllText(LastReverseFile,
            """{"Latitude":25.087,"Longitude":121.5654,"NameZh":"新北","NameEn":"New Taipei"}""");
        var s = await StartServiceAsync();
        s.Cities.Add(City("臺北", "", 25.033, 121.5654, "Asia/Taipei"));

        Assert.Equal<(string?, string?)>((null, null), await s.ReverseGeocodeAsync(25.051, 121.5654));
        s.IsDeviceConnected = true;
        Assert.Equal<(string?, string?)>(("臺北", null), await s.ReverseGeocodeAsync(25.051, 121.5654)); // 2 km from the city
        Assert.Equal<(string?, string?)>(("新北", "New Taipei"), await s.ReverseGeocodeAsync(25.069, 121.5654)); // 4 km / 2 km
    }

    // ---- Place search: the geocoder's reply, parsed and ranked by TimeService's own code ----

    // Asked with accept-language=en: name, display_name and address are English.
    private const string SearchReply = """
        [
          {"place_id":1,"lat":"35.6768601","lon":"139.7638947","category":"boundary","type":"administrative",
           "name":"Tokyo","display_name":"Tokyo, Japan","importance":0.82,
           "namedetails":{"name":"東京都","name:en":"Tokyo","name:zh-Hant":"東京都","name:zh-Hans":"东京都","name:ja":"東京都"},
           "address":{"city":"Tokyo","ISO3166-2-lvl4":"JP-13","country":"Japan","country_code":"jp"},
           "boundingbox":["20.2","35.9","135.8","154.2"]},
          {"place_id":2,"lat":"48.2083537","lon":"16.3725042","name":"Vienna","display_name":"Vienna, Austria",
           "namedetails":{"name":"Wien","name:en":"Vienna"},
           "address":{"city":"Vienna","country":"Austria"}}
        ]
        """;

    private static async Task<GeoResult> FillAsync(GeoResult r, string lang, CultureInfo ui)
    {
        const BindingFlags Static = BindingFlags.NonPublic | BindingFlags.Static;
        typeof(TimeService).GetMethod("FillNames", Static)!.Invoke(null, new object[] { r, lang, ui });
        await (Task)typeof(TimeService).GetMethod("FillTimezoneAsync", Static)!.Invoke(null, new object[] { r, CancellationToken.None })!;
        return r;
    }

    [Fact]
    public async Task ASearchReplyBecomesSuggestionsWithZonesFromTheirCoordinates()
    {
        var ui = new CultureInfo("zh-TW");
        var raw = JsonSerializer.Deserialize<List<GeoResult>>(SearchReply)!;
        string lang = TimeService.DetectLanguage("東京", ui);

        var tokyo = TimeService.ToSuggestion(await FillAsync(raw[0], lang, ui));
        var wien = TimeService.ToSuggestion(await FillAsync(raw[1], TimeService.DetectLanguage("wien", ui), ui));

        Assert.Equal(("東京都", "Tokyo", "東京都 (Tokyo, Japan)", "Asia/Tokyo"),
                     (tokyo.CityName, tokyo.CityNameEn, tokyo.DisplayName, tokyo.TimeZoneId));
        Assert.Equal((35.6768601, 139.7638947), (tokyo.Latitude, tokyo.Longitude));
        Assert.Equal(("Vienna", "Vienna", "Vienna, Austria", "Europe/Vienna"),
                     (wien.CityName, wien.CityNameEn, wien.DisplayName, wien.TimeZoneId));
    }

    [Theory]
    [InlineData("zh-TW", "臺北市")]
    [InlineData("zh-HK", "臺北市")]
    [InlineData("zh-CN", "台北市")]
    [InlineData("en-US", "台北市")]
    [InlineData("ja-JP", "臺北市")] // no name:ja: the plain local name
    public async Task ChineseNamesFollowTheUiScript(string culture, string expected)
    {
        var r = new GeoResult
        {
            Lat = "25.0375", Lon = "121.5637", DisplayName = "Taipei, Taiwan", RawName = "Taipei",
            NameDetails = new() { ["name"] = "臺北市", ["name:en"] = "Taipei", ["name:zh-Hant"] = "臺北市", ["name:zh-Hans"] = "台北市" }
        };
        var ui = new CultureInfo(culture);
        await FillAsync(r, TimeService.DetectLanguage("台北", ui), ui);
        Assert.Equal(expected, r.Name);
    }

    [Fact]
    public async Task AReverseReplyWithoutNamesFallsBackToItsDisplayNameAndLatinAddress()
    {
        // A reverse reply is one object; "name" can be empty and namedetails absent.
        var r = JsonSerializer.Deserialize<GeoResult>(
            """{"lat":"13.7","lon":"100.5","name":"","display_name":"กรุงเทพมหานคร, Thailand","address":{"city":"กรุงเทพมหานคร","state":"Bangkok","country":"Thailand"}}""")!;
        var s = TimeService.ToSuggestion(await FillAsync(r, "en", CultureInfo.InvariantCulture));

        Assert.Equal(("กรุงเทพมหานคร", "Bangkok", "Asia/Bangkok"), (s.CityName, s.CityNameEn, s.TimeZoneId));
        Assert.Equal("กรุงเทพมหานคร (Bangkok, Thailand)", s.DisplayName);
    }

    [Theory]
    [InlineData("東京", "ja", "ja")]
    [InlineData("東京", "zh-TW", "zh")]
    [InlineData("とうきょう", "en-US", "ja")]
    [InlineData("Москва 東京", "en-US", "zh")]
    [InlineData("서울", "ja", "ko")]
    [InlineData("Αθήνα Москва", "en-US", "el")]
    [InlineData("Paris", "zh-TW", "en")]
    public void TheQueryScriptPicksTheNameLanguage(string query, string ui, string lang) =>
        Assert.Equal(lang, TimeService.DetectLanguage(query, new CultureInfo(ui)));

    [Theory]
    [InlineData("Paris", " paris ", 0)]
    [InlineData("Paris", "Paris 15e Arrondissement", 1)]
    [InlineData("Paris", "Île-de-France", 2)]
    public void ResultsRankByHowTheirNameMatchesTheQuery(string query, string name, int tier) =>
        Assert.Equal(tier, typeof(TimeService).GetMethod("MatchTier", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { query, name }));
}
