/*
 * Avalonia user control whose constructor only builds its markup-defined content.
 */
using Avalonia.Controls;

namespace Galdetix.LightningEye.ClientApp.Views;

public partial class SensorSettingsView : UserControl
{
    public SensorSettingsView()
    {
        // Must run before any of the control's named children are used.
        InitializeComponent();
    }
}
