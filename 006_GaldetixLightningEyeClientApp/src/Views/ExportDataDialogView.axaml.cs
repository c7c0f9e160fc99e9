using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Galdetix.LightningEye.ClientApp.Views;

/// <summary>
/// Code-behind only; all behavior comes from bindings to the data context.
/// </summary>
public class ExportDataDialogView : UserControl
{
    public ExportDataDialogView()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading the markup, leaving the control empty.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
