/*
 * Records one system-level status flag for a sensor over a UTC span whose end time may be null.
 */
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.Server.Data.Entities;

public class NotificationEntity
{
	public long Id { get; set; }
	public string SensorId { get; set; }
	public SystemLevelStatusFlags Flag { get; set; }
	public DateTime StartDateTimeUtc { get; set; }
	public DateTime? EndDateTimeUtc { get; set; }
}
