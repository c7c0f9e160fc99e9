/*
 * Settings are stored as the configuration calls arrive, in three ways. The default outlet, ready
 * actions and behavior types are kept directly. View setup goes straight to the wrapped registry
 * builder. Handler and presenter registrations are queued as delegates. BuildRegistry and the two
 * Create methods turn the settings into working objects. Each Create call builds a fresh registry
 * or provider on the given service provider and replays the queued delegates into it in
 * registration order, so it can be called more than once.
 */
using Microsoft.Extensions.DependencyInjection;
using UXDivers.Navigation.Behaviors;
using UXDivers.Navigation.Outlets;
using UXDivers.Navigation.Resolution;

namespace UXDivers.Navigation;

/// <summary>
/// Records the configuration; handler and presenter registrations wait for the service provider,
/// which their registries need.
/// </summary>
internal class NavigationBuilder : INavigationBuilder
{
    private readonly NavigationRegistryBuilder _registryBuilder;
    /// <summary>
    /// A later Register call reaches only registries created after it, because each Create call
    /// replays the list as it stands then.
    /// </summary>
    private readonly List<Action<OutletHandlerRegistry>> _outletHandlers = [];
    private readonly List<Action<TargetPresenterProvider>> _targetPresenters = [];

    public NavigationBuilder(IServiceCollection services)
    {
        _registryBuilder = new NavigationRegistryBuilder(services);
    }

    /// <summary>
    /// Stays empty until WithDefaultOutlet is called; a second call replaces the first name.
    /// </summary>
    public string DefaultOutlet { get; private set; } = string.Empty;

    public Dictionary<string, Action<OutletIdentifier, IServiceProvider>> OutletReadyActions { get; } = [];

    public BehaviorRegistry<IOutlet> OutletBehaviors { get; } = new();

    public BehaviorRegistry<IOutletHandler> OutletHandlerBehaviors { get; } = new();

    public BehaviorRegistry<ITargetPresenter> TargetPresenterBehaviors { get; } = new();

    public void WithDefaultOutlet(string outletName) => DefaultOutlet = outletName;

    /// <summary>
    /// Keyed by outlet name, so a second action for the same outlet replaces the first rather than
    /// adding to it.
    /// </summary>
    public void RegisterOutletReadyAction(string outletName, Action<OutletIdentifier, IServiceProvider> action)
        => OutletReadyActions[outletName] = action;

    public void WithNavigationRegistry(Action<INavigationRegistryBuilder> configure) => configure(_registryBuilder);

    public void RegisterOutletHandler<TControl, THandler>() where THandler : class, IOutletHandler
        => _outletHandlers.Add(registry => registry.Register<TControl, THandler>());

    /// <summary>
    /// The content type is the key. The presenter is made by ActivatorUtilities from the provider
    /// passed to the factory, so TPresenter itself need not be registered as a service.
    /// </summary>
    public void RegisterTargetPresenter<TContent, TPresenter>(Func<TargetPresenterValidationContext, bool>? validation = null)
        where TPresenter : ITargetPresenter
        => _targetPresenters.Add(provider => provider.RegisterValue(typeof(TContent),
            sp => ActivatorUtilities.CreateInstance<TPresenter>(sp), validation));

    public void RegisterOutletBehavior<TBehavior>(string key) where TBehavior : IBehavior<IOutlet>
        => OutletBehaviors.Register(key, typeof(TBehavior));

    public void RegisterOutletHandlerBehavior<TBehavior>(string key) where TBehavior : IBehavior<IOutletHandler>
        => OutletHandlerBehaviors.Register(key, typeof(TBehavior));

    public void RegisterTargetPresenterBehavior<TBehavior>(string key) where TBehavior : IBehavior<ITargetPresenter>
        => TargetPresenterBehaviors.Register(key, typeof(TBehavior));

    public INavigationRegistry BuildRegistry() => _registryBuilder.Build();

    public OutletHandlerRegistry CreateOutletHandlerRegistry(IServiceProvider serviceProvider)
    {
        var registry = new OutletHandlerRegistry(serviceProvider);
        _outletHandlers.ForEach(register => register(registry));
        return registry;
    }

    public TargetPresenterProvider CreateTargetPresenterProvider(IServiceProvider serviceProvider)
    {
        var provider = new TargetPresenterProvider(serviceProvider);
        _targetPresenters.ForEach(register => register(provider));
        return provider;
    }
}
