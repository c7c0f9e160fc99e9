namespace Galdetix.LightningEye.SharedUI.Enums;

public enum ToastLocation
{
    Top,
    Bottom
}
