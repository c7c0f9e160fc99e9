/*
 * Carries a provider's scope id, which is null for the global container.
 */
namespace UXDivers.Navigation.Scopes;

internal sealed class ScopeInformation : IScopeInformation
{
    public ScopeInformation(string scopeId)
    {
        ScopeId = scopeId;
    }

    public string ScopeId { get; }
}
