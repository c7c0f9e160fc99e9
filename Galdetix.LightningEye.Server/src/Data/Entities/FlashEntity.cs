/*
 * Stores one sensor flash: time, distance in meters, direction in degrees, flags, optional raw
 * data and a fingerprint string.
 */
namespace Galdetix.LightningEye.Server.Data.Entities;

public class FlashEntity
{
	public long Id { get; set; }
	public string SensorId { get; set; }
	/// <summary>
	/// Nullable, so a flash can be stored without a parent broadcast.
	/// </summary>
	public long? BroadcastId { get; set; }
	public BroadcastEntity Broadcast { get; set; }
	public DateTime DateTimeUtc { get; set; }
	public int DistanceMeters { get; set; }
	public int DirectionDegrees { get; set; }
	public string FlashFlags { get; set; }
	public string? RawData { get; set; }
	public string Fingerprint { get; set; }
	public DateTime CreatedAtUtc { get; set; }
}
