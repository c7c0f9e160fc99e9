using Avalonia.Controls;

namespace Galdetix.LightningEye.ServerApp.Views;

/// <summary>
/// The app's frame: side navigation, the MainRegion outlet and the dialog hosts.
/// </summary>
public partial class MainView : UserControl
{
    public MainView()
    {
        InitializeComponent();
    }
}
