using Avalonia.Controls;

namespace Galdetix.LightningEye.ClientApp.Views;

/// <summary>
/// A class responsible for handling the interaction logic for an NetworkSettingsView view.
/// </summary>
public partial class NetworkSettingsView : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="NetworkSettingsView"/> class.
    /// </summary>
    public NetworkSettingsView()
    {
        // Loads the compiled XAML; both fields are read-only and show a waiting watermark until
        // the bound view model supplies values.
        InitializeComponent();
    }
}
