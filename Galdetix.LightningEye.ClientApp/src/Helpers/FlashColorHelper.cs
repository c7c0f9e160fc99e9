using System;
using System.Linq;
using Avalonia.Media;
using Galdetix.LightningEye.ClientApp.Enums;

namespace Galdetix.LightningEye.ClientApp.Helpers;

/// <summary>
/// Helper class for flash color gradation based on time window
/// </summary>
public static class FlashColorHelper
{
    // Lighting App Violet Palette: 10 colors from lightest to darkest
    private static readonly Color[] StrikeColors = new[]
    {
        Color.Parse("#E0AAFF"), // lavender
        Color.Parse("#D296FF"), // weldon-blue
        Color.Parse("#C77DFF"), // african-violet
        Color.Parse("#B86BF2"), // interpolated
        Color.Parse("#9D4EDD"), // medium-purple
        Color.Parse("#913FD4"), // electric-violet
        Color.Parse("#7B2CBF"), // purple-plum
        Color.Parse("#661FAA"), // interpolated
        Color.Parse("#5A189A"), // indigo-violet
        Color.Parse("#551693"), // deep-purple
    };

    /// <summary>
    /// Gets the appropriate color for a flash based on its timestamp relative to the current time and selected timeframe
    /// The selected window is split into 10 segments, one per color
    /// </summary>
    /// <param name="flashDateTime">The flash timestamp</param>
    /// <param name="timeframe">The currently selected timeframe filter</param>
    /// <param name="newestDarkest">If true, newest flashes are darkest; if false, newest flashes are lightest</param>
    /// <returns>The color for the flash</returns>
    public static Color GetColorForFlash(DateTimeOffset flashDateTime, TimeframeFilter timeframe, bool newestDarkest = false)
    {
        // Segment 0 is the newest tenth of the window and segment 9 the oldest. By default the
        // newest flashes get the lightest color.
        var segmentIndex = GetSegmentIndex(flashDateTime, timeframe);
        // Reversing the index lets newestDarkest swap the palette without a second color array.
        var colorIndex = newestDarkest ? (9 - segmentIndex) : segmentIndex;

        // colorIndex is always within 0..9 because GetSegmentIndex clamps its result.
        return StrikeColors[colorIndex];
    }

    /// <summary>
    /// Calculates which segment a flash belongs to based on its age relative to current time and selected timeframe
    /// </summary>
    /// <param name="flashDateTime">The flash timestamp</param>
    /// <param name="timeframe">The currently selected timeframe filter</param>
    /// <returns>Segment index (0-9)</returns>
    private static int GetSegmentIndex(DateTimeOffset flashDateTime, TimeframeFilter timeframe)
    {
        // DateTimeOffset comparisons are by instant, so mixing local and other offsets does not
        // shift segments.
        var now = DateTimeOffset.Now;
        var windowMinutes = GetWindowMinutesFromFilter(timeframe);
        var oldestTime = now.AddMinutes(-windowMinutes);

        // Flashes older than the window get the oldest segment rather than being excluded.
        if (flashDateTime < oldestTime)
        {
            return 9;
        }

        // Timestamps in the future, for example from clock skew, count as newest.
        if (flashDateTime > now)
        {
            return 0;
        }

        // totalRange always equals windowMinutes. It is recomputed from the same now.
        var totalRange = (now - oldestTime).TotalMinutes;
        var flashAge = (now - flashDateTime).TotalMinutes;

        // Example: a 60-minute window gives 6-minute segments, so a flash 20 minutes old lands in
        // segment 3.
        var segmentDuration = totalRange / 10.0;
        var segmentIndex = (int)(flashAge / segmentDuration);

        // A flash exactly windowMinutes old yields 10, which the clamp brings back to 9.
        return Math.Max(0, Math.Min(9, segmentIndex));
    }

    /// <summary>
    /// Converts a TimeframeFilter to the actual number of minutes
    /// </summary>
    /// <param name="filter">The timeframe filter</param>
    /// <returns>Number of minutes</returns>
    private static int GetWindowMinutesFromFilter(TimeframeFilter filter)
    {
        // An unrecognised filter value uses the 30-minute window rather than throwing.
        return filter switch
        {
            TimeframeFilter.Last30Minutes => 30,
            TimeframeFilter.LastHour => 60,
            TimeframeFilter.Last2Hours => 120,
            TimeframeFilter.Last6Hours => 360,
            TimeframeFilter.Last12Hours => 720,
            TimeframeFilter.Last24Hours => 1440,
            _ => 30 // Default to 30 minutes
        };
    }
}
