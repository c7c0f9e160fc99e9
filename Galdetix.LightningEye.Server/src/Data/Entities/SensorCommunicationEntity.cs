/*
 * Logs one message exchanged with a sensor, with its UTC timestamp and its direction.
 */
using Galdetix.LightningEye.Server.Models;

namespace Galdetix.LightningEye.Server.Data.Entities;

public class SensorCommunicationEntity
{
	public long Id { get; set; }
	public DateTime TimestampUtc { get; set; }
	public CommunicationDirection Direction { get; set; }
	public string Message { get; set; }
}
