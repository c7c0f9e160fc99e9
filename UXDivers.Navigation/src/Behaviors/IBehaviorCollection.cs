/*
 * Contract for a string-keyed set of behaviors on one target type.
 */
namespace UXDivers.Navigation.Behaviors;

public interface IBehaviorCollection<TTarget> : IEnumerable<IBehavior<TTarget>> where TTarget : class
{
    void Add(string key, IBehavior<TTarget> behavior);
    void Remove(string key);
    void Clear();
}
