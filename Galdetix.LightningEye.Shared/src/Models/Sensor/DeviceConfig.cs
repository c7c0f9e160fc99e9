namespace Galdetix.LightningEye.Shared.Models.Sensor;

// Record definitions for device configuration settings.

// ── Sensitivity ────────────────────────────────────────────────────────

public record SensitivityLevels(
    int L1, int L2, int L3, int L4,
    int L5, int L6, int L7, int L8
);

// ── Relay Selection ────────────────────────────────────────────────────

public record RelaySelection(
    int Relay1,
    int Relay2,
    int Relay3
);

// ── Relay Persistence ──────────────────────────────────────────────────

public record RelayPersistence(
    int Relay1Secs,
    int Relay2Secs,
    int Relay3Secs
);

// ── Relay Inactive Window ──────────────────────────────────────────────

public record RelayInactiveWindow(
    int StartMin,
    int EndMin
);

// ── Direction Finder ───────────────────────────────────────────────────

public record DirectionFinderConfig(
    int ConnectionStatus,
    int Offset
);

// ── SevereStormConfig ─────────────────────────────────────────────────

/// <summary>
/// Severe storm settings: distance threshold and flash count threshold.
/// </summary>
public record SevereStormConfig(
    int DistanceThreshold,
    int FlashCountThreshold
);

// ── Electric Field Thresholds ──────────────────────────────────────────

public record ElectricFieldThresholdConfig(
    int Value,
    int Level
);
