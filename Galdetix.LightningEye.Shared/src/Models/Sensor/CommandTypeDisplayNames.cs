/*
 * Turns command types, single commands and whole configuration-change updates into user-facing
 * labels and progress texts. Several command types share one label, so related settings commands
 * read as one settings group, and types not listed, including Unknown, fall to a generic default.
 * The update overload reports on the first unfinished command and only uses the overall state once
 * every command has left NotStarted and InProgress.
 */
namespace Galdetix.LightningEye.Shared.Models.Sensor;

public static class CommandTypeDisplayNames
{
    /// <summary>
    /// Same grouping as the progress messages below; keep both switches in step when adding a
    /// command type.
    /// </summary>
    public static string GetDisplayName(CommandType commandType)
    {
        return commandType switch
        {
            CommandType.DIST => "Range Settings",
            CommandType.RANGEALERT => "Range Settings",
            CommandType.SEFLEVEL => "Pre-Warning Settings",
            CommandType.FEATUREWARN => "Pre-Warning Settings",
            CommandType.SEVEREPARAMS => "Severe Storm Settings",
            CommandType.ALERTPERSIST => "System Level Settings",
            CommandType.ALERTTRIGGER => "System Level Settings",
            CommandType.RELAYINACTIVE => "Relay Settings",
            CommandType.RELAYSUB => "Relay Settings",
            CommandType.RELAYSET => "Relay Settings",
            CommandType.GPSLOC => "GPS Location",
            CommandType.SCF => "Site Correction Factor",
            CommandType.DFOFFSET => "Direction Finder Offset",
            CommandType.CALCSCF => "Site Correction Factor",
            CommandType.STARTSITE => "Site Characterisation",
            CommandType.MODULEKEY => "Module Activation",
            CommandType.STARTFSG => "Flash Signal Generator",
            CommandType.STARTBTD => "Normal Sampling Mode",
            CommandType.STOPBTD => "Maintenance Mode",
            CommandType.FACTORYRESET => "Factory Settings",
            _ => "Configuration"
        };
    }

    /// <summary>
    /// Mirrors the display-name grouping with a verb added; CALCSCF, STARTSITE and the mode
    /// commands get action texts rather than "Saving".
    /// </summary>
    public static string GetProgressMessage(CommandType commandType)
    {
        return commandType switch
        {
            CommandType.DIST => "Saving Range Settings...",
            CommandType.RANGEALERT => "Saving Range Settings...",
            CommandType.SEFLEVEL => "Saving Pre-Warning Settings...",
            CommandType.FEATUREWARN => "Saving Pre-Warning Settings...",
            CommandType.SEVEREPARAMS => "Saving Severe Storm Settings...",
            CommandType.ALERTPERSIST => "Saving System Level Settings...",
            CommandType.ALERTTRIGGER => "Saving System Level Settings...",
            CommandType.RELAYINACTIVE => "Saving Relay Settings...",
            CommandType.RELAYSUB => "Saving Relay Settings...",
            CommandType.RELAYSET => "Saving Relay Settings...",
            CommandType.GPSLOC => "Saving GPS Location...",
            CommandType.SCF => "Saving Site Correction Factor...",
            CommandType.DFOFFSET => "Saving Direction Finder Offset...",
            CommandType.CALCSCF => "Calculating Site Correction Factor...",
            CommandType.STARTSITE => "Starting Site Characterisation...",
            CommandType.MODULEKEY => "Activating Module...",
            CommandType.STARTFSG => "Starting Flash Signal Generator...",
            CommandType.STARTBTD => "Starting Normal Sampling Mode...",
            CommandType.STOPBTD => "Stopping Sensor - Entering Maintenance Mode...",
            CommandType.FACTORYRESET => "Restoring factory settings...",
            _ => "Saving configuration..."
        };
    }

    /// <summary>
    /// Example: commands [DIST finished, GPSLOC NotStarted] give "Saving GPS Location..." because
    /// GPSLOC is the first pending command in array order.
    /// </summary>
    public static string GetProgressMessage(ConfigChangeUpdate update)
    {
        // Commands must not be null, since Enumerable.FirstOrDefault throws ArgumentNullException
        // on a null source.
        var current = System.Linq.Enumerable.FirstOrDefault(update.Commands, c =>
            c.Result == SensorCommandResult.InProgress || c.Result == SensorCommandResult.NotStarted);
        if (current != null) return GetProgressMessage(current.Type);

        // Reached only when no command is pending, so the text reflects the operation state;
        // unlisted states get "Processing...".
        return update.State switch
        {
            ConfigChangeState.Accepted => "Configuration accepted...",
            ConfigChangeState.Queued => "Queued for processing...",
            ConfigChangeState.Started => "Starting save...",
            ConfigChangeState.Finished => "Configuration saved successfully",
            ConfigChangeState.FinishedWithWarning => "Configuration saved with warnings",
            ConfigChangeState.Rejected => "Configuration rejected",
            _ => "Processing..."
        };
    }

    public static string GetDisplayName(SensorCommand command)
    {
        // Unknown commands have no label in the table, so the raw wire string is shown instead,
        // e.g. Command "FOO", Args ["1"] as a get query gives "FOO,1?".
        if (command.Type == CommandType.Unknown) return command.ToCommandString();
        return GetDisplayName(command.Type);
    }
}
