using System;
using UXDivers.Navigation.Behaviors;
using UXDivers.Navigation.Outlets;

namespace UXDivers.Navigation.Avalonia.Behaviors;

/// <summary>
/// Base class for behaviors which are designed to be attached to an outlet handler element.
/// This base type provides typed access to the Target property.
/// </summary>
public abstract class BaseOutletHandlerBehavior<T> : BehaviorBase<IOutletHandler>
    where T : class
{
    /// <summary>
    /// The cast is checked again on every access and throws InvalidOperationException when the
    /// handler's element is not a T.
    /// </summary>
    protected T HostTarget
    {
        get =>
            (Target.Target as T)
            ?? throw new InvalidOperationException($"Target must be of type {typeof(T).Name}.");
    }
}
