/*
 * Avalonia user control whose content comes entirely from its paired markup.
 */
using Avalonia.Controls;

namespace Galdetix.LightningEye.ClientApp.Views;

public partial class SevereStormSettingsView : UserControl
{
    public SevereStormSettingsView()
    {
        // Builds the controls from the markup; they don't exist before this call.
        InitializeComponent();
    }
}
