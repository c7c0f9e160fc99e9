namespace UXDivers.Navigation.Behaviors;

/// <summary>
/// Represents an object that can host behaviors for a specified target type.
/// </summary>
/// <typeparam name="TTarget">The type of target to which behaviors can be attached. Must be a reference type.</typeparam>
public interface IBehaviorHost<TTarget> where TTarget : class
{
    /// <summary>
    /// One collection for each host, with behaviors for that host type.
    /// </summary>
    IBehaviorCollection<TTarget> Behaviors { get; }
}
