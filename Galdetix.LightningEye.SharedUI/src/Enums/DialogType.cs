namespace Galdetix.LightningEye.SharedUI.Enums;

/// <summary>
/// How the dialog host presents a dialog: Drawer slides in from the right, the others show centred.
/// </summary>
public enum DialogType
{
    Dialog,
    Drawer,
    Exclusive,
    MainWindow
}
