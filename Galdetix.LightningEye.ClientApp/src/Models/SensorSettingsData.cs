/*
 * Carries one set of sensor settings between the settings page and the settings service. It can be
 * built either from the page's view model or from the shared SensorSettings model. The view-model
 * path fills only the editable values and substitutes defaults for empty choices. The
 * SensorSettings path also copies connection state and the module list, and it rescales the
 * direction-finder offset.
 */
using Galdetix.LightningEye.Shared.Models.Sensor;
using Galdetix.LightningEye.ClientApp.Enums;
using Galdetix.LightningEye.ClientApp.ViewModels;

namespace Galdetix.LightningEye.ClientApp.Models;

public class SensorSettingsData
{
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public DateTimeOffset SensorDateTime { get; set; }
    public double ActualDistance { get; set; }
    public double ReportedDistance { get; set; }
    public double SiteCorrectionFactor { get; set; }
    /// <summary>
    /// Whole units. FromSensorSettings fills it by dividing the sensor's raw offset by ten with
    /// integer division, so 1234 becomes 123 and -15 becomes -1.
    /// </summary>
    public int DirectionFinderOffset { get; set; }
    public bool IsDirectionFinderConnected { get; set; }
    /// <summary>
    /// Left empty by FromViewModel. Only FromSensorSettings fills it.
    /// </summary>
    public List<ModulesEnum> ActiveModules { get; set; } = [];
    public OperationalMode SelectedOperationalMode { get; set; }

    /// <summary>
    /// IsDirectionFinderConnected and ActiveModules keep their defaults here. A null date becomes
    /// the current local time, and a null mode becomes Operational.
    /// </summary>
    public static SensorSettingsData FromViewModel(SensorSettingsViewModel vm) => new()
    {
        Latitude = vm.Latitude,
        Longitude = vm.Longitude,
        SensorDateTime = vm.SensorDateTime ?? DateTimeOffset.Now,
        ActualDistance = vm.ActualDistance,
        ReportedDistance = vm.ReportedDistance,
        SiteCorrectionFactor = vm.SiteCorrectionFactor,
        DirectionFinderOffset = vm.DirectionFinderOffset,
        SelectedOperationalMode = vm.SelectedOperationalMode ?? OperationalMode.Operational
    };

    /// <summary>
    /// The module list is copied into a new list, so later changes to the source collection do not
    /// reach this object.
    /// </summary>
    public static SensorSettingsData FromSensorSettings(
        SensorSettings settings,
        OperationalMode operationalMode = OperationalMode.Operational) => new()
    {
        Latitude = settings.Latitude,
        Longitude = settings.Longitude,
        SensorDateTime = settings.CurrentDateTime,
        ActualDistance = settings.ActualDistance,
        ReportedDistance = settings.ReportedDistance,
        SiteCorrectionFactor = settings.SiteCorrectionFactor,
        DirectionFinderOffset = settings.DirOffsetDPS / 10,
        IsDirectionFinderConnected = settings.IsDirFinderConnected,
        ActiveModules = [.. settings.ActiveModules],
        SelectedOperationalMode = operationalMode
    };
}
