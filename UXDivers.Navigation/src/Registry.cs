using System.Collections;
using System.Collections.Concurrent;

namespace UXDivers.Navigation;

/// <summary>
/// Thread-safe key/value store where each key can be registered once only.
/// </summary>
public abstract class Registry<TKey, TValue> : IRegistry<TKey, TValue>
    where TKey : notnull
{
    private readonly ConcurrentDictionary<TKey, TValue> _values;

    /// <summary>
    /// Initializes a new instance of the Registry class.
    /// </summary>
    public Registry()
    {
        _values = [];
    }

    /// <summary>
    /// Initializes a new instance of the Registry class with a specified initial collection of key-value pairs.
    /// </summary>
    /// <param name="initialValues">The collection of key-value pairs to add to the registry. Cannot be <see langword="null"/>.</param>
    /// <exception cref="ArgumentNullException">Thrown if <paramref name="initialValues"/> is <see langword="null"/>.</exception>
    public Registry(IEnumerable<KeyValuePair<TKey, TValue>> initialValues) : this()
    {
        ArgumentNullException.ThrowIfNull(initialValues);
        
        foreach (var kvp in initialValues) RegisterValue(kvp.Key, kvp.Value);
    }

    /// <summary>
    /// Throws KeyNotFoundException for an unknown key; use TryGetValueForKey to avoid that.
    /// </summary>
    public TValue this[TKey key] => _values[key];

    public bool IsKeyRegistered(TKey key) => _values.ContainsKey(key);

    public virtual bool TryGetValueForKey(TKey key, out TValue value) => _values.TryGetValue(key, out value);

    public void RegisterValue(TKey key, TValue value)
    {
        // Duplicate keys throw instead of overwriting, so a conflicting registration is detected
        // at once.
        if (!_values.TryAdd(key, value)) throw new InvalidOperationException($"A value with the key '{key}' is already registered.");

        OnValueRegistered(key, value);
    }

    public void UnregisterValue(TKey key)
    {
        // Unregistering an unknown key does nothing, and the hook runs only for a value that was
        // actually removed.
        if (_values.TryRemove(key, out var value)) OnValueUnregistered(key, value);
    }

    /// <summary>
    /// Enumerating a ConcurrentDictionary does not lock it, so entries added or removed during
    /// enumeration may or may not appear.
    /// </summary>
    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => _values.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    protected void OnValueRegistered(TKey key, TValue value)
    {
    }

    protected virtual void OnValueUnregistered(TKey key, TValue value)
    {
    }
}
