/*
 * Numeric codes for licensed modules and for module values and flags, with an int-to-enum
 * conversion that maps any undefined number to Unknown. Several regions reuse the same numbers, so
 * a pair such as HighLevelStatus16 and Sensor128_CenterFrequency_kHz is one value and cannot be
 * told apart once converted.
 */
namespace Galdetix.LightningEye.Shared.Models.Sensor;

public enum ModulesEnum
{
    /// <summary>
    /// This is what ToModulesEnum returns for any number the enum does not define.
    /// </summary>
    Unknown = -1,
    #region Licensed modules (MODULEACTLIST)

    /// <summary>
    /// An empty module slot.
    /// </summary>
    Invalid = 0,
    Relay = 16,
    ExtendedRange = 17,
    ExtendedHeater = 18,
    LightningEye = 19,
    FlashSignalGenerator = 20,
    TransmitSensor = 21,
    SignalConditioning = 22,
    StateConditioning = 23,

    #endregion

    #region Optimal Range (TL16)

    HighLevelStatus16 = 1,
    E16Status = 2,
    Mode16 =  3,
    SiteCorrectionFactorValue16 = 4,
    SenteProValue16 =  5,
    FloatValue16 = 6,
    MarkValue16 = 7,
    ClearAirValue16 =  8,
    ClearAirFlag16 = 9,
    CloudPulseValue16 =  10,
    CloudPulseFlag16 =  11,
    ProDefinedRangeValue16 =  12,
    ProDefinedRangeFlag16 =  13,
    DistanceThresholdValue16 =  14,
    DistanceThresholdFlag16 = 15,
    FlashDatabaseEnabledFlag = 101,

    #endregion

    #region Sensor_128_Factors

    Sensor128_CenterFrequency_kHz = 1,
    Sensor128_CenterFrequency_Hz = 2,
    Sensor128_IF1 = 3,
    Sensor128_IF2 = 4,
    Sensor128_ThresholdSensitivity = 5,
    Sensor128_SensorMaskingWindow = 6,
    Sensor128_EnableAzimuth = 7,
    Sensor128_EnableMachineNoiseFilter = 8,
    Sensor128_DisableLongShortFilter = 9,
    Sensor128_EnableRejectDueToMinimumDistanceFilter = 10,
    Sensor128_EnableRejectDueToMinimumAmplitudeFilter = 11,
    Sensor128_EnableRejectDueToMinimumPulseFilter = 12,

    #endregion

    #region Derived/Special Flags
    /// <summary>
    /// Values 150 to 155 do not collide with any other region.
    /// </summary>
    CurrentExternalTemperature_C = 150,
    SoftwareVersion_IdHigh = 151,
    SoftwareVersion_IdLow = 152,
    SoftwareVersion_dtHigh = 153,
    SoftwareVersion_dtLow = 154,
    PromptRdy = 155,
    Solicited = 0xFF
    #endregion
}

public static class ModulesEnumExtensions
{
    /// <summary>
    /// With Enum.IsDefined, 50 maps to Unknown, while 1 becomes a value whose ToString may print
    /// any of the names that share 1.
    /// </summary>
    public static ModulesEnum ToModulesEnum(this int value)
    {
        return !Enum.IsDefined(typeof(ModulesEnum), value) ? ModulesEnum.Unknown : (ModulesEnum)value;
    }
}
