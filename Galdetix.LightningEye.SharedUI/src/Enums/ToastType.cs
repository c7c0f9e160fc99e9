namespace Galdetix.LightningEye.SharedUI.Enums;

public enum ToastType
{
    Info,
    Success,
    Error,
    ConfigChange
}
