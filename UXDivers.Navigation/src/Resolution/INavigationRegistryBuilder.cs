/*
 * Declares a fluent builder that registers views and view models under an optional name and
 * produces an INavigationRegistry through Build. Each registration method takes a flag for
 * service-collection registration and returns a configuration builder, so further setup can be
 * chained.
 */
using System;
using System.Diagnostics.CodeAnalysis;
namespace UXDivers.Navigation.Resolution;
public interface INavigationRegistryBuilder
{
    /// <summary>
    /// The DynamicallyAccessedMembers annotation keeps the public constructors of the annotated
    /// type from being removed by trimming.
    /// </summary>
    IViewConfigurationBuilder<TView> RegisterView<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] TView>(string? name = null, bool registerInServiceCollection = true);
    IOutletConfigurationBuilder<TViewModel> RegisterViewModel<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] TViewModel>(string? name = null, bool registerInServiceCollection = true);
    IOutletConfigurationBuilder<TViewModelInterface> RegisterViewModel<TViewModelInterface, [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] TViewModelImplementation>(string? name = null, bool registerInServiceCollection = true) where TViewModelImplementation : class, TViewModelInterface;
    /// <summary>
    /// Takes types known only at run time, so it returns a builder over object.
    /// </summary>
    IOutletConfigurationBuilder<object> RegisterViewModel(Type viewModelInterfaceType, [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] Type viewModelImplementationType, string? name = null, bool registerInServiceCollection = true);

    INavigationRegistry Build();
}
