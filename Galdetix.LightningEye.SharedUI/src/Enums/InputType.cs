namespace Galdetix.LightningEye.SharedUI.Enums;

/// <summary>
/// What a CustomTextBox takes: Numeric accepts digits only.
/// </summary>
public enum InputType
{
    Text,
    Numeric,
    Password
}
