namespace Galdetix.LightningEye.SharedUI.Enums;

/// <summary>
/// The kind of confirmation dialog; it picks the icon and its colour.
/// </summary>
public enum ConfirmationDialogType
{
    Info,
    Ok,
    Success,
    Warning,
    WarningWithSuccess,
    Error,
    Question,
    Logout,
    YesNo,
    SaveCancel
}
