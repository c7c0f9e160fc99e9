/*
 * Presents a filtered, change-notifying view of the targets carried by an observable collection of
 * entry metadata. It subscribes to the source collection and to each item's property changes. It
 * keeps a list of targets whose entry passes the filter and whose target is not null, and raises
 * Add and Remove notifications one item at a time, each with its index. Targets are appended at
 * the end when they qualify, so the order reflects when entries passed the filter rather than
 * their position in the source.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Collections.Specialized;
using UXDivers.Navigation.Observables;
using UXDivers.Navigation.Outlets;

namespace UXDivers.Navigation.Outlets;

internal class TargetCollection : DisposableObject, ITargetCollection
{
    private readonly ObservableCollection<EntryMetadata> _sourceCollection;
    /// <summary>
    /// Evaluated on the metadata, not the target: a target is listed only while the filter returns
    /// true for its entry.
    /// </summary>
    private readonly Func<EntryMetadata, bool> _filter;
    private List<ITarget> _lazyTargetPresenters = new();
    /// <summary>
    /// Records which items have a property handler attached, so a Reset, which reports no old
    /// items, can still detach them.
    /// </summary>
    private readonly List<EntryMetadata> _hookedItems = new();

    public TargetCollection(ObservableCollection<EntryMetadata> sourceCollection, Func<EntryMetadata, bool> filter)
    {
        _sourceCollection = sourceCollection;
        _sourceCollection.CollectionChanged += OnSourceCollectionChanged;
        _filter = filter;

        foreach (var i in _sourceCollection)
        {
            i.PropertyChanged += OnEntryMetadataPropertyChanged;
            _hookedItems.Add(i);
        }

        // Takes the initial snapshot in source order; no notification is raised for it.
        Update();
    }

    public event NotifyCollectionChangedEventHandler? CollectionChanged;

    public int IndexOf(ITarget viewPresenter)
    {
        return _lazyTargetPresenters.IndexOf(viewPresenter);
    }

    public IEnumerator<ITarget> GetEnumerator()
    {
        return _lazyTargetPresenters.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    protected override void DisposeManagedResources()
    {
        _sourceCollection.CollectionChanged -= OnSourceCollectionChanged;
        foreach (var i in _sourceCollection)
        {
            i.PropertyChanged -= OnEntryMetadataPropertyChanged;
        }

        _lazyTargetPresenters.Clear();
        // Setting the event to null drops every subscriber, so nothing is notified after disposal.
        CollectionChanged = null;

        base.DisposeManagedResources();
    }

    private void OnSourceCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        ThrowIfDisposed();

        // Changes are gathered first and applied afterwards, so removal indices are taken against
        // the list as it stood before this change.
        var pendingAdditions = new List<ITarget>();
        var pendingRemovals = new List<(ITarget Item, int OldIndex)>();

        if (e.NewItems != null)
            foreach (var i in e.NewItems.OfType<EntryMetadata>())
            {
                i.PropertyChanged += OnEntryMetadataPropertyChanged;
                _hookedItems.Add(i);
                // New entries whose target is still null are skipped here. They join later through
                // the property handler, once a property change finds a target and the filter
                // passes.
                if (_filter(i) && i.Target is not null)
                    pendingAdditions.Add(i.Target);
            }

        if (e.OldItems != null)
            foreach (var i in e.OldItems.OfType<EntryMetadata>())
            {
                i.PropertyChanged -= OnEntryMetadataPropertyChanged;
                _hookedItems.Remove(i);

                if (i.Target is not null)
                {
                    // Only targets currently listed are removed; an entry hidden by the filter has
                    // nothing to remove.
                    var index = _lazyTargetPresenters.IndexOf(i.Target);

                    if (index >= 0)
                        pendingRemovals.Add((i.Target, index));
                }
            }

        // A Reset carries no OldItems, so the handlers of the tracked items are detached and the
        // current items are hooked again, and the targets no current item shows are removed, last
        // first so each reported index is still right.
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            // Example: with three targets where indices 2 and 0 must go, index 2 is recorded first
            // and then 0, and index 0 is still correct after the first removal.
            for (var n = _lazyTargetPresenters.Count - 1; n >= 0; n--)
                if (!_sourceCollection.Any(i => i.Target == _lazyTargetPresenters[n] && _filter(i)))
                    pendingRemovals.Add((_lazyTargetPresenters[n], n));
            foreach (var i in _hookedItems)
                i.PropertyChanged -= OnEntryMetadataPropertyChanged;
            _hookedItems.Clear();
            foreach (var i in _sourceCollection)
            {
                i.PropertyChanged += OnEntryMetadataPropertyChanged;
                _hookedItems.Add(i);
            }
        }

        // Perform removals first
        foreach (var (item, _) in pendingRemovals)
        {
            _lazyTargetPresenters.Remove(item);
        }

        // Then perform additions
        foreach (var item in pendingAdditions)
        {
            _lazyTargetPresenters.Add(item);
        }

        // Streams do not support batching operations so notify individually
        if (pendingRemovals.Count > 0)
        {
            foreach (var (item, oldIndex) in pendingRemovals)
            {
                CollectionChanged?.Invoke(this,
                    new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item,
                        oldIndex));
            }
        }

        if (pendingAdditions.Count > 0)
        {
            foreach (var item in pendingAdditions)
            {
                // Looked up after all additions are applied, so each index is the target's final
                // position.
                var newIndex = _lazyTargetPresenters.IndexOf(item);
                CollectionChanged?.Invoke(this,
                    new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, newIndex));
            }
        }
    }

    private void OnEntryMetadataPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        ThrowIfDisposed();

        if (sender is EntryMetadata entryMetadata && entryMetadata.Target is not null)
        {
            // Any property change re-runs the filter. A target that newly passes is appended, and
            // one that no longer passes is removed and reported with the index it had.
            var isInCollection = _lazyTargetPresenters.Contains(entryMetadata.Target);
            var filterResult = _filter(entryMetadata);
            if (!isInCollection && filterResult)
            {
                _lazyTargetPresenters.Add(entryMetadata.Target);
                var index = _lazyTargetPresenters.IndexOf(entryMetadata.Target);
                CollectionChanged?.Invoke(this,
                    new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, entryMetadata.Target,
                        index));
            }
            else if (isInCollection && !filterResult)
            {
                var index = _lazyTargetPresenters.IndexOf(entryMetadata.Target);
                _lazyTargetPresenters.Remove(entryMetadata.Target);
                CollectionChanged?.Invoke(this,
                    new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, entryMetadata.Target,
                        index));
            }
        }
    }

    private void Update()
    {
        // Replaces the whole list, keeping source order and skipping entries without a target.
        _lazyTargetPresenters = _sourceCollection.Where(i => _filter(i) && i.Target is not null).Select(i => i.Target).ToList<ITarget>();
    }
}
