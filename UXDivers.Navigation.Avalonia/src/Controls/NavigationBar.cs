using Avalonia;
using Avalonia.Controls.Primitives;

namespace UXDivers.Navigation.Avalonia.Controls;

using Templates = global::Avalonia.Controls.Templates;
using Input = System.Windows.Input;

/// <summary>
/// Bar showing a header and a back button; visibility and content are usually set from the hosted
/// view.
/// </summary>
public class NavigationBar : TemplatedControl
{
    public static readonly StyledProperty<Templates.IDataTemplate?> HeaderTemplateProperty =
        AvaloniaProperty.Register<NavigationBar, Templates.IDataTemplate?>(nameof(HeaderTemplate));

    public static readonly StyledProperty<object?> HeaderProperty =
        AvaloniaProperty.Register<NavigationBar, object?>(nameof(Header));

    /// <summary>
    /// Defaults to true, so the back button shows unless turned off.
    /// </summary>
    public static readonly StyledProperty<bool> HasBackButtonProperty =
        AvaloniaProperty.Register<NavigationBar, bool>(nameof(HasBackButton), true);

    /// <summary>
    /// Set by UpdateBackCommandFromViewHost; CanExecute follows the outlet's back history.
    /// </summary>
    public static readonly StyledProperty<Input.ICommand?> BackCommandProperty =
        AvaloniaProperty.Register<NavigationBar, Input.ICommand?>(nameof(BackCommand));

    /// <summary>
    /// Gets or sets the navigation bar header template.
    /// </summary>
    public Templates.IDataTemplate? HeaderTemplate
    {
        get => GetValue(HeaderTemplateProperty);
        set => SetValue(HeaderTemplateProperty, value);
    }

    /// <summary>
    /// Gets or sets the navigation bar header.
    /// </summary>
    public object? Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    /// <summary>
    /// Gets and sets the back button state. If false, the back button will not be shown.
    /// </summary>
    public bool HasBackButton
    {
        get => GetValue(HasBackButtonProperty);
        set => SetValue(HasBackButtonProperty, value);
    }

    /// <summary>
    /// Back button command.
    /// </summary>
    public Input.ICommand? BackCommand
    {
        get => GetValue(BackCommandProperty);
        set => SetValue(BackCommandProperty, value);
    }
}
