/*
 * Keeps scope definitions and live scopes by id and builds each scope's container. A new scope
 * gets a fresh collection holding forwarders to the global services, then the default scope
 * builder's registrations, then its definition's, then the scope's own, and a provider is built
 * from that list. Definitions are looked up by id with a fallback to the default definition.
 * Removing a scope or disposing the registry disposes the scopes it holds.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace UXDivers.Navigation.Scopes;

internal class ScopeRegistry : DisposableObject, IScopeRegistry
{
    private readonly IServiceProvider _globalServiceProvider;
    private readonly Action<IServiceCollection> _defaultScopeBuilder;
    private readonly IServiceCollection _globalServiceCollection;

    private readonly ConcurrentDictionary<string, IScopeDefinition> _scopeDefinitions = new();
    private readonly ConcurrentDictionary<string, IScope> _scopes = new();
    /// <summary>
    /// Guards the default definition so its Id and the definition itself are read as one consistent
    /// pair.
    /// </summary>
    private readonly object _defaultScopeDefinitionLock = new();
    private IScopeDefinition _defaultScopeDefinition;

    public ScopeRegistry(IServiceProvider serviceProvider, Action<IServiceCollection> defaultScopeBuilder, IServiceCollection globalServiceCollection)
    {
        _globalServiceProvider = serviceProvider;
        _defaultScopeBuilder = defaultScopeBuilder;
        _globalServiceCollection = globalServiceCollection;
    }

    public bool TryRegisterDefinition(IScopeDefinition scopeDefinition)
    {
        ArgumentNullException.ThrowIfNull(scopeDefinition);
        ArgumentException.ThrowIfNullOrWhiteSpace(scopeDefinition.Id);

        // The first definition with an id wins; a later one with the same id returns false and is
        // dropped.
        return _scopeDefinitions.TryAdd(scopeDefinition.Id, scopeDefinition);
    }

    public bool TryRegisterScope(string scopeDefinitionId, string instanceId, out IScope scope)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scopeDefinitionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(instanceId);

        scope = null;

        if (_scopes.TryGetValue(instanceId, out _))
        {
            return false;
        }

        var definitionId = scopeDefinitionId;

        // An unknown definition id falls back to the default definition, whose id then names the
        // scope; with no default the call returns false.
        if (!_scopeDefinitions.TryGetValue(scopeDefinitionId, out var definition))
        {
            lock (_defaultScopeDefinitionLock)
            {
                if (_defaultScopeDefinition == null)
                {
                    return false;
                }
                
                definitionId = _defaultScopeDefinition.Id;
                definition = _defaultScopeDefinition;
            }
        }

        try
        {
            var serviceCollection = CreateScopeServiceCollection();

            definition?.ConfigureServices(serviceCollection);

            // For definition "orders" and instance "7" the key is "orders_7"; with the builder's
            // callback default it would be "$default_7".
            var scopeId = GetScopeId(definitionId, instanceId);

            scope = new DefaultScope(scopeId, serviceCollection);

            ConfigureScope(scope, serviceCollection);

            // Returns false if another scope with the same key got in first; the scope just built
            // is then not stored.
            return _scopes.TryAdd(scope.Id, scope);
        }
        catch (Exception e)
        {
            throw new Exception("Failed to register scope.", e);
        }
    }

    public bool TryRegisterScope(IScope scope)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentException.ThrowIfNullOrWhiteSpace(scope.Id);

        // The caller's scope keeps its own Id and is claimed in the map before its container is
        // built, so a duplicate id returns false without building anything.
        if (!_scopes.TryAdd(scope.Id, scope))
        {
            return false;
        }

        try
        {
            var serviceCollection = CreateScopeServiceCollection();

            ConfigureScope(scope, serviceCollection);
        }
        catch (Exception e)
        {
            throw new Exception("Failed to register scope.", e);
        }

        return true;
    }

    public IScope GetScope(string scopeId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scopeId);

        // Returns null when no scope has this id.
        return _scopes.GetValueOrDefault(scopeId);
    }

    public void UnregisterScope(string scopeId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scopeId);

        // An unknown id is ignored; a removed scope is disposed.
        if (_scopes.TryRemove(scopeId, out var scope))
        {
            scope.Dispose();
        }
    }

    public void SetDefaultScopeDefinition(IScopeDefinition scopeDefinition)
    {
        lock (_defaultScopeDefinitionLock)
        {
            _defaultScopeDefinition = scopeDefinition;
        }
    }

    protected override void DisposeManagedResources()
    {
        foreach (var scope in _scopes.Values)
        {
            scope.Dispose();
        }

        _scopes.Clear();
        _scopeDefinitions.Clear();

        base.DisposeManagedResources();
    }

    private static string GetScopeId(string scopeDefinitionId, string instanceId)
    {
        return $"{scopeDefinitionId}_{instanceId}";
    }

    private void ConfigureScope(IScope scope, IServiceCollection serviceCollection)
    {
        scope.ConfigureServices(serviceCollection);

        var serviceProvider = serviceCollection.BuildServiceProvider();

        scope.Initialize(serviceProvider);
    }

    private IServiceCollection CreateScopeServiceCollection()
    {
        var childCollection = new ServiceCollection();

        // Non-generic global registrations become forwarders into the global provider, so
        // scope-level resolutions of those types reach the global instances.
        ServiceCollectionUtils.CloneServiceCollectionUsingServiceProvider(_globalServiceCollection, childCollection, _globalServiceProvider);

        _defaultScopeBuilder.Invoke(childCollection);

        return childCollection;
    }

    private sealed class DefaultScope : ScopeBase
    {
        public DefaultScope(string id, IServiceCollection serviceDescriptors) : base(id, serviceDescriptors)
        {
        }
    }
}
