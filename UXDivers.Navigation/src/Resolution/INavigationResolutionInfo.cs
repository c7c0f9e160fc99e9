/*
 * Names a navigation destination and the type it resolves to.
 */
using System;
namespace UXDivers.Navigation.Resolution;
public interface INavigationResolutionInfo
{
    string Name { get; }
    Type TargetType { get; }
}
