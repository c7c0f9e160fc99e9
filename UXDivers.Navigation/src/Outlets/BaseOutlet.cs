using System.Collections.ObjectModel;
using System.Collections.Specialized;
using UXDivers.Navigation.Behaviors;
using UXDivers.Navigation.Collections;
using UXDivers.Navigation.Journal;
using UXDivers.Navigation.Observables;
using UXDivers.Navigation.Resolution;
using UXDivers.Navigation.Threading;

namespace UXDivers.Navigation.Outlets;

/// <summary>
/// Base implementation of IOutlet
/// </summary>
public abstract class BaseOutlet : DisposableObject, IOutlet
{
    private readonly ITargetPresenterFactory _targetFactory;
    private readonly NavigationJournal _journal;
    private readonly BehaviorCollection<IOutlet> _behaviors;

    private readonly CollectionSynchronizer<EntryMetadata> _navigationEntriesMetadataSyncronizer;
    private readonly ObservableCollection<EntryMetadata> _navigationEntriesMetadata = new();
    private readonly TargetCollection _targets;

    private readonly ObservableCollectionSingleValuePicker<EntryMetadata, ITarget> _activeTargetPicker;
    private readonly IObservable<IOutlet.CurrentTargetChangedEventArgs> _activeTargetChanged;

    private readonly ObservableCollectionSingleValuePicker<EntryMetadata, ITarget> _currentTargetPicker;
    private readonly IObservable<IOutlet.CurrentTargetChangedEventArgs> _currentTargetChanged;
    
    private Transaction? _currentTransaction;

    /// <summary>
    /// The active entry that the current navigation removed from the journal, as an absolute path
    /// does; it no longer shows as ActiveTarget but its view still has to be deactivated.
    /// </summary>
    private EntryMetadata? _removedActiveMetadata;

    private readonly Subject<NavigationMessage> _navigationMessageSubject = new();

