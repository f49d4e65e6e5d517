/// <summary>
/// Mutable location weather entry: name, abbreviation defaulting to "---", optional time zone, UTC
/// offset, and Celsius and Fahrenheit temperatures.
/// </summary>
public sealed class WeatherEntry
{
    public string LocationName { get; set; } = "";
    public string LocationAbbr { get; set; } = "---";
    public string? TimeZoneId { get; set; }
    public int UtcOffsetHours { get; set; }
    public byte UtcOffsetMinutes { get; set; }
    public int TempCelsius { get; set; }
    public int TempFahrenheit { get; set; }
}
