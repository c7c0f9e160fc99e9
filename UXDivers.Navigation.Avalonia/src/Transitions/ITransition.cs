using Avalonia;

namespace UXDivers.Navigation.Avalonia.Transitions;

/// <summary>
/// Animates one visual into or out of view: prepared first, then driven by progress steps or by
/// StartAsync, and finally completed or reset.
/// </summary>
public interface ITransition
{
    void PrepareTarget(Visual target, ITransitionContext transitionContext);

    void ResetTarget();

    void ApplyProgress(double progress);

    Task StartAsync(double progress, CancellationToken cancellationToken);

    void Complete();
}
