/*
 * Parses a sensor's system configuration fields into typed settings and compares two
 * configurations value by value. The constructor reads 39 positional fields in a fixed order and
 * groups consecutive ones into small value types such as thresholds, warning levels and relay
 * settings. SensorData.Parse passes it the fields that follow the header. Equality covers the
 * settings only, not SensorId, RawData or Type, so identical settings reported by two different
 * sensors compare equal.
 */
using Galdetix.LightningEye.Shared.Helpers;

namespace Galdetix.LightningEye.Shared.Models.Sensor;

public class SysConfig : SensorData, IEquatable<SysConfig>
{
    public double Latitude { get; init; }
    public double Longitude { get; init; }
    public RangeDistanceThresholds RangeDistanceThresholds { get; init; }
    public WarningLevels RangeWarningLevels { get; init; }
    public FeatureWarningLevels FeatureWarningLevels { get; init; }
    public WarningPersistence WarningPersistenceSecs { get; init; }
    public FeaturePersistance FeaturePersistence { get; init; }
    public TriggerFlashesPerWarning TriggerFlashesPerWarning { get; init; }
    public double SiteCorrectionFactor { get; init; }
    public RelaySelection RelaySelection { get; init; }
    public RelayInactiveWindow RelayInactiveWindow { get; init; }
    public DirectionFinderConfig DirectionFinder { get; init; }
    public int NumberOfActiveModules { get; init; }
    public int FSGConnectionStatus { get; init; }
    public int MaximumRange { get; init; }
    public SevereStormConfig SevereStorm { get; init; }
    public ElectricFieldThresholdConfig ElectricFieldThreshold { get; init; }

