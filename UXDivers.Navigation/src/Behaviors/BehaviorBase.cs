namespace UXDivers.Navigation.Behaviors;

/// <summary>
/// Represents a base class for behavior that can be attached to and detached from a target.
/// </summary>
public abstract class BehaviorBase<T> : IBehavior<T> where T : class
{
    private T? _target;
    
    /// <summary>
    /// Gets the target associated with this instance, ensuring it is not null before use.
    /// </summary>
    /// <remarks>
    /// <para>This property is the recommended way to access the target instance within the class. It provides built-in
    /// safety to prevent errors when the target has not been set, making code more robust.</para>
    /// <para>If you prefer to avoid the property and access the private field directly, you must ensure that its value
    /// is checked for null before use, as direct access will not enforce this requirement.</para>
    /// </remarks>
    protected T Target
    {
        get
        {
            // Reads the field once, so the null check and the return see the same value.
            var target = _target;
            if (target == null)
                throw new InvalidOperationException("Behavior is not attached to a target.");

            return target;
        }
    }

    /// <summary>
    /// Attaches the specified behavior to the management target.
    /// </summary>
    /// <param name="target">The management target to associate with this behavior. Cannot be null.</param>
    void IBehavior<T>.Attach(T target)
    {
        // Sets the target before OnAttached, so overrides can use Target; attaching again replaces
        // the old target without calling OnDetached.
        _target = target;
        OnAttached();
    }

    /// <summary>
    /// Detaches the behavior from the management target.
    /// </summary>
    /// <param name="target">The management target from which the behavior will be detached.</param>
    void IBehavior<T>.Detach(T target)
    {
        // A detach for any other target, or when not attached, is ignored.
        if (_target != target)
        {
            return;
        }
        
        // OnDetached runs while Target is still valid; clearing it afterwards makes later Target
        // reads throw.
        OnDetached();
        _target = null;
    }

    /// <summary>
    /// Called when the behavior has been attached to a management target. Override to perform initialization when
    /// attached.
    /// </summary>
    /// <remarks>Override this method to customize behavior when the management target is attached. This is
    /// typically used to initialize state or register event handlers.</remarks>
    protected virtual void OnAttached()
    {
    }

    /// <summary>
    /// Called when the behavior is detached from its associated management target.
    /// </summary>
    /// <remarks>Override this method to perform cleanup or finalization actions when the behavior no longer
    /// interacts with the management target. This method is invoked before the target reference is cleared.</remarks>
    protected virtual void OnDetached()
    {
    }
}
