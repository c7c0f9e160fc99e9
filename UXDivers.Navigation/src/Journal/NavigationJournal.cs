/*
 * Keeps a browser-style navigation history: a back stack, a current entry and a forward stack,
 * with an observable collection of the entries they hold. TryNavigateAsync first turns a
 * navigation path into reset, push and pop operations, simulating the stacks to work out each new
 * entry's root id. Only then does it run those operations against the real state inside the given
 * transaction, with a snapshot restore as the undo step. State is guarded by one lock, and each
 * completed navigation or restore publishes the from and to entries and the back stack on
 * StateChanged.
 */
using System.Collections.ObjectModel;
using System.Linq;
using UXDivers.Navigation.Observables;
using UXDivers.Navigation.Resolution;

namespace UXDivers.Navigation.Journal;

/// <summary>
///     Implementation of navigation journal using journal-based navigation.
///     Each operation manipulates the back and forward stacks directly.
/// </summary>
public class NavigationJournal : DisposableObject, INavigationJournal
{
    /// <summary>
    /// Looks up the target name of each push segment; a name it doesn't know makes parsing throw.
    /// </summary>
    private readonly INavigationRegistry _navigationRegistry;

    /// <summary>
    /// Guards the two stacks, the current entry and the entries collection; nested lock blocks in
    /// helpers such as UpdateEntriesCollection re-enter it on the same thread, since Monitor locks
    /// are re-entrant.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Entries left behind by pushes; the top is the most recent, and a pop makes it current again.
    /// </summary>
    private readonly Stack<INavigationJournalEntry> _backStack = new();
    /// <summary>
    /// Entries left by pops, kept so the journal still holds them; any push discards the whole
    /// stack.
    /// </summary>
    private readonly Stack<INavigationJournalEntry> _forwardStack = new();

    /// <summary>
    /// Observable mirror of what the stacks and the current slot hold, updated through
    /// UpdateEntriesCollection as each operation moves entries in or out.
    /// </summary>
    private readonly NavigationJournalEntryCollection _entries = new();

    /// <summary>
    /// Null before the first push and after Clear or a reset; a push with no current entry adds
    /// nothing to the back stack.
    /// </summary>
    private INavigationJournalEntry? _currentEntry;
    /// <summary>
    /// Published after each navigation and after each snapshot restore.
    /// </summary>
    private readonly Subject<NavigationJournalStateChangedEventArgs> _stateChanged = new();

    public NavigationJournal(INavigationRegistry navigationRegistry)
    {
        _navigationRegistry = navigationRegistry ?? throw new ArgumentNullException(nameof(navigationRegistry));
    }

    public IObservable<NavigationJournalStateChangedEventArgs> StateChanged => _stateChanged;

    #region INavigationJournal Implementation

    public bool CanGoBack
    {
        get
        {
            ThrowIfDisposed();
            lock (_lock)
            {
                return _backStack.Count > 0;
            }
        }
    }

    public INavigationJournalEntry? CurrentEntry
    {
        get
        {
            ThrowIfDisposed();
            lock (_lock)
            {
                return _currentEntry;
            }
        }
    }

    public INavigationJournalEntryCollection Entries
    {
        get
        {
            ThrowIfDisposed();
            lock (_lock)
            {
                // The live collection instance is returned, so later changes show up in it; the
                // lock only covers reading the reference.
                return _entries;
            }
        }
    }

    /// <summary>
    /// Empties everything without publishing on StateChanged; the entries collection raises its own
    /// change notification when cleared.
    /// </summary>
    public void Clear()
    {
        ThrowIfDisposed();
        lock (_lock)
        {
            _backStack.Clear();
            _forwardStack.Clear();
            _currentEntry = null;

            _entries.Clear();
        }
    }

    /// <summary>
    /// Drops every forward-stack entry, as a push would, and removes them from Entries; the back
    /// stack and current entry stay as they are, and nothing is published on StateChanged.
    /// </summary>
    public void ClearReleasedEntries()
    {
        var removedEntries = new List<INavigationJournalEntry>();
        while (_forwardStack.Count > 0)
            removedEntries.Add(_forwardStack.Pop());

        UpdateEntriesCollection(removedEntries, []);
    }

    #endregion

    #region IInternalNavigationJournal Implementation

