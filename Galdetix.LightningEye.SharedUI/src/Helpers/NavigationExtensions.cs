/*
 * Extension methods over the navigation service that fill in the region, defaulting to MainRegion,
 * and limit targets to ViewModelBase types. The overloads that take one object wrap it in a
 * dictionary under the key Parameter, so the receiving side must read that key. Register ties a
 * view to a view model and can mark the view as the outlet target of a region.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Galdetix.LightningEye.SharedUI.ViewModels;
using UXDivers.Navigation;
using UXDivers.Navigation.Resolution;

namespace Galdetix.LightningEye.SharedUI.Helpers;

public static class NavigationExtensions
{
    public static Task<INavigationResult> NavigateModalAsync<T>(
        this INavigationService navigationService,
        IDictionary<string, object>? parameters = null,
        string region = "MainRegion")
        where T : ViewModelBase
    {
        return navigationService.NavigateModalAsync<T>(region, parameters);
    }

    public static Task<INavigationResult> NavigateModalAsync<T>(
        this INavigationService navigationService,
        object? parameter,
        string region = "MainRegion")
        where T : ViewModelBase
    {
        // Example: passing 42 sends { "Parameter": 42 }, and a null argument still sends the key
        // with a null value.
        var param = new Dictionary<string, object?> { { "Parameter", parameter } };

        return navigationService.NavigateModalAsync<T>(region, param);
    }

    public static Task<INavigationResult> NavigateAsync<T>(
        this INavigationService navigationService,
        IDictionary<string, object?>? parameters = null,
        string region = "MainRegion")
        where T : ViewModelBase
    {
        return navigationService.NavigateAsync<T>(region, parameters);
    }

    public static Task<INavigationResult> NavigateAsync<T>(
        this INavigationService navigationService,
        object? parameter,
        string region = "MainRegion")
        where T : ViewModelBase
    {
        var param = new Dictionary<string, object?> { { "Parameter", parameter } };

        return navigationService.NavigateAsync<T>(region, param);
    }

    public static Task<INavigationResult> NavigateBackAsync(
        this INavigationService navigationService,
        IDictionary<string, object?>? parameters = null,
        string region = "MainRegion")
    {
        // This overload offers no way to pass a cancellation token.
        return navigationService.NavigateBackAsync(region, parameters, CancellationToken.None);
    }

    public static Task<INavigationResult> NavigateAbsoluteAsync<T>(this INavigationService navigationService,
        IDictionary<string, object?>? parameters = null, string region = "MainRegion")
        where T : ViewModelBase
    {
        return navigationService.NavigateAbsoluteAsync<T>(region, parameters);
    }

    /// <summary>
    /// Registers the view under the view model's type name, with both view and view model in the
    /// service collection. The type-name key means two view models with the same simple name in
    /// different namespaces would share one key. Returns the registry builder so calls can chain.
    /// </summary>
    public static INavigationRegistryBuilder Register<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] TView,
        [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] TViewModel>(
        this INavigationRegistryBuilder builder, bool setRegionTarget = false,
        string region = "MainRegion")
    {
        IViewConfigurationBuilder<TView> b = builder.RegisterView<TView>(typeof(TViewModel).Name, registerInServiceCollection: true)
            .WithViewModel<TViewModel>(registerInServiceCollection: true);
        if (setRegionTarget)
        {
            // The view becomes the outlet target only when asked; otherwise the region argument is
            // not used.
            b.AsOutletTarget(region);
        }

        // The original builder is returned, not the view configuration builder, so the next call
        // can chain another registration.
        return builder;
    }
}
