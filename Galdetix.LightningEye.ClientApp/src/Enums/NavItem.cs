/*
 * The five navigation targets that the Navigated event carries.
 */
namespace Galdetix.LightningEye.ClientApp.Enums;

public enum NavItem
{
    Home,
    LightningSettings,
    SensorSettings,
    AccessSettings,
    UserSettings
}
