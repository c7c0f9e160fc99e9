/*
 * Binds a visual to a named outlet that is registered with an outlet manager. Initialize builds
 * the identifier from the name and the optional scope id, then unregisters and disposes any
 * previous outlet. It creates the new one through CreateOutlet, registers it and runs the
 * OnOutletSet hook. Next it hands the outlet to an IOutletAware visual, and last it publishes an
 * OutletChanged message. Disposal clears behaviors, unregisters the current outlet and completes
 * the OutletChanged stream.
 */
using Avalonia;
using Avalonia.Controls.Primitives;
using System;
using UXDivers.Navigation.Behaviors;
using UXDivers.Navigation.Observables;
using UXDivers.Navigation.Outlets;
using UXDivers.Navigation.Scopes;

namespace UXDivers.Navigation.Avalonia.Handlers;

public abstract class BaseOutletHandler<TVisual, TOutlet> : DisposableObject, IOutletHandler
    where TVisual : Visual
    where TOutlet : IOutlet
{
    private readonly BehaviorCollection<IOutletHandler> _behaviors;
    /// <summary>
    /// Backs OutletChanged; it is completed on disposal, so subscribers get no further messages
    /// after that.
    /// </summary>
    private readonly Subject<IOutletHandler.OutletChangedMessage> _outletChangedMessageSubject = new();
    private TOutlet? _outlet;

    protected BaseOutletHandler(IOutletManager outletManager, TVisual visual, IScopeInformation? scopeInformation = null)
    {
        _behaviors = new BehaviorCollection<IOutletHandler>(this);

        OutletManager = outletManager;
        ScopeInformation = scopeInformation;
        Visual = visual;
    }

    public TVisual Visual { get; }

    object IOutletHandler.Target => Visual;

    IOutlet IOutletHandler.Outlet => Outlet;

    public IBehaviorCollection<IOutletHandler> Behaviors => _behaviors;

    public TOutlet? Outlet => _outlet;

    public IObservable<IOutletHandler.OutletChangedMessage> OutletChanged => _outletChangedMessageSubject;

    protected IOutletManager OutletManager { get; }

    protected IScopeInformation? ScopeInformation { get; }

    protected bool HasOutlet => _outlet is not null;

    protected abstract TOutlet CreateOutlet(OutletIdentifier identifier);

    public void Initialize(string outletName)
    {
        // A null or empty name throws before the existing outlet is touched, so the current
        // registration survives a bad call.
        ArgumentException.ThrowIfNullOrEmpty(outletName);

        var outletIdentifier = OutletIdentifier.Create(outletName, ScopeInformation?.ScopeId);
        IOutlet? oldOutlet = _outlet;
        if (oldOutlet is not null)
        {
            // The old outlet is unregistered before disposal, which frees its identifier: calling
            // Initialize("main") twice replaces the first outlet with a new one under the same
            // name.
            OutletManager.RemoveOutlet(oldOutlet.Identifier);
        }

        oldOutlet?.Dispose();
        _outlet = CreateOutlet(outletIdentifier);
        OutletManager.AddOutlet(outletIdentifier, _outlet);
        // Subclasses react after registration but before the visual and OutletChanged subscribers
        // are told.
        OnOutletSet(oldOutlet, _outlet);
        if (Visual is IOutletAware outletAwareVisual)
        {
            outletAwareVisual.Outlet = _outlet;
        }

        NotifyOutletChanged(oldOutlet, _outlet);
    }

    protected virtual void OnOutletSet(IOutlet? oldOutlet, IOutlet newOutlet)
    {
    }

    private void NotifyOutletChanged(IOutlet? oldOutlet, IOutlet newOutlet)
    {
        _outletChangedMessageSubject.Publish(new IOutletHandler.OutletChangedMessage(oldOutlet, newOutlet));
    }

    /// <summary>
    /// The outlet is unregistered, which disposes it, so the host can register the same name again.
    /// </summary>
    protected override void DisposeManagedResources()
    {
        base.DisposeManagedResources();
        _behaviors.Clear();
        if (_outlet is not null)
        {
            OutletManager.RemoveOutlet(_outlet.Identifier);
        }

        _outletChangedMessageSubject.Complete();
    }
}
