using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Galdetix.LightningEye.ServerApp.Views;

/// <summary>
/// Relay access settings view.
/// </summary>
public partial class RemoteAccessView : UserControl {
    /// <summary>
    /// Create a new relay view.
    /// </summary>
    public RemoteAccessView() {
        InitializeComponent();
    }
}
