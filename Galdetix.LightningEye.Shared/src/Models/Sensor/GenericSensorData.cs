/*
 * Catch-all parse result: Header and Args for header lines, the Token fields for token lines.
 */
namespace Galdetix.LightningEye.Shared.Models.Sensor;

public sealed class GenericSensorData : SensorData
{
    public string? Header { get; init; }
    public string[] Args { get; init; } = [];
    public string? Token { get; init; }
    public TokenType? TokenType { get; init; }
    public string? TokenDetail { get; init; }
}
