/*
 * Immutable snapshot of one navigation step. It records which stage it reports (starting,
 * completed, aborted or failed), the kind of navigation, the journal entries and targets active
 * before and after the step, and every target present. The constructor only stores its arguments.
 * The activated and previous entries and targets may be null, while the target collection is kept
 * exactly as passed.
 */
using System.Collections.Generic;
using UXDivers.Navigation.Journal;
using UXDivers.Navigation.Outlets;

namespace UXDivers.Navigation.Outlets;

public record NavigationMessage
{
    public NavigationMessage(NavigationMessageType type, NavigationType navigationType,
        INavigationJournalEntry? activatedEntry, INavigationJournalEntry? previousActivatedEntry, ITarget? activatedViewHost,
        ITarget? previousActivatedViewHost, IReadOnlyCollection<ITarget> allTargets)
    {
        Type = type;
        NavigationType = navigationType;
        ActivatedEntry = activatedEntry;
        PreviousActivatedEntry = previousActivatedEntry;
        ActivatedViewHost = activatedViewHost;
        PreviousActivatedViewHost = previousActivatedViewHost;
        AllViews = allTargets;
    }

    public NavigationMessageType Type { get; }
    public NavigationType NavigationType { get; }
    public INavigationJournalEntry? ActivatedEntry { get; }
    public INavigationJournalEntry? PreviousActivatedEntry { get; }
    public ITarget? ActivatedViewHost { get; }
    public ITarget? PreviousActivatedViewHost { get; }
    /// <summary>
    /// Holds the collection passed in as allTargets, exposed under a different name.
    /// </summary>
    public IReadOnlyCollection<ITarget> AllViews { get; }

    public enum NavigationMessageType
    {
        Navigating,
        NavigationOccurred,
        NavigationAborted,
        NavigationFailed
    }
}
