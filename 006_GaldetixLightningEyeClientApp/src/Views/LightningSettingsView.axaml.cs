using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Galdetix.LightningEye.SharedUI.Transitions;
using UXDivers.Navigation.Avalonia.Controls;

namespace Galdetix.LightningEye.ClientApp.Views;

/// <summary>
/// Markup and bindings come from the paired axaml file.
/// </summary>
public class LightningSettingsView : UserControl
{
    public LightningSettingsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading the XAML, leaving the control without its markup-defined
    /// content.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
