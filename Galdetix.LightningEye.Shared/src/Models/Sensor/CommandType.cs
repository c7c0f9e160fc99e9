namespace Galdetix.LightningEye.Shared.Models.Sensor;

/// <summary>
/// Commands a sensor understands. Each member carries its command text, kind and role through
/// CommandTypeAttribute. The device verbs come first, so matching by text always finds them; the
/// named members after them are the settings and actions the client sends, mapped onto the same
/// verbs (RequestConfig and Diagnostic are run by the server, not forwarded as they are).
/// </summary>
public enum CommandType
{
    /// <summary>
    /// Any command text that no member declares; it carries no attribute.
    /// </summary>
    Unknown = 0,

    #region Device verbs

    [CommandType("SYSCFG", CommandKind.Get)] SYSCFG,
    [CommandType("SETSDTCMD", CommandKind.Get)] SETSDTCMD,
    [CommandType("SYSVER", CommandKind.Get)] SYSVER,
    [CommandType("SYSUID", CommandKind.Get)] SYSUID,
    [CommandType("DIST", CommandKind.Set)] DIST,
    [CommandType("RANGEALERT", CommandKind.Set)] RANGEALERT,
    [CommandType("ALERTPERSIST", CommandKind.Set)] ALERTPERSIST,
    [CommandType("ALERTTRIGGER", CommandKind.Set)] ALERTTRIGGER,
    [CommandType("FEATUREWARN", CommandKind.Set)] FEATUREWARN,
    [CommandType("SEVEREPARAMS", CommandKind.Set)] SEVEREPARAMS,
    [CommandType("SEFLEVEL", CommandKind.Set)] SEFLEVEL,
    [CommandType("SCF", CommandKind.Set)] SCF,
    [CommandType("CALCSCF", CommandKind.Set)] CALCSCF,
    [CommandType("DFOFFSET", CommandKind.Set)] DFOFFSET,
    [CommandType("GPSLOC", CommandKind.Set)] GPSLOC,
    [CommandType("MODULEKEY", CommandKind.Set)] MODULEKEY,
    [CommandType("FACTORYRESET", CommandKind.Set)] FACTORYRESET,
    [CommandType("RELAYSET", CommandKind.Set)] RELAYSET,
    [CommandType("RELAYSUB", CommandKind.Set)] RELAYSUB,
    [CommandType("RELAYINACTIVE", CommandKind.Set)] RELAYINACTIVE,
    [CommandType("STARTBTD", CommandKind.Set)] STARTBTD,
    [CommandType("STOPBTD", CommandKind.Set)] STOPBTD,
    [CommandType("STARTFSG", CommandKind.Set)] STARTFSG,
    [CommandType("STARTSITE", CommandKind.Set)] STARTSITE,

    #endregion

    #region Client settings and actions

    /// <summary>Range radii 1 to 4.</summary>
    [CommandType("DIST", CommandKind.Set, CommandRole.Client)] LightningSettings_Radius,
    /// <summary>Range number, alert level.</summary>
    [CommandType("RANGEALERT", CommandKind.Set, CommandRole.Client)] LightningSettings_ActiveLevel,
    /// <summary>Feature index, warning level.</summary>
    [CommandType("FEATUREWARN", CommandKind.Set, CommandRole.Client)] LightningSettings_DisplayThresholds,
    /// <summary>Severe storm range, flash rate.</summary>
    [CommandType("SEVEREPARAMS", CommandKind.Set, CommandRole.Client)] LightningSettings_SevereStorm,
    /// <summary>Alert level, persistence in seconds.</summary>
    [CommandType("ALERTPERSIST", CommandKind.Set, CommandRole.Client)] LightningSettings_Persistence,
    /// <summary>Alert level, flashes required.</summary>
    [CommandType("ALERTTRIGGER", CommandKind.Set, CommandRole.Client)] LightningSettings_TriggerCounts,
    /// <summary>Relay number, trigger condition.</summary>
    [CommandType("RELAYSUB", CommandKind.Set, CommandRole.Client)] LightningSettings_RelayTriggerCondition,
    [CommandType("SEFLEVEL", CommandKind.Set, CommandRole.Client)] Sensor_ElectricFieldTriggerLevel,
    /// <summary>Start and end minute; 0,0 clears the window.</summary>
    [CommandType("RELAYINACTIVE", CommandKind.Set, CommandRole.Client)] Sensor_SetInhibitRelays,
    [CommandType("GPSLOC", CommandKind.Set, CommandRole.Client)] Sensor_SetLocation,
    [CommandType("SCF", CommandKind.Set, CommandRole.Client)] Sensor_SetSiteCorrectionFactor,
    [CommandType("DFOFFSET", CommandKind.Set, CommandRole.Client)] Sensor_SetDirFinderOffset,
    /// <summary>Actual distance, reported distance.</summary>
    [CommandType("CALCSCF", CommandKind.Set, CommandRole.Client)] SiteCorrectionFactor,
    [CommandType("STARTSITE", CommandKind.Set, CommandRole.Client)] SiteCharacterisation,
    /// <summary>Licence key base, signature.</summary>
    [CommandType("MODULEKEY", CommandKind.Set, CommandRole.Client)] ActivateModule,
    [CommandType("STARTFSG", CommandKind.Set, CommandRole.Client)] FlashSignalGenerator,
    [CommandType("STOPBTD", CommandKind.Set, CommandRole.Client)] StopBtd,
    [CommandType("FACTORYRESET", CommandKind.Set, CommandRole.Client)] FactoryReset,
    /// <summary>Stores the changed settings on the sensor.</summary>
    [CommandType("SAVE", CommandKind.Set, CommandRole.Client)] Save,
    /// <summary>Restarts the sensor.</summary>
    [CommandType("RESET", CommandKind.Set, CommandRole.Client)] Reset,
    /// <summary>Relay number; switches that relay to test it.</summary>
    [CommandType("RELAYSET", CommandKind.Set, CommandRole.Client)] TestRelay,
    /// <summary>Asks the server to read the configuration again and publish it.</summary>
    [CommandType("SYSCFG", CommandKind.Get, CommandRole.Client)] RequestConfig,
    /// <summary>Asks the server to run the diagnostic command files and return the replies.</summary>
    [CommandType("DIAGNOSTIC", CommandKind.Get, CommandRole.Client)] Diagnostic

    #endregion
}

/// <summary>
/// Get commands are sent with a trailing '?'.
/// </summary>
public enum CommandKind
{
    Get,
    Set
}

/// <summary>
/// Who a command is sent for; the TopicSegment names its sensor command topic.
/// </summary>
public enum CommandRole
{
    /// <summary>Raw commands, the only role an ADMIN may publish to a sensor directly.</summary>
    [TopicSegment("none")] None,

    /// <summary>Commands the server runs on its own behalf.</summary>
    [TopicSegment("general")] General,

    /// <summary>Commands a client asked for.</summary>
    [TopicSegment("client")] Client
}
