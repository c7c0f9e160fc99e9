/*
 * Read-only sensor site values: position, an optional sensor clock, the distance pair behind site
 * correction, and the direction offset.
 */
using System;

namespace Galdetix.LightningEye.ClientApp.Models;

public interface ISensorSettingsSource
{
    double Latitude { get; }
    double Longitude { get; }
    DateTimeOffset? SensorDateTime { get; }
    double ActualDistance { get; }
    double ReportedDistance { get; }
    double SiteCorrectionFactor { get; }
    int DirectionFinderOffset { get; }
}
