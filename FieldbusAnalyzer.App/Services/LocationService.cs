using System.Diagnostics;
using System.Globalization;
using Windows.Devices.Geolocation;

namespace FieldbusAnalyzer.App.Services;

/// <summary>Position of this PC from Windows geolocation, for tagging recording sessions.</summary>
public static class LocationService
{
    /// <summary>Null when access is denied, no position can be had, or it takes over 10 s.</summary>
    public static async Task<(double Latitude, double Longitude)?> GetCurrentPositionAsync()
    {
        try
        {
            if (await Geolocator.RequestAccessAsync() != GeolocationAccessStatus.Allowed) return null;
            var pos = await new Geolocator().GetGeopositionAsync(TimeSpan.FromMinutes(5), TimeSpan.FromSeconds(10));
            return (pos.Coordinate.Point.Position.Latitude, pos.Coordinate.Point.Position.Longitude);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Opens the default browser on a map centred on the point.</summary>
    public static void OpenInMaps(double lat, double lon)
    {
        var la = lat.ToString("0.######", CultureInfo.InvariantCulture);
        var lo = lon.ToString("0.######", CultureInfo.InvariantCulture);
        Process.Start(new ProcessStartInfo($"https://www.openstreetmap.org/?mlat={la}&mlon={lo}#map=16/{la}/{lo}")
        {
            UseShellExecute = true
        });
    }
}
