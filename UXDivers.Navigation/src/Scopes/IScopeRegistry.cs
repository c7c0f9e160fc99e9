namespace UXDivers.Navigation.Scopes;

/// <summary>
/// Defines a registry for managing scope definitions and scope instances, enabling registration and retrieval of scopes
/// by definition and instance identifiers.
/// </summary>
public interface IScopeRegistry
{
    /// <summary>
    /// Attempts to register the specified scope definition in the current context.
    /// </summary>
    /// <param name="scopeDefinition">The scope definition to register. Cannot be null.</param>
    /// <returns>true if the scope definition was successfully registered; otherwise, false.</returns>
    bool TryRegisterDefinition(IScopeDefinition scopeDefinition);
    
    /// <summary>
    /// Creates a scope instance from a registered definition; false means no scope was created.
    /// </summary>
    bool TryRegisterScope(
        string scopeDefinitionId, 
        string instanceId,
        out IScope scope);
    
    /// <summary>
    /// Registers a scope that already exists; false means it was not added.
    /// </summary>
    bool TryRegisterScope(IScope scope);
    
    IScope? GetScope(string scopeId);

    void UnregisterScope(string scopeId);

    /// <summary>
    /// Sets the definition used when no other definition is given.
    /// </summary>
    void SetDefaultScopeDefinition(IScopeDefinition scopeDefinition);
}
