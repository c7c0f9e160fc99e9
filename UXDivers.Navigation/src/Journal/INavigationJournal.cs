using System.Collections.Specialized;

namespace UXDivers.Navigation.Journal;

/// <summary>
/// Back and forward history of one outlet.
/// </summary>
public interface INavigationJournal
{
    bool CanGoBack { get; }

    INavigationJournalEntry? CurrentEntry { get; }

    /// <summary>
    /// Every entry held in the history, raising changes as entries come and go.
    /// </summary>
    INavigationJournalEntryCollection Entries { get; }

    IObservable<NavigationJournalStateChangedEventArgs> StateChanged { get; }

    void Clear();

    void ClearReleasedEntries();
}

public interface INavigationJournalEntryCollection : IReadOnlyList<INavigationJournalEntry>, INotifyCollectionChanged
{
}
