/*
 * Tracks live outlets by identifier and announces changes on an observable stream. AddOutlet
 * stores the outlet, applies the registered outlet behaviors, publishes an added event, and then
 * runs any ready callback registered for the outlet's name. RemoveOutlet drops the outlet,
 * disposes it and publishes a removed event. Disposing the manager disposes every remaining outlet
 * and clears the map without publishing anything.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UXDivers.Navigation.Behaviors;
using UXDivers.Navigation.Observables;
using UXDivers.Navigation.Outlets;

namespace UXDivers.Navigation.Outlets;

internal class OutletManager : DisposableObject, IOutletManager
{
    private readonly Dictionary<OutletIdentifier, IOutlet> _outlets =
        new();

    private readonly ReadOnlyDictionary<OutletIdentifier, IOutlet> _readonlyOutlets;
    private readonly IServiceProvider _serviceProvider;
    private readonly IBehaviorRegistry<IOutlet> _behaviorRegistry;
    private readonly string _defaultOutlet;
    /// <summary>
    /// Keyed by outlet name alone, so every scope that shares a name triggers the same callback.
    /// </summary>
    private readonly IReadOnlyDictionary<string, Action<OutletIdentifier, IServiceProvider>> _outletReadyCallbacks;

    private readonly Subject<OutletsChangedEventArgs> _changedSubject;

    public OutletManager(IServiceProvider serviceProvider, IBehaviorRegistry<IOutlet> behaviorRegistry, 
        string defaultOutlet, IReadOnlyDictionary<string, Action<OutletIdentifier, IServiceProvider>> outletReadyCallbacks)
    {
        _serviceProvider = serviceProvider;
        _behaviorRegistry = behaviorRegistry;
        _defaultOutlet = defaultOutlet;
        _outletReadyCallbacks = outletReadyCallbacks;
        _readonlyOutlets = new ReadOnlyDictionary<OutletIdentifier, IOutlet>(_outlets);

        _changedSubject = new Subject<OutletsChangedEventArgs>();
    }

    public IObservable<OutletsChangedEventArgs> Changed => _changedSubject;
    /// <summary>
    /// A live view of the dictionary values, not a copy.
    /// </summary>
    public IReadOnlyCollection<IOutlet> Outlets => _readonlyOutlets.Values;

    public IOutlet? GetOutlet(OutletIdentifier identifier)
    {
        ArgumentNullException.ThrowIfNull(identifier);
        _outlets.TryGetValue(identifier, out var outlet);
        return outlet;
    }

    public void AddOutlet(OutletIdentifier identifier, IOutlet outlet)
    {
        ArgumentNullException.ThrowIfNull(identifier);
        ArgumentNullException.ThrowIfNull(outlet);

        // Identifiers compare by name and scope, so the same name can be registered once per
        // scope.
        if (_outlets.ContainsKey(identifier))
        {
            throw new ArgumentException($"Outlet with identifier '{identifier}' already exists.",
                nameof(identifier));
        }

        _outlets[identifier] = outlet;
        _behaviorRegistry.ApplyBehaviors(outlet, _serviceProvider);
        NotifyOutletsAdded(outlet);
        // Runs last, so a callback sees the outlet already stored, with behaviors applied and
        // subscribers notified.
        TryInvokeWhenReadyCallback(identifier);
    }

    public void RemoveOutlet(OutletIdentifier identifier)
    {
        ArgumentNullException.ThrowIfNull(identifier);
        // Unknown identifiers are ignored.
        if (_outlets.TryGetValue(identifier, out var outlet))
        {
            _outlets.Remove(identifier);
            // Subscribers receive the outlet only after it has been disposed.
            outlet.Dispose();
            NotifyOutletsRemoved(outlet);
        }
    }

    protected override void DisposeManagedResources()
    {
        foreach (var outlet in _outlets.Values)
            outlet.Dispose();
        _outlets.Clear();

        base.DisposeManagedResources();
    }
    
    private void TryInvokeWhenReadyCallback(OutletIdentifier identifier)
    {
        if (identifier.Name != null && _outletReadyCallbacks.TryGetValue(identifier.Name, out var callback))
        {
            callback(identifier, _serviceProvider);
        }
    }

    private void NotifyOutletsAdded(params IOutlet[] outlets)
    {
        // Each event fills one list and leaves the other empty.
        _changedSubject.Publish(new OutletsChangedEventArgs([.. outlets], []));
    }

    private void NotifyOutletsRemoved(params IOutlet[] outlets)
    {
        _changedSubject.Publish(new OutletsChangedEventArgs([], [.. outlets]));
    }
}
