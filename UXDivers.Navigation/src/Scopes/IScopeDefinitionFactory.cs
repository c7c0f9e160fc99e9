using System;
using Microsoft.Extensions.DependencyInjection;

namespace UXDivers.Navigation.Scopes;

/// <summary>
/// Defines methods for creating scope definitions, enabling configuration of services for dependency injection
/// containers. Implementations are responsible for producing scopes that encapsulate service registration logic.
/// </summary>
public interface IScopeDefinitionFactory
{
    /// <summary>
    /// Builds a definition from an id and a delegate that registers its services.
    /// </summary>
    IScopeDefinition CreateScopeDefinition(
        string id,
        Action<IServiceCollection> configureServices);
    
    /// <summary>
    /// Builds a definition by creating T with its parameterless constructor.
    /// </summary>
    IScopeDefinition CreateScopeDefinition<T>() where T : class, IScopeDefinition, new();
}
