/*
 * Routes dialog, loader, progress loader and toast requests to UI controls that register
 * themselves through the Register methods. Each show, update or close call throws
 * InvalidOperationException while its control is unregistered. Dialog view models are resolved
 * from the service provider and initialized before the host opens them. ShowDialogWithResult parks
 * its caller on a TaskCompletionSource kept in _tcs, and CloseDialogWithResult, CloseDialog or the
 * host's RequestClose event completes it. Only one result task is pending at a time: starting
 * another completes the previous one with null.
 */
#region Imports

using Microsoft.Extensions.DependencyInjection;
using Galdetix.LightningEye.SharedUI.Controls;
using Galdetix.LightningEye.SharedUI.Enums;
using Galdetix.LightningEye.SharedUI.ViewModels;

#endregion

namespace Galdetix.LightningEye.SharedUI.Services;

/// <summary>
/// Represents a service that manages and controls dialogs within an application.
/// </summary>
public class DialogService(IServiceProvider serviceProvider) : IDialogService, IDialogHost
{    
    #region Fields
    
    private readonly IServiceProvider _serviceProvider = serviceProvider;
    
    /// <summary>
    /// Each control field stays null until its Register call and is cleared only by Unregister with
    /// that same control.
    /// </summary>
    private DialogHost _dialogHost;
    private Loader _loader;
    private ProgressLoaderControl _progressLoaderControl;
    private ToastControl _toastHost;
    /// <summary>
    /// Pending result of the latest ShowDialogWithResult, or null when nobody waits; every closing
    /// path clears it before completing it so it is set only once.
    /// </summary>
    private TaskCompletionSource<object> _tcs;
    
    #endregion
    
    #region Dialog Methods

    /// <summary>
    /// Opens a dialog with no result task; unlike ShowDialogWithResult it checks the host before
    /// initializing and calls InitializeAsync without a parameter.
    /// </summary>
    public async Task ShowDialog<TViewModel>(DialogType type = DialogType.Dialog) where TViewModel : BaseDialogViewModel
    {
        // Create instance from DI
        var vm = _serviceProvider.GetService<TViewModel>();
        if (vm is null)
        {
            throw new InvalidOperationException($"Could not resolve ViewModel of type ({typeof(TViewModel).Name}).");
        }
        
        if (_dialogHost is null)
        {
            throw new InvalidOperationException($"Could not find Dialog Host of type (DialogHost).");
        }
        
        //Start the ViewModel.
        await vm.InitializeAsync();
        
        // Show it in the DialogHost.
        await _dialogHost.Open(vm, type);
    }
    
    public async Task CloseDialog()
    {
        if (_dialogHost is null)
        {
            throw new InvalidOperationException($"Could not find Dialog Host of type (DialogHost).");
        }
        
        // Detaches the handler so the host's own close request cannot also complete _tcs; a
        // waiting ShowDialogWithResult caller then receives null.
        _dialogHost.RequestClose -= OnCloseRequested;
        
        // Capture and clear the TCS first to avoid double-setting it
        var currentTcs = _tcs;
        _tcs = null;

        // Close the dialog
        await _dialogHost.Close();

        // Complete the task when the user closes the dialog
        currentTcs?.TrySetResult(null);
    }
    
    /// <summary>
    /// The view model is initialized with param before the host check, so a missing host throws
    /// after InitializeAsync has run. The caller awaits its own local tcs, so it gets null if the
    /// dialog closes through the host or CloseDialog, or if another ShowDialogWithResult replaces
    /// it.
    /// </summary>
    public async Task<object> ShowDialogWithResult<TViewModel>(object param = null, DialogType type = DialogType.Dialog) where TViewModel : BaseDialogViewModel
    {
        // Create instance from DI
        var vm = _serviceProvider.GetService<TViewModel>();
        if (vm is null)
        {
            throw new InvalidOperationException($"Could not resolve ViewModel of type ({typeof(TViewModel).Name}).");
        }
        
        //Start the ViewModel with its parameter.
        await vm.InitializeAsync(param);
        
        if (_dialogHost is null)
        {
            throw new InvalidOperationException($"Could not find Dialog Host of type (DialogHost).");
        }

        // Ensure we only have one active dialog result task
        var prevTcs = _tcs;
        
        // Create a new TCS for the dialog result
        var tcs = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The new source is stored before the old one is completed, so anything resuming from the
        // previous dialog already sees the new pending result; RunContinuationsAsynchronously
        // keeps such continuations from running inline here.
        _tcs = tcs;
        prevTcs?.TrySetResult(null);
        
        // Clean up any existing handler to avoid multiple subscriptions
        _dialogHost.RequestClose -= OnCloseRequested;
        // Removing first keeps at most one subscription across repeated calls; the handler also
        // removes itself on its first firing.
        _dialogHost.RequestClose += OnCloseRequested;

        // Lets start the dialog
        await _dialogHost.Open(vm, type);
        
        // Wait for the dialog result
        return await tcs.Task;
    }
    
    /// <summary>
    /// Completes the pending result with null and detaches, without calling Close on the host.
    /// </summary>
    private void OnCloseRequested(object sender, EventArgs eventArgs)
    {
        // Handle request close event
        
        if (_tcs != null)
        {
            _tcs.TrySetResult(null);
            _tcs = null;
        }
        
        _dialogHost.RequestClose -= OnCloseRequested;
    }
    
