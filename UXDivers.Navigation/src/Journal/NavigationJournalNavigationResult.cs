namespace UXDivers.Navigation.Journal;

/// <param name="PreviousEntries">The back stack after the change, most recent entry first.</param>
public record NavigationJournalStateChangedEventArgs(
    INavigationJournalEntry? FromEntry,
    INavigationJournalEntry? ToEntry,
    IReadOnlyList<INavigationJournalEntry>? PreviousEntries);

/// <summary>
/// Outcome of moving the journal: the entries left and reached, why, and the parameters that travel
/// to the reached entry.
/// </summary>
public record NavigationJournalNavigationResult
{
    private NavigationJournalNavigationResult(bool succeeded, INavigationJournalEntry? from, INavigationJournalEntry? to,
        NavigationReason reason, INavigationParameters? toParameters, Exception? exception)
    {
        Succeeded = succeeded;
        From = from;
        To = to;
        Reason = reason;
        ToParameters = toParameters;
        Exception = exception;
    }

    public bool Succeeded { get; }
    public INavigationJournalEntry? From { get; }
    public INavigationJournalEntry? To { get; }
    public NavigationReason Reason { get; }
    public INavigationParameters? ToParameters { get; }
    public Exception? Exception { get; }

    public static NavigationJournalNavigationResult Success(INavigationJournalEntry? from, INavigationJournalEntry? to,
        NavigationReason reason, INavigationParameters? toParameters) => new(true, from, to, reason, toParameters, null);

    public static NavigationJournalNavigationResult Failed(Exception exception) => new(false, null, null, default, null, exception);

    public enum NavigationReason
    {
        PushRequested,
        BackRequested,
        ForwardRequested,
        ResetRequested
    }
}
