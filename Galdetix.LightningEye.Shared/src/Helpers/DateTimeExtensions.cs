namespace Galdetix.LightningEye.Shared.Helpers;

/// <summary>
/// Converts UTC times to and from Unix epoch milliseconds, the form SQLite stores them in.
/// </summary>
public static class DateTimeExtensions
{
    /// <summary>
    /// The value is read as UTC whatever its Kind; sub-millisecond ticks are dropped.
    /// </summary>
    public static long FromDateTimeUtcToEpochMs(this DateTime dateTimeUtc) =>
        new DateTimeOffset(DateTime.SpecifyKind(dateTimeUtc, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

    /// <summary>
    /// Gives a DateTime of Kind Utc.
    /// </summary>
    public static DateTime FromEpochMsToDateTimeUtc(this long epochMs) =>
        DateTimeOffset.FromUnixTimeMilliseconds(epochMs).UtcDateTime;
}
