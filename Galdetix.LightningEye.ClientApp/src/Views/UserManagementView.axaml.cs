/*
 * Avalonia code-behind that loads the control's paired markup on construction and has an empty
 * theme-change handler.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Galdetix.LightningEye.ClientApp.Views;

public partial class UserManagementView : UserControl
{
    public UserManagementView() => InitializeComponent();

    private void Button_ActualThemeVariantChanged(object? sender, EventArgs e)
    {
    }
}
