/*
 * Carries the host visual that is handed to transitions when they prepare their targets.
 */
using Avalonia;


namespace UXDivers.Navigation.Avalonia.Transitions
{
    public class TransitionContext : ITransitionContext
    {
        public TransitionContext(Visual host)
        {
            Host = host;
        }

        public Visual Host { get; }
    }
}