    /// <summary>
    /// A null or empty path comes back as a failed result rather than an exception, but a null
    /// transaction throws, and the exceptions ParseOperations raises for a missing or unregistered
    /// target name also leave this method directly. Parsing, execution and notification all run
    /// under the lock, and the returned task is already completed.
    /// </summary>
    internal Task<NavigationJournalNavigationResult> TryNavigateAsync(
        NavigationPath navigationPath,
        Transaction transaction,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(transaction);

        if (navigationPath == null || navigationPath.Empty())
        {
            return Task.FromResult(
                NavigationJournalNavigationResult.Failed(new ArgumentNullException(
                    nameof(navigationPath),
                    "Navigation path cannot be null or empty.")));
        }

        lock (_lock)
        {
            // Create a snapshot of the current state
            var snapshot = CreateSnapshot();
            // Parsing happens before any operation runs, so an unknown target fails the call with
            // the journal untouched.
            var operations = ParseOperations(navigationPath);

            // Captured before the operations run, so the result and the event report where
            // navigation started.
            var fromEntry = _currentEntry;
            transaction.Do(() =>
            {
                foreach (var operation in operations)
                {
                    // Operations run in order against the live stacks; the first failed result's
                    // exception is thrown so the transaction sees a failure and later operations
                    // don't run.
                    var result = operation.Execute(this);
                    if (!result.Succeeded)
                    {
                        throw result.Exception!;
                    }
                }
            }, () =>
            {
                // Restore the snapshot if the transaction fails
                RestoreSnapshot(snapshot);
            });

            // Stack.ToArray yields the back stack top first, so the most recent previous entry is
            // at index 0.
            NotifyStateChanged(fromEntry, _currentEntry, _backStack.ToArray());
            return Task.FromResult(NavigationJournalNavigationResult.Success(fromEntry, _currentEntry,
                DetermineNavigationReason(operations), GetToParameters(operations)));
        }
    }

    /// <summary>
    /// A reset anywhere wins; otherwise the last operation decides. For example, a relative path of
    /// back then A parses to Pop, Push and gives PushRequested, while A then back gives
    /// BackRequested.
    /// </summary>
    private static NavigationJournalNavigationResult.NavigationReason DetermineNavigationReason(
        Operation[] operations)
    {
        if (operations.Any(op => op is ResetOperation))
            return NavigationJournalNavigationResult.NavigationReason.ResetRequested;

        return operations.LastOrDefault() switch
        {
            PopOperation => NavigationJournalNavigationResult.NavigationReason.BackRequested,
            _ => NavigationJournalNavigationResult.NavigationReason.PushRequested
        };
    }

    /// <summary>
    /// Back segments never reach here, since ParseOperations turns them into pops, so they would
    /// fall into the throwing arm.
    /// </summary>
    private static INavigationJournalEntry.EntryType DetermineEntryType(NavigationSegmentType type)
    {
        return type switch
        {
            NavigationSegmentType.Normal => INavigationJournalEntry.EntryType.Default,
            NavigationSegmentType.Modal => INavigationJournalEntry.EntryType.Modal,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };
    }

    /// <summary>
    /// The destination's parameters come from the last operation: a push's entry parameters or a
    /// pop's segment parameters; a trailing reset or no operations gives null.
    /// </summary>
    private static INavigationParameters? GetToParameters(Operation[] operations)
    {
        if (operations.Length == 0)
            return null;

        var lastOperation = operations[^1];
        return lastOperation switch
        {
            PushOperation push => push.Entry.Parameters,
            PopOperation pop => pop.Parameters,
            _ => null
        };
    }

    #endregion

    /// <summary>
    /// A Stack enumerates top first, so building a new stack from the reversed sequence pushes
    /// bottom first and keeps the original order; the copies don't change with later pushes and
    /// pops.
    /// </summary>
    private NavigationJournalSnapshot CreateSnapshot()
    {
        lock (_lock)
        {
            return new NavigationJournalSnapshot(
                new Stack<INavigationJournalEntry>(_backStack.Reverse()),
                _currentEntry,
                new Stack<INavigationJournalEntry>(_forwardStack.Reverse())
            );
        }
    }

