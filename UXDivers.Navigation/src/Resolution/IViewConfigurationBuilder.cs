/*
 * Extends outlet configuration for views with WithViewModel overloads that attach a view model
 * type to the view. Each overload returns the same builder type, so calls can be chained, and
 * AsOutletTarget is inherited.
 */
using System;
using System.Diagnostics.CodeAnalysis;
namespace UXDivers.Navigation.Resolution;
public interface IViewConfigurationBuilder<TView> : IOutletConfigurationBuilder<TView>
{
    IViewConfigurationBuilder<TView> WithViewModel<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] TViewModel>(bool registerInServiceCollection = true);
    /// <summary>
    /// The constraint requires the implementation to be a class assignable to the interface type.
    /// </summary>
    IViewConfigurationBuilder<TView> WithViewModel<TViewModelInterface, [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] TViewModelImplementation>(bool registerInServiceCollection = true) where TViewModelImplementation : class, TViewModelInterface;

    /// <summary>
    /// These overloads take types known only at run time, and the annotation keeps their public
    /// constructors through trimming.
    /// </summary>
    IViewConfigurationBuilder<TView> WithViewModel([DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] Type viewModelType, bool registerInServiceCollection = true);
    IViewConfigurationBuilder<TView> WithViewModel(Type viewModelInterfaceType, [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] Type viewModelImplementationType, bool registerInServiceCollection = true);
}
