/*
 * Base for a scope: the registry calls ConfigureServices to add the scope's own registrations,
 * builds a provider from them, then calls Initialize to hand the provider over. Services works
 * only after that and until disposal, which also disposes the provider when it is disposable.
 */
using Microsoft.Extensions.DependencyInjection;
using System;

namespace UXDivers.Navigation.Scopes;

public abstract class ScopeBase : DisposableObject, IScope
{
    private readonly IServiceCollection _serviceDescriptors;
    private IServiceProvider _scopeServiceProvider;

    public ScopeBase(string id, IServiceCollection serviceDescriptors)
    {
        Id = id;
        _serviceDescriptors = serviceDescriptors;
    }

    public string Id { get; }

    public IServiceProvider Services
    {
        get
        {
            ThrowIfDisposed();

            // Null before Initialize, so early access throws instead of returning null.
            return _scopeServiceProvider ?? throw new InvalidOperationException("Scope service provider is not available.");
        }
    }

    void IScope.ConfigureServices(IServiceCollection services)
    {
        ThrowIfDisposed();

        // Added after the cloned global entry, so a plain GetService in this scope returns this
        // scope's id rather than the global null.
        services.AddSingleton<IScopeInformation>(_ => new ScopeInformation(Id));
        ConfigureServices(services);
    }

    void IScope.Initialize(IServiceProvider serviceProvider)
    {
        ThrowIfDisposed();

        _scopeServiceProvider = serviceProvider;
        OnInitialize(serviceProvider);
    }

    protected virtual void ConfigureServices(IServiceCollection services)
    {
    }

    protected virtual void OnInitialize(IServiceProvider serviceProvider)
    {
    }

    protected override void DisposeManagedResources()
    {
        if (_scopeServiceProvider is IDisposable disposable)
        {
            disposable.Dispose();
            _scopeServiceProvider = null;
        }

        base.DisposeManagedResources();
    }
}
