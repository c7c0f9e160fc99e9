namespace Galdetix.LightningEye.ClientApp.Models;

/// <summary>Represents a single electric field data point.</summary>
public record EFieldPoint(DateTimeOffset DateTime, double Value);
