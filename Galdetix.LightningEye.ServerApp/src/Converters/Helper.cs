/*
 * Maps a LicenseStatus value to a background brush taken from the application's theme resources,
 * for one-way Avalonia bindings. Any other input gives null, and converting back throws.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Galdetix.LightningEye.ServerApp.Helpers;

namespace Galdetix.LightningEye.ServerApp.Converters
{
    internal static class Helper
    {
        internal static SolidColorBrush? GetBrush(string key)
        {
            // When no application is running, the variant falls back to Light, but the lookup on
            // the next line then gets no resources and the method returns null.
            var variant = Application.Current?.ActualThemeVariant ?? Avalonia.Styling.ThemeVariant.Light;
            // A missing key and a resource that is not a SolidColorBrush both give null, so the
            // bound property receives no brush.
            if (Application.Current?.Resources.TryGetResource(key, variant, out var res) == true && res is SolidColorBrush brush)
                return brush;

            return null;
        }
    }

    public class LicenseStatusToBgColorConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is not LicenseStatus licenseStatus)
                return null;

            return licenseStatus switch
            {
                LicenseStatus.Active => Helper.GetBrush("LicenseActiveBg"),
                LicenseStatus.AboutToExpire => Helper.GetBrush("LicenseAboutToExpireBg"),
                LicenseStatus.Expired => Helper.GetBrush("LicenseExpiredBg"),
                _ => null
            };
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
