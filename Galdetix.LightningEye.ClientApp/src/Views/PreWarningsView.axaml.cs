/*
 * Avalonia user control with no logic of its own; its constructor only loads the layout from its
 * markup.
 */
using Avalonia.Controls;

namespace Galdetix.LightningEye.ClientApp.Views;

public partial class PreWarningsSettingsView : UserControl
{
    public PreWarningsSettingsView()
    {
        InitializeComponent();
    }
}
