using Avalonia;

namespace UXDivers.Navigation.Avalonia.Transitions;

/// <summary>
/// Runs the appearing and disappearing transitions of one navigation together.
/// </summary>
public interface ITransitionManager
{
    bool IsTransitioning { get; }

    event EventHandler? TransitionCompleted;

    bool InitializeTransition(Visual? from, Visual? to, ITransitionContext transitionContext);

    bool UpdateTransition(double progress);

    Task<bool> AnimateTransition(double startProgress = 0);

    bool CommitTransition();

    bool AbortTransition();
}
