namespace UXDivers.Navigation.Behaviors;

public interface IBehaviorRegistry<T> where T : class, IBehaviorHost<T>
{
    /// <summary>
    /// Creates each registered behavior from the service provider and adds it to the target under
    /// its key.
    /// </summary>
    void ApplyBehaviors(T target, IServiceProvider serviceProvider);
}
