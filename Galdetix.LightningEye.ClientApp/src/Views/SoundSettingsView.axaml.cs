/*
 * Avalonia user control with no logic beyond loading its markup layout.
 */
using Avalonia.Controls;

namespace Galdetix.LightningEye.ClientApp.Views;

public partial class SoundSettingsView : UserControl
{
    public SoundSettingsView()
    {
        // Without this call the control shows none of its markup content.
        this.InitializeComponent();
    }
}
