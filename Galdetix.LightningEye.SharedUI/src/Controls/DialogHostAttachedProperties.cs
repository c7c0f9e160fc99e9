/*
 * Attached properties that a view shown in a dialog sets to tell its DialogHost whether to show
 * the close button and which title to use. The host reads them through ApplyAttachedProperties.
 */
using Avalonia;

namespace Galdetix.LightningEye.SharedUI.Controls;

public static class DialogHostAttachedProperties
{
    /// <summary>
    /// Defaults to true, so a view that never sets it gets a visible close button.
    /// </summary>
    public static readonly AttachedProperty<bool> IsCloseButtonVisibleProperty =
        AvaloniaProperty.RegisterAttached<Visual, bool>(
            "IsCloseButtonVisible",
            typeof(DialogHostAttachedProperties),
            defaultValue: true
        );

    /// <summary>
    /// A null default tells ApplyAttachedProperties to leave the host's existing title unchanged.
    /// </summary>
    public static readonly AttachedProperty<string> TitleProperty =
        AvaloniaProperty.RegisterAttached<Visual, string>(
            "Title",
            typeof(DialogHostAttachedProperties),
            defaultValue: null
        );

    public static bool GetIsCloseButtonVisible(Visual control) =>
        control.GetValue(IsCloseButtonVisibleProperty);

    public static void SetIsCloseButtonVisible(Visual control, bool value) =>
        control.SetValue(IsCloseButtonVisibleProperty, value);

    public static string GetTitle(Visual control) =>
        control.GetValue(TitleProperty);

    public static void SetTitle(Visual control, string value) =>
        control.SetValue(TitleProperty, value);
}
