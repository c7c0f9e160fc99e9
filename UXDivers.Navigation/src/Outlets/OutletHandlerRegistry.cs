/*
 * Maps control types to factories that build outlet handlers for a host object. Register stores a
 * factory that constructs THandler through dependency injection, passing the host as an extra
 * constructor argument. ProvideForHost picks a factory by the host's runtime type and calls it
 * with the service provider captured at construction.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;
using UXDivers.Navigation.Outlets;

namespace UXDivers.Navigation.Outlets;

internal class OutletHandlerRegistry : Registry<Type, Func<IServiceProvider, object, IOutletHandler>>, IOutletHandlerRegistry
{
    private readonly IServiceProvider _serviceProvider;

    public OutletHandlerRegistry(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public void Register<
        TControl,
        [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)]
        THandler>()
        where THandler : class, IOutletHandler
    {
        RegisterValue(
            typeof(TControl),
            (sp, h) => (IOutletHandler)ActivatorUtilities.CreateInstance<THandler>(sp, h)
        );
    }

    public IOutletHandler ProvideForHost(object outletHost)
    {
        ArgumentNullException.ThrowIfNull(outletHost);

        var hostType = outletHost.GetType();
        // An exact runtime-type match wins. Otherwise the loop takes the first registration whose
        // key is a base class or interface of the host type, in the registry's enumeration order.
        // For example, a host whose type derives from a registered base type falls through to the
        // loop.
        if (TryGetValueForKey(hostType, out var exactHandlerFactory))
        {
            return exactHandlerFactory(_serviceProvider, outletHost);
        }

        foreach (var registration in this)
        {
            if (registration.Key.IsAssignableFrom(hostType))
            {
                return registration.Value(_serviceProvider, outletHost);
            }
        }

        throw new InvalidOperationException(
            $"No view host registered for outlet host type '{hostType}' or any of its interfaces/base classes.");
    }
}