    /// <summary>
    /// Puts back the snapshot's stacks and current entry and brings Entries in line: entries now
    /// held that the snapshot doesn't hold are removed, and snapshot entries missing from Entries,
    /// such as forward entries a push discarded, are added back. It publishes its own StateChanged
    /// event from the current entry to the restored one.
    /// </summary>
    private void RestoreSnapshot(NavigationJournalSnapshot snapshot)
    {
        lock (_lock)
        {
            // Determine if we need to remove any entries that were added after the snapshot was created
            var removedEntries = new List<INavigationJournalEntry>();
            var addedEntries = new List<INavigationJournalEntry>();

            // An entry counts as new only if the snapshot held it nowhere, neither in a stack nor
            // as current, since an entry that merely moved between slots must stay.
            if (_currentEntry != null && !snapshot.BackStack.Contains(_currentEntry) &&
                _currentEntry != snapshot.CurrentEntry && !snapshot.ForwardStack.Contains(_currentEntry))
            {
                removedEntries.Add(_currentEntry);
            }

            // Entries in the stacks that were added after the snapshot was created need to be removed.
            removedEntries.AddRange(_backStack.Where(e => !snapshot.BackStack.Contains(e) && e != snapshot.CurrentEntry && !snapshot.ForwardStack.Contains(e)));
            removedEntries.AddRange(_forwardStack.Where(e => !snapshot.ForwardStack.Contains(e) && e != snapshot.CurrentEntry && !snapshot.BackStack.Contains(e)));

            if (snapshot.CurrentEntry != null && !_entries.Contains(snapshot.CurrentEntry))
            {
                addedEntries.Add(snapshot.CurrentEntry);
            }

            addedEntries.AddRange(snapshot.BackStack.Where(e => !_entries.Contains(e)));
            addedEntries.AddRange(snapshot.ForwardStack.Where(e => !_entries.Contains(e)));

            // Restore the stacks
            _backStack.Clear();
            // Reversing gives bottom-first order, so pushing rebuilds each stack with its original
            // top.
            foreach (var entry in snapshot.BackStack.Reverse())
                _backStack.Push(entry);

            _forwardStack.Clear();
            foreach (var entry in snapshot.ForwardStack.Reverse())
                _forwardStack.Push(entry);

            var fromEntry = _currentEntry;
            _currentEntry = snapshot.CurrentEntry;

            UpdateEntriesCollection(removedEntries, addedEntries);

            // Notify listeners of state change
            NotifyStateChanged(fromEntry, _currentEntry, _backStack.ToArray());
        }
    }

    /// <summary>
    /// Simulates the back stack and current entry on copies, without touching the journal, so each
    /// push knows which entry it would be opened from. For example, with current X and a path of
    /// back then modal M, the simulated pop makes the top back entry the opener of M. An absolute
    /// path starts with a reset and an empty simulated state.
    /// </summary>
    private Operation[] ParseOperations(NavigationPath navigationPath)
    {
        var operations = new List<Operation>();
        var parseBackStack = new Stack<INavigationJournalEntry>(_backStack.Reverse());
        var parseEntry = _currentEntry;

        if (navigationPath.IsAbsolute)
        {
            operations.Add(new ResetOperation());
            parseBackStack.Clear();
            parseEntry = null;
        }

        foreach (var segment in navigationPath.Segments)
        {
            if (segment.Type == NavigationSegmentType.Back)
            {
                operations.Add(new PopOperation(segment.Parameters));
                // With an empty simulated back stack the opener stays unchanged; the pop itself
                // then fails when executed.
                if (parseBackStack.Count > 0)
                    parseEntry = parseBackStack.Pop();
            }
            else
            {
                if (segment.TargetName == null)
                    throw new ArgumentException("Push operation requires a non-null target name.",
                        nameof(navigationPath));

                // "to" navigation should be resolved with the navigation registry
                if (!_navigationRegistry.TryGetValueForKey(segment.TargetName, out var targetInfo))
                {
                    throw new InvalidOperationException(
                        $"View with name '{segment.TargetName}' is not registered in the navigation registry.");
                }

                var entry = CreateJournalEntry(segment, targetInfo, parseEntry);
                operations.Add(new PushOperation(entry));
                // The opener moves to the simulated back stack, matching what PushOperation does
                // at execution.
                if (parseEntry != null)
                    parseBackStack.Push(parseEntry);
                parseEntry = entry;
            }
        }

        return operations.ToArray();
    }

