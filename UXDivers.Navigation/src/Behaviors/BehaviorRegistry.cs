using Microsoft.Extensions.DependencyInjection;

namespace UXDivers.Navigation.Behaviors;

/// <summary>
/// Applies behaviors in registration order, so behaviors registered by the library run before the
/// app's.
/// </summary>
internal class BehaviorRegistry<T> : IBehaviorRegistry<T> where T : class, IBehaviorHost<T>
{
    private readonly List<(string Key, Type BehaviorType)> _behaviors = [];

    public void Register(string key, Type behaviorType) => _behaviors.Add((key, behaviorType));

    public void ApplyBehaviors(T target, IServiceProvider serviceProvider)
    {
        foreach (var (key, behaviorType) in _behaviors)
            target.Behaviors.Add(key, (IBehavior<T>)ActivatorUtilities.CreateInstance(serviceProvider, behaviorType));
    }
}
