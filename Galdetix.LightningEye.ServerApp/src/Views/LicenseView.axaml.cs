using Avalonia.Controls;

namespace Galdetix.LightningEye.ServerApp.Views;

/// <summary>
/// License view.
/// </summary>
public partial class LicenseView : UserControl
{
    /// <summary>
    /// Default constructor.
    /// </summary>
    public LicenseView()
    {
        // Loads the compiled XAML tree; the bindings expect a LicenseViewModel DataContext.
        InitializeComponent();
    }
}
