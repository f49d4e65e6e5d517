using System.Text.Json;
using MELLEBEX.Services;
using Xunit;

namespace MELLEBEX.Tests;

[Collection("server")]
public class ConfigTests
{
    private static readonly string SettingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MELLEBEX", "settings.json");

    [Fact]
    public void SettingsPersistAsStringsBesideTheSessionAndRaiseTheirEvents()
    {
        var previousUrl = AppConfig.ApiBaseUrl;
        int urlChanged = 0, intervalChanged = 0;
        Action onUrl = () => urlChanged++, onInterval = () => intervalChanged++;
        AppConfig.ApiBaseUrlChanged += onUrl;
        AppConfig.AutoUploadIntervalChanged += onInterval;
        try
        {
            AppConfig.SetApiBaseUrl("http://127.0.0.1:9/");
            AppConfig.SetAutoUploadInterval(2, 30);
            AppConfig.OutputMjpegQuality = 100;
            AppConfig.MarkAutoUploadDone();

            // What a new process reads: the file alone, every value a string, as AuthManager expects.
            var stored = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(SettingsFile))!;
            Assert.Equal("http://127.0.0.1:9", stored["api_base_url"]);
            Assert.Equal("http://127.0.0.1:9", AppConfig.ApiBaseUrl);
            Assert.Equal(TimeSpan.FromDays(2) + TimeSpan.FromMinutes(30), AppConfig.AutoUploadInterval);
            Assert.Contains("-q:v 2 ", AppConfig.SharedCodecArgs);
            Assert.InRange(DateTime.UtcNow - AppConfig.LastAutoUploadUtc!.Value, TimeSpan.Zero, TimeSpan.FromMinutes(1));
            Assert.Equal((1, 1), (urlChanged, intervalChanged));
        }
        finally
        {
            AppConfig.ApiBaseUrlChanged -= onUrl;
            AppConfig.AutoUploadIntervalChanged -= onInterval;
            AppConfig.SetApiBaseUrl(previousUrl);
        }
    }

    [Fact]
    public void FileLogWritesToTheChosenFolderOnlyWhenEnabled()
    {
        var dir = Path.Combine(Path.GetTempPath(), "mellebex-log-" + Guid.NewGuid().ToString("N"));
        AppFileLogger.CustomDirectory = dir;
        Assert.Equal(dir, AppFileLogger.EffectiveDirectory);

        AppFileLogger.Enabled = false;
        AppFileLogger.Write("INFO", "not written");
        Assert.False(Directory.Exists(dir));

        AppFileLogger.Enabled = true;
        AppFileLogger.Write("PHASE", "flow started");
        var line = File.ReadAllText(Directory.GetFiles(dir).Single());
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \[PHASE\] flow started", line);

        AppFileLogger.Enabled = false;
        AppFileLogger.CustomDirectory = null;
    }

    [Fact]
    public void VersionsCompareBySegmentIgnoringLeadingV()
    {
        Assert.True(AppVersion.Compare("V1.2", "1.10") < 0);
        Assert.Equal(0, AppVersion.Compare("V1.2", "1.2.0.0"));
        Assert.True(AppVersion.Compare("2.0", "1.9.9") > 0);
    }
}
