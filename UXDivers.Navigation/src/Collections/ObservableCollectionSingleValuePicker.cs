using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using UXDivers.Navigation.Observables;

namespace UXDivers.Navigation.Collections;

/// <summary>
/// Observes a collection and picks the first item that matches a filter
/// then computes a value from that item and notifies when the value changes
/// </summary>
public class ObservableCollectionSingleValuePicker<TIn, TOut> : DisposableObject, IObservable<ObservableCollectionSingleValuePicker<TIn, TOut>.ValueChangedEventArgs> where TIn : INotifyPropertyChanged
{
    private readonly ObservableCollection<TIn> _sourceCollection;
    private readonly Func<TIn, bool> _filter;
    private readonly Func<TIn, TOut> _converter;
    private readonly Subject<ValueChangedEventArgs> _changed = new Subject<ValueChangedEventArgs>();
    private TOut _value;
    private readonly List<TIn> _hookedItems = new List<TIn>();

    /// <summary>
    /// Initializes a new instance of the ObservableCollectionSingleValuePicker class
    /// </summary>
    /// <param name="sourceCollection">The collection to observe</param>
    /// <param name="filter">Function to filter items (e.g., item => item.IsActive)</param>
    /// <param name="converter">Function to compute output from the selected item (e.g., item => item.Value)</param>
    public ObservableCollectionSingleValuePicker(
        ObservableCollection<TIn> sourceCollection,
        Func<TIn, bool> filter,
        Func<TIn, TOut> converter)
    {
        _sourceCollection = sourceCollection;
        // Subscribes before hooking the existing items, so items added afterwards are hooked by
        // the change handler.
        _sourceCollection.CollectionChanged += OnSourceCollectionChanged;
        _filter = filter;
        _converter = converter;

        // Subscribe to existing items for property changes
        foreach (var item in _sourceCollection)
        {
            item.PropertyChanged += OnPropertyChanged;
            _hookedItems.Add(item);
        }

        // Initial update
        Update();
    }

    /// <summary>
    /// Gets the value computed from the currently matching item
    /// </summary>
    public TOut Value
    {
        get => _value;
        private set
        {
            // Notifies only on real changes; setting an equal value publishes nothing.
            if (EqualityComparer<TOut>.Default.Equals(_value, value))
                return;

            var oldValue = _value;
            _value = value;
            
            _changed.Publish(new ValueChangedEventArgs(oldValue, _value));
        }
    }
    
    IDisposable IObservable<ValueChangedEventArgs>.Subscribe(IObserver<ValueChangedEventArgs> observer)
    {
        return _changed.Subscribe(observer);
    }

    #region Private Methods

    private void OnSourceCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        ThrowIfDisposed();

        // Handle new items
        if (e.NewItems != null)
        {
            // Update runs once per new item that passes the filter, so the observers may be
            // notified more than once per batch.
            foreach (var newItem in e.NewItems.OfType<TIn>())
            {
                // Subscribe to property changes from the new item
                newItem.PropertyChanged += OnPropertyChanged;
                _hookedItems.Add(newItem);

                // Check if this new item passes the filter
                if (_filter(newItem))
                {
                    Update();
                }
            }
        }

        // Handle removed items
        if (e.OldItems != null)
        {
            foreach (var removedItem in e.OldItems.OfType<TIn>())
            {
                // Unsubscribe from property changes of the removed item
                removedItem.PropertyChanged -= OnPropertyChanged;
                _hookedItems.Remove(removedItem);

                Update();
            }
        }

        // A Reset carries no OldItems, so the handlers of the tracked items are detached and the
        // current items are hooked again.
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            foreach (var item in _hookedItems)
                item.PropertyChanged -= OnPropertyChanged;
            _hookedItems.Clear();
            foreach (var item in _sourceCollection)
            {
                item.PropertyChanged += OnPropertyChanged;
                _hookedItems.Add(item);
            }
            Update();
        }
    }

    private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        ThrowIfDisposed();
        // Any property change of any item re-runs the whole scan, whichever property changed.
        Update();
    }

    private void Update()
    {
        var matchedItem = _sourceCollection.FirstOrDefault(i => _filter(i));
        // The value is recomputed even when the matching item is the same as before, since the
        // change may have altered what the converter would return. With no match, the value falls
        // back to default(TOut), so observers see a change to null or zero.
        Value = matchedItem != null ? _converter(matchedItem) : default!;
    }

    /// <summary>
    /// Arguments for when the computed value changes
    /// </summary>
    public class ValueChangedEventArgs : EventArgs
    {
        public ValueChangedEventArgs(TOut? oldValue, TOut? newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        /// <summary>
        /// The old computed value
        /// </summary>
        public TOut? OldValue { get; }

        /// <summary>
        /// The new computed value
        /// </summary>
        public TOut? NewValue { get; }
    }
    #endregion

    #region IDisposable Implementation
    
    protected override void DisposeManagedResources()
    {
        // Completing first tells subscribers the stream has ended before the handlers are removed.
        _changed.Complete();
        _sourceCollection.CollectionChanged -= OnSourceCollectionChanged;

        foreach (var item in _sourceCollection)
        {
            item.PropertyChanged -= OnPropertyChanged;
        }

        // Resets the field directly, so clearing it on disposal publishes nothing.
        _value = default!;
        
        base.DisposeManagedResources();
    }
    #endregion
}
