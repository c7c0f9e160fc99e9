/*
 * Copies the global registrations into a scope's collection. Open generic registrations are copied
 * as registrations, so the scope's provider resolves them itself. Every non-generic registration,
 * keyed or not, is replaced by a factory that asks the global provider for the service, so the
 * scope receives the global container's instances under the original lifetime.
 */
using Microsoft.Extensions.DependencyInjection;
using System;

namespace UXDivers.Navigation.Scopes;

internal static class ServiceCollectionUtils
{
    public static void CloneServiceCollectionUsingServiceProvider(IServiceCollection from,
        IServiceCollection to,
        IServiceProvider serviceProvider)
    {
        // Descriptors are visited in order, so later global registrations still follow earlier
        // ones in the scope's collection.
        foreach (var serviceDescriptor in from)
        {
            // Enhanced handling for open generics
            if (serviceDescriptor.ServiceType.IsGenericTypeDefinition)
            {
                // Keyed descriptors throw on the non-keyed ImplementationType,
                // ImplementationFactory and ImplementationInstance getters, so this branch must
                // stay first.
                if (serviceDescriptor.IsKeyedService)
                {
                    // Keyed open generic: the descriptor is immutable, so it is copied with its key
                    to.Add(serviceDescriptor);
                }
                else if (serviceDescriptor.ImplementationType != null)
                {
                    // Register open generic implementation type directly
                    to.Add(new ServiceDescriptor(
                        serviceDescriptor.ServiceType,
                        serviceDescriptor.ImplementationType,
                        serviceDescriptor.Lifetime));
                }
                else if (serviceDescriptor.ImplementationFactory != null)
                {
                    // Register factory-based open generic
                    to.Add(new ServiceDescriptor(
                        serviceDescriptor.ServiceType,
                        serviceDescriptor.ImplementationFactory,
                        serviceDescriptor.Lifetime));
                }
                else if (serviceDescriptor.ImplementationInstance != null)
                {
                    // Rare: Instance of an open generic
                    to.Add(new ServiceDescriptor(
                        serviceDescriptor.ServiceType,
                        serviceDescriptor.ImplementationInstance));
                }
            }
            // Non-generic keyed services
            else if (serviceDescriptor.ServiceKey != null)
            {
                // One resolver per descriptor captures the type, key and provider for the factory
                // below.
                var keyedResolver = new KeyedServiceResolver(
                    serviceDescriptor.ServiceType,
                    serviceDescriptor.ServiceKey,
                    serviceProvider);

                // The factory resolves with the key stored in the descriptor through
                // GetRequiredKeyedService, so a missing service throws at resolution time.
                to.Add(new ServiceDescriptor(
                    serviceDescriptor.ServiceType,
                    serviceDescriptor.ServiceKey,
                    (_, key) => keyedResolver.GetService(key),
                    serviceDescriptor.Lifetime));
            }
            // Non-generic, non-keyed services
            else
            {
                // Resolution is deferred: nothing is taken from the global provider until the
                // scope asks for the type.
                var resolver = new ServiceResolver(serviceDescriptor.ServiceType, serviceProvider);

                // The lifetime is kept, but the instance comes from the global provider; for a
                // global singleton the scope gets that same object.
                to.Add(new ServiceDescriptor(
                    serviceDescriptor.ServiceType,
                    (_) => resolver.GetService(),
                    serviceDescriptor.Lifetime));
            }
        }
    }

    private class ServiceResolver
    {
        private readonly Type _serviceType;
        private readonly IServiceProvider _serviceProvider;

        public ServiceResolver(Type serviceType, IServiceProvider serviceProvider)
        {
            _serviceType = serviceType;
            _serviceProvider = serviceProvider;
        }

        public object GetService()
        {
            // GetRequiredService throws InvalidOperationException if the global provider cannot
            // supply the type.
            return _serviceProvider.GetRequiredService(_serviceType);
        }
    }

    private class KeyedServiceResolver
    {
        private readonly Type _serviceType;
        private readonly object _serviceKey;
        private readonly IServiceProvider _serviceProvider;

        public KeyedServiceResolver(Type serviceType, object serviceKey, IServiceProvider serviceProvider)
        {
            _serviceType = serviceType;
            _serviceKey = serviceKey;
            _serviceProvider = serviceProvider;
        }

        public object GetService(object key)
        {
            return _serviceProvider.GetRequiredKeyedService(_serviceType, _serviceKey);
        }
    }
}