    /// <summary>
    /// Does nothing when no result is pending, even if a ShowDialog dialog is open, and the host is
    /// checked only after that. The source is completed after Close finishes, so the caller resumes
    /// with the dialog gone; for example, ConfirmationViewModel passing true makes
    /// ShowDialogWithResult return a boxed true.
    /// </summary>
    public async Task CloseDialogWithResult(object result)
    {
        var tcs = _tcs;
        if (tcs == null)
        {
            return;
        }
        
        if (_dialogHost is null)
        {
            throw new InvalidOperationException($"Could not find Dialog Host of type (DialogHost).");
        }
        _dialogHost.RequestClose -= OnCloseRequested;
        
        // Clear our TCS first so the DialogHost doesn't complete it
        _tcs = null;

        // Close the dialog
        await _dialogHost.Close();

        //now compplete the task with the result for the user
        tcs.TrySetResult(result);
    }

    /// <summary>
    /// Boxes the value and forwards it, so callers receive it as object and must cast it back.
    /// </summary>
    public Task CloseDialogWithResult<T>(T result) => CloseDialogWithResult((object?)result);
    
    #endregion

    #region Loader Methods

    /// <summary>
    /// Calls are forwarded as is; nothing pairs ShowLoader with CloseLoader, so callers close it
    /// themselves.
    /// </summary>
    public async Task ShowLoader()
    {
        if (_loader is null)
        {
            throw new InvalidOperationException($"Could not find Loader control.");
        }
        await _loader.Open();
    }

    public async Task CloseLoader()
    {
        if (_loader is null)
        {
            throw new InvalidOperationException($"Could not find Loader control.");
        }
        await _loader.Close();
    }
    
    public async Task ShowProgressLoader(string title, string message, bool showProgress = true)
    {
        if (_progressLoaderControl is null)
        {
            throw new InvalidOperationException($"Could not find ProgressLoaderControl.");
        }
        await _progressLoaderControl.Open(title, message, showProgress);
    }
    
    /// <summary>
    /// Message and progress go to the control unchecked, so the control's expected progress scale
    /// applies.
    /// </summary>
    public async Task UpdateProgressLoader(string message, double progress)
    {
        if (_progressLoaderControl is null)
        {
            throw new InvalidOperationException($"Could not find ProgressLoaderControl.");
        }
        await _progressLoaderControl.UpdateProgress(message, progress);
    }
    
    public async Task CloseProgressLoader()
    {
        if (_progressLoaderControl is null)
        {
            throw new InvalidOperationException($"Could not find ProgressLoaderControl.");
        }
        await _progressLoaderControl.Close();
    }
    
    #endregion

    #region Toast

    /// <summary>
    /// Returns once the toast is handed to the control; secondsOpen defaults to 3 and
    /// onPressedAction may be null.
    /// </summary>
    public void ShowToast(ToastType type, string message, ToastLocation location = ToastLocation.Bottom, int secondsOpen = 3, Action onPressedAction = null)
    {
        if (_toastHost is null)
        {
            throw new InvalidOperationException($"Could not find Toast Host of type (ToastControl).");
        }
        
        _toastHost.Show(type, message, location, secondsOpen, onPressedAction);
    }

    #endregion
    
    #region Registration Methods
    
    /// <summary>
    /// Last registration wins: a second host replaces the first without notice.
    /// </summary>
    public void RegisterDialogHost(DialogHost control)
    {
        ArgumentNullException.ThrowIfNull(control);
        _dialogHost = control;
    }
    
    /// <summary>
    /// Clears only when this exact control is registered, so an old host unloading after a new one
    /// registered leaves the new one in place; a pending result task is left untouched.
    /// </summary>
    public void UnregisterDialogHost(DialogHost control)
    {
        ArgumentNullException.ThrowIfNull(control);
        
        if (_dialogHost == control)
        {
            _dialogHost = null;
        }
    }

    /// <summary>
    /// Same last-wins registration and same-control unregistration as the dialog host.
    /// </summary>
    public void RegisterLoader(Loader control)
    {
        ArgumentNullException.ThrowIfNull(control);
        _loader = control;
    }
    public void UnregisterLoader(Loader control)
    {
        ArgumentNullException.ThrowIfNull(control);
        if (_loader == control)
            _loader = null;
    }
    
    /// <summary>
    /// Same registration rules as the loader, for the progress loader.
    /// </summary>
    public void RegisterProgressLoaderControl(ProgressLoaderControl control)
    {
        ArgumentNullException.ThrowIfNull(control);
        _progressLoaderControl = control;
    }
    public void UnregisterProgressLoaderControl(ProgressLoaderControl control)
    {
        ArgumentNullException.ThrowIfNull(control);
        if (_progressLoaderControl == control)
            _progressLoaderControl = null;
    }
    
    /// <summary>
    /// Same registration rules again, for the toast host used by ShowToast.
    /// </summary>
    public void RegisterToastHost(ToastControl control)
    {
        ArgumentNullException.ThrowIfNull(control);
        _toastHost = control;
    }
    public void UnregisterToastHost(ToastControl control)
    {
        ArgumentNullException.ThrowIfNull(control);
        if (_toastHost == control)
            _toastHost = null;
    }

    #endregion
}
