using Avalonia;

namespace UXDivers.Navigation.Avalonia.Transitions;

public interface ITransitionContext
{
    /// <summary>
    /// The control the transitions run inside.
    /// </summary>
    Visual Host { get; }
}

public interface INavigationTransitionContext : ITransitionContext
{
    bool IsForward { get; }
}
