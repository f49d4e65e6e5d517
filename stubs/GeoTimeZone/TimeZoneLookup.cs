// Stand-in for the GeoTimeZone package (time zone from coordinates), which this machine's NuGet
// does not serve. Compiled off Windows only; on Windows the real package is referenced. It picks
// the IANA zone whose TZDB reference location (NodaTime's zone.tab data) lies nearest.
using NodaTime.TimeZones;

namespace GeoTimeZone;

public sealed class TimeZoneResult
{
    public TimeZoneResult(string result) => Result = result;

    public string Result { get; }
}

public static class TimeZoneLookup
{
    public static TimeZoneResult GetTimeZone(double latitude, double longitude)
    {
        var nearest = TzdbDateTimeZoneSource.Default.ZoneLocations!
            .MinBy(z => DistanceKm(latitude, longitude, z.Latitude, z.Longitude))!;
        return new TimeZoneResult(nearest.ZoneId);
    }

    private static double DistanceKm(double lat1, double lon1, double lat2, double lon2)
    {
        const double R = 6371.0;
        double dLat = (lat2 - lat1) * Math.PI / 180, dLon = (lon2 - lon1) * Math.PI / 180;
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                 + Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return 2 * R * Math.Asin(Math.Sqrt(a));
    }
}
