/*
 * Avalonia user control whose constructor loads its layout from the paired AXAML markup.
 */
using Avalonia.Controls;

namespace Galdetix.LightningEye.ClientApp.Views;

public partial class RelaySettingsView : UserControl
{
    public RelaySettingsView()
    {
        InitializeComponent();
    }
}
