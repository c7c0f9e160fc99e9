/*
 * Holds one server notification about a named component, with optional previous and current status
 * codes, details, creation time and read state.
 */
namespace Galdetix.LightningEye.Shared.Models;

public class ServerNotification
{
    public long Id { get; set; }

    public ServerNotificationType Type { get; set; }

    public string Component { get; set; } = string.Empty;

    public int? PreviousStatus { get; set; }

    public int? CurrentStatus { get; set; }

    public string? Details { get; set; }

    public DateTimeOffset CreatedAt { get; set; }

    public bool IsRead { get; set; }
}
