namespace Galdetix.LightningEye.ClientApp.Models;

/// <summary>
/// A generic data structure to contain value/display data pairs, for use in itemized Combo boxes and similar.
/// </summary>
/// <typeparam name="T">The type of the value.</typeparam>
public class OptionItem<T>
{
    /// <summary>
    /// The value of any type.
    /// </summary>
    public T Value { get; set; }

    /// <summary>
    /// A display string for presenting in UIs.
    /// </summary>
    public string Display { get; set; }  = string.Empty;

    /// <summary>
    /// Helper function to easily display text without using a converter.
    /// </summary>
    public override string ToString()
    {
        return Display;
    }
}
