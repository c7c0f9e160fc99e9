namespace UXDivers.Navigation.Behaviors;

/// <summary>
/// Represents a collection of behaviors associated with a specified parent target.
/// </summary>
/// <remarks>Use this class to manage a set of behaviors that should be attached to a particular parent
/// component. Behaviors can be added or removed by key, and all attached behaviors are detached from the parent when
/// the collection is cleared. This is commonly used in UI frameworks to encapsulate
/// additional functionality for controls or components.</remarks>
/// <typeparam name="TTarget">The type of the target to which each behavior in the collection can be attached.</typeparam>
public class BehaviorCollection<TTarget> : IBehaviorCollection<TTarget>  where TTarget : class
{
    /// <summary>
    /// A weak reference, so the collection does not keep its parent alive.
    /// </summary>
    private readonly WeakReference<TTarget> _parent;
    
    private readonly Dictionary<string, IBehavior<TTarget>> _behaviors = new();

    /// <summary>
    /// Initializes a new instance of the BehaviorCollection class associated with the specified parent target.
    /// </summary>
    /// <remarks>The BehaviorCollection maintains a weak reference to the parent to avoid preventing
    /// garbage collection of the parent object. All behaviors managed by this collection are attached to the
    /// specified parent.</remarks>
    /// <param name="parent">The parent target object that the behaviors will be attached to. Cannot be null.</param>
    public BehaviorCollection(TTarget parent)
    {
        ArgumentNullException.ThrowIfNull(parent);
        _parent = new WeakReference<TTarget>(parent);
    }

    /// <summary>
    /// Gets the parent target object if it is still available.
    /// </summary>
    /// <remarks>Use this property to retrieve the parent reference. The returned object is only valid if it
    /// has not been garbage collected.</remarks>
    /// <returns>The parent target object associated with this instance.</returns>
    /// <exception cref="InvalidOperationException">Thrown if the parent target is no longer available (for example, if it has been garbage collected).</exception>
    private TTarget Parent
    {
        get
        {
            if (_parent.TryGetTarget(out var parent))
            {
                return parent;
            }
            // Every Add, Remove and Clear goes through this, so once the parent is collected they
            // all throw.
            throw new InvalidOperationException("The parent target is no longer available.");
        }
    }

    /// <summary>
    /// Adds a behavior to the collection and associates it with the specified key.
    /// </summary>
    /// <remarks>If the specified key already exists, its associated behavior is replaced with the new
    /// one.</remarks>
    /// <param name="key">A unique identifier for the behavior to add. Cannot be null or empty.</param>
    /// <param name="behavior">The behavior to associate with the specified key. Cannot be null.</param>
    /// <exception cref="ArgumentException">Thrown if key is null or empty.</exception>
    /// <exception cref="ArgumentNullException">Thrown if behavior is null.</exception>
    public void Add(string key, IBehavior<TTarget> behavior)
    {
        if (string.IsNullOrEmpty(key))
        {
            throw new ArgumentException("Key cannot be null or empty", nameof(key));
        }

        if (behavior == null)
        {
            throw new ArgumentNullException(nameof(behavior));
        }

        // A behavior replaced under the same key is detached from the parent first.
        if (_behaviors.TryGetValue(key, out var existing))
        {
            existing.Detach(Parent);
        }

        _behaviors[key] = behavior;
        behavior.Attach(Parent);
    }

    /// <summary>
    /// Removes the behavior associated with the specified key from the collection.
    /// </summary>
    /// <remarks>If the specified key is not found, or if key is null or empty, the method does nothing.
    /// Any behavior that is removed is detached from its parent object.</remarks>
    /// <param name="key">The key identifying the behavior to remove. Must not be null or empty.</param>
    public void Remove(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return;
        }

        // Detaches before removing; if Parent throws, the behavior stays in the collection.
        if (_behaviors.TryGetValue(key, out var behavior))
        {
            behavior.Detach(Parent);
            _behaviors.Remove(key);
        }
    }
    
    /// <summary>
    /// Returns an enumerator that iterates through the behaviors in the collection.
    /// </summary>
    /// <returns>An enumerator for the collection of behaviors.</returns>
    public IEnumerator<IBehavior<TTarget>> GetEnumerator()
    {
        return _behaviors.Values.GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    /// <summary>
    /// Detaches all behaviors from the parent and removes them from the collection.
    /// </summary>
    /// <remarks>After calling this method, the collection will contain no behaviors. This operation is
    /// useful when resetting the state of all behaviors associated with the parent object.</remarks>
    public void Clear()
    {
        // If the parent is gone, the first Detach throws and nothing is removed.
        foreach (var behavior in _behaviors.Values)
        {
            behavior.Detach(Parent);
        }

        _behaviors.Clear();
    }
}
