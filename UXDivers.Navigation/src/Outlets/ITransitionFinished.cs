/*
 * Declares a callback for when a transition has finished.
 */
namespace UXDivers.Navigation.Outlets;
public interface ITransitionFinished
{
    void OnTransitionFinished();
}
