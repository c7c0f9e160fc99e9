namespace Galdetix.LightningEye.Shared.Models.Sensor;

/// <summary>
/// Alert level of a broadcast, 0 to 3. The parts of the program name the same level differently,
/// so each level has several names for one value.
/// </summary>
public enum AlertLevel
{
    Clear = 0,
    None = Clear,
    NoAlert = Clear,
    AllClear = Clear,

    Caution = 1,
    Low = Caution,

    Warning = 2,
    Medium = Warning,

    Alert = 3,
    Critical = Alert,
    Alarm = Alert,
    High = Alert
}

/// <summary>
/// Warning and pre-warning flags of a broadcast, sent as four hex digits.
/// </summary>
[Flags]
public enum ActiveFlags : ushort
{
    WarningMinor = 1 << 0,
    WarningSignificant = 1 << 1,
    WarningSevere = 1 << 2,
    WarningCluster = 1 << 3,
    WarningFireRisk = 1 << 4,
    PreWarningCloseStrikesMinor = 1 << 5,
    PreWarningCloseStrikesFireRisk = 1 << 6,
    PreWarningClusteredProximity = 1 << 7,
    PreWarningEscalatingActivity = 1 << 8,

    /// <summary>
    /// The sensor is in maintenance (engineering) mode.
    /// </summary>
    Engineering = 1 << 9
}

/// <summary>
/// System-level status flags of a broadcast, sent as four hex digits; each set flag opens a
/// notification. Flag0 is the empty value.
/// </summary>
[Flags]
public enum SystemLevelStatusFlags : ushort
{
    Flag0 = 0,
    Flag1 = 1 << 0,
    Flag2 = 1 << 1,
    Flag3 = 1 << 2,
    Flag4 = 1 << 3,
    Flag5 = 1 << 4,
    Flag6 = 1 << 5,
    Flag7 = 1 << 6,
    Flag8 = 1 << 7,
    Flag9 = 1 << 8,
    Flag10 = 1 << 9,
    Flag11 = 1 << 10,
    Flag12 = 1 << 11,
    Flag13 = 1 << 12,
    Flag14 = 1 << 13,
    Flag15 = 1 << 14,
    Flag16 = 1 << 15
}

/// <summary>
/// Relays that are switched on, sent as two hex digits.
/// </summary>
[Flags]
public enum RelayStatusFlags : byte
{
    Relay1 = 1 << 0,
    Relay2 = 1 << 1,
    Relay3 = 1 << 2
}
