/*
 * Code-behind for a login user control whose content is defined in its Avalonia markup.
 */
using System;
using Avalonia.Controls;

namespace Galdetix.LightningEye.ClientApp.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        // Builds the controls declared in the markup.
        InitializeComponent();
    }

    private void TextBlock_ActualThemeVariantChanged(object? sender, EventArgs e)
    {
    }
}
