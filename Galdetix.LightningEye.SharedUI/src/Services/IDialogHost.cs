using Galdetix.LightningEye.SharedUI.Controls;

namespace Galdetix.LightningEye.SharedUI.Services;

/// <summary>
/// Lets the host controls hand themselves to the dialog service when they are created.
/// </summary>
public interface IDialogHost
{
    void RegisterDialogHost(DialogHost control);

    void RegisterLoader(Loader control);

    void RegisterProgressLoaderControl(ProgressLoaderControl control);

    void RegisterToastHost(ToastControl control);
}
