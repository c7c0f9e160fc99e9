/*
 * Sets the app's startup target. On desktop, the main window is obtained from the registered
 * IWindowsService, so it is tracked like any other window. On single-view platforms, the given
 * control goes through the scope registry before it becomes the main view.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.DependencyInjection;
using UXDivers.Navigation.Avalonia.Helpers;
using UXDivers.Navigation.Avalonia.Windows;

namespace UXDivers.Navigation.Avalonia;

public static class ApplicationLifetimeExtensions
{
    public static void SetupMainWindow<T>(
        this IClassicDesktopStyleApplicationLifetime desktop)
        where T : Window
    {
        var windowsService = ServiceLocator.Services
                                .GetRequiredService<IWindowsService>();
        
        // T must be registered in the container, because the service resolves it with
        // GetRequiredService.
        var window = windowsService.ProvideWindow<T>();

        desktop.MainWindow = window;
    }
    
    public static void SetupMainView<T>(
        this ISingleViewApplicationLifetime singleViewPlatform, T view)
        where T : Control
    {
        Scopes.ScopeRegistry.TryPrepareControlWithScope(view, out var scope);
        singleViewPlatform.MainView = view;
    }
}
