/*
 * Stores one sensor broadcast with its alert level, three flag sets, an EFieldData value, flash
 * count and index, the raw payload and the flashes linked to it.
 */
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.Server.Data.Entities;

public class BroadcastEntity
{
	public long Id { get; set; }
	public string SensorId { get; set; }
	public DateTime CurrentSensorDateTimeUtc { get; set; }
	public AlertLevel AlertLevel { get; set; }
	public ActiveFlags ActiveFlags { get; set; }
	public SystemLevelStatusFlags SystemLevelStatusFlags { get; set; }
	public RelayStatusFlags RelayStatusFlags { get; set; }
	public int EFieldData { get; set; }
	public int FlashCount { get; set; }
	public int FlashIndex { get; set; }
	public string RawData { get; set; }
	public DateTime CreatedAtUtc { get; set; }
	/// <summary>
	/// Starts as an empty list, so new broadcasts can add flashes without a null check.
	/// </summary>
	public List<FlashEntity> Flashes { get; set; } = new List<FlashEntity>();
}
