/*
 * Shows a navigation target with a navigation bar placed in the template part PART_NavigationBar.
 * The bar is chosen when Update is called for this presenter: the view's own Shell navigation bar
 * if one is attached, otherwise a new bar built from the view's attached Shell properties. Update
 * and OnApplyTemplate both push the stored bar into the host, so either can run first.
 */
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Presenters;
using System;
using UXDivers.Navigation.Outlets;
using UXDivers.Navigation.Avalonia;
using UXDivers.Navigation.Avalonia.Helpers.Extensions;

namespace UXDivers.Navigation.Avalonia.Controls;

[TemplatePart("PART_NavigationBar", typeof(ContentPresenter))]
public class DefaultTargetPresenter : TargetPresenterBase, INavigationBarHost
{
    private const string NavigationBarPartName = "PART_NavigationBar";
    private ContentPresenter? _navigationBarHost;
    private NavigationBar? _navigationBar;

    void INavigationBarHost.Update(ITargetPresenter viewPresenter)
    {
        // Calls for any other presenter are ignored, and the current bar stays in place.
        if (viewPresenter != this)
            return;

        _navigationBar = GetNavigationBar(viewPresenter);
        UpdateNavigationBarHost();
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        // A missing part throws, so every template for this control must contain a
        // ContentPresenter with that name.
        _navigationBarHost = e.NameScope.Find<ContentPresenter>(NavigationBarPartName) ?? throw new Exception("Could not find template part PART_NavigationBar.");
        UpdateNavigationBarHost();
    }

    private static NavigationBar GetNavigationBar(ITargetPresenter? viewPresenter)
    {
        if (viewPresenter?.Content is Control view && Shell.GetNavigationBar(view) is { } targetNavigationBar)
        {
            // A bar supplied by the view keeps its own visual settings; only its back command is
            // replaced.
            targetNavigationBar.UpdateBackCommandFromViewHost(viewPresenter);
            return targetNavigationBar;
        }

        // In case navigation bar is not defined, creates one with visual properties set from view.
        NavigationBar navigationBar = new NavigationBar();
        navigationBar.UpdateFromViewHost(viewPresenter);
        return navigationBar;
    }

    private void UpdateNavigationBarHost()
    {
        // Before the template is applied the host is null; the bar is kept and pushed later from
        // OnApplyTemplate.
        if (_navigationBarHost != null)
        {
            _navigationBarHost.Content = _navigationBar;
        }
    }
}
