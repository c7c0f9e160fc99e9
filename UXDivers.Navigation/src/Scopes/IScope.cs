using System;
using Microsoft.Extensions.DependencyInjection;

namespace UXDivers.Navigation.Scopes;

/// <summary>
/// Represents a scope that encapsulates a service provider for resolving scoped services at runtime. Provides methods to configure services, initialize the
/// scope, and unique identifier for the scope instance. Inherits from IDisposable to enable proper cleanup of resources.
/// </summary>
public interface IScope : IDisposable
{
    /// <summary>
    /// Gets the unique identifier for this instance.
    /// </summary>
    string Id { get; }
    
    /// <summary>
    /// Gets the service provider associated with the current context.
    /// </summary>
    IServiceProvider Services { get; }
    
    /// <summary>
    /// Configures services for dependency injection by registering them with the provided service collection.
    /// </summary>
    /// <param name="services">The service collection to which services will be registered. Cannot be null.</param>
    void ConfigureServices(IServiceCollection services);

    /// <summary>
    /// Initializes the component using the specified service provider.
    /// </summary>
    /// <param name="serviceProvider">The service provider to use for resolving dependencies. Cannot be null.</param>
    void Initialize(IServiceProvider serviceProvider);
}
