using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace UXDivers.Navigation.Collections;

/// <summary>
/// Extension methods for clean synchronization syntax
/// </summary>
public static class CollectionSynchronizerExtensions
{
    /// <summary>
    /// Creates a synchronization relationship between a source collection and target list.
    /// </summary>
    /// <typeparam name="T">Type of items in the target list</typeparam>
    /// <param name="source">The source collection to sync from</param>
    /// <param name="target">The target list to sync to</param>
    /// <param name="converter">Optional converter function for items</param>
    /// <returns>CollectionSynchronizer instance for disposal control</returns>
    public static CollectionSynchronizer<T> SyncTo<T>(
        this INotifyCollectionChanged source,
        IList<T> target,
        Func<object, T>? converter = null)
    {
        // The synchronizer subscribes immediately and replaces the target's contents, so the
        // caller must dispose it to stop syncing.
        return new CollectionSynchronizer<T>(source, target, converter);
    }
}

/// <summary>
/// Main synchronizer class that maintains a target list in sync with a source collection
/// </summary>
/// <typeparam name="T">The type of items in the target list</typeparam>
public class CollectionSynchronizer<T> : DisposableObject
{
    private readonly INotifyCollectionChanged _source;
    private readonly IList<T> _target;
    private readonly Func<object, T> _converter;

    /// <summary>
    /// Initializes a new instance of the CollectionSynchronizer class
    /// </summary>
    /// <param name="source">The source collection to sync from</param>
    /// <param name="target">The target list to sync to</param>
    /// <param name="converter">Optional converter function for mapping source items to target items</param>
    public CollectionSynchronizer(INotifyCollectionChanged source, IList<T> target, Func<object, T>? converter = null)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _target = target ?? throw new ArgumentNullException(nameof(target));
        // Without a converter, items are cast directly, and an item of another type throws during
        // sync.
        _converter = converter ?? (item => (T)item);
        
        // Subscribing before the initial copy means a change raised during the copy is still
        // handled, rather than lost between the copy and the subscription.
        _source.CollectionChanged += OnSourceCollectionChanged;
        SynchronizeInitial();
    }

    /// <summary>
    /// Event raised when a synchronization error occurs
    /// </summary>
    public event Action<Exception>? OnSynchronizationError;

    /// <summary>
    /// Rebuilds the target list from the current contents of the source
    /// </summary>
    public void ForceResync()
    {
        ThrowIfDisposed();
        SynchronizeInitial();
    }

    #region Private Methods

    /// <summary>
    /// Performs initial synchronization when the sync relationship is established
    /// </summary>
    private void SynchronizeInitial()
    {
        // Clears first, so the target exactly mirrors the source; any items added to the target by
        // other code are lost.
        _target.Clear();
        
        // A source that is not enumerable leaves the target empty, and only later change events
        // fill it.
        if (_source is IEnumerable enumerable)
        {
            foreach (var item in enumerable)
            {
                try
                {
                    _target.Add(_converter(item));
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Failed to convert item during initial sync: {ex.Message}", ex);
                }
            }
        }
    }

    /// <summary>
    /// Handles collection changed events from the source
    /// </summary>
    private void OnSourceCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Throws if an event arrives after disposal.
        ThrowIfDisposed();
        
        try
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    HandleAdd(e);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    HandleRemove(e);
                    break;
                case NotifyCollectionChangedAction.Replace:
                    HandleReplace(e);
                    break;
                case NotifyCollectionChangedAction.Move:
                    HandleMove(e);
                    break;
                case NotifyCollectionChangedAction.Reset:
                    HandleReset();
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(e.Action), e.Action, "Unknown collection change action");
            }
        }
        catch (Exception ex)
        {
            // On any handler failure the target is rebuilt from the source, so the two lists agree
            // again.
            try
            {
                SynchronizeInitial();
            }
            catch
            {
                // If the rebuild also fails the target is emptied, so it never holds a partial
                // copy.
                _target.Clear();
            }
            // The error event is raised only after the rebuild, so handlers see a consistent
            // target.
            OnSynchronizationError?.Invoke(ex);
        }
    }

    private void HandleAdd(NotifyCollectionChangedEventArgs e)
    {
        var startIndex = e.NewStartingIndex;
        
        // A negative starting index means the source gave no position, so the new items are
        // appended to the end.
        if (startIndex < 0)
        {
            // No specific index - append to end
            foreach (var item in e.NewItems!)
            {
                _target.Add(_converter(item));
            }
        }
        else
        {
            // Insert at specified index
            int currentIndex = startIndex;
            foreach (var item in e.NewItems!)
            {
                _target.Insert(currentIndex, _converter(item));
                currentIndex++;
            }
        }
    }

    private void HandleRemove(NotifyCollectionChangedEventArgs e)
    {
        var startIndex = e.OldStartingIndex;
        
        if (startIndex >= 0)
        {
            // Remove from specific index
            for (int i = e.OldItems!.Count - 1; i >= 0; i--)
            {
                var targetIndex = startIndex + i;
                // Indexes past the end of the target are skipped instead of throwing.
                if (targetIndex < _target.Count)
                {
                    _target.RemoveAt(targetIndex);
                }
            }
        }
        else
        {
            throw new InvalidOperationException("Remove action must provide a valid starting index.");
        }
    }

    private void HandleReplace(NotifyCollectionChangedEventArgs e)
    {
        var startIndex = e.NewStartingIndex;
        
        if (startIndex >= 0)
        {
            for (int i = 0; i < e.NewItems!.Count; i++)
            {
                var targetIndex = startIndex + i;
                // Replacements past the end of the target are ignored, so the target's length
                // never changes here.
                if (targetIndex < _target.Count)
                {
                    _target[targetIndex] = _converter(e.NewItems[i]!);
                }
            }
        }
        else
        {
            throw new InvalidOperationException("Replace action must provide a valid starting index.");
        }
    }

    private void HandleMove(NotifyCollectionChangedEventArgs e)
    {
        var oldIndex = e.OldStartingIndex;
        var newIndex = e.NewStartingIndex;
        
        // An invalid or missing index leaves the target unchanged, with no error raised.
        if (oldIndex >= 0 && newIndex >= 0 && oldIndex < _target.Count)
        {
            for (int i = 0; i < e.NewItems!.Count; i++)
            {
                var currentOldIndex = oldIndex;
                var currentNewIndex = newIndex + i;
                
                if (i > 0 && newIndex < oldIndex)
                {
                    currentOldIndex++;
                }
                
                if (currentOldIndex < _target.Count)
                {
                    var item = _target[currentOldIndex];
                    _target.RemoveAt(currentOldIndex);
                    
                    // The new index is the item's place once it is out of the list, as the
                    // source's own move counts it; moving index 1 to 4 inserts at 4.
                    var adjustedTargetIndex = currentNewIndex;
                    
                    // An index one past the end is still valid for Insert; beyond that, the item
                    // is appended.
                    if (adjustedTargetIndex <= _target.Count)
                    {
                        _target.Insert(adjustedTargetIndex, item);
                    }
                    else
                    {
                        _target.Add(item);
                    }
                }
            }
        }
    }

    private void HandleReset()
    {
        SynchronizeInitial();
    }

    #endregion

    #region IDisposable Implementation
    protected override void DisposeManagedResources()
    {
        _source.CollectionChanged -= OnSourceCollectionChanged;
        
        base.DisposeManagedResources();
    }
    #endregion
}
