/*
 * Collects scope definitions from the configuration callback and pushes them into a registry in
 * Build. The default definition is held apart: each AddDefaultScopeDefinition call replaces the
 * previous one. Build sets the default on the registry before registering the other definitions in
 * the order they were added.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;

namespace UXDivers.Navigation.Scopes;

internal class ScopeRegistryBuilder : IScopeRegistryBuilder
{
    private readonly IScopeDefinitionFactory _scopeDefinitionFactory;
    private readonly List<IScopeDefinition> _scopeDefinitions;
    private IScopeDefinition _defaultScopeDefinition;

    public ScopeRegistryBuilder(IScopeDefinitionFactory scopeDefinitionFactory)
    {
        _scopeDefinitionFactory = scopeDefinitionFactory;
        _scopeDefinitions = [];
    }

    public IScopeRegistryBuilder AddDefaultScopeDefinition(Action<IServiceCollection> configureServices)
    {
        _defaultScopeDefinition = new DefaultScopeDefinition(configureServices);

        return this;
    }

    public IScopeRegistryBuilder AddDefaultScopeDefinition<T>() where T : class, IScopeDefinition, new()
    {
        _defaultScopeDefinition = new T();

        return this;
    }

    public IScopeRegistryBuilder AddScopeDefinition(string id, Action<IServiceCollection> configureServices)
    {
        // The factory rejects a null or blank id and a null callback here, at configuration time.
        var scopeDefinition = _scopeDefinitionFactory.CreateScopeDefinition(id, configureServices);

        _scopeDefinitions.Add(scopeDefinition);

        return this;
    }

    public IScopeRegistryBuilder AddScopeDefinition<T>() where T : class, IScopeDefinition, new()
    {
        var scopeDefinition = _scopeDefinitionFactory.CreateScopeDefinition<T>();

        _scopeDefinitions.Add(scopeDefinition);

        return this;
    }

    public IScopeRegistryBuilder AddScopeDefinition(IScopeDefinition scopeDefinition)
    {
        // Not validated here; a null definition or a blank Id makes Build throw from the registry.
        _scopeDefinitions.Add(scopeDefinition);

        return this;
    }

    public void Build(IScopeRegistry scopeRegistry)
    {
        ArgumentNullException.ThrowIfNull(scopeRegistry);

        if (_defaultScopeDefinition != null)
        {
            scopeRegistry.SetDefaultScopeDefinition(_defaultScopeDefinition);
        }

        foreach (var scopeDefinition in _scopeDefinitions)
        {
            // The result is ignored, so when two definitions share an id the one added first is
            // kept without any error.
            scopeRegistry.TryRegisterDefinition(scopeDefinition);
        }
    }

    /// <summary>
    /// Default definition built from a callback, with the fixed default id. It is not added to the
    /// definition map; the registry reaches it through its fallback for unknown ids.
    /// </summary>
    private class DefaultScopeDefinition : IScopeDefinition
    {
        private readonly Action<IServiceCollection> _configureServices;

        public DefaultScopeDefinition(Action<IServiceCollection> configureServices)
        {
            _configureServices = configureServices;
        }

        public string Id => IScopeDefinition.DefaultId;

        public void ConfigureServices(IServiceCollection services)
        {
            _configureServices(services);
        }
    }
}
