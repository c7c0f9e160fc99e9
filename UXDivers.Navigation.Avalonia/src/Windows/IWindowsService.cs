using Avalonia.Controls;

namespace UXDivers.Navigation.Avalonia.Windows;

public interface IWindowsService
{
    /// <summary>
    /// Resolves the window from the container and tracks it until it closes.
    /// </summary>
    T ProvideWindow<T>() where T : Window;
}
