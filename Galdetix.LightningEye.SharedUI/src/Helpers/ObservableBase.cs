using System;
using System.Linq;
using System.Collections.Specialized;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Galdetix.LightningEye.SharedUI.Helpers;

/// <summary>
/// Base for view models that need to react to their own property changes without overriding
/// OnPropertyChanged.
/// </summary>
public abstract class ObservableBase : ObservableObject
{
    /// <summary>
    /// Executes an action when any of the specified properties change.
    /// </summary>
    protected void WatchProperties(Action action, params string[] propertyNames)
    {
        // Each call adds a handler that is never removed, so it lives as long as this object;
        // calling it twice runs the action twice per change.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is not null && propertyNames.Contains(e.PropertyName))
            {
                action();
            }
        };
    }

    /// <summary>
    /// Watches a set of properties and only invokes the action when the
    /// supplied condition passes.
    /// </summary>
    protected void WatchPropertiesWhere(Func<bool> condition, Action action, params string[] propertyNames)
    {
        PropertyChanged += (_, e) =>
        {
            // The condition is checked after the name match, so it is evaluated only for watched
            // properties.
            if (e.PropertyName is not null
                && propertyNames.Contains(e.PropertyName)
                && condition())
            {
                action();
            }
        };
    }

    /// <summary>
    /// Executes an action whenever a collection reports changes.
    /// </summary>
    protected void WatchCollection(INotifyCollectionChanged collection, Action action)
    {
        // Fires on every kind of collection change; the handler keeps this object reachable for as
        // long as the collection lives.
        collection.CollectionChanged += (_, _) => action();
    }
}
