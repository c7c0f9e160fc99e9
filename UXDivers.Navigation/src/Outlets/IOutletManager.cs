/*
 * Declares a keyed set of outlets that can be looked up, added and removed by OutletIdentifier,
 * with changes published through an observable.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
namespace UXDivers.Navigation.Outlets;
public interface IOutletManager
{
    IObservable<OutletsChangedEventArgs> Changed { get; }
    IReadOnlyCollection<IOutlet> Outlets { get; }
    IOutlet GetOutlet(OutletIdentifier identifier);
    void AddOutlet(OutletIdentifier identifier, IOutlet outlet);
    void RemoveOutlet(OutletIdentifier identifier);
}
