/*
 * Immutable outcome of a navigation, with a factory for each case. Success leaves the reason at
 * None and the exception null, while Canceled, Failed and ExceptionThrown set Succeeded to false
 * with their own reason.
 */
namespace UXDivers.Navigation;

public class NavigationResult : INavigationResult
{
    public NavigationResult(bool succeeded, NavigationResultFailureReason failureReason = NavigationResultFailureReason.None, Exception? exception = null)
    {
        Succeeded = succeeded;
        FailureReason = failureReason;
        Exception = exception;
    }

    public bool Succeeded { get; }
    public NavigationResultFailureReason FailureReason { get; }  
    public Exception? Exception { get; }

    public static NavigationResult Success() => new NavigationResult(true);
    public static NavigationResult Failure(NavigationResultFailureReason reason, Exception? exception = null) => new NavigationResult(false, reason, exception);
    public static NavigationResult Canceled() => new NavigationResult(false, NavigationResultFailureReason.NavigationCanceled);
    /// <summary>
    /// Unlike ExceptionThrown, the exception is optional here; NavigationService passes one
    /// describing a blank outlet name or an outlet that was not found.
    /// </summary>
    public static NavigationResult Failed(Exception? exception = null) => new NavigationResult(false, NavigationResultFailureReason.NavigationFailed, exception);
    public static NavigationResult ExceptionThrown(Exception exception) => new (false, NavigationResultFailureReason.ExceptionThrown, exception); 
}
