/*
 * Avalonia user control whose constructor only loads its XAML layout.
 */
using Avalonia;
using Avalonia.Controls;

namespace Galdetix.LightningEye.ClientApp.Views;

public partial class OperationalModeSettingsView : UserControl
{
    public OperationalModeSettingsView()
    {
        // Builds the child controls declared in the paired markup.
        InitializeComponent();
    }
}
