using System;

namespace MELLEBEX.Models
{
    /// <summary>
    /// A weather city as persisted under the setting "savedWeatherCities"; the property names are
    /// the JSON keys.
    /// </summary>
    public class SavedCity
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public string NameEn { get; set; } = "";
        public string? TimeZoneId { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public bool IsCurrentLocation { get; set; }
    }
}
