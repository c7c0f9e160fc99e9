/*
 * Uses the same emptiness rules as IsEmptyToObjectConverter, but yields a boolean that Invert can
 * flip.
 */
using System;
using System.Collections;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Galdetix.LightningEye.SharedUI.Converters
{
    /// <summary>
    /// Converts a value to false if it is empty.
    /// </summary>
    public class IsNotEmptyConverter : IValueConverter
    {
        /// <summary>
        /// When true, empty values give true and non-empty ones give false.
        /// </summary>
        public bool Invert { get; set; }

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Non-string values that are not collections, such as numbers, count as empty, so they
            // give false unless Invert is set.
            bool notEmpty = value switch
            {
                null => false,
                string s => s.Length > 0,
                ICollection c => c.Count > 0,
                IEnumerable e => e.GetEnumerator().MoveNext(),
                _ => false
            };
            return Invert ? !notEmpty : notEmpty;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            throw new NotImplementedException();
    }
}
