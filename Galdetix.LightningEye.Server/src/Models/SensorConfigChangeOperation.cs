using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.Server.Models;

/// <summary>
/// Represents a sensor configuration change operation that includes username tracking
/// for logging who initiated the configuration change.
/// </summary>
public class SensorConfigChangeOperation : SensorCommandsOperation
{
    /// <summary>
    /// The username of the user who initiated this configuration change.
    /// </summary>
    public string? Username { get; }

    /// <summary>
    /// Indicates whether a follow-up query operation has been queued for this change.
    /// </summary>
    public bool HasFollowUpQueued { get; set; }

    /// <summary>
    /// The base constructor is called without a completion callback, and OnCompleted can be set
    /// only in an object initializer.
    /// </summary>
    public SensorConfigChangeOperation(SensorCommand[] commands, string? username = null)
        : base(commands)
    {
        // The username is kept only for logging and may be null when the change was not started by
        // a user.
        Username = username;
    }
}
