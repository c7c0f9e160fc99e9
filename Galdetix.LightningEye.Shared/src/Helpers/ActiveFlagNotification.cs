using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.Shared.Helpers;

/// <summary>
/// Simple DTO representing a notification of an active system-level status flag.
/// </summary>
/// <param name="Flag">The active <see cref="SystemLevelStatusFlags" /> value.</param>
/// <param name="StartDateTime">The timestamp when the flag first became active.</param>
public record ActiveFlagNotification(SystemLevelStatusFlags Flag, DateTimeOffset StartDateTime);
