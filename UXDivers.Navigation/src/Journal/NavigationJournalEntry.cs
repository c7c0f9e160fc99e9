/*
 * Immutable journal record holding a unique id, an optional root id that ties modals to the entry
 * they were opened from, the entry type, the resolved target and its parameters.
 */
using UXDivers.Navigation.Resolution;

namespace UXDivers.Navigation.Journal;

public class NavigationJournalEntry : INavigationJournalEntry
{
    public NavigationJournalEntry(
        string id,
        string? rootId,
        INavigationJournalEntry.EntryType type,
        INavigationResolutionInfo resolutionInfo,
        INavigationParameters? parameters)
    {
        Id = id;
        RootId = rootId;
        Type = type;
        ResolutionInfo = resolutionInfo;
        Parameters = parameters;
    }

    public string Id { get; }

    public string? RootId { get; }

    public INavigationJournalEntry.EntryType Type { get; }

    public INavigationResolutionInfo ResolutionInfo { get; }

    public INavigationParameters? Parameters { get; }
}
