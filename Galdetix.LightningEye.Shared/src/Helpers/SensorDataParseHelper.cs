/*
 * Reads one field of an already split sensor record using invariant culture. A value that fails to
 * parse becomes a FormatException naming the field and its index.
 */
using System.Globalization;

namespace Galdetix.LightningEye.Shared.Helpers;

/// <summary>
/// Shared parsing for sensor data fields.
/// </summary>
internal static class SensorDataParseHelper
{
   public static int ReadInt(string[] data, int idx, string name)
   {
      // data[idx] is read before parsing, so an idx past the end throws IndexOutOfRangeException
      // rather than FormatException. Integer style allows surrounding whitespace and a sign, so '
      // -12 ' gives -12.
      if (int.TryParse(data[idx], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) is false)
      {
         throw new FormatException($"Invalid {name}: '{data[idx]}' (index {idx}).");
      }

      return value;
   }

   public static int ReadSignedInt(string[] data, int idx, string name)
   {
      if (int.TryParse(data[idx], NumberStyles.Integer | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value) is false)
      {
         throw new FormatException($"Invalid {name}: '{data[idx]}' (index {idx}).");
      }

      return value;
   }

   public static double ReadDouble(string[] data, int idx, string name)
   {
      // Float style takes a decimal point and exponent but no thousands separator, so '1.5e3'
      // gives 1500 while '1,5' fails.
      if (double.TryParse(data[idx], NumberStyles.Float, CultureInfo.InvariantCulture, out var value) is false)
      {
         throw new FormatException($"Invalid {name}: '{data[idx]}' (index {idx}).");
      }

      return value;
   }

   public static DateTimeOffset ReadDateTimeOffset(string data, string[] formats, string name)
   {
      // Null becomes empty and therefore fails. AssumeUniversal reads a value with no offset as
      // UTC.
      if (DateTimeOffset.TryParseExact(data ?? "", formats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value) is false)
      {
         throw new FormatException("Invalid " + name);
      }

      return value;
   }
}
