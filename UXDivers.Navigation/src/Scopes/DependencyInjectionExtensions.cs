/*
 * Registers the scope system in the global container: a global IScopeInformation with a null scope
 * id, the definition factory, and a registry singleton. The registry's factory runs on first
 * resolution, builds the registry from this same service collection and applies the caller's scope
 * definitions to it.
 */
using Microsoft.Extensions.DependencyInjection;
using System;

namespace UXDivers.Navigation.Scopes;

public static class DependencyInjectionExtensions
{
    public static IServiceCollection ConfigureScopes(this IServiceCollection services,
        Action<IServiceCollection> defaultScopeBuilder,
        Action<IScopeRegistryBuilder> scopeRegistryBuilder)
    {
        services.AddSingleton<IScopeInformation>(_ => new ScopeInformation(null));
        services.AddSingleton<IScopeDefinitionFactory, ScopeDefinitionFactory>();
        services.AddSingleton<IScopeRegistry>((globalServiceProvider) =>
        {
            var definitionFactory = globalServiceProvider.GetRequiredService<IScopeDefinitionFactory>();
            var registry = new ScopeRegistry(globalServiceProvider, defaultScopeBuilder, services);

            var registryBuilder = new ScopeRegistryBuilder(definitionFactory);
            scopeRegistryBuilder(registryBuilder);

            registryBuilder.Build(registry);

            return registry;
        });

        return services;
    }
}
