/*
 * Declares two attached properties that target content can set to tell its presenter which
 * background and content edge insets to use. TargetPresenterBase.GetMappings pairs them with the
 * presenter's Background and its own ContentEdgeInsets property.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using SafeArea;

namespace UXDivers.Navigation.Avalonia.Controls;

public class TargetPresenter
{
    /// <summary>
    /// No default value is given, so an unset brush reads as null.
    /// </summary>
    public static readonly AttachedProperty<IBrush> ContentBackgroundProperty = AvaloniaProperty
        .RegisterAttached<TargetPresenter, AvaloniaObject, IBrush>(
            "ContentBackground",
            defaultBindingMode: global::Avalonia.Data.BindingMode.OneWay
        );

    public static void SetContentBackground(AvaloniaObject obj, IBrush value)
    {
        obj.SetValue(ContentBackgroundProperty, value);
    }

    public static IBrush GetContentBackground(AvaloniaObject obj)
    {
        return obj.GetValue(ContentBackgroundProperty);
    }

    /// <summary>
    /// The default, SafeAreaEdgeInsets(15), is the same as the default of
    /// TargetPresenterBase.ContentEdgeInsetsProperty, so both properties start out equal.
    /// </summary>
    public static readonly AttachedProperty<SafeAreaEdgeInsets> ContentEdgeInsetsProperty =
        AvaloniaProperty.RegisterAttached<TargetPresenter, AvaloniaObject, SafeAreaEdgeInsets>(
            "ContentEdgeInsets",
            new SafeAreaEdgeInsets(15),
            defaultBindingMode: global::Avalonia.Data.BindingMode.OneWay
        );

    public static void SetContentEdgeInsets(AvaloniaObject obj, SafeAreaEdgeInsets value)
    {
        obj.SetValue(ContentEdgeInsetsProperty, value);
    }

    public static SafeAreaEdgeInsets GetContentEdgeInsets(AvaloniaObject obj)
    {
        return obj.GetValue(ContentEdgeInsetsProperty);
    }
}
