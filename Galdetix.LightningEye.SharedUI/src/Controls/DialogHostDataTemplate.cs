/*
 * Builds a view for a view model by looking up the model's full type name in the navigation
 * registry and resolving the registered target type from the service container. The view gets the
 * view model as its DataContext. Once it is attached to the visual tree, it copies its attached
 * properties into the nearest DialogHost.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using System;
using UXDivers.Navigation.Avalonia.Helpers;
using UXDivers.Navigation.Resolution;

namespace Galdetix.LightningEye.SharedUI.Controls;

public class DialogHostDataTemplate : IDataTemplate
{
    public Control Build(object? parameter)
    {
        // A null parameter yields an empty ContentControl instead of an exception.
        if (parameter is not { } viewModel)
        {
            return new ContentControl();
        }

        var registry = ServiceLocator.Services.GetRequiredService<INavigationRegistry>();
        var type = viewModel.GetType();

        if (registry.TryGetValueForKey(
                type.FullName!,
                out INavigationResolutionInfo? result))
        {
            object? viewObject = ServiceLocator.Services.GetRequiredService(result.TargetType);

            if (viewObject is Control control)
            {
                control.DataContext = parameter;

                // Runs on every attach, so a view that is re-attached reapplies its settings; host
                // is null when the view is not inside a DialogHost.
                control.AttachedToVisualTree += (sender, e) =>
                {
                    var host = control.FindAncestorOfType<DialogHost>();
                    host?.ApplyAttachedProperties(control);
                };

                return control;
            }
        }

        // Reached both when the type is not registered and when the resolved object is not a
        // Control.
        throw new InvalidOperationException($"No view registered for {viewModel.GetType()}.");
    }

    public bool Match(object? data) => data is ObservableObject;
}
