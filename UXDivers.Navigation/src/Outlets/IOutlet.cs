using UXDivers.Navigation.Behaviors;
using UXDivers.Navigation.Journal;

namespace UXDivers.Navigation.Outlets;

/// <summary>
/// A named place in the UI that navigates through its own journal and shows one target at a time.
/// </summary>
public interface IOutlet : ITransitionFinished, IBehaviorHost<IOutlet>, IDisposable
{
    OutletIdentifier Identifier { get; }

    IOutletHandler Handler { get; }

    INavigationJournal Journal { get; }

    bool CanGoBack { get; }

    /// <summary>
    /// The non-modal targets, in journal order.
    /// </summary>
    ITargetCollection Targets { get; }

    ITarget? ActiveTarget { get; }

    /// <summary>
    /// The active target, or the root a modal active target was opened from.
    /// </summary>
    ITarget? CurrentTarget { get; }

    IObservable<CurrentTargetChangedEventArgs> ActiveTargetChanged { get; }

    IObservable<CurrentTargetChangedEventArgs> CurrentTargetChanged { get; }

    IObservable<NavigationMessage> NavigationMessage { get; }

    Task<INavigationResult> TryNavigateAsync(NavigationPath navigationPath, CancellationToken cancellationToken = default);

    void Clear();

    public record CurrentTargetChangedEventArgs(ITarget? OldTarget, ITarget? NewTarget);
}
