namespace Galdetix.LightningEye.ClientApp.Enums;

/// <summary>
/// On/off choice of the application settings (jump to front, start on start-up).
/// </summary>
public enum ApplicationBehavior
{
    Enabled,
    Disabled
}
