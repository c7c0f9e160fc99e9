/*
 * Registry contract: indexed and non-throwing lookups, registration checks, register and
 * unregister, and enumeration as key-value pairs.
 */
namespace UXDivers.Navigation;

public interface IRegistry<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    where TKey : notnull
{
    TValue this[TKey key] { get; }

    bool IsKeyRegistered(TKey key);

    bool TryGetValueForKey(TKey key, out TValue value);

    void RegisterValue(TKey key, TValue value);

    void UnregisterValue(TKey key);
}
