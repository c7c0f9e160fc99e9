/*
 * Avalonia user control whose constructor loads its layout from the paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;


namespace Galdetix.LightningEye.ClientApp.Views;

public partial class ApplicationSettingsView : UserControl
{
    public ApplicationSettingsView()
    {
        this.InitializeComponent();
    }
}
