/*
 * Picks modal transitions per page: when a target presenter's content has
 * Shell.AppearingTransitionProperty or Shell.DisappearingTransitionProperty set on it, that value
 * is used. Otherwise the choice falls back to the base TransitionManager.
 */
using Avalonia;
using Avalonia.Controls;
using UXDivers.Navigation.Avalonia.Transitions;
using UXDivers.Navigation.Outlets;

namespace UXDivers.Navigation.Avalonia.Controls;

internal class ShellTransitionManager : TransitionManager
{
    protected override ITransition? GetAppearingTransition(Visual visual)
    {
        if (visual is ITargetPresenter presenter)
        {
            if (presenter.Content is Visual v && v.IsSet(Shell.AppearingTransitionProperty))
            {
                return v.GetValue(Shell.AppearingTransitionProperty);
            }
        }

        return base.GetAppearingTransition(visual);
    }

    protected override ITransition? GetDisappearingTransition(Visual visual)
    {
        if (visual is ITargetPresenter presenter)
        {
            if (presenter.Content is Visual v && v.IsSet(Shell.DisappearingTransitionProperty))
            {
                return v.GetValue(Shell.DisappearingTransitionProperty);
            }
        }

        return base.GetDisappearingTransition(visual);
    }
}
