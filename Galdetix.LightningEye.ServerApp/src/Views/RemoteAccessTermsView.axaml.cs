using Avalonia.Controls;

namespace Galdetix.LightningEye.ServerApp.Views;

/// <summary>
/// Dialog with the Remote Access terms; remote access is switched on only once they are accepted.
/// </summary>
public partial class RemoteAccessTermsView : UserControl
{
    public RemoteAccessTermsView()
    {
        InitializeComponent();
    }
}
