using System;
using System.Threading;
using System.Threading.Tasks;
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.Server.Models;

/// <summary>
/// Represents a system configuration query operation (SYSCFG?) that fetches
/// the current device configuration from the sensor.
/// </summary>
public class SysConfigQueryOperation : SensorCommandsOperation
{
    /// <summary>
    /// Gets the original configuration change operation that triggered this query.
    /// </summary>
    public SensorConfigChangeOperation OriginalOperation { get; }

    /// <summary>
    /// Maximum number of retry attempts if the query fails.
    /// </summary>
    public int MaxRetries { get; init; } = 2;

    /// <summary>
    /// Creates a new SYSCFG query operation for the specified original configuration change.
    /// </summary>
    /// <param name="originalOperation">The original configuration change operation that triggered this query.</param>
    /// <param name="onCompleted">Callback invoked when the query completes.</param>
    public SysConfigQueryOperation(SensorConfigChangeOperation originalOperation, Func<SensorCommandsOperation, CancellationToken, Task>? onCompleted = null)
        : base(
            [
                SensorCommand.From(CommandType.SYSCFG),
                SensorCommand.From(CommandType.SETSDTCMD),
                SensorCommand.From(CommandType.SYSVER), // Query hardware/firmware version
                SensorCommand.From(CommandType.SYSUID), // Query device unique ID
            ],
            onCompleted)
    {
        // The query carries the change that triggered it, so its completion callback can reach
        // that change's Username and HasFollowUpQueued state.
        OriginalOperation = originalOperation;
    }
}
