/*
 * A user control that registers itself with the dialog service as the loader and starts hidden.
 * Open and Close only toggle IsVisible, and both return tasks that are already complete.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Galdetix.LightningEye.SharedUI.Services;
using System;
using System.Threading.Tasks;
using UXDivers.Navigation.Avalonia.Helpers;

namespace Galdetix.LightningEye.SharedUI.Controls;

public class Loader : UserControl
{
    /// <summary>
    /// Registers only when the dialog service also implements IDialogHost.
    /// </summary>
    public Loader()
    {
        (ServiceLocator.Services.GetRequiredService<IDialogService>() as IDialogHost)?.RegisterLoader(this);

        IsVisible = false;
    }

    public async Task Open()
    {
        IsVisible = true;
        // Keeps the async signature while completing synchronously.
        await Task.CompletedTask;
    }

    public async Task Close()
    {
        IsVisible = false;
        await Task.CompletedTask;
    }
}
