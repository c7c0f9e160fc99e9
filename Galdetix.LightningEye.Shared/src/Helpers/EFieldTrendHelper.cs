namespace Galdetix.LightningEye.Shared.Helpers;

/// <summary>
///     Represents a single point in the E-Field trend.
/// </summary>
public record EFieldTrendPoint(
    DateTimeOffset DateTime,
    double Value);

/// <summary>
///     Helper for calculating E-Field trends from measure history.
/// </summary>
public static class EFieldTrendHelper
{
    /// <summary>
    /// A window is split into about 20 buckets; 60 minutes gives 3-minute buckets, and windows
    /// under 40 minutes give 1-minute buckets.
    /// </summary>
    private const int GranularityDivisor = 20;

    /// <summary>
    ///     Calculates an E-Field trend by averaging historical measures over a specific time window.
    /// </summary>
    /// <param name="measures">List of measures as (DateTime, Value) tuples.</param>
    /// <param name="windowMinutes">Time window in minutes for averaging.</param>
    /// <param name="timeframeEnd">End of the timeframe, typically the latest measure timestamp.</param>
    /// <returns>List of trend points representing the averaged data.</returns>
    public static List<EFieldTrendPoint> CalculateEFieldTrend(
        IEnumerable<(DateTimeOffset DateTime, double Value)> measures,
        int windowMinutes,
        DateTimeOffset timeframeEnd)
    {
        ArgumentNullException.ThrowIfNull(measures);

        if (windowMinutes <= 0)
        {
            throw new ArgumentException("Window minutes must be greater than zero", nameof(windowMinutes));
        }

        // G = window / GranularityDivisor (minimum 1 minute)
        var granularityMinutes = Math.Max(1, windowMinutes / GranularityDivisor);
        // Both ends are inclusive, so a measure exactly at timeframeEnd is kept.
        var timeframeStart = timeframeEnd.AddMinutes(-windowMinutes);

        // Filter measures to the timeframe
        var filteredMeasures = measures
            .ToList()
            .Where(m => m.DateTime >= timeframeStart && m.DateTime <= timeframeEnd)
            .ToList();

        // With no measures in range the result is an empty list, not an exception.
        if (filteredMeasures.Count == 0)
        {
            return [];
        }

        // Group by G-minute buckets
        var buckets = filteredMeasures
            .GroupBy(m =>
            {
                // The cast truncates elapsed minutes before the division. With a 60-minute window
                // (G = 3), a measure 7.9 minutes after the start lands in bucket 2, keyed at start
                // + 6 minutes. A measure at timeframeEnd opens a last bucket of its own when the
                // window is a multiple of G.
                var bucketIndex = (int)(m.DateTime - timeframeStart).TotalMinutes / granularityMinutes;
                return timeframeStart.AddMinutes(bucketIndex * granularityMinutes);
            })
            .Select(g => new EFieldTrendPoint(g.Key, g.Average(m => m.Value)))
            .OrderBy(x => x.DateTime)
            .ToList();

        return buckets;
    }
}