    private NavigationJournalEntry CreateJournalEntry(NavigationSegment segment,
        INavigationResolutionInfo targetInfo, INavigationJournalEntry? openedFrom)
    {
        // Root ids are worked out at parse time from the entry each segment is opened from.
        // In a run of consecutive modal segments, each one gets the same root.
        var rootEntryId = GetRootEntryIdForSegment(segment, openedFrom);
        // Each entry gets a fresh GUID string as its id, so navigating to the same target twice
        // yields distinct entries.
        return new NavigationJournalEntry(
            Guid.NewGuid().ToString(),
            rootEntryId,
            DetermineEntryType(segment.Type),
            targetInfo,
            segment.Parameters);
    }

    /// <summary>
    /// Normal entries start their own root and carry a null root id.
    /// </summary>
    private string? GetRootEntryIdForSegment(NavigationSegment segment, INavigationJournalEntry? openedFrom)
    {
        return segment.Type switch
        {
            NavigationSegmentType.Normal => null, // New root entry
            NavigationSegmentType.Modal => GetModalRootEntryId(openedFrom),
            NavigationSegmentType.Back => throw new InvalidOperationException("Back segment does not have a root entry."),
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    /// <summary>
    /// A modal opened from a default entry takes that entry's id as root; one opened from a modal
    /// inherits that modal's root. For example, from default X with id x, modal M1 gets root x and
    /// a modal opened from M1 also gets x. With no opener, or a modal opener whose root is null,
    /// the result is null.
    /// </summary>
    private static string? GetModalRootEntryId(INavigationJournalEntry? openedFrom)
    {
        if (openedFrom is null)
            return null; // No current entry, so no root

        // Check if any of the current entry stacks has a modal root
        if (openedFrom.Type == INavigationJournalEntry.EntryType.Modal)
            return openedFrom.RootId;

        return openedFrom.Id;
    }

    /// <summary>
    /// Removals run before additions, and additions skip entries already present, so the collection
    /// holds no duplicates; removing an absent entry does nothing. Each change raises the
    /// ObservableCollection's own change notification.
    /// </summary>
    private void UpdateEntriesCollection(IEnumerable<INavigationJournalEntry> removedEntries,
        IEnumerable<INavigationJournalEntry> addedEntries)
    {
        lock (_lock)
        {
            foreach (var entry in removedEntries)
                _entries.Remove(entry);

            foreach (var entry in addedEntries)
            {
                if (!_entries.Contains(entry))
                    _entries.Add(entry);
            }
        }
    }

    private void NotifyStateChanged(
        INavigationJournalEntry? fromEntry, INavigationJournalEntry? toEntry,
        IReadOnlyList<INavigationJournalEntry>? previousEntries)
    {
        var eventArgs = new NavigationJournalStateChangedEventArgs(fromEntry, toEntry, previousEntries);
        _stateChanged.Publish(eventArgs);
    }

    #region Operation Classes

    /// <summary>
    /// The constructor is private, so results come only from Success or Failed, and only Failed
    /// carries an exception, which TryNavigateAsync rethrows.
    /// </summary>
    private record OperationResult
    {
        private OperationResult(bool succeeded, Exception? exception = null)
        {
            Succeeded = succeeded;
            Exception = exception;
        }

        public bool Succeeded { get; }
        public Exception? Exception { get; }

        public static OperationResult Success()
        {
            return new OperationResult(true);
        }

        public static OperationResult Failed(Exception exception)
        {
            return new OperationResult(false, exception);
        }
    }

    /// <summary>
    /// Each operation changes the journal's private fields directly and reports errors as a result
    /// instead of throwing; TryNavigateAsync runs them while holding the lock.
    /// </summary>
    private abstract class Operation
    {
        public abstract OperationResult Execute(NavigationJournal journal);
    }

    private class PushOperation : Operation
    {
        public PushOperation(INavigationJournalEntry entry)
        {
            Entry = entry;
        }

        public INavigationJournalEntry Entry { get; }

        public override OperationResult Execute(NavigationJournal journal)
        {
            try
            {
                // A default entry can't sit over a modal; this is checked before anything moves,
                // so a rejected push leaves the state unchanged.
                if (Entry is { Type: INavigationJournalEntry.EntryType.Default } &&
                    journal._currentEntry is { Type: INavigationJournalEntry.EntryType.Modal })
                {
                    // Cannot push a default entry on top of a modal entry
                    return OperationResult.Failed(
                        new InvalidOperationException("Cannot push a default entry on top of a modal entry."));
                }

                // Move current entry to back stack
                if (journal._currentEntry != null)
                {
                    journal._backStack.Push(journal._currentEntry);
                }

                // Store the old forward stack entries to remove them from the journal entries
                var removedForwardEntries = new List<INavigationJournalEntry>();
                // Pushing discards the forward history, and those entries leave Entries too.
                while (journal._forwardStack.Count > 0)
                    removedForwardEntries.Add(journal._forwardStack.Pop());

                // Set new current entry
                journal._currentEntry = Entry;

                // Update the entries collection
                journal.UpdateEntriesCollection(removedForwardEntries, [Entry]);

                return OperationResult.Success();
            }
            catch (Exception ex)
            {
                return OperationResult.Failed(ex);
            }
        }
    }

    /// <summary>
    /// Parameters aren't applied to the entry that becomes current; they are only passed back
    /// through GetToParameters.
    /// </summary>
    private class PopOperation : Operation
    {
        public PopOperation(INavigationParameters? parameters)
        {
            Parameters = parameters;
        }

        public INavigationParameters? Parameters { get; }

        public override OperationResult Execute(NavigationJournal journal)
        {
            try
            {
                if (journal._backStack.Count == 0)
                {
                    return OperationResult.Failed(
                        new InvalidOperationException("Cannot go back, no entries in back stack."));
                }

                // Move current entry to forward stack
                if (journal._currentEntry != null)
                {
                    // The entry being left stays in Entries via the forward stack until a push or
                    // ClearReleasedEntries discards it.
                    journal._forwardStack.Push(journal._currentEntry);
                }

                // Set current entry from back stack
                journal._currentEntry = journal._backStack.Pop();

                return OperationResult.Success();
            }
            catch (Exception ex)
            {
                return OperationResult.Failed(ex);
            }
        }
    }

    /// <summary>
    /// Empties both stacks and the current slot and removes all of them from Entries, so pushes
    /// that follow in the same path build a fresh history, the first with a null opener.
    /// </summary>
    private class ResetOperation : Operation
    {
        public override OperationResult Execute(NavigationJournal journal)
        {
            try
            {
                // Remove all entries from back and forward stacks
                var allEntries = new List<INavigationJournalEntry>();
                
                while (journal._backStack.Count > 0)
                    allEntries.Add(journal._backStack.Pop());

                var forwardEntries = new List<INavigationJournalEntry>();
                while (journal._forwardStack.Count > 0)
                    forwardEntries.Add(journal._forwardStack.Pop());

                var allRemovedEntries = allEntries.Concat(forwardEntries);

                if (journal._currentEntry != null)
                    allRemovedEntries = allRemovedEntries.Append(journal._currentEntry);

                // Clear current entry
                journal._currentEntry = null;

                // Update the entries collection
                journal.UpdateEntriesCollection(allRemovedEntries, []);

                return OperationResult.Success();
            }
            catch (Exception ex)
            {
                return OperationResult.Failed(ex);
            }
        }
    }
    
    #endregion

    #region Helper Classes

    /// <summary>
    /// The constructor copies the given stacks again, reversing so order is kept, so a stored
    /// snapshot doesn't share stacks with its caller.
    /// </summary>
    private class NavigationJournalSnapshot
    {
        public NavigationJournalSnapshot(
            Stack<INavigationJournalEntry> backStack,
            INavigationJournalEntry? currentEntry,
            Stack<INavigationJournalEntry> forwardStack)
        {
            BackStack = new Stack<INavigationJournalEntry>(backStack.Reverse());
            CurrentEntry = currentEntry;
            ForwardStack = new Stack<INavigationJournalEntry>(forwardStack.Reverse());
        }

        public Stack<INavigationJournalEntry> BackStack { get; }
        public INavigationJournalEntry? CurrentEntry { get; }
        public Stack<INavigationJournalEntry> ForwardStack { get; }
    }

    #region NavigationJournalEntryCollection

    /// <summary>
    /// Adds nothing of its own; it lets an ObservableCollection be exposed as
    /// INavigationJournalEntryCollection.
    /// </summary>
    private class NavigationJournalEntryCollection : ObservableCollection<INavigationJournalEntry>,
        INavigationJournalEntryCollection
    {
    }

    #endregion
    
    #endregion
}
