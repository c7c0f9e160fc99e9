/*
 * One journal entry: its id, optional root id, default or modal type, resolution info and optional
 * parameters.
 */
using UXDivers.Navigation.Resolution;

namespace UXDivers.Navigation.Journal;

public interface INavigationJournalEntry
{
    string Id { get; }

    string? RootId { get; }

    EntryType Type { get; }

    INavigationResolutionInfo ResolutionInfo { get; }

    INavigationParameters? Parameters { get; }

    public enum EntryType
    {
        Default,
        Modal
    }
}
