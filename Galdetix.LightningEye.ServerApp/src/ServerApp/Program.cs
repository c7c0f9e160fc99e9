/*
 * Entry point that configures Avalonia to run App with platform detection, the shared UI font
 * collection and trace logging, and then starts it with a classic desktop lifetime, so App takes
 * its MainWindow branch.
 */
using Avalonia;
using Avalonia.Media;
using System;
using System.IO.Ports;
using Galdetix.LightningEye.ServerApp;
using Galdetix.LightningEye.Shared.Models;
using Galdetix.LightningEye.SharedUI;

namespace ServerApp;

internal sealed class Program
{
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp()
        .StartWithClassicDesktopLifetime(args);

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .ConfigureFonts(fontManager =>
            {
                fontManager.AddFontCollection(new SharedUIFontCollection());
            })
            .LogToTrace();
}
