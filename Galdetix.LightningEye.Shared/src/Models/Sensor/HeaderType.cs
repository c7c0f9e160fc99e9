namespace Galdetix.LightningEye.Shared.Models.Sensor;

/// <summary>
/// The header is the first field of a sensor line, e.g. "STATUS,LE0001,...". The command is the
/// verb whose reply the line is; a null command marks a line the sensor sends unasked (the
/// broadcast) or in reply to any command (an error). None and Unknown carry no attribute: None is
/// a bare token line, Unknown a header that no member declares.
/// </summary>
public enum HeaderType
{
    None = 0,
    Unknown,
    [HeaderType("STATUS", null)] Broadcast,
    [HeaderType("SYSCFG", "SYSCFG")] SysConfig,
    [HeaderType("FLASHPARAMS", "FLASHPARAMS")] FlashParams,
    [HeaderType("FLASHDATA", "FLASHDATA")] FlashData,
    [HeaderType("SYSUID", "SYSUID")] SerialNumber,
    [HeaderType("TUNNELCODE", "TUNNELCODE")] TunnelSecretCode,
    [HeaderType("MODULEACTLIST", "MODULEACTLIST")] ModuleActList,
    [HeaderType("ERROR", null)] Error
}

/// <summary>
/// Patterns of bare token lines; no pattern is known yet, so every token reads as Unknown.
/// </summary>
public enum TokenType
{
    Unknown = 0
}
