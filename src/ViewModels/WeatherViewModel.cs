using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using MELLEBEX.Models;
using MELLEBEX.Services;

namespace MELLEBEX.ViewModels;

/// <summary>
/// The weather page's bridge to <see cref="WeatherService.Instance"/>. The service's
/// PropertyChanged is re-raised under the same names, possibly off the UI thread; the page
/// marshals. Cities is the service's own collection, so moves the page makes in it are the
/// service's.
/// </summary>
public class WeatherViewModel : ViewModelBase
{
    private readonly WeatherService _service = WeatherService.Instance;

    public WeatherViewModel()
    {
        _service.PropertyChanged += (_, e) => OnPropertyChanged(e.PropertyName);
        _service.Cities.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasCities));
            OnPropertyChanged(nameof(CanAddMore));
        };
        ClearSearchCommand = new RelayCommand(_service.ClearSuggestions);

        // The service hears of the link only on a later ConnectionChanged, so a page opened while
        // the dock is already connected starts from the link's current state.
        _service.IsDeviceConnected = App.Hid.IsConnected;
    }

    public ObservableCollection<CityWeather> Cities => _service.Cities;

    public ObservableCollection<SearchSuggestion> Suggestions => _service.Suggestions;

    public bool IsSearching => _service.IsSearching;

    public string? ImportError => _service.ImportError;

    public CityWeather? Featured => _service.Featured;

    public bool HasCities => Cities.Count > 0;

    public bool CanAddMore => Cities.Count < WeatherService.MaxCities;

    public bool IsDeviceConnected
    {
        get => _service.IsDeviceConnected;
        set => _service.IsDeviceConnected = value;
    }

    private string _searchText = string.Empty;

    /// <summary>
    /// Non-empty text starts a suggestion search; empty text clears the suggestions.
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            _searchText = value;
            if (string.IsNullOrEmpty(value))
            {
                _service.ClearSuggestions();
            }
            else
            {
                _ = _service.UpdateSuggestionsAsync(value);
            }
        }
    }

    public ICommand ClearSearchCommand { get; }

    public void ClearImportError() => _service.ImportError = null;

    public Task InitialiseAsync() => _service.InitialiseAsync();

    /// <summary>
    /// Makes sure the saved cities are loaded, then recomputes every local time and any time zone
    /// still missing. Featured is raised when a zone was filled in, since the dock's data changes
    /// with it.
    /// </summary>
    public async Task EnsureAndRefreshAsync()
    {
        await _service.InitialiseAsync();

        bool zoneFilled = false;
        foreach (CityWeather c in _service.Cities)
        {
            if (string.IsNullOrWhiteSpace(c.TimeZoneId) &&
                TimeService.LookupTimeZoneId(c.Latitude, c.Longitude) is string tz)
            {
                c.TimeZoneId = tz;
                zoneFilled = true;
            }

            if (TimeService.GetLocalNow(c.TimeZoneId) is DateTimeOffset local)
            {
                c.LocalTime = local;
            }
        }

        if (zoneFilled)
        {
            OnPropertyChanged(nameof(Featured));
        }
    }

    public void RemoveCity(Guid id) => _service.Remove(id);

    /// <summary>
    /// Called after the page has moved items in Cities itself.
    /// </summary>
    public void NotifyReorder() => _service.PersistAfterReorder();

    public Task SelectSuggestionAsync(SearchSuggestion suggestion) => _service.SelectSuggestionAsync(suggestion);
}
