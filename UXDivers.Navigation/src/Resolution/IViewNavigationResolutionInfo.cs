/*
 * Adds the view model type paired with a resolved view.
 */
using System;
namespace UXDivers.Navigation.Resolution;
public interface IViewNavigationResolutionInfo : INavigationResolutionInfo
{
    Type ViewModelType { get; }
}
