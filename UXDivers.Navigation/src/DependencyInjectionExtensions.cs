using Microsoft.Extensions.DependencyInjection;
using UXDivers.Navigation.Behaviors;
using UXDivers.Navigation.Outlets;
using UXDivers.Navigation.Resolution;

namespace UXDivers.Navigation;

public static class DependencyInjectionExtensions
{
    /// <summary>
    /// Not an extension method, so it does not clash with the platform AddNavigation that wraps it.
    /// The registry is built here, after configure has registered every view and view model.
    /// </summary>
    public static IServiceCollection AddNavigation(IServiceCollection services, Action<INavigationBuilder> configure)
    {
        var builder = new NavigationBuilder(services);
        configure(builder);

        services.AddSingleton(builder.BuildRegistry());
        services.AddSingleton<IBehaviorRegistry<IOutlet>>(builder.OutletBehaviors);
        services.AddSingleton<IBehaviorRegistry<IOutletHandler>>(builder.OutletHandlerBehaviors);
        services.AddSingleton<IBehaviorRegistry<ITargetPresenter>>(builder.TargetPresenterBehaviors);
        services.AddSingleton<IOutletHandlerRegistry>(builder.CreateOutletHandlerRegistry);
        services.AddSingleton<ITargetPresenterProvider>(builder.CreateTargetPresenterProvider);
        services.AddSingleton<IOutletHandlerManager, OutletHandlerManager>();
        services.AddSingleton<IOutletManager>(sp =>
            new OutletManager(sp, builder.OutletBehaviors, builder.DefaultOutlet, builder.OutletReadyActions));
        services.AddSingleton<INavigationService, NavigationService>();

        return services;
    }
}
