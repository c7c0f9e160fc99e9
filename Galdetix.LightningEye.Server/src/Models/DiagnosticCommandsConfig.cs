namespace Galdetix.LightningEye.Server.Models;

/// <summary>
/// Configuration for diagnostic commands loading.
/// </summary>
public class DiagnosticCommandsConfig
{
    /// <summary>
    /// Base path for diagnostic command files.
    /// Default: "Config/DiagnosticCommands"
    /// </summary>
    public string BasePath { get; set; } = "Config/DiagnosticCommands";

    /// <summary>
    /// File names for each sensor type.
    /// </summary>
    public DiagnosticCommandsFilesConfig Files { get; set; } = new();
}

/// <summary>
/// File names for each sensor type's diagnostic commands.
/// </summary>
public class DiagnosticCommandsFilesConfig
{
    /// <summary>
    /// BaseStation diagnostic commands file.
    /// Default: "BTD-DiagParam.txt"
    /// </summary>
    public string Base { get; set; } = "BTD-DiagParam.txt";

    /// <summary>
    /// FSG diagnostic commands file.
    /// Default: "FSG-DiagParam.txt"
    /// </summary>
    public string Fsg { get; set; } = "FSG-DiagParam.txt";

    /// <summary>
    /// DirectionFinder diagnostic commands file.
    /// Default: "DF-DiagParam.txt"
    /// </summary>
    public string DirectionFinder { get; set; } = "DF-DiagParam.txt";
}
