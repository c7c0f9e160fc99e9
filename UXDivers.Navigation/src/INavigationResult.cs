/*
 * Outcome of a navigation: whether it succeeded, why it failed, and any exception thrown.
 */
namespace UXDivers.Navigation;

public interface INavigationResult
{
    bool Succeeded { get; }
    NavigationResultFailureReason FailureReason { get; }
    Exception? Exception { get; }
}

public enum NavigationResultFailureReason
{
    None,
    NavigationFailed,
    NavigationCanceled,
    ExceptionThrown
}
