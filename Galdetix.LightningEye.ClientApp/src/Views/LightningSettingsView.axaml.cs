/*
 * Code-behind for a user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Galdetix.LightningEye.SharedUI.Transitions;
using UXDivers.Navigation.Avalonia.Controls;

namespace Galdetix.LightningEye.ClientApp.Views;

public partial class LightningSettingsView : UserControl
{
    public LightningSettingsView()
    {
        // Loads the paired XAML markup; without it the control shows no content.
        InitializeComponent();
    }
}
