namespace UXDivers.Navigation.Behaviors;

/// <summary>
/// Defines attachment and detachment operations for behaviors associated with a specified target type.
/// </summary>
/// <remarks>Implement this interface to enable dynamic attachment and detachment of behaviors to and from
/// target objects at runtime. Behaviors typically encapsulate reusable logic that can be applied to different targets,
/// such as UI controls or business objects. All implementations are responsible for managing any necessary state or
/// resources when attaching or detaching.</remarks>
/// <typeparam name="T">The type of object to which the behavior can be attached. Must be a reference type.</typeparam>
public interface IBehavior<T> where T : class
{
    /// <summary>
    /// Attaches the specified behavior to the target.
    /// </summary>
    /// <param name="target">The target instance to which the behavior will be attached. Cannot be null.</param>
    void Attach(T target);
    
    /// <summary>
    /// Removes the specified behavior from the target object.
    /// </summary>
    /// <param name="target">The target object from which the behavior will be detached. Cannot be null.</param>
    void Detach(T target);
}
