/*
 * Shows a hidden overlay with a title, a subtitle and an optional progress value. When it is
 * built, it resolves the dialog service and, if that service is also an IDialogHost, registers
 * itself so the host can drive it. Open, UpdateProgress and Close each run their property changes
 * on the UI thread, so callers on any thread can await them. Open and Close both reset progress to
 * zero.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Galdetix.LightningEye.SharedUI.Services;
using UXDivers.Navigation.Avalonia.Helpers;

namespace Galdetix.LightningEye.SharedUI.Controls;

public partial class ProgressLoaderControl: UserControl
{
    // Avalonia properties
    public static readonly StyledProperty<double> ProgressProperty = AvaloniaProperty.Register<ProgressLoaderControl, double>(nameof(Progress));
    /// <summary>
    /// Title and SubTitle default to an empty string, not null, so bound text shows nothing until
    /// Open sets them.
    /// </summary>
    public static readonly StyledProperty<string> TitleProperty = AvaloniaProperty.Register<ProgressLoaderControl, string>(nameof(Title), string.Empty);
    public static readonly StyledProperty<string> SubTitleProperty = AvaloniaProperty.Register<ProgressLoaderControl, string>(nameof(SubTitle), string.Empty);
    public static readonly StyledProperty<bool> ShowProgressProperty = AvaloniaProperty.Register<ProgressLoaderControl, bool>(nameof(ShowProgress));

    public double Progress
    {
        get => GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }

    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string SubTitle
    {
        get => GetValue(SubTitleProperty);
        set => SetValue(SubTitleProperty, value);
    }

    public bool ShowProgress
    {
        get => GetValue(ShowProgressProperty);
        set => SetValue(ShowProgressProperty, value);
    }
    
    public ProgressLoaderControl()
    {
        InitializeComponent();
        
        // GetRequiredService throws if no IDialogService is registered. If the service does not
        // implement IDialogHost, the control is never registered.
        if(ServiceLocator.Services.GetRequiredService<IDialogService>() is IDialogHost service)
        {
            service.RegisterProgressLoaderControl(this);
        }
        
        // The control starts hidden, and only Open makes it visible.
        IsVisible = false;
    }

    // Main methods
    public async Task Open(string title, string message, bool showProgress)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            Title = title;
            SubTitle = message;
            ShowProgress = showProgress;
            // Resetting to zero keeps a reused loader from showing the previous run's value.
            Progress = 0;
            IsVisible = true;
        });
    }

    public async Task Close()
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            IsVisible = false;
            ShowProgress = false;
            Progress = 0;
        });
    }

    public async Task UpdateProgress(string message, double progress)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            SubTitle = message;
            // The value is stored as given, with no clamping here.
            Progress = progress;
        });
    }
}
