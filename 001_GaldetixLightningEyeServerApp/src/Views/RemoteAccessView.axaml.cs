using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Galdetix.LightningEye.ServerApp.Views;

/// <summary>
/// Relay access settings view.
/// </summary>
public class RemoteAccessView : UserControl {
    /// <summary>
    /// Create a new relay view.
    /// </summary>
    public RemoteAccessView() {
        InitializeComponent();
    }

    /// <summary>
    /// InitializeComponent
    /// </summary>
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.6.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true) {
        if (loadXaml) AvaloniaXamlLoader.Load(this);
    }
}
