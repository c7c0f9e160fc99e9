/*
 * Registers a callback definition whose id is the full name of type T, so each type names one kind
 * of scope.
 */
using Microsoft.Extensions.DependencyInjection;
using System;

namespace UXDivers.Navigation.Scopes;

public static class ScopeRegistryBuilderExtensions
{
    public static IScopeRegistryBuilder AddScopeDefinition<T>(
        this IScopeRegistryBuilder builder,
        Action<IServiceCollection> configureServices)
    {
        return builder.AddScopeDefinition(typeof(T).FullName, configureServices);
    }
}
