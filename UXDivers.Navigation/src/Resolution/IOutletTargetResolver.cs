/*
 * Declares the resolution of a navigation Uri into its resolution information.
 */
using System;
namespace UXDivers.Navigation.Resolution;
internal interface IOutletTargetResolver
{
    INavigationResolutionInfo ResolveTarget(Uri uri);
}
