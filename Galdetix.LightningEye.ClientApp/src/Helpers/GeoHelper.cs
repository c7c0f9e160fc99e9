using System;
using Galdetix.LightningEye.ClientApp.Models;

namespace Galdetix.LightningEye.ClientApp.Helpers;

public static class GeoHelper
{
    private const double EarthRadiusMeters = 6371000.0;

    /// <summary>
    /// The point reached from origin after distanceMeters along the bearing (degrees clockwise
    /// from north), on a spherical earth.
    /// </summary>
    public static GeoPosition CalculateDestination(GeoPosition origin, double distanceMeters, double bearingDegrees)
    {
        var angular = distanceMeters / EarthRadiusMeters;
        var bearing = bearingDegrees * Math.PI / 180.0;
        var lat1 = origin.Latitude * Math.PI / 180.0;
        var lon1 = origin.Longitude * Math.PI / 180.0;

        var lat2 = Math.Asin(Math.Sin(lat1) * Math.Cos(angular) + Math.Cos(lat1) * Math.Sin(angular) * Math.Cos(bearing));
        var lon2 = lon1 + Math.Atan2(Math.Sin(bearing) * Math.Sin(angular) * Math.Cos(lat1),
            Math.Cos(angular) - Math.Sin(lat1) * Math.Sin(lat2));

        return new GeoPosition(lat2 * 180.0 / Math.PI, (lon2 * 180.0 / Math.PI + 540.0) % 360.0 - 180.0);
    }
}
