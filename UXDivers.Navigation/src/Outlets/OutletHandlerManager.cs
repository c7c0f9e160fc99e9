/*
 * Keeps one outlet handler per outlet name. RegisterHost asks the handler registry to build a
 * handler for a host object, applies the registered behaviors to it with the service provider, and
 * stores it under the name. UnregisterHost disposes the handler and drops it. Callers read the map
 * through a read-only view over the same dictionary, which shows every later change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UXDivers.Navigation.Behaviors;
using UXDivers.Navigation.Outlets;

namespace UXDivers.Navigation.Outlets;

internal class OutletHandlerManager : DisposableObject, IOutletHandlerManager
{
    private readonly Dictionary<string, IOutletHandler> _hosts = new Dictionary<string, IOutletHandler>();
    private readonly IServiceProvider _serviceProvider;
    private readonly IOutletHandlerRegistry _outletHandlerRegistry;
    private readonly IBehaviorRegistry<IOutletHandler> _behaviorRegistry;

    public OutletHandlerManager(
        IServiceProvider serviceProvider,
        IOutletHandlerRegistry outletHandlerRegistry,
        IBehaviorRegistry<IOutletHandler> behaviorRegistry)
    {
        _serviceProvider = serviceProvider;
        _outletHandlerRegistry = outletHandlerRegistry;
        _behaviorRegistry = behaviorRegistry;
        RegisteredOutletHandlers = new ReadOnlyDictionary<string, IOutletHandler>(_hosts);
    }

    public IReadOnlyDictionary<string, IOutletHandler> RegisteredOutletHandlers { get; }

    public void RegisterHost(string outletName, object outletHost)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outletName);
        ArgumentNullException.ThrowIfNull(outletHost);

        // Names must be unique: a second registration throws instead of replacing the handler
        // already stored.
        if (_hosts.ContainsKey(outletName))
            throw new Exception($"A host for outlet '{outletName}' is already registered.");

        var handler = _outletHandlerRegistry.ProvideForHost(outletHost);
        // Behaviors are applied before the handler is stored, so if applying them throws, the name
        // is left unregistered.
        _behaviorRegistry.ApplyBehaviors(handler, _serviceProvider);

        _hosts[outletName] = handler;
    }

    public void UnregisterHost(string outletName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outletName);

        // Unknown names are ignored, so unregistering the same name twice does nothing the second
        // time.
        if (!_hosts.TryGetValue(outletName, out var handler))
            return;

        handler.Dispose();
        _hosts.Remove(outletName);
    }
}
