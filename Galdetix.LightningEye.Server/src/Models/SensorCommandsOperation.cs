/*
 * Pairs a batch of sensor commands with an optional async completion callback, and gives each
 * instance a fresh identifier when it is constructed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.Server.Models;

public class SensorCommandsOperation
{
    public string OperationId { get; private set; }
    public SensorCommand[] Commands { get; private set; }

    /// <summary>
    /// Callback invoked when the operation completes.
    /// </summary>
    public Func<SensorCommandsOperation, CancellationToken, Task>? OnCompleted { get; init; }

    public SensorCommandsOperation(SensorCommand[] commands, Func<SensorCommandsOperation, CancellationToken, Task>? onCompleted = null)
    {
        // A new GUID per instance, so two operations built from the same commands still get
        // distinct ids.
        OperationId = Guid.NewGuid().ToString();
        Commands = commands;
        OnCompleted = onCompleted;
    }
}
