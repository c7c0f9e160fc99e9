/*
 * Names the four navigation sections a caller can select between.
 */
namespace Galdetix.LightningEye.ServerApp.Enums;

public enum NavItem
{
    ServerSettings,
    License,
    Notifications,
    RemoteAccess,
}
