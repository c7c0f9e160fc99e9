namespace UXDivers.Navigation.Scopes;

/// <summary>
/// Represents information about a scope, including its unique identifier.
/// </summary>
public interface IScopeInformation
{
    /// <summary>
    /// Gets the unique identifier for the scope.
    /// </summary>
    string ScopeId { get; }
}
