/*
 * Hosts popup content as either a centered dialog that scales and fades in, or a drawer that
 * slides in from the right by its own width, each over an overlay that fades to 0.2 opacity. Open
 * stores the chosen DialogType and sets the "drawer" style class before calling the base Open. The
 * AnimateOpen and AnimateClose overrides branch on that stored type. OnApplyTemplate finds
 * PART_Border and PART_Overlay, and every animation method returns without doing anything until
 * both are found. Each open or close first replaces the shared cancellation source, so a new
 * animation cancels any that is still running.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;
using Microsoft.Extensions.DependencyInjection;
using Galdetix.LightningEye.SharedUI.Enums;
using Galdetix.LightningEye.SharedUI.Services;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UXDivers.Navigation.Avalonia.Helpers;

namespace Galdetix.LightningEye.SharedUI.Controls;

public class DialogHost : BasePopupControl
{
    /// <summary>
    /// Duration of the dialog's scale, fade and overlay animations; drawer animations run for 300
    /// ms instead.
    /// </summary>
    private const int AnimationMs = 150;
    private const int DrawerAnimationMs = 300;

    /// <summary>
    /// Built once in the constructor and reused on every dialog open and close, because their
    /// keyframes never change.
    /// </summary>
    private readonly Animation _openAnim;
    private readonly Animation _closeAnim;
    /// <summary>
    /// Built with placeholder X keyframes of 0; the drawer methods overwrite the endpoints before
    /// each run.
    /// </summary>
    private readonly Animation _drawerOpenAnim;
    private readonly Animation _drawerCloseAnim;

    /// <summary>
    /// Set by Open and read by AnimateOpen and AnimateClose, so a close takes the path chosen by
    /// the most recent Open.
    /// </summary>
    private DialogType _currentDialogType;

    /// <summary>
    /// Starts at 0.9 to match the first open keyframe. The same instance is attached in
    /// OnApplyTemplate and again before each dialog open.
    /// </summary>
    private readonly ScaleTransform _scaleTransform = new(0.9, 0.9);
    /// <summary>
    /// Used only for drawers; its X is the border's horizontal offset, so a positive value pushes
    /// the border to the right.
    /// </summary>
    private readonly TranslateTransform _translateTransform = new();

    /// <summary>
    /// Registration uses an `as` cast, so a dialog service that does not implement IDialogHost
    /// never learns about this host. GetRequiredService throws if no IDialogService is registered.
    /// </summary>
    public DialogHost()
    {
        _openAnim = BuildOpenAnimation(new CubicEaseOut());
        _closeAnim = BuildCloseAnimation(new CubicEaseIn());

        _drawerOpenAnim = BuildDrawerAnimation(new CubicEaseOut());
        _drawerCloseAnim = BuildDrawerAnimation(new CubicEaseIn());

        (ServiceLocator.Services.GetRequiredService<IDialogService>() as IDialogHost)?
            .RegisterDialogHost(this);
    }

    /// <summary>
    /// The style class is changed before base.Open, so drawer-specific styles are already in place
    /// when the base open runs.
    /// </summary>
    public async Task Open(object content, DialogType type = DialogType.Dialog)
    {
        _currentDialogType = type;
        if (type == DialogType.Drawer)
        {
            Classes.Add("drawer");
        }
        else
        {
            Classes.Remove("drawer");
        }

        await base.Open(content);
    }

    /// <summary>
    /// The scale transform is attached here by default; AnimateDrawerOpen swaps it for the
    /// translate transform when a drawer is opened.
    /// </summary>
    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        _border = e.NameScope.Find<Border>("PART_Border");
        _overlay = e.NameScope.Find<Border>("PART_Overlay");

        // Attach animation transforms
        if (_border != null)
        {
            _border.RenderTransform = _scaleTransform;
            _border.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
        }

        if (_overlay != null)
        {
            _overlay.PointerReleased += OnOverlayPointerReleased;
        }
    }

    /// <summary>
    /// DialogHostDataTemplate calls this when a view joins the visual tree. Close-button visibility
    /// is always copied, with a default of true. The title is copied only when it is non-null, so a
    /// view that sets no title keeps the host's current title.
    /// </summary>
    internal void ApplyAttachedProperties(Visual view)
    {
        var visible = DialogHostAttachedProperties.GetIsCloseButtonVisible(view);
        var title = DialogHostAttachedProperties.GetTitle(view);

        IsCloseButtonVisible = visible;
        if (title != null) Title = title;
    }

    /// <summary>
    /// Cancelling the old source stops any animation still running with its token; the fresh source
    /// gives the next animations a token that has not been cancelled.
    /// </summary>
    private void CancelAnimations()
    {
        _animCts?.Cancel();
        _animCts = new CancellationTokenSource();
    }

    // ------------------- Open / Close overrides -------------------

    protected override async Task AnimateOpen()
    {
        if (_border == null || _overlay == null) return;

        CancelAnimations();
        if (_currentDialogType == DialogType.Drawer)
        {
            await AnimateDrawerOpen();
        }
        else
        {
            await AnimateDialogOpen();
        }
    }

    protected override async Task AnimateClose()
    {
        if (_border == null || _overlay == null) return;

        CancelAnimations();
        if (_currentDialogType == DialogType.Drawer)
        {
            await AnimateDrawerClose();
        }
        else
        {
            await AnimateDialogClose();
        }
    }

    /// <summary>
    /// The transform and origin are set again because an earlier drawer open leaves the translate
    /// transform on the border. Scale 0.9 and opacity 0 are set before the run, so the first frame
    /// matches the open keyframe start and does not flash.
    /// </summary>
    private async Task AnimateDialogOpen()
    {
        if (_border == null || _overlay == null) return;

        _border.RenderTransform = _scaleTransform;
        _border.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);

        UpdateContentLayout();

        _scaleTransform.ScaleX = 0.9;
        _scaleTransform.ScaleY = 0.9;
        _border.Opacity = 0;

        _overlay.IsVisible = true;
        _overlay.Opacity = 0;

        var animateOverlay = new Animation
        {
            Duration = TimeSpan.FromMilliseconds(AnimationMs),
            Easing = new CubicEaseOut(),
            FillMode = FillMode.Forward,
            Children =
            {
                new KeyFrame { Cue = new Cue(0d), Setters = { new Setter(OpacityProperty, 0.0) } },
                new KeyFrame { Cue = new Cue(1d), Setters = { new Setter(OpacityProperty, 0.2) } }
            }
        };

        // Both animations share one token, and WhenAll waits for both, so one cancellation stops
        // the border and the overlay together.
        await Task.WhenAll(
            _openAnim.RunAsync(_border, _animCts?.Token ?? default),
            animateOverlay.RunAsync(_overlay, _animCts?.Token ?? default)
        );
    }

    private async Task AnimateDialogClose()
    {
        if (_border == null || _overlay == null) return;

        var animateOverlay = new Animation
        {
            Duration = TimeSpan.FromMilliseconds(AnimationMs),
            Easing = new CubicEaseIn(),
            FillMode = FillMode.Forward,
            Children =
            {
                new KeyFrame { Cue = new Cue(0d), Setters = { new Setter(OpacityProperty, 0.2) } },
                new KeyFrame { Cue = new Cue(1d), Setters = { new Setter(OpacityProperty, 0.0) } }
            }
        };

        await Task.WhenAll(
            animateOverlay.RunAsync(_overlay, _animCts?.Token ?? default),
            _closeAnim.RunAsync(_border, _animCts?.Token ?? default)
        );

        // Hiding the overlay stops it from being drawn or receiving pointer input once the close
        // animation has finished.
        _overlay.IsVisible = false;
        _border.Opacity = 0;
        // Scale is reset to 1.0 after closing; the next dialog open sets it back to 0.9 before it
        // animates.
        _scaleTransform.ScaleX = 1.0;
        _scaleTransform.ScaleY = 1.0;
    }

    private async Task AnimateDrawerOpen()
    {
        if (_border == null || _overlay == null) return;

        _border.RenderTransform = _translateTransform;
        // A top-left origin keeps the border's position fixed, so only the translate offset moves
        // it.
        _border.RenderTransformOrigin = new RelativePoint(0.0, 0.0, RelativeUnit.Relative);

        UpdateContentLayout();

        // Use actual bounds if available, otherwise desired width
        var width = _border.Bounds.Width > 0 ? _border.Bounds.Width : _border.DesiredSize.Width;
        // If the border has been arranged, Bounds gives its width; otherwise DesiredSize is used,
        // and 400 is the last resort. Example: on a first open before arrange, with Bounds.Width 0
        // and DesiredSize 360, the border starts at X=360 and slides to 0.
        if (width <= 0) width = 400; // fallback

        _translateTransform.X = width;
        _border.Opacity = 1;

        _overlay.IsVisible = true;
        _overlay.Opacity = 0;

        // These writes replace setter 0 of keyframes 0 and 1, which depends on the layout made by
        // BuildDrawerAnimation.
        _drawerOpenAnim.Children[0].Setters[0] = new Setter(
            TranslateTransform.XProperty, width
        );
        _drawerOpenAnim.Children[1].Setters[0] = new Setter(
            TranslateTransform.XProperty, 0.0
        );

        var animateOverlay = new Animation
        {
            Duration = TimeSpan.FromMilliseconds(DrawerAnimationMs),
            Easing = new CubicEaseOut(),
            FillMode = FillMode.Forward,
            Children =
            {
                new KeyFrame { Cue = new Cue(0d), Setters = { new Setter(OpacityProperty, 0.0) } },
                new KeyFrame { Cue = new Cue(1d), Setters = { new Setter(OpacityProperty, 0.2) } }
            }
        };

        await Task.WhenAll(
            _drawerOpenAnim.RunAsync(_border, _animCts?.Token ?? default),
            animateOverlay.RunAsync(_overlay, _animCts?.Token ?? default)
        );
    }

    /// <summary>
    /// The close starts from the current X rather than 0, so an interrupted open closes from where
    /// it stopped. Example: an open cancelled at X=120 with a width of 360 animates from 120 to
    /// 360.
    /// </summary>
    private async Task AnimateDrawerClose()
    {
        if (_border == null || _overlay == null) return;

        // Unlike the drawer open, this uses Bounds.Width with no fallback.
        var width = _border.Bounds.Width;

        _drawerCloseAnim.Children[0].Setters[0] = new Setter(
            TranslateTransform.XProperty, _translateTransform.X
        );
        _drawerCloseAnim.Children[1].Setters[0] = new Setter(
            TranslateTransform.XProperty, width
        );

        var animateOverlay = new Animation
        {
            Duration = TimeSpan.FromMilliseconds(DrawerAnimationMs),
            Easing = new CubicEaseIn(),
            FillMode = FillMode.Forward,
            Children =
            {
                new KeyFrame { Cue = new Cue(0d), Setters = { new Setter(OpacityProperty, 0.2) } },
                new KeyFrame { Cue = new Cue(1d), Setters = { new Setter(OpacityProperty, 0.0) } }
            }
        };

        await Task.WhenAll(
            animateOverlay.RunAsync(_overlay, _animCts?.Token ?? default),
            _drawerCloseAnim.RunAsync(_border, _animCts?.Token ?? default)
        );

        _overlay.IsVisible = false;
        _border.Opacity = 0;
        // X is reset to 0 after closing; the next drawer open sets it to the width before it
        // animates.
        _translateTransform.X = 0;
    }

    // ------------------- Animation builders -------------------

    private static Animation BuildDrawerAnimation(Easing easing)
    {
        // Both keyframes hold an X of 0 as placeholders. The drawer methods replace them, so keep
        // exactly two keyframes, each with a single setter at index 0.
        return new Animation
        {
            Duration = TimeSpan.FromMilliseconds(DrawerAnimationMs),
            Easing = easing,
            FillMode = FillMode.Forward,
            Children =
            {
                new KeyFrame
                {
                    Cue = new Cue(0d),
                    Setters = { new Setter(TranslateTransform.XProperty, 0.0) }
                },
                new KeyFrame
                {
                    Cue = new Cue(1d),
                    Setters = { new Setter(TranslateTransform.XProperty, 0.0) }
                }
            }
        };
    }

    /// <summary>
    /// Scales from 0.9 to 1.0 and fades from 0 to 1. The animation runs on the border, so the Scale
    /// setters act on the border's render transform, which must be _scaleTransform when it runs.
    /// </summary>
    private static Animation BuildOpenAnimation(Easing easing)
    {
        return new Animation
        {
            Duration = TimeSpan.FromMilliseconds(AnimationMs),
            Easing = easing,
            FillMode = FillMode.Forward,
            Children =
            {
                new KeyFrame
                {
                    Cue = new Cue(0d),
                    Setters =
                    {
                        new Setter(ScaleTransform.ScaleXProperty, 0.9),
                        new Setter(ScaleTransform.ScaleYProperty, 0.9),
                        new Setter(OpacityProperty, 0.0)
                    }
                },
                new KeyFrame
                {
                    Cue = new Cue(1d),
                    Setters =
                    {
                        new Setter(ScaleTransform.ScaleXProperty, 1.0),
                        new Setter(ScaleTransform.ScaleYProperty, 1.0),
                        new Setter(OpacityProperty, 1.0)
                    }
                }
            }
        };
    }

    /// <summary>
    /// The reverse of the open animation: scales from 1.0 to 0.9 and fades from 1 to 0.
    /// </summary>
    private static Animation BuildCloseAnimation(Easing easing)
    {
        return new Animation
        {
            Duration = TimeSpan.FromMilliseconds(AnimationMs),
            Easing = easing,
            FillMode = FillMode.Forward,
            Children =
            {
                new KeyFrame
                {
                    Cue = new Cue(0d),
                    Setters =
                    {
                        new Setter(ScaleTransform.ScaleXProperty, 1.0),
                        new Setter(ScaleTransform.ScaleYProperty, 1.0),
                        new Setter(OpacityProperty, 1.0)
                    }
                },
                new KeyFrame
                {
                    Cue = new Cue(1d),
                    Setters =
                    {
                        new Setter(ScaleTransform.ScaleXProperty, 0.9),
                        new Setter(ScaleTransform.ScaleYProperty, 0.9),
                        new Setter(OpacityProperty, 0.0)
                    }
                }
            }
        };
    }
}
