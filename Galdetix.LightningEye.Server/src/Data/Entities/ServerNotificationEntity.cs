/*
 * Persists one server notification about a component, with optional previous and current status
 * codes, details, creation time and a read flag.
 */
using Galdetix.LightningEye.Shared.Models;

namespace Galdetix.LightningEye.Server.Data.Entities;

public class ServerNotificationEntity
{
	public long Id { get; set; }
	public ServerNotificationType Type { get; set; }
	public string Component { get; set; } = string.Empty;
	public int? PreviousStatus { get; set; }
	public int? CurrentStatus { get; set; }
	public string? Details { get; set; }
	public DateTime CreatedAtUtc { get; set; }
	public bool IsRead { get; set; }
}
