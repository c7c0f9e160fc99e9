using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.Server.Models;

/// <summary>
/// Flash recovery operation that holds flashes received while the recovery commands are pending.
/// </summary>
public class FlashRecoveryOperation : SensorCommandsOperation
{
    /// <summary>
    /// Collection of flashes received during recovery, in chronological order.
    /// </summary>
    public List<FlashData> PendingFlashes { get; }

    /// <summary>
    /// Creates a new flash recovery operation.
    /// </summary>
    /// <param name="commands">The recovery commands to send</param>
    /// <param name="onCompleted">Callback to execute when recovery completes</param>
    public FlashRecoveryOperation(SensorCommand[] commands, Func<SensorCommandsOperation, CancellationToken, Task>? onCompleted = null)
        : base(commands, onCompleted)
    {
        // Flashes are appended in the order they arrive while recovery is pending. The list starts
        // with room for 128 flashes but can grow beyond that.
        PendingFlashes = new List<FlashData>(128); // Preallocate for typical burst sizes
    }
}