    /// <summary>
    /// Creates a new outlet
    /// </summary>
    /// <param name="serviceProvider">The service provider for dependency injection</param>
    /// <param name="navigationRegistry">The navigation registry to use</param>
    /// <param name="targetFactory">The target factory to use</param>
    /// <param name="handler">The outlet handler</param>
    /// <param name="identifier">The outlet identifier</param>
    /// <param name="dispatcher">The dispatcher for UI thread operations</param>
    public BaseOutlet(
        IServiceProvider serviceProvider,
        INavigationRegistry navigationRegistry,
        ITargetPresenterFactory targetFactory,
        IOutletHandler handler, 
        OutletIdentifier identifier,
        IDispatcher dispatcher)
    {
        _targetFactory = targetFactory ?? throw new ArgumentNullException(nameof(targetFactory));
        _journal = new NavigationJournal(navigationRegistry);

        // The metadata list mirrors the journal entries; every lookup below searches this list, so
        // an entry unknown to it makes the OrThrow lookups fail.
        _navigationEntriesMetadataSyncronizer = _journal.Entries.SyncTo(_navigationEntriesMetadata, CreateEntryMetadata);
        _navigationEntriesMetadata.CollectionChanged += OnEntriesMetadataCollectionChanged;
        
        _behaviors = new BehaviorCollection<IOutlet>(this);
        // Only Default entries appear in Targets; modal entries still take part in active and
        // current tracking.
        _targets = new TargetCollection(_navigationEntriesMetadata, (metadata) => metadata.Type == EntryMetadata.EntryType.Default);

        // The active and current pickers watch the same list; IsCurrent is set on the root entry,
        // so a modal child being active reports its root as current.
        _activeTargetPicker = new(_navigationEntriesMetadata, (metadata) => metadata.IsActive, (metadata) => metadata.Target);
        _activeTargetChanged = _activeTargetPicker.Select(x => new IOutlet.CurrentTargetChangedEventArgs(x.OldValue, x.NewValue));

        _currentTargetPicker = new(_navigationEntriesMetadata, (metadata) => metadata.IsCurrent, (metadata) => metadata.Target);
        _currentTargetChanged = _currentTargetPicker.Select(x => new IOutlet.CurrentTargetChangedEventArgs(x.OldValue, x.NewValue));

        Handler = handler;
        Identifier = identifier ?? throw new ArgumentNullException(nameof(identifier));
        Services = serviceProvider;
        Dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    /// <inheritdoc />
    public IObservable<NavigationMessage> NavigationMessage => _navigationMessageSubject;

    /// <inheritdoc />
    public IObservable<IOutlet.CurrentTargetChangedEventArgs> ActiveTargetChanged => _activeTargetChanged;

    /// <inheritdoc />
    public IObservable<IOutlet.CurrentTargetChangedEventArgs> CurrentTargetChanged => _currentTargetChanged;

    /// <inheritdoc />
    public IOutletHandler Handler { get; }

    /// <inheritdoc />
    public OutletIdentifier Identifier { get; }

    /// <inheritdoc />
    public INavigationJournal Journal => _journal;

    /// <inheritdoc />
    public IBehaviorCollection<IOutlet> Behaviors => _behaviors;

    /// <inheritdoc />
    public bool CanGoBack => _journal.CanGoBack;

    /// <inheritdoc />
    public ITargetCollection Targets => _targets;

    /// <inheritdoc />
    public ITarget? ActiveTarget => _activeTargetPicker.Value;
    
    /// <inheritdoc />
    public ITarget? CurrentTarget => _currentTargetPicker.Value;

    /// <summary>
    /// Gets the service provider for dependency injection
    /// </summary>
    protected IServiceProvider Services { get; }
    
    /// <summary>
    /// Gets the dispatcher for UI thread operations
    /// </summary>
    protected IDispatcher Dispatcher { get; }

    /// <summary>
    /// Called when the given entry is deactivated
    /// </summary>
    /// <param name="metadata">The metadata of the entry being deactivated</param>
    /// <param name="cancellationToken">Cancellation token</param>
    protected abstract Task OnDeactivateAsync(EntryMetadata metadata, CancellationToken cancellationToken);

    /// <summary>
    /// Called when the given entry is activated
    /// </summary>
    /// <param name="metadata">The metadata of the entry being activated</param>
    /// <param name="navigationRequest">The navigation request resulting in the activation</param>
    /// <param name="cancellationToken">Cancellation token</param>
    protected abstract Task OnActivateAsync(EntryMetadata metadata, NavigationRequest navigationRequest, CancellationToken cancellationToken);

    /// <inheritdoc />
    /// <summary>
    /// Navigates using a navigation path with comprehensive error handling
    /// </summary>
    /// <param name="navigationPath">The navigation path to navigate to</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task<INavigationResult> TryNavigateAsync(NavigationPath navigationPath, CancellationToken cancellationToken = default)
    {
        // Every failure, including cancellation, comes back as a result rather than an exception.
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            return await DoJournalNavigationOperationAsync(navigationPath, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return NavigationResult.Canceled();
        }
        catch (Exception ex)
        {
            return NavigationResult.ExceptionThrown(ex);
        }
    }

    /// <inheritdoc />
    public void Clear()
    {
        ClearJournal();
    }
    
    /// <summary>
    /// Called when a transition finishes, to clean up released entries
    /// </summary>
    void ITransitionFinished.OnTransitionFinished()
    {
        _journal.ClearReleasedEntries();
    }

    /// <summary>
    /// Gets the metadata for a journal entry, throws if not found
    /// </summary>
    /// <param name="journalEntry">The journal entry to get the metadata for</param>
    /// <returns>The metadata for the journal entry</returns>
    /// <exception cref="InvalidOperationException"></exception>
    protected virtual EntryMetadata GetMetadata(INavigationJournalEntry journalEntry)
    {
        return GetMetadataFromJournalEntryOrThrow(journalEntry);
    }

    /// <summary>
    /// Creates an entry metadata for the given journal entry.
    /// Entry metadata is the key concept that associates the journal entry with the target host in an outlet.
    /// In more advanced concrete scenarios, the outlet might need to override this method, 
    /// to create a different entry metadata based on the provided entry.
    /// </summary>
    /// <param name="obj">The journal entry to create the metadata for</param>
    /// <returns>The entry metadata</returns>
    /// <exception cref="ArgumentException">When the provided object is not a valid INavigationJournalEntry</exception>
    protected virtual EntryMetadata CreateEntryMetadata(object obj)
    {
        if (obj is not INavigationJournalEntry entry)
        {
            throw new ArgumentException("The provided object is not a valid INavigationJournalEntry.", nameof(obj));
        }
        
        EntryMetadata? rootMetadata = null;
        // A root must already be in the metadata list when its child is created, so roots have to
        // precede their children in the journal.
        if (entry.RootId is not null)
        {
            rootMetadata = GetMetadataFromJournalEntryId(entry.RootId) ??
                         throw new InvalidOperationException("The root journal entry for the provided entry was not found.");
        }

        return new EntryMetadata(DetermineEntryType(entry.Type), entry, rootMetadata, new Target(this, _targetFactory, entry));
    }

    /// <summary>
    /// Performs the actual navigation after journal operations are complete
    /// </summary>
    /// <param name="journalNavigationResult">The journal navigation result</param>
    /// <param name="cancellationToken">Cancellation token</param>
    protected virtual async Task<INavigationResult> DoNavigateAsync(NavigationJournalNavigationResult journalNavigationResult, CancellationToken cancellationToken = default)
    {
        try
        {
            // Activation touches views, so this must run on the UI thread; the private
            // TryNavigateAsync dispatches there first.
            Dispatcher.ThrowIfNotOnUIThread();
            cancellationToken.ThrowIfCancellationRequested();

            EntryMetadata? entryMetadata = null;
            var fromEntry = journalNavigationResult.From;
            var toEntry = journalNavigationResult.To;
            if (toEntry is not null)
            {
                entryMetadata = GetMetadata(toEntry);
            }

            // Navigating is published before activation, so subscribers see it even when the move
            // later fails or is canceled.
            NotifyNavigating(journalNavigationResult);

            // Called for its effect of creating the presenter before activation waits on the
            // target's initialization.
            entryMetadata?.Target.GetTargetPresenter();

            var navigationType = DetermineNavigationType(journalNavigationResult);
            var navigationRequest = NavigationRequest.Create(
                navigationType, journalNavigationResult.ToParameters ?? new NavigationParameters(), 
                journalNavigationResult.From, journalNavigationResult.To);
            
            // A null target entry counts as success with nothing activated.
            var activateResult = await Activate(toEntry, navigationRequest, cancellationToken);
            if (activateResult.Succeeded)
            {
                NotifyNavigationOccurred(journalNavigationResult);
            }
            else
            {
                // Canceled activations are reported as aborted, every other failure as failed.
                if (activateResult.FailureReason == NavigationResultFailureReason.NavigationCanceled)
                {
                    NotifyNavigationAborted(journalNavigationResult);
                }
                else
                {
                    NotifyNavigationFailed(journalNavigationResult);
                }
            }
            
            return activateResult;
        }
        catch (OperationCanceledException)
        {
            NotifyNavigationAborted(journalNavigationResult);
            return NavigationResult.Canceled();
        }
        catch (Exception ex)
        {
            NotifyNavigationFailed(journalNavigationResult);
            return NavigationResult.ExceptionThrown(ex);
        }
    }

    /// <summary>
    /// Deactivates a journal entry with error handling
    /// </summary>
    /// <param name="journalEntry">The journal entry to deactivate</param>
    /// <param name="cancellationToken">Cancellation token</param>
    protected virtual async Task<INavigationResult> Deactivate(INavigationJournalEntry? journalEntry, CancellationToken cancellationToken = default)
    {
        if (journalEntry is null)
        {
            return NavigationResult.Success();
        }
        
        var metadata = GetMetadataFromJournalEntryOrThrow(journalEntry);

        // The flag drops before the lifecycle call, so it stays false even if OnDeactivateAsync
        // throws; the transaction snapshot restores it.
        metadata.IsActive = false;
        try
        {
            await OnDeactivateAsync(metadata, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return NavigationResult.Canceled();
        }
        catch (Exception ex)
        {
            return NavigationResult.Failed(new Exception($"Error during OnDeactivate lifecycle event: {ex.Message}", ex));
        }

        return NavigationResult.Success();
    }
    
    /// <summary>
    /// Activates a journal entry with error handling
    /// </summary>
    /// <param name="journalEntry">The journal entry to activate</param>
    /// <param name="navigationRequest">The navigation request resulting in the activation</param>
    /// <param name="cancellationToken">Cancellation token</param>
    protected virtual async Task<INavigationResult> Activate(INavigationJournalEntry? journalEntry, NavigationRequest navigationRequest, CancellationToken cancellationToken = default)
    {
        if (journalEntry is null)
        {
            return NavigationResult.Success();
        }
        
        if (_removedActiveMetadata is { } removedActiveMetadata)
        {
            _removedActiveMetadata = null;
            removedActiveMetadata.IsActive = false;
            await OnDeactivateAsync(removedActiveMetadata, cancellationToken);
        }

        // First check if any other target is currently active, if needed deactivate it
        var activeTarget = ActiveTarget;
        if (activeTarget is not null)
        {
            var metadata = GetMetadataFromTarget(activeTarget);
            // Re-activating the already active entry skips deactivation, so activation runs again
            // on the same entry.
            if (metadata is not null && metadata.NavigationJournalEntry != journalEntry)
            {
                var deactivateResult = await Deactivate(metadata.NavigationJournalEntry, cancellationToken);
                if (!deactivateResult.Succeeded)
                {
                    // A failed deactivation stops here, leaving the new entry inactive.
                    return deactivateResult;
                }
            }
        }

        var entryMetadata = GetMetadataFromJournalEntryOrThrow(journalEntry);
        // Marked active before initialization, so ActiveTarget already points at it while the wait
        // and OnActivateAsync run.
        entryMetadata.IsActive = true;
        try
        {
            var initialized = await entryMetadata.Target.WaitForInitializationAsync();
            if (!initialized)
            {
                return NavigationResult.Failed(new Exception($"The target host failed to initialize."));
            }
            
            await OnActivateAsync(entryMetadata, navigationRequest, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return NavigationResult.Canceled();
        }
        catch (Exception ex)
        {
            return NavigationResult.Failed(new Exception($"Error during OnActivate lifecycle event: {ex.Message}", ex));
        }

        return NavigationResult.Success();
    }
    
    /// <summary>
    /// Gets metadata from a journal entry by its ID, or null if not found
    /// </summary>
    /// <param name="journalEntryId">The journal entry ID to search for</param>
    /// <returns>The associated metadata or null if not found</returns>
    protected EntryMetadata? GetMetadataFromJournalEntryId(string journalEntryId)
    {
        return _navigationEntriesMetadata.FirstOrDefault(x => x.NavigationJournalEntry.Id == journalEntryId);
    }

    /// <summary>
    /// Gets metadata from a journal entry, or null if not found
    /// </summary>
    /// <param name="journalEntry">The journal entry to get the metadata for</param>
    /// <returns>The associated metadata or null if not found</returns>
    protected EntryMetadata? GetMetadataFromJournalEntry(INavigationJournalEntry journalEntry)
    {
        return GetMetadataFromJournalEntryId(journalEntry.Id);
    }

    /// <summary>
    /// Gets metadata for a journal entry, throws if not found
    /// </summary>
    /// <param name="journalEntry">The associated journal entry</param>
    /// <returns>The associated metadata</returns>
    /// <exception cref="InvalidOperationException">If no metadata is found</exception>
    protected EntryMetadata GetMetadataFromJournalEntryOrThrow(INavigationJournalEntry journalEntry)
    {
        return GetMetadataFromJournalEntry(journalEntry) ?? throw new InvalidOperationException("No metadata found for the provided journal entry.");
    }

    /// <summary>
    /// Gets metadata from a target host, or null if not found
    /// </summary>
    /// <param name="host">The target host to get the metadata for</param>
    /// <returns>The associated metadata or null if not found</returns>
    protected EntryMetadata? GetMetadataFromTarget(ITarget host)
    {
        return _navigationEntriesMetadata.FirstOrDefault(x => x.Target == host);
    }

    /// <summary>
    /// Disposes managed resources
    /// </summary>
    protected override void DisposeManagedResources()
    {
        // The journal is cleared before the synchronizer is disposed so the removals still reach
        // the metadata list and dispose each entry.
        ClearJournal();
        ClearBehaviors();
        
        _navigationEntriesMetadataSyncronizer.Dispose();
        _journal.Dispose();
        _targets.Dispose();
        _activeTargetPicker.Dispose();
        _currentTargetPicker.Dispose();
        _behaviors.Clear();
        _navigationEntriesMetadata.CollectionChanged -= OnEntriesMetadataCollectionChanged;

        base.DisposeManagedResources();
    }

    /// <summary>
    /// Determines the navigation type from the journal's navigation result reason
    /// </summary>
    /// <param name="args">The journal result args</param>
    private static NavigationType DetermineNavigationType(NavigationJournalNavigationResult args)
    {
        return args.Reason switch
            {
                NavigationJournalNavigationResult.NavigationReason.PushRequested => NavigationType.Push,
                NavigationJournalNavigationResult.NavigationReason.BackRequested => NavigationType.Back,
                NavigationJournalNavigationResult.NavigationReason.ForwardRequested => NavigationType.Forward,
                NavigationJournalNavigationResult.NavigationReason.ResetRequested => NavigationType.Reset,
                _ => throw new ArgumentOutOfRangeException(nameof(args.Reason), args.Reason, null)
            };
    }

    /// <summary>
    /// Determines the entry type from the journal entry's entry type
    /// </summary>
    /// <param name="type">The journal entry type</param>
    private EntryMetadata.EntryType DetermineEntryType(INavigationJournalEntry.EntryType type)
    {
        return type switch
            {
                INavigationJournalEntry.EntryType.Default => EntryMetadata.EntryType.Default,
                INavigationJournalEntry.EntryType.Modal => EntryMetadata.EntryType.Modal,
                _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
            };
    }

    /// <summary>
    /// Internal navigation implementation
    /// </summary>
    /// <param name="journalNavigationResult">The journal navigation result</param>
    /// <param name="cancellationToken">Cancellation token</param>
    private Task<INavigationResult> TryNavigateAsync(NavigationJournalNavigationResult journalNavigationResult, CancellationToken cancellationToken)
    {
        // Checked before dispatching so a canceled request never queues work on the UI thread.
        cancellationToken.ThrowIfCancellationRequested();

        return Dispatcher.InvokeOnUIThreadAsync(async () =>
            await DoNavigateAsync(journalNavigationResult, cancellationToken));
    }
    
    private void NotifyNavigationOccurred(NavigationJournalNavigationResult args)
    {
        PublishNavigationMessage(Outlets.NavigationMessage.NavigationMessageType.NavigationOccurred, args);
    }
    
    private void NotifyNavigationAborted(NavigationJournalNavigationResult args)
    {
        PublishNavigationMessage(Outlets.NavigationMessage.NavigationMessageType.NavigationAborted, args);
    }

    private void NotifyNavigating(NavigationJournalNavigationResult args)
    {
        PublishNavigationMessage(Outlets.NavigationMessage.NavigationMessageType.Navigating, args);
    }
    
    private void NotifyNavigationFailed(NavigationJournalNavigationResult args)
    {
        PublishNavigationMessage(Outlets.NavigationMessage.NavigationMessageType.NavigationFailed, args);
    }

    private void PublishNavigationMessage(NavigationMessage.NavigationMessageType type, NavigationJournalNavigationResult args)
    {
        var navigationType = DetermineNavigationType(args);
        // The source entry may already be gone from the list, so it may be missing; the
        // destination must exist or this throws.
        var fromMetadata = args.From is null ? null : GetMetadataFromJournalEntry(args.From);
        var toMetadata = args.To is null ? null : GetMetadataFromJournalEntryOrThrow(args.To);
        
        var fromTarget = fromMetadata?.Target;
        var toTarget = toMetadata?.Target;
        
        var navigationMessage = new NavigationMessage(type, navigationType, args.To, args.From, 
                toTarget, fromTarget, 
                Targets.ToArray());

        _navigationMessageSubject.Publish(navigationMessage);
    }
    
    /// <summary>
    /// Performs the journal navigation operation with all the error handling
    /// </summary>
    /// <param name="navigationPath">The navigation path</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>The journal navigation result reflecting success or failure, and various event args containing data about what happened</returns>
    private async Task<INavigationResult> DoJournalNavigationOperationAsync(NavigationPath navigationPath, CancellationToken cancellationToken)
    {
        // The transaction is disposed on every exit; rollbacks registered on it, such as the
        // snapshot restore below, apply only when Commit was not reached.
        using var transaction = Transaction.Begin();

        try
        {
            // Set before the journal moves so that entries removed during this navigation have
            // their disposal deferred to commit instead of being disposed at once.
            _currentTransaction = transaction;
            
            // Capture the state before the navigation attempt
            var snapshot = new NavigationSnapshot();
            // Only IsActive flags keyed by journal entry id are captured; entries added later have
            // no saved state and keep whatever they hold on rollback.
            snapshot.CaptureMetadata(_navigationEntriesMetadata);
            transaction.AddRollback(() =>
            {
                snapshot.RestoreMetadata(_navigationEntriesMetadata);
            });
            
            var journalNavigationResult = await _journal.TryNavigateAsync(navigationPath, transaction, cancellationToken);
            if (!journalNavigationResult.Succeeded)
            {
                // A journal failure returns before any view is touched, so nothing is published
                // and the uncommitted transaction rolls back.
                return NavigationResult.Failed(journalNavigationResult.Exception);
            }
            
            var navigationResult = await TryNavigateAsync(journalNavigationResult, cancellationToken);
            // Commit only on success; a canceled or failed activation leaves the transaction
            // uncommitted so its rollbacks restore the earlier state.
            if (navigationResult.Succeeded)
            {
                transaction.Commit();
            }
            
            return navigationResult;
        }
        catch (OperationCanceledException)
        {
            return NavigationResult.Canceled();
        }
        catch (Exception ex)
        {
            return NavigationResult.ExceptionThrown(ex);
        }
        finally
        {
            // Cleared in finally so later collection changes outside a navigation dispose removed
            // entries immediately.
            _currentTransaction = null;
            _removedActiveMetadata = null;
        }
    }
    
    /// <summary>
    /// Clears the journal's contents
    /// </summary>
    private void ClearJournal()
    {
        _journal.Clear();
    }
    
    /// <summary>
    /// Clears all behaviors
    /// </summary>
    private void ClearBehaviors()
    {
        _behaviors.Clear();
    }

    /// <summary>
    /// Called when the entries metadata collection changes
    /// </summary>
    private void OnEntriesMetadataCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Add and removal notifications keep each entry's root child list, and its target's
        // children, in step with the metadata collection.
        if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems is not null)
        {
            foreach (EntryMetadata entryMetadata in e.NewItems)
                entryMetadata.Added();
        }
        else if (e.Action is NotifyCollectionChangedAction.Remove or NotifyCollectionChangedAction.Reset && e.OldItems is not null)
        {
            foreach (EntryMetadata entryMetadata in e.OldItems)
            {
                entryMetadata.Removed();
                
                // During a navigation, disposal waits for commit so that a rollback can still find
                // these entries and their targets intact.
                if (_currentTransaction is not null)
                {
                    _currentTransaction.AddDisposableOnCommit(entryMetadata);
                    if (entryMetadata.IsActive) _removedActiveMetadata = entryMetadata;
                }
                else
                {
                    entryMetadata.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Represents a snapshot of the outlet's entry metadatas' state at a given point in time.
    /// </summary>
    private sealed class NavigationSnapshot
    {
        private readonly Dictionary<string, bool> _isActiveStates = new();

        public void CaptureMetadata(IEnumerable<EntryMetadata> metadata)
        {
            foreach (var entry in metadata)
            {
                // Keyed by journal entry id, so a duplicate id keeps only the last state seen.
                _isActiveStates[entry.NavigationJournalEntry.Id] = entry.IsActive;
            }
        }

        public void RestoreMetadata(IEnumerable<EntryMetadata> metadata)
        {
            foreach (var entry in metadata)
            {
                if (_isActiveStates.TryGetValue(entry.NavigationJournalEntry.Id, out var isActive))
                {
                    entry.IsActive = isActive;
                }
            }
        }
    }
}
