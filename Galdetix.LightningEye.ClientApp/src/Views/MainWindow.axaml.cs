/*
 * Defines the main application window, whose constructor loads its layout from markup.
 */
using System.Diagnostics.CodeAnalysis;

using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Galdetix.LightningEye.ClientApp.Views;

public partial class MainWindow : Window {
    public MainWindow() {
        InitializeComponent();
    }
}
