/*
 * Splits a combined ActiveFlags value into the pre-warning and warning members it contains. It
 * tests each listed member with HasFlag and keeps the order of each array.
 */
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.ClientApp.Helpers;

public static class ActiveFlagsHelper
{
    private static readonly ActiveFlags[] PreWarningFlags =
    {
        ActiveFlags.PreWarningCloseStrikesFireRisk,
        ActiveFlags.PreWarningCloseStrikesMinor,
        ActiveFlags.PreWarningClusteredProximity,
        ActiveFlags.PreWarningEscalatingActivity
    };

    private static readonly ActiveFlags[] WarningFlags =
    {
        ActiveFlags.WarningCluster,
        ActiveFlags.WarningMinor,
        ActiveFlags.WarningFireRisk,
        ActiveFlags.WarningSignificant,
        ActiveFlags.WarningSevere
    };

    public static (IEnumerable<ActiveFlags> PreWarning, IEnumerable<ActiveFlags> Warning) ProcessActiveFlags(ActiveFlags activeFlags)
    {
        // Both results are lazy Where queries. The arrays are filtered each time the caller
        // enumerates them, against the captured activeFlags value.
        var foundPreWarningFlags = PreWarningFlags.Where(flag => activeFlags.HasFlag(flag));

        var foundWarningFlags = WarningFlags.Where(flag => activeFlags.HasFlag(flag));

        return (foundPreWarningFlags, foundWarningFlags)!;
    }
}
