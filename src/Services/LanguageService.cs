using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace MELLEBEX.Services
{
    /// <summary>
    /// Code is a culture name passed to CultureInfo and PrimaryLanguageOverride.
    /// </summary>
    public sealed record AppLanguage(string Code, string NativeName);

    /// <summary>
    /// Manages the app's display language (multi-language support).
    /// MSIX builds fall back to the OS sync locale when no override is set;
    /// unpackaged (dotnet run) builds default to the OS sync locale when no override is set.
    /// </summary>
    public sealed class LanguageService
    {
        public static LanguageService Instance { get; } = new LanguageService();

        public static readonly IReadOnlyList<AppLanguage> SupportedLanguages = new List<AppLanguage>
        {
            new("en-US", "English (United States)"),
            new("zh-TW", "繁體中文 (Traditional Chinese)"),
            new("zh-CN", "简体中文 (Simplified Chinese)"),
            new("ja-JP", "日本語 (Japanese)"),
            new("ko-KR", "한국어 (Korean)"),
            new("fr-FR", "Français (French)"),
            new("de-DE", "Deutsch (German)"),
            new("es-ES", "Español (Spanish)"),
        };

        /// <summary>
        /// Key under MSIX LocalSettings. Unpackaged builds store the code in a JSON file instead.
        /// </summary>
        private const string SettingsKey = "AppLanguageOverride";

        private LanguageService() { }

        /// <summary>
        /// Raised after ApplyLanguageNow() runs, letting the UI refresh immediately.
        /// </summary>
        public event Action? LanguageChanged;

        /// <summary>
        /// Immediately switches the app language and raises LanguageChanged so the current UI refreshes
        /// without an app restart.
        /// Also writes PrimaryLanguageOverride/CurrentUICulture so a subsequent restart keeps the new language.
        /// </summary>
        public void ApplyLanguageNow(string code)
        {
            // Saved first, so a restart picks up the choice even if the steps below fail. Errors
            // from MSIX LocalSettings are not caught here.
            SaveLanguage(code);
            try
            {
                // Each step is independent. A failure here does not stop the culture update or the
                // event.
                Microsoft.Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride = code;
            }
            catch (Exception) { }
            try
            {
                // Also set the managed thread UI culture so MRT/ResourceLoader use the same culture as a fallback.
                var culture = new System.Globalization.CultureInfo(code);
                // The default covers threads that have not set their own culture. CurrentUICulture
                // covers the calling thread.
                System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
                System.Globalization.CultureInfo.CurrentUICulture = culture;
            }
            catch (Exception) { }
            // Raised even when both apply steps failed.
            LanguageChanged?.Invoke();
        }

        public string? GetSavedLanguageCode()
        {
            try
            {
                // Any failure while reading is treated as "no override" and returns null.
                if (MELLEBEX.Helpers.PackageHelper.IsMsix)
                {
                    var values = Windows.Storage.ApplicationData.Current.LocalSettings.Values;
                    return values[SettingsKey] as string;
                }

                var settings = ReadUnpackagedSettings();
                return settings.Language;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the language code currently selected/used by the app.
        /// If the user has made an explicit selection, returns that; otherwise falls back to the
        /// current UI culture that Windows derived from the OS sync locale.
        /// Use this to pre-select the language selector UI correctly.
        /// </summary>
        public string GetCurrentLanguageCode()
        {
            var saved = GetSavedLanguageCode();
            if (!string.IsNullOrEmpty(saved)) return saved;
            // May return a culture outside SupportedLanguages, for example "en-GB".
            return System.Globalization.CultureInfo.CurrentUICulture.Name;
        }

        public void ApplyStartupLanguage()
        {
            var savedCode = GetSavedLanguageCode();
            // With no saved choice, nothing is overridden and the OS locale decides. No
            // LanguageChanged is raised here.
            if (string.IsNullOrEmpty(savedCode)) return;

            try
            {
                Microsoft.Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride = savedCode;
            }
            catch (Exception) { }
        }

        public void SaveLanguage(string code)
        {
            if (MELLEBEX.Helpers.PackageHelper.IsMsix)
            {
                var values = Windows.Storage.ApplicationData.Current.LocalSettings.Values;
                values[SettingsKey] = code;
                return;
            }

            var settings = ReadUnpackagedSettings();
            settings.Language = code;
            WriteUnpackagedSettings(settings);
        }

        private static string UnpackagedSettingsPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MELLEBEX", "language_settings.json");

        private static UnpackagedSettings ReadUnpackagedSettings()
        {
            try
            {
                if (File.Exists(UnpackagedSettingsPath))
                {
                    var json = File.ReadAllText(UnpackagedSettingsPath);
                    return JsonSerializer.Deserialize<UnpackagedSettings>(json) ?? new UnpackagedSettings();
                }
            }
            catch (Exception) { }
            // A missing or corrupt file gives empty settings. The next write replaces the file.
            return new UnpackagedSettings();
        }

        private static void WriteUnpackagedSettings(UnpackagedSettings settings)
        {
            try
            {
                var dir = Path.GetDirectoryName(UnpackagedSettingsPath);
                // The first save creates the MELLEBEX folder under LocalApplicationData.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var json = JsonSerializer.Serialize(settings);
                File.WriteAllText(UnpackagedSettingsPath, json);
            }
            catch (Exception) { }
        }

        private sealed class UnpackagedSettings
        {
            public string? Language { get; set; }
        }
    }
}
