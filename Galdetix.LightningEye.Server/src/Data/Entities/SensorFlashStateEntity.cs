/*
 * Holds the last flash count and index seen for a sensor, with the time they were updated.
 */
namespace Galdetix.LightningEye.Server.Data.Entities;

public class SensorFlashStateEntity
{
	public string SensorId { get; set; }
	public int LastFlashCount { get; set; }
	public int LastIndex { get; set; }
	public DateTime UpdatedAtUtc { get; set; }
}
