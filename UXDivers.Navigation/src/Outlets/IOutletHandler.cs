using UXDivers.Navigation.Behaviors;

namespace UXDivers.Navigation.Outlets;

/// <summary>
/// Binds a UI host to the outlet it shows; Initialize creates the outlet under the given name.
/// </summary>
public interface IOutletHandler : IBehaviorHost<IOutletHandler>, IDisposable
{
    object Target { get; }

    IOutlet? Outlet { get; }

    IObservable<OutletChangedMessage> OutletChanged { get; }

    void Initialize(string outletName);

    public record OutletChangedMessage(IOutlet? OldOutlet, IOutlet NewOutlet);
}
