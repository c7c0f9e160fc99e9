/*
 * Returns EmptyValue or NotEmptyValue depending on whether the bound value is empty; converting
 * back throws.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Galdetix.LightningEye.SharedUI.Converters
{

    public class IsEmptyToObjectConverter<T> : IValueConverter
    {
        public T? EmptyValue { get; set; }
        public T? NotEmptyValue { get; set; }

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Strings are tested before the collection cases because a string is also enumerable.
            // ICollection uses Count, other sequences are probed with one MoveNext, and a value of
            // any other type, such as a number, counts as empty.
            bool isEmpty = value switch
            {
                null => true,
                string s => s.Length == 0,
                System.Collections.ICollection c => c.Count == 0,
                System.Collections.IEnumerable e => !e.GetEnumerator().MoveNext(),
                _ => true
            };
            return isEmpty ? EmptyValue : NotEmptyValue;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            throw new NotImplementedException();
    }
}
