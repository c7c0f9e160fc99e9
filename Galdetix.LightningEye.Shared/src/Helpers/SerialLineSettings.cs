/*
 * Fills serial line settings from optional bridge config. Missing values become 57600 baud, 8 data
 * bits, no parity, one stop bit, no handshake and DTR/RTS on. An unusable value is logged as an
 * error and replaced with that default.
 */
using Microsoft.Extensions.Logging;
using Galdetix.LightningEye.Shared.Models.Config;
using System.IO.Ports;

namespace Galdetix.LightningEye.Shared.Helpers;

public sealed record SerialLineSettings(int BaudRate, Parity Parity, int DataBits, StopBits StopBits, Handshake Handshake, bool DtrRtsEnable)
{
   public static SerialLineSettings FromConfig(SerialBridgeConfig config, ILogger logger) => new(
         BaudRate: config.BaudRate ?? 57600,
         Parity: ParseEnumSetting(config.Parity, Parity.None, nameof(SerialLineSettings.Parity), logger),
         DataBits: ValidateDataBits(config.DataBits, logger),
         StopBits: ParseEnumSetting(config.StopBits, StopBits.One, nameof(SerialLineSettings.StopBits), logger, stopBits => stopBits is not StopBits.None),
         Handshake: ParseEnumSetting(config.Handshake, Handshake.None, nameof(SerialLineSettings.Handshake), logger),
         DtrRtsEnable: config.DtrRtsEnable ?? true
      );

   /// <summary>
   /// With the defaults this gives '57600 8NoneOne, handshake None'.
   /// </summary>
   public override string ToString() => $"{BaudRate} {DataBits}{Parity}{StopBits}, handshake {Handshake}";

   // Parses a config string into an enum, falling back to `fallback` — logged — when the value
   // is unrecognised or not allowed by `isAllowed`. Null falls back silently.

   static TEnum ParseEnumSetting<TEnum>(string? value, TEnum fallback, string settingName, ILogger logger, Func<TEnum, bool>? isAllowed = null) where TEnum : struct, Enum
   {
      if (string.IsNullOrWhiteSpace(value)) return fallback;

      // Enum.TryParse also accepts numeric text, so it is IsDefined that rejects a number such as
      // '9' naming no member.
      if (Enum.TryParse(value, ignoreCase: true, out TEnum parsed) && Enum.IsDefined(parsed) && (isAllowed is null || isAllowed(parsed)))
      {
         return parsed;
      }

      logger.LogError("SerialBridge.{Setting} value '{Value}' is not recognised; using {Fallback}.", settingName, value, fallback);
      return fallback;
   }

   static int ValidateDataBits(int? configured, ILogger logger)
   {
      if (configured is null) return 8;

      // Null means unset and gives 8 silently; values such as 4 or 9 are logged and replaced by 8.
      if (configured is < 5 or > 8)
      {
         logger.LogError("SerialBridge.DataBits value {Value} is out of range (5-8); using 8.", configured);
         return 8;
      }

      return configured.Value;
   }
}
