using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MELLEBEX.Models
{
    /// <summary>
    /// One city row of the world clock. Only LocalTime changes after the row is built (every
    /// clock tick), so only it raises PropertyChanged.
    /// </summary>
    public class CityWeather : INotifyPropertyChanged
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>The localised name.</summary>
        public string City { get; set; } = "";

        /// <summary>The English name.</summary>
        public string CityEn { get; set; } = "";

        public double Latitude { get; set; }
        public double Longitude { get; set; }

        /// <summary>IANA time zone id.</summary>
        public string? TimeZoneId { get; set; }

        private DateTimeOffset _localTime = DateTimeOffset.MinValue;

        /// <summary>
        /// The place's current local time; MinValue means not computed yet.
        /// </summary>
        public DateTimeOffset LocalTime
        {
            get => _localTime;
            set
            {
                if (_localTime == value)
                {
                    return;
                }

                _localTime = value;
                OnPropertyChanged();
            }
        }

        public bool IsCurrentLocation { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
