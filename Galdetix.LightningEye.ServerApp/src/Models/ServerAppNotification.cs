/*
 * Immutable notification record with type, severity, text, creation time and read flag. Its string
 * members default to empty rather than null.
 */
using System;

namespace Galdetix.LightningEye.ServerApp.Models;

public record ServerAppNotification
{
    public string Id { get; init; } = string.Empty;
    public ServerAppNotificationType Type { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public DateTimeOffset CreatedAt { get; init; }
    public bool IsRead { get; init; }
    public NotificationSeverity Severity { get; init; }
}
