using System.Diagnostics.CodeAnalysis;

using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Galdetix.LightningEye.ClientApp.Views;

public class MainWindow : Window {
    public MainWindow() {
        InitializeComponent();
    }

    /// <summary>
    /// Parameter lets callers construct the window without loading XAML, skipping markup entirely.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true) {
        if (loadXaml) AvaloniaXamlLoader.Load(this);
    }
}
