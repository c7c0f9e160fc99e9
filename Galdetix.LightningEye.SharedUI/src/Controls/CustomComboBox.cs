/*
 * A ComboBox that reuses the theme's ComboBox styling and adds error properties. OnPropertyChanged
 * copies HasError and ErrorMessage into Avalonia's DataValidationErrors, so the standard
 * validation display shows the message. ReserveErrorSpace is a styled property that only the
 * template reads.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Transformation;
using Avalonia.Rendering;

namespace Galdetix.LightningEye.SharedUI.Controls;

/// <summary>
/// ComboBox with the theme's ComboBox look and an error shown below it, as on CustomTextBox.
/// </summary>
public sealed class CustomComboBox : ComboBox
{
    /// <summary>
    /// Without this override, Avalonia would look for styles keyed to CustomComboBox, and the
    /// control would render with no template.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(ComboBox);

    public CustomComboBox()
    {
    }

    #region Error Support

    public static readonly StyledProperty<bool> HasErrorProperty =
        AvaloniaProperty.Register<CustomComboBox, bool>(nameof(HasError));

    public bool HasError
    {
        get => GetValue(HasErrorProperty);
        set => SetValue(HasErrorProperty, value);
    }

    public static readonly StyledProperty<string?> ErrorMessageProperty =
        AvaloniaProperty.Register<CustomComboBox, string?>(nameof(ErrorMessage), string.Empty);

    public string? ErrorMessage
    {
        get => GetValue(ErrorMessageProperty);
        set => SetValue(ErrorMessageProperty, value);
    }

    public static readonly StyledProperty<bool> ReserveErrorSpaceProperty =
        AvaloniaProperty.Register<CustomComboBox, bool>(nameof(ReserveErrorSpace), true);

    public bool ReserveErrorSpace
    {
        get => GetValue(ReserveErrorSpaceProperty);
        set => SetValue(ReserveErrorSpaceProperty, value);
    }

    #endregion

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == HasErrorProperty || change.Property == ErrorMessageProperty)
        {
            // The error list is rebuilt from both properties together. For example, HasError true
            // with a null ErrorMessage gives a single empty-string error, so the error state shows
            // with no text. HasError false passes null, which clears the errors.
            DataValidationErrors.SetErrors(this, HasError ? [ErrorMessage ?? string.Empty] : null);
        }
    }
}
