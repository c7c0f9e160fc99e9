/*
 * Creates, shows and tracks open windows. ProvideWindow resolves a window type from the container,
 * prepares it with the scope registry and starts tracking it. ShowWindowAsync tracks any window
 * not already tracked, then shows it. A window stops being tracked when it closes, and disposal
 * closes every window still tracked.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.DependencyInjection;

namespace UXDivers.Navigation.Avalonia.Windows;

public class WindowsService : DisposableObject, IWindowsService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly List<Window> _windows;
    
    public WindowsService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        _windows = [];
    }
        
    /// <summary>
    /// Read-only wrapper over the live list: callers see later additions and removals but cannot
    /// change the list.
    /// </summary>
    public ICollection<Window> Windows => _windows.AsReadOnly();
    
    public T ProvideWindow<T>()
        where T: Window
    {
        var window = (T)_serviceProvider.GetRequiredService(typeof(T));
        
        if (window != null)
        {
            Scopes.ScopeRegistry.TryPrepareControlWithScope(window, out var scope);
            _windows.Add(window);
            window.Closed += OnWindowClosed;
        }
        
        return window;
    }

    public Task<bool> ShowWindowAsync(Window window)
    {
        try
        {
            if (!_windows.Contains(window))
            {
                _windows.Add(window);
                window.Closed += OnWindowClosed;
            }            
            
            window.Show();

            return Task.FromResult(true);
        }
        catch
        {
            return Task.FromResult(false);
        }
    }
	
	protected override void DisposeManagedResources()
	{		
        // Iterates a copy and detaches the handler before each Close. This way Close neither
        // changes the list being enumerated nor calls OnWindowClosed.
        foreach (var window in _windows.ToList())
        {
            window.Closed -= OnWindowClosed;

            window.Close();
        }
        
        _windows.Clear();
        
        base.DisposeManagedResources();
	}
	
    private void OnWindowClosed(object? sender, EventArgs e)
    {
        if (sender is Window window)
        {
            window.Closed -= OnWindowClosed;
            _windows.Remove(window);
        }
    }
}
