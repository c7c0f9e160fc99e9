/*
 * A base for popups that animate open and closed inside a templated overlay. Open stores the
 * content view model, awaits the subclass's opening animation and only then sets IsOpen. Close
 * raises RequestClose, awaits the closing animation, then clears IsOpen and Title and collapses
 * the border to zero height. The template supplies an overlay and a border part, and a pointer
 * release on the overlay closes the popup through CloseButtonCommand. Subclasses provide both
 * animations and can call UpdateContentLayout to let the border take its content's height before
 * animating.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Transformation;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Galdetix.LightningEye.SharedUI.Controls;

public abstract class BasePopupControl : ContentControl
{
    #region Properties

    public static readonly DirectProperty<BasePopupControl, bool> IsOpenProperty =
        AvaloniaProperty.RegisterDirect<BasePopupControl, bool>(
            nameof(IsOpen),
            o => o.IsOpen);

    private bool _isOpen;

    /// <summary>
    /// Has a private setter, so it changes only through Open and Close. Because it becomes true
    /// only after AnimateOpen completes, overlay clicks during the opening animation do nothing.
    /// </summary>
    public bool IsOpen
    {
        get => _isOpen;
        private set => SetAndRaise(IsOpenProperty, ref _isOpen, value);
    }

    public static readonly DirectProperty<BasePopupControl, object?> ContentViewModelProperty =
        AvaloniaProperty.RegisterDirect<BasePopupControl, object?>(
            nameof(ContentViewModel),
            o => o.ContentViewModel);

    private object? _contentViewModel;

    public object? ContentViewModel
    {
        get => _contentViewModel;
        private set => SetAndRaise(ContentViewModelProperty, ref _contentViewModel, value);
    }

    public static readonly DirectProperty<BasePopupControl, ICommand?> CloseButtonCommandProperty =
        AvaloniaProperty.RegisterDirect<BasePopupControl, ICommand?>(
            nameof(CloseButtonCommand),
            o => o.CloseButtonCommand);

    private ICommand? _closeButtonCommand;

    public ICommand? CloseButtonCommand
    {
        get => _closeButtonCommand;
        private set => SetAndRaise(CloseButtonCommandProperty, ref _closeButtonCommand, value);
    }

    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<BasePopupControl, string?>(nameof(Title));

    public string? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public static readonly StyledProperty<bool> IsCloseButtonVisibleProperty =
        AvaloniaProperty.Register<BasePopupControl, bool>(nameof(IsCloseButtonVisible), true);

    public bool IsCloseButtonVisible
    {
        get => GetValue(IsCloseButtonVisibleProperty);
        set => SetValue(IsCloseButtonVisibleProperty, value);
    }

    #endregion

    /// <summary>
    /// Gets called when the popup control should be closed.
    /// </summary>
    public event EventHandler? RequestClose;

    protected CancellationTokenSource? _animCts;
    protected Border? _overlay;
    protected Border? _border;

    public BasePopupControl()
    {
        // With no CanExecute predicate, the RelayCommand is always executable. This is also why
        // CloseButtonCommand is never null when the overlay handler uses it.
        _closeButtonCommand = new RelayCommand(async () => await Close());
    }

    protected abstract Task AnimateOpen();

    protected abstract Task AnimateClose();

    /// <summary>
    /// The content is assigned before the animation runs, so the template can bind and lay out the
    /// new content while it animates in.
    /// </summary>
    public async Task Open(object content)
    {
        ContentViewModel = content;
        await AnimateOpen();
        IsOpen = true;
    }

    /// <summary>
    /// RequestClose fires before the animation starts, so listeners hear about the close while the
    /// popup is still visible.
    /// </summary>
    public async Task Close()
    {
        // Let our view know
        RequestClose?.Invoke(this, EventArgs.Empty);

        await AnimateClose();
        IsOpen = false;
        Title = string.Empty;
        
        // Important: always set the height to 0 to avoid any issues with the next open
        if (_border is not null)
            _border.Height = 0;
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        // Either part may be missing from a custom template. Each use below checks for null first.
        _overlay = e.NameScope.Find<Border>("PART_Overlay");
        _border = e.NameScope.Find<Border>("PART_Border");

        if (_overlay is not null)
            _overlay.PointerReleased += OnOverlayPointerReleased;

        // Important: always set the height to 0 to avoid any issues on subsequent Open/Close
        if (_border is not null)
            _border.Height = 0;
    }

    protected void OnOverlayPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Marks the release as handled so it does not bubble on to the overlay's ancestors.
        e.Handled = true;

        if (CloseButtonCommand!.CanExecute(null) && IsOpen)
            CloseButtonCommand.Execute(null);
    }

    /// <summary>
    /// Forces an update of the layout so that the border height is calculated correctly.
    /// </summary>
    protected void UpdateContentLayout()
    {
        if (_border is not null)
        {
            // NaN removes the fixed height, so the border sizes itself to its content on the next
            // measure.
            _border.Height = double.NaN;

            _border.InvalidateMeasure();
            _border.InvalidateArrange();
            // Runs the layout pass at once instead of waiting for the next frame, so the new size
            // can be read right after this call.
            _border.UpdateLayout();
        }
    }
}
