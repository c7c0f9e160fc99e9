using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.Shared.Helpers;

/// <summary>
///     Result of processing a system-level broadcast for active flags (open vs close).
/// </summary>
public record FlagsProcessingResult(
    IReadOnlyList<SystemLevelStatusFlags> NewFlags,
    IReadOnlyList<SystemLevelStatusFlags> ClosedFlags,
    IReadOnlyList<ActiveFlagNotification> CurrentActive);

/// <summary>
///     Expands combined system-level broadcast flags into individual flags and determines
///     which are newly opened vs closed compared to the current active set.
///     Use this when handling DataBroadcastType.System or SystemLevelStatus.
/// </summary>
public static class BroadcastFlagsHelper
{
    /// <summary>
    ///     Expands a combined <see cref="SystemLevelStatusFlags" /> (e.g. Flag1 | Flag5) into each
    ///     individual flag that is set. 0 becomes an empty sequence.
    /// </summary>
    public static IEnumerable<SystemLevelStatusFlags> GetIndividualFlags(SystemLevelStatusFlags combined)
    {
        // Flag0 is treated as "no flags", so an empty broadcast yields nothing instead of matching
        // Flag0 through HasFlag, which is always true for a zero value.
        if (combined == SystemLevelStatusFlags.Flag0)
        {
            yield break;
        }

        foreach (var flag in Enum.GetValues<SystemLevelStatusFlags>())
        {
            // Skipped for the same reason: HasFlag with a zero flag returns true for every input.
            if (flag == SystemLevelStatusFlags.Flag0)
            {
                continue;
            }

            if (combined.HasFlag(flag))
            {
                yield return flag;
            }
        }
    }

    /// <summary>
    ///     Processes a system-level broadcast: expands combined flags and diffs with current active flags.
    /// </summary>
    /// <param name="broadcastFlags">Combined flags from the broadcast (e.g. Flag1 | Flag5).</param>
    /// <param name="broadcastDateTime">Time reported by the system broadcast.</param>
    /// <param name="currentActiveFlags">Currently active flags (e.g. from graph background service).</param>
    /// <returns>New flags to open, closed flags, and the full current active set (with OpenedAt).</returns>
    public static FlagsProcessingResult ProcessFlags(
        SystemLevelStatusFlags broadcastFlags,
        DateTimeOffset broadcastDateTime,
        IEnumerable<ActiveFlagNotification> currentActiveFlags)
    {
        // A null current set is treated as empty, so every broadcast flag counts as new.
        var currentList = currentActiveFlags?.ToList() ?? [];
        // Sets make the diff ignore duplicates and order; a flag repeated in the current list
        // still closes or stays only once.
        var individualFlags = GetIndividualFlags(broadcastFlags).ToHashSet();
        var currentFlagSet = currentList.Select(a => a.Flag).ToHashSet();

        var newFlags = individualFlags.Except(currentFlagSet).ToList();
        var closedFlags = currentFlagSet.Except(individualFlags).ToList();

        var currentActive = new List<ActiveFlagNotification>();
        foreach (var existing in currentList)
        {
            // Existing entries are kept as they are, so a flag that stays active keeps its
            // original OpenedAt instead of taking the broadcast time.
            if (individualFlags.Contains(existing.Flag))
            {
                currentActive.Add(existing);
            }
        }

        foreach (var flag in newFlags)
        {
            // Only newly opened flags take the broadcast time as their opening time.
            currentActive.Add(new ActiveFlagNotification(flag, broadcastDateTime));
        }

        return new FlagsProcessingResult(newFlags, closedFlags, currentActive);
    }
}
