/*
 * Avalonia user control code-behind; the constructor builds the control's content from its paired
 * markup.
 */
using Avalonia.Controls;

namespace Galdetix.LightningEye.ClientApp.Views;

public partial class MainView : UserControl
{
    public MainView()
    {
        // Loads the markup-defined visual tree into this control.
        InitializeComponent();
    }

    private void StackPanel_ActualThemeVariantChanged(object? sender, System.EventArgs e)
    {
        
    }
}
