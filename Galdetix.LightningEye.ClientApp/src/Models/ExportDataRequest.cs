/*
 * Request shape for exporting a sensor's data over a time window.
 */
namespace Galdetix.LightningEye.ClientApp.Models;

public record ExportDataRequest(string SensorId, DateTimeOffset From, DateTimeOffset To, bool ExcludeNonFlashData);
