namespace MELLEBEX.Models
{
    /// <summary>
    /// A place offered while typing in the city search, built from a geocoder result.
    /// </summary>
    public class SearchSuggestion
    {
        /// <summary>The localised name.</summary>
        public string CityName { get; set; } = "";

        /// <summary>The English name.</summary>
        public string CityNameEn { get; set; } = "";

        /// <summary>The text shown in the suggestion list.</summary>
        public string DisplayName { get; set; } = "";

        public double Latitude { get; set; }
        public double Longitude { get; set; }

        /// <summary>IANA time zone id.</summary>
        public string? TimeZoneId { get; set; }
    }
}
