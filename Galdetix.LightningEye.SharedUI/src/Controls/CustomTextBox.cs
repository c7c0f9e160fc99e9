using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.TextInput;
using Galdetix.LightningEye.SharedUI.Enums;

namespace Galdetix.LightningEye.SharedUI.Controls;

/// <summary>
/// TextBox with the theme's TextBox look, an error shown below it, and an optional numeric Value kept
/// in step with Text.
/// </summary>
public class CustomTextBox : TextBox
{
    protected override Type StyleKeyOverride => typeof(TextBox);

    public static readonly StyledProperty<bool> HasErrorProperty =
        AvaloniaProperty.Register<CustomTextBox, bool>(nameof(HasError));

    public bool HasError
    {
        get => GetValue(HasErrorProperty);
        set => SetValue(HasErrorProperty, value);
    }

    public static readonly StyledProperty<string?> ErrorMessageProperty =
        AvaloniaProperty.Register<CustomTextBox, string?>(nameof(ErrorMessage), string.Empty);

    public string? ErrorMessage
    {
        get => GetValue(ErrorMessageProperty);
        set => SetValue(ErrorMessageProperty, value);
    }

    /// <summary>
    /// Defaults to true, as on CustomComboBox; styles may keep room for the message with it.
    /// </summary>
    public static readonly StyledProperty<bool> ReserveErrorSpaceProperty =
        AvaloniaProperty.Register<CustomTextBox, bool>(nameof(ReserveErrorSpace), true);

    public bool ReserveErrorSpace
    {
        get => GetValue(ReserveErrorSpaceProperty);
        set => SetValue(ReserveErrorSpaceProperty, value);
    }

    public static readonly StyledProperty<InputType> InputTypeProperty =
        AvaloniaProperty.Register<CustomTextBox, InputType>(nameof(InputType));

    public InputType InputType
    {
        get => GetValue(InputTypeProperty);
        set => SetValue(InputTypeProperty, value);
    }

    /// <summary>
    /// The number shown in the box, written with DecimalPlaces decimals; typing text that is not a
    /// number sets it to null.
    /// </summary>
    public static readonly StyledProperty<double?> ValueProperty =
        AvaloniaProperty.Register<CustomTextBox, double?>(nameof(Value), defaultBindingMode: BindingMode.TwoWay);

    public double? Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public static readonly StyledProperty<int> DecimalPlacesProperty =
        AvaloniaProperty.Register<CustomTextBox, int>(nameof(DecimalPlaces));

    public int DecimalPlaces
    {
        get => GetValue(DecimalPlacesProperty);
        set => SetValue(DecimalPlacesProperty, value);
    }

    /// <summary>
    /// Shown inside the box at its right, after the text.
    /// </summary>
    public static readonly StyledProperty<string?> UnitProperty =
        AvaloniaProperty.Register<CustomTextBox, string?>(nameof(Unit));

    public string? Unit
    {
        get => GetValue(UnitProperty);
        set => SetValue(UnitProperty, value);
    }

    public static readonly StyledProperty<bool> IsSearchProperty =
        AvaloniaProperty.Register<CustomTextBox, bool>(nameof(IsSearch));

    public bool IsSearch
    {
        get => GetValue(IsSearchProperty);
        set => SetValue(IsSearchProperty, value);
    }

    /// <summary>
    /// Height of the box itself; an error message adds to it below.
    /// </summary>
    public static readonly StyledProperty<double> TextBoxHeightProperty =
        AvaloniaProperty.Register<CustomTextBox, double>(nameof(TextBoxHeight), double.NaN);

    public double TextBoxHeight
    {
        get => GetValue(TextBoxHeightProperty);
        set => SetValue(TextBoxHeightProperty, value);
    }

    public string? Placeholder
    {
        get => Watermark;
        set => Watermark = value;
    }

    private bool _syncingValue;

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == HasErrorProperty || change.Property == ErrorMessageProperty)
        {
            DataValidationErrors.SetErrors(this, HasError ? [ErrorMessage ?? string.Empty] : null);
        }
        else if (change.Property == UnitProperty)
        {
            InnerRightContent = Unit;
        }
        else if (change.Property == TextBoxHeightProperty)
        {
            MinHeight = double.IsNaN(TextBoxHeight) ? 0 : TextBoxHeight;
        }
        else if (change.Property == InputTypeProperty)
        {
            TextInputOptions.SetContentType(this, InputType switch
            {
                InputType.Numeric => TextInputContentType.Digits,
                InputType.Password => TextInputContentType.Password,
                _ => TextInputContentType.Normal
            });
        }
        else if (change.Property == ValueProperty || change.Property == DecimalPlacesProperty)
        {
            // Text the user is typing is not rewritten by the value parsed from it, nor the value by
            // the text written from it.
            if (!_syncingValue)
            {
                _syncingValue = true;
                Text = Value?.ToString("F" + DecimalPlaces, CultureInfo.CurrentCulture);
                _syncingValue = false;
            }
        }
        else if (change.Property == TextProperty && !_syncingValue)
        {
            _syncingValue = true;
            Value = double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) ? value : null;
            _syncingValue = false;
        }
    }

    protected override void OnTextInput(TextInputEventArgs e)
    {
        // A numeric box drops typed text that holds anything but digits.
        if (InputType == InputType.Numeric && e.Text is { } text && !text.All(char.IsDigit))
        {
            e.Handled = true;
            return;
        }

        base.OnTextInput(e);
    }
}
