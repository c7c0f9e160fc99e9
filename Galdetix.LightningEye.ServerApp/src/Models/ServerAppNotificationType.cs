/*
 * Two enums classifying a notification's source and its severity level.
 */
namespace Galdetix.LightningEye.ServerApp.Models;

public enum ServerAppNotificationType
{
    License,
    ServerHealth,
}

public enum NotificationSeverity
{
    Info,
    Warning,
    Error,
}
