/*
 * Registers the Avalonia navigation layer on a service collection. It adds an Avalonia dispatcher
 * unless one is already registered, then the target presenter factory. It then runs the core
 * navigation setup, with Avalonia outlet handler behaviors, outlet behaviors, target presenter
 * behaviors, target presenters and outlet handlers added before the caller's own configuration. A
 * separate method points the library's internal logging at the logger factory found in the
 * container.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using UXDivers.Navigation.Avalonia.Behaviors;
using UXDivers.Navigation.Avalonia.Controls;
using UXDivers.Navigation.Avalonia.Handlers;
using UXDivers.Navigation.Avalonia.Helpers;
using UXDivers.Navigation.Avalonia.Logging;
using UXDivers.Navigation.Journal;
using UXDivers.Navigation.Logging;
using UXDivers.Navigation.Outlets;
using UXDivers.Navigation.Outlets.Behaviors;
using UXDivers.Navigation.Threading;
using UXDivers.Navigation;

namespace UXDivers.Navigation.Avalonia;

public static partial class DependencyInjectionExtensions
{
    public static IServiceCollection AddNavigation(
        this IServiceCollection services,
        Action<INavigationBuilder> configure)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configure);

        // TryAdd keeps a dispatcher the caller registered earlier, while the presenter factory on
        // the next line uses plain AddSingleton and is added regardless.
        services.TryAddSingleton<IDispatcher, AvaloniaDispatcher>();
        services.AddSingleton<ITargetPresenterFactory, TargetPresenterFactory>();

        // The fully qualified name calls the core library's method of the same name instead of
        // recursing into this overload.
        global::UXDivers.Navigation.DependencyInjectionExtensions.AddNavigation(services, builder =>
        {
            ConfigureOutletHandlerBehaviors(builder);

            ConfigureOutletBehaviors(builder);

            ConfigureTargetPresenterBehaviors(builder);

            ConfigureTargetPresenters(builder);
            
            ConfigureOutletHandlers(builder);

            // The caller's delegate runs last, after the Avalonia registrations are already on the
            // builder.
            configure(builder);
        });


        return services;
    }

    public static IServiceCollection AddNavigationLogging(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // This builds a separate, temporary provider from the registrations made so far, so a
        // logger factory registered after this call is not seen.
        var serviceProvider = services.BuildServiceProvider();
        var loggerFactory = serviceProvider.GetService<ILoggerFactory>();

        // Without a logger factory in the container, InternalLog is left as it was.
        if (loggerFactory != null)
        {
            var microsoftLoggerFactory = new MicrosoftLoggerFactory(loggerFactory);
            InternalLog.SetFactory(microsoftLoggerFactory);
        }

        return services;
    }

    private static void ConfigureOutletHandlerBehaviors(INavigationBuilder builder)
    {
        builder.RegisterOutletHandlerBehavior<DelayedOutletRegisterBehavior>("DelayedOutletRegisterBehavior");
        builder.RegisterOutletHandlerBehavior<SetOutletIdentifierBehavior>("SetOutletIdentifierBehavior");
        builder.RegisterOutletHandlerBehavior<UpdateNavigationBarBehavior>("UpdateNavigationBarBehavior");
    }

    private static void ConfigureOutletBehaviors(INavigationBuilder builder)
    {
        builder.RegisterOutletBehavior<NavigateToTargetOutletBehavior>("NavigateToTargetOutletBehavior");
    }

    private static void ConfigureTargetPresenterBehaviors(INavigationBuilder builder)
    {
        builder.RegisterTargetPresenterBehavior<UpdateScopeTargetPresenterBehavior>("UpdateScopeTargetPresenterBehavior");
    }

    private static void ConfigureTargetPresenters(INavigationBuilder builder)
    {
        // Each presenter is registered with a condition: modal journal entries, then default
        // entries in a Shell outlet, and finally DefaultTargetPresenter with no condition.
        builder.RegisterTargetPresenter<global::Avalonia.Visual, ModalTargetPresenter>(
            context => context.JournalEntry.Type == INavigationJournalEntry.EntryType.Modal);

        builder.RegisterTargetPresenter<global::Avalonia.Visual, ShellTargetPresenter>(
            context => context.Outlet.Handler is ShellOutletHandler && 
                       context.JournalEntry.Type == INavigationJournalEntry.EntryType.Default);

        builder.RegisterTargetPresenter<global::Avalonia.Visual, DefaultTargetPresenter>();
    }

    private static void ConfigureOutletHandlers(INavigationBuilder builder)
    {
        builder.RegisterOutletHandler<global::Avalonia.Controls.ContentControl, ContentControlOutletHandler>();
        builder.RegisterOutletHandler<Shell, ShellOutletHandler>();
    }
}
