using Avalonia;
using Avalonia.Controls;
using UXDivers.Navigation.Avalonia.Scopes;
using UXDivers.Navigation.Behaviors;
using UXDivers.Navigation.Outlets;
using UXDivers.Navigation.Scopes;

namespace UXDivers.Navigation.Avalonia.Behaviors;

/// <summary>
/// Prepares the page's scope again when the presenter enters the visual tree.
/// </summary>
public class UpdateScopeTargetPresenterBehavior : BehaviorBase<ITargetPresenter>
{
    protected override void OnAttached()
    {
        base.OnAttached();

        if (Target is Control control)
        {
            // Stays subscribed until detach, so the handler runs on every attach, not just the
            // first.
            control.AttachedToVisualTree += OnControlAttachedToVisualTree;
        }
    }

    protected override void OnDetached()
    {
        if (Target is Control control)
        {
            control.AttachedToVisualTree -= OnControlAttachedToVisualTree;
        }

        base.OnDetached();
    }

    void OnControlAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Content that is not a Control has no scope to prepare.
        if (Target.Content is not Control content)
        {
            return;
        }

        // The initial owner is already setting the scope,
        // once the control is attached to visual tree for
        // the first time, try to update it's scope again.
        Scopes.ScopeRegistry.TryPrepareControlWithScope(content, out _);
    }
}
