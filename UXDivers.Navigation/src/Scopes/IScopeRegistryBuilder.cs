using System;
using Microsoft.Extensions.DependencyInjection;

namespace UXDivers.Navigation.Scopes;

/// <summary>
/// Defines a builder interface for configuring and registering scope definitions and services for dependency injection
/// scenarios.
/// </summary>
/// <remarks>The IScopeRegistryBuilder provides methods to add scope definitions, specify default scopes, and
/// build scope registries for various service container integrations. Use this interface to customize how services and
/// scopes are resolved and managed within an application.</remarks>
public interface IScopeRegistryBuilder
{
    /// <summary>
    /// Adds a default scope definition to the service registry using the specified service configuration delegate.
    /// </summary>
    /// <param name="configureServices">A delegate that configures services to be registered in the scope. The delegate receives an IServiceCollection
    /// instance to which services can be added.</param>
    /// <returns>An IScopeRegistryBuilder instance that can be used to further configure the registry.</returns>
    IScopeRegistryBuilder AddDefaultScopeDefinition(Action<IServiceCollection> configureServices);
    
    /// <summary>
    /// Adds the default scope definition for the specified scope definition type to the registry builder.
    /// </summary>
    /// <typeparam name="T">The type of the scope definition to add as the default scope. Must be a reference type that implements IScopeDefinition
    /// and has a parameterless constructor.</typeparam>
    /// <returns>An IScopeRegistryBuilder instance that can be used to further configure the registry.</returns>
    IScopeRegistryBuilder AddDefaultScopeDefinition<T>()
        where T : class, IScopeDefinition, new();
    
    /// <summary>
    /// Adds a scope definition with the specified identifier and configuration to the scope registry.
    /// </summary>
    /// <param name="id">The unique identifier for the scope definition.</param>
    /// <param name="configureServices">A delegate that configures the services to be registered for this scope definition.</param>
    /// <returns>An IScopeRegistryBuilder instance that can be used to further configure the registry.</returns>
    IScopeRegistryBuilder AddScopeDefinition(
        string id,
        Action<IServiceCollection> configureServices);
    
    /// <summary>
    /// Adds a scope definition of type T to the registry, allowing its services to be resolved per scope.
    /// </summary>
    /// <typeparam name="T">The type of scope definition to add. Must implement IScopeDefinition, be a reference type, and have a parameterless constructor.</typeparam>
    /// <returns>An IScopeRegistryBuilder instance that can be used to further configure the registry.</returns>
    IScopeRegistryBuilder AddScopeDefinition<T>()
        where T : class, IScopeDefinition, new();
    
    /// <summary>
    /// Adds the specified scope definition to the registry, enabling its use in service scoping.
    /// </summary>
    /// <param name="scopeDefinition">The scope definition to add. Cannot be null.</param>
    /// <returns>An IScopeRegistryBuilder instance that can be used to further configure the registry.</returns>
    IScopeRegistryBuilder AddScopeDefinition(IScopeDefinition scopeDefinition);

    /// <summary>
    /// Builds and populates the specified service registry with the current registration information.
    /// </summary>
    /// <param name="scopeRegistry">The service registry to populate. This object will have its services registered based on the current
    /// configuration. Cannot be null.</param>
    void Build(IScopeRegistry scopeRegistry);
}
