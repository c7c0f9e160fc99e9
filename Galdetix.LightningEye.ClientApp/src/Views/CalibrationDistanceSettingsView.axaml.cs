/*
 * Avalonia user control whose constructor loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace Galdetix.LightningEye.ClientApp.Views;

public partial class CalibrationDistanceSettingsView : UserControl
{
    public CalibrationDistanceSettingsView()
    {
        // Must run before any named child controls are used.
        InitializeComponent();
    }
}
