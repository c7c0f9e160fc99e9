/*
 * Payload for outlet-change notifications: the outlets added and removed in one change. Either
 * list may be empty, and both are stored exactly as passed.
 */
using System.Collections.Generic;

namespace UXDivers.Navigation.Outlets;

public record OutletsChangedEventArgs
{
    public OutletsChangedEventArgs(IReadOnlyList<IOutlet> addedOutlets, IReadOnlyList<IOutlet> removedOutlets)
    {
        AddedOutlets = addedOutlets;
        RemovedOutlets = removedOutlets;
    }

    public IReadOnlyList<IOutlet> AddedOutlets { get; }
    public IReadOnlyList<IOutlet> RemovedOutlets { get; }
}
