/*
 * Value-equal key for an outlet: a required name plus an optional scope, shown as "name@scope" or
 * just the name. Create is the only way to build one, and a null name throws.
 */
using System;

namespace UXDivers.Navigation.Outlets;

public sealed record OutletIdentifier
{
    public string Name { get; }
    public string? ScopeId { get; }

    private OutletIdentifier(string name, string? scopeId)
    {
        Name = name ?? throw new ArgumentNullException(nameof(name));
        ScopeId = scopeId;
    }

    public static OutletIdentifier Create(string name, string? scopeId = null) =>
        new(name, scopeId);
    
    public override string ToString()
    {
        return ScopeId != null ? $"{Name}@{ScopeId}" : Name;
    }
}