    /// <summary>
    /// Parameterless constructor for deserialization; it leaves every setting at its default value.
    /// </summary>
    public SysConfig() { }

    
    /// <summary>
    /// Reads strictly by position: 0-1 latitude and longitude, 2-5 range thresholds, 6-9 range
    /// warning levels, 10-17 feature warning levels, 18-20 persistence, 21-23 trigger flashes, 24
    /// site correction, 25-27 relays, 28-29 inactive window, 30-31 direction finder, 32 FSG status,
    /// 33 module count, 34 maximum range, 35-36 severe storm and 37-38 electric field. Any field
    /// past index 38 is ignored.
    /// </summary>
    public SysConfig(string[] data)
    {
        // 39 is the sum of all the reads below (2+4+4+8+3+3+1+3+2+2+3+2+2). Because Parse drops
        // empty fields, one blank field shifts every later value and can fail this check.
        const int expected = 39;
        if (data == null || data.Length < expected)
            throw new ArgumentException(
                $"SysConfig requires at least {expected} fields, got {data?.Length ?? 0}");
        
        // Each read post-increments index, so reordering or inserting a read moves every field
        // after it.
        int index = 0;

        Latitude = SensorDataParseHelper.ReadDouble(data, index++, nameof(Latitude));
        Longitude = SensorDataParseHelper.ReadDouble(data, index++, nameof(Longitude));

        // Each group takes its reads in argument order, and that order decides which wire field
        // lands in which slot.
        RangeDistanceThresholds = new RangeDistanceThresholds(
            SensorDataParseHelper.ReadInt(data, index++, "Range1DistanceThreshold"),
            SensorDataParseHelper.ReadInt(data, index++, "Range2DistanceThreshold"),
            SensorDataParseHelper.ReadInt(data, index++, "Range3DistanceThreshold"),
            SensorDataParseHelper.ReadInt(data, index++, "Range4DistanceThreshold")
        );

        RangeWarningLevels = new WarningLevels(
            SensorDataParseHelper.ReadInt(data, index++, "Range1WarningLevel"),
            SensorDataParseHelper.ReadInt(data, index++, "Range2WarningLevel"),
            SensorDataParseHelper.ReadInt(data, index++, "Range3WarningLevel"),
            SensorDataParseHelper.ReadInt(data, index++, "Range4WarningLevel")
        );

        FeatureWarningLevels = new FeatureWarningLevels(
            SensorDataParseHelper.ReadInt(data, index++, "Feature1WarningLevel"),
            SensorDataParseHelper.ReadInt(data, index++, "Feature2WarningLevel"),
            SensorDataParseHelper.ReadInt(data, index++, "Feature3WarningLevel"),
            SensorDataParseHelper.ReadInt(data, index++, "Feature4WarningLevel"),
            SensorDataParseHelper.ReadInt(data, index++, "Feature5WarningLevel"),
            SensorDataParseHelper.ReadInt(data, index++, "Feature6WarningLevel"),
            SensorDataParseHelper.ReadInt(data, index++, "Feature7WarningLevel"),
            SensorDataParseHelper.ReadInt(data, index++, "Feature8WarningLevel")
        );

        WarningPersistenceSecs = new WarningPersistence(
            SensorDataParseHelper.ReadInt(data, index++, "Warning1PersistenceSecs"),
            SensorDataParseHelper.ReadInt(data, index++, "Warning2PersistenceSecs"),
            SensorDataParseHelper.ReadInt(data, index++, "Warning3PersistenceSecs")
        );

        TriggerFlashesPerWarning = new TriggerFlashesPerWarning(
            SensorDataParseHelper.ReadInt(data, index++, "NumTriggerLevel1FlashesPerWarning"),
            SensorDataParseHelper.ReadInt(data, index++, "NumTriggerLevel2FlashesPerWarning"),
            SensorDataParseHelper.ReadInt(data, index++, "NumTriggerLevel3FlashesPerWarning")
        );

        // Index 24 is read as a double, unlike the integer groups around it.
        SiteCorrectionFactor = SensorDataParseHelper.ReadDouble(data, index++, "SiteCorrectionFactor");

        RelaySelection = new RelaySelection(
            SensorDataParseHelper.ReadInt(data, index++, "Relay1Selection"),
            SensorDataParseHelper.ReadInt(data, index++, "Relay2Selection"),
            SensorDataParseHelper.ReadInt(data, index++, "Relay3Selection")
        );

        RelayInactiveWindow = new RelayInactiveWindow(
            SensorDataParseHelper.ReadInt(data, index++, "RelayInactiveStartMin"),
            SensorDataParseHelper.ReadInt(data, index++, "RelayInactiveEndMin")
        );

        DirectionFinder = new DirectionFinderConfig(
            SensorDataParseHelper.ReadInt(data, index++, "DirectionFinderConnectionStatus"),
            SensorDataParseHelper.ReadInt(data, index++, "DirectionFinderOffset")
        );

        // The wire order puts FSG status before the module count, unlike the property
        // declarations, so this order must be kept.
        FSGConnectionStatus = SensorDataParseHelper.ReadInt(data, index++, "FSGConnectionStatus");
        NumberOfActiveModules = SensorDataParseHelper.ReadInt(data, index++, "NumberOfActiveModules");
        MaximumRange = SensorDataParseHelper.ReadInt(data, index++, "MaximumRange");

        SevereStorm = new SevereStormConfig(
            SensorDataParseHelper.ReadInt(data, index++, "SevereStormDistanceThreshold"),
            SensorDataParseHelper.ReadInt(data, index++, "SevereStormFlashCountThreshold")
        );

        // This is the only field read with ReadSignedInt; all the others use ReadInt or
        // ReadDouble.
        ElectricFieldThreshold = new ElectricFieldThresholdConfig(
            SensorDataParseHelper.ReadSignedInt(data, index++, "ElectricFieldThresholdValue"),
            SensorDataParseHelper.ReadInt(data, index++, "ElectricFieldThresholdLevel")
        );
    }

    /// <summary>
    /// Doubles are compared with ==, so a NaN latitude or site correction makes a config unequal to
    /// any other instance, even one with identical fields; only the ReferenceEquals shortcut
    /// returns true.
    /// </summary>
    public bool Equals(SysConfig? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        return Latitude == other.Latitude
               && Longitude == other.Longitude
               && RangeDistanceThresholds == other.RangeDistanceThresholds
               && RangeWarningLevels == other.RangeWarningLevels
               && FeatureWarningLevels == other.FeatureWarningLevels
               && WarningPersistenceSecs == other.WarningPersistenceSecs
               && FeaturePersistence == other.FeaturePersistence
               && TriggerFlashesPerWarning == other.TriggerFlashesPerWarning
               && SiteCorrectionFactor == other.SiteCorrectionFactor
               && RelaySelection == other.RelaySelection
               && RelayInactiveWindow == other.RelayInactiveWindow
               && DirectionFinder == other.DirectionFinder
               && NumberOfActiveModules == other.NumberOfActiveModules
               && FSGConnectionStatus == other.FSGConnectionStatus
               && MaximumRange == other.MaximumRange
               && SevereStorm == other.SevereStorm
               && ElectricFieldThreshold == other.ElectricFieldThreshold;
    }
}
