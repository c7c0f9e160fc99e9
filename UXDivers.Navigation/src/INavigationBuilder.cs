using UXDivers.Navigation.Behaviors;
using UXDivers.Navigation.Outlets;
using UXDivers.Navigation.Resolution;

namespace UXDivers.Navigation;

/// <summary>
/// Configures navigation inside AddNavigation: outlets, the views and view models that can be
/// navigated to, and the handlers, presenters and behaviors that put them on screen.
/// </summary>
public interface INavigationBuilder
{
    void WithDefaultOutlet(string outletName);

    /// <summary>
    /// Runs the action each time an outlet with this name is added.
    /// </summary>
    void RegisterOutletReadyAction(string outletName, Action<OutletIdentifier, IServiceProvider> action);

    void WithNavigationRegistry(Action<INavigationRegistryBuilder> configure);

    void RegisterOutletHandler<TControl, THandler>() where THandler : class, IOutletHandler;

    /// <summary>
    /// Presenters are tried in registration order; the first whose content type matches and whose
    /// validation passes is used.
    /// </summary>
    void RegisterTargetPresenter<TContent, TPresenter>(Func<TargetPresenterValidationContext, bool>? validation = null)
        where TPresenter : ITargetPresenter;

    void RegisterOutletBehavior<TBehavior>(string key) where TBehavior : IBehavior<IOutlet>;

    void RegisterOutletHandlerBehavior<TBehavior>(string key) where TBehavior : IBehavior<IOutletHandler>;

    void RegisterTargetPresenterBehavior<TBehavior>(string key) where TBehavior : IBehavior<ITargetPresenter>;
}
