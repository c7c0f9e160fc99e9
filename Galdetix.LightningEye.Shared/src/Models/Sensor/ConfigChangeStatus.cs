/*
 * Records for a configuration change: request commands, the returned operation id and state, and
 * progress updates with optional keyed responses.
 */
namespace Galdetix.LightningEye.Shared.Models.Sensor;

public record ConfigChangeRequest(SensorCommand[] Commands);

public record OperationResult(Dictionary<string, SensorData> Responses);

public record ConfigChangeResponse(string OperationId, ConfigChangeState State);

public record ConfigChangeUpdate(
    string OperationId,
    ConfigChangeState State,
    SensorCommand[] Commands,
    OperationResult? Result = null);
