/*
 * Creates scope definitions in one of two ways: from an id plus a configuration callback, both
 * validated up front, or by constructing a definition type with its parameterless constructor. The
 * callback form wraps the delegate, and its ConfigureServices simply forwards to it.
 */
using Microsoft.Extensions.DependencyInjection;
using System;

namespace UXDivers.Navigation.Scopes;

internal class ScopeDefinitionFactory : IScopeDefinitionFactory
{
    public IScopeDefinition CreateScopeDefinition(string id, Action<IServiceCollection> configureServices)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(configureServices);

        return new ActionScopeDefinition(id, configureServices);
    }

    public IScopeDefinition CreateScopeDefinition<T>() where T : class, IScopeDefinition, new()
    {
        // No validation here; a null or blank Id is rejected only when the registry registers the
        // definition.
        return new T();
    }

    private sealed class ActionScopeDefinition : IScopeDefinition
    {
        private readonly Action<IServiceCollection> _configureServices;

        public ActionScopeDefinition(string id, Action<IServiceCollection> configureServices)
        {
            Id = id;
            _configureServices = configureServices;
        }

        public string Id { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            _configureServices(services);
        }
    }
}
