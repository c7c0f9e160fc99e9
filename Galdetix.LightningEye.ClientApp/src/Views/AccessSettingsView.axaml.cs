using Avalonia.Controls;

namespace Galdetix.LightningEye.ClientApp.Views;

/// <summary>
/// A class responsible for handling the interaction logic for an AccessSettingsView view.
/// </summary>
public partial class AccessSettingsView : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AccessSettingsView"/> class.
    /// </summary>
    public AccessSettingsView()
    {
        // Loads the compiled XAML, which builds the header, sensor badge and both tabs; bindings
        // resolve against the DataContext assigned elsewhere.
        InitializeComponent();
    }
}
