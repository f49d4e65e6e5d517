using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MELLEBEX.Models
{
    /// <summary>
    /// One place of the geocoder's reply (search or reverse). The mapped properties carry the
    /// reply's own JSON names; the others are filled in afterwards by TimeService.
    /// </summary>
    public class GeoResult
    {
        /// <summary>Latitude; the reply sends it as a string.</summary>
        [JsonPropertyName("lat")]
        public string? Lat { get; set; }

        /// <summary>Longitude; the reply sends it as a string.</summary>
        [JsonPropertyName("lon")]
        public string? Lon { get; set; }

        [JsonPropertyName("display_name")]
        public string DisplayName { get; set; } = "";

        [JsonPropertyName("name")]
        public string? RawName { get; set; }

        /// <summary>Names by key, e.g. "name", "name:en", "name:zh-Hant".</summary>
        [JsonPropertyName("namedetails")]
        public Dictionary<string, string>? NameDetails { get; set; }

        /// <summary>Address parts by key, e.g. "city", "state", "country".</summary>
        [JsonPropertyName("address")]
        public Dictionary<string, string>? Address { get; set; }

        /// <summary>The name in the detected language.</summary>
        [JsonIgnore]
        public string Name { get; set; } = "";

        /// <summary>Area and country in Latin script.</summary>
        [JsonIgnore]
        public string? Subtitle { get; set; }

        /// <summary>IANA time zone id from the coordinates.</summary>
        [JsonIgnore]
        public string? Timezone { get; set; }

        /// <summary>Distance from the user's position; 0 when that is unknown.</summary>
        [JsonIgnore]
        public double DistanceKm { get; set; }
    }
}
