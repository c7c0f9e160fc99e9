/*
 * Immutable record describing one navigation: its kind, its parameters, and the journal entries it
 * leaves and reaches, either of which may be null. Instances come only from the two factories
 * because the constructor is private.
 */
using UXDivers.Navigation.Journal;

namespace UXDivers.Navigation;

public record NavigationRequest
{
    private NavigationRequest(NavigationType type, INavigationParameters parameters, INavigationJournalEntry? fromEntry, INavigationJournalEntry? toEntry)
    {
        Type = type;
        Parameters = parameters;
        FromEntry = fromEntry;
        ToEntry = toEntry;
    }

    public NavigationType Type { get; }

    public INavigationParameters Parameters { get; }

    public INavigationJournalEntry? FromEntry { get; }

    public INavigationJournalEntry? ToEntry { get; }

    public static NavigationRequest Create(NavigationType type, INavigationParameters parameters, INavigationJournalEntry? fromEntry, INavigationJournalEntry? toEntry) => new(type, parameters, fromEntry, toEntry);

    /// <summary>
    /// Builds a request with no journal entries and empty parameters.
    /// </summary>
    public static NavigationRequest RevertingOnFailure() => new(NavigationType.RevertingOnFailure, new NavigationParameters(), null, null);
}
