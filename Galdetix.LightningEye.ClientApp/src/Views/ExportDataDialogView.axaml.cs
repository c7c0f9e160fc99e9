/*
 * Avalonia user-control code-behind whose constructor only builds the control from its markup.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Galdetix.LightningEye.ClientApp.Views;

public partial class ExportDataDialogView : UserControl
{
    public ExportDataDialogView()
    {
        // Runs first so the markup-defined child controls exist.
        this.InitializeComponent();
    }
}
